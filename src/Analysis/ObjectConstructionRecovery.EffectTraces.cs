/*
 * Matches a bare allocation against a recorded straight-line trace of a constructor's side
 * effects, and on a unique match rewrites the allocation into a direct constructor call.
 * BuildEffectTrace walks a constructor's single-successor block chain from its entry and collects
 * the effects that a TraceReader recognises. CachedEffectTrace looks such a trace up per method.
 * RecoverEffectTraceCore tries each candidate trace for the allocated type. MatchEffectTrace
 * replays the instructions after the allocation, with the destination standing for the new object,
 * and binds parameter slots to the values actually seen. Bound arguments must then be available at
 * the allocation and compatible with the parameter types before the matched instructions are
 * consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers bare object allocations by matching them against the effect traces of the constructor they call.
/// </summary>
public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Sentinel mapped to the allocation's destination, so that effects written through the new
    /// object compare equal to the constructor's own effects on this.
    /// </summary>
    private static readonly TraceRoot TraceThis = new();
    /// <summary>
    /// Reader values equal to this sentinel, like TraceNode values, mark locals whose every use
    /// must fall inside the traversed range.
    /// </summary>
    private static readonly object UnavailableTraceValue = new();
    /// <summary>
    /// Per-method store of traces, read by CachedEffectTrace; a ConditionalWeakTable entry does not
    /// keep its key method alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, TraceBox> EffectProfiles = [];

    internal static EffectTrace? BuildEffectTrace(MethodAnalysisContext constructor, ISILControlFlowGraph graph)
    {
        // Constructors with exceptional entries never get a trace.
        if (graph.ExceptionalEntries.Count != 0)
            return null;
        var reads = new TraceReader(true, false);
        var effects = new List<TraceEffect>();
        var visitedBlocks = new HashSet<Block>();
        Block block = graph.EntryBlock;
        // Revisiting a block ends the loop and yields null, so a cycle in the chain produces no
        // trace.
        while (visitedBlocks.Add(block))
        {
            foreach (var instruction in block.Instructions)
            {
                if (instruction.OpCode is OpCode.Nop or OpCode.Jump or OpCode.ShiftStack)
                    continue;
                // Only a value-less return reached after at least one effect produces a trace. A
                // return with an operand, or an empty constructor body, gives null.
                if (instruction.OpCode == OpCode.Return)
                    return instruction.Operands.Count == 0 && effects.Count != 0 ? new EffectTrace(constructor, effects) : null;
                // Any instruction the reader cannot interpret rejects the whole constructor.
                if (!reads.Read(instruction, out var effect))
                    return null;
                if (effect is not null)
                    effects.Add(effect);
            }

            // A branch, or a block with no successor, ends the trace: only a single straight path
            // qualifies.
            if (block.Successors.Count != 1)
                return null;
            block = block.Successors[0];
        }

        return null;
    }

    /// <summary>
    /// Yields null both when no entry exists and when the stored entry holds no trace.
    /// </summary>
    internal static EffectTrace? CachedEffectTrace(MethodAnalysisContext method)
        => EffectProfiles.TryGetValue(method, out var profile) ? profile.Value : null;

    private static bool TryRecoverEffectTrace(
        ISILControlFlowGraph graph,
        Instruction allocation,
        LocalVariable destination,
        TypeAnalysisContext allocatedType,
        BareAllocations bare,
        out bool typed)
    {
        // Cast passes null entries through, and the Where drops them. Only constructors reachable
        // from the analysed method remain candidates.
        var profiles = GetDefinition(allocatedType).Methods
            .Select(CachedEffectTrace)
            .Cast<EffectTrace>()
            .Where(profile => profile is not null && IsReachableFrom(profile.Constructor, bare.Method))
            .ToArray();

        var result = RecoverEffectTrace(graph, allocation, destination, allocatedType, profiles, out typed);
        if (result && Probe)
            Report("recovered/whole-trace", allocatedType, bare.Method);
        return result;
    }

    internal static bool RecoverEffectTrace(
        ISILControlFlowGraph graph,
        Instruction allocation,
        LocalVariable destination,
        TypeAnalysisContext allocatedType,
        IReadOnlyList<EffectTrace> profiles,
        out bool typed)
        => RecoverEffectTraceCore(graph, allocation, destination, allocatedType, profiles, out typed, false);

    private static bool RecoverEffectTraceCore(
        ISILControlFlowGraph graph,
        Instruction allocation,
        LocalVariable destination,
        TypeAnalysisContext allocatedType,
        IReadOnlyList<EffectTrace> profiles,
        out bool typed,
        bool closedOwner)
    {
        typed = false;
        // No rewrite happens in graphs with exceptional entries, at recovery-root allocations, or
        // for instructions outside every block.
        if (graph.ExceptionalEntries.Count != 0 || graph.IsRecoveryRoot(allocation) || graph.FindBlockByInstruction(allocation) is not { } block)
            return false;

        (EffectTrace Profile, List<Instruction> Consumed, List<object> Arguments)? match = null;
        foreach (var profile in profiles)
        {
            if (profile.Effects.Count == 0)
                continue;
            var ownerProfileType = profile.Constructor.DeclaringType;
            if (ownerProfileType is null)
                continue;
            // With closedOwner the declaring type only has to be the same snapshot type; otherwise
            // it must be the very same context.
            if (!(closedOwner
                ? ValueTypeStackBufferRecovery.SameSnapshotType(ownerProfileType, allocatedType)
                : ownerProfileType == allocatedType))
                continue;
            if (!MatchEffectTrace(graph, block, allocation, destination, profile, out var consumed, out var arguments))
                continue;
            // A second matching trace makes the choice ambiguous, so the method returns false
            // before anything is modified.
            if (match is not null)
                return false;
            match = (profile, consumed, arguments);
        }

        if (match is not { } result)
            return false;

        // The matched instructions are removed first; the allocation itself then becomes the call.
        foreach (var consumed in result.Consumed)
            RemoveInstruction(consumed);

        allocation.OpCode = OpCode.Call;
        // Operand layout: constructor, destination as the receiver, the bound arguments in
        // parameter order, then a marker string.
        allocation.Operands = [result.Profile.Constructor, destination, .. result.Arguments, "$object-construction"];
        // typed tells the caller whether the destination's type had to change.
        typed = destination.Type != allocatedType;
        destination.Type = allocatedType;
        return true;
    }

    private static bool MatchEffectTrace(
        ISILControlFlowGraph graph,
        Block block,
        Instruction allocation,
        LocalVariable destination,
        EffectTrace profile,
        out List<Instruction> consumed,
        out List<object> arguments)
    {
        consumed = [];
        arguments = [];
        // Array origins are only read for closed-proof traces of concrete generic constructors;
        // otherwise no setup instructions are pre-consumed.
        var origins = profile.ClosedProof && profile.Constructor is ConcreteGenericMethodAnalysisContext concreteConstructor
            ? ReadConstructorArrayOrigins(graph, concreteConstructor)
            : null;
        if (Probe && profile.ClosedProof)
        {
            Logger.InfoNewline(
                $"ctormatch\t{allocation.Address:X}\t{profile.Constructor.FullNameWithSignature}" +
                $"\torigins={(origins?.Classes.Count ?? 0)};effects={profile.Effects.Count};guards={profile.Conditions?.Count ?? 0}",
                "BareAlloc");
        }
        var reads = new TraceReader(
            false,
            profile.ClosedProof,
            arrayOrigins: origins?.Classes,
            staticOrigins: origins?.StaticReads);
        reads.Values[destination] = TraceThis;
        // One slot per constructor parameter. MatchTraceValue fills these slots the first time
        // each ParameterSlot is met.
        var bindings = new object?[profile.Constructor.Parameters.Count];
        var visitedBlocks = new HashSet<Block>();
        var traversed = new HashSet<Instruction>();

        // Replay starts right after the allocation, in the allocation's own block.
        int index = block.Instructions.IndexOf(allocation) + 1;
        int matchedEffects = 0;
        while (visitedBlocks.Add(block))
        {
            for (; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];
                traversed.Add(instruction);
                if (instruction.OpCode is OpCode.Nop or OpCode.Jump or OpCode.ShiftStack)
                    continue;
                if (graph.IsRecoveryRoot(instruction))
                    return false;
                // Setup instructions recognised as array-origin preparation are consumed without
                // being read.
                if (origins?.Setup.Contains(instruction) == true)
                {
                    consumed.Add(instruction);
                    continue;
                }
                if (!reads.Read(instruction, out var effect))
                {
                    if (Probe && profile.ClosedProof)
                        Logger.InfoNewline($"ctormismatch\t{allocation.Address:X}\tunreadable {instruction}", "BareAlloc");
                    return false;
                }
                if (effect is not null)
                {
                    // Effects must occur in exactly the recorded order and with the same codes. An
                    // effect beyond the end of the trace fails the match.
                    if (matchedEffects >= profile.Effects.Count
                        || effect.Code != profile.Effects[matchedEffects].Code
                        || !MatchTraceOperands(profile.Effects[matchedEffects].Operands, effect.Operands, bindings))
                    {
                        if (Probe && profile.ClosedProof)
                        {
                            Logger.InfoNewline(
                                $"ctormismatch\t{allocation.Address:X}\teffect{matchedEffects}: {instruction}" +
                                $"; expected={(matchedEffects < profile.Effects.Count ? string.Join(";", profile.Effects[matchedEffects].Operands.Select(o => o.ToString())) : "<end>")}" +
                                $"; actual={string.Join(";", effect.Operands.Select(o => o.ToString()))}",
                                "BareAlloc");
                        }
                        return false;
                    }
                    matchedEffects++;
                    consumed.Add(instruction);
                }

                // Non-effect instructions are still traversed until the last effect matches, so
                // their uses can be checked and consumed below.
                if (matchedEffects != profile.Effects.Count)
                    continue;

                // Every parameter must have been bound by some effect. For example, a
                // two-parameter constructor whose trace only mentions ParameterSlot(0) never
                // matches.
                if (bindings.Any(value => value == null))
                    return false;
                if (profile.Conditions is not null && !ConstructorConditionsHold(profile.Conditions, bindings))
                {
                    if (Probe && profile.ClosedProof)
                    {
                        Logger.InfoNewline(
                            $"ctormismatch\t{allocation.Address:X}\tconditions={string.Join<ConstructorPathCondition>(";", profile.Conditions)}" +
                            $"; bindings={string.Join(";", bindings.Select(v => v + ":" + v?.GetType().Name))}",
                            "BareAlloc");
                    }
                    return false;
                }
                if (origins is not null && consumed.Any(i => origins.Setup.Contains(i)))
                    return false;

                // Maps each local to every instruction that writes it; TraceArgumentIsAvailable
                // uses this map to check single definitions.
                var instructions = graph.Instructions;
                var definitions = instructions
                    .Where(i => i.Destination is LocalVariable)
                    .GroupBy(i => (LocalVariable)i.Destination!)
                    .ToDictionary(g => g.Key, g => g.ToArray());
                var dominance = new DominatorInfo(graph);
                for (int i = 0; i < bindings.Length; i++)
                {
                    // A TraceInput binding stands for its local, and that local becomes the call
                    // argument.
                    var argument = bindings[i] is TraceInput input ? input.Local : bindings[i]!;
                    if (!TraceArgumentIsAvailable(argument, allocation, graph.FindBlockByInstruction(allocation)!, graph, definitions, dominance)
                        || !TraceArgumentMatches(argument, profile.Constructor.Parameters[i]))
                        return false;
                    arguments.Add(argument);
                }

                // Locals that the reader turned into trace nodes, or marked unavailable, exist
                // only for the construction. Any use of one outside the traversed range fails the
                // match, and their uses inside it are consumed.
                foreach (var (local, value) in reads.Values)
                {
                    if (value is not TraceNode && value != UnavailableTraceValue)
                        continue;

                    if (instructions.Any(instruction => !traversed.Contains(instruction) && local.IsUsedBy(instruction)))
                        return false;

                    foreach (var use in traversed.Where(instruction => local.IsUsedBy(instruction)))
                    {
                        if (!consumed.Contains(use))
                            consumed.Add(use);
                    }
                }
                foreach (var copy in reads.InternalCopies)
                {
                    if (!consumed.Contains(copy))
                        consumed.Add(copy);
                }

                return true;
            }

            // The walk only moves on through a block with a single successor that has no other
            // predecessor.
            if (block.Successors.Count != 1 || block.Successors[0].Predecessors.Count != 1)
                return false;
            block = block.Successors[0];
            index = 0;
        }

        return false; // Do not crawl loop bodies.
    }

    /// <summary>
    /// Positions are compared pairwise and the lengths must be equal. Matching a ParameterSlot may
    /// fill bindings as a side effect.
    /// </summary>
    private static bool MatchTraceOperands(object[] expected, object[] actual, object?[] bindings)
        => expected.Length == actual.Length && !expected
            .Where((value, i) => !MatchTraceValue(value, actual[i], bindings))
            .Any();

    private static bool MatchTraceValue(object expected, object? actual, object?[] bindings)
    {
        if (expected is ParameterSlot slot)
        {
            // A slot accepts only a TraceInput, a string or a numeric value. The first value binds
            // the slot and later occurrences must be Equals to it. For example, slot 0 bound to 5
            // rejects a later 7.
            if (slot.Index < 0 || slot.Index >= bindings.Length || (actual is not TraceInput and not string && actual?.IsNumeric() != true))
                return false;
            if (bindings[slot.Index] is { } prior)
                return Equals(prior, actual);
            bindings[slot.Index] = actual;
            return true;
        }

        // Fields compare structurally, and the owner is matched recursively, so the owner can
        // itself bind a slot.
        if (expected is TraceField field)
            return actual is TraceField actualField && SameTraceField(field.Field, actualField.Field) && MatchTraceValue(field.Owner, actualField.Owner, bindings);
        if (expected is TypeAnalysisContext type)
            return actual is TypeAnalysisContext comparand && SameConstructorTraceType(type, comparand);
        if (expected is MethodAnalysisContext method)
            return actual is MethodAnalysisContext comparand && (Equals(method, comparand)
                || NativeConstructorStaticCallProof.Signature(method) && NativeConstructorStaticCallProof.Signature(comparand) && NativeConstructorStaticCallProof.SameMethod(method, comparand));
        if (expected is TraceMemory memory)
            return actual is TraceMemory comparand
                && memory.Offset == comparand.Offset
                && memory.Scale == comparand.Scale
                && memory.Size == comparand.Size
                && MatchTraceValue(memory.Base, comparand.Base, bindings)
                && MatchTraceValue(memory.Index, comparand.Index, bindings);
        // Floats compare by bit pattern, so identical NaNs match, while 0.0 and -0.0 do not.
        if (expected is float single)
            return actual is float comparand && BitConverter.SingleToInt32Bits(single) == BitConverter.SingleToInt32Bits(comparand);
        if (expected is double real)
            return actual is double comparand && BitConverter.DoubleToInt64Bits(real) == BitConverter.DoubleToInt64Bits(comparand);

        return Equals(expected, actual);
    }

    /// <summary>
    /// Two generic field instances count as the same when they share an underlying field and have
    /// equivalent declaring and field types.
    /// </summary>
    private static bool SameTraceField(FieldAnalysisContext a, FieldAnalysisContext b)
        => a == b || a is ConcreteGenericFieldAnalysisContext ga && b is ConcreteGenericFieldAnalysisContext gb
            && Underlying(ga) == Underlying(gb)
            && SameConstructorTraceType(ga.DeclaringType, gb.DeclaringType)
            && SameConstructorTraceType(ga.FieldType, gb.FieldType);

    /// <summary>
    /// Arrays compare by element type (and rank for multi-dimensional arrays); all other types
    /// compare as snapshot types.
    /// </summary>
    private static bool SameConstructorTraceType(TypeAnalysisContext a, TypeAnalysisContext b)
        => (a, b) switch
        {
            (SzArrayTypeAnalysisContext x, SzArrayTypeAnalysisContext y) => SameConstructorTraceType(x.ElementType, y.ElementType),
            (ArrayTypeAnalysisContext x, ArrayTypeAnalysisContext y) => x.Rank == y.Rank && SameConstructorTraceType(x.ElementType, y.ElementType),
            _ => ValueTypeStackBufferRecovery.SameSnapshotType(a, b),
        };

    private static bool TraceArgumentIsAvailable(
        object argument,
        Instruction allocation,
        Block start,
        ISILControlFlowGraph graph,
        Dictionary<LocalVariable, Instruction[]> definitions,
        DominatorInfo dominance)
    {
        // Non-local arguments such as constants and strings need no definition.
        if (argument is not LocalVariable local)
            return true;
        // A local that is never written in the graph is only available when it is this or a
        // parameter.
        if (!definitions.TryGetValue(local, out var writes))
            return local.IsThis || local.ParameterIndex >= 0;

        // The local needs exactly one write, at an earlier index, in a block that dominates the
        // allocation's block. A local assigned in both arms of an if has two writes and is
        // rejected.
        return writes.Length == 1
            && writes[0].Index < allocation.Index
            && graph.FindBlockByInstruction(writes[0]) is { } block
            && dominance.Dominates(block, start);
    }

    private static bool TraceArgumentMatches(object argument, ParameterAnalysisContext parameter)
    {
        // By-reference parameters never accept a traced argument.
        if (parameter.IsRef)
            return false;

        var parameterType = parameter.ParameterType;
        // A typed local needs an equal snapshot type, or a reference type that can be assigned to
        // a reference parameter.
        if (argument is LocalVariable local && local.Type is { } localType)
            return ValueTypeStackBufferRecovery.SameSnapshotType(localType, parameterType)
                || !localType.IsValueType && !parameterType.IsValueType && localType.IsAssignableTo(parameterType);
        if (argument is LocalVariable)
            return false;

        // A zero constant is accepted as null only for reference-like parameter types.
        if (argument is 0 or 0u or 0L or 0UL
            && !parameterType.IsValueType
            && parameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY)
            return true;
        // String constants only fit System.String or System.Object parameters.
        if (argument is string)
            return parameterType.Namespace == "System" && parameterType.Name is "String" or "Object";
        // Numeric constants only fit non-enum boolean, integer or floating parameters.
        return argument.IsNumeric() && !parameterType.IsEnumType && parameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;
    }
}
