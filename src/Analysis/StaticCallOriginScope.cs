using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>State of the walk that traces a static call target back to the constructor's metadata: the constructor, unique definitions, graph and dominance.</summary>
internal struct StaticCallOriginScope(
    ConcreteGenericMethodAnalysisContext constructor,
    IReadOnlyDictionary<LocalVariable, Instruction> definitions,
    ISILControlFlowGraph graph,
    DominatorInfo dominance)
{
    public ConcreteGenericMethodAnalysisContext constructor = constructor;
    public IReadOnlyDictionary<LocalVariable, Instruction> definitions = definitions;
    public ISILControlFlowGraph graph = graph;
    public DominatorInfo dominance = dominance;
}
