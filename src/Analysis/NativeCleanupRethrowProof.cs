/*
 * Checks, on 64-bit PE binaries, whether a function hands its first argument to the same raising
 * sequence that the VM raise routine ends with. RaisesFirstArgument supplies a reader that
 * disassembles the function at an address. IsRethrow uses that reader twice: first on the raise
 * routine, to learn its five-instruction tail and the helpers it calls, then on the candidate,
 * following short forwarding stubs. Read filters every fetched body, and Dispatch with ReaderStore
 * describes the tail pattern both must share.
 */
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

internal static class NativeCleanupRethrowProof
{
    internal static bool RaisesFirstArgument(ApplicationAnalysisContext app, ulong address)
    {
        var b = app.Binary;
        if (b is not LibCpp2IL.PE.PE pe || b.is32Bit) return false;
        return IsRethrow(address, app.GetOrCreateKeyFunctionAddresses().il2cpp_vm_exception_raise,
            at =>
            {
                if (!pe.TryMapVirtualAddressToRaw(at, out var raw) || raw < 0) return null;
                // With a known function end the whole body is decoded, but only if it ends after
                // the start, spans at most 256 bytes and lies within the file.
                if (pe.TryGetFunctionEnd(at, out var end))
                {
                    if (end <= at || end - at > 256 || raw + (long)(end - at) > pe.RawLength) return null;
                    var span = pe.GetRawBinaryContent().Slice((int)raw, (int)(end - at));
                    return X86Utils.Disassemble(span.ToArray(), at, false);
                }

                // Without an end, 32 bytes are decoded and cut at the first return or int3; if
                // neither appears inside that window the reader gives null.
                const int limit = 32;
                if (raw + limit > pe.RawLength) return null;
                var s = pe.GetRawBinaryContent().Slice((int)raw, limit);
                var instructions = X86Utils.Disassemble(s.ToArray(), at, false);
                var rows = new List<Instruction>();
                foreach (var row in instructions)
                {
                    rows.Add(row);
                    if (row.FlowControl == FlowControl.Return || row.Code == Code.Int3) return rows;
                }
                return null;
            });
    }

    internal static bool IsRethrow(ulong address, ulong raise, Func<ulong, IReadOnlyList<Instruction>?> read)
    {
        if (raise == 0) return false;
        var caller = Read(raise, read);
        if (caller is null || caller.Count < 5) return false;
        // After Read drops one trailing int3, the raise routine's last five instructions must be
        // lea rcx,[rsp+d]; call store; lea rdx,[rip+x]; lea rcx,[rsp+d]; call.
        var dispatch = caller.Skip(caller.Count - 5).ToArray();
        if (!Dispatch(dispatch)) return false;
        var reader = Read(dispatch[1].NearBranchTarget, read);
        // The store helper must be exactly three instructions: it writes RDX to the memory RCX
        // points at and returns RCX in RAX.
        if (reader is null || reader.Count != 3 || reader[0].Code != Code.Mov_rm64_r64 ||
            reader[0].Op0Kind != OpKind.Memory || reader[0].MemoryBase != Register.RCX ||
            reader[0].MemoryIndex != Register.None || reader[0].MemoryDisplacement64 != 0 ||
            reader[0].Op1Register != Register.RDX || reader[1].Code != Code.Mov_r64_rm64 ||
            reader[1].Op1Kind != OpKind.Register || reader[1].Op0Register != Register.RAX ||
            reader[1].Op1Register != Register.RCX || reader[2].Code != Code.Retnq)
        {
            return false;
        }
        // Up to two stubs of the form sub rsp,40; call target are followed; a third stub ends the
        // loop and returns false.
        for (var frame = 0; frame < 3; frame++)
        {
            var rows = Read(address, read);
            if (rows is null) return false;
            if (rows.Count == 2 && rows[0].Code == Code.Sub_rm64_imm8 && rows[0].Op0Register == Register.RSP &&
                rows[0].Immediate8to64 == 40 && rows[1].Code == Code.Call_rel32_64)
            {
                address = rows[1].NearBranchTarget;
                continue;
            }
            // A handler is sub rsp,40; mov rdx,rcx followed by the five-row tail, so the incoming
            // first argument in RCX is the value the store helper writes into the stack slot.
            if (rows.Count != 7 || rows[0].Code != Code.Sub_rm64_imm8 || rows[0].Op0Register != Register.RSP ||
                rows[0].Immediate8to64 != 40 || rows[1].Code != Code.Mov_r64_rm64 ||
                rows[1].Op1Kind != OpKind.Register || rows[1].Op0Register != Register.RDX ||
                rows[1].Op1Register != Register.RCX) return false;
            var handler = rows.Skip(2).ToArray();
            // The handler's slot must be at 0x38, and both calls and the RIP-relative operand must
            // match the raise routine's, so both reach the same helpers with the same data.
            return Dispatch(handler) && handler[0].MemoryDisplacement64 == 0x38 &&
                handler[1].NearBranchTarget == dispatch[1].NearBranchTarget &&
                handler[2].IPRelativeMemoryAddress == dispatch[2].IPRelativeMemoryAddress &&
                handler[4].NearBranchTarget == dispatch[4].NearBranchTarget;
        }
        return false;
    }

    internal static bool Plain(Instruction row) => !row.IsInvalid && !row.HasLockPrefix &&
        !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None;

    private static IReadOnlyList<Instruction>? Read(ulong at, Func<ulong, IReadOnlyList<Instruction>?> read)
    {
        var rows = read(at);
        // Any invalid or prefixed instruction voids the whole body; only one trailing int3 is
        // dropped, so padding of several int3 rows remains.
        if (rows is null || rows.Count == 0 || rows.Any(r => !Plain(r))) return null;
        return rows.Last().Code == Code.Int3 ? rows.Take(rows.Count - 1).ToArray() : rows;
    }

    /// <summary>
    /// Matches lea rcx,[rsp+d] with d from 0x20 to 0x100 inclusive; for example 0x38 passes and
    /// 0x18 fails.
    /// </summary>
    internal static bool ReaderStore(Instruction row) => row.Code == Code.Lea_r64_m &&
        row.Op0Register == Register.RCX && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None &&
        row.MemoryDisplacement64 is >= 0x20 and <= 0x100;

    /// <summary>
    /// Requires exactly five rows, and both lea rcx rows must address the same stack slot; call
    /// targets and the RIP-relative address are left for callers to compare.
    /// </summary>
    internal static bool Dispatch(IReadOnlyList<Instruction> tail) => tail.Count == 5 &&
        ReaderStore(tail[0]) && tail[1].Code == Code.Call_rel32_64 &&
        tail[2].Code == Code.Lea_r64_m && tail[2].Op0Register == Register.RDX &&
        tail[2].IsIPRelativeMemoryOperand && ReaderStore(tail[3]) &&
        tail[3].MemoryDisplacement64 == tail[0].MemoryDisplacement64 &&
        tail[4].Code == Code.Call_rel32_64;
}
