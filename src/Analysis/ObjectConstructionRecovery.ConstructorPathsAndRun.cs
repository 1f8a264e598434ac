/*
 * Recovers object and delegate constructions in an ISIL control-flow graph by matching each
 * allocation's result local to a later constructor call on it. The method-level Run first runs the
 * delegate-constructor recoveries, then, for bare-allocation mode, types the results of
 * object-allocation helpers and runs field-zero recovery, and finally calls the graph-level Run.
 * The graph-level Run collects allocation candidates, temporarily rewrites qualifying
 * three-operand constructor calls into the CallVoid form the matchers expect, and undoes that
 * rewrite in a finally block when nothing changed it. Candidates still unmatched at the end go to
 * bare-allocation recovery. BuildConstructorPaths records each branch condition on a path, and
 * ConstructorConditionsHold later tests those conditions against concrete bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Symbolically reads a constructor and collects the effects of every path that ends in a plain
    /// return. Comparisons of 32-bit inputs split the path at their conditional jump; calls or
    /// operations that cannot be read end a path without proof.
    /// </summary>
    internal static IReadOnlyList<EffectTrace> BuildConstructorPaths(MethodAnalysisContext constructor, ISILControlFlowGraph graph)
    {
        // Only proven paths are added, so an empty result means no path could be proven.
        var paths = new List<EffectTrace>();
        // Only int or uint constants and locals typed I4 or U4 qualify, which lets
        // ConstructorConditionsHold read both sides as 32-bit values.
        bool IsInt32Input(object? value) => value is int or uint || value is LocalVariable { Type.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 };
        // An exceptional entry means some block is entered other than from the entry block, so no
        // proof is attempted.
        if (graph.ExceptionalEntries.Count > 0)
            return paths;  // entered by a dynamic throw, not at entry; no straight-line symbolic path exists

        // Each stack entry owns its reader, effects, conditions and seen set, so sibling branches
        // cannot see each other's state.
        var starts = new Stack<(Block Block, TraceReader Reader, List<TraceEffect> Effects, List<ConstructorPathCondition> Conditions, HashSet<Block> Seen)>();
        starts.Push((graph.EntryBlock, new TraceReader(true, true), [], [], []));
        // The budget counts stack pops, not instructions. Once it is exceeded, an empty array is
        // returned and any paths already proven are dropped.
        var work = 8192;
        while (starts.Count > 0)
        {
            if (--work < 0)
                return Array.Empty<EffectTrace>();  // pathological; no proof
            var (block, reader, effects, conditions, seen) = starts.Pop();
            // The seen set is per path, so reaching a block twice on one path (a loop) ends that
            // path without recording it.
            if (!seen.Add(block))
                continue;
            var stop = false;
            foreach (var instruction in block.Instructions)
            {
                // An allocation helper parameter or registered take-allocation root is not an
                // unknown call; the recovery point owns it and must not be left unchecked.
                if (graph.IsRecoveryRoot(instruction)) { stop = true; break; }
                switch (instruction.OpCode)
                {
                    case OpCode.Nop or OpCode.Jump or OpCode.ShiftStack:
                        continue;
                    case OpCode.Return:
                    {
                        // Only a bare return on a path that retained effects closes a proven path.
                        if (instruction.Operands.Count == 0 && effects.Count > 0)
                            paths.Add(new EffectTrace(constructor, effects) { Conditions = conditions, ClosedProof = true });
                        stop = true;
                        break;
                    }
                    // The result of the comparison is not computed. Its local is bound to a
                    // symbolic condition that a later conditional jump can read. If any guard
                    // fails, matching falls through to the default case and the reader handles the
                    // instruction.
                    case OpCode.CheckEqual or OpCode.CheckNotEqual or OpCode.CheckLess or OpCode.CheckLessOrEqual
                        or OpCode.CheckGreater or OpCode.CheckGreaterOrEqual
                        when instruction.Operands is [LocalVariable result, var left, var right]
                            && instruction.NumericConversion is null && instruction.WidthExtension is null
                            && instruction.NarrowArithmeticBytes is null && IsInt32Input(left) && IsInt32Input(right)
                            && reader.ReadValue(left) is { } symbolicLeft && reader.ReadValue(right) is { } symbolicRight:
                        reader.Values[result] = new ConstructorPathCondition(instruction.OpCode, symbolicLeft,
                            symbolicRight, instruction.Unsigned, true);
                        continue;
                    // A fork happens only when the block has exactly two successors, the jump
                    // target is one of them and the predicate reads back as a recorded condition.
                    // Anything else ends the path unproven.
                    case OpCode.ConditionalJump:
                        if (instruction.Operands is [Block taken, var predicateOperand]
                            && block.Successors.Count == 2 && block.Successors.Contains(taken)
                            && reader.ReadValue(predicateOperand) is ConstructorPathCondition predicate)
                        {
                            foreach (var successor in block.Successors)
                            {
                                // Each successor gets its own reader copy and copied lists. For
                                // example, with a predicate of x < 5 that jumps to block B, the
                                // path into B records Taken = true and the other path records
                                // Taken = false.
                                var copy = reader.Copy();
                                starts.Push((successor, copy, [..effects], [..conditions, predicate with { Taken = taken == successor }],
                                    [..seen]));
                            }
                        }
                        stop = true;
                        break;
                    default:
                        // A failed read ends the path unproven. A successful read with a null
                        // effect means the instruction was understood but leaves nothing to
                        // record.
                        if (reader.Read(instruction, out var effect))
                        {
                            if (effect != null)
                                effects.Add(effect);
                        }
                        else
                            stop = true;
                        break;
                }
                if (stop)
                    break;
            }
            // A path continues only through a single successor. That successor reuses the same
            // state objects, which is sound because the popped entry is finished. Blocks with no
            // handled fork and zero or several successors end the path without proof.
            if (!stop && block.Successors.Count == 1)
                starts.Push((block.Successors[0], reader, effects, conditions, seen));
        }
        return paths;
    }

    /// <summary>
    /// Every recorded condition must evaluate to its recorded Taken value. An empty list therefore
    /// holds, and any operand that cannot be read to an integer makes the whole check fail.
    /// </summary>
    internal static bool ConstructorConditionsHold(IReadOnlyList<ConstructorPathCondition> conditions,
        object?[] bindings)
    {
        foreach (var condition in conditions)
        {
            // Signed values are stored bitwise as uint so that one representation serves both
            // comparisons. For example, -1 becomes 0xFFFFFFFF.
            bool TryRead(object? value, out uint result)
            {
                switch (condition.Read(value, bindings))
                {
                    case int signedValue:
                        result = unchecked((uint)signedValue);
                        return true;
                    case uint unsignedValue:
                        result = unsignedValue;
                        return true;
                    default:
                        result = 0;
                        return false;
                }
            }
            if (!TryRead(condition.Left, out var leftValue) || !TryRead(condition.Right, out var rightValue))
                return false;
            // Signed comparisons reinterpret back to int. For example, 0xFFFFFFFF compared with 1
            // is greater when unsigned but less when signed (-1 < 1).
            var comparison = condition.Unsigned
                ? leftValue.CompareTo(rightValue)
                : unchecked((int)leftValue).CompareTo(unchecked((int)rightValue));
            // An unrecognised opcode yields null, which cannot equal a bool Taken, so the check
            // fails.
            var holds = condition.Comparison switch
            {
                OpCode.CheckEqual => leftValue == rightValue,
                OpCode.CheckNotEqual => leftValue != rightValue,
                OpCode.CheckLess => comparison < 0,
                OpCode.CheckLessOrEqual => comparison <= 0,
                OpCode.CheckGreater => comparison > 0,
                OpCode.CheckGreaterOrEqual => comparison >= 0,
                _ => (bool?)null
            };
            if (holds != condition.Taken)
                return false;
        }
        return true;
    }

    internal static bool IsObjectNewHelper(string helper)
    {
        return ObjectNewHelpers.Contains(helper);
    }

    /// <summary>
    /// Recovers the object and delegate constructions of a method, resolving virtual methods through
    /// its vtables.
    /// </summary>
    public static bool Run(MethodAnalysisContext method, bool recoverBareAllocations = false)
    {
        // Each recovery is skipped while Probing is set. The bare-constructor recovery
        // additionally needs recoverBareAllocations.
        var inlineDelegateRecovered = !Probing && RecoverMetadataDelegateConstructors(method);
        var bareConstructorRecovered = recoverBareAllocations
                                       && !Probing
                                       && RecoverInlineDelegateConstructors(method);
        var clonedDelegateRecovered = !Probing && RecoverClonedDelegateConstructors(
            method.ControlFlowGraph,
            call => NativeDelegateConstructorCloneProof.IsClone(method, call),
            target => NativeDelegateAccess.Accessible(target, method));
        // A runtime object-allocation helper returns its object's type; propagate it to the result
        // locals before the construction sites below are matched.
        var helperReturnTyped = false;
        // Local types and fields are re-resolved only when at least one helper result was actually
        // retyped.
        if (recoverBareAllocations && !Probing)
        {
            foreach (var instruction in method.ControlFlowGraph.Instructions)
            {
                if (instruction.Operands.FirstOrDefault() is not string helper
                    || !IsObjectNewHelper(helper))
                    continue;
                helperReturnTyped |= LocalVariables.PropagateRuntimeHelperReturnType(instruction, method);
            }
            if (helperReturnTyped)
                LocalVariables.ResolveTypesAndFields(method, true);
        }
        if (recoverBareAllocations && !Probing)
            ObjectFieldZeroRecovery.Run(method.ControlFlowGraph, method);
        // The graph-level Run is the left operand of the ||, so it runs regardless of what the
        // earlier stages returned. The method reports a change when any stage changed something.
        return Run(method.ControlFlowGraph, method.AppContext.MetadataVersion,
                   method.AppContext.Binary.is32Bit,
                   (type, slot) => VirtualDispatchRecovery.ResolveVTableMethod(method, type, slot, null),
                   recoverBareAllocations && !Probing ? new BareAllocations(method) : null)
               || helperReturnTyped || clonedDelegateRecovered || inlineDelegateRecovered
               || bareConstructorRecovered;
    }

    internal static bool Run(ISILControlFlowGraph graph, float metadataVersion = 0,
                             bool is32Bit = false,
                             Func<TypeAnalysisContext, int, MethodAnalysisContext?>? resolveVTableMethod = null,
                             BareAllocations? bare = null)
    {
        var instructions = graph.Instructions;
        // Object allocations
        var candidates = new Dictionary<LocalVariable,
            (Instruction Instruction, TypeAnalysisContext Type)>();
        // Candidates are keyed by result local, so a later allocation into the same local replaces
        // the earlier one.
        foreach (var instruction in instructions)
        {
            if (TryGetAllocation(instruction, out var result, out var type))
                candidates[result] = (instruction, type);
        }

        // Without any allocation, the orphan delegate check below is never reached.
        if (candidates.Count == 0)
            return false;

        var changedDelegateConstructionType = false;
        foreach (var instruction in instructions)
        {
            // Bound-constructor naming is attempted whenever bare recovery is active. The report
            // is logged only when Probe is set.
            if (bare != null && TryNameBoundConstructor(graph, instruction, candidates, bare.BoundConstructor) && Probe)
                Report("recovered/bound-constructor", ((MethodAnalysisContext) instruction.Operands[0]).DeclaringType!, bare.Method);
            // If the constructor call is statically known:
            LocalVariable? constructorCallEliminatedReceiver = null;
            // The rewrite requires all of the following. The call is a void instance .ctor with
            // its full arguments. Its output local is a candidate of a concrete reference type
            // that the constructor belongs to. The receiver local appears nowhere else. Nothing
            // observes the object between the allocation and the call.
            if (instruction.OpCode == OpCode.Call
                && instruction.Operands is { Count: >= 3 } ctorOperands
                && ctorOperands[0] is MethodAnalysisContext { Name: ".ctor", IsStatic: false } ctor
                && ctorOperands[1] is LocalVariable instanceToConstruct
                && ctorOperands[2] is LocalVariable outputObjToBeConstructed
                && ctor.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID
                && instruction.Operands.Count >= 3 + ctor.Parameters.Count
                && candidates.TryGetValue(outputObjToBeConstructed, out var ctorCandidateInfo)
                && ctorCandidateInfo.Instruction.Operands.Count >= 3
                && ctorCandidateInfo.Instruction.Operands[2] is TypeAnalysisContext
                && ctorCandidateInfo.Type is { IsValueType: false, IsAbstract: false, IsInterface: false }
                && ConstructorBelongsTo(ctor, ctorCandidateInfo.Type)
                && !instruction.Operands.Skip(2).Any(operand => References(operand, instanceToConstruct))
                && !instructions.Any(other => !ReferenceEquals(other, instruction)
                    && other.Operands.Any(operand => References(operand, instanceToConstruct)))
                && UnobservedBeforeConstructor(graph, ctorCandidateInfo.Instruction, instruction, outputObjToBeConstructed))
            {
                // Remembered so the finally block can reinsert it at operand 1.
                constructorCallEliminatedReceiver = instanceToConstruct;
                instruction.OpCode = OpCode.CallVoid;
                instruction.Operands.RemoveAt(1);
            }
            // The finally block runs even on the continue statements below, so an unused rewrite
            // is always undone.
            try
            {
                // The allocation must come earlier in instruction order than the constructor call.
                if (instruction.OpCode == OpCode.CallVoid
                    && instruction.Operands is [_, LocalVariable me, ..]
                    && candidates.TryGetValue(me, out var candidateInfo)
                    && candidateInfo.Instruction.Index < instruction.Index)
                {
                    // Candidate was constructed
                    var type = candidateInfo.Type ?? GetConstructedType(instruction);
                    // Without a known type, the instruction is left untouched.
                    if (type == null)
                        continue;

                    if (IsDelegateType(type))
                    {
                        // Counted as a type change only when the local's type object is not
                        // already the delegate type and recovery succeeds.
                        var delegateResultAtOperation = !ReferenceEquals(me.Type, type);
                        if (!TryRecoverDelegateConstruction(instruction, me, type, metadataVersion,
                                is32Bit, resolveVTableMethod))
                        {
                            if (Probe)
                                Report("delegate-declined/" + DescribeFunctionPointer(instruction), type, bare?.Method);
                            // A declined delegate stays a candidate, so it can still reach
                            // bare-allocation recovery at the end.
                            continue;
                        }
                        // The candidate is removed so the bare-allocation pass below does not
                        // process it again.
                        RemoveInstruction(candidateInfo.Instruction);
                        candidates.Remove(me);
                        changedDelegateConstructionType |= delegateResultAtOperation;
                        continue;
                    }

                    // This branch handles a call whose first operand is not a resolved method, in
                    // cases where ConstructorWasInlined accepts it.
                    if (bare != null && instruction.Operands[0] is not MethodAnalysisContext
                        && ConstructorWasInlined(graph, instruction, candidateInfo.Instruction, me, type, bare))
                    {
                        var inlinedBareChanged = TryRecoverBareAllocation(graph, candidateInfo.Instruction, me, type, bare,
                            out var inlinedBareRecovered);
                        if (inlinedBareRecovered)
                        {
                            candidates.Remove(me);
                            changedDelegateConstructionType |= inlinedBareChanged;
                            continue;
                        }
                    }

                    // If this fails, the candidate remains for bare-allocation recovery.
                    if (TryRecoverObjectConstruction(instruction, candidateInfo.Instruction, me, type,
                            out var objectCtorChanged))
                    {
                        candidates.Remove(me);
                        changedDelegateConstructionType |= objectCtorChanged;
                    }
                    continue;
                }

                // A constructor call without a known allocation site may still build a delegate.
                if (instruction.OpCode == OpCode.CallVoid
                    && instruction.Operands is [_, LocalVariable orphan, ..]
                    && GetConstructedType(instruction) is { } constructedType
                    && IsDelegateType(constructedType))
                {
                    // This is reached only for calls on locals that are not candidates, or whose
                    // allocation is not earlier.
                    if (Probe)
                        Report("delegate-orphan/" + DescribeFunctionPointer(instruction), constructedType, bare?.Method);
                    var orphanResultAtOperation = !ReferenceEquals(orphan.Type, constructedType);
                    if (TryRecoverDelegateConstruction(instruction, orphan, constructedType, metadataVersion,
                            is32Bit, resolveVTableMethod))
                        changedDelegateConstructionType |= orphanResultAtOperation;
                }
            }
            finally
            {
                // Restore the full-arity constructor call when no recovery rewrote it.
                if (constructorCallEliminatedReceiver != null && instruction.OpCode == OpCode.CallVoid)
                {
                    // The call is still CallVoid, meaning no recovery replaced it, so the original
                    // Call form with its receiver is restored.
                    instruction.OpCode = OpCode.Call;
                    instruction.Operands.Insert(1, constructorCallEliminatedReceiver);
                }
            }
        }
        // Allocations left without a recovered constructor go to bare-allocation recovery.
        if (bare != null)
        {
            // The out flag is ignored here because no further matching follows.
            foreach (var (local, (allocation, unobservedType)) in candidates)
            {
                changedDelegateConstructionType |= TryRecoverBareAllocation(graph, allocation, local, unobservedType, bare,
                    out _);
            }
        }
        return changedDelegateConstructionType;
    }

    private static bool UnobservedBeforeConstructor(ISILControlFlowGraph graph, Instruction allocation,
                                                     Instruction constructor, LocalVariable receiver)
    {
        // The constructor must follow the allocation on a straight line; nothing on the way may
        // observe the receiver, and only no-op instructions or plain moves may lie between them.
        var block = graph.Blocks.FirstOrDefault(candidate => candidate.Instructions.Contains(allocation));
        // An allocation not found in any block is treated as observed.
        if (block is null)
            return false;
        // The walk starts just after the allocation and follows StraightLineFrom from that block.
        foreach (var instruction in StraightLineFrom(block, block.Instructions.IndexOf(allocation) + 1))
        {
            if (ReferenceEquals(instruction, constructor))
                return true;
            if (instruction.Operands.Any(operand => References(operand, receiver)))
                return false;
            // Moves into a local count as harmless only when their source is a local, a type, a
            // method or a numeric constant.
            var noOperationLocal = instruction.OpCode is OpCode.Nop or OpCode.Jump || (instruction.OpCode == OpCode.Move
                && instruction.Operands is [LocalVariable, var value]
                && (value is LocalVariable or TypeAnalysisContext or MethodAnalysisContext || value.IsNumeric()));
            if (!noOperationLocal)
                return false;
        }
        // The walk ended without reaching the constructor, so the rewrite is refused.
        return false;
    }
}
