/*
 * Proves which concrete class a virtual call's receiver local must hold, using the control flow
 * graph, and checks whether a call's result local agrees with a resolved return type. Find scans
 * two-way conditional jumps for an IsInstance test on the receiver, possibly compared with zero or
 * false. It accepts a test only when the success edge, plus any edges taken solely on a null
 * receiver, leads to a block that dominates the call. Dominator information is built lazily once
 * per search.
 */
namespace Cpp2IL.Core.Analysis;

using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

internal static class VirtualCheckedReceiverProof
{
    /// <summary>
    /// Void always matches and float or double never does. A null local type matches, and reference
    /// types match if either assigns to the other. Other types need the same integral, boolean or
    /// char kind, so U2 matches U2 but I4 does not match I8.
    /// </summary>
    internal static bool ResultMatches(Instruction call, TypeAnalysisContext resultType)
    {
        if (resultType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID)
            return true;
        if (resultType.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8
            || call.Operands[1] is not LocalVariable value) return false;
        var valueType = value.Type;
        if (valueType == null || valueType == resultType)
            return true;
        if (IlGenerator.IsPlainReferenceType(valueType) && IlGenerator.IsPlainReferenceType(resultType))
            return valueType.IsAssignableTo(resultType) || resultType.IsAssignableTo(valueType);
        return valueType.Type == resultType.Type
            && resultType.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
                or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1
                or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2
                or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4
                or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8
                or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U;
    }

    internal static TypeAnalysisContext Find(ISILControlFlowGraph graph, Instruction call, object receiver,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Gives up if the receiver is not a local, the graph has exceptional entries, or the
        // call's block is unknown. It also gives up if the local is assigned more than once, or if
        // any operand takes the address of a local sharing its register.
        if (receiver is not LocalVariable input || graph.ExceptionalEntries.Count != 0
            || graph.FindBlockByInstruction(call) is not { } entry
            || graph.Instructions.Count(row => row.Destination == input) > 1
            || graph.Instructions.Any(row => row.Operands.Any(operand => operand is AddressOfOperand
                { Value: LocalVariable value } && value.Register.Name == input.Register.Name)))
            return null;
        DominatorInfo dominance = null;
        TypeAnalysisContext result = null;
        foreach (var guard in graph.Blocks)
        {
            if (guard.Successors.Count != 2) continue;
            if (guard.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block taken, LocalVariable branch] }
                || !guard.Successors.Contains(taken) || !definitions.TryGetValue(branch, out var condition))
                continue;

            var expectedNull = true;
            var predicate = condition;
            // A comparison of the test result with 0 or false is traced back to its defining
            // IsInstance. CheckNotEqual keeps the taken branch as the success path, while
            // CheckEqual moves success to the other successor.
            if (condition.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual
                && condition.Operands is [_, LocalVariable checkedInput, object value] && checkedInput != null
                && value is (0 or false) && definitions.TryGetValue(checkedInput, out var derived))
            {
                predicate = derived;
                expectedNull = condition.OpCode == OpCode.CheckNotEqual;
            }

            // Interfaces, generic parameters and non-plain reference types are skipped. When the
            // local has a known type, the tested class must fit that type.
            if (predicate.OpCode != OpCode.IsInstance || predicate.Operands is not [_, LocalVariable instanceInput,
                TypeAnalysisContext testedType] || instanceInput != input || !IlGenerator.IsPlainReferenceType(testedType)
                || testedType.IsInterface || testedType is GenericParameterTypeAnalysisContext)
                continue;
            if (input.Type != null && !testedType.IsAssignableTo(input.Type)) continue;

            // Example: for a direct IsInstance or a check that it is not equal to zero, a non-null
            // result takes the jump, so success is the taken block.
            var success = expectedNull ? taken : guard.Successors.Single(block => block != taken);
            dominance ??= new DominatorInfo(graph);
            // Every other entry into the success block must be a null-only edge, so reaching it
            // with a non-null receiver implies the test passed.
            if (!success.Predecessors.Contains(guard) || success.Predecessors.Any(predecessor
                    => predecessor != guard && !IsNullEdge(graph, dominance, predecessor, success, input, definitions))
                || graph.FindBlockByInstruction(predicate) is not { } predicateBlock)
                continue;

            // The receiver's definition, if any, must run before the test: in a dominating block,
            // or earlier in the same block.
            if (definitions.TryGetValue(input, out var reference))
            {
                if (graph.FindBlockByInstruction(reference) is not { } referenceBlock
                    || !dominance.Dominates(referenceBlock, predicateBlock)
                    || (referenceBlock == predicateBlock
                        && predicateBlock.Instructions.IndexOf(reference) >= predicateBlock.Instructions.IndexOf(predicate)))
                    continue;
            }

            // The test must dominate the guard, and success must dominate the call. When the test
            // and guard share a block, the test must precede the condition.
            if (!dominance.Dominates(predicateBlock, guard) || !dominance.Dominates(success, entry)
                || (predicateBlock == guard && guard.Instructions.IndexOf(predicate) >= guard.Instructions.IndexOf(condition)
                    && predicate != condition))
                continue;
            // Guards proving different classes make the answer ambiguous. Repeated guards for one
            // class are fine.
            if (result != null && result != testedType)
                return null;
            result = testedType;
        }
        return result;
    }

    /// <summary>
    /// Reports whether this edge is taken only when input is null. The predecessor must end in a
    /// jump on input compared with 0 or null, computed in a dominating block before the jump and
    /// after input's definition.
    /// </summary>
    static bool IsNullEdge(ISILControlFlowGraph graph, DominatorInfo dominance, Block predecessor, Block successor,
        LocalVariable input, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (predecessor.Successors.Count != 2 || predecessor.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block branchTaken, LocalVariable branch] }
            || !predecessor.Successors.Contains(branchTaken) || !definitions.TryGetValue(branch, out var condition)
            || condition.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual)
            || condition.Operands is not [_, var left, var right]
            || (left != input || right is not (0 or null)) && (right != input || left is not (0 or null))
            || graph.FindBlockByInstruction(condition) is not { } conditionBlock
            || !dominance.Dominates(conditionBlock, predecessor)
            || conditionBlock == predecessor && predecessor.Instructions.IndexOf(condition) >= predecessor.Instructions.Count - 1)
            return false;
        if (definitions.TryGetValue(input, out var reference)
            && (graph.FindBlockByInstruction(reference) is not { } referenceBlock || !dominance.Dominates(referenceBlock, conditionBlock)
                || referenceBlock == conditionBlock && conditionBlock.Instructions.IndexOf(reference) >= conditionBlock.Instructions.IndexOf(condition)))
            return false;
        return condition.OpCode == OpCode.CheckEqual
            ? branchTaken == successor
            : predecessor.Successors.Any(block => block != branchTaken && block == successor);
    }
}
