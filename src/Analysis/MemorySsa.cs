/*
 * Builds a memory SSA form over an ISIL control-flow graph from per-instruction memory effects, so
 * each load resolves to the definitions that supply its bytes. Build walks the reachable blocks
 * and splits each storage's touched byte ranges into non-overlapping atoms. It then makes one
 * definition per store or clobber, plus phi definitions at merge blocks, and iterates block states
 * to a fixed point. A final replay from each block's incoming state records, for every load, the
 * slices of definitions covering it, using Full to turn one atom's definition into a slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public sealed class MemorySsa
{
    /// <summary>
    /// Keyed by instruction and the effect's position in that instruction's effect list; left empty
    /// when Failure is set.
    /// </summary>
    public IReadOnlyDictionary<(Instruction Row, int Index), MemoryRead> Reads { get; private init; } = new Dictionary<(Instruction, int), MemoryRead>();
    /// <summary>
    /// Null on success, otherwise invalid-effect, state-limit or iteration-limit.
    /// </summary>
    public string? Failure { get; private init; }

    /// <summary>
    /// stateLimit caps both the number of effect rows and blocks times atoms; iterationLimit caps
    /// full passes over the reachable blocks.
    /// </summary>
    public static MemorySsa Build(ISILControlFlowGraph graph, IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> effects, int stateLimit = 250000, int iterationLimit = 2000)
    {
        // Breadth-first walk from the entry; effects in unreachable blocks are ignored and those
        // blocks get no state.
        var reachableBlocks = new List<Block>();
        var reachable = new HashSet<Block>();
        var queue = new Queue<Block>();
        queue.Enqueue(graph.EntryBlock);
        while (queue.TryDequeue(out var block))
        {
            if (!reachable.Add(block))
                continue;
            reachableBlocks.Add(block);
            foreach (var successor in block.Successors)
                queue.Enqueue(successor);
        }

        // Flattens effects in reachable-block order, keeping each effect's index so definitions
        // and reads can later be looked up by (instruction, index).
        var rows = reachableBlocks.SelectMany(block => block.Instructions).SelectMany(row => effects.GetValueOrDefault(row, Array.Empty<MemoryEffect>()).Select((effect, index) => (Row: row, Effect: effect, Index: index))).ToArray();
        if (rows.Any(item => item.Effect.Location.Storage == null || item.Effect.Location.Width <= 0 || (item.Effect.Kind == MemoryEffectKind.Store && item.Effect.Value == null)))
            return new() { Failure = "invalid-effect" };

        var atoms = new List<MemoryLocation>();
        // ClobberStorage effects add no atoms; they only overwrite the atoms their storage already
        // has.
        foreach (var group in rows.Where(item => item.Effect.Kind != MemoryEffectKind.ClobberStorage).Select(item => item.Effect.Location).GroupBy(location => location.Storage))
        {
            var locations = group.ToArray();
            // Every offset and end becomes a cut point, and a gap is kept only if some location
            // covers it: [0,8) and [4,12) give atoms [0,4), [4,8), [8,12), while [0,4) and [8,12)
            // drop [4,8).
            var boundaries = locations.SelectMany(location => new[] { location.Offset, location.End }).Distinct().OrderBy(offset => offset).ToArray();
            for (var i = 1; i < boundaries.Length; i++)
                if (locations.Any(location => location.Offset <= boundaries[i - 1] && location.End >= boundaries[i]))
                    atoms.Add(new(group.Key, boundaries[i - 1], checked((int)(boundaries[i] - boundaries[i - 1]))));
        }
        // Checked before any per-block arrays sized by the atom count are allocated.
        if ((long)reachableBlocks.Count * atoms.Count > stateLimit || rows.Length > stateLimit)
            return new() { Failure = "state-limit" };

        var id = 0;
        // Unknown placeholders, one per atom, for values live on entry and for values arriving
        // over an exceptional edge.
        MemoryDefinition[] entry = atoms.Select(atom => Definition(atom, "entry")).ToArray();
        MemoryDefinition[] exceptional = atoms.Select(atom => Definition(atom, "exceptional-edge")).ToArray();
        var definitions = new Dictionary<(Instruction, int), MemoryDefinition>();
        foreach (var item in rows)
        {
            if (item.Effect.Kind == MemoryEffectKind.Load)
                continue;
            // Each store or clobber gets a single definition object created here, so every
            // fixed-point pass assigns the same objects and stable states compare equal.
            definitions[(item.Row, item.Index)] = item.Effect.Kind == MemoryEffectKind.Store
                ? new()
                {
                    Id = ++id,
                    Kind = MemoryDefinitionKind.Store,
                    Location = item.Effect.Location,
                    Producer = item.Row,
                    Value = item.Effect.Value
                }
                : Definition(item.Effect.Location, item.Effect.Reason ?? "clobber", item.Row);
        }
        var incoming = reachableBlocks.ToDictionary(block => block, block => entry.ToArray());
        var outgoing = reachableBlocks.ToDictionary(block => block, block => entry.ToArray());
        var predecessors = reachableBlocks.ToDictionary(block => block, block => block.Predecessors.Where(reachable.Contains).Distinct().ToArray());
        Dictionary<Block, MemoryDefinition[]> merges = [];
        // A block with several reachable predecessors starts from its own phi per atom; the entry
        // block never gets phis.
        foreach (var block in reachableBlocks.Where(block => block != graph.EntryBlock && predecessors[block].Length > 1))
            merges[block] = atoms.Select(atom => new MemoryDefinition { Id = ++id, Kind = MemoryDefinitionKind.Phi, Location = atom, MergeBlock = block }).ToArray();

        var state = new MemoryDefinition[atoms.Count];
        var stabilized = false;
        for (var iteration = 0; iteration < iterationLimit; iteration++)
        {
            var changed = false;
            foreach (var block in reachableBlocks)
            {
                var preds = predecessors[block];
                // Source order: entry definitions, then phis, then exceptional placeholders if the
                // single predecessor's edge is exceptional, else that predecessor's outgoing
                // state. Phi objects never change, so only chains of single-predecessor blocks
                // carry state forward.
                var source = block == graph.EntryBlock || preds.Length == 0 ? entry : merges.TryGetValue(block, out var phis) ? phis : graph.IsExceptionalEdge(preds[0], block) ? exceptional : outgoing[preds[0]];
                Array.Copy(source, state, state.Length);
                // Saved so the read pass can replay the block from the same starting state.
                Array.Copy(state, incoming[block], state.Length);
                foreach (var row in block.Instructions)
                    if (effects.TryGetValue(row, out var rowEffects))
                        for (var index = 0; index < rowEffects.Count; index++)
                            ApplyDefinitionRow(row, rowEffects[index], index, state);
                if (!state.SequenceEqual(outgoing[block]))
                {
                    Array.Copy(state, outgoing[block], state.Length);
                    changed = true;
                }
            }
            if (!changed)
            {
                stabilized = true;
                break;
            }
        }
        if (!stabilized)
            return new() { Failure = "iteration-limit" };
        // Phi inputs are filled only once states are final, one per distinct reachable
        // predecessor.
        foreach (var (block, phis) in merges)
            for (var i = 0; i < atoms.Count; i++)
            {
                phis[i].Incoming = predecessors[block].Select(prior => new MemoryIncoming(prior, Full(graph.IsExceptionalEdge(prior, block) ? exceptional[i] : outgoing[prior][i], atoms[i]))).ToArray();
            }

        var reads = new Dictionary<(Instruction Row, int Index), MemoryRead>();
        foreach (var block in reachableBlocks)
        {
            // Replays each block from its stabilized incoming state, handling effects in order so
            // a load sees only earlier effects.
            Array.Copy(incoming[block], state, state.Length);
            foreach (var row in block.Instructions)
            {
                if (!effects.TryGetValue(row, out var rowEffects))
                    continue;
                for (var index = 0; index < rowEffects.Count; index++)
                {
                    var effect = rowEffects[index];
                    if (effect.Kind == MemoryEffectKind.Load)
                    {
                        List<MemorySlice> slices = [];
                        for (var i = 0; i < atoms.Count; i++)
                        {
                            if (!effect.Location.Contains(atoms[i]))
                                continue;
                            var current = Full(state[i], atoms[i]);
                            // Atoms are visited in storage-then-offset order, so neighbouring
                            // pieces of one definition with continuing source offsets join into
                            // one slice; Full gives every non-store definition source offset 0, so
                            // in practice only store pieces join.
                            if (slices.Count > 0 && ReferenceEquals(slices[^1].Definition, current.Definition) && slices[^1].SourceOffset + slices[^1].Width == current.SourceOffset)
                                slices[^1] = slices[^1] with { Width = slices[^1].Width + current.Width };
                            else
                                slices.Add(current);
                        }
                        reads[(row, index)] = new(effect.Location, slices.ToArray());
                    }
                    // Non-load effects update the state here for the effects and rows that follow.
                    ApplyDefinitionRow(row, effect, index, state);
                }
            }
        }
        return new() { Reads = reads };

        MemoryDefinition Definition(MemoryLocation location, string reason, Instruction? producer = null) => new() { Id = ++id, Kind = MemoryDefinitionKind.Unknown, Location = location, UnknownReason = reason, Producer = producer };
        // ClobberStorage overwrites every atom of its storage; stores and other clobbers overwrite
        // atoms for which the location's Contains holds, and because atom cuts include each such
        // location's ends, these atoms cover it exactly.
        void ApplyDefinitionRow(Instruction row, MemoryEffect effect, int index, MemoryDefinition[] state)
        {
            if (effect.Kind == MemoryEffectKind.Load)
                return;
            for (var i = 0; i < atoms.Count; i++)
                if (effect.Kind == MemoryEffectKind.ClobberStorage ? effect.Location.Storage == atoms[i].Storage : effect.Location.Contains(atoms[i]))
                    state[i] = definitions[(row, index)];
        }
    }

    /// <summary>
    /// For a store, the source offset is where the atom starts inside the stored value: a store at
    /// offset 0 and atom [4,8) give source offset 4 and width 4. Every other kind gets source
    /// offset 0.
    /// </summary>
    internal static MemorySlice Full(MemoryDefinition definition, MemoryLocation atom) => new(definition, definition.Kind == MemoryDefinitionKind.Store ? checked((int)(atom.Offset - definition.Location.Offset)) : 0, atom.Width);
}
