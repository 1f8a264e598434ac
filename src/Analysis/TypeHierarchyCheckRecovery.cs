using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Reassembles typeinfo hierarchy subtype tests which the IL conversion scattered into separate pointer tests
/// such as:
///
/// _local11 = _local0->vtable
/// _local10 = _local11 - 0x18
/// _local8 = *_local10
/// check.ne _local8, 0x0 → other, same
/// other:
/// _local5 = _local8->hierarchy
/// _local17 = *(_local5 + 0)
/// check.eq _local17, (typeinfo)
/// check.ne _local5, 0x0 → someHierarchyA, someHierarchyB
///
/// Back into _local27 = IsInst(_local7, (typeinfo)).
/// </summary>
public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>
    /// Recovers isinst-equivalent control from either typeinfo hierarchy shape or from the inline cast fast path
    /// plus its out-of-line fallback call.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        return Run(method.ControlFlowGraph, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit,
            method.AppContext.SystemTypes.SystemBooleanType, method.AppContext.Binary.PointerSizeBytes)
               | RecoverCastExpansions(method.ControlFlowGraph, method.RaisesInvalidCastException,
                   method.ParameterLocals)
               | RecoverOutOfLineCastExpansions(method.ControlFlowGraph, method.RaisesInvalidCastException)
               | RecoverDirectCastChecks(method.ControlFlowGraph, method.RaisesInvalidCastException,
                   method.RaisesNullReferenceException, method.ParameterLocals,
                   (type, operand) => operand.Type?.Value.TryResolveManaged(type, out _) == true)
               | RecoverReturnedTypeTests(method.ControlFlowGraph, method.RaisesInvalidCastException);
    }

    /// <summary>
    /// Recovers <c>return value as T</c> and <c>return (T)value</c> from a null test of a value followed by a type test
    /// of it whose hit returns the value: a miss returning null (with null going to either arm) is the <c>as</c>, a miss
    /// raising the invalid-cast exception (with null going to the hit) the cast. The type test becomes the
    /// <see cref="OpCode.AsInstance"/> or <see cref="OpCode.CastClass"/> that the hit returns, and both branches go.
    /// </summary>
    internal static bool RecoverReturnedTypeTests(ISILControlFlowGraph graph, Func<ulong, bool> raisesInvalidCast)
    {
        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);
        foreach (var test in graph.Blocks.ToList())
        {
            if (test.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block taken, LocalVariable condition] } branch
                || test.Successors.FirstOrDefault(successor => successor != taken) is not { } other
                || !TryGetTypeTest(condition, definitions, out var typeTest, out var branchOnHit)
                || typeTest!.Operands is not [LocalVariable result, LocalVariable instance, TypeAnalysisContext target] || !IsCastTargetType(target)
                || !test.Instructions.Contains(typeTest) || definitions[condition] is not { } predicate
                || CollectValueReads(graph, result, typeTest) is not [var read] || read != (predicate == typeTest ? branch : predicate)
                || predicate != typeTest && CollectValueReads(graph, condition, predicate) is not [_]
                || test.Predecessors is not [var guard] || guard.Successors.Count != 2
                || guard.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block guardTaken, LocalVariable guardCondition] } guardBranch
                || definitions.GetValueOrDefault(guardCondition) is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } nullTest
                || NullTestedValue(nullTest) is not { } tested || !Equals(ResolveAlias(tested, definitions), ResolveAlias(instance, definitions)))
                continue;

            var hit = branchOnHit ? taken : other;
            var miss = branchOnHit ? other : taken;
            var onNull = nullTest.OpCode == OpCode.CheckEqual ? guardTaken : guard.Successors.First(successor => successor != guardTaken);
            // An arm that only copies into locals and returns one value.
            bool Returns(Block arm, out Instruction? row) => (row = arm.Instructions.LastOrDefault()) is { OpCode: OpCode.Return, Operands: [_] }
                && arm.Instructions.SkipLast(1).All(instruction => instruction.OpCode is OpCode.Nop || instruction is { OpCode: OpCode.Move, Operands: [LocalVariable, _] });
            var returnsNull = Returns(miss, out var missRow) && IsZeroConstant(ResolveAlias(missRow!.Operands[0], definitions));
            if (!Returns(hit, out var returnRow) || !Equals(ResolveAlias(returnRow!.Operands[0], definitions), ResolveAlias(instance, definitions))
                || (returnsNull ? onNull != hit && onNull != miss : onNull != hit || !IsInvalidCastThrow(miss, raisesInvalidCast))
                || onNull == test || hit.Predecessors.Any(predecessor => predecessor != test && predecessor != guard) || test.Instructions.Skip(test.Instructions.IndexOf(typeTest) + 1).Any(IsPossibleRuntimeFault))
                continue;

            var view = new LocalVariable($"returned_cast_{typeTest.Index}", new Register(null, $"returned_cast_{typeTest.Index}", -1), null) { Type = target };
            typeTest.OpCode = returnsNull ? OpCode.AsInstance : OpCode.CastClass;
            typeTest.Operands = [view, instance, target];
            if (predicate != typeTest)
            {
                predicate.OpCode = OpCode.Nop;
                predicate.Operands = [];
            }
            returnRow.Operands = [view];
            RedirectSoleSuccessor(test, branch, miss, hit);
            RedirectSoleSuccessor(guard, guardBranch, onNull, test);
            changed = true;
        }

        if (changed)
            graph.RemoveUnreachableBlocks();
        return changed;
    }

    /// <summary>
    /// Recovers a single direct-class type test whose failure arm only throws an invalid-cast exception. The tested
    /// value becomes a typed cast temporary that is used in every block dominated by the success continuation.
    /// </summary>
    /// <param name="isManagedField">Decides whether a field-load address base may be retagged as managed storage.</param>
    internal static bool RecoverDirectCastChecks(
        ISILControlFlowGraph graph,
        Func<ulong, bool> raisesInvalidCast,
        Func<ulong, bool> raisesNullReference,
        IReadOnlyCollection<LocalVariable>? parameterLocals = null,
        Func<TypeAnalysisContext, MemoryOperand, bool>? isManagedField = null)
    {
        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);

        foreach (var block in graph.Blocks.ToList())
        {
            if (block.Successors.Count != 2 || block.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump } branch)
                continue;

            if (branch.Operands is not { Count: 2 }
                || branch.Operands[0] is not Block taken
                || branch.Operands[1] is not LocalVariable predicateLocal
                || !TryGetTypeTest(predicateLocal, definitions, out var typeTest, out var branchOnTrue)
                || !block.Instructions.Contains(typeTest))
                continue;

            if (typeTest.Operands is not { Count: 3 }
                || typeTest.Operands[0] is not LocalVariable testValue
                || typeTest.Operands[1] is not LocalVariable rawInstance
                || typeTest.Operands[2] is not TypeAnalysisContext target
                || !IsCastTargetType(target))
                continue;

            if (ResolveAlias(rawInstance, definitions) is not LocalVariable root)
                continue;

            if (parameterLocals != null && !parameterLocals.Contains(root))
                continue;

            if (root.Type == null
                || !IlGenerator.IsPlainReferenceType(root.Type)
                || graph.Instructions.Any(instruction => (instruction.FrameReferenceTypingControl & FrameReferenceTypingControl.LookalikeFlagHints) != 0))
                continue;

            Block successor = block.Successors.Single(candidate => !ReferenceEquals(candidate, taken));
            var success = branchOnTrue ? taken : successor;
            var failure = branchOnTrue ? successor : taken;
            var predicate = definitions[predicateLocal];
            if (success.Predecessors is not [var predecessor] || !ReferenceEquals(predecessor, block))
                continue;
            if (!IsInvalidCastThrow(failure, raisesInvalidCast) || !HasOnlyPureThrowSetup(failure))
                continue;
            var sourceReads = CollectValueReads(graph, testValue, typeTest);
            if (sourceReads == null || sourceReads.Any(read => !ReferenceEquals(read.Block, block)))
                continue;
            // The original predicate is interpreted but only its reads within this block may remain.
            if (!ReferenceEquals(predicate, typeTest))
            {
                var predicateReads = CollectValueReads(graph, predicateLocal, predicate);
                if (predicateReads == null || predicateReads.Any(read => !ReferenceEquals(read.Block, block)))
                    continue;
            }

            if (block.Instructions.Skip(block.Instructions.IndexOf(typeTest) + 1).Any(IsPossibleRuntimeFault))
                continue;

            var aliases = graph.Instructions
                .SelectMany(instruction => instruction.Operands)
                .OfType<LocalVariable>()
                .Where(candidate => !ReferenceEquals(candidate, testValue) && IsResolvedBaseAlias(candidate, root, definitions))
                .Distinct()
                .ToList();
            if (graph.Instructions.Any(instruction => EscapesResolvedBase(instruction, testValue, aliases, definitions)))
                continue;

            var dominators = DominatorInfo.ForDominanceQueries(graph);

            // Build a type-only view of the already-loaded reference instead of mutating the root in place.
            var view = new LocalVariable($"checked_cast_{typeTest.Index}", new Register(null, $"checked_cast_{typeTest.Index}", -1), null) { Type = target };
            typeTest.OpCode = OpCode.CastClass;
            typeTest.Operands = [view, rawInstance, target];
            if (!ReferenceEquals(predicate, typeTest))
            {
                predicate.OpCode = OpCode.Nop;
                predicate.Operands = [];
            }

            foreach (var user in graph.Blocks.Where(candidate => ReferenceEquals(candidate, success) || dominators.IsDominatedBy(candidate, success)))
            {
                foreach (var instruction in user.Instructions)
                {
                    if (instruction.OpCode == OpCode.Phi)
                        continue;
                    if (instruction.OpCode == OpCode.CastClass
                        && instruction.Operands is [var castSource, LocalVariable castValue, TypeAnalysisContext castTarget]
                        && aliases.Contains(castValue)
                        && ValueTypeStackBufferRecovery.SameSnapshotType(castTarget, target))
                    {
                        // The guarded value is already typed; folding the conversion to a copy keeps it trivial.
                        instruction.OpCode = OpCode.Move;
                        instruction.Operands = [castSource, view];
                        continue;
                    }

                    var destination = instruction.Destination;
                    for (var i = 0; i < instruction.Operands.Count; i++)
                    {
                        // A register definition also names its pseudo "base" operand; that is not a read.
                        if (destination is LocalVariable && ReferenceEquals(instruction.Operands[i], destination))
                            continue;
                        if (aliases.Contains(instruction.Operands[i]))
                            instruction.Operands[i] = view;
                    }
                }
            }

            // Converting the conditional to an unconditional jump removes the infeasible arm.
            RedirectSoleSuccessor(block, branch, failure, success);
            changed = true;
        }

        if (changed)
            graph.RemoveUnreachableBlocks();

        return changed;
    }

    private static bool HasOnlyPureThrowSetup(Block block) =>
        block.Instructions.All(instruction => instruction.OpCode is OpCode.Nop or OpCode.CallVoid
            || instruction.OpCode == OpCode.Move
                && instruction.Operands is [LocalVariable, var source]
                && source is not (MemoryOperand or FieldReference or AddressOfOperand));

    /// <summary>
    /// Reassembles the typeinfo-hierarchy sequences into a single isinst instruction.
    ///
    /// With <paramref name="retainLegacy"/>, the legacy control-flow chain recovery is tried when the primary
    /// shape does not match.
    /// </summary>
    public static bool Run(ISILControlFlowGraph graph, float metadataVersion = 0, bool is32Bit = false, TypeAnalysisContext? booleanType = null, int pointerSize = 8, bool retainLegacy = true)
    {
        var changed = booleanType != null && RecoverExactClassChecks(graph, booleanType, pointerSize);

        var hierarchyOffset = Il2CppClassUsefulOffsets.GetTypeHierarchyOffset(metadataVersion, is32Bit);
        var depthOffset = Il2CppClassUsefulOffsets.GetTypeHierarchyDepthOffset(metadataVersion, is32Bit);
        if (hierarchyOffset == null || depthOffset == null)
            return changed;

        var definitions = BuildUniqueDefinitionMap(graph);

        foreach (var block in graph.Blocks.ToList())
        {
            if (TryRecover(graph, block, definitions, hierarchyOffset.Value, depthOffset.Value, booleanType) ||
                (retainLegacy && TryRecoverLegacy(block, definitions, hierarchyOffset.Value, depthOffset.Value)))
                changed = true;
        }

        if (changed)
            graph.RemoveUnreachableBlocks();

        if (booleanType != null && RecoverBareHierarchyChecks(graph, definitions, booleanType, hierarchyOffset.Value, depthOffset.Value, pointerSize))
            changed = true;

        return changed;
    }

    /// <summary>
    /// Structurally recovers an instance test for a value whose class pointer is compared directly with a class.
    /// The comparison is rewritten to test the boolean result of a new IsInstance instruction, and alias
    /// definitions which are no longer read are dropped.
    /// </summary>
    private static bool RecoverExactClassChecks(ISILControlFlowGraph graph, TypeAnalysisContext booleanType, int pointerSize)
    {
        var definitions = BuildUniqueDefinitionMap(graph);
        var readCounts = CountLocalReads(graph);
        var changed = false;
        var nextTypeTest = 0;
        var retiredAliases = new List<LocalVariable>();
        foreach (var block in graph.Blocks)
        {
            for (var instructionIndex = 0; instructionIndex < block.Instructions.Count; instructionIndex++)
            {
                var comparison = block.Instructions[instructionIndex];
                if (comparison.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual)
                    || comparison.Operands is not { Count: 3 } operands
                    || operands[0] is not LocalVariable compared)
                    continue;

                // The checked register is also the pseudo base in Operands[0]. CheckEqual/NotEqual are commutative,
                // so either real operand may be the class pointer.
                var first = operands[1];
                var second = operands[2];
                if (!TryMatchExactClassCheck(first, second, definitions, readCounts, pointerSize, out var instance, out var target) &&
                    !TryMatchExactClassCheck(second, first, definitions, readCounts, pointerSize, out instance, out target))
                    continue;

                CollectAliasLocals(first, definitions, retiredAliases);
                CollectAliasLocals(second, definitions, retiredAliases);

                RestoreSelectedReferenceType(graph, block, comparison, instance, booleanType, definitions);

                var result = new LocalVariable($"isInstance_{nextTypeTest}", new Register(null, $"is_instance_{nextTypeTest++}", -1), null) { Type = booleanType };
                block.Instructions.Insert(instructionIndex++, new Instruction(comparison.Index, OpCode.IsInstance, result, instance, target));
                comparison.OpCode = comparison.OpCode == OpCode.CheckEqual ? OpCode.CheckNotEqual : OpCode.CheckEqual;
                comparison.Operands = [compared, result, 0];
                changed = true;
            }
        }
        if (changed)
            DropUnreadDefinitions(graph, retiredAliases, definitions);
        return changed;
    }

    /// <summary>
    /// When the guard's two arms join in a phi that selects the tested instance on the matching arm and null on
    /// the other, the phi result and the copy chain leading to it get the instance's reference type back, and the
    /// null input becomes a plain zero constant.
    /// </summary>
    internal static bool RestoreSelectedReferenceType(ISILControlFlowGraph graph, Block guard,
        Instruction comparison, LocalVariable instance, TypeAnalysisContext booleanType,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var referenceType = instance.Type;
        if (referenceType == null || !CarriesObjectHeader(referenceType) ||
            referenceType is GenericParameterTypeAnalysisContext ||
            comparison.Operands is not { Count: 3 } comparisonOperands ||
            comparisonOperands[0] is not LocalVariable checkedValue ||
            !definitions.TryGetValue(checkedValue, out var checkedDefinition) ||
            !ReferenceEquals(checkedDefinition, comparison) ||
            comparison.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
            return false;

        if (guard.Successors.Count != 2 ||
            guard.Instructions.LastOrDefault(instruction => instruction.OpCode != OpCode.Nop)
            is not { OpCode: OpCode.ConditionalJump, Operands: [Block taken, var takenCondition] })
            return false;
        if (!ReferenceEquals(takenCondition, checkedValue))
            return false;
        if (guard.Successors.FirstOrDefault(successor => !ReferenceEquals(successor, taken)) is not { } fallthrough)
            return false;

        bool IsRetypeable(LocalVariable local) => ReferenceEquals(local.Type, booleanType);

        Block? ArmPredecessor(Block arm, Block join)
        {
            if (ReferenceEquals(arm, join))
                return guard;
            return join.Predecessors.Contains(arm) ? arm : null;
        }

        // An escaped local may only be followed when its storage already holds the declared type.
        var escaped = SsaSimplifier.CollectEscapedLocals(graph.Instructions);
        object current = instance;
        var visitedSources = new HashSet<LocalVariable>();
        while (current is LocalVariable currentLocal && visitedSources.Add(currentLocal))
        {
            if (escaped.Contains(currentLocal) &&
                (currentLocal.ByRefReferenceStorageType == null || !ReferenceEquals(currentLocal.Type, currentLocal.ByRefReferenceStorageType)))
                return false;
            if (!definitions.TryGetValue(currentLocal, out var currentDefinition) || currentDefinition.OpCode != OpCode.Move ||
                currentDefinition.CarriesASpellableConversion || currentDefinition.Operands.Count != 2)
                break;
            current = currentDefinition.Operands[1];
        }

        var matchArm = comparison.OpCode == OpCode.CheckEqual ? taken : fallthrough;
        var mismatchArm = comparison.OpCode == OpCode.CheckEqual ? fallthrough : taken;
        foreach (var join in graph.Blocks)
        {
            if (join.Predecessors.Count != 2)
                continue;
            if (ArmPredecessor(matchArm, join) is not { } matchPredecessor)
                continue;
            if (ArmPredecessor(mismatchArm, join) is not { } mismatchPredecessor || ReferenceEquals(matchPredecessor, mismatchPredecessor))
                continue;

            foreach (var phi in join.Instructions)
            {
                if (phi.OpCode != OpCode.Phi || phi.Operands.Count != 3 ||
                    phi.PhiPredecessors is not { Count: 2 } phiPredecessors ||
                    !phiPredecessors.SequenceEqual(join.Predecessors))
                    continue;
                if (phi.Destination is not LocalVariable phiResult || !IsRetypeable(phiResult) ||
                    !definitions.TryGetValue(phiResult, out var phiDefinition) || !ReferenceEquals(phiDefinition, phi))
                    continue;

                var matchIndex = phiPredecessors.IndexOf(matchPredecessor) + 1;
                var mismatchIndex = phiPredecessors.IndexOf(mismatchPredecessor) + 1;
                if (matchIndex == 0 || mismatchIndex == 0)
                    continue;

                var mismatchInput = phi.Operands[mismatchIndex];
                if (!IsZeroConstant(mismatchInput) &&
                    (mismatchInput is not LocalVariable mismatchLocal || LocalVariables.ProveZeroLocal(graph, mismatchLocal) != default))
                    continue;

                // Follow plain copies inside the matching arm back to the tested instance.
                var chain = new List<LocalVariable>();
                var source = phi.Operands[matchIndex];
                var seen = new HashSet<LocalVariable>();
                while (source is LocalVariable link && !ReferenceEquals(link, instance) && seen.Add(link) && IsRetypeable(link) &&
                       definitions.TryGetValue(link, out var linkDefinition) && linkDefinition.OpCode == OpCode.Move &&
                       linkDefinition.NumericConversion == null && linkDefinition.WidthExtension == null &&
                       linkDefinition.Operands.Count == 2 && matchPredecessor.Instructions.Contains(linkDefinition))
                {
                    chain.Add(link);
                    source = linkDefinition.Operands[1];
                }

                if (!ReferenceEquals(source, instance))
                    continue;

                phiResult.Type = referenceType;
                foreach (var link in chain)
                    link.Type = referenceType;
                phi.Operands[mismatchIndex] = 0;
                return true;
            }
        }

        return false;
    }
}
