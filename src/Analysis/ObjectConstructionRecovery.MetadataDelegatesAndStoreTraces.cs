/*
 * Turns a delegate allocation followed by its constructor call into one NewDelegate row, and ranks
 * constructor store profiles so that one constant-specialised profile can be picked over a more
 * general one. RecoverMetadataDelegateConstructors first builds a map of locals that have exactly
 * one definition. It then checks each candidate call's allocation, its binding, the dominance of
 * the owner and the evaluation order, and rewrites the graph only after every check passes.
 * IsCompleteStoreTrace proves that a constructor's effect trace is exactly its list of field
 * stores. SelectStoreSpecialization uses StrictConstantSpecialization to choose at most one match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>Recovers a public metadata delegate slot and only the owner evaluations it preserves.</summary>
    /// <remarks>
    /// A true result means the graph was mutated.
    /// </remarks>
    internal static bool RecoverMetadataDelegateConstructors(
        ISILControlFlowGraph graph,
        Func<Instruction, TypeAnalysisContext, object?, object?, object?,
            IReadOnlyDictionary<LocalVariable, Instruction>, MetadataDelegateBinding?> bind,
        Func<Instruction, bool>? fullPointerMove = null)
    {
        // With no Call or Store row there is no delegate constructor call to fold, so the graph is
        // left untouched.
        if (!graph.Instructions.Any(instruction => instruction.OpCode is OpCode.Call or OpCode.Store))
            return false;

        // Each local that CaptureDestination reports as written exactly once maps to its writer.
        // Locals written more than once go into ambiguous and are removed from the map, so every
        // later lookup sees only unique definitions.
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            var destination = CaptureDestination(instruction);
            if (destination == null) continue;
            if (definitions.ContainsKey(destination))
                ambiguous.Add(destination);
            else definitions.Add(destination, instruction);
        }
        foreach (var destination in ambiguous)
            definitions.Remove(destination);

        // Dominator info is built lazily, at most once, and is shared by every candidate. If it is
        // still null, EvaluationOrderProof builds its own.
        DominatorInfo? dominators = null;
        var changed = false;
        // The loop walks a snapshot, because RemoveInstruction changes the graph during the loop.
        foreach (var call in graph.Instructions.ToArray())
        {
            // A Call keeps its result operand after the target, so its arguments start at index 2;
            // a CallNoReturn's start at 1. A Call with six operands has exactly four arguments (6
            // = 2 + 4).
            var prefix = call.OpCode == OpCode.Call ? 2 : 1;
            if (call.OpCode is not (OpCode.Call or OpCode.CallNoReturn)
                || call.NumericConversion.HasValue || call.Operands.Count != prefix + 4
                || call.Operands.Skip(prefix).Any(static operand => operand is MemoryOperand)
                || TraceOperand(call.Operands[prefix], call, graph, definitions) is not LocalVariable recoveryLocal
                || ambiguous.Contains(recoveryLocal)
                || !definitions.TryGetValue(recoveryLocal, out var recovery)
                || recovery.OpCode != OpCode.Call
                || recovery.NumericConversion.HasValue
                || recovery.Operands is not
                    [string helper, LocalVariable allocated, var carrier]
                || !IsObjectNewHelper(helper)
                || allocated != recoveryLocal
                || TraceOperand(carrier, recovery, graph, definitions) is not TypeAnalysisContext delegateType
                || delegateType is { IsValueType: true } or { IsAbstract: true } or { IsInterface: true }
                || !IsDelegateType(delegateType)) continue;
            LocalVariable? capturedOwner = null;
            // When the call has a result slot, that slot must be a local, and no row other than
            // this call may read the allocated local; otherwise the allocation is used somewhere
            // the rewrite would lose.
            if (prefix == 2)
            {
                capturedOwner = call.Operands[1] as LocalVariable;
                if (capturedOwner == null
                    || call.Operands.Skip(prefix).Any(operand => operand is MemoryOperand)
                    || graph.Instructions.Any(
                        instruction => ReferencesAllocatorValue(instruction, recoveryLocal, call)))
                { continue; }
            }

            var ownerOperand = TraceOperand(call.Operands[prefix + 1], call, graph, definitions);
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("delegate-contract", call.Address.ToString("X"),
                    "candidate", delegateType.FullName, ownerOperand?.ToString() ?? "unresolved-owner");
            // The binder receives the traced owner, or the raw operand when tracing fails,
            // together with the two remaining raw arguments.
            var binding = bind(call, delegateType, ownerOperand ?? call.Operands[prefix + 1],
                call.Operands[prefix + 2], call.Operands[prefix + 3], definitions);
            // Only a non-virtual, non-generic method that is not a constructor or type initializer
            // is accepted as the delegate's target.
            if (binding?.Target is not { IsVirtual: false, Name: not ".ctor" and not ".cctor" }
                || binding.Target.GenericParameters.Count != 0)
                continue;
            // An instance-bound owner needs a non-static target, a traced local, and a raw source
            // local proven non-null before the call.
            if (binding.BoundInstanceOwner)
            {
                if (binding.BoundNullOwner || binding.Target.IsStatic || ownerOperand is not LocalVariable) continue;
                if (call.Operands[prefix + 1] is not LocalVariable ownerSource
                    || !ProvenNonNullCapture(ownerSource, call, graph, definitions, fullPointerMove))
                    continue;
            }
            // A null-bound owner is written as 0 into the rewritten row. Any other owner that
            // could not be traced rejects the candidate.
            if (binding.BoundNullOwner) ownerOperand = 0;
            else if (ownerOperand == null) continue;
            object? delegateOwner = ownerOperand;
            // When the owner is `this` of an open generic definition, the compatibility check sees
            // it typed as that definition instantiated over its own parameters. The rewritten row
            // still uses ownerOperand.
            if (ownerOperand is LocalVariable { IsThis: true } selfOwner && selfOwner.Type is { } declaredSelf
                && declaredSelf.GenericParameters.Count > 0
                && declaredSelf is not GenericInstanceTypeAnalysisContext && declaredSelf.Definition != null)
                delegateOwner = new LocalVariable("delegateSelfSignature", new Register(null, "delegate_self_signature", -1),
                    new GenericInstanceTypeAnalysisContext(declaredSelf, declaredSelf.GenericParameters));
            if (!CompatibleDelegateTarget(delegateType, delegateOwner, binding.Target)) continue;
            // The owner's unique producer must run before the allocation on every path. Within a
            // single block this means it must sit at an earlier index; an ambiguous owner is
            // rejected outright.
            if (ownerOperand is LocalVariable ownerDefinition)
            {
                if (ambiguous.Contains(ownerDefinition)) continue;
                if (definitions.TryGetValue(ownerDefinition, out var producer))
                {
                    var producerBlock = graph.FindBlockByInstruction(producer);
                    if (producerBlock == null) continue;
                    var callBlock = graph.FindBlockByInstruction(recovery);
                    if (callBlock == null) continue;
                    dominators ??= new DominatorInfo(graph);
                    if (!dominators.Dominates(producerBlock, callBlock)
                        || (producerBlock == callBlock
                            && producerBlock.Instructions.IndexOf(producer)
                                >= callBlock.Instructions.IndexOf(recovery))) continue;
                }
            }

            var block = graph.FindBlockByInstruction(recovery);
            if (block == null) continue;
            var visited = new HashSet<Block>();
            // The order scan starts at the row just after the allocation.
            var offset = block.Instructions.IndexOf(recovery) + 1;
            if (!EvaluationOrderProof(offset, block, visited, call, capturedOwner, binding,
                    graph, definitions, ambiguous, dominators))
                continue;
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("delegate-contract", call.Address.ToString("X"),
                    "accepted", delegateType.FullName, binding.Target.FullNameWithSignature);
            // The allocation row becomes the whole delegate construction, and the separate
            // constructor call is deleted.
            recovery.OpCode = OpCode.NewDelegate;
            recovery.Operands = [allocated, delegateType, ownerOperand, binding.Target];
            allocated.Type = delegateType;
            RemoveInstruction(call);
            changed = true;
        }
        return changed;
    }

    /// <summary>An exact store-trace proof of the complete field and argument effect sequence.</summary>
    private static bool IsCompleteStoreTrace(MethodAnalysisContext constructor, ISILControlFlowGraph graph,
        List<(FieldAnalysisContext Field, object? Value)> stores)
    {
        // The trace must match the stores one for one, in order, and must be non-empty. Each
        // effect must be a move into a field of `this` that equals the store at the same index and
        // holds a parameter slot, a string or a number. For example, stores [(a, slot0), (b, 5)]
        // need exactly the moves a←slot0 and then b←5.
        var trace = BuildEffectTrace(constructor, graph);
        return trace is not null && trace.Effects.Count == stores.Count && stores.Count > 0
            && !trace.Effects.Where((effect, index) => !(effect.Code is OpCode.Move
                    && effect.Operands is [TraceField traceField, var value]
                    && ReferenceEquals(traceField.Owner, TraceThis) && traceField.Field == stores[index].Field
                    && (value is ParameterSlot or string || value.IsNumeric())
                    && Equals(value, stores[index].Value)))
                .Any();
    }

    internal static (ConstructorProfile Profile, List<object> Arguments)? SelectStoreSpecialization(
        IReadOnlyList<(ConstructorProfile Profile, List<object> Arguments)> matches)
    {
        // A single match needs no ranking.
        if (matches.Count == 1) return matches[0];

        (ConstructorProfile Profile, List<object> Arguments)? selected = null;
        // A candidate qualifies when it is a strict constant specialisation of every other
        // distinct profile. If two candidates qualify the result is null, and if none qualifies it
        // stays null.
        foreach (var candidate in matches)
        {
            if (!matches.All(other => ReferenceEquals(candidate.Profile, other.Profile)
                    || StrictConstantSpecialization(candidate.Profile, other.Profile)))
                continue;
            if (selected.HasValue) return null;
            selected = candidate;
        }
        return selected;
    }

    private static bool StrictConstantSpecialization(ConstructorProfile specific, ConstructorProfile general)
    {
        // Both profiles need complete traces, the same non-generic declaring type, equal store
        // counts and no opaque effects.
        if (!specific.HasCompleteStoreTrace || !general.HasCompleteStoreTrace
            || HasGenericStoreContext(specific.Constructor.DeclaringType)
            || !ReferenceEquals(specific.Constructor.DeclaringType, general.Constructor.DeclaringType)
            || specific.Stores.Count != general.Stores.Count
            || specific.Opaque.Count != 0 || general.Opaque.Count != 0)
            return false;

        var specialized = false;
        for (var index = 0; index < general.Stores.Count; index++)
        {
            var specificStore = specific.Stores[index];
            var generalStore = general.Stores[index];
            // Stores are compared position by position, and each position must write the same
            // field object.
            if (!ReferenceEquals(specificStore.Item1, generalStore.Item1)) return false;
            // Where the general profile stores a parameter, the specific profile may store a
            // parameter of the same snapshot type or a constant; a constant is what counts as
            // specialising.
            if (generalStore.Item2 is ParameterSlot generalSlot)
            {
                if (specificStore.Item2 is ParameterSlot specificSlot)
                {
                    if (!ValueTypeStackBufferRecovery.SameSnapshotType(
                            specific.Constructor.Parameters[specificSlot.Index].ParameterType,
                            general.Constructor.Parameters[generalSlot.Index].ParameterType))
                        return false;
                }
                else specialized = true;

                // A slot the general profile stores more than once must be mirrored. If general
                // stores slot0 into both a and b, a specific profile storing 3 into a and 4 into b
                // is rejected.
                for (var earlier = 0; earlier < index; earlier++)
                {
                    if (Equals(general.Stores[earlier].Item2, generalSlot)
                        && !SameStorePattern(specific.Stores[earlier].Item2, specificStore.Item2))
                        return false;
                }
            }
            else if (!MatchTraceValue(generalStore.Item2, specificStore.Item2, Array.Empty<object>()))
                return false;
        }
        // Identical profiles are not a specialisation: at least one parameter must have been
        // replaced by a constant.
        return specialized;
    }

    private static bool HasGenericStoreContext(TypeAnalysisContext? type)
    {
        // Walks outward through the declaring types. Any type with generic parameters, or any
        // generic instance, disqualifies the profile.
        for (; type != null; type = type.DeclaringType)
        {
            if (type.GenericParameters.Count != 0 || type is GenericInstanceTypeAnalysisContext)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Parameter slots must be equal, while any other value is compared through MatchTraceValue.
    /// </summary>
    private static bool SameStorePattern(object? left, object? right)
        => left is ParameterSlot
            ? Equals(left, right)
            : MatchTraceValue(left, right, Array.Empty<object>());
}
