/*
 * Builds a predicate that proves a local holds a single-dimensional array by walking its
 * definitions backwards. The method overload supplies the two accepted sources: array-typed
 * parameter entry values, and producer instructions. The graph overload indexes definitions once,
 * then for each queried local follows plain moves and phi inputs breadth-first. Every path must
 * end at a producer or an array parameter, and any other definition fails the whole proof. Answers
 * are cached per queried local.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>Proves that a local holds an array by following local and phi data
/// movement: every defining value on every incoming path must be a recognised
/// array producer or an array-typed parameter entry value.</summary>
internal static class NominalArrayHeaderProof
{
    internal static Func<LocalVariable, bool> Create(MethodAnalysisContext method)
        => Create(method.ControlFlowGraph!, local => local.ParameterIndex >= 0 && local.ParameterIndex < method.Parameters.Count && method.Parameters[local.ParameterIndex].ParameterType is SzArrayTypeAnalysisContext,
            row => row.OpCode == OpCode.Move && row.Operands is [LocalVariable, FieldReference { Field.BackingData: not null, Field.FieldType: SzArrayTypeAnalysisContext }] && !row.NumericConversion.HasValue && !row.WidthExtension.HasValue
                   || row.OpCode == OpCode.Call && row.Operands.Count >= 2 && (row.Operands[0] is MethodAnalysisContext { Definition: not null, ReturnType: SzArrayTypeAnalysisContext } || row.Operands[0] is string call && call == "SzArrayNew" && row.Operands.Count >= 3 && (row.Operands[2] is SzArrayTypeAnalysisContext || row.Operands[2] is RuntimeClassTypeAnalysisContext { RepresentedType: SzArrayTypeAnalysisContext })));

    internal static Func<LocalVariable, bool> Create(ISILControlFlowGraph graph, Func<LocalVariable, bool> entryArray, Func<Instruction, bool> referenceProducer)
    {
        // Definitions are captured when Create runs, so the predicate keeps describing the graph
        // as it was then.
        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
        // Only the queried root's result is cached; locals visited on the way are not.
        var cache = new Dictionary<LocalVariable, bool>();
        return root =>
        {
            if (cache.TryGetValue(root, out var cached))
                return cached;
            var queue = new Queue<LocalVariable>();
            queue.Enqueue(root);
            var seen = new HashSet<LocalVariable>();
            var produced = false;
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // The seen set ends phi and move cycles; revisiting a local adds nothing and does
                // not mark the path as proven.
                if (!seen.Add(current))
                    continue;
                if (!definitions.TryGetValue(current, out var defs))
                {
                    // Locals without a definition are entry values; they
                    // count only when they are array-typed parameters.
                    if (!entryArray(current))
                        return cache[root] = false;
                    produced = true;
                    continue;
                }
                // A local defined more than once has no single source to follow.
                if (defs.Length != 1)
                    return cache[root] = false;
                var definition = defs[0];
                if (referenceProducer(definition)) { produced = true; continue; }
                // A phi needs at least two incoming locals (three operands) and all of them are
                // followed; constants or other operands fail the proof.
                if (definition is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [LocalVariable, LocalVariable source] })
                    queue.Enqueue(source);
                else if (definition.OpCode == OpCode.Phi && definition.Operands.Count >= 3 && definition.Operands.Skip(1).All(o => o is LocalVariable))
                    foreach (var incoming in definition.Operands.Skip(1).Cast<LocalVariable>())
                        queue.Enqueue(incoming);
                else return cache[root] = false;
            }
            // This can be false when every path only loops back, for example x = phi(y, y) with y
            // = move x.
            return cache[root] = produced;
        };
    }
}
