/*
 * Tracks which general-purpose registers hold a pointer (a root plus a byte offset) through a list
 * of x86-64 rows, and reports that pointer at each row that IsAtomic accepts. FindPointers indexes
 * rows by IP and seeds the start state. It then runs a worklist: Transfer turns a row's incoming
 * state into its outgoing state, and Flow merges that into successors by keeping only the
 * registers on which paths agree. After the fixpoint, each accepted row's base-register pointer is
 * shifted by its displacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAtomicFieldRecovery
{
    /// <summary>
    /// General-purpose registers that the Windows x64 calling convention lets a callee overwrite;
    /// Transfer forgets them after every call before it installs the call's RAX root.
    /// </summary>
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Follows the pointers held in the general-purpose registers through the native body and returns, for every
    /// locked 64-bit exchange-add, the pointer (root and byte offset) its memory operand addresses.
    /// A register holds a pointer when every path into the row agrees on it. Roots are the entry registers of
    /// <paramref name="input"/> (by default the receiver in RCX as root 0) and the values produced at rows: a
    /// 64-bit load through a pointer (<paramref name="load"/>), a RIP-relative load (<paramref name="ipRelative"/>)
    /// and a call result in RAX (<paramref name="call"/>); each returns the root it assigns, or null for none.
    /// Copies, <c>lea</c> and constant additions keep the root and move the offset; any other write loses it.
    /// The rows at <paramref name="entries"/> are also entered from elsewhere, with no pointer known.
    /// </summary>
    internal static Dictionary<ulong, Pointer> FindPointers(IReadOnlyList<Instruction> code,
        Func<int, long, ulong, int?>? load,
        IReadOnlyCollection<ulong>? entries,
        Dictionary<Register, Pointer>? input,
        Func<Instruction, int?>? ipRelative,
        Func<Instruction, IReadOnlyDictionary<Register, Pointer>, int?>? call)
    {
        var result = new Dictionary<ulong, Pointer>();
        if (code.Count == 0)
            return result;
        // Maps IP to row; TryAdd keeps the first row if an IP repeats.
        var index = new Dictionary<ulong, int>();
        for (var i = 0; i < code.Count; i++)
            index.TryAdd(code[i].IP, i);

        // An indirect jump has no known targets: no row's state could be bounded.
        if (code.Any(n => n.FlowControl == FlowControl.IndirectBranch))
            return result;

        // Null means the row has not been reached yet; otherwise it holds the registers every path
        // seen so far agrees on.
        var states = new Dictionary<Register, Pointer>?[code.Count];
        var work = new Queue<int>();
        var queued = new HashSet<int>();

        // The first arrival copies the state. Later arrivals only delete disagreeing registers, so
        // states only shrink and the loop ends. Example: known {RCX:(0,0), RDX:(1,8)} meeting
        // {RCX:(0,0)} drops RDX and requeues the target. A merge that drops nothing returns
        // without requeueing.
        void Flow(int target, Dictionary<Register, Pointer> state)
        {
            if (target < 0 || target >= code.Count)
                return;
            var known = states[target];
            if (known is null)
                states[target] = new Dictionary<Register, Pointer>(state);
            else
            {
                var stale = known.Where(p => !state.TryGetValue(p.Key, out var other) || other != p.Value)
                    .Select(p => p.Key).ToArray();
                if (stale.Length == 0)
                    return;
                foreach (var register in stale)
                    known.Remove(register);
            }

            // The queued set keeps a row from sitting in the queue twice.
            if (queued.Add(target))
                work.Enqueue(target);
        }

        Flow(0, input ?? new Dictionary<Register, Pointer> { [Register.RCX] = new(0, 0) });
        // An empty state at an extra entry leaves nothing there, since any later merge intersects
        // with it.
        foreach (var entry in entries ?? [])
            if (index.TryGetValue(entry, out var at))
                Flow(at, []);

        var info = new InstructionInfoFactory();
        // Allows 64 dequeues per row; running out yields an empty result rather than a partial
        // one.
        var budget = code.Count * 64;
        while (work.Count > 0)
        {
            if (--budget < 0)
                return new Dictionary<ulong, Pointer>();
            var i = work.Dequeue();
            queued.Remove(i);
            var n = code[i];
            // Transfer works on a copy because Flow still compares against the stored incoming
            // state.
            var state = new Dictionary<Register, Pointer>(states[i]!);
            Transfer(n, state);

            switch (n.FlowControl)
            {
                case FlowControl.Return:
                case FlowControl.Interrupt:
                case FlowControl.Exception:
                    break;
                case FlowControl.UnconditionalBranch:
                    // Only direct near branches with an indexed target are followed.
                    if (n.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                        index.TryGetValue(n.NearBranchTarget, out var jump))
                        Flow(jump, state);
                    break;
                case FlowControl.ConditionalBranch:
                    if (n.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                        index.TryGetValue(n.NearBranchTarget, out var branch))
                        Flow(branch, state);
                    // Fall-through requires the next row to sit at NextIP; a gap means no flow.
                    if (i + 1 < code.Count && code[i + 1].IP == n.NextIP)
                        Flow(i + 1, state);
                    break;
                default:
                    if (i + 1 < code.Count && code[i + 1].IP == n.NextIP)
                        Flow(i + 1, state);
                    break;
            }
        }

        for (var i = 0; i < code.Count; i++)
        {
            var n = code[i];
            // Skips rows never reached and rows whose base register holds no agreed pointer.
            if (states[i] is not { } state || !IsAtomic(n) || !state.TryGetValue(n.MemoryBase, out var pointer))
                continue;
            try
            {
                // Example: base (0,16) with displacement 8 records (0,24); overflow skips the row.
                result[n.IP] = pointer with { Offset = checked(pointer.Offset + (long)n.MemoryDisplacement64) };
            }
            catch (OverflowException)
            {
            }
        }

        return result;

        void Transfer(Instruction n, Dictionary<Register, Pointer> state)
        {
            Pointer? produced = null;
            var destination = Register.None;
            // A pointer can only be produced for an unprefixed row writing a full 64-bit register.
            if (!n.IsInvalid && n.SegmentPrefix == Register.None && !n.HasLockPrefix && n.Op0Kind == OpKind.Register &&
                n.Op0Register.IsGPR64())
            {
                destination = n.Op0Register;
                try
                {
                    switch (n.Code)
                    {
                        // If the source register is unknown, produced stays null and the
                        // write-removal below clears the destination.
                        case Code.Mov_r64_rm64 or Code.Mov_rm64_r64 when n.Op1Kind == OpKind.Register:
                            if (state.TryGetValue(n.Op1Register, out var copied))
                                produced = copied;
                            break;
                        case Code.Mov_r64_rm64 when n.Op1Kind == OpKind.Memory && n.IsIPRelativeMemoryOperand:
                            if (ipRelative?.Invoke(n) is { } literal)
                                produced = new Pointer(literal, 0);
                            break;
                        // Example: with RCX = (0,0), mov rax,[rcx+0x18] asks load(0, 24, IP) for a
                        // new root at offset 0.
                        case Code.Mov_r64_rm64 when n.Op1Kind == OpKind.Memory && n.MemoryIndex == Register.None &&
                                                    state.TryGetValue(n.MemoryBase, out var source):
                            if (load?.Invoke(source.Root, checked(source.Offset + (long)n.MemoryDisplacement64), n.IP) is { } loaded)
                                produced = new Pointer(loaded, 0);
                            break;
                        case Code.Lea_r64_m when n.MemoryIndex == Register.None && state.TryGetValue(n.MemoryBase, out var based):
                            produced = based with { Offset = checked(based.Offset + (long)n.MemoryDisplacement64) };
                            break;
                        // Example: RAX = (0,16) after add rax,8 becomes (0,24).
                        case Code.Add_rm64_imm8 or Code.Add_rm64_imm32 when state.TryGetValue(n.Op0Register, out var added):
                            produced = added with { Offset = checked(added.Offset + (long)n.GetImmediate(1)) };
                            break;
                        case Code.Sub_rm64_imm8 or Code.Sub_rm64_imm32 when state.TryGetValue(n.Op0Register, out var subtracted):
                            produced = subtracted with { Offset = checked(subtracted.Offset - (long)n.GetImmediate(1)) };
                            break;
                    }
                }
                catch (OverflowException)
                {
                    // Overflowing offset arithmetic leaves the destination unknown.
                    produced = null;
                }
            }

            if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                // The callback sees the registers as they were before the call clears them.
                var returned = call?.Invoke(n, state);
                foreach (var register in Volatile)
                    state.Remove(register);
                if (returned is { } root)
                    state[Register.RAX] = new Pointer(root, 0);
                return;
            }

            // Every written register, including the destination, is dropped first. GetFullRegister
            // makes a write to EAX also drop RAX. Only then is the produced value reinstalled, so
            // the order matters.
            foreach (var used in info.GetInfo(n).GetUsedRegisters())
                if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    state.Remove(used.Register.GetFullRegister());
            if (produced is { } value && destination != Register.None)
                state[destination] = value;
        }
    }
}
