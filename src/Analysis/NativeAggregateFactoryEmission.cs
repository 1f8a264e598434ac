/*
 * Decides whether a set of values written into a native aggregate matches a factory proof: every
 * Input effect must come from one local, and every InputField effect from one field read of that
 * local, placed between that local's definition and the copy. Match builds a map of locals with
 * exactly one definition and a dominator view of the graph, then runs its two passes over the
 * proof's effects. The nested helpers share that map. ResolveValueSource follows plain moves back
 * to a load or an accepted call, and IsZero proves a value is zero through moves and phis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateFactoryEmission
{
    /// <summary>
    /// Input is the local that all Input effects resolve to; Site is the single field-read
    /// instruction shared by the InputField effects.
    /// </summary>
    internal sealed record MatchResult(LocalVariable Input, Instruction Site);

    /// <summary>
    /// Returns null as soon as any rule fails. Each effect must pair with exactly one entry in
    /// values that has the same offset and width.
    /// </summary>
    internal static MatchResult? Match(ISILControlFlowGraph graph, NativeAggregateFactoryContract.Proof proof,
        IReadOnlyList<(int Offset, int Width, LocalVariable Destination)> values, Instruction copy,
        Func<Instruction, bool>? referenceProducer = null)
    {
        var ordered = graph.Instructions.ToArray();
        // Locals assigned more than once are left out, so any chain of values that passes through
        // them cannot resolve.
        var definitions = ordered
            .Where(static row => row.Destination is LocalVariable)
            .GroupBy(static row => (LocalVariable)row.Destination!)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single());
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // The proof needs one effect per value, with at least one Input effect and at least one
        // InputField effect.
        if (proof.Effects.Count != values.Count ||
            !proof.Effects.Any(static e => e.Source == NativeAggregateInitializationProof.Source.Input) ||
            !proof.Effects.Any(static e => e.Source == NativeAggregateInitializationProof.Source.InputField))
            return null;

        LocalVariable? aggregate = null;
        Instruction? copySite = null, load = null;
        foreach (var effect in proof.Effects.Where(static e => e.Source == NativeAggregateInitializationProof.Source.Input))
        {
            var matches = values.Where(v => v.Offset == effect.Offset && v.Width == effect.Width).ToArray();
            // Every Input effect must resolve to the same local, defined before the copy, whose
            // known type the factory's declaring type accepts.
            if (matches.Length != 1 || ResolveValueSource(matches[0].Destination) is not
                { Value: LocalVariable factoryRecord, Definition: { } site } || !Dominates(site, copy) ||
                (aggregate != null && !ReferenceEquals(aggregate, factoryRecord)) ||
                factoryRecord.Type != null &&
                !NativeInlinePairGetterProof.AcceptsReference(factoryRecord.Type, proof.Factory.DeclaringType))
                return null;
            aggregate = factoryRecord;
            // A local in definitions has a single defining instruction, so every Input effect
            // yields the same site.
            copySite = site;
        }
        // Input effects were checked in the first pass; here they only need their one matching
        // value.
        foreach (var effect in proof.Effects)
        {
            var matches = values.Where(v => v.Offset == effect.Offset && v.Width == effect.Width).ToArray();
            if (matches.Length != 1)
                return null;
            if (effect.Source == NativeAggregateInitializationProof.Source.Zero)
            {
                if (IsZero(matches[0].Destination))
                    continue;
                return null;
            }
            if (effect.Source == NativeAggregateInitializationProof.Source.InputField)
            {
                if (ResolveValueSource(matches[0].Destination) is not
                    { Definition: { } read })
                    return null;
                // Both checks are strict, so the read must come after the aggregate's definition
                // and before the copy.
                if (!Dominates(copySite!, read) || !Dominates(read, copy))
                    return null;
                (object? Base, long Offset, int Width) operands = read.Operands[1] is MemoryOperand
                    {
                        Index: null, Scale: 0
                    } address
                    ? (address.Base, address.Addend, address.ValueSize)
                    : read.Operands[1] is FieldReference native
                        ? (native.Local, native.Offset, native.NativeWidth)
                        : default;
                // For example, an effect with InputOffset 8 and Width 4 requires a 4-byte read at
                // offset 8 from a base that resolves to the aggregate.
                if (operands.Base == null ||
                    ResolveValueSource(operands.Base) is not { Value: LocalVariable baseValue } ||
                    !ReferenceEquals(baseValue, aggregate) || operands.Offset != effect.InputOffset ||
                    operands.Width != effect.Width)
                    return null;
                // All InputField effects must be served by one and the same load instruction.
                if (load == null)
                    load = read;
                else if (!ReferenceEquals(load, read))
                    return null;
            }
        }

        return load == null ? null : new MatchResult(aggregate!, load);

        bool Dominates(Instruction a, Instruction b)
        {
            var blockA = graph.FindBlockByInstruction(a);
            var blockB = graph.FindBlockByInstruction(b);
            // Within one block, order stands in for dominance, and an instruction does not
            // dominate itself.
            return blockA != null && blockB != null &&
                   (!ReferenceEquals(blockA, blockB)
                       ? dominators.Dominates(blockA, blockB)
                       : blockA.Instructions.IndexOf(a) < blockA.Instructions.IndexOf(b));
        }

        //Every accepted value link must be an ordinary move with no cast/conversion.
        (object? Value, Instruction? Definition)? ResolveValueSource(object value)
        {
            // The seen set stops the walk on a cycle of moves.
            var seen = new HashSet<LocalVariable>();
            while (value is LocalVariable local && seen.Add(local) &&
                   definitions.TryGetValue(local, out var definition) && IsMove(definition))
            {
                // The walk stops at the move that loads from memory and returns the local that
                // receives the value, not the address.
                if (definition.Operands[1] is MemoryOperand or FieldReference)
                    return (local, definition);
                value = definition.Operands[1];
            }

            // A local defined by a call counts as a source only when the caller's predicate
            // accepts that call.
            if (value is LocalVariable callResult && definitions.TryGetValue(callResult, out var producer) &&
                producer.OpCode == OpCode.Call &&
                referenceProducer?.Invoke(producer) == true)
                return (callResult, producer);
            // A constant or other non-local operand comes back without a definition; a local that
            // is still unresolved fails.
            return value is LocalVariable ? null : (value, null);
        }

        bool IsZero(object value)
        {
            var pending = new Queue<object>();
            pending.Enqueue(value);
            var sources = new Dictionary<LocalVariable, object[]>();
            while (pending.Count != 0)
            {
                var current = pending.Dequeue();
                // Zero is accepted as an int, long, uint or ulong.
                if (current is 0 or 0L or 0u or 0ul)
                    continue;
                if (current is not LocalVariable local || !definitions.TryGetValue(local, out var definition))
                    return false;
                if (sources.ContainsKey(local))
                    continue;
                // Only plain moves and phis without conversion or extension may carry the zero.
                if ((!IsMove(definition) && definition.OpCode != OpCode.Phi) ||
                    definition.NumericConversion != null || definition.WidthExtension != null)
                    return false;
                var inputs = definition.SourcesAndConstants.ToArray();
                if (inputs.Length == 0)
                    return false;
                sources[local] = inputs;
                foreach (var input in inputs)
                    pending.Enqueue(input);
            }

            //A local only counts as zero once some chain of its inputs reaches a zero constant.
            var anchored = new HashSet<LocalVariable>();
            bool changed;
            // The first pass accepts a phi cycle such as x = phi(y), y = phi(x). Neither local
            // ever reaches a zero constant, so neither is added here.
            do
            {
                changed = false;
                foreach (var pair in sources)
                {
                    if (pair.Value.Any(v => v is 0 or 0L or 0u or 0ul ||
                                            v is LocalVariable variable && anchored.Contains(variable)))
                        changed |= anchored.Add(pair.Key);
                }
            } while (changed);

            // Every local that was visited must be anchored to a zero constant.
            return sources.Keys.All(anchored.Contains);
        }
    }

    /// <summary>
    /// A plain move has exactly two operands, destination and source, and no numeric conversion or
    /// width extension.
    /// </summary>
    internal static bool IsMove(Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
                                                   row.NumericConversion is null && row.WidthExtension is null;
}
