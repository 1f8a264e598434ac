using System;
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Il2CppApiFunctions;

/// <summary>
/// The body set backing the classifier's call-target enumeration. An under-report is the
/// dangerous direction.
/// </summary>
internal static class RuntimeHelperReachability
{
    /// <summary>
    /// Failure is returned rather than truncated: a capped-and-accepted trusted set is a hole.
    /// </summary>
    /// <param name="budget">How many distinct bodies to visit before failing.</param>
    internal static bool TryCollect(IEnumerable<ulong> roots, Func<ulong, IReadOnlyList<Instruction>> bodyAt, out Dictionary<ulong, IReadOnlyList<Instruction>> bodies, int budget = 4096)
    {
        bodies = new Dictionary<ulong, IReadOnlyList<Instruction>>();
        var visited = new HashSet<ulong>();
        var queue = new Queue<ulong>(roots);
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            // 0 is a root with no RVA, so skip.
            if (at == 0 || !visited.Add(at))
                continue;
            if (--budget < 0)
            {
                bodies.Clear();
                return false;
            }

            var body = bodyAt(at);

            // A decode window that does not start at the requested address is not an entry body,
            // so neither it nor its call edges are added.
            if (body.Count == 0 || body[0].IP != at)
                continue;
            bodies.Add(at, body);

            var instructionIps = new HashSet<ulong>();
            foreach (var instruction in body)
                instructionIps.Add(instruction.IP);
            foreach (var call in body)
            {
                if (call.Op0Kind != OpKind.NearBranch64)
                    continue;
                // A jump into the body is a fallthrough window boundary or local branch, not a
                // callee. A jump with a target outside the body is an edge, and not enqueuing it
                // is an under-report.
                if ((call.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch) && instructionIps.Contains(call.NearBranchTarget))
                    continue;
                if (call.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                    queue.Enqueue(call.NearBranchTarget);
            }
        }

        return true;
    }
}
