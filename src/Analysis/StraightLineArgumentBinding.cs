/*
 * Rewrites a call argument that passes the address of a stack frame slot, replacing it with a new
 * typed local whose fields are assigned one by one. This happens only when the slot is a phi
 * result and its stores and the call share one straight-line run of a block. The constructor scans
 * each block for an address-taking move followed by stores and then a call that receives the
 * pointer, and records each such case as a fill. It also marks the frame reads that feed those
 * stores so their read timing is kept. Bind then takes each fill whose call target is a known
 * method, matches the pointer to a value-type parameter, traces each public field back to the
 * value stored into it, and inserts field assignments. Bind depends on the fills, reads and
 * tiledReads state that the constructor builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Makes a frame argument fill useful when it belongs to the block that calls it.
/// </summary>
internal sealed class StraightLineArgumentBinding
{
    /// <summary>
    /// One candidate: the call that receives the pointer, the phi-defined slot whose address was
    /// taken, every local that aliases that address, and the frame stores seen between the address
    /// move and the call. Store offsets are relative to the slot, so a store below the slot has a
    /// negative offset.
    /// </summary>
    private sealed record Fill(
        Instruction Call,
        LocalVariable Slot,
        HashSet<LocalVariable> Pointers,
        List<(Instruction Store, int Offset, int Size)> Stores
    );

    private readonly MethodAnalysisContext method;
    /// <summary>
    /// Candidates found by the constructor; Bind removes each one it rewrites.
    /// </summary>
    private readonly List<Fill> fills = new();
    /// <summary>
    /// Moves whose first operand is a stack-backed local and whose operand 1 has a recorded access
    /// width, mapped to that local's stack offset.
    /// </summary>
    private readonly Dictionary<Instruction, int> reads = new();
    /// <summary>
    /// Recorded reads that passed the overwrite check and whose operand 1 is a local, mapped to
    /// that local so that tracing can restart from it.
    /// </summary>
    private readonly Dictionary<Instruction, LocalVariable> tiledReads = new();

    internal StraightLineArgumentBinding(MethodAnalysisContext method)
    {
        this.method = method;
        // Only slots defined by a phi qualify, so a method with no phi instructions yields no
        // fills and Bind returns false straight away.
        var joinDefinitions = method.ControlFlowGraph!.Instructions
            .Where(i => i.OpCode == OpCode.Phi)
            .Select(i => i.Destination)
            .ToHashSet();
        if (joinDefinitions.Count == 0)
        {
            return;
        }

        // FindSingleAddressSlots yields stack offsets; a slot is used only when its own offset is
        // in this set.
        var slots = StraightLineArgumentFillRecovery.FindSingleAddressSlots(method);
        foreach (var arm in method.ControlFlowGraph!.Blocks)
        {
            var instructions = arm.Instructions;
            foreach (var read in instructions)
            {
                if (read?.OpCode == OpCode.Move &&
                    read.Operands is [var readSource, _] &&
                    readSource is LocalVariable readSlot &&
                    ValueTypeStackBufferRecovery.TryGetStackOffset(readSlot, out var readOffset) &&
                    method.FrameAccessWidths.GetValueOrDefault((read, 1)) > 0)
                {
                    reads[read] = readOffset;
                }
            }

            for (var index = 0; index < instructions.Count; index++)
            {
                var address = instructions[index];
                // Looks for moves of the form pointer = &slot; each one starts a forward scan over
                // the rest of the same block.
                if (address?.OpCode != OpCode.Move || address.Operands is not [LocalVariable pointer, var pointerSource])
                {
                    continue;
                }

                if (pointerSource is not AddressOfOperand { Value: LocalVariable slot } ||
                    !joinDefinitions.Contains(slot) ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var slotOffset) ||
                    !slots.Contains(slotOffset))
                {
                    continue;
                }

                // The pointer and store collections are created fresh for each address move, so
                // each Fill owns its own.
                var pointers = new HashSet<LocalVariable> { pointer };
                var stores = new List<(Instruction, int, int)>();
                // The scan never leaves the block, and it ends at the first call of any kind.
                for (var next = index + 1; next < instructions.Count; next++)
                {
                    var later = instructions[next];
                    if (later.IsCall || later.OpCode == OpCode.IndirectCall)
                    {
                        // A call whose target is already a MethodAnalysisContext ends the scan
                        // without a fill. Bind acts only on calls whose operand 0 is one, so a
                        // fill recorded here is bound only once its matching call carries such a
                        // target.
                        if (later.Operands[0] is MethodAnalysisContext)
                        {
                            break;
                        }

                        // Arguments start after the target for CallVoid, and after the target and
                        // result for other calls. The fill is kept only if one argument is the
                        // pointer or an alias of it.
                        if (later.Operands.Skip(later.OpCode == OpCode.CallVoid ? 1 : 2).OfType<LocalVariable>().Any(pointers.Contains))
                        {
                            fills.Add(new Fill(later, slot, pointers, stores));
                        }
                        break;
                    }

                    // Plain local-to-local copies without a conversion extend the alias set, so a
                    // pointer passed through a temporary still matches.
                    if (later?.OpCode == OpCode.Move && later.Operands is [LocalVariable alias, LocalVariable aliasSource] &&
                        !later.CarriesASpellableConversion &&
                        pointers.Contains(aliasSource))
                    {
                        pointers.Add(alias);
                    }

                    // Every move into a stack-backed local with a known write width is kept, even
                    // one outside the slot; Bind later keeps only the stores that overlap a field.
                    if (later?.OpCode == OpCode.Move &&
                        later.Destination is LocalVariable destination &&
                        ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset))
                    {
                        var size = method.FrameAccessWidths.GetValueOrDefault((later, 0));
                        if (size > 0)
                        {
                            // Example: with the slot at 0x20, a 4-byte store at 0x28 is recorded
                            // as (store, 8, 4).
                            stores.Add((later, offset - slotOffset, size));
                        }
                    }
                }
            }
        }

        if (fills.Count == 0)
        {
            return;
        }

        // Single-assignment map: locals defined more than once are left out, so the slice below
        // stops at them.
        var definitions = method.ControlFlowGraph!.Instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        var relevant = new HashSet<Instruction>();
        // Backward slice that starts from every fill store and follows the single definitions of
        // its local sources; relevant ends up holding every instruction the stored values depend
        // on.
        var pending = new Queue<Instruction>(fills.SelectMany(f => f.Stores).Select(s => s.Store));
        while (pending.TryDequeue(out var instruction))
        {
            // Add fails for an instruction already seen, which stops cycles through definitions
            // from looping.
            if (!relevant.Add(instruction))
            {
                continue;
            }

            foreach (var source in instruction.Sources.OfType<LocalVariable>())
            {
                if (definitions.TryGetValue(source, out var definition))
                {
                    pending.Enqueue(definition);
                }
            }
        }

        foreach (var (frameRead, offset) in reads)
        {
            var size = method.FrameAccessWidths[(frameRead, 1)];
            // A read is kept only if it feeds a fill store, spans at most 256 bytes, and had its
            // bytes assembled by more than one earlier write.
            if (!relevant.Contains(frameRead) || size > 256 || !FrameIsOverwritten(frameRead, offset, size))
            {
                continue;
            }

            // The local source is remembered so that DefiningExpressionForRead traces from it
            // instead of from this read.
            if (frameRead.Operands[1] is LocalVariable tiledSource)
            {
                tiledReads[frameRead] = tiledSource;
            }

            // Set for every read kept above, whether or not its source is a local.
            frameRead.PreservesReadTiming = true;
        }

        // Walks backward from the read, first in its own block and then up a chain of single
        // predecessors, tracking which bytes earlier writes cover. A call, a block without exactly
        // one predecessor, or a revisited block gives false. Example: for an 8-byte read at offset
        // 16, a 4-byte write at 20 and then one at 16 close bytes 4-7 and 0-3, giving two writes
        // and true; a single 8-byte write would give false.
        bool FrameIsOverwritten(Instruction read, int offset, int size)
        {
            var block = method.ControlFlowGraph!.FindBlockByInstruction(read);
            var index = block.Instructions.IndexOf(read);
            // One flag per byte of the read; true means no write nearer the read has supplied that
            // byte yet.
            var open = Enumerable.Repeat(true, size).ToArray();
            var writes = 0;
            var visited = new HashSet<Block>();
            while (visited.Add(block))
            {
                for (var cursor = index - 1; cursor >= 0; cursor--)
                {
                    var instruction = block.Instructions[cursor];
                    if (instruction.IsCall || instruction.OpCode == OpCode.IndirectCall)
                    {
                        return false;
                    }

                    if (instruction is { OpCode: OpCode.Move } &&
                        instruction.Destination is LocalVariable destination &&
                        ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var writeOffset))
                    {
                        var writeWidth = method.FrameAccessWidths.GetValueOrDefault((instruction, 0));
                        // Clamps the write to read-relative bytes; a write at 12 of width 8
                        // against a read at 16 gives start 0 and end 4. A write that misses the
                        // read gives start >= end.
                        var start = Math.Max(0, writeOffset - offset);
                        var end = Math.Min(size, writeOffset + writeWidth - offset);
                        // A write counts only if it supplies at least one byte that a nearer write
                        // has not already covered.
                        if (start < end && Enumerable.Range(start, end - start).Any(b => open[b]))
                        {
                            writes++;
                            for (var covered = start; covered < end; covered++)
                            {
                                open[covered] = false;
                            }

                            if (!open.AsSpan().Contains(true))
                            {
                                return writes > 1;
                            }
                        }
                    }
                }

                if (block.Predecessors.Count != 1)
                {
                    return false;
                }

                block = block.Predecessors[0];
                // In a predecessor, the scan starts after its last instruction so every
                // instruction is checked.
                index = block.Instructions.Count;
            }

            return false;
        }
    }

    /// <summary>
    /// Returns true if at least one call argument was replaced.
    /// </summary>
    internal bool Bind()
    {
        if (fills.Count == 0)
        {
            return false;
        }

        var graph = method.ControlFlowGraph!;
        // Built from the graph as it stands when Bind runs.
        var definitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // Every definition of each local, including locals assigned more than once, for
        // BackwardWritesAreMaterializable.
        var allDefinitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        var changed = false;
        // Iterates over a copy because bound fills are removed from the list inside the loop.
        foreach (var fill in fills.ToArray())
        {
            // The fill's call is found again either by reference or by its nonzero address; zero
            // or several matches skip the fill.
            var calls = graph.Instructions
                .Where(i => i.IsCall && (ReferenceEquals(i, fill.Call) || (fill.Call.Address != 0 && i.Address == fill.Call.Address)))
                .ToArray();
            if (calls.Length != 1)
            {
                continue;
            }

            var call = calls[0];
            if (call.Operands[0] is not MethodAnalysisContext callee)
            {
                continue;
            }

            // Operands before this index are the target, plus the result for Call.
            for (var operandIndex = call.OpCode == OpCode.Call ? 2 : 1; operandIndex < call.Operands.Count; operandIndex++)
            {
                var operand = Source(call.Operands[operandIndex]);
                // The resolved argument must be the slot's address, the slot itself, or a recorded
                // alias of its address.
                if (!(operand is AddressOfOperand address && ReferenceEquals(address.Value, fill.Slot)) &&
                    (operand is not LocalVariable pointer || !ReferenceEquals(pointer, fill.Slot) && !fill.Pointers.Contains(pointer)))
                {
                    continue;
                }

                // Converts the operand position to a parameter index, dropping the instance
                // argument for non-static callees. Example: a Call to an instance method at
                // operand 4 gives 4 - 2 - 1 = 1.
                var argumentIndex = operandIndex - (call.OpCode == OpCode.Call ? 2 : 1) - (callee.IsStatic ? 0 : 1);

                // The expected value type must be the very same type object as the parameter's
                // type.
                if (argumentIndex < 0 || argumentIndex >= callee.Parameters.Count ||
                    !ValueTypeStackBufferRecovery.TryGetExpectedValueType(call, operandIndex, out var expected) ||
                    !ReferenceEquals(expected, callee.Parameters[argumentIndex].ParameterType))
                {
                    continue;
                }

                // Types of unknown size or larger than 256 bytes are skipped.
                var width = InlineSize(expected);
                if (width <= 0 || width > 0x100)
                {
                    continue;
                }

                var values = new List<(FieldAnalysisContext Field, int Offset, object Value, Instruction Anchor)>();
                var complete = true;
                // Walks the type field by field, and each field must start where the previous one
                // ended, so an offset with no field abandons the argument. Example: a struct of
                // two ints at 0 and 4, with a 4-byte store at each offset, yields two values.
                for (var offset = 0; offset < width;)
                {
                    var field = FrameReturnCopyRecovery.FindExactInlineField(expected, offset);
                    var fieldWidth = field == null ? 0 : InlineSize(field.FieldType);
                    // Only public, writable fields that fit inside the type can be assigned by the
                    // inserted moves.
                    if (field == null || field.Visibility != FieldAttributes.Public || (field.DefaultAttributes & FieldAttributes.InitOnly) != 0 || fieldWidth <= 0 || offset + fieldWidth > width)
                    {
                        complete = false;
                        break;
                    }

                    // Stores that overlap the field's bytes, in the order they appeared in the
                    // block.
                    var covering = fill.Stores.Where(s => s.Offset < offset + fieldWidth && s.Offset + s.Size > offset).ToArray();
                    if (covering.Length == 0)
                    {
                        complete = false;
                        break;
                    }

                    // The last overlapping store is the one nearest the call, and it must cover
                    // the whole field; a field split across two stores is rejected.
                    var store = covering[^1];
                    if (store.Offset > offset || store.Offset + store.Size < offset + fieldWidth)
                    {
                        complete = false;
                        break;
                    }

                    var stored = store.Store;
                    // Re-checks that the store is still a two-operand move to the expected frame
                    // offset with the recorded width. The value at offset - store.Offset inside
                    // the stored value is then traced.
                    if (stored is not { OpCode: OpCode.Move } ||
                        stored.Operands is not [_, _] ||
                        stored.Destination is not LocalVariable storedDestination ||
                        !ValueTypeStackBufferRecovery.TryGetStackOffset(storedDestination, out var destinationOffset) ||
                        !ValueTypeStackBufferRecovery.TryGetStackOffset(fill.Slot, out var slotOffset) ||
                        destinationOffset != slotOffset + store.Offset ||
                        method.FrameAccessWidths.GetValueOrDefault((stored, 0)) != store.Size ||
                        !DefiningExpressionForRead(stored.Operands[1], offset - store.Offset, fieldWidth, field.FieldType, stored, 0, out var value, out var anchorSource))
                    {
                        complete = false;
                        break;
                    }

                    values.Add((field, offset, value, anchorSource));
                    offset += fieldWidth;
                }

                // Nothing is rewritten unless every field was resolved.
                if (!complete || values.Count == 0)
                {
                    continue;
                }

                var source = graph.FindBlockByInstruction(fill.Call);
                var sink = graph.FindBlockByInstruction(call);
                if (source == null || sink == null)
                {
                    continue;
                }

                // If the call sits in another block, it is moved only when it is a CallVoid and
                // the recorded fill instruction has become a Nop; it is placed just before that
                // Nop.
                if (!ReferenceEquals(source, sink))
                {
                    if (call.OpCode != OpCode.CallVoid || fill.Call.OpCode != OpCode.Nop)
                    {
                        continue;
                    }

                    sink.Instructions.Remove(call);
                    source.Instructions.Insert(source.Instructions.IndexOf(fill.Call), call);
                }

                // Including the local count in the name keeps names distinct when several
                // arguments share a call index.
                var replacementName = $"argument_fill_{call.Index}_{method.Locals.Count}";
                var replacement = new LocalVariable(replacementName, new(null, replacementName), expected) { TypeFromCallSignature = true };
                method.Locals.Add(replacement);
                foreach (var item in values)
                {
                    // Each field move goes just before the instruction its value was traced to,
                    // and reuses that instruction's index and address.
                    var block = graph.FindBlockByInstruction(item.Anchor);
                    block.Instructions.Insert(
                        block.Instructions.IndexOf(item.Anchor),
                        new Instruction(item.Anchor.Index, OpCode.Move, new FieldReference(item.Field, replacement, item.Offset, null) { NativeWidth = InlineSize(item.Field.FieldType) }, item.Value)
                        {
                            Address = item.Anchor.Address,
                            PreservesReadTiming = true,
                        });
                }

                // The call now takes the new local in place of the pointer, and the fill is
                // dropped so that a later Bind call does not see it.
                call.Operands[operandIndex] = replacement;
                fills.Remove(fill);
                changed = true;
            }
        }

        return changed;

        // Follows single-definition, conversion-free copies back to their origin; the seen set
        // stops the walk on copy cycles.
        object? Source(object operand)
        {
            var seen = new HashSet<LocalVariable>();
            while (operand is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition) && definition is { OpCode: OpCode.Move } && definition.Operands is [_, _] && !definition.CarriesASpellableConversion)
            {
                operand = definition.Operands[1];
            }

            return operand;
        }

        // Returns 0 when the layout helper cannot size the type, and callers treat 0 as unusable.
        int InlineSize(TypeAnalysisContext type) =>
            GenericFieldLayout.TryGetInlineSizeAndAlignment(type, method.AppContext.Binary.PointerSizeBytes, 0, false, out var size, out _) ? size : 0;

        // Decides whether a value can be rebuilt from parameters, constants, static fields, call
        // results and expressions over them. A local with no definition must be a parameter. Each
        // definition of a local is checked, except calls. A local already in seen counts as true,
        // so cycles pass.
        bool BackwardWritesAreMaterializable(object? source, HashSet<LocalVariable> seen)
        {
            switch (source)
            {
                case FieldReference field:
                    return field.Field.IsStatic || BackwardWritesAreMaterializable(field.Local, seen);
                case MemoryOperand { Base: var memoryBase, Index: var memoryIndex }:
                    return (memoryBase == null || BackwardWritesAreMaterializable(memoryBase, seen)) &&
                        (memoryIndex == null || BackwardWritesAreMaterializable(memoryIndex, seen));
                case AddressOfOperand { Value: var value }:
                    return BackwardWritesAreMaterializable(value, seen);
                case LocalVariable local when seen.Add(local):
                    if (!allDefinitions.TryGetValue(local, out var localDefinitions))
                    {
                        return local.ParameterIndex >= 0 || method.ParameterLocals.Contains(local);
                    }

                    foreach (var definition in localDefinitions)
                    {
                        if (definition.IsCall)
                        {
                            continue;
                        }

                        // A load from memory whose size differs from the local's inline size
                        // rejects the value.
                        if (definition is { OpCode: OpCode.Move } &&
                            definition.Operands is [_, MemoryOperand definitionMemory] &&
                            local.Type != null)
                        {
                            var definitionWidth = InlineSize(local.Type);
                            if (definitionWidth > 0 && definitionMemory.ValueSize > 0 && definitionMemory.ValueSize != definitionWidth)
                            {
                                return false;
                            }
                        }

                        if (!definition.SourcesAndConstants.All(input => BackwardWritesAreMaterializable(input, seen)))
                        {
                            return false;
                        }
                    }

                    return true;

                case LocalVariable:
                    return true;

                default:
                    return Instruction.IsConstantValue(source);
            }
        }

        // Tries to express width bytes at offset delta inside source as a value of type expected.
        // An exact match returns source itself; otherwise it returns a field nested in a field
        // reference or in a value-type local.
        bool TrySynthesizeValue(object? source, int delta, int width, TypeAnalysisContext expected, out object? value)
        {
            value = null;
            if (!BackwardWritesAreMaterializable(source, []))
            {
                return false;
            }

            // A local that is neither single-defined nor a parameter is rejected, even when it is
            // materializable.
            if (source is LocalVariable incoming &&
                !definitions.ContainsKey(incoming) &&
                incoming.ParameterIndex < 0 &&
                !method.ParameterLocals.Contains(incoming))
            {
                return false;
            }

            var incomingType = source is FieldReference fieldReference ? fieldReference.Field.FieldType : (source as LocalVariable)?.Type;
            // Types are compared by full name and inline size, not by reference.
            if (delta == 0 && incomingType != null && incomingType.FullName == expected.FullName && InlineSize(incomingType) == width)
            {
                value = source;
                return true;
            }

            if (source is FieldReference { Parent: { } parent } aggregateField)
            {
                // Offset of the wanted bytes inside the parent's type. Example: a parent at 8, a
                // field at 12 and a delta of 4 give 8, and the new reference sits at 16.
                var nestedOffset = aggregateField.Offset - parent.Offset + delta;
                var nested = FrameReturnCopyRecovery.FindExactInlineField(parent.Field.FieldType, nestedOffset);
                if (nested != null && nested.FieldType.FullName == expected.FullName && InlineSize(nested.FieldType) == width)
                {
                    value = new FieldReference(nested, aggregateField.Local, parent.Offset + nestedOffset, parent) { NativeWidth = width };
                    return true;
                }
            }

            // A top-level field on a value-type local: look for the member at the field's offset
            // plus delta within the local's type.
            if (source is FieldReference { Parent: null, Local.Type: { IsValueType: true } } root &&
                FrameReturnCopyRecovery.FindExactInlineField(root.Local!.Type, root.Offset + delta) is { } aggregateMember &&
                aggregateMember.FieldType.FullName == expected.FullName &&
                InlineSize(aggregateMember.FieldType) == width)
            {
                value = new FieldReference(aggregateMember, root.Local, root.Offset + delta, null) { NativeWidth = width };
                return true;
            }

            // A value-type local on its own: the field at delta inside it.
            if (source is LocalVariable { Type.IsValueType: true } aggregate &&
                FrameReturnCopyRecovery.FindExactInlineField(aggregate.Type, delta) is { } aggregateLocal &&
                aggregateLocal.FieldType.FullName == expected.FullName &&
                InlineSize(aggregateLocal.FieldType) == width)
            {
                value = new FieldReference(aggregateLocal, aggregate, delta, null) { NativeWidth = width };
                return true;
            }

            return false;
        }

        // Finds the expression that supplies width bytes at delta inside source as read by use,
        // plus the instruction where it was found, which becomes the insertion point. It follows
        // tiled reads and plain copies, tries a nearby aggregate read, and otherwise walks back to
        // the nearest overlapping frame write.
        bool DefiningExpressionForRead(object? source, int delta, int width, TypeAnalysisContext expected, Instruction use, int depth, out object? value, out Instruction anchor)
        {
            value = null;
            anchor = use;
            // Recursion is capped at 24 steps.
            if (depth > 24)
            {
                return false;
            }

            // A tiled read is traced from its recorded local source instead of the operand it was
            // given.
            if (tiledReads.TryGetValue(use, out var tiledRead) && !ReferenceEquals(source, tiledRead))
            {
                return DefiningExpressionForRead(tiledRead, delta, width, expected, use, depth + 1, out value, out anchor);
            }

            // A non-frame local with one conversion-free copy definition is traced through that
            // copy, which becomes the new anchor.
            if (source is LocalVariable tiledSource &&
                !ValueTypeStackBufferRecovery.TryGetStackOffset(tiledSource, out _) &&
                definitions.TryGetValue(tiledSource, out var definition))
            {
                if (definition is { OpCode: OpCode.Move } &&
                    definition.Operands is [_, _] &&
                    !definition.CarriesASpellableConversion)
                {
                    var definitionWidth = method.FrameAccessWidths.GetValueOrDefault((definition, 1));
                    // Rejects a request that reaches past the width recorded for the copy's
                    // source.
                    if (definitionWidth > 0 && delta + width > definitionWidth)
                    {
                        return false;
                    }

                    return DefiningExpressionForRead(definition.Operands[1], delta, width, expected, definition, depth + 1, out value, out anchor);
                }
            }

            // Values that are not frame locals go straight to synthesis, and the anchor stays at
            // the use.
            if (source is not LocalVariable frame ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var base_))
            {
                return TrySynthesizeValue(source, delta, width, expected, out value);
            }

            var block = graph.FindBlockByInstruction(use);
            if (block is null)
            {
                return false;
            }

            // First tries an earlier recorded read in the same block that copied a nested field
            // reference, provided no call or frame write lies between it and the use; delta is
            // rebased onto that read's offset.
            foreach (var earlier in block.Instructions)
            {
                if (reads.TryGetValue(earlier, out var earlierOffset) &&
                    earlier is { OpCode: OpCode.Move } &&
                    earlier.Operands is [_, FieldReference { Parent: { } } aggregateRead] &&
                    block.Instructions.Skip(Math.Min(block.Instructions.IndexOf(use), block.Instructions.IndexOf(earlier))).Take(Math.Abs(block.Instructions.IndexOf(use) - block.Instructions.IndexOf(earlier))).All(r =>
                        !r.IsCall && r.OpCode != OpCode.IndirectCall &&
                        (r.Destination is not LocalVariable destination ||
                        !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out _))) &&
                    TrySynthesizeValue(aggregateRead, base_ + delta - earlierOffset, width, expected, out value))
                {
                    return true;
                }
            }

            // Otherwise scans back for the nearest frame write that overlaps the wanted bytes,
            // base_ + delta up to base_ + delta + width.
            var index = block.Instructions.IndexOf(use);
            var visited = new HashSet<Block>();
            while (visited.Add(block))
            {
                for (var cursor = index - 1; cursor >= 0; cursor--)
                {
                    var instruction = block.Instructions[cursor];
                    if (instruction.IsCall || instruction.OpCode == OpCode.IndirectCall)
                    {
                        return false;
                    }

                    if (instruction is { OpCode: OpCode.Move } &&
                        instruction.Operands is [LocalVariable destination, var destinationSource] &&
                        ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var writeOffset))
                    {
                        var destinationWidth = method.FrameAccessWidths.GetValueOrDefault((instruction, 0));
                        if (writeOffset < base_ + delta + width && writeOffset + destinationWidth > base_ + delta)
                        {
                            // The first overlapping write decides. It must cover every wanted
                            // byte, and tracing then continues into its source at the matching
                            // offset; a partial cover fails. Example: for wanted bytes 0x24-0x27,
                            // an 8-byte write at 0x20 continues with delta 4.
                            return writeOffset <= base_ + delta && writeOffset + destinationWidth >= base_ + delta + width &&
                                DefiningExpressionForRead(instruction.Operands[1], base_ + delta - writeOffset, width, expected, instruction, depth + 1, out value, out anchor);
                        }
                    }
                }

                // The walk follows only a single-predecessor chain; a join or an entry block ends
                // it.
                if (block.Predecessors.Count != 1)
                {
                    return false;
                }

                block = block.Predecessors[0];
                index = block.Instructions.Count;
            }

            return false;
        }
    }
}
