using System.Diagnostics.CodeAnalysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>
    /// Does an operand expose <paramref name="local"/>'s address rather than its value?
    /// </summary>
    private static bool ExposesAddress(object operand, LocalVariable local) => operand switch
    {
        AddressOfOperand { Value: var value } => Mentions(value, local),
        MemoryOperand { Base: var memoryBase, Index: var index } => ExposesAddress(memoryBase, local) || ExposesAddress(index, local),
        ElementReference { Array: var array, Index: var index } => ExposesAddress(array, local) || ExposesAddress(index, local),
        _ => false
    };

    /// <summary>
    /// Folds out-of-line casts - a type test whose null result leads to a block throwing an
    /// InvalidCastException - back into single <see cref="OpCode.CastClass"/> instructions.
    /// </summary>
    internal static bool RecoverOutOfLineCastExpansions(ISILControlFlowGraph graph, Func<ulong, bool> raisesInvalidCast)
    {
        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);

        foreach (var block in graph.Blocks.ToList())
        {
            if (!graph.Blocks.Contains(block))
                continue;

            if (TryFoldOutOfLineCast(block, definitions, raisesInvalidCast))
                changed = true;
        }

        if (changed)
            graph.RemoveUnreachableBlocks();

        return changed;
    }

    /// <summary>
    /// Folds the cast diamond around an instance arm into the single
    /// <see cref="OpCode.CastClass"/> the arm represents.
    /// </summary>
    private static bool TryFoldOutOfLineCast(Block instanceArm, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<ulong, bool> raisesInvalidCast)
    {
        //The instance arm ends in a null test of the type test's result
        var armBranch = instanceArm.Instructions.LastOrDefault();

        if (armBranch is not { OpCode: OpCode.ConditionalJump, Operands: [Block typeArm, LocalVariable { } testedCondition] }
            || instanceArm.Successors.FirstOrDefault(successor => successor != typeArm) is not { } nullArm
            || !definitions.TryGetValue(testedCondition, out var guardComparison)
            || !instanceArm.Instructions.Contains(guardComparison)
            || guardComparison is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual, Operands.Count: >= 3 }
            || NullTestedValue(guardComparison) is not LocalVariable mysteryValue)
            return false;

        var nonNullArm = guardComparison.OpCode switch { OpCode.CheckEqual => typeArm, _ => nullArm };
        var nullBranch = ReferenceEquals(nonNullArm, typeArm) ? nullArm : typeArm;

        if (!IsInvalidCastThrow(nonNullArm, raisesInvalidCast))
            return false;

        //The tested value has to come from a type test in the same arm
        if (!definitions.TryGetValue(mysteryValue, out var typeTest) || !instanceArm.Instructions.Contains(typeTest) || !TryGetHelperTypeTest(typeTest, out var testedInstance, out var targetType))
            return false;

        if (instanceArm.Instructions.Any(instruction => !ReferenceEquals(instruction, typeTest) && !ReferenceEquals(instruction, armBranch) && !IsDiscardableInstruction(instruction)))
            return false;

        //The arm's sole predecessor has to be a null check of the same instance
        if (instanceArm.Predecessors is not [var guardArm]
            || ReferenceEquals(guardArm, instanceArm)
            || ReferenceEquals(guardArm, nullBranch)
            || guardArm.Successors.Count != 2
            || guardArm.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block nullResultArm, LocalVariable valueCondition] } guardBranch
            || guardArm.Successors.FirstOrDefault(successor => successor != nullResultArm) is not { } guardOtherArm
            || !definitions.TryGetValue(valueCondition, out var valueComparison)
            || !guardArm.Instructions.Contains(valueComparison)
            || valueComparison is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual, Operands.Count: >= 3 }
            || NullTestedValue(valueComparison) is not { } outerValue
            || !Equals(ResolveAlias(outerValue, definitions), ResolveAlias(testedInstance, definitions)))
            return false;

        var innerValueNullArm = valueComparison.OpCode switch { OpCode.CheckEqual => nullResultArm, _ => guardOtherArm };

        //The guard's other arm has to be the instance arm
        if (!ReferenceEquals(ReferenceEquals(innerValueNullArm, nullResultArm) ? guardOtherArm : nullResultArm, instanceArm))
            return false;

        var jumpArm = ReferenceEquals(innerValueNullArm, nullBranch) ? null : innerValueNullArm;

        if (jumpArm is not null && (jumpArm.Predecessors is not [var jumpPredecessor] || !ReferenceEquals(jumpPredecessor, guardArm) || jumpArm.Successors is not [var jumpSuccessor] || !ReferenceEquals(jumpSuccessor, nullBranch) || !IsDiscardableArm(jumpArm)))
            return false;

        //Exactly the instance arm and the guard side may come into the merge
        if (nullBranch.Predecessors.Count != 2 || !nullBranch.Predecessors.Contains(instanceArm) || !nullBranch.Predecessors.Contains(jumpArm ?? guardArm))
            return false;

        //One phi has to take the tested value from the instance arm, all others have to agree on both inputs
        Instruction? castResult = null;
        var evaluatedResultInput = 0;

        foreach (var phi in nullBranch.Instructions)
        {
            if (phi is not { OpCode: OpCode.Phi, Operands: [LocalVariable assigned, _, _] })
                continue;

            var evaluatedInput = SsaForm.PhiSourceIndex(phi, nullBranch, instanceArm);

            if (evaluatedInput < 0)
                return false;

            if (castResult is null && definitions.TryGetValue(assigned, out var assignment) && assignment == phi && Equals(ResolveAlias(phi.Operands[evaluatedInput], definitions), mysteryValue))
            {
                castResult = phi;
                evaluatedResultInput = evaluatedInput;
                continue;
            }

            if (!Equals(ResolveAlias(phi.Operands[1], definitions), ResolveAlias(phi.Operands[2], definitions)))
                return false;
        }

        if (castResult is not { Operands: [LocalVariable targetResult, _, _] })
            return false;

        //On the other edge the result has to be null or the instance itself
        var nullSourceValue = ResolveAlias(castResult.Operands[3 - evaluatedResultInput], definitions);

        if (!IsZeroConstant(nullSourceValue) && !Equals(nullSourceValue, ResolveAlias(testedInstance, definitions)))
            return false;

        //The type test becomes the cast, the phi a plain move of its result
        typeTest.OpCode = OpCode.CastClass;
        typeTest.Operands = [mysteryValue, testedInstance, targetType];
        castResult.OpCode = OpCode.Move;
        castResult.Operands = [targetResult, mysteryValue];
        guardComparison.OpCode = OpCode.Nop;
        guardComparison.Operands = [];

        RedirectSoleSuccessor(instanceArm, armBranch, nonNullArm, nullBranch);
        RedirectSoleSuccessor(guardArm, guardBranch, innerValueNullArm, instanceArm);

        if (jumpArm is not null)
        {
            jumpArm.Successors.Remove(nullBranch);
            nullBranch.Predecessors.Remove(jumpArm);
        }

        return true;
    }

    /// <summary>
    /// The operand a comparison tests against zero, or null when neither side is zero.
    /// </summary>
    private static object? NullTestedValue(Instruction comparison)
    {
        if (IsZeroConstant(comparison.Operands[2]))
            return comparison.Operands[1];

        return IsZeroConstant(comparison.Operands[1]) ? comparison.Operands[2] : null;
    }

    /// <summary>
    /// Drops the edge to <paramref name="dropped"/>: a branch targeting it becomes a no-op,
    /// any other branch becomes a jump to <paramref name="kept"/>.
    /// </summary>
    private static void RedirectSoleSuccessor(Block block, Instruction branch, Block dropped, Block kept)
    {
        if (branch.Operands is [Block target, ..] && ReferenceEquals(target, dropped))
        {
            branch.OpCode = OpCode.Nop;
            branch.Operands = [];
        }
        else
        {
            branch.OpCode = OpCode.Jump;
            branch.Operands = [kept];
        }

        block.Successors.Remove(dropped);
        dropped.Predecessors.Remove(block);

        block.CalculateBlockType();
    }

    /// <summary>
    /// Is this instruction an <see cref="OpCode.AsInstance"/> or a call to IL2CPP's
    /// "is instance" helper - and if so, on which value and for which type?
    /// </summary>
    private static bool TryGetHelperTypeTest(Instruction instruction, [NotNullWhen(true)] out object? instance, [NotNullWhen(true)] out TypeAnalysisContext? targetType)
    {
        instance = null;
        targetType = null;

        if (instruction is { OpCode: OpCode.AsInstance, Operands: [_, LocalVariable asInstanceValue, TypeAnalysisContext asInstanceType] })
        {
            instance = asInstanceValue;
            targetType = asInstanceType;
            return true;
        }

        if (instruction.OpCode != OpCode.Call
            || instruction.Operands.Count < 4
            || instruction.Operands[0] is not ("il2cpp_codegen_object_is_inst" or "il2cpp_vm_object_is_inst")
            || instruction.Operands[2] is not LocalVariable runtimeInstance)
            return false;

        var runtimeTarget = IlGenerator.GetRuntimeClassOperandType(instruction.Operands[3]);

        if (runtimeTarget == null || !IsCastTargetType(runtimeTarget))
            return false;

        instance = runtimeInstance;
        targetType = runtimeTarget;
        return true;
    }

    /// <summary>
    /// Can this type be the target of a cast - a reference type that is no byref, pointer,
    /// boxed, pinned or modified type, and no open generic definition?
    /// </summary>
    private static bool IsCastTargetType(TypeAnalysisContext type) =>
        !type.IsValueType
        && type is not (ByRefTypeAnalysisContext or PointerTypeAnalysisContext or BoxedTypeAnalysisContext or PinnedTypeAnalysisContext or CustomModifierTypeAnalysisContext)
        && (type is GenericInstanceTypeAnalysisContext or GenericParameterTypeAnalysisContext || type.GenericParameters.Count == 0);

    /// <summary>
    /// Can this instruction be dropped from an instance arm without losing anything?
    /// </summary>
    private static bool IsDiscardableInstruction(Instruction instruction)
    {
        return instruction.OpCode is OpCode.Nop or OpCode.Jump or OpCode.IsInstance or OpCode.CheckEqual or OpCode.CheckNotEqual
                || (instruction is { OpCode: OpCode.Move, Operands: [LocalVariable, _] });
    }

    /// <summary>
    /// Collapses a matched diamond: the merge's phi is dropped and the guard jumps
    /// straight to the merge.
    /// </summary>
    private static void CollapseDiamond(in TypeTestDiamond diamond, Block merge, Instruction phi)
    {
        phi.OpCode = OpCode.Nop;
        phi.Operands = [];

        diamond.Guard.Instructions.Add(new Instruction(diamond.TypeBranch.Index, OpCode.Jump, merge));

        foreach (var arm in new[] { diamond.NullArm, diamond.InstanceArm })
        {
            if (!ReferenceEquals(arm, diamond.Guard))
            {
                arm.Successors.Remove(merge);
                merge.Predecessors.Remove(arm);
            }
        }

        foreach (var edge in diamond.Guard.Successors)
        {
            edge.Predecessors.Remove(diamond.Guard);
        }

        diamond.Guard.Successors.Clear();
        AddEdge(diamond.Guard, merge);

        diamond.Guard.CalculateBlockType();
    }

    /// <summary>
    /// Every instruction that reads <paramref name="local"/> directly as a value, or null when
    /// any instruction uses it in another way, such as naming its address.
    /// </summary>
    private static List<Instruction>? CollectValueReads(ISILControlFlowGraph graph, LocalVariable local, Instruction definition)
    {
        var reads = new List<Instruction>();

        foreach (var instruction in graph.Instructions)
        {
            if (ReferenceEquals(instruction, definition))
                continue;

            var readsValue = false;

            foreach (var operand in instruction.Operands)
            {
                if (operand is not LocalVariable && Mentions(operand, local))
                    return null;

                switch (operand)
                {
                    case LocalVariable direct:
                        if (ReferenceEquals(direct, local))
                            readsValue = true;
                        break;
                    case MemoryOperand memory when ReferenceEquals(memory.Base, local) || ReferenceEquals(memory.Index, local):
                        return null;
                    case FieldReference { Local: { } fieldBase } when ReferenceEquals(fieldBase, local):
                        return null;
                    case AddressOfOperand addressOf when ReferenceEquals(addressOf.Value, local):
                        return null;
                }
            }

            if (readsValue)
                reads.Add(instruction);
        }

        return reads;
    }

    /// <summary>
    /// Which block branches to both arms of a diamond: one arm itself, when it leads to the
    /// other, or their shared sole predecessor?
    /// </summary>
    /// <returns>null when there is no such block.</returns>
    private static Block? FindGuard(Block nullArm, Block instanceArm)
    {
        if (nullArm.Successors.Contains(instanceArm))
            return nullArm;

        if (instanceArm.Successors.Contains(nullArm))
            return instanceArm;

        return nullArm.Predecessors is [var singlePredecessor] && instanceArm.Predecessors is [var otherPredecessor] && ReferenceEquals(singlePredecessor, otherPredecessor) ? singlePredecessor : null;
    }

    private static bool IsDiscardableArm(Block arm) => arm.Instructions.All(instruction => instruction.OpCode is OpCode.Nop or OpCode.Jump || (instruction is { OpCode: OpCode.Move, Operands: [LocalVariable, _] }));

    /// <summary>
    /// Resolves a condition local to the type test it stands for: an <see cref="OpCode.IsInstance"/>
    /// itself, or a "== null"/"!= null" test of a local assigned by one.
    /// </summary>
    private static bool TryGetTypeTest(LocalVariable condition, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out Instruction? typeTest, out bool jumpsWhenInstance)
    {
        typeTest = null;
        jumpsWhenInstance = false;

        if (!definitions.TryGetValue(condition, out var comparison))
            return false;

        if (comparison.OpCode == OpCode.IsInstance)
        {
            typeTest = comparison;
            jumpsWhenInstance = true;
            return true;
        }

        if (comparison.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || comparison.Operands.Count < 3)
            return false;

        //The zero constant may be on either side of the comparison
        if ((IsZeroConstant(comparison.Operands[2]) ? comparison.Operands[1] : IsZeroConstant(comparison.Operands[1]) ? comparison.Operands[2] : null) is not LocalVariable nullTested
            || !definitions.TryGetValue(nullTested, out var maybeTypeTest)
            || maybeTypeTest.OpCode != OpCode.IsInstance)
            return false;

        typeTest = maybeTypeTest;
        jumpsWhenInstance = comparison.OpCode == OpCode.CheckNotEqual;

        return true;
    }

    private static bool TestsAgainstNull(Instruction comparison, LocalVariable value) => Equals(comparison.Operands[1], value) && IsZeroConstant(comparison.Operands[2]) || Equals(comparison.Operands[2], value) && IsZeroConstant(comparison.Operands[1]);

    /// <summary>
    /// Is this a block that ends in raising one of <paramref name="raisesInvalidCast"/>'s
    /// exceptions?
    /// </summary>
    private static bool IsInvalidCastThrow(Block block, Func<ulong, bool> raisesInvalidCast)
    {
        var raise = block.Instructions.LastOrDefault(instruction => instruction.OpCode != OpCode.Nop);

        if (raise is not { OpCode: OpCode.CallVoid, Operands: [ulong exceptionClass, ..] })
            return false;

        if (!raisesInvalidCast(exceptionClass))
            return false;

        //Everything else in the block may only be moves into locals
        return block.Instructions.All(instruction => ReferenceEquals(instruction, raise)
                                                     || instruction.OpCode is OpCode.Nop
                                                     || (instruction.OpCode is OpCode.Move && instruction.Operands is [LocalVariable, _]));
    }

    private static bool IsZeroConstant(object? operand)
    {
        return operand switch
        {
            int i => i == 0,
            long l => l == 0,
            ulong u => u == 0,
            uint u => u == 0,
            null => true,
            _ => false
        };
    }


    private static void AddEdge(Block from, Block to)
    {
        if (!from.Successors.Contains(to))
            from.Successors.Add(to);

        if (!to.Predecessors.Contains(from))
            to.Predecessors.Add(from);
    }

    /// <summary>
    /// Does the phi's <see cref="Instruction.PhiPredecessors"/> list match the block's
    /// actual predecessor list, with one input per predecessor?
    /// </summary>
    internal static bool PhiMatchesPredecessors(Instruction phi, Block block)
    {
        return phi.PhiPredecessors is { } phiPredecessors
               && phiPredecessors.Count == block.Predecessors.Count
               && phi.Operands.Count == phiPredecessors.Count + 1
               && phiPredecessors.SequenceEqual(block.Predecessors);
    }

    /// <summary>
    /// A matched type test diamond: the guard, its two arms and the instructions that make it up.
    /// </summary>
    private readonly partial struct TypeTestDiamond : IEquatable<TypeTestDiamond>
    {
        private readonly Block guard;
        private readonly Block nullArm;
        private readonly Block instanceArm;
        private readonly Instruction typeBranch;
        private readonly Instruction typeTest;
        private readonly LocalVariable instance;
        private readonly LocalVariable castResult;

        public TypeTestDiamond(Block Guard, Block NullArm, Block InstanceArm, Instruction TypeBranch, Instruction TypeTest, LocalVariable Instance, LocalVariable CastResult)
        {
            guard = Guard;
            nullArm = NullArm;
            instanceArm = InstanceArm;
            typeBranch = TypeBranch;
            typeTest = TypeTest;
            instance = Instance;
            castResult = CastResult;
        }

        public Block Guard
        {
            get => guard;
            init => guard = value;
        }

        public Block NullArm
        {
            get => nullArm;
            init => nullArm = value;
        }
    }
}
