/*
 * Dominance of the blocks of one graph, with row-level queries on top: built once per analysis
 * pass that needs it (callers keep it in a nullable local and create it on first use).
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public class BlockDominators(ControlFlowGraph graph)
{
    private readonly DominanceAnalysis _rows = new(graph);

    public DominatorInfo Info => _rows.Blocks;

    public bool Dominates(Block dominator, Block block) => _rows.Blocks.Dominates(dominator, block);

    public bool Dominates(Instruction dominator, Instruction row) => _rows.Dominates(dominator, row);
}
