/*
 * Rewrites pointer reloads at the start of pure cleanup handlers so that they take the published
 * stack-slot address directly instead of reading the spill slot. RetainCandidates picks the
 * candidate spills and handler reloads, roots them in the graph and forces their read-timing flag
 * on through a PointerRetention. Run then treats each spill slot offset separately. For each one
 * it runs a forward dataflow that tracks which spill last wrote the slot, checks every handler's
 * protected region against that result, and rewrites the qualifying reloads. Commit must happen
 * before Dispose, because Dispose restores the flag on reloads that were not committed and does
 * nothing on later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers pointer reloads in pure cleanup handlers. A pointer spill publishes the address of a
/// stack slot into another stack slot. When every instruction of a handler's protected region sees
/// the same publishing spill of that slot, and nothing in the region may overwrite it, a reload of
/// the slot at the start of the handler is rewritten to the published address.
/// </summary>
internal static class HandlerFramePointerEpochRecovery
{
    /// <summary>
    /// Keeps the candidate spills and handler reloads rooted in the graph while recovery runs, and
    /// marks the reloads as preserving their read timing. A reload that was not consumed by a
    /// committed rewrite gets its previous timing flag back when the retention is disposed.
    /// </summary>
    internal sealed class PointerRetention : IDisposable
    {
        /// <summary>
        /// Handle returned by graph.RetainForRecovery; it is set to null on the first Dispose so
        /// that later calls return early.
        /// </summary>
        private IDisposable? _roots;
        /// <summary>
        /// Maps each distinct retained reload to the PreservesReadTiming value it had before the
        /// constructor forced it to true.
        /// </summary>
        private readonly Dictionary<Instruction, bool> _timing;
        /// <summary>
        /// Always a subset of the _timing keys, because Commit ignores reloads this retention does
        /// not hold.
        /// </summary>
        private readonly HashSet<Instruction> _committed = new();

        internal PointerRetention(ISILControlFlowGraph graph, IEnumerable<Instruction> writes,
            IEnumerable<Instruction> reads)
        {
            // Distinct is required because ToDictionary throws on duplicate keys, and the flag is
            // read here before the loop below overwrites it.
            _timing = reads.Distinct().ToDictionary(i => i, i => i.PreservesReadTiming);
            // Spills and reloads are rooted under a single handle, so one Dispose releases both.
            _roots = graph.RetainForRecovery(writes.Concat(_timing.Keys));
            foreach (var read in _timing.Keys)
                read.PreservesReadTiming = true;
        }

        /// <summary>
        /// Records that <paramref name="read"/> was consumed by a committed rewrite, so that its
        /// timing flag stays set on disposal.
        /// </summary>
        internal void Commit(Instruction read)
        {
            // A committed reload keeps the forced flag; committing an instruction that was never
            // retained has no effect.
            if (_timing.ContainsKey(read))
                _committed.Add(read);
        }

        public void Dispose()
        {
            // Makes Dispose idempotent: the flags are restored only once.
            if (_roots == null)
                return;
            _roots.Dispose();
            _roots = null;
            // Example: a reload whose flag was false and which was never committed gets false
            // back, while a committed one stays true.
            foreach (var (read, wasOpaque) in _timing)
                if (!_committed.Contains(read))
                    read.PreservesReadTiming = wasOpaque;
        }
    }

    /// <summary>
    /// Collects the pointer spills and the handler reloads that <see cref="Run"/> may rewrite and
    /// retains them for the duration of recovery.
    /// </summary>
    internal static PointerRetention RetainCandidates(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths, int pointerSize)
    {
        // A handler qualifies when it is entered through a cleanup edge and every predecessor edge
        // is exceptional; a block with no predecessors also passes. Distinct merges handlers that
        // several edges reach.
        var handlers = graph.ExceptionalEntries
            .Where(entry => entry.Item1.Cleanup
                            && !entry.Item2.Predecessors.Any(p => !graph.IsExceptionalEdge(p, entry.Item2)))
            .Select(entry => entry.Item2)
            .Distinct()
            .ToList();
        // An empty retention still supports Dispose and Commit, so callers need no null checks.
        if (pointerSize <= 0 || handlers.Count == 0)
            return new PointerRetention(graph, Array.Empty<Instruction>(), Array.Empty<Instruction>());

        // Only locals with exactly one non-Nop definition are kept, so a chain reaching a
        // redefined local stops there.
        var definitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable && i.OpCode != OpCode.Nop)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        // Follows plain single-definition Move copies back to an address-of of a stack slot;
        // `seen` ends copy cycles. Example: t2 = t1, t1 = &slot yields slot.
        LocalVariable? StoredThrough(object? value)
        {
            var seen = new HashSet<LocalVariable>();
            while (value is LocalVariable temp
                   && seen.Add(temp)
                   && definitions.TryGetValue(temp, out var def) && def != null
                   && def.OpCode == OpCode.Move && def.Operands?.Count == 2
                   && !def.CarriesASpellableConversion)
            {
                // Operand 1 of a Move is its source, so the walk moves one copy further back.
                value = def.Operands![1];
            }

            // Any other chain end, including an address of a non-stack local, returns null.
            if (value is AddressOfOperand address && address.Value is LocalVariable slot
                                                   && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _))
                return slot;

            return null;
        }

        // A publish counts only if it stores the address of a single-definition slot that is
        // defined earlier in the same block as the spill.
        bool IsValidPublish(Instruction spill)
        {
            if (spill.CarriesASpellableConversion)
                return false;
            var slot = StoredThrough(spill.Operands![1]);
            if (slot == null || !definitions.TryGetValue(slot, out var definition))
                return false;
            var block = graph.FindBlockByInstruction(spill);
            if (block == null || graph.FindBlockByInstruction(definition) != block)
                return false;
            // Both instructions are in the same block here, so their list positions give program
            // order.
            return block.Instructions.IndexOf(definition) < block.Instructions.IndexOf(spill);
        }

        // The destination must be a stack-slot local whose operand-0 width equals the pointer
        // size.
        bool IsPointerSpill(Instruction i)
            => i is { OpCode: OpCode.Move }
               && i.Operands is { Count: 2 } operands
               && operands[0] is LocalVariable target
               && widths.GetValueOrDefault((i, 0)) == pointerSize
               && ValueTypeStackBufferRecovery.TryGetStackOffset(target, out _)
               && IsValidPublish(i);

        // Spills are grouped by the offset of their target slot, and only offsets written by two
        // or more spills are kept, which matches the count check in Run.
        var writes = graph.Instructions
            .Where(IsPointerSpill)
            .GroupBy(i =>
            {
                // This offset lookup cannot fail, because IsPointerSpill already checked the
                // target.
                ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)i.Operands![0], out var o);
                return o;
            })
            .Where(g => g.Count() >= 2)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Scans only the leading data-movement prefix of each handler for reloads.
        var reads = new List<Instruction>();
        var offsets = new HashSet<int>();
        foreach (var handler in handlers)
        {
            foreach (var instruction in handler.Instructions)
            {
                // Nop and Phi are skipped without ending the scan.
                if (instruction.OpCode is OpCode.Nop or OpCode.Phi)
                    continue;
                // Only plain data movement that leaves the stack frame alone is looked through.
                if (instruction.OpCode is not (OpCode.Move or OpCode.Load or OpCode.LoadAddress)
                    || instruction.Destination is MemoryOperand or FieldReference)
                    break;
                // A write to any stack slot ends the scan, since later reloads could observe a
                // different value.
                if (instruction.Destination is LocalVariable written
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(written, out _))
                    break;
                // A reload is a Move from a stack-slot local with Register.Version -1, a
                // pointer-width operand 1 and no conversion, reading an offset that has candidate
                // spills.
                if (instruction is { OpCode: OpCode.Move }
                    && instruction.Operands is { Count: 2 } operands
                    && operands[0] is LocalVariable
                    && operands[1] is LocalVariable origin
                    && origin.Register.Version == -1
                    && !instruction.CarriesASpellableConversion
                    && widths.GetValueOrDefault((instruction, 1)) == pointerSize
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(origin, out var slotOffset)
                    && writes.ContainsKey(slotOffset))
                {
                    reads.Add(instruction);
                    offsets.Add(slotOffset);
                }
            }
        }

        // Only spills whose offsets are read by at least one collected reload are retained.
        return new PointerRetention(graph, offsets.SelectMany(o => writes[o]), reads);
    }

    /// <summary>
    /// eligibleFrame filters the published slots, provenNonClobber exempts stores and calls, and
    /// synchronousTransferProof narrows which guarded instructions may reach a handler. Returns
    /// true if any reload operand was replaced.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths, int pointerSize,
        Func<LocalVariable, bool>? eligibleFrame = null,
        Func<Instruction, bool>? provenNonClobber = null,
        bool synchronousTransferProof = false,
        PointerRetention? retention = null)
    {
        // With no exceptional entries there are no handlers to recover.
        if (pointerSize <= 0 || graph.ExceptionalEntries.Count == 0)
            return false;

        var instructions = graph.Instructions;

        var definitions = instructions
            .Where(i => i.Destination is LocalVariable l && i.OpCode != OpCode.Nop)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        // A spill publishes a pointer when it stores, possibly through plain copies, the address
        // of a stack slot which was defined earlier in the same block.
        LocalVariable? StoredThrough(object? value)
        {
            var seen = new HashSet<LocalVariable>();
            while (value is LocalVariable temp
                   && seen.Add(temp)
                   && definitions.TryGetValue(temp, out var def) && def != null
                   && def.OpCode == OpCode.Move && def.Operands?.Count == 2
                   && !def.CarriesASpellableConversion)
            {
                value = def.Operands![1];
            }

            if (value is AddressOfOperand address && address.Value is LocalVariable slot
                                                   && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _))
                return slot;

            return null;
        }

        // Gives the stack offset of the slot whose address the value carries through plain copies.
        bool TryGetFrameOffset(object? value, out int frameOffset)
        {
            frameOffset = 0;
            var slot = StoredThrough(value);
            return slot != null && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out frameOffset);
        }

        // Unlike StoredThrough, this walk goes through conversion-carrying copies, and it returns
        // true only when at least one of them occurs before a stack address. Together the two
        // cover converted and unconverted frame addresses passed to calls.
        bool FrameAddressDerived(object? value)
        {
            var escapes = false;
            var seen = new HashSet<LocalVariable>();
            while (value is LocalVariable temp && seen.Add(temp)
                   && definitions.TryGetValue(temp, out var def) && def != null
                   && def.OpCode == OpCode.Move && def.Operands?.Count == 2)
            {
                escapes |= def.CarriesASpellableConversion;
                value = def.Operands![1];
            }
            return escapes && value is AddressOfOperand { Value: LocalVariable source }
                           && ValueTypeStackBufferRecovery.TryGetStackOffset(source, out _);
        }

        // Same publish test as in RetainCandidates, plus the optional eligibleFrame filter on the
        // published slot.
        bool IsValidPublish(Instruction spill)
        {
            if (spill.CarriesASpellableConversion)
                return false;
            var slot = StoredThrough(spill.Operands![1]);
            if (slot == null)
                return false;
            if (!definitions.TryGetValue(slot, out var definition))
                return false;
            var block = graph.FindBlockByInstruction(spill);
            if (block == null || graph.FindBlockByInstruction(definition) != block)
                return false;
            return block.Instructions.IndexOf(definition) < block.Instructions.IndexOf(spill)
                   && (eligibleFrame == null || eligibleFrame(slot));
        }

        // Matches spills: pointer-width Moves into a stack slot whose source resolves to a frame
        // address and is a valid publish.
        bool IsPointerLoad(Instruction i)
            => i is { OpCode: OpCode.Move }
               && i.Operands is { Count: 2 } operands
               && operands[0] is LocalVariable
               && widths.GetValueOrDefault((i, 0)) == pointerSize
               && ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)i.Operands![0], out _)
               && TryGetFrameOffset(operands[1], out _)
               && IsValidPublish(i);

        var loads = instructions.Where(IsPointerLoad).ToList();

        var edits = new List<(Instruction Load, LocalVariable Source)>();
        // One analysis runs per target slot offset, and it uses only the spills of that offset.
        foreach (var group in loads.GroupBy(i => {
                     ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)i.Operands![0], out var o);
                     return o;
                 }))
        {
            // A slot with a single spill is skipped, the same threshold RetainCandidates applies.
            if (group.Count() < 2)
                continue;
            var offset = group.Key;
            var writers = group.ToHashSet();
            // Handlers that fail any check for this offset; their proposals are discarded at the
            // end of the group.
            var unresolvedHandlers = new HashSet<Block>();
            var proposed = new List<(Instruction Load, LocalVariable Source, Block Handler)>();

            // Forward analysis of the spill which last wrote the slot. A null entry stands for the
            // method entry or for an instruction which may have overwritten the slot.
            var entryState = graph.Blocks.ToDictionary(b => b, _ => new HashSet<Instruction?>());
            var exitState = graph.Blocks.ToDictionary(b => b, _ => new HashSet<Instruction?>());

            // Half-open interval test of [start, start+width) against the slot [offset,
            // offset+pointerSize). Example: offset 16, pointer size 8, a write at 20 with width 4
            // gives 20 < 24 and 16 < 24, so it overlaps. An unknown width (0) counts as
            // overlapping when the write starts below the slot's end. The long casts keep the sums
            // from overflowing.
            bool Overlaps(int start, int width)
            {
                if (width > 0)
                    return start < (long)offset + pointerSize && offset < (long)start + width;
                return start < (long)offset + pointerSize;
            }

            bool Clobbers(Instruction i)
            {
                if (i.OpCode is OpCode.Nop or OpCode.Phi)
                    return false;
                if (i.Destination is LocalVariable written
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(written, out var at)
                    && Overlaps(at, widths.GetValueOrDefault((i, 0))))
                    return true;
                // A store through memory may reach the slot unless it is proven not to.
                if (i.Destination is MemoryOperand or FieldReference)
                    return provenNonClobber == null || !provenNonClobber(i);
                // A call may write the slot when it is handed an address of the frame at or below it.
                if (i.OpCode is OpCode.Call or OpCode.CallVoid)
                {
                    // A call proven not to clobber is exempt before its arguments are inspected.
                    if (provenNonClobber?.Invoke(i) ?? false)
                        return false;
                    // The first two operands of Call and the first operand of CallVoid are
                    // skipped. Any remaining operand that is a converted frame address, or that
                    // points at or below the slot's end, counts as a clobber.
                    return i.Operands!.Skip(i.OpCode == OpCode.Call ? 2 : 1).Any(source =>
                        FrameAddressDerived(source)
                        || (TryGetFrameOffset(source, out var sourceAt)
                            && sourceAt < (long)offset + pointerSize));
                }
                return false;
            }

            // Transfer function: a spill of this slot resets the state to itself, and a clobber
            // resets it to {null}. Spills are checked first, so a spill is never treated as a
            // clobber.
            void Kill(Instruction i, HashSet<Instruction?> state)
            {
                if (writers.Contains(i))
                {
                    state.Clear();
                    state.Add(i);
                    return;
                }
                if (Clobbers(i))
                {
                    state.Clear();
                    state.Add(null);
                }
            }

            // Blocks are revisited until no entry or exit set changes.
            bool metFixpoint;
            do
            {
                metFixpoint = true;
                foreach (var block in graph.Blocks)
                {
                    // The entry block is seeded with null for the method entry. Exceptional edges
                    // are ignored, so a pure handler starts from an empty state.
                    var entry = new HashSet<Instruction?>();
                    if (block == graph.EntryBlock)
                        entry.Add(null);
                    foreach (var predecessor in block.Predecessors)
                        if (!graph.IsExceptionalEdge(predecessor, block))
                            entry.UnionWith(exitState[predecessor]);

                    if (!entryState[block].SetEquals(entry))
                    {
                        // The set is copied because Kill mutates `entry`, which later becomes the
                        // exit state.
                        entryState[block] = new HashSet<Instruction?>(entry);
                        metFixpoint = false;
                    }

                    // Blocks not reached yet stay empty instead of picking up spills or null
                    // through Kill.
                    if (entry.Count > 0)
                        foreach (var i in block.Instructions)
                            Kill(i, entry);

                    if (!exitState[block].SetEquals(entry))
                    {
                        exitState[block] = entry;
                        metFixpoint = false;
                    }
                }
            } while (!metFixpoint);

            foreach (var (exceptionalEdge, handler) in graph.ExceptionalEntries)
            {
                // Only cleanup handlers which are reached by exceptional edges alone are recovered.
                if (!exceptionalEdge.Cleanup || handler.Predecessors.Any(p => !graph.IsExceptionalEdge(p, handler)))
                {
                    unresolvedHandlers.Add(handler);
                    continue;
                }

                // The single spill that every transferring guarded instruction must observe.
                Instruction? handlerEpoch = null;
                var handlerDominated = true;
                var sawGuardedRegion = false;
                // Each block's fixpoint entry state is replayed with Kill, giving the state just
                // before each instruction.
                foreach (var block in graph.Blocks)
                {
                    var state = new HashSet<Instruction?>(entryState[block]);
                    foreach (var i in block.Instructions)
                    {
                        // Guarded instructions fall in the half-open address range
                        // [ProtectedStart, ProtectedEnd).
                        if (i.Address >= exceptionalEdge.ProtectedStart && i.Address < exceptionalEdge.ProtectedEnd)
                        {
                            sawGuardedRegion = true;
                            // Every instruction which may transfer to the handler must see the same
                            // single spill. With synchronous C++ exceptions proven, only faults and
                            // control transfers can reach the handler.
                            var mayTransfer = !synchronousTransferProof
                                              || !exceptionalEdge.SynchronousCppExceptions
                                              || i.OpCode is OpCode.Invalid or OpCode.NotImplemented or OpCode.Interrupt
                                                  or OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall
                                                  or OpCode.IndirectJump;
                            if (mayTransfer)
                            {
                                // A state with several spills, only null, or nothing at all gives
                                // no single spill. Example: {spillA} passes, while {spillA, null}
                                // fails.
                                var singular = state.Count == 1 ? state.Single() : null;
                                if (singular != null && (handlerEpoch == null || ReferenceEquals(handlerEpoch, singular)))
                                    handlerEpoch = singular;
                                else
                                    handlerDominated = false;
                            }

                            // The slot must not be written again inside the protected region.
                            if (Clobbers(i) || writers.Contains(i))
                                handlerDominated = false;
                        }
                        Kill(i, state);
                    }
                }

                // Requires at least one guarded instruction and one agreed spill whose destination
                // is a local.
                if (!handlerDominated || !sawGuardedRegion || handlerEpoch?.Destination is not LocalVariable spilledSlot)
                {
                    unresolvedHandlers.Add(handler);
                    continue;
                }

                // Scans the handler from its start and stops at a clobber, a call or a jump. Every
                // matching reload before that point is proposed.
                foreach (var instruction in handler.Instructions)
                {
                    if (Clobbers(instruction)
                        || instruction.OpCode is OpCode.Call or OpCode.CallVoid or OpCode.Jump or OpCode.ConditionalJump)
                        break;
                    if (instruction is { OpCode: OpCode.Move } && instruction.Operands is { Count: 2 } operands
                                                               && operands[0] is LocalVariable
                                                               && operands[1] is LocalVariable origin
                                                               && !instruction.CarriesASpellableConversion
                                                               && origin.Register.Version == -1
                                                               && ValueTypeStackBufferRecovery.TryGetStackOffset(origin, out var reloaded)
                                                               && reloaded == offset
                                                               && widths.GetValueOrDefault((instruction, 1)) == pointerSize)
                    {
                        // The spill passed IsValidPublish, so StoredThrough resolves its source to
                        // the published slot.
                        proposed.Add((instruction, StoredThrough(handlerEpoch!.Operands![1])!, handler));
                    }
                }
            }

            // Unresolved handlers are tracked per offset group, so a failed check only drops
            // proposals for this offset.
            edits.AddRange(proposed.Where(p => !unresolvedHandlers.Contains(p.Handler)).Select(p => (p.Load, p.Source)));
        }

        // A reload claimed by spills of more than one address is left alone.
        var changed = false;
        // The same reload can be proposed through several handler edges; it is rewritten only when
        // they all agree on one source slot.
        foreach (var group in edits.GroupBy(edit => edit.Load))
        {
            var sources = group.Select(edit => edit.Source).Distinct().ToList();
            if (sources.Count != 1)
                continue;

            var reference = sources[0];
            if (reference == null)
                continue;
            // The reload's source operand is replaced in place, so the Move now copies the slot's
            // address directly.
            group.Key.Operands![1] = new AddressOfOperand(reference);
            // Committing keeps the reload's forced read-timing flag when the retention is
            // disposed.
            retention?.Commit(group.Key);
            changed = true;
        }

        return changed;
    }
}
