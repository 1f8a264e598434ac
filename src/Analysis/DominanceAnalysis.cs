/*
 * Row-level dominance over a control-flow graph: a row dominates another when every path from the
 * entry to the second passes the first. Within one block that is row order; across blocks it is
 * block dominance. Built lazily by ControlFlowGraphExtensions.Dominates.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public class DominanceAnalysis(ControlFlowGraph graph)
{
    public ControlFlowGraph Graph { get; } = graph;

    public DominatorInfo Blocks { get; } = new(graph);

    /// <summary>
    /// Whether <paramref name="dominator"/> runs before <paramref name="row"/> on every path to it.
    /// A row dominates itself. False when either row is not in the graph.
    /// </summary>
    public bool Dominates(Instruction dominator, Instruction row)
    {
        if (ReferenceEquals(dominator, row))
            return true;

        var dominatorBlock = Graph.FindBlockByInstruction(dominator);
        var rowBlock = Graph.FindBlockByInstruction(row);
        if (dominatorBlock == null || rowBlock == null)
            return false;

        if (ReferenceEquals(dominatorBlock, rowBlock))
            return dominatorBlock.Instructions.IndexOf(dominator) < rowBlock.Instructions.IndexOf(row);

        return Blocks.Dominates(dominatorBlock, rowBlock);
    }
}
