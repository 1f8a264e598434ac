/*
 * Finds native functions small and simple enough to read safely from the file, and returns their
 * instructions. Read first filters the method down to non-generic, non-overridden 64-bit PE
 * methods. It then checks the iterated body with Prove and requires the body to lie outside
 * unwind-described ranges and before the next function start. The body must also map to one
 * contiguous run of file bytes. Those bytes are disassembled again, and the result of
 * MatchReadBody comparing both decodings is returned.
 */
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>Recognizes native leaf functions that make no stores, calls or nonvolatile register writes, and re-decodes their bytes from the file.</summary>
internal static class NativeAggregateLeaf
{
    internal static Instruction[]? Read(MethodAnalysisContext method, bool requireClosedEntries)
    {
        // Only the method's own definition pointer qualifies, so shared or instantiated bodies are
        // excluded.
        if (method.AppContext.Binary is not PE binary || method.AppContext.Binary.is32Bit || method.Definition == null ||
            method.Definition.MethodPointer != method.UnderlyingPointer ||
            method.OverrideAttributes != null || method.OverrideImplAttributes != null ||
            method.OverrideReturnType != null || method is ConcreteGenericMethodAnalysisContext ||
            method.GenericParameters.Count != 0 || method.DeclaringType?.GenericParameters.Count != 0)
            return null;
        var body = X86Utils.Iterate(method).ToArray();
        if (!Prove(body) || body[0].IP != method.UnderlyingPointer)
            return null;
        // Any instruction inside a range claimed by unwind ownership data rejects the body.
        if (body.Any(n => NativeUnwindFunctionOwnership.TryGetRange(binary, n.IP, out _, out _, false)))
            return null;
        var next = MiscUtils.GetAddressOfNextFunctionStart(body[0].IP, binary);
        // A zero next-function address, or one that starts before the body ends, means the extent
        // cannot be bounded.
        if (next == 0 || next < body[^1].NextIP)
            return null;
        var start = body[0].IP;
        // Prove caps the body at 64 KiB, so the checked cast fits in an int.
        var length = checked((int)(body[^1].NextIP - start));
        // The last byte must sit exactly length minus one bytes after the first in raw file order.
        // For example, raw 0x400 with length 0x20 requires rawEnd 0x41F. When requested, the range
        // must also have closed direct exceptional entries.
        if (!binary.IsFileBackedData(start, length) || !binary.TryMapVirtualAddressToRaw(start, out var raw) ||
            !binary.TryMapVirtualAddressToRaw(body[^1].NextIP - 1, out var rawEnd) || raw < 0 || rawEnd >= binary.RawLength ||
            rawEnd - raw != length - 1 || (requireClosedEntries && !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, length)))
            return null;
        var ranges = binary.GetRawBinaryContent();
        var candidate = X86Utils.Disassemble(ranges.Slice((int)raw, length).ToArray(), start, false).ToArray();
        return NativeAggregateLaneConstantArgumentProof.MatchReadBody(body, candidate);
    }

    internal static bool Prove(System.Collections.Generic.IReadOnlyList<Instruction> body)
    {
        // Empty, backward or larger-than-64 KiB bodies are refused.
        if (body.Count == 0 || body[^1].NextIP <= body[0].IP || body[^1].NextIP - body[0].IP > 64 * 1024) return false;
        var infos = new InstructionInfoFactory();
        for (var i = 0; i < body.Count; i++)
        {
            var row = body[i];
            // Instructions must be valid, free of lock, rep, segment and mask prefixes, and laid
            // out back to back with no gaps.
            if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None ||
                row.OpMask != Register.None || (i > 0 && body[i - 1].NextIP != row.IP))
                return false;
            // The last instruction decides the result: a near return, or a short or near jump
            // whose target is before the body start or at or after the body end, making it a tail
            // jump.
            if (i == body.Count - 1)
                return row.Code == Code.Retnq || row.Code is Code.Jmp_rel8_64 or Code.Jmp_rel32_64 && (row.NearBranchTarget < body[0].IP || row.NearBranchTarget >= row.NextIP);
            // Every earlier instruction must fall through; any branch inside the body rejects it.
            if (row.FlowControl != FlowControl.Next)
                return false;
            var info = infos.GetInfo(row);
            // Any memory write, any write to a nonvolatile register, or any stack-frame, call or
            // trap instruction rejects the body.
            if (info.GetUsedMemory().Any(m => Writes(m.Access)) ||
                info.GetUsedRegisters().Any(r => Writes(r.Access) && Nonvolatile(r.Register.GetFullRegister())) ||
                row.Mnemonic is Mnemonic.Call or Mnemonic.Push or Mnemonic.Pop or Mnemonic.Enter or Mnemonic.Leave or Mnemonic.Ud2)
                return false;
        }
        return false;
    }

    /// <summary>
    /// XMM6 to XMM15 are caught through their full ZMM registers, since GetFullRegister widens
    /// vector registers.
    /// </summary>
    private static bool Nonvolatile(Register r) => r is Register.RBX or Register.RSP or Register.RBP or Register.RSI or Register.RDI or Register.R12 or Register.R13 or Register.R14 or Register.R15 ||
        r is >= Register.ZMM6 and <= Register.ZMM15;

    /// <summary>
    /// Conditional and read-modify writes count as writes.
    /// </summary>
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
