/*
 * Marks field reads in an async state machine's MoveNext whose timing must be kept, so they are
 * not moved past protected regions. The method overload filters by value model and type shape,
 * then hands the control flow graph to the graph overload. That overload walks single-assignment
 * move chains back from phi inputs and early field loads, and flags each field-reading move it
 * reaches.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis
{
    internal static class AsyncProtectedReadTiming
    {
        /// <summary>
        /// Continues only for a MoveNext on a value type that also declares SetStateMachine, under
        /// a value model other than New or Default.
        /// </summary>
        internal static bool Run(MethodAnalysisContext method)
        {
            if (method.AppContext.ValueModel is ValueModelMode.New or ValueModelMode.Default ||
                method.Name != "MoveNext" ||
                method.DeclaringType is not { IsValueType: true } declaringType ||
                !declaringType.Methods.Any(m => m.Name == "SetStateMachine"))
                return false;

            var graph = method.ControlFlowGraph;
            return graph != null && Run(graph);
        }

        internal static bool Run(Graphs.ISILControlFlowGraph graph)
        {
            // With no protected region there is nothing whose ordering needs keeping.
            if (graph.ExceptionalEntries.Count == 0)
                return false;

            // Locals assigned more than once are dropped, so every chain step maps to exactly one
            // instruction.
            var definitions = graph.Instructions
                .Where(r => r.Destination is LocalVariable)
                .GroupBy(r => (LocalVariable)r.Destination!)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single());
            // Earliest protected start; a field load at 0x10 counts as loaded at entry when this
            // is 0x20.
            var firstProtected = graph.ExceptionalEntries.Min(e => e.edge.ProtectedStart);
            var loadedAtEntry = definitions
                .Where(pair => pair.Value.Address != 0 && pair.Value.Address < firstProtected &&
                               pair.Value.OpCode == OpCode.Move && pair.Value.Operands.Count == 2 &&
                               pair.Value.Operands[1] is FieldReference)
                .Select(pair => pair.Key);
            // Seeds are each local operand of a phi after the first, plus the early field loads.
            var toVisit = new Queue<LocalVariable>(graph.Instructions
                .Where(r => r.OpCode == OpCode.Phi)
                .SelectMany(r => r.Operands.Skip(1))
                .OfType<LocalVariable>()
                .Concat(loadedAtEntry));
            var visited = new HashSet<LocalVariable>();
            var changed = false;

            while (toVisit.Count != 0)
            {
                var variable = toVisit.Dequeue();
                // The visited set stops cycles from looping forever.
                if (!visited.Add(variable) || !definitions.TryGetValue(variable, out var definition) ||
                    definition.OpCode != OpCode.Move || definition.Operands.Count != 2)
                    continue;

                if (definition.Operands[1] is LocalVariable sourceVariable)
                {
                    toVisit.Enqueue(sourceVariable);
                    continue;
                }

                if (definition.Address == 0 || definition.Operands[1] is not FieldReference)
                    continue;

                // Reports a change only when the flag was previously unset.
                changed |= !definition.PreservesReadTiming;
                definition.PreservesReadTiming = true;
            }

            return changed;
        }
    }
}
