using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Ordering of definitions and uses inside one function's graph, for the RGCTX dependency walks.
/// </summary>
public static class Il2CppAnalysisDependencyGraph
{
    /// <summary>The dominator tree of one function, as the dependency walks hold it.</summary>
    public sealed class DominatorInfo(ControlFlowGraph graph) : Graphs.DominatorInfo(graph);

    /// <summary>
    /// True if <paramref name="writer"/> executes before <paramref name="use"/> on every path from the function's entry:
    /// earlier in the same block, or in a block that dominates the use's block.
    /// </summary>
    public static bool DominatesWithinFunction(ISILControlFlowGraph graph, Instruction writer, Instruction use)
    {
        var writerBlock = graph.FindBlockByInstruction(writer);
        var useBlock = graph.FindBlockByInstruction(use);
        if (writerBlock == null || useBlock == null)
            return false;

        if (ReferenceEquals(writerBlock, useBlock))
            return writerBlock.Instructions.IndexOf(writer) < useBlock.Instructions.IndexOf(use);

        return Graphs.DominatorInfo.ForDominanceQueries(graph).Dominates(writerBlock, useBlock);
    }
}
