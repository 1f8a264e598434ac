/*
 * Turns lifted moves into rsp into stack shifts by running a forward dataflow over the native
 * x86-64 code. For each instruction address the dataflow keeps a map from 64-bit registers to
 * their offset from the current RSP. Flow merges a state into an address and queues it, and the
 * main loop transfers one instruction and hands the result to its successors. Once the queue
 * drains or the budget runs out, each recorded shift is applied to the lifted row at the same
 * address, provided that row's source operand still matches the native one.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAffineStackRecovery
{
    /// <summary>
    /// Follows registers that hold RSP plus a constant (from <c>mov r, rsp</c>, <c>lea r, [rsp+d]</c> and
    /// copies) from the entry and from each root; where a <c>mov rsp, r</c> or <c>lea rsp, [r+d]</c>
    /// restores RSP from such a register, the lifted move into rsp becomes the stack shift it is.
    /// Paths that meet keep only the aliases they agree on.
    /// </summary>
    private static bool Run(ISILControlFlowGraph graph, IReadOnlyList<Instruction> code, IEnumerable<ulong> roots)
    {
        if (code.Count == 0)
            return false;

        // Native rows are keyed by address; where an address repeats, the first row is kept.
        var rows = code.GroupBy(n => n.IP).ToDictionary(group => group.Key, group => group.First());
        var states = new Dictionary<ulong, Dictionary<Register, long>>();
        var work = new Queue<ulong>();
        // On the first visit this stores a copy and queues the address. Later visits keep only the
        // aliases with the same offset on both sides, and requeue only if one was dropped, so a
        // stored map can only shrink. Example: stored {RBP: 32, RBX: 0} meeting {RBP: 32} leaves
        // {RBP: 32} and revisits.
        void Flow(ulong address, Dictionary<Register, long> aliases)
        {
            // A target outside the decoded rows carries no state.
            if (!rows.ContainsKey(address))
                return;
            if (!states.TryGetValue(address, out var known))
            {
                states[address] = new Dictionary<Register, long>(aliases);
                work.Enqueue(address);
                return;
            }
            var agreed = known.Where(pair => aliases.TryGetValue(pair.Key, out var other) && other == pair.Value).ToDictionary(pair => pair.Key, pair => pair.Value);
            if (agreed.Count == known.Count)
                return;
            states[address] = agreed;
            work.Enqueue(address);
        }

        // The entry and each extra root start with no aliases.
        Flow(code[0].IP, []);
        foreach (var root in roots)
            Flow(root, []);

        var shifts = new Dictionary<ulong, long>();
        var factory = new InstructionInfoFactory();
        // After 65,536 dequeues the remaining work is dropped, and the shifts found so far are
        // still applied below.
        for (var budget = 0; work.Count > 0 && budget < 65_536; budget++)
        {
            var address = work.Dequeue();
            var n = rows[address];
            var state = new AffineState { aliases = new Dictionary<Register, long>(states[address]) };

            // Example: mov rbp, rsp gives RBP 0, and sub rsp, 0x20 raises it to 32. Then lea rsp,
            // [rbp-0x10] records a shift of 32 + (-16) = 16 and leaves RBP at 16.
            if (n.Op0Kind == OpKind.Register && n.Op0Register == Register.RSP && n.Mnemonic is Mnemonic.Mov or Mnemonic.Lea)
            {
                long delta = 0;
                // Only a register source for mov, or a base with no index for lea, can be
                // resolved. Otherwise RSP's new place is unknown and every alias is cleared.
                var known = n.Mnemonic == Mnemonic.Mov
                    ? n.Op1Kind == OpKind.Register && TryGetDelta(n.Op1Register, out delta, ref state)
                    : n.MemoryIndex == Register.None && TryGetDelta(n.MemoryBase, out delta, ref state);
                if (known)
                {
                    var shift = n.Mnemonic == Mnemonic.Lea ? delta + (long)n.MemoryDisplacement64 : delta;
                    shifts[n.IP] = shift;
                    // Every alias is relative to RSP, which has just moved.
                    state.aliases = state.aliases.ToDictionary(pair => pair.Key, pair => pair.Value - shift);
                }
                else
                    state.aliases.Clear();
            }
            else if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register && n.Op0Register.GetSize() == 8)
            {
                if (TryGetDelta(n.Op1Register, out var copied, ref state))
                    state.aliases[n.Op0Register] = copied;
                else
                    state.aliases.Remove(n.Op0Register);
            }
            else if (n.Code == Code.Lea_r64_m && n.MemoryIndex == Register.None && TryGetDelta(n.MemoryBase, out var based, ref state))
                state.aliases[n.Op0Register] = based + (long)n.MemoryDisplacement64;
            else
            {
                // push and pop move RSP by -8 or +8, and add or sub rsp with an immediate by that
                // amount; each alias then moves the opposite way, so after a push an alias of 0
                // becomes 8. Registers the instruction writes lose their alias first.
                var pushes = n.Mnemonic switch { Mnemonic.Push => -8L, Mnemonic.Pop => 8L, _ => 0L };
                if (n.Mnemonic is Mnemonic.Sub or Mnemonic.Add && n.Op0Kind == OpKind.Register && n.Op0Register == Register.RSP && n.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
                    pushes = n.Mnemonic == Mnemonic.Add ? (long)n.GetImmediate(1) : -(long)n.GetImmediate(1);
                foreach (var used in factory.GetInfo(n).GetUsedRegisters())
                    if (Writes(used.Access) && used.Register.GetFullRegister() != Register.RSP)
                        state.aliases.Remove(used.Register.GetFullRegister());
                // After a call, the aliases in RAX, RCX, RDX and R8 to R11 are dropped because the
                // callee may change those registers.
                if (pushes != 0)
                    state.aliases = state.aliases.ToDictionary(pair => pair.Key, pair => pair.Value - pushes);
                else if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                    foreach (var volatileRegister in new[] { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 })
                        state.aliases.Remove(volatileRegister);
            }

            // Direct branch targets and the fall-through receive the state. Returns and indirect
            // jumps pass nothing on.
            if (n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch && n.Op0Kind == OpKind.NearBranch64)
                Flow(n.NearBranchTarget, state.aliases);
            if (n.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall)
                Flow(n.NextIP, state.aliases);
        }

        var changed = false;
        foreach (var row in graph.Instructions)
        {
            // Only a two-operand lifted Move at an address with a recorded shift is rewritten, and
            // only when its native source matches and its destination is rsp, either as a register
            // or as a local bound to it.
            if (row.OpCode != OpCode.Move || row.Operands.Count != 2 || !shifts.TryGetValue(row.Address, out var shift)
                || !rows.TryGetValue(row.Address, out var native) || !MatchesSource(native, row.Operands[1])
                || row.Operands[0] is not (Cpp2IL.Core.ISIL.Register { Name: "rsp" } or LocalVariable { Register.Name: "rsp" }))
                continue;
            // The row keeps its address but becomes ShiftStack with the shift as its single int
            // operand.
            row.OpCode = OpCode.ShiftStack;
            row.Operands = [(int)shift];
            changed = true;
        }

        return changed;
    }
}
