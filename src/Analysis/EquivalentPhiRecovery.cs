/*
 * Merges phi instructions within a block that compute the same values. Run first maps each local
 * assigned exactly once to its defining instruction. It then resolves every phi input through
 * chains of moves from those locals. It compares each phi's resolved inputs with those of earlier
 * phis in the same block. On a match, every use of the later result in the graph is rewritten to
 * the earlier result, and the later phi becomes an operand-free Nop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static class EquivalentPhiRecovery
{
    public static void Run(ISILControlFlowGraph graph)
    {
        var definitions = BuildUniqueDefinitionMap(graph);

        foreach (var block in graph.Blocks)
        {
            // Recreated for each block, so phis in different blocks are never merged.
            List<(List<object> Inputs, LocalVariable Result)> equivalentPhis = new();
            foreach (var instruction in block.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi))
            {
                var destination = (LocalVariable)instruction.Operands[0];
                var inputs = instruction.Operands
                    .Skip(1)
                    .Select(operand => ResolveMoveAlias(operand, definitions))
                    .ToList();

                // Inputs are compared by position. For example, phi a = (x, y) and phi b = (c, y),
                // where c was assigned once by a move from x, both resolve to (x, y), so b is
                // folded into a. A phi with inputs (y, x) would not match.
                var existing = equivalentPhis.FirstOrDefault(candidate =>
                    candidate.Inputs.Count == inputs.Count &&
                    candidate.Inputs.Zip(inputs, static (a, b) => Equals(a, b)).All(static equal => equal));

                // A default tuple from FirstOrDefault has a null Result, which marks "no
                // equivalent phi yet".
                if (existing.Result == null)
                {
                    equivalentPhis.Add((inputs, destination));
                    continue;
                }

                ReplaceLocal(graph, destination, existing.Result);
                instruction.OpCode = OpCode.Nop;
                instruction.Operands = new List<object>();
            }
        }
    }

    /// <summary>
    /// A local that is assigned a second time is removed and remembered in the duplicated set, so a
    /// third assignment cannot re-add it.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var duplicated = new HashSet<LocalVariable>();

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable destination || duplicated.Contains(destination))
                continue;

            if (definitions.ContainsKey(destination))
            {
                definitions.Remove(destination);
                duplicated.Add(destination);
            }
            else
            {
                definitions.Add(destination, instruction);
            }
        }

        return definitions;
    }

    private static object ResolveMoveAlias(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var visited = new HashSet<LocalVariable>();
        // The visited set stops move cycles. For example, with a = move b and b = move 5, a
        // resolves to 5.
        while (operand is LocalVariable local && visited.Add(local) && definitions.TryGetValue(local, out var definition) && definition.OpCode == OpCode.Move && definition.Operands[1] is LocalVariable or IConvertible)
            operand = definition.Operands[1];

        return operand;
    }

    private static void ReplaceLocal(ISILControlFlowGraph graph, LocalVariable local, LocalVariable replacement)
    {
        foreach (var instruction in graph.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                switch (instruction.Operands[i])
                {
                    // Locals are matched here by reference identity, while memory operands below
                    // use Equals.
                    case LocalVariable operandLocal when ReferenceEquals(operandLocal, local):
                        instruction.Operands[i] = replacement;
                        break;
                    case FieldReference fieldReference when ReferenceEquals(fieldReference.Local, local):
                        fieldReference.Local = replacement;
                        break;
                    case MemoryOperand memory:
                        if (Equals(memory.Base, local))
                            memory.Base = replacement;
                        if (Equals(memory.Index, local))
                            memory.Index = replacement;
                        // Writing the operand back keeps the change even if the pattern match
                        // produced a copy of a value type.
                        instruction.Operands[i] = memory;
                        break;
                }
            }
        }
    }
}
