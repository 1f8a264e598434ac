/*
 * Rewrites a bare allocation in an ISIL graph as a call to a matching constructor.
 * TryRecoverBareAllocation first rejects types that cannot be built by an instance constructor. It
 * then tries the following in turn: trace-based recovery when the type has no profiles, a direct
 * call for a sole empty parameterless constructor, and matching the field stores and void calls
 * gathered after the allocation against the constructor profiles. TryCollectInlinedBody gathers
 * that run by walking StraightLineFrom, and MatchProfile binds each store to constructor
 * parameters. ConstructorWasInlined reuses the same gathering to test whether a named
 * constructor's stores were inlined at the site.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces a bare allocation with an invocation of the constructor whose profile matches the
/// object image observed at the allocation site.
/// </summary>
public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Attempts to rewrite a bare allocation as a constructor invocation. <paramref name="recovered"/>
    /// reports whether the rewrite took place.
    /// </summary>
    private static bool TryRecoverBareAllocation(ISILControlFlowGraph graph, Instruction allocation, LocalVariable destination, TypeAnalysisContext? allocatedType, BareAllocations bare, out bool recovered)
    {
        // recovered reports only whether a rewrite happened. The return value is separate: on the
        // rewrite paths it is true only when the destination's type was not already the allocated
        // type.
        recovered = false;
        // An allocation already turned into Nop is not rewritten again.
        if (allocation.OpCode == OpCode.Nop)
            return false;

        if (allocatedType is null || allocatedType.IsAbstract || allocatedType.IsInterface || allocatedType.IsValueType || IsDelegateType(allocatedType))
        {
            // The reason reported follows its own order, so an interface that is also flagged
            // abstract is reported as an interface.
            if (Probe)
                Report(allocatedType is null ? "unresolved-type"
                                             : allocatedType.IsInterface ? "not-instantiable/interface"
                                             : allocatedType.IsAbstract ? "not-instantiable/abstract"
                                             : allocatedType.IsValueType ? "not-instantiable/valuetype"
                                             : "not-instantiable/delegate", allocatedType, bare.Method);
            return false;
        }

        var definition = GetDefinition(allocatedType);
        // An empty profile list sends the type to the trace-based strategies only.
        var profiles = bare.Profiles(definition);

        if (profiles.Count == 0)
        {
            // The closed-constructor trace is tried before the effect trace. Whichever succeeds
            // marks the rewrite and passes on its own out value as the result.
            if (TryRecoverClosedConstructorTrace(graph, allocation, destination, allocatedType, bare, out var byClosedConstructor))
            {
                recovered = true;
                return byClosedConstructor;
            }

            if (TryRecoverEffectTrace(graph, allocation, destination, allocatedType, bare, out var byEffects))
            {
                recovered = true;
                return byEffects;
            }

            if (Probe)
                Report("no-profilable-ctor", allocatedType, bare.Method);
            return false;
        }

        //A sole parameterless constructor without observable stores is invoked directly at the
        //allocation site.
        if (profiles is [{ Stores.Count: 0, Constructor.Parameters.Count: 0 } emptyProfile]
            && definition.Methods.Count(candidate => candidate is { Name: ".ctor", IsStatic: false }) == 1
            && IsReachableFrom(emptyProfile.Constructor, bare.Method))
        {
            // The empty rewrite is refused when the destination is passed as receiver to an
            // instance method whose declaring type the allocated definition is not assignable to.
            if (ForeignReceiverCall(graph, destination, definition) is { } foreignReceiverCall)
            {
                if (Probe)
                    Report($"empty-foreign-receiver/{foreignReceiverCall.DeclaringType?.FullName}::{foreignReceiverCall.Name}", allocatedType, bare.Method);
                return false;
            }

            if (Probe)
                Report("recovered/empty", allocatedType, bare.Method);

            // This must be computed before the destination type is overwritten below; otherwise it
            // would always be false.
            var noDuplicatePrefix = !ReferenceEquals(destination.Type, allocatedType);
            // The operand layout (constructor, receiver, marker string) is the three-operand form
            // IsResultOnlyCall accepts, so later scans treat this call as producing the
            // destination.
            allocation.OpCode = OpCode.Call;
            allocation.Operands = [emptyProfile.Constructor, destination, "$object-construction"];
            destination.Type = allocatedType;
            recovered = true;
            return noDuplicatePrefix;
        }

        //Gather the inlined constructor body following the allocation. Gathering ends at the
        //first statement on which the destination escapes.
        if (TryCollectInlinedBody(graph, allocation, destination, bare.CallTarget, out var items, out var duplicateBoundary) is false)
        {
            // The run escaped or held no field store, so the effect trace is the remaining chance
            // before giving up.
            if (TryRecoverEffectTrace(graph, allocation, destination, allocatedType, bare, out var byEffectsOnEscape))
            {
                recovered = true;
                return byEffectsOnEscape;
            }

            bare.PrefixDecision?.Invoke("collection-observation");
            if (Probe)
                Report($"site-escapes/{items.Count}", allocatedType, bare.Method);
            return false;
        }

        //Try progressively shorter prefixes of the gathered run until one matches a constructor
        //profile.
        for (var prefixCutoff = items.Count; prefixCutoff > 0; prefixCutoff--)
        {
            // For example, with gathered items [store A, helper H, store B], the loop tries all
            // three, then [A, H], then [A]. A prefix with no field store is skipped.
            var observedFields = new List<(FieldAnalysisContext? Field, object Value, object Match)>();
            var opaqueHelpers = new List<ulong>();

            for (var index = 0; index < prefixCutoff; index++)
            {
                // A field item contributes its field, its source and its match expression, which
                // defaults to the source. A helper item contributes only its call target.
                if (items[index].Field is { } collectedField)
                    observedFields.Add((collectedField, items[index].Source!, items[index].Match ?? items[index].Source!));
                else
                    opaqueHelpers.Add(items[index].Helper);
            }

            // The interleaved order of fields and helper addresses is built only when gathering
            // stopped at a duplicate field store. It forces MatchProfile into its exact-order
            // comparison.
            var completeOrder = duplicateBoundary
                ? items.Take(prefixCutoff).Select(static item => item.Field ?? (object)item.Helper).ToList()
                : null;

            if (observedFields.Count == 0)
                continue;

            var matched = MatchProfile(profiles, observedFields, opaqueHelpers, bare.Method, completeOrder);
            if (matched is not (var profile, var arguments))
                continue;

            if (duplicateBoundary)
                bare.PrefixDecision?.Invoke("duplicate-prefix-complete");

            if (Probe)
                Report($"recovered/{arguments.Count}", allocatedType, bare.Method);

            //A constructor taking arguments is placed at the last gathered write, where its
            //arguments are available; otherwise it replaces the allocation itself.
            var definingSite = arguments.Count == 0 ? allocation : items[prefixCutoff - 1].Instruction;

            // Fields whose profile store comes from a call slot have their producing call absorbed
            // by the constructor, so that call is removed along with the store.
            var accountedFields = profile.Stores.Where(store => store.Value is CallSlot).Select(store => store.Field).ToHashSet();
            for (var index = 0; index < prefixCutoff; index++)
            {
                if (items[index].Producer is { } candidateProducer && items[index].Field is { } candidateField && accountedFields.Contains(candidateField))
                    RemoveInstruction(candidateProducer);

                // Every gathered instruction except the defining site is removed. If the
                // constructor moved to the last write, the allocation itself is removed too.
                if (!ReferenceEquals(items[index].Instruction, definingSite))
                    RemoveInstruction(items[index].Instruction);
            }

            if (!ReferenceEquals(definingSite, allocation))
                RemoveInstruction(allocation);

            // Same check as the empty case, and it is taken before the type is overwritten for the
            // same reason.
            var noDuplicatePrefix = !ReferenceEquals(destination.Type, allocatedType);
            definingSite.OpCode = OpCode.Call;
            // Bound arguments sit between the receiver and the marker string.
            definingSite.Operands = [profile.Constructor, destination, ..arguments, "$object-construction"];
            destination.Type = allocatedType;
            recovered = true;
            return noDuplicatePrefix;
        }

        // No prefix matched any profile, so the whole site falls back to the effect trace.
        if (TryRecoverEffectTrace(graph, allocation, destination, allocatedType, bare, out var byFullEffects))
        {
            recovered = true;
            return byFullEffects;
        }

        if (Probe)
            Report($"no-matching-ctor/{items.Count}", allocatedType, bare.Method);

        if (duplicateBoundary)
            bare.PrefixDecision?.Invoke("duplicate-prefix-unmatched");
        return false;
    }

    /// <summary>
    /// Whether the stores following the allocation include a field that the constructor named
    /// by the call also writes.
    /// </summary>
    private static bool ConstructorWasInlined(ISILControlFlowGraph graph, Instruction constructorCall, Instruction allocation, LocalVariable destination, TypeAnalysisContext? allocatedType, BareAllocations bare)
    {
        // Operands after the callee and the output are taken as the constructor's arguments.
        if (FindConstructor(allocatedType, constructorCall.Operands.Skip(2).ToList()) is not { } named)
            return false;

        // The named constructor must have its own profile; without one, nothing can be compared.
        if (bare.Profiles(GetDefinition(allocatedType)).FirstOrDefault(profile => ReferenceEquals(profile.Constructor, named)) is not { } profile)
            return false;

        if (TryCollectInlinedBody(graph, allocation, destination, bare.CallTarget, out var items, out _) is false)
            return false;

        // True as soon as any gathered field store hits a field the named constructor's profile
        // also stores.
        return items.Any(item => item.Field is not null && profile.Stores.Any(store => ReferenceEquals(store.Field, item.Field)));
    }

    /// <summary>
    /// Walks the straight-line code after the allocation. It skips instructions that do not mention
    /// the destination. Direct field stores into the destination become field items, and void calls
    /// on the destination with a resolved target become opaque items. Any other use ends the walk.
    /// It returns false when the allocation is not in any block, when a stored value itself
    /// references the destination, or when no field item was gathered.
    /// </summary>
    private static bool TryCollectInlinedBody(ISILControlFlowGraph graph, Instruction allocation, LocalVariable destination, Func<Instruction, ulong> callTarget, out List<InlinedItem> items, out bool duplicateBoundary)
    {
        items = [];
        duplicateBoundary = false;
        if (graph.Blocks.FirstOrDefault(candidate => candidate.Instructions.Contains(allocation)) is not { } block)
            return false;

        var writtenFields = new HashSet<FieldAnalysisContext>();

        foreach (var instruction in StraightLineFrom(block, block.Instructions.IndexOf(allocation) + 1))
        {
            if (!instruction.Operands.Any(operand => References(operand, destination)))
                continue;

            // Only a store into the destination's own field (no parent access) counts as part of
            // the body.
            if (instruction.OpCode == OpCode.Move
                && instruction.Operands is [FieldReference { Parent: null } memberAccess, var source]
                && memberAccess.Local == destination)
            {
                // Storing the destination, or an expression built on it, into its own field counts
                // as an escape and fails the whole gathering.
                if (References(source, destination))
                    return false;

                // A second store to the same underlying field ends gathering. Items already
                // gathered are kept, and duplicateBoundary is set so matching must then be exact.
                if (!writtenFields.Add(Underlying(memberAccess.Field)))
                {
                    duplicateBoundary = true;
                    break;
                }

                var producingCall = SoleProducingCall(graph, instruction, source);
                // A value from a sole producing call is matched as that callee's call slot;
                // otherwise it is read as a scalar expression.
                items.Add(new InlinedItem(instruction, Underlying(memberAccess.Field), source, 0, producingCall, producingCall is null ? ReadScalarExpression(graph, instruction, source, false) : new CallSlot(producingCall.Operands[0])));
                continue;
            }

            //Otherwise only a void call on the destination with a resolvable target continues
            //the body.
            if (instruction.OpCode != OpCode.CallVoid || instruction.Operands.Count < 2 || instruction.Operands[1] is not LocalVariable callReceiver || callReceiver != destination)
                break;

            var invocationTarget = callTarget(instruction);
            // A zero target means the call could not be resolved, and gathering stops there.
            if (invocationTarget == 0)
                break;

            items.Add(new InlinedItem(instruction, null, null, invocationTarget, null, null));
        }

        //An opaque invocation alone does not prove an inlined constructor body.
        return items.Any(item => item.Field is not null);
    }

    /// <summary>
    /// The single producing call of a stored expression. A multi-use value is refused because
    /// discarding the call's effects would be observable.
    /// </summary>
    private static Instruction? SoleProducingCall(ISILControlFlowGraph graph, Instruction store, object source)
    {
        // Only plain locals can be traced; this and parameters have no producing call in the
        // graph.
        if (source is not LocalVariable value || value.IsThis || value.ParameterIndex >= 0)
            return null;

        Instruction? producer = null;
        // The whole graph is scanned. Exactly one result-only call may write the value, and no
        // other instruction may mention it. For example, v = Call f; field = v is accepted, but a
        // further read of v anywhere returns null.
        foreach (var candidate in graph.Instructions)
        {
            if (ReferenceEquals(candidate, store))
                continue;

            if (candidate.OpCode == OpCode.Call && IsResultOnlyCall(candidate, out _, out var result) && result == value)
            {
                if (producer is not null)
                    return null;
                producer = candidate;
            }
            else if (candidate.Operands.Any(operand => References(operand, value)))
                return null;
        }

        return producer;
    }

    private static IEnumerable<Instruction> StraightLineFrom(Block block, int start)
    {
        //a bounded search that never crosses a merge or an uncertain successor set
        for (var depth = 0; depth < 6; depth++)
        {
            // Yields the rest of the current block, then moves into the single successor only when
            // this block is that successor's sole predecessor. At most six blocks are visited.
            for (var index = start; index < block.Instructions.Count; index++)
                yield return block.Instructions[index];

            if (block.Successors.Count != 1 || block.Successors[0].Predecessors.Count != 1)
                yield break;

            block = block.Successors[0];
            start = 0;
        }
    }

    private static (ConstructorProfile Profile, List<object> Arguments)? MatchProfile(IReadOnlyList<ConstructorProfile> profiles, List<(FieldAnalysisContext? Field, object Value, object Match)> stores, List<ulong> opaque, MethodAnalysisContext allocatingMethod, IReadOnlyList<object>? completeOrder = null)
    {
        List<(ConstructorProfile Profile, List<object> Arguments)> matches = [];
        foreach (var profile in profiles)
        {
            // A profile is dropped if it is unreachable from the allocating method, has a
            // different store count, or has a call-slot store whose target equals a gathered
            // helper call's target.
            if (!IsReachableFrom(profile.Constructor, allocatingMethod) || stores.Count != profile.Stores.Count || opaque.Any(target => profile.Stores.Any(store => store.Value is CallSlot { Target: ulong slotTarget } && slotTarget == target)))
                continue;

            // After a duplicate boundary, the field sequence, the opaque helper set and the full
            // effect order must all equal the profile's exactly.
            if (completeOrder is not null)
            {
                if (!stores.Select(store => store.Field).SequenceEqual(profile.Stores.Select(store => store.Field))
                    || opaque.Count != profile.Opaque.Count || !profile.Opaque.SetEquals(opaque)
                    || profile.OrderedEffects is null || !completeOrder.SequenceEqual(profile.OrderedEffects))
                    continue;
            }

            var arguments = new object[profile.Constructor.Parameters.Count];
            var matched = true;
            // Stores are visited by field offset. A profile store with a null field is the default
            // returned when no profile store has that field.
            foreach (var (field, source, match) in stores.OrderBy(store => store.Field.Offset))
            {
                var parameter = profile.Stores.FirstOrDefault(candidate => ReferenceEquals(candidate.Field, field));
                if (parameter.Field is null)
                {
                    matched = false;
                    break;
                }

                if (parameter.Value is ParameterSlot slot)
                {
                    // A parameter feeding two fields must get equal sources from both. For
                    // example, fields A and B both from parameter 0 with sources x and x bind, but
                    // x and y reject the profile.
                    if (arguments[slot.Index] != null && !Equals(arguments[slot.Index], source))
                    {
                        matched = false;
                        break;
                    }
                    arguments[slot.Index] = source;
                }
                else if (!MatchesScalarExpression(parameter.Value, match, arguments))
                {
                    matched = false;
                    break;
                }
            }

            // Every constructor parameter must end up bound; a single unbound slot rejects the
            // profile.
            if (matched && !arguments.Any(argument => argument is null))
                matches.Add((profile, arguments.ToList()));
        }

        // All surviving candidates go to SelectStoreSpecialization to produce the result.
        return SelectStoreSpecialization(matches);
    }

    private static bool IsResultOnlyCall(Instruction instruction, out object callee, out LocalVariable result)
    {
        callee = null!;
        result = null!;
        // Accepts a callee and an output local, optionally followed only by the construction
        // marker string.
        if (instruction.Operands.Count is < 2 or > 3
            || (instruction.Operands.Count == 3 && instruction.Operands[2] as string != "$object-construction")
            || instruction.Operands[1] is not LocalVariable output)
            return false;

        callee = instruction.Operands[0];
        result = output;
        return true;
    }

    private static MethodAnalysisContext? ForeignReceiverCall(ISILControlFlowGraph graph, LocalVariable destination, TypeAnalysisContext definition)
    {
        foreach (var instruction in graph.Instructions)
        {
            // In a Call, operand 1 is the output, so the receiver is operand 2; in a CallVoid, the
            // receiver is operand 1.
            var callPass = instruction.OpCode == OpCode.Call ? instruction.Operands.ElementAtOrDefault(2)
                : instruction.OpCode == OpCode.CallVoid ? instruction.Operands.ElementAtOrDefault(1) : null;
            if (!ReferenceEquals(callPass, destination) || instruction.Operands.FirstOrDefault() is not MethodAnalysisContext method || method.IsStatic)
                continue;

            // A call to an instance method declared on a type the allocated definition cannot be
            // assigned to is returned as the offending call.
            if (method.DeclaringType is { } receiver && !definition.IsAssignableTo(GetDefinition(receiver)))
                return method;
        }

        return null;
    }

    /// <summary>
    /// The number of instance constructors declared by the constructor's type.
    /// </summary>
    private static int CtorCount(MethodAnalysisContext? constructor) => constructor!.DeclaringType?.Methods.Count(candidate => candidate is { Name: ".ctor", IsStatic: false }) ?? 0;
}
