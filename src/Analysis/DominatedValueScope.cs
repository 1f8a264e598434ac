using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>Unique definitions and the graph for following moves that dominate a use; dominance is computed on first need.</summary>
internal struct DominatedValueScope(IReadOnlyDictionary<LocalVariable, Instruction> definitions, ISILControlFlowGraph graph)
{
    public IReadOnlyDictionary<LocalVariable, Instruction> definitions = definitions;
    public ISILControlFlowGraph graph = graph;
    public DominatorInfo? dominators;
}
