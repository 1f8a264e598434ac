/*
 * Turns Unity's two-step class check into one IsInstance instruction. The first step compares the
 * object's class-hierarchy depth with the target class's depth (CheckLess). The second compares
 * the ancestor stored at the target's depth with the target class itself. TryRecover matches both
 * jumps with TryMatchDepthComparison and MatchesHierarchyComparison, and asks
 * PrepareHierarchyBypass whether the second block can be skipped. IsReturnedObjectSelection then
 * confirms that the merged boolean status only feeds a null test that selects a returned object.
 * If every check passes, the instructions and control-flow edges are rewritten in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers Unity's hierarchy-and-identity ABI check as its high-level Is&lt;T&gt; query.
/// </summary>
public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>
    /// Returns false and leaves the graph untouched unless every structural and semantic check
    /// passes. Mutation starts only after PrepareHierarchyBypass and IsReturnedObjectSelection have
    /// both agreed.
    /// </summary>
    private static bool TryRecover(Graphs.ISILControlFlowGraph graph, Graphs.Block guardBlock,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, long typeHierarchyOffset,
        long typeHierarchyDepthOffset, TypeAnalysisContext? booleanType)
    {
        var guard = guardBlock.Instructions.LastOrDefault();
        // The guard jumps to its first operand when the condition holds. A true CheckLess (object
        // shallower than the target) therefore means "not an instance" and leads to failure.
        if (guard is not { OpCode: OpCode.ConditionalJump, Operands.Count: 2 }
            || guard.Operands[0] is not Graphs.Block failure
            || guard.Operands[1] is not LocalVariable condition
            || !definitions.TryGetValue(condition, out var conditionInstruction)
            || conditionInstruction.OpCode != OpCode.CheckLess)
            return false;

        // The fall-through block must be reached from the guard alone, so rewriting the guard
        // cannot strand any other path into it.
        var success = guardBlock.Successors.FirstOrDefault(successor => successor != failure);
        if (success is not { Predecessors.Count: 1 } || success.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands.Count: 2 } successorJump || successorJump.Operands[0] is not Graphs.Block comparisonTrue || successorJump.Operands[1] is not LocalVariable comparisonCondition || !definitions.TryGetValue(comparisonCondition, out var comparison) || comparison.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
            return false;

        // The non-taken successor of the comparison block, so the two arms of the equality test
        // are comparisonTrue and hierarchy.
        var hierarchy = success.Successors.FirstOrDefault(successor => successor != comparisonTrue);
        if (hierarchy == null || !TryMatchDepthComparison(conditionInstruction, definitions, typeHierarchyDepthOffset, out var instance, out var targetType, out var objectClass, out var targetDepth) || !MatchesHierarchyComparison(comparison, definitions, objectClass, targetDepth, targetType, typeHierarchyOffset))
            return false;

        // For CheckEqual, the taken branch is the "ancestor matches" path. For CheckNotEqual the
        // roles swap, so hierarchyTrue is always the path where the object is an instance.
        var hierarchyTrue = comparison.OpCode == OpCode.CheckEqual ? comparisonTrue : hierarchy;
        var hierarchyFalse = comparison.OpCode == OpCode.CheckEqual ? hierarchy : comparisonTrue;
        // The mismatch arm must land on the same failure block as the depth guard, so both "no"
        // answers share one target.
        if (hierarchyFalse != failure || hierarchyTrue == failure)
            return false;

        // The argument order maps this method's success block onto the callee's hierarchy
        // parameter and hierarchyTrue onto its success parameter.
        var refusal = PrepareHierarchyBypass(graph, guardBlock, success, failure, hierarchyTrue, definitions, condition, booleanType, out var statusPhi);
        if (refusal != HierarchyBypassRefusal.None)
            return false;

        // The instance must be a local whose type is unknown or carries an object header. A merged
        // status phi must exist, and its only role must be the returned-object null selection.
        if (!(instance is LocalVariable constructedValue && (constructedValue.Type == null || CarriesObjectHeader(constructedValue.Type)) && statusPhi != null && IsReturnedObjectSelection(graph, definitions, statusPhi, constructedValue, targetType!)))
            return false;

        if (statusPhi != null)
        {
            // Operand 0 of a phi is its destination, so this is the merged status local.
            var selectedValue = (LocalVariable)statusPhi.Operands[0];
            foreach (var read in CollectValueReads(graph, selectedValue, statusPhi))
                read.Operands = [read.Operands[0], condition, 0];
            // The phi is neutralised in place rather than removed, so instruction references held
            // elsewhere stay valid.
            statusPhi.OpCode = OpCode.Nop;
            statusPhi.Operands = [];
            statusPhi.PhiPredecessors = null;
        }

        // The CheckLess definition is reused: the same destination local now receives the
        // IsInstance result, and the guard keeps reading it.
        conditionInstruction.OpCode = OpCode.IsInstance;
        conditionInstruction.Operands = [condition, instance, targetType];

        // The guard now jumps to the instance path when IsInstance is true and falls through to
        // failure otherwise, bypassing the comparison block.
        guard.Operands = [hierarchyTrue, condition];
        // Both the old and new successor lists are kept consistent. Old predecessor links are
        // dropped first, then AddEdge recreates exactly two edges.
        foreach (var successor in guardBlock.Successors)
            successor.Predecessors.Remove(guardBlock);

        guardBlock.Successors.Clear();
        AddEdge(guardBlock, failure);
        AddEdge(guardBlock, hierarchyTrue);
        guardBlock.CalculateBlockType();
        return true;
    }

    /// <summary>
    /// Walks from the status phi's single null test to its conditional jump, then looks for a join
    /// phi whose incoming values distinguish the two branches. The first qualifying phi decides the
    /// result through ConstructedAssignmentAssignsReturnedValue.
    /// </summary>
    internal static bool IsReturnedObjectSelection(Graphs.ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Instruction statusPhi, LocalVariable instance, TypeAnalysisContext targetType)
    {
        var status = (LocalVariable)statusPhi.Operands[0];
        // The status must have exactly one read, a null comparison. That result must in turn have
        // exactly one read, a conditional jump on it.
        if (CollectValueReads(graph, status, statusPhi) is not [{ OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } nullCheck] || !TestsAgainstNull(nullCheck, status) || nullCheck.Destination is not LocalVariable isNull || CollectValueReads(graph, isNull, nullCheck) is not [{ OpCode: OpCode.ConditionalJump, Operands: [Graphs.Block taken, var isNullRead] } returnBranch] || !ReferenceEquals(isNullRead, isNull))
            return false;
        var returnGuard = graph.FindBlockByInstruction(returnBranch);
        if (returnGuard?.Successors is not [_, _])
            return false;
        var returnSelected = returnGuard.Successors.FirstOrDefault(successor => successor != taken);
        if (returnSelected == null)
            return false;
        // With CheckNotEqual the jump is taken when the status is non-null. The taken block is
        // therefore the returned-value side, and the other successor is the not-returned side.
        var returnedValue = nullCheck.OpCode == OpCode.CheckNotEqual ? taken : returnSelected;
        var notReturnedValue = nullCheck.OpCode == OpCode.CheckNotEqual ? returnSelected : taken;
        foreach (var block in graph.Blocks)
        {
            foreach (var phi in block.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi))
            {
                // A candidate phi must join both sides through distinct predecessors found by
                // FindSelectionPredecessor. It must also list both of them among its
                // PhiPredecessors.
                if (!IsSelectionJoin(phi, block)
                    || phi.Destination is not LocalVariable result
                    || FindSelectionPredecessor(graph, returnGuard, returnedValue, block) is not { } returnedSelection
                    || FindSelectionPredecessor(graph, returnGuard, notReturnedValue, block) is not { } notReturned
                    || ReferenceEquals(returnedSelection, notReturned)
                    || !phi.PhiPredecessors.Contains(returnedSelection)
                    || !phi.PhiPredecessors.Contains(notReturned))
                    continue;

                // Adding 1 skips the destination operand. For example, predecessor index 0 maps to
                // operand 1.
                var selectedIndex = phi.PhiPredecessors.IndexOf(returnedSelection) + 1;
                if (!IsNullSentinel(definitions, phi.Operands[selectedIndex]))
                    continue;

                // When any other incoming value is a memory operand, this phi is skipped and the
                // search continues with later phis.
                if (!phi.Operands.Skip(1).Where((_, index) => index + 1 != selectedIndex).Any(operand => IsMemoryOperand(definitions, operand)))
                    return ConstructedAssignmentAssignsReturnedValue(definitions, result, phi, instance, new HashSet<LocalVariable>());
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a HierarchyBypassRefusal reason, or None when the block here named hierarchy can be
    /// skipped. In that case statusPhi holds the single boolean phi in success, or null when
    /// success has no phi.
    /// </summary>
    internal static HierarchyBypassRefusal PrepareHierarchyBypass(Graphs.ISILControlFlowGraph graph, Graphs.Block guard, Graphs.Block hierarchy, Graphs.Block failure, Graphs.Block success, IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable condition, TypeAnalysisContext? booleanType, out Instruction? statusPhi)
    {
        statusPhi = null;

        var instructions = graph.Instructions;

        // The comparison block may hold only its jump and discardable instructions, since
        // bypassing it must not drop work.
        if (hierarchy.Instructions.Any(i => i.OpCode != OpCode.ConditionalJump && !IsDiscardableInstruction(i)))
            return HierarchyBypassRefusal.Effects;
        // The condition local may appear only in its own definition and in the guard's final jump,
        // so redefining it as IsInstance affects nothing else.
        if (instructions.Any(i => !guard.Instructions.Contains(i) && Mentions(i, condition)) || guard.Instructions.Any(i => i != guard.Instructions.Last() && !ReferenceEquals(i, definitions[condition]) && Mentions(i, condition)))
            return HierarchyBypassRefusal.ConditionUse;

        foreach (var phi in success.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi))
        {
            // Only one status phi is accepted, and it needs a boolean type. The shape must be
            // exact: failure is reached from guard and hierarchy, failure flows only to success,
            // and success's two predecessors are hierarchy and failure.
            if (!(statusPhi == null && booleanType != null && phi.Operands is [LocalVariable result, _, _] && success.Predecessors.Count == 2 && success.Predecessors.Contains(hierarchy) && success.Predecessors.Contains(failure) && phi.PhiPredecessors is { Count: 2 } statusPredecessors && statusPredecessors.Distinct().Count() == 2 && !statusPredecessors.Any(predecessor => !success.Predecessors.Contains(predecessor)) && failure.Predecessors.Count == 2 && failure.Predecessors.Contains(guard) && failure.Predecessors.Contains(hierarchy) && failure.Successors.Count == 1 && failure.Successors[0] == success))
                return HierarchyBypassRefusal.PhiEdges;

            var hierarchyStatus = phi.Operands[statusPredecessors.IndexOf(hierarchy) + 1];
            var failureStatus = phi.Operands[statusPredecessors.IndexOf(failure) + 1];

            // The hierarchy edge must supply a plain Move of constant 1 in any integer width. The
            // failure edge must supply a plain Move of zero, either a constant or a local for
            // which ProveZeroLocal returns its default.
            if (hierarchyStatus is not LocalVariable hierarchyLocal || !definitions.TryGetValue(hierarchyLocal, out var boolInstruction) || !hierarchy.Instructions.Contains(boolInstruction) || boolInstruction.OpCode != OpCode.Move || boolInstruction.NumericConversion.HasValue || boolInstruction is not { Operands: [_, 1 or (uint)1 or (long)1 or (ulong)1] }
                || failureStatus is not LocalVariable failureLocal || !definitions.TryGetValue(failureLocal, out var failInstruction) || !failure.Instructions.Contains(failInstruction) || failInstruction.OpCode != OpCode.Move || failInstruction.NumericConversion.HasValue || failInstruction is not { Operands: [_, var source] }
                || !IsZeroConstant(source) && (source is not LocalVariable sourceLocal || LocalVariables.ProveZeroLocal(graph, sourceLocal) != default))
                return HierarchyBypassRefusal.StatusValue;

            // The status must have at least one read, must not feed back into the phi itself, and
            // must appear nowhere except those reads. Failure must hold only discardable
            // instructions.
            var statusReads = CollectValueReads(graph, result, phi);
            if (statusReads is not { Count: > 0 } || statusReads.Any(read => read == phi) || instructions.Any(instruction => instruction != phi && !statusReads.Contains(instruction) && Mentions(instruction, result)) || failure.Instructions.Any(instruction => !IsDiscardableInstruction(instruction)))
                return HierarchyBypassRefusal.StatusUse;

            statusPhi = phi;
        }
        // A phi in failure would depend on which of its two predecessors ran, and that distinction
        // disappears once hierarchy is bypassed.
        if (failure.Instructions.Any(instruction => instruction.OpCode == OpCode.Phi))
            return HierarchyBypassRefusal.PhiEdges;

        // Collects, through IncludeValueProducer, the producers of the comparison jump's operands
        // and of the status phi's incoming values.
        var needed = new HashSet<Instruction>();
        foreach (var operand in hierarchy.Instructions.Last().Operands)
            IncludeValueProducer(operand, definitions, needed);
        if (statusPhi != null)
            foreach (var operand in statusPhi.Operands.Skip(1))
                IncludeValueProducer(operand, definitions, needed);

        // Refused when a hierarchy-block instruction is one of those producers or has effects.
        if (hierarchy.Instructions.Any(i => needed.Contains(i) || HasEffects(i)))
            return HierarchyBypassRefusal.Effects;

        var replaceablePhi = statusPhi;

        // A local defined in the skipped block must not be read anywhere else, apart from the
        // status phi that is about to be neutralised.
        foreach (var instruction in hierarchy.Instructions)
        {
            if (instruction.Destination is LocalVariable local && instructions.Any(i => !hierarchy.Instructions.Contains(i) && i != replaceablePhi && Mentions(i, local)))
                return HierarchyBypassRefusal.LiveDefinition;
        }
        return HierarchyBypassRefusal.None;

    }

    /// <summary>
    /// Checks structurally whether an operand refers to the local, looking through address-of,
    /// memory base and index, field, and array element operands.
    /// </summary>
    private static bool Mentions(object operand, LocalVariable local) => operand is LocalVariable value
        ? ReferenceEquals(value, local)
        : operand is AddressOfOperand address && Mentions(address.Value, local)
        || operand is MemoryOperand memory && (Mentions(memory.Base, local) || Mentions(memory.Index, local))
        || operand is FieldReference field && ReferenceEquals(field.Local, local)
        || operand is ElementReference element && (Mentions(element.Array, local) || Mentions(element.Index, local));

    /// <summary>
    /// Matches CheckLess operands shaped like [[instance + 0] + depthOffset] and [targetClass +
    /// depthOffset], with no index on any of them.
    /// </summary>
    private static bool TryMatchDepthComparison(Instruction comparison, IReadOnlyDictionary<LocalVariable, Instruction> definitions, long typeHierarchyDepthOffset, out object? instance, out TypeAnalysisContext? targetType, out MemoryOperand objectClass, out MemoryOperand targetDepth)
    {
        if (Raw(comparison.Operands[1], definitions) is MemoryOperand depth && depth.Addend == typeHierarchyDepthOffset && depth.Index == null && Raw(comparison.Operands[2], definitions) is MemoryOperand targetDepthOperand && targetDepthOperand.Addend == typeHierarchyDepthOffset && targetDepthOperand.Index == null && Raw(depth.Base, definitions) is MemoryOperand classHeader && classHeader.Addend == 0 && classHeader.Index == null && classHeader.Base != null && ResolveTargetClass(targetDepthOperand.Base, definitions) is { } target)
        {
            // The instance is the base of the class-header load at offset 0, and objectClass is
            // that header load itself.
            instance = classHeader.Base;
            targetType = target;
            objectClass = classHeader;
            targetDepth = targetDepthOperand;
            return true;
        }

        instance = null;
        targetType = null;
        objectClass = targetDepth = default;
        return false;
    }

    /// <summary>
    /// Checks that one side resolves to the target class. The other side must read the hierarchy
    /// array at element targetDepth minus one, from the same objectClass the depth test used.
    /// </summary>
    private static bool MatchesHierarchyComparison(Instruction comparison, IReadOnlyDictionary<LocalVariable, Instruction> definitions, MemoryOperand objectClass, MemoryOperand targetDepth, TypeAnalysisContext? targetType, long typeHierarchyOffset)
    {
        var left = Raw(comparison.Operands[1], definitions);
        var right = Raw(comparison.Operands[2], definitions);
        var leftClassReachesTarget = ResolveTargetClass(comparison.Operands[1], definitions) == targetType;
        var rightClassReachesTarget = ResolveTargetClass(comparison.Operands[2], definitions) == targetType;
        // The target class may sit on either side of the comparison, so both orders are tried.
        MemoryOperand? hierarchyPointer = left is MemoryOperand knownLeft && rightClassReachesTarget
            ? knownLeft
            : right is MemoryOperand knownRight && leftClassReachesTarget
                ? knownRight
                : null;
        // With 8-byte pointers the read is [[objectClass + typeHierarchyOffset] + depth * 8 - 8].
        // The scale must be 4 or 8, and the addend must be minus the scale.
        return hierarchyPointer is { Base: not null, Index: not null, Scale: 4 or 8 } and var hierarchy
            && IsNegativePointerSize(hierarchy.Addend, hierarchy.Scale)
            && Raw(hierarchy.Index, definitions) is MemoryOperand expectedDepth && SameMemory(expectedDepth, targetDepth)
            && Raw(hierarchy.Base, definitions) is MemoryOperand parentStore && parentStore.Addend == typeHierarchyOffset && parentStore.Index == null
            && Raw(parentStore.Base, definitions) is MemoryOperand parentClass && SameMemory(parentClass, objectClass);
    }

    /// <summary>
    /// Accepts the negative size either as a full long or truncated to 32 bits. For example, an
    /// addend of 4294967288 matches size 8, since (uint)-8 is 0xFFFFFFF8.
    /// </summary>
    private static bool IsNegativePointerSize(long addend, int pointerSize) => addend == -pointerSize || (uint)addend == (uint)-pointerSize;
}
