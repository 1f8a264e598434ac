using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

/// <summary>State shared by the recursive walk that builds a constructor's control tree: the graph and the remaining block budget.</summary>
internal struct ControlNodeScope(ISILControlFlowGraph graph, int budget)
{
    public ISILControlFlowGraph graph = graph;
    public int budget = budget;
}
