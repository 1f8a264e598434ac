/*
 * Decides whether a native function in a 64-bit PE binary analysed with the x86 instruction set
 * has a narrow, checkable shape. It gates on the function's unwind range, size and
 * exceptional-entry data, copies its bytes from the file, disassembles them, and hands the
 * instructions plus several address predicates to another Matches overload. The predicates are
 * local functions sharing the binary. A thunk entry is an unwind range start, or a single rel32
 * jump to one. An empty method entry is a bare ret or ret 0.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Utils;

internal static partial class NativeReturnedOutputPointerProof
{
    internal static bool Matches(ApplicationAnalysisContext app, ulong target)
    {
        var binary = app.Binary;
        // The function's unwind range must begin exactly at target, be non-empty, span at most
        // 2048 bytes, and have no exceptional entries.
        if (binary is not LibCpp2IL.PE.PE || binary.is32Bit
            || app.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet
            || !NativeUnwindFunctionOwnership.TryGetRange(binary, target, out var start, out var end, false)
            || start != target || end <= start || end - start > 2048
            || !NativeExceptionalEntryProof.TryRead(binary, start, end, out var exceptionalEntries, out _)
            || exceptionalEntries.Count != 0
            || !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, checked((int)(end - start))))
            return false;
        var length = checked((int)(end - start));
        // The last byte must map exactly length-1 bytes after the first, so the range is
        // contiguous in the file; for example, length 16 requires rawEnd equal to rawStart plus
        // 15.
        if (!binary.IsFileBackedData(start, length)
            || !binary.TryMapVirtualAddressToRaw(start, out var rawStart)
            || !binary.TryMapVirtualAddressToRaw(end - 1, out var rawEnd)
            || rawStart < 0 || rawEnd - rawStart != length - 1 || rawEnd >= binary.RawLength)
            return false;

        var bytes = new byte[length];
        Array.Copy(binary.GetRawBinaryArray(), rawStart, bytes, 0, length);
        // Disassembling at start rather than zero makes branch targets absolute addresses
        // comparable with the predicates below.
        var instructions = X86Utils.Disassemble(bytes, start);
        // Incoming entries are searched only when exactly one method context has target as both
        // its definition pointer and underlying pointer; otherwise the empty set accepts no
        // address.
        var externalNativeEntry = app.MethodsByAddress.TryGetValue(target, out var methodContexts) && methodContexts.Count == 1
            && methodContexts[0].Definition?.MethodPointer == target
            && methodContexts[0].UnderlyingPointer == target
            ? NativeManagedVirtualEntryProof.Find(methodContexts[0], instructions, ThunkEntry, NoReturnStub)
            : new HashSet<ulong>();
        var incomingEntries = externalNativeEntry;

        return Matches(instructions,
            NonTrivialThunkEntry, incomingEntries.Contains, NoReturnStub,
            EmptyMethodEntry);

        bool ThunkEntry(ulong address) => NonTrivialThunkEntry(address) || EmptyMethodEntry(address);

        // True only when address begins its unwind range, not when it merely lies inside one; zero
        // is rejected.
        bool UnwindRangeStart(ulong address) => address != 0
            && NativeUnwindFunctionOwnership.TryGetRange(binary, address, out var candidateStart,
                out _, false) && candidateStart == address;

        bool NonTrivialThunkEntry(ulong address)
        {
            if (UnwindRangeStart(address))
                return true;
            // Fallback reads exactly five contiguous file bytes as a possible jmp rel32 thunk.
            if (address == 0 || !binary.IsFileBackedData(address, 5)
                || !binary.TryMapVirtualAddressToRaw(address, out var rawStart)
                || !binary.TryMapVirtualAddressToRaw(address + 4, out var rawEnd)
                || rawStart < 0 || rawEnd - rawStart != 4 || rawEnd >= binary.RawLength)
                return false;
            var candidate = new byte[5];
            Array.Copy(binary.GetRawBinaryArray(), rawStart, candidate, 0, 5);
            // The jump target must itself start an unwind range, so thunks leading to other thunks
            // are not followed.
            return IsStatelessEntryThunk(candidate, address, UnwindRangeStart);
        }

        bool NoReturnStub(ulong address) => NativeCallUtils.IsNoReturnCallInt3Stub(app, address);

        bool EmptyMethodEntry(ulong address)
        {
            if (address == 0 || !binary.IsFileBackedData(address, 1)
                || !binary.TryMapVirtualAddressToRaw(address, out var rawStart)
                || rawStart < 0 || rawStart >= binary.RawLength)
                return false;
            var first = binary.GetRawBinaryArray()[rawStart];
            // 0xC2 is ret imm16 (3 bytes) and 0xC3 is plain ret (1 byte); any other first byte
            // rejects.
            var length = first switch { 0xC2 => 3, 0xC3 => 1, _ => 0 };
            if (length == 0 || !binary.IsFileBackedData(address, length)
                || !binary.TryMapVirtualAddressToRaw(address + (uint)length - 1, out var rawEnd)
                || rawEnd - rawStart != length - 1 || rawEnd >= binary.RawLength)
                return false;

            var candidate = new byte[length];
            Array.Copy(binary.GetRawBinaryArray(), rawStart, candidate, 0, length);
            return IsRegisterPreservingReturn(candidate);
        }
    }

    /// <summary>
    /// Null or any other length gives false; ret 0 pops no extra stack bytes, so it behaves like
    /// plain ret.
    /// </summary>
    internal static bool IsRegisterPreservingReturn(byte[] bytes) => bytes?.Length switch
    {
        1 => bytes[0] == 0xC3,
        3 => bytes[0] == 0xC2 && bytes[1] == 0x00 && bytes[2] == 0x00,
        _ => false,
    };

    internal static bool IsStatelessEntryThunk(byte[] bytes, ulong address, Func<ulong, bool> entry)
    {
        // 0xE9 is jmp rel32. The disassembly then rejects a self-jump: E9 FB FF FF FF at address A
        // targets A plus 5 minus 5, which is A itself.
        if (address == 0 || bytes.Length != 5 || bytes[0] != 0xE9)
            return false;
        var instructions = X86Utils.Disassemble(bytes, address);
        return instructions.Count == 1 && instructions[0].Code == Code.Jmp_rel32_64
            && instructions[0].NearBranchTarget != 0 && instructions[0].NearBranchTarget != address
            && entry(instructions[0].NearBranchTarget);
    }
}
