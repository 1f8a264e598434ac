/*
 * Checks whether a straight-line x64 body keeps its use of pointer arguments inside their stated
 * byte bounds, and reports whether it writes the input's pointee and whether it fills it before
 * any read of it. Prove makes one pass over the body and tracks three things: which registers hold
 * a copy of each tracked argument (values), which hold stack addresses measured from the entry
 * stack pointer (rootOffsets), and the running stack offset. It returns null on any branch,
 * modelled prefix, gap between instructions, or use of a tracked pointer other than as an
 * in-bounds memory base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using static Cpp2IL.Core.Analysis.AggregateCallOutputs;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Fails closed unless one selected body owns <c>input[0..extent)</c>, preserves that
/// exclusively-owned root into its return register only when asked to, and proves the exact direct-target boundaries it uses.
/// </summary>
internal static class NativePointeeFootprint
{
    /// <summary>
    /// Writes is set once any byte of the input pointee is written; Initializes means all extent
    /// bytes were written and no byte was read before its first write.
    /// </summary>
    internal sealed record Proof(bool Writes, bool Initializes);

    /// <summary>
    /// Integer argument registers of the Windows x64 convention, in parameter order; only these may
    /// carry tracked pointers.
    /// </summary>
    private static readonly Register[] Arguments = { Register.RCX, Register.RDX, Register.R8, Register.R9 };
    /// <summary>
    /// Treated as clobbered by each accepted call, so their tracking is dropped afterwards.
    /// </summary>
    private static readonly Register[] Volatile =
        { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 };

    /// <summary>
    /// nestedCall gives the width a direct call's target writes, or null to reject it; pointees
    /// adds other argument registers with their own bounds; returnsRoot demands RAX hold the input
    /// at ret instead of holding no tracked pointer.
    /// </summary>
    internal static Proof? Prove(
        IReadOnlyList<Instruction> body,
        Register input,
        int extent,
        Func<Instruction, int?> nestedCall,
        IReadOnlyDictionary<Register, int>? pointees = null,
        bool returnsRoot = false)
    {
        // Without an input register the extent must be zero, and an empty body can never reach a
        // ret.
        if ((input == Register.None ? extent != 0 : !Arguments.Contains(input)) || body.Count == 0)
            return null;

        Dictionary<Register, int> live = pointees == null
            ? new Dictionary<Register, int>()
            : pointees.ToDictionary(p => p.Key, p => p.Value);
        if (input != Register.None)
            live[input] = extent;
        // Every tracked pointee must be 1 to 64 bytes, so an input register with extent 0 fails
        // here.
        if (live.Any(p => !Arguments.Contains(p.Key) || p.Value <= 0 || p.Value > 64))
            return null;
        // Each tracked register starts as a copy of itself; a key maps to the argument whose
        // pointer that register currently holds.
        Dictionary<Register, Register> values = live.Keys.ToDictionary(r => r, r => r);
        // currentOffset is the stack pointer's own offset from entry, negative while stack space
        // is reserved.
        Dictionary<Register, long> rootOffsets = new();
        long currentOffset = 0;
        // Offsets of input bytes written so far; the bounds check below keeps them inside [0,
        // extent), so a count equal to extent means every byte.
        HashSet<int> stored = new();
        bool writes = false;
        bool escaped = false;
        InstructionInfoFactory infoFactory = new();

        for (int at = 0; at < body.Count; at++)
        {
            Instruction row = body[at];
            // Requiring each instruction to start where the previous one ended keeps the list one
            // contiguous run.
            if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix
                || row.SegmentPrefix != Register.None || row.OpMask != Register.None
                || (at > 0 && body[at - 1].NextIP != row.IP))
                return null;
            if (row.FlowControl == FlowControl.Return)
            {
                bool rootReturn = returnsRoot
                    ? values.GetValueOrDefault(Register.RAX) == input
                    : !values.ContainsKey(Register.RAX);
                // The stack must be back at its entry position, e.g. sub rsp,0x28 undone by add
                // rsp,0x28 before ret.
                if (row.Mnemonic != Mnemonic.Ret
                    || row.OpCount != 0
                    || currentOffset != 0
                    || !rootReturn)
                    return null;
                return new Proof(writes, !escaped && stored.Count == extent);
            }
            if (row.FlowControl == FlowControl.Call)
            {
                // RCX must hold a stack address whose width-byte region AggregateCallOutputs.Owned
                // accepts at the current offset, and no argument register may pass a tracked
                // pointer to the callee.
                if (row.Code != Code.Call_rel32_64
                    || Arguments.Any(values.ContainsKey)
                    || nestedCall(row) is not int width
                    || width <= 0 || width > 64
                    || !rootOffsets.TryGetValue(Register.RCX, out long resultOffset)
                    || !AggregateCallOutputs.Owned(resultOffset, width, currentOffset))
                    return null;
                foreach (Register register in Volatile)
                {
                    values.Remove(register);
                    rootOffsets.Remove(register);
                }
                // RAX is then treated as holding the stack address that RCX carried into the call.
                rootOffsets[Register.RAX] = resultOffset;
                continue;
            }
            if (row.FlowControl != FlowControl.Next)
                return null;
            // xor of a register with itself at 32 bits or more zeroes the full register, ending
            // any tracking it had.
            if (row.Mnemonic == Mnemonic.Xor
                && row.Op0Kind == OpKind.Register
                && row.Op1Kind == OpKind.Register
                && row.Op0Register == row.Op1Register
                && row.Op0Register.GetSize() >= 4)
            {
                values.Remove(row.Op0Register.GetFullRegister());
                rootOffsets.Remove(row.Op0Register.GetFullRegister());
                continue;
            }
            if (row.Mnemonic == Mnemonic.Mov
                && row.Op0Kind == OpKind.Register
                && row.Op1Kind == OpKind.Register
                && row.Op0Register.GetSize() == 8
                && row.Op1Register.GetSize() == 8)
            {
                if (row.Op0Register == Register.RSP)
                    return null;
                // Both maps are read before the destination is cleared, so mov rax,rax keeps its
                // own tracking.
                bool copiedValue = values.TryGetValue(row.Op1Register, out Register copiedRegister);
                bool copiedOffset = rootOffsets.TryGetValue(row.Op1Register, out long copiedRootOffset);
                rootOffsets.Remove(row.Op0Register);
                if (copiedOffset)
                    rootOffsets[row.Op0Register] = copiedRootOffset;
                values.Remove(row.Op0Register);
                if (copiedValue)
                    values[row.Op0Register] = copiedRegister;
                continue;
            }
            // A pushed tracked pointer would land in stack memory this pass does not follow.
            if (row.Mnemonic == Mnemonic.Push && row.Op0Kind == OpKind.Register)
            {
                if (row.Op0Register == Register.RSP
                    || values.ContainsKey(row.Op0Register))
                    return null;
                currentOffset -= 8;
                continue;
            }
            if (row.Mnemonic == Mnemonic.Pop && row.Op0Kind == OpKind.Register)
            {
                if (row.Op0Register == Register.RSP)
                    return null;
                values.Remove(row.Op0Register);
                rootOffsets.Remove(row.Op0Register);
                currentOffset += 8;
                continue;
            }
            // Immediate stack adjustments move currentOffset, e.g. sub rsp,0x28 takes it from 0 to
            // -40.
            if (row.Op0Register == Register.RSP
                && row.Mnemonic is Mnemonic.Add or Mnemonic.Sub
                && row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                currentOffset += (row.Mnemonic == Mnemonic.Sub ? -1 : 1) * (long)row.GetImmediate(1);
                continue;
            }
            if (row.Code == Code.Lea_r64_m
                && row.MemoryBase == Register.RSP
                && row.MemoryIndex == Register.None)
            {
                if (row.Op0Register == Register.RSP)
                    return null;
                values.Remove(row.Op0Register);
                // Example: at offset -40, lea rcx,[rsp+0x20] records RCX as -8 from entry.
                rootOffsets[row.Op0Register] = checked(currentOffset + unchecked((long)row.MemoryDisplacement64));
                continue;
            }
            InstructionInfo info = infoFactory.GetInfo(ref row);
            HashSet<Register> rootReads = new();
            foreach (var operand in info.GetUsedMemory())
            {
                if (values.ContainsKey(operand.Index))
                    return null;
                if (!values.TryGetValue(operand.Base, out Register original))
                {
                    int width = operand.MemorySize.GetSize();
                    if (operand.Index != Register.None || width <= 0)
                        return null;
                    // Stack accesses, direct or through a recorded stack address, pass only if
                    // AggregateCallOutputs.Owned accepts the entry-relative offset and width.
                    if (operand.Base == Register.RSP
                        && AggregateCallOutputs.Owned(checked(currentOffset + unchecked((long)operand.Displacement)), width, currentOffset))
                        continue;
                    if (rootOffsets.TryGetValue(operand.Base, out long rootOffset)
                        && AggregateCallOutputs.Owned(checked(rootOffset + unchecked((long)operand.Displacement)), width, currentOffset))
                    {
                        rootReads.Add(operand.Base);
                        continue;
                    }
                    if (row.IsIPRelativeMemoryOperand
                        && operand.Base is Register.None or Register.RIP)
                        continue;
                    return null;
                }
                // Accesses through a tracked pointer must fit its pointee: with extent 16, a
                // 4-byte access is allowed at displacements 0 through 12.
                long displacement = (long)operand.Displacement;
                int size = operand.MemorySize.GetSize();
                if (operand.Index != Register.None || size <= 0
                    || displacement < 0 || displacement > live[original] - size
                    || operand.Access is not (OpAccess.Read or OpAccess.Write or OpAccess.ReadWrite))
                    return null;
                // The base register is read only to form the address, so the register checks below
                // skip it.
                rootReads.Add(operand.Base);
                // Reading an input byte not yet stored observes prior contents, so Initializes
                // will be false.
                if (original == input && operand.Access is OpAccess.Read or OpAccess.ReadWrite)
                    for (int offset = (int)displacement; offset < displacement + size; offset++)
                        if (!stored.Contains(offset))
                            escaped = true;
                if (operand.Access is OpAccess.Write or OpAccess.ReadWrite
                    && original == input)
                {
                    writes = true;
                    for (int offset = (int)displacement; offset < displacement + size; offset++)
                        stored.Add(offset);
                }
            }
            // A tracked pointer used as a read data operand, outside the mov, push and memory-base
            // paths, is rejected.
            for (int operand = 0; operand < row.OpCount; operand++)
                if (row.GetOpKind(operand) == OpKind.Register
                    && values.ContainsKey(row.GetOpRegister(operand).GetFullRegister())
                    && Reads(info.GetOpAccess(operand)))
                    return null;
            foreach (var register in info.GetUsedRegisters())
            {
                Register full = register.Register.GetFullRegister();
                if (values.ContainsKey(full) && Reads(register.Access) && !rootReads.Contains(full))
                    return null;
                if (Writes(register.Access))
                {
                    if (full == Register.RSP)
                        return null;
                    if (values.ContainsKey(full))
                    {
                        // A tracked register may be overwritten only by a plain write of 32 bits
                        // or more, which replaces its whole 64-bit value.
                        if (register.Register.GetSize() < 4 || register.Access != OpAccess.Write)
                            return null;
                    }
                    values.Remove(full);
                    rootOffsets.Remove(full);
                }
            }
        }
        // Running off the end without a ret proves nothing.
        return null;
    }

    /// <summary>
    /// Conditional accesses count, so a possible read or write is treated as a real one.
    /// </summary>
    private static bool Reads(OpAccess access)
        => access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
    private static bool Writes(OpAccess access)
        => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
