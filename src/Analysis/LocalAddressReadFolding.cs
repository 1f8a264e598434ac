/*
 * Replaces a pointer-sized memory read whose base traces back, through single-definition Moves, to
 * the address of a reference-typed local with that local itself. Run walks every operand of every
 * row. The local function ResolveAddressedLocal follows the chain, and DefinitionPrecedes checks
 * that each definition comes before its use. The definition map, escaped set, closed-graph flag
 * and dominator data are built lazily once and shared across the whole run.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces a plain pointer-sized read through an address that a chain of single-definition Moves
/// traces back to `&amp;local` with the local itself, when the local is of a reference type.
/// </summary>
internal static class LocalAddressReadFolding
{
    internal static bool Run(ISILControlFlowGraph graph, int pointerSize)
    {
        // Any other pointer size leaves the graph unchanged and reports no change.
        if(pointerSize is not (4 or 8))
            return false;

        var rows = graph.Instructions;
        Dictionary<LocalVariable, Instruction>? definitions = null;
        HashSet<LocalVariable>? escaped = null;
        DominatorInfo? dominance = null;
        bool? closedGraph = null;
        var changed = false;

        foreach(var row in rows)
        {
            for(var operandIndex = 0; operandIndex < row.Operands.Count; operandIndex++)
            {
                // An operand that is also the destination is written, not read, so it is left
                // alone.
                if(row.Destination != null && row.Destination == row.Operands[operandIndex])
                    continue;

                if(operandIndex == 0 && row.OpCode == OpCode.Move)
                    continue;

                if(row.Operands[operandIndex] is not MemoryOperand memory)
                    continue;

                // Only a bare [base] read of exactly pointer width qualifies. Any displacement,
                // index, scale or recovered lane is skipped.
                if(memory.Addend != 0 || memory.Index != null || memory.Scale != 0 || memory.IsRecoveredLane || memory.ValueSize != pointerSize)
                    continue;

                var local = ResolveAddressedLocal(memory.Base, row, new HashSet<LocalVariable>());
                if(local != null)
                {
                    // For example, with t1 = &x, t2 = t1 and y = [t2], where x is a
                    // reference-typed local, the operand [t2] becomes x.
                    row.Operands[operandIndex] = local;
                    changed = true;
                }
            }
        }

        return changed;

        bool DefinitionPrecedes(Instruction definition, Instruction use)
        {
            var definingBlock = graph.FindBlockByInstruction(definition);
            var usingBlock = graph.FindBlockByInstruction(use);
            if(definingBlock == null || usingBlock == null)
                return false;

            // Within one block, order in the instruction list decides whether the definition comes
            // first.
            if(ReferenceEquals(definingBlock, usingBlock))
                return definingBlock.Instructions.IndexOf(definition) < definingBlock.Instructions.IndexOf(use);

            // Dominance is only trusted when every predecessor and successor is itself among the
            // graph's blocks; otherwise the answer is false.
            closedGraph ??= graph.Blocks.All(block => block.Predecessors.All(graph.Blocks.Contains) && block.Successors.All(graph.Blocks.Contains));
            if(!closedGraph.Value)
                return false;

            dominance ??= DominatorInfo.ForDominanceQueries(graph);
            return dominance.Dominates(definingBlock, usingBlock);
        }

        LocalVariable? ResolveAddressedLocal(object? address, Instruction use, HashSet<LocalVariable> seen)
        {
            if(address is AddressOfOperand { Value: LocalVariable addressed })
            {
                var type = addressed.Type;
                // A local with an unknown, value, wrapped or generic-parameter type is not folded.
                if(type != null && !type.IsValueType && type is not WrappedTypeAnalysisContext && type is not GenericParameterTypeAnalysisContext)
                    return addressed;
            }

            // The seen set stops the walk on cyclic Move chains.
            if(address is not LocalVariable local || !seen.Add(local))
                return null;

            escaped ??= LocalVariables.CollectAddressedLocals(rows);
            definitions ??= rows
                .Where(r => r.Destination is LocalVariable)
                .GroupBy(r => (LocalVariable)r.Destination)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single());

            // The local must have exactly one definition, must never have its address taken and
            // must be defined before the use being resolved.
            if(escaped.Contains(local) || !definitions.TryGetValue(local, out var definition) || !DefinitionPrecedes(definition, use))
                return null;

            if(definition.OpCode != OpCode.Move || definition.Operands.Count != 2 || definition.CarriesASpellableConversion || definition.NumericConversion.HasValue || definition.WidthExtension.HasValue)
                return null;

            // Recurses on the Move's source, with the Move itself as the new use point.
            return ResolveAddressedLocal(definition.Operands[1], definition, seen);
        }
    }
}
