/*
 * Decides whether the native x64 PE function at a given address fits a constructed-value pattern.
 * Read requires unwind data giving the function an exact range of at most 2048 file-backed,
 * contiguously mapped bytes, then copies and disassembles that body. It then resolves the exported
 * GC write barrier, following up to four jumps, and reads its bitmap proof before Matches gives
 * the final answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeConstructedValuePayloadProof
{
    internal sealed record Field(int Offset, int Width, int Argument);
    private sealed record Value(int Kind, int Argument = 0, long Offset = 0, byte[]? Bytes = null);
    private const int Data = 0, Owner = 1, Metadata = 2, Class = 3;
    private static readonly Register[] Args = [Register.RCX, Register.RDX, Register.R8, Register.R9];
    private static readonly Register[] Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];
    /// <summary>
    /// Yields the first width bytes only for a Data value holding at least that many (width 4 on 8
    /// bytes gives bytes 0–3); anything else gives null.
    /// </summary>
    private static byte[]? Prefix(Value? value, int width) => value is { Kind: Data, Bytes: { } b } && b.Length >= width ? b.Take(width).ToArray() : null;
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
    internal static bool Read(MethodAnalysisContext site, ulong pointer, int extent, IReadOnlyList<Field> fields)
    {
        var binary = site.AppContext.Binary;
        // The raw span must equal the virtual span minus one, so a single Array.Copy reads the
        // whole body without a gap.
        if (binary is not LibCpp2IL.PE.PE || binary.is32Bit || site.AppContext.InstructionSet is not X86InstructionSet
            || !NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out var start, out var end, true)
            || start != pointer || end <= start || end - start > 2048
            || !binary.IsFileBackedData(start, (int)(end - start)) || !binary.TryMapVirtualAddressToRaw(start, out var startRaw)
            || !binary.TryMapVirtualAddressToRaw(end - 1, out var endRaw) || startRaw < 0 || endRaw >= binary.RawLength || endRaw - startRaw != (long)(end - start - 1)) return false;
        var body = new byte[end - start]; Array.Copy(binary.GetRawBinaryArray(), startRaw, body, 0, body.Length);
        var instructions = X86Utils.Disassemble(body, start).ToArray();
        // A last instruction that does not end exactly at end means decoding fell out of step with
        // the range.
        if (instructions.Length == 0 || instructions[^1].NextIP != end) return false;
        var barrier = binary.GetExportedFunctions().FirstOrDefault(p => p.Key == "il2cpp_gc_wbarrier_set_field").Value;
        WriteBarrierRecovery.BitmapProof? proof = null;
        for (var hop = 0; barrier != 0 && hop < 4; hop++)
        {
            if (!binary.IsFileBackedData(barrier, 160) || !binary.TryMapVirtualAddressToRaw(barrier, out var raw)) break;
            var exported = X86Utils.Disassemble(binary.GetRawBinaryArray().AsMemory((int)raw, 160), barrier);
            // A leading rel32 jmp is followed to its target; the first non-jump body is parsed for
            // the bitmap.
            if (exported[0].Code == Code.Jmp_rel32_64) barrier = exported[0].NearBranchTarget;
            else { proof = WriteBarrierRecovery.ReadExportBitmap(exported); break; }
        }
        var helpers = site.AppContext.GetOrCreateKeyFunctionAddresses();
        // With no barrier proof, no bitmap regions are passed; the predicate accepts a nonzero
        // call target that is either class-init address or returns its first argument.
        return Matches(instructions, extent, fields, proof is null ? [] : WriteBarrierRecovery.FindBitmapRegions(instructions, proof).ToArray(),
            address => address != 0 && (address == helpers.il2cpp_runtime_class_init_actual
                || address == helpers.il2cpp_runtime_class_init_export
                || NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(site, address)));
    }
}
