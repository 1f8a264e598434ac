/*
 * Decides whether the frame state before a call can be proven by collecting every instruction that
 * can reach the call and passing them, in body order, to NativeUnaddressedFrame.Prove. Control
 * flow is rebuilt only among instructions that have an entry in coordinates.Before, so edges to
 * any other address are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFramePrivacy
{
    internal static bool Before(IReadOnlyList<Instruction> body, NativeFrameCoordinates coordinates, ulong call)
    {
        var rows = body.Where(row => coordinates.Before.ContainsKey(row.IP)).ToDictionary(row => row.IP);
        // Fails unless the target is one of those rows and is a direct call; an indirect call is
        // not accepted as the target.
        if (!rows.TryGetValue(call, out var callRow) || callRow.FlowControl != FlowControl.Call)
            return false;
        var predecessors = rows.Keys.ToDictionary(at => at, _ => new List<ulong>());
        foreach (var row in rows.Values)
        {
            switch (row.FlowControl)
            {
                case FlowControl.Next or FlowControl.Call or FlowControl.IndirectCall:
                    Add(row.NextIP);
                    break;
                case FlowControl.ConditionalBranch:
                    Add(row.NextIP); Add(row.NearBranchTarget);
                    break;
                case FlowControl.UnconditionalBranch:
                    Add(row.NearBranchTarget);
                    break;
                case FlowControl.Return or FlowControl.Interrupt:
                    break;
                // Any other flow kind, such as an indirect branch, leaves the graph unknown, so
                // the whole check fails instead of proving on a partial graph.
                default:
                    return false;
            }

            void Add(ulong next) { if (predecessors.TryGetValue(next, out var incoming)) incoming.Add(row.IP); }
        }

        var ancestors = new HashSet<ulong>();
        var work = new Stack<ulong>();
        work.Push(call);
        // Backward walk over predecessors: the call itself joins the set, and loops end because
        // HashSet.Add rejects an address already seen.
        while (work.TryPop(out var at))
            if (ancestors.Add(at)) foreach (var prior in predecessors[at]) work.Push(prior);
        return NativeUnaddressedFrame.Prove(body.Where(row => ancestors.Contains(row.IP)).ToArray(), coordinates);
    }
}
