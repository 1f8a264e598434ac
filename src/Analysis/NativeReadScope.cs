/*
 * Computes, over one native x86 instruction list keyed by address, the addresses reachable forward
 * from given writers or backward from given reads. Both walks follow only fall-through and direct
 * near branches, and treat calls as returning to the next instruction. They return null rather
 * than a partial set when a start address is absent, a direct branch leaves the body, or an
 * instruction has no fixed successor.
 */
namespace Cpp2IL.Core.Analysis;

internal static class NativeReadScope
{
    internal static HashSet<ulong>? ReachableFrom(IReadOnlyList<Iced.Intel.Instruction> body, IReadOnlyCollection<ulong> writers)
    {
        // ToDictionary throws if two instructions share an IP, so the body must have unique
        // addresses.
        Dictionary<ulong, Iced.Intel.Instruction> nodes = body.ToDictionary(row => row.IP);
        HashSet<ulong> reachable = [];
        // An empty writers collection passes this check and yields an empty set, unlike Ancestors.
        if (writers.Any(at => !nodes.ContainsKey(at))) return null;

        Stack<ulong> pending = new(writers);
        while (pending.TryPop(out ulong at))
        {
            // An address seen before is skipped, so loops in the body end instead of cycling
            // forever.
            if (!reachable.Add(at)) continue;
            Iced.Intel.Instruction row = nodes[at];
            switch (row.FlowControl)
            {
                case Iced.Intel.FlowControl.Next:
                case Iced.Intel.FlowControl.Call:
                case Iced.Intel.FlowControl.IndirectCall:
                    Continue(row.NextIP);
                    break;
                case Iced.Intel.FlowControl.UnconditionalBranch:
                    if (!nodes.ContainsKey(row.NearBranchTarget)) return null;
                    Continue(row.NearBranchTarget);
                    break;
                // Example: body 0x10 jz 0x20, 0x12 ret, 0x20 ret with writer 0x10 gives {0x10,
                // 0x12, 0x20}.
                case Iced.Intel.FlowControl.ConditionalBranch:
                    if (!nodes.ContainsKey(row.NearBranchTarget)) return null;
                    Continue(row.NextIP);
                    Continue(row.NearBranchTarget);
                    break;
                case Iced.Intel.FlowControl.Return:
                case Iced.Intel.FlowControl.Interrupt:
                    break;
                // Indirect jumps and other transfers without a fixed target leave reachability
                // unknown, so the whole result is null.
                default:
                    return null;
            }
        }

        return reachable;

        void Continue(ulong next)
        {
            // A fall-through past the last instruction is dropped silently instead of failing the
            // walk.
            if (nodes.ContainsKey(next)) pending.Push(next);
        }
    }

    internal static HashSet<ulong>? Ancestors(IReadOnlyList<Iced.Intel.Instruction> body, IReadOnlyCollection<ulong> reads)
    {
        // No reads means no scope, which is reported as null.
        if (reads.Count == 0) return null;
        Dictionary<ulong, Iced.Intel.Instruction> nodes = body.ToDictionary(row => row.IP);
        if (reads.Any(at => !nodes.ContainsKey(at))) return null;

        // Inverted successor edges, then the reads walked backwards. A successor outside the body
        // contributes no edge; a transfer with no fixed successor makes the scope unidentifiable.
        Dictionary<ulong, List<ulong>> predecessors = nodes.Keys.ToDictionary(at => at, _ => new List<ulong>());
        // Every instruction is checked here, reached or not, so one unsupported transfer anywhere
        // in the body makes the result null.
        foreach (Iced.Intel.Instruction row in body)
        {
            switch (row.FlowControl)
            {
                case Iced.Intel.FlowControl.Next:
                case Iced.Intel.FlowControl.Call:
                case Iced.Intel.FlowControl.IndirectCall:
                    AddPredecessor(row.NextIP);
                    break;
                case Iced.Intel.FlowControl.ConditionalBranch:
                    if (!nodes.ContainsKey(row.NearBranchTarget)) return null;
                    AddPredecessor(row.NextIP);
                    AddPredecessor(row.NearBranchTarget);
                    break;
                case Iced.Intel.FlowControl.UnconditionalBranch:
                    if (!nodes.ContainsKey(row.NearBranchTarget)) return null;
                    AddPredecessor(row.NearBranchTarget);
                    break;
                case Iced.Intel.FlowControl.Return:
                case Iced.Intel.FlowControl.Interrupt:
                    break;
                default:
                    return null;
            }

            void AddPredecessor(ulong next)
            {
                if (predecessors.TryGetValue(next, out List<ulong>? list)) list.Add(row.IP);
            }
        }

        HashSet<ulong> sourced = [];
        Stack<ulong> pending = new(reads);
        while (pending.TryPop(out ulong at))
        {
            // The starting reads themselves are included in the result.
            if (!sourced.Add(at)) continue;
            foreach (ulong predecessor in predecessors[at]) pending.Push(predecessor);
        }

        return sourced;
    }
}
