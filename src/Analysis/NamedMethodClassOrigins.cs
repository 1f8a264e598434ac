using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Remembers, per control-flow graph, the types whose origin has been recovered, so that later passes can require an argument proof for them.
/// </summary>
internal static class NamedMethodClassOrigins
{
    private static readonly ConditionalWeakTable<ISILControlFlowGraph, HashSet<TypeAnalysisContext>> Recovered = new();

    internal static TypeAnalysisContext? Record(ISILControlFlowGraph? graph, TypeAnalysisContext? type)
    {
        if (graph is not null && type is not null)
            Recovered.GetOrCreateValue(graph).Add(type);

        return type;
    }

    internal static bool RequiresArgumentProof(ISILControlFlowGraph graph, TypeAnalysisContext type)
        => Recovered.TryGetValue(graph, out var types) && types.Contains(type);
}
