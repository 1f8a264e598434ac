using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>Whether the phi joins exactly two paths and names them in its own predecessor list.</summary>
    private static bool IsSelectionJoin(Instruction phi, Block block)
        => block.Predecessors.Count == 2 && PhiMatchesPredecessors(phi, block);

    /// <summary>
    /// The predecessor of <paramref name="join"/> that the guard's <paramref name="arm"/> leads to along a
    /// chain of single-successor blocks: the guard itself when the arm is the join; null otherwise.
    /// </summary>
    private static Block? FindSelectionPredecessor(ISILControlFlowGraph graph, Block guard, Block arm, Block join)
    {
        if (ReferenceEquals(arm, join))
            return join.Predecessors.Contains(guard) ? guard : null;

        var cursor = arm;
        for (var steps = 0; steps < graph.Blocks.Count; steps++)
        {
            if (cursor.Successors.Contains(join) && join.Predecessors.Contains(cursor))
                return cursor.Successors.Count == 1 ? cursor : null;
            if (cursor.Successors.Count != 1 || ReferenceEquals(cursor.Successors[0], guard))
                return null;
            cursor = cursor.Successors[0];
        }

        return null;
    }

    private static object? Resolve(IReadOnlyDictionary<LocalVariable, Instruction> definitions, object? operand)
    {
        var seen = new HashSet<LocalVariable>();
        while (operand is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition)
               && definition is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null })
            operand = definition.Operands[1];
        return operand;
    }

    /// <summary>Whether an operand is, or is a plain copy of, the null constant.</summary>
    private static bool IsNullSentinel(IReadOnlyDictionary<LocalVariable, Instruction> definitions, object? operand)
        => IsZeroConstant(Resolve(definitions, operand));

    /// <summary>Whether an operand is, or is a plain copy of, a read from memory.</summary>
    private static bool IsMemoryOperand(IReadOnlyDictionary<LocalVariable, Instruction> definitions, object? operand)
        => Resolve(definitions, operand) is MemoryOperand or FieldReference;

    /// <summary>
    /// Whether every value the selection phi can take, other than its null sentinel, is the tested
    /// instance itself, through plain copies (and through further selections of the same kind).
    /// </summary>
    private static bool ConstructedAssignmentAssignsReturnedValue(IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable result,
        Instruction phi, LocalVariable instance, HashSet<LocalVariable> visited)
    {
        if (!visited.Add(result))
            return false;

        var values = phi.Operands.Skip(1).Where(operand => !IsNullSentinel(definitions, operand)).ToArray();
        return values.Length != 0 && values.All(operand => Resolve(definitions, operand) switch
        {
            LocalVariable local when ReferenceEquals(local, instance) => true,
            LocalVariable local when definitions.TryGetValue(local, out var nested) && nested.OpCode == OpCode.Phi
                => ConstructedAssignmentAssignsReturnedValue(definitions, local, nested, instance, visited),
            _ => false
        });
    }

    /// <summary>Adds the rows that produce an operand's locals, and their producers in turn.</summary>
    private static void IncludeValueProducer(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<Instruction> needed)
    {
        switch (operand)
        {
            case LocalVariable local when definitions.TryGetValue(local, out var definition) && needed.Add(definition):
                foreach (var source in definition.Operands.Skip(definition.Destination is null ? 0 : 1))
                    IncludeValueProducer(source, definitions, needed);
                break;
            case MemoryOperand memory:
                IncludeValueProducer(memory.Base, definitions, needed);
                IncludeValueProducer(memory.Index, definitions, needed);
                break;
            case FieldReference field:
                IncludeValueProducer(field.Local, definitions, needed);
                break;
            case AddressOfOperand address:
                IncludeValueProducer(address.Value, definitions, needed);
                break;
        }
    }

    /// <summary>Whether a row does something besides computing a local: a call, a store to memory, a transfer out.</summary>
    private static bool HasEffects(Instruction instruction)
        => instruction.IsCall || instruction.OpCode is OpCode.IndirectCall or OpCode.Return or OpCode.Throw or OpCode.CallNoReturn
           || instruction.Destination is MemoryOperand or FieldReference or ElementReference;

    /// <summary>Whether a row may fault at run time: a call, a division, a throw, or any memory access.</summary>
    private static bool IsPossibleRuntimeFault(Instruction instruction)
        => instruction.IsCall || instruction.OpCode is OpCode.IndirectCall or OpCode.Throw or OpCode.Divide or OpCode.Modulo or OpCode.CallNoReturn
           || instruction.Operands.Any(operand => operand is MemoryOperand or FieldReference or ElementReference);

    /// <summary>Whether a local is the resolved base itself, through plain single-definition copies.</summary>
    private static bool IsResolvedBaseAlias(LocalVariable candidate, LocalVariable root, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
        => ReferenceEquals(Resolve(definitions, candidate), root);

    /// <summary>
    /// Whether a row lets the tested value (or one of its aliases) escape as a value: stored to memory,
    /// passed to a call or returned. Reads through it as an address do not escape.
    /// </summary>
    private static bool EscapesResolvedBase(Instruction instruction, LocalVariable testValue, List<LocalVariable> aliases,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        bool IsBase(object? operand) => operand is LocalVariable local && (ReferenceEquals(local, testValue) || aliases.Contains(local));
        var values = instruction.Operands.Skip(instruction.Destination is null ? 0 : 1).ToList();
        if (!values.Any(IsBase))
            return false;
        return instruction.IsCall || instruction.OpCode is OpCode.IndirectCall or OpCode.Return
               || instruction.Destination is MemoryOperand or FieldReference or ElementReference;
    }
}
