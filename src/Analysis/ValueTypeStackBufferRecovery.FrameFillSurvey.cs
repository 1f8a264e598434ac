/*
 * Finds the stack-frame stores that can be rebuilt as value-type fills and returns them, with
 * composed fills handed back through the out parameter. It first runs two frame-copy recoveries.
 * It then walks every instruction once to record native frame writes and the widest store at each
 * offset. A second walk, block by block, counts address-taken stack slots and collects which plain
 * stack slots are read, split into all reads and value reads; both sets are then closed over phi
 * nodes. Each store into an address-taken slot gets a window of nearby rows, and several fill
 * builders are tried in a fixed order; a composed fill is tried for the same window on its own.
 * Composed fills covered by another's tiles are dropped, and return-buffer captures are stored in
 * ReturnCaptures under this graph.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Returns the built fills. When no stack slot has its address taken, the method returns early
    /// with an empty list, and composed is empty too.
    /// </summary>
    public static List<FrameFill> SurveyFrameFills(MethodAnalysisContext method, out List<ComposedFill> composed)
    {
        // Both passes run before the graph's instruction list is read below, so the survey works
        // on the graph as they leave it.
        JoinedArgumentLaneRecovery.Run(method);
        RecoverAffineFrameCopies(
            method.ControlFlowGraph,
            local => ResolveLocalType(method, local),
            type => ResolveValueTypeSize(method, type),
            instruction => ResolveAccessWidth(method, instruction),
            null);

        composed = new List<ComposedFill>();
        var graph = method.ControlFlowGraph;
        var instructions = graph.Instructions;
        // Widths are keyed by instruction and operand slot. Slot 0 is the written destination and
        // slot 1 the read source. A missing key reads as 0 through GetValueOrDefault.
        var widths = method.FrameAccessWidths;
        // Maps a stack offset to how many operands take the address of a plain stack slot at that
        // offset. Only offsets with a count of at least 1 are offered as fills.
        var addressTaken = new Dictionary<int, int>();
        var readSlots = new HashSet<LocalVariable>();
        var valueReadSlots = new HashSet<LocalVariable>();
        var phis = new List<Instruction>();
        var definitions = BuildUniqueDefinitionMap(instructions);
        var nativeWrites = new List<NativeFrameWrite>();
        var stableRoots = StableRoots(method, definitions);

        // Every frame store becomes a native write with its destination width and the bytes it
        // copies. Every stack location passed to a call becomes a native write of width 0. All
        // fills built below share this one list.
        foreach (var instruction in instructions)
        {
            if (TryGetFrameStoreOffset(instruction, out var storeOffset))
            {
                nativeWrites.Add(new NativeFrameWrite(storeOffset, widths.GetValueOrDefault((instruction, 0)), instruction.Index, instruction)
                {
                    Copied = CopiedBytes(instruction, definitions, stableRoots)
                });
            }

            if (instruction.IsCall)
            {
                // Operand 0 of a call names the target, so only the arguments after it are
                // checked.
                foreach (var operand in instruction.Operands.Skip(1))
                {
                    if (TryGetStackLocation(operand, definitions, out var location))
                        nativeWrites.Add(new NativeFrameWrite(location, 0, instruction.Index, instruction));
                }
            }
        }

        var fills = new List<FrameFill>();
        var storeWidths = new Dictionary<int, int>();
        var overwrittenArguments = new HashSet<LocalVariable>();

        // Keeps the widest store seen at each offset. For example, a 4-byte store and an 8-byte
        // store to the same offset leave 8, which OverwrittenBeforeUse then checks against.
        foreach (var instruction in instructions)
        {
            if (TryGetFrameStoreOffset(instruction, out var storeOffset))
                storeWidths[storeOffset] = Math.Max(storeWidths.GetValueOrDefault(storeOffset), widths.GetValueOrDefault((instruction, 0)));
        }

        // Each row comes paired with its block and its position in that block, because the
        // overwrite and read-after-return checks look at the rows that follow that position.
        foreach (var (owner, position, instruction) in graph.Blocks.SelectMany(block => block.Instructions.Select((row, at) => (block, at, row))))
        {
            if (instruction.OpCode == OpCode.Phi)
            {
                phis.Add(instruction);
            }
            else
            {
                for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    if (instruction.Operands[operandIndex] is AddressOfOperand { Value: LocalVariable addressed }
                        && IsPlainStackSlotName(addressed.Register.Name)
                        && TryGetStackOffset(addressed, out var addressedOffset))
                    {
                        addressTaken[addressedOffset] = addressTaken.GetValueOrDefault(addressedOffset) + 1;
                    }

                    // A move's operand 0 is its destination, a write and not a read. It is skipped
                    // only after its address-of has been counted above.
                    if (instruction.OpCode == OpCode.Move && operandIndex == 0)
                        continue;

                    // The source of a row is not counted as a read of a stack slot when the slot
                    // is overwritten before any use. The slot must not be defined by a phi. It
                    // goes into overwrittenArguments instead.
                    if (operandIndex == 1
                        && instruction.Operands[operandIndex] is AddressOfOperand { Value: LocalVariable source }
                        && TryGetStackOffset(source, out var sourceOffset)
                        && (!definitions.TryGetValue(source, out var definition) || definition.OpCode != OpCode.Phi)
                        && OverwrittenBeforeUse(owner, position, sourceOffset, storeWidths.GetValueOrDefault(sourceOffset), widths))
                    {
                        overwrittenArguments.Add(source);
                        continue;
                    }

                    // Address and value reads both enter readSlots; only value reads enter
                    // valueReadSlots.
                    var isAddress = instruction.Operands[operandIndex] is AddressOfOperand;
                    foreach (var local in ReadLocals(instruction.Operands[operandIndex]))
                    {
                        if (!IsPlainStackSlotName(local.Register.Name) || ReadAfterReturnInto(method, owner, position, local, definitions, isAddress, instructions))
                            continue;

                        readSlots.Add(local);
                        if (!isAddress)
                            valueReadSlots.Add(local);
                    }
                }
            }
        }

        // Fixed point over the phis. When a phi's result is read, each plain-slot incoming local
        // counts as read too, and a value read passes on in the same way. The loop repeats until a
        // full pass adds nothing, so chains of phis in any order are covered. Because the sets
        // only grow, the loop ends.
        var settled = false;
        while (!settled)
        {
            settled = true;
            foreach (var phi in phis)
            {
                if (phi.Operands.Count == 0 || phi.Operands[0] is not LocalVariable result || !readSlots.Contains(result))
                    continue;

                for (var operandIndex = 1; operandIndex < phi.Operands.Count; operandIndex++)
                {
                    if (phi.Operands[operandIndex] is not LocalVariable incoming || !IsPlainStackSlotName(incoming.Register.Name))
                        continue;

                    if (readSlots.Add(incoming))
                        settled = false;
                    if (valueReadSlots.Contains(result) && valueReadSlots.Add(incoming))
                        settled = false;
                }
            }
        }

        // Closed over phis like readSlots. The loop is skipped when nothing was overwritten,
        // because the union is then just readSlots, which is already closed.
        var readOrOverwritten = new HashSet<LocalVariable>(readSlots);
        readOrOverwritten.UnionWith(overwrittenArguments);

        var propagated = overwrittenArguments.Count == 0;
        while (!propagated)
        {
            propagated = true;
            foreach (var phi in phis)
            {
                if (phi.Operands.Count == 0 || phi.Operands[0] is not LocalVariable result || !readOrOverwritten.Contains(result))
                    continue;

                foreach (var incoming in phi.Operands.Skip(1).OfType<LocalVariable>())
                {
                    if (IsPlainStackSlotName(incoming.Register.Name) && readOrOverwritten.Add(incoming))
                        propagated = false;
                }
            }
        }

        // For the census, each frame store is recorded with its offset, its width (0 when unknown)
        // and whether it stores the constant zero.
        if (DroppedParameterCensus.Enabled)
        {
            SurveyedFrameStores = new List<(int, int, bool)>();
            RefusedFills = new List<(int, string)>();
            foreach (var instruction in graph.Instructions)
            {
                if (!TryGetFrameStoreOffset(instruction, out var storeOffset))
                    continue;

                var width = widths.TryGetValue((instruction, 0), out var knownWidth) ? knownWidth : 0;
                var storesZero = instruction.Operands[1] is ulong value && value == 0ul;
                SurveyedFrameStores.Add((storeOffset, width, storesZero));
            }
        }

        if (LayoutProbe.Enabled)
        {
            foreach (var instruction in graph.Instructions)
            {
                if (TryGetFrameStoreOffset(instruction, out var storeOffset))
                    NoteComposed(addressTaken.ContainsKey(storeOffset) ? "survey:store-into-addressed-slot" : "survey:store-into-unaddressed-slot");
            }

            NoteComposed(addressTaken.Count == 0 ? "survey:no-address-taken" : "survey:address-taken");
        }

        if (addressTaken.Count == 0)
            return fills;

        // Setting the environment variable to "1" restricts fills to slots read by value;
        // otherwise address reads count too.
        var fillReads = Environment.GetEnvironmentVariable("CPP2IL_FILLVALUEREAD") == "1" ? valueReadSlots : readSlots;
        // One window list is reused for every store; CollectFillWindow refills it.
        var window = new List<(int, Instruction)>();

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                if (!TryGetFrameStoreOffset(block.Instructions[index], out var offset) || addressTaken.GetValueOrDefault(offset) < 1)
                    continue;

                NoteComposed("survey:store-offered");
                CollectFillWindow(block, index, window, out var anchor, out var start);

                // If a fill with contained lanes copies a call result, it must also survive a
                // rebuild against reads plus overwritten arguments, or it is dropped. The same
                // holds for a fill that copies a return onto itself without being an exact whole
                // return. The && operators bind before ||.
                var fill = TryBuildFill(window, start, fillReads, definitions, widths, addressTaken, offset);
                if (fill != null)
                {
                    if (fill.ContainedLanes is { Count: > 0 } && CopiesCallResult(fill, definitions)
                        || CopiesReturnOntoItself(block, index, fill, definitions) && !CopiesExactWholeReturn(method, fill, definitions))
                    {
                        if (TryBuildFill(window, start, readOrOverwritten, definitions, widths, addressTaken, offset) == null)
                            fill = null;
                    }
                }

                // The first fallback uses value reads alone. It is accepted only when the slot's
                // address is taken exactly once and ProveOwnFieldCopy holds.
                if (fill == null)
                {
                    var valueFill = TryBuildFill(window, start, valueReadSlots, definitions, widths, addressTaken, offset);
                    if (valueFill != null && addressTaken.GetValueOrDefault(offset) == 1 && ProveOwnFieldCopy(method, block, valueFill, definitions))
                        fill = valueFill;
                }
                else
                {
                    ProveOwnFieldCopy(method, block, fill, definitions);
                }

                // The spilled-capture builder is the last fallback.
                fill ??= TryBuildSpilledCapture(method, block, window, start, valueReadSlots, definitions, widths, addressTaken, offset);

                NoteComposed(fill == null ? "copy:refused:" + (LastRefusal ?? "-") : "copy:built");
                RefusedFills?.Add((offset, fill != null ? "built" + fill.Size : LastRefusal ?? "-"));

                // The first outcome at an offset is stored as it is. A differing later outcome
                // becomes "built" if either side is "built", and otherwise the two are joined by
                // "/". For example, "a" then "b" gives "a/b", and a later "built" turns it into
                // "built".
                var fillRefusals = method.ProbeFillRefusals;
                if (fillRefusals != null)
                {
                    var outcome = fill != null ? "built" : LastRefusal ?? "-";
                    fillRefusals[offset] = fillRefusals.TryGetValue(offset, out var previous) && previous != outcome
                        ? previous == "built" || outcome == "built" ? "built" : previous + "/" + outcome
                        : outcome;
                }

                if (fill != null)
                {
                    fill.NativeWrites = nativeWrites;
                    fill.CopiesCallResult = CopiesCallResult(fill, definitions);
                    // A fill counts as splitting lanes when any of its stores writes part of a
                    // lane.
                    fill.SplitsLanes = fill.Stores.Any(store => SplitsLane(fill, store, widths));
                    fills.Add(fill);
                }

                // The composed attempt runs whether or not a frame fill was built, and it uses the
                // window's anchor.
                var composedFill = TryBuildComposedFill(window, start, anchor, method, valueReadSlots, widths, offset);

                var composedRefusals = method.ProbeComposedRefusals;
                if (composedRefusals != null)
                {
                    var outcome = composedFill != null ? "built" : LastComposedRefusal ?? "-";
                    composedRefusals[offset] = composedRefusals.TryGetValue(offset, out var previous) && previous != outcome
                        ? previous == "built" || outcome == "built" ? "built" : previous + "/" + outcome
                        : outcome;
                }

                if (composedFill != null)
                {
                    composed.Add(composedFill);
                }
                else if (ComposedRowPath != null)
                {
                    // When a row path is set, a refused composed fill is logged as one
                    // tab-separated row. The row holds the method name, the offset, fixed
                    // 0/0/0/false and -1 columns, the refusal with its described mixed tiles, and
                    // the method pointer in hex. LastMixedTiles is then cleared so the tiles do
                    // not carry into the next row.
                    var tiles = LastMixedTiles != null
                        ? ":" + string.Join('/', LastMixedTiles.Select(tile => DescribeTile(method, tile)))
                        : "";

                    ComposedRows.Add(string.Join('\t',
                        method.DeclaringType?.FullName + "::" + method.Name,
                        offset,
                        0,
                        0,
                        0,
                        false,
                        "survey-refused:" + (LastComposedRefusal ?? "-") + tiles,
                        method.UnderlyingPointer.ToString("X"),
                        -1));
                    LastMixedTiles = null;
                }
            }
        }

        // Collects the tile stores of every composed fill. A composed fill whose range holds a
        // tile store from another composed fill is removed. The rest are renumbered so each Index
        // matches its list position.
        var componentStores = new HashSet<Instruction>(composed.SelectMany(fill => fill.Tiles).Select(tile => tile.Item1));
        composed.RemoveAll(fill => SupersededByComponents(fill, componentStores));
        for (var index = 0; index < composed.Count; index++)
            composed[index].Index = index;

        // This graph's entry is always cleared first. It is re-added only when some fill copies a
        // return buffer through a capture transport. The layout snapshots each block's rows, their
        // indices, predecessors and successors.
        ReturnCaptures.Remove(graph);
        var captured = fills.Where(fill => fill.ReturnBufferCopy && fill.CaptureTransport != null).ToArray();
        if (captured.Length != 0)
        {
            var captureLayout = graph.Blocks
                .Select(block => (block, block.Instructions.ToArray(), block.Instructions.Select(row => row.Index).ToArray(), block.Predecessors.ToArray(), block.Successors.ToArray()))
                .ToArray();
            ReturnCaptures.Add(graph, captured.Select(fill => CaptureEvidence(fill, captureLayout, definitions)).ToList());
        }

        return fills;

        // The rows a return capture stands on (stores, lane producers, transport), snapshotted with their frame widths.
        ReturnCaptureEvidence CaptureEvidence(FrameFill fill, (Block Block, Instruction[] Instructions, int[] Indices, Block[] Predecessors, Block[] Successors)[] layout, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
            => new(method, fill, fill.Stores.Concat(fill.Stores.Select(store => store.Operands.ElementAtOrDefault(1) is LocalVariable lane ? definitions.GetValueOrDefault(lane) : null).OfType<Instruction>())
                .Concat(fill.CaptureTransport ?? []).Append(fill.Capture).OfType<Instruction>().Distinct()
                .Select(row => (row, row.OpCode, row.Operands.ToArray(), method.FrameAccessWidths.GetValueOrDefault((row, 0)), method.FrameAccessWidths.GetValueOrDefault((row, 1)), row.Address, row.Index)).ToArray(), layout);
    }
}
