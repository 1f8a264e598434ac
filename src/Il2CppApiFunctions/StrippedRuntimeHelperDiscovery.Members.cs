/*
 * Decides, from a decoded x86-64 body given as an instruction list, whether code ends in a return.
 * ClosedReturn checks either a straight epilogue from an address or every path from the body's
 * entry, and ReturnsOnlyZeroFrom checks that RAX is never written after a given instruction. Both
 * map each instruction address to its list index and follow only near 64-bit branches whose
 * targets are in that map. Both treat an int3 as the end of a path.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Il2CppApiFunctions
{
    internal sealed partial class StrippedRuntimeHelperDiscovery
    {
        /// <summary>
        /// Counts conditional writes too, so a write that only might happen still counts; it is
        /// applied to memory operands and to registers alike.
        /// </summary>
        private static bool WritesRegister(OpAccess access) =>
            access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

        /// <summary>
        /// Whether the code at <paramref name="address"/> returns closed. Plainly: a straight epilogue (no call, no
        /// conditional branch, no store but to the frame) up to a return. With <paramref name="whole"/>: the address is
        /// this body's own entry (a call back into it), and every path from it stays in the body and ends in a return or trap.
        /// </summary>
        private static bool ClosedReturn(IReadOnlyList<Instruction> body, ulong address, bool whole = false)
        {
            if (body.Count == 0)
                return false;
            // TryAdd keeps the first index when an address repeats, so a branch to that address
            // lands on the first occurrence.
            var rows = new Dictionary<ulong, int>();
            for (var i = 0; i < body.Count; i++)
                rows.TryAdd(body[i].IP, i);
            if (!rows.TryGetValue(address, out var start))
                return false;
            var factory = new InstructionInfoFactory();
            if (!whole)
            {
                var seen = new HashSet<int>();
                // The seen set stops jump cycles: reaching an index twice ends the loop, and the
                // method returns false.
                for (var at = start; at < body.Count && seen.Add(at);)
                {
                    var row = body[at];
                    if (row.FlowControl == FlowControl.Return)
                        return true;
                    if (row.FlowControl == FlowControl.UnconditionalBranch)
                    {
                        // A branch that is not a near 64-bit jump, or whose target is not in the
                        // body, cannot be followed, so the code is not closed.
                        if (row.Op0Kind != OpKind.NearBranch64 || !rows.TryGetValue(row.NearBranchTarget, out at))
                            return false;
                        continue;
                    }
                    // Any call, conditional branch or other non-sequential flow fails, as does any
                    // memory write whose base is not RSP; e.g. mov [rsp+8],rax passes but mov
                    // [rbx],rax fails.
                    if (row.FlowControl != FlowControl.Next ||
                        factory.GetInfo(row).GetUsedMemory().Any(m => WritesRegister(m.Access) && m.Base != Register.RSP))
                        return false;
                    at++;
                }
                return false;
            }

            // The address must be the body's first instruction, index 0; an address inside the
            // body fails.
            if (start != 0)
                return false;
            var visited = new HashSet<int>();
            var work = new Stack<int>();
            work.Push(0);
            var returns = false;
            while (work.Count > 0)
            {
                var at = work.Pop();
                // Running past the last instruction means a path leaves the body without a return,
                // so the whole check fails.
                if (at >= body.Count)
                    return false;
                if (!visited.Add(at))
                    continue;
                var row = body[at];
                switch (row.FlowControl)
                {
                    case FlowControl.Return:
                        returns = true;
                        continue;
                    case FlowControl.Interrupt when row.Code == Code.Int3:
                        continue;
                    // A call is taken to resume at the next instruction, so it neither ends nor
                    // fails a path.
                    case FlowControl.Next or FlowControl.Call or FlowControl.IndirectCall:
                        work.Push(at + 1);
                        continue;
                    case FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch:
                        if (row.Op0Kind != OpKind.NearBranch64 || !rows.TryGetValue(row.NearBranchTarget, out var target))
                            return false;
                        work.Push(target);
                        if (row.FlowControl == FlowControl.ConditionalBranch)
                            work.Push(at + 1);
                        continue;
                    default:
                        return false;
                }
            }
            // True only if at least one return was reached; a body whose every path ends in int3
            // gives false.
            return returns;
        }

        /// <summary>
        /// Whether every path from the zeroing at <paramref name="ip"/> reaches a return with RAX untouched (no write of
        /// it, no call), so that the function returns zero from there. Traps end a path.
        /// </summary>
        private static bool ReturnsOnlyZeroFrom(IReadOnlyList<Instruction> body, ulong ip)
        {
            var rows = new Dictionary<ulong, int>();
            for (var i = 0; i < body.Count; i++)
                rows.TryAdd(body[i].IP, i);
            if (!rows.TryGetValue(ip, out var start))
                return false;
            var factory = new InstructionInfoFactory();
            var seen = new HashSet<int>();
            var work = new Stack<int>();
            // The walk starts after the zeroing instruction, so that instruction itself is not
            // checked.
            work.Push(start + 1);
            var returns = 0;
            while (work.Count > 0)
            {
                var at = work.Pop();
                if (at >= body.Count)
                    return false;
                if (!seen.Add(at))
                    continue;
                var row = body[at];
                if (row.FlowControl == FlowControl.Return)
                {
                    returns++;
                    continue;
                }
                if (row.Code == Code.Int3)
                    continue;
                // GetFullRegister maps EAX, AX and AL to RAX, so a partial write such as mov al,1
                // fails. Calls also fail.
                if (row.FlowControl is not (FlowControl.Next or FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch) ||
                    factory.GetInfo(row).GetUsedRegisters().Any(u => u.Register.GetFullRegister() == Register.RAX && WritesRegister(u.Access)))
                    return false;
                if (row.FlowControl == FlowControl.Next)
                {
                    work.Push(at + 1);
                    continue;
                }
                if (row.Op0Kind != OpKind.NearBranch64 || !rows.TryGetValue(row.NearBranchTarget, out var target))
                    return false;
                work.Push(target);
                if (row.FlowControl == FlowControl.ConditionalBranch)
                    work.Push(at + 1);
            }
            // For example, xor eax,eax; jmp L; … L: ret gives true.
            return returns > 0;
        }
    }
}
