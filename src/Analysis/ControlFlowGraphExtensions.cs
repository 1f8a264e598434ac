/*
 * Queries over control-flow graphs that keep their working state in a caller-held slot, so a
 * pass asking many questions computes dominance once.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static class ControlFlowGraphExtensions
{
    /// <summary>
    /// Whether <paramref name="dominator"/> runs before <paramref name="row"/> on every path to it,
    /// computing the graph's dominance into <paramref name="dominance"/> on first use.
    /// </summary>
    public static bool Dominates(this ControlFlowGraph graph, Instruction dominator, Instruction row, ref DominanceAnalysis? dominance)
    {
        if (dominance == null || !ReferenceEquals(dominance.Graph, graph))
            dominance = new DominanceAnalysis(graph);
        return dominance.Dominates(dominator, row);
    }
}
