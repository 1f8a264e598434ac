/*
 * Decides whether every backward path from a native argument read reaches a given call without
 * first passing the method entry, an exceptional entry, another call, a memory write or an RSP
 * write. CleanCapturePaths first builds a predecessor map from fall-through and direct-branch
 * edges, and gives up at once on any indirect branch or any branch operand it cannot resolve. It
 * then walks predecessors recursively from the read, and the anchor call ends each path
 * successfully. The walk shares a set of addresses already proven clean, a set of addresses on the
 * current walk and a step budget, and reports through reason the refusal that stopped it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Confines native register captures inside an analysed method. The proof is intentionally asymmetric:
/// indirect branches and every memory/stack write on a path are rejected, so a register alias cannot
/// be clobbered on some other route into an argument read.
/// </summary>
internal static class NativeFrameCaptureProof
{
    internal static bool CleanCapturePaths(
        IReadOnlyDictionary<ulong, Instruction> native,
        ulong anchorCall,
        ulong targetRead,
        IReadOnlyCollection<ulong> exceptionalEntries,
        out string reason)
    {
        reason = "capture-endpoints";
        // Fails with capture-endpoints when call and read are the same address, the anchor is
        // absent or is not a Call, or the read is absent.
        if (anchorCall == targetRead
            || !native.TryGetValue(anchorCall, out var call) || call.FlowControl != FlowControl.Call
            || !native.ContainsKey(targetRead))
            return false;

        // The lowest address is treated as the method entry, so a path that reaches it has come
        // from outside the anchor.
        var entry = native.Keys.Min();
        var predecessors = new Dictionary<ulong, List<ulong>>();

        foreach (var row in native.Values)
        {
            if (row.FlowControl == FlowControl.IndirectBranch)
            {
                reason = "capture-indirect-entry";
                return false;
            }

            // Calls and indirect calls get a fall-through edge, as if control returns to the next
            // instruction.
            if (row.FlowControl is FlowControl.Next or FlowControl.Call or FlowControl.ConditionalBranch or FlowControl.IndirectCall)
                EdgeTo(row.NextIP);

            if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                // Only direct 64-bit near targets can be resolved, so any other operand kind
                // aborts the whole proof.
                if (row.Op0Kind != OpKind.NearBranch64)
                {
                    reason = "capture-branch";
                    return false;
                }
                EdgeTo(row.NearBranchTarget);
            }

            void EdgeTo(ulong destination)
            {
                // Edges leaving the analysed instructions are dropped and add no predecessor.
                if (!native.ContainsKey(destination))
                    return;
                if (!predecessors.TryGetValue(destination, out var edges))
                    predecessors[destination] = edges = [];
                edges.Add(row.IP);
            }
        }

        var active = new HashSet<ulong>();
        var clean = new HashSet<ulong>();
        var info = new InstructionInfoFactory();
        var refusal = "accepted";
        // Each uncached visit costs one step, which bounds both the work and the recursion depth
        // at 4096.
        var budget = 4096;

        var accepted = Reaches(targetRead);
        reason = refusal;
        return accepted;

        bool Reaches(ulong address)
        {
            // Reaching the anchor ends a path successfully, and an address already proven clean is
            // not walked again.
            if (address == anchorCall || clean.Contains(address))
                return true;
            if (address == entry || exceptionalEntries.Contains(address))
            {
                refusal = "capture-entry";
                return false;
            }
            // Revisiting an address still on the current walk means a loop, and loops are refused
            // rather than iterated.
            if (--budget < 0 || !active.Add(address))
            {
                refusal = "capture-cycle-or-budget";
                return false;
            }
            if (!native.TryGetValue(address, out var row) || row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None)
            {
                refusal = "capture-encoding";
                return false;
            }
            // Only straight-line and direct-branch instructions may lie between anchor and read;
            // the anchor itself is accepted before this check.
            if (row.FlowControl is not (FlowControl.Next or FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch))
            {
                refusal = "capture-call-or-exit";
                return false;
            }

            var usage = info.GetInfo(row);
            if (usage.GetUsedMemory().Any(m => WritesMemory(m.Access)))
            {
                refusal = "capture-memory-write";
                return false;
            }

            // Any write access to a register whose full register is RSP, such as push or sub rsp,
            // counts as a stack write.
            if (usage.GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RSP && WritesMemory(r.Access)))
            {
                refusal = "capture-stack-write";
                return false;
            }

            // An address with no in-function predecessor is an unexplained entry.
            if (!predecessors.TryGetValue(address, out var inputs) || inputs.Count == 0)
            {
                refusal = "capture-entry";
                return false;
            }
            foreach (var input in inputs)
            {
                if (!Reaches(input))
                    return false;
            }

            // Only after every predecessor succeeds does the address move from the active set to
            // the clean set.
            active.Remove(address);
            clean.Add(address);
            return true;
        }
    }

    /// <summary>
    /// True for every access kind that may modify the operand, conditional ones included.
    /// </summary>
    internal static bool WritesMemory(OpAccess access)
        => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadCondWrite or OpAccess.ReadWrite;
}
