/*
 * Checks a function's decoded instructions to prove that every path returns in RAX the pointer
 * that arrived in RCX. Matches walks the paths from a stack, and each path carries an Aliases
 * state: the registers and stack slots holding the pointer, plus the stack pointer's distance from
 * entry. Conditional branches split paths, the caller's predicates judge calls, and Track updates
 * the state for each straight-line instruction. A repeated state at the same index ends that path,
 * while an unknown jump, a lost stack pointer, a spent budget or an unbalanced return fails the
 * whole proof.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static partial class NativeReturnedOutputPointerProof
{
    /// <summary>
    /// After an allowed thunk or indirect call, none of these registers can be assumed to still
    /// hold the pointer.
    /// </summary>
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    private static bool Writes(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Whether every path of <paramref name="body"/> returns, in RAX, the output pointer it received in RCX, following
    /// it through register copies and frame spills. Direct calls must reach <paramref name="thunkEntry"/> functions (the
    /// volatile registers are lost), <paramref name="emptyMethodEntry"/> ones (a bare return that keeps every register)
    /// or <paramref name="noReturn"/> ones (the path ends); indirect calls must be at <paramref name="incomingEntry"/>
    /// addresses, the dispatches proven to reach managed entries. Anything else, or a jump out of the body, refuses.
    /// </summary>
    internal static bool Matches(IReadOnlyList<Instruction> body, Func<ulong, bool> thunkEntry,
        Func<ulong, bool> incomingEntry, Func<ulong, bool> noReturn, Func<ulong, bool> emptyMethodEntry)
    {
        if (body.Count == 0)
            return false;
        // Maps each instruction address to its position so that branch targets resolve to indexes.
        // A repeated address refuses the proof.
        var index = new Dictionary<ulong, int>();
        for (var i = 0; i < body.Count; i++)
            if (!index.TryAdd(body[i].IP, i))
                return false;
        var factory = new InstructionInfoFactory();
        // Deduplicates states per index by their text key, so a loop stops being walked once its
        // state no longer changes.
        var seen = new HashSet<(int, string)>();
        var work = new Stack<(int Index, Aliases State)>();
        work.Push((0, new Aliases([Register.RCX], [], 0)));
        // Caps the total steps across all paths; for example, a 10-instruction body gets 10*32+64
        // = 384 steps before the proof gives up.
        var budget = body.Count * 32 + 64;
        var returned = false;
        while (work.Count > 0)
        {
            var (at, state) = work.Pop();
            while (true)
            {
                if (at >= body.Count || --budget < 0)
                    return false;
                if (!seen.Add((at, state.Key)))
                    break;
                var row = body[at];
                if (row.IsInvalid)
                    return false;
                if (row.FlowControl == FlowControl.Return)
                {
                    // The pointer must be in RAX and the stack pointer must be back at its entry
                    // value, so every push and frame allocation must have been undone.
                    if (!state.Registers.Contains(Register.RAX) || state.Stack != 0)
                        return false;
                    returned = true;
                    break;
                }
                if (row.Code == Code.Int3)
                    break;
                if (row.FlowControl == FlowControl.Call && row.Op0Kind == OpKind.NearBranch64)
                {
                    var target = row.NearBranchTarget;
                    if (noReturn(target))
                        break;
                    if (!emptyMethodEntry(target))
                    {
                        if (!thunkEntry(target))
                            return false;
                        // An empty method keeps all registers, so its aliases survive. A thunk
                        // call drops the volatile registers, leaving only callee-saved registers
                        // and spills.
                        state.Registers.ExceptWith(Volatile);
                    }
                    at++;
                    continue;
                }
                if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                {
                    // Indirect calls, and direct calls without a plain 64-bit target, are judged
                    // by the call's own address rather than by its destination.
                    if (!incomingEntry(row.IP))
                        return false;
                    state.Registers.ExceptWith(Volatile);
                    at++;
                    continue;
                }
                if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                {
                    if (row.Op0Kind != OpKind.NearBranch64 || !index.TryGetValue(row.NearBranchTarget, out var target))
                        return false;
                    if (row.FlowControl == FlowControl.ConditionalBranch)
                        work.Push((at + 1, state.Copy()));
                    at = target;
                    continue;
                }
                if (row.FlowControl != FlowControl.Next || !Track(row, state, factory))
                    return false;
                at++;
            }
        }
        // True only if at least one path reached a return; a body whose every path ends in int3 or
        // no-return calls does not match.
        return returned;
    }

    /// <summary>Registers and frame slots (keyed from the entry stack pointer) holding the output pointer on one path.</summary>
    internal sealed class Aliases(HashSet<Register> registers, HashSet<long> spills, long stack)
    {
        internal readonly HashSet<Register> Registers = registers;
        internal readonly HashSet<long> Spills = spills;
        /// <summary>
        /// Stack is the current stack pointer minus its entry value and is negative after pushes;
        /// spill offsets use the same origin.
        /// </summary>
        internal long Stack = stack;

        internal Aliases Copy() => new(new(Registers), new(Spills), Stack);

        /// <summary>
        /// Sorted so that equal states give equal keys; for example, Stack -8 with {RBX} and spill
        /// {-8} gives "-8/RBX/-8".
        /// </summary>
        internal string Key => Stack + "/" + string.Join(",", Registers.OrderBy(r => r)) + "/" +
                               string.Join(",", Spills.OrderBy(s => s));

        internal void Set(Register register, bool alias)
        {
            if (alias) Registers.Add(register.GetFullRegister());
            else Registers.Remove(register.GetFullRegister());
        }

        /// <summary>
        /// Drops each 8-byte spill slot that overlaps the written range from offset to
        /// offset+width, with a zero width counting as one byte. For example, a 4-byte write at -12
        /// removes a slot at -16, because -16 &lt; -8 and -12 &lt; -8.
        /// </summary>
        internal void Forget(long offset, int width) =>
            Spills.RemoveWhere(s => s < offset + Math.Max(1, width) && offset < s + 8);
    }

    /// <summary>Follows the pointer through one straight instruction; false when the stack pointer is lost.</summary>
    internal static bool Track(Instruction row, Aliases state, InstructionInfoFactory factory)
    {
        switch (row.Mnemonic)
        {
            // A push moves the stack pointer and then stores, so the new slot sits at the new
            // Stack; its old contents are forgotten before the pushed alias is recorded.
            case Mnemonic.Push when row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8:
                state.Stack -= 8;
                state.Forget(state.Stack, 8);
                if (state.Registers.Contains(row.Op0Register)) state.Spills.Add(state.Stack);
                return true;
            case Mnemonic.Pop when row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8 && row.Op0Register != Register.RSP:
                // Pop reads the slot at the current Stack before moving up, and the destination
                // becomes an alias exactly when that slot held the pointer.
                state.Set(row.Op0Register, state.Spills.Contains(state.Stack));
                state.Stack += 8;
                return true;
            case Mnemonic.Add or Mnemonic.Sub when row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP &&
                                                 row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64:
                state.Stack += row.Mnemonic == Mnemonic.Add ? (long)row.GetImmediate(1) : -(long)row.GetImmediate(1);
                return true;
            case Mnemonic.Mov when row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8 && row.Op0Register != Register.RSP:
                // The destination becomes an alias only when it copies an aliased register or
                // loads a tracked spill through rsp; any other source clears it.
                state.Set(row.Op0Register, row.Op1Kind == OpKind.Register
                    ? state.Registers.Contains(row.Op1Register)
                    : row.Op1Kind == OpKind.Memory && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None &&
                      state.Spills.Contains(state.Stack + (long)row.MemoryDisplacement64));
                return true;
            case Mnemonic.Lea when row.Op0Register.GetSize() == 8 && row.Op0Register != Register.RSP && row.MemoryIndex == Register.None &&
                                   row.MemoryDisplacement64 == 0 && row.MemoryBase.GetSize() == 8 && row.MemoryBase != Register.RSP:
                state.Set(row.Op0Register, state.Registers.Contains(row.MemoryBase));
                return true;
            case Mnemonic.Mov when row.Op0Kind == OpKind.Memory && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None:
            {
                // Converts an rsp-relative store to an entry-relative offset; for example, mov
                // [rsp+0x20], rcx with Stack -48 writes slot -16.
                var offset = state.Stack + (long)row.MemoryDisplacement64;
                state.Forget(offset, row.MemorySize.GetSize());
                if (row.Op1Kind == OpKind.Register && row.Op1Register.GetSize() == 8 && state.Registers.Contains(row.Op1Register))
                    state.Spills.Add(offset);
                return true;
            }
        }

        var info = factory.GetInfo(row);
        foreach (var used in info.GetUsedRegisters())
            if (Writes(used.Access))
            {
                if (used.Register.GetFullRegister() == Register.RSP)
                    return false;
                state.Set(used.Register, false);
            }
        foreach (var memory in info.GetUsedMemory())
            if (Writes(memory.Access) && memory.Base == Register.RSP)
                state.Forget(state.Stack + (long)memory.Displacement, memory.MemorySize.GetSize());
        return true;
    }
}
