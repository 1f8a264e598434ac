/*
 * Proves that a frame fill, meaning a set of stores into one stack extent, is really a whole-value
 * copy, and then rewrites it as a single move into a recovered local. ProveCapturedReturnCopy
 * accepts fills copied from a large struct returned by a call, and ProveOwnFieldCopy accepts fills
 * copied from an own field of this. Each proof sets fill.Capture and related flags on success.
 * TryGetFillComponent breaks one store into the root, start and width it copies. ClaimBufferStores
 * turns the first store into the move, empties the rest, and records a ClaimedFill whose capture
 * flag comes from those proofs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    internal static bool ProveCapturedReturnCopy(
        MethodAnalysisContext method,
        Block storeBlock,
        FrameFill fill,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // The fill must start at offset 0 of its source, have at least two stores, and take its
        // source directly from a Call's result.
        if (fill.SourceOffset != 0 || fill.Stores.Count < 2 ||
            !definitions.TryGetValue(fill.Source, out var capture) ||
            capture.OpCode != OpCode.Call)
            return false;
        var callee = capture.Operands[0] as MethodAnalysisContext;
        // A raw call address is resolved only when exactly one method is known at that address.
        if (callee == null && capture.Operands[0] is ulong rawCallee &&
            method.AppContext.MethodsByAddress.TryGetValue(rawCallee, out var byAddress) &&
            byAddress.Count == 1) callee = byAddress[0];
        // The callee must return a structure too large for registers, and its inline size must
        // equal the fill size.
        if (callee == null || !X64CallingConventionResolver.IsReturningAnOversizedStructure(callee) ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(callee.ReturnType,
                method.AppContext.Binary.PointerSizeBytes, 0, parametersArePointers: false,
                out var returnSize, out _) ||
            returnSize != fill.Size)
            return false;
        var graph = method.ControlFlowGraph;
        Block? loadBlock = null;
        Instruction? firstLoad = null;
        int firstLoadIndex = int.MaxValue, lastLoadIndex = -1;
        foreach (var store in fill.Stores)
        {
            // Each store must carry a local that was loaded by a plain move from the call result
            // plus an offset, with no index. The load width must equal the store's recorded frame
            // width, and any other store shape fails the proof.
            if (store.Operands[1] is not LocalVariable value) return false;
            if (definitions.TryGetValue(value, out var load) &&
                load.OpCode == OpCode.Move && load.Operands.Count == 2 &&
                load.Operands[1] is MemoryOperand direct &&
                direct.Base is LocalVariable directSource && direct.Index == null && direct.Scale == 0 &&
                directSource == fill.Source && direct.ValueSize > 0 &&
                method.FrameAccessWidths.TryGetValue((store, 0), out var directWidth) &&
                directWidth == direct.ValueSize)
            {
                var block = graph.Blocks.FirstOrDefault(b => b.Instructions.Contains(load));
                // All loads must sit in one block. If that block also holds the stores, each load
                // must come before its store.
                if (block == null || (loadBlock != null && block != loadBlock)) return false;
                loadBlock = block;
                int loadIndex = block.Instructions.IndexOf(load);
                if (block == storeBlock && loadIndex >= storeBlock.Instructions.IndexOf(store))
                    return false;
                if (loadIndex < firstLoadIndex) { firstLoadIndex = loadIndex; firstLoad = load; }
                lastLoadIndex = Math.Max(lastLoadIndex, loadIndex);
                // The loaded value may flow only into its own store, the fill's transport rows, or
                // phi joins. Phi results are tracked in turn, so any other reader through a join
                // also fails the proof.
                var tracked = new Queue<LocalVariable>();
                var seenTracked = new HashSet<LocalVariable>();
                tracked.Enqueue(value);
                while (tracked.TryDequeue(out var local))
                    if (seenTracked.Add(local))
                        foreach (var use in graph.Instructions)
                        {
                            if (use.OpCode != OpCode.Nop && use != store && use != load &&
                                !(fill.CaptureTransport?.Contains(use) ?? false) &&
                                use.Operands.Skip(use.OpCode is OpCode.MemoryLoad or OpCode.MemoryStore ? 1 : 0)
                                    .Any(operand => OperandReadsLocal(operand, local)))
                            {
                                if (use.OpCode != OpCode.Phi ||
                                    use.Destination is not LocalVariable joined) return false;
                                tracked.Enqueue(joined);
                            }
                        }
                continue;
            }
            return false;
        }
        if (loadBlock == null || firstLoad == null) return false;
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // The loads must be in the store block or in a block that dominates it, so every path to
        // the stores passes the loads.
        if (loadBlock != storeBlock && !dominators.Dominates(loadBlock, storeBlock)) return false;
        // The fill's own stores may be mixed in with the loads only when the call's outgoing area
        // at operand 2 does not overlap the fill. For example, a 0x18-byte fill at 0x20 ends at
        // 0x38, which is at or below an outgoing area at 0x40.
        bool liveOutgoing = capture.Operands.Count > 2 &&
            TryGetStackLocation(capture.Operands[2], definitions, out int outgoing) &&
            (fill.Offset + fill.Size <= outgoing || outgoing + fill.Size <= fill.Offset);
        for (int i = firstLoadIndex; i <= lastLoadIndex; i++)
        {
            if (liveOutgoing && fill.Stores.Contains(loadBlock.Instructions[i])) continue;
            // Between the first and last load, only no-ops and simple moves, masks, xors or
            // comparisons into non-stack locals are allowed.
            if (loadBlock.Instructions[i].OpCode != OpCode.Nop &&
                (loadBlock.Instructions[i].OpCode is not (OpCode.Move or OpCode.Subtract or OpCode.And or
                     OpCode.Xor or OpCode.CheckEqual or OpCode.CheckLess) ||
                 loadBlock.Instructions[i].Destination is not LocalVariable moved ||
                 TryGetStackOffset(moved, out _)))
                return false;
        }
        // Walks backward from the first load through blocks with exactly one predecessor until the
        // capturing call is found. Calls, moves into non-locals and writes to stack locals along
        // the way fail the proof. The visited set ends the walk on a cycle.
        var predecessor = loadBlock;
        int scan = firstLoadIndex - 1;
        var prefixBlocks = new HashSet<Block>();
        while (prefixBlocks.Add(predecessor))
        {
            while (scan >= 0)
            {
                var row = predecessor.Instructions[scan];
                if (row == capture) { fill.Capture = firstLoad; fill.ReturnBufferCopy = true; return true; }
                // Free SSA tags and the proven prefix are transparent. Unrelated effects or
                // stack-variable materialization would otherwise be observably moved.
                if (row.IsCall || (row.OpCode == OpCode.Move && row.Destination is not LocalVariable))
                    return false;
                if (row.Destination is LocalVariable moved && TryGetStackOffset(moved, out _))
                    return false;
                scan--;
            }
            if (predecessor.Predecessors.Count != 1) return false;
            predecessor = predecessor.Predecessors[0];
            scan = predecessor.Instructions.Count - 1;
        }
        return false;
    }

    private static bool ProveOwnFieldCopy(MethodAnalysisContext method, Block block, FrameFill fill,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Refusal reasons are kept in LastOwnFieldCopyRefusal. It is cleared first, so it is null
        // after a successful proof.
        bool Refuse(string reason) { LastOwnFieldCopyRefusal = reason; return false; }
        LastOwnFieldCopyRefusal = null;
        if (fill.SlotReused) return Refuse("reused");
        if (fill.Stores.Count < 2 || method.DeclaringType is not { } owner) return Refuse("shape");
        var source = fill.Source;
        var copies = new HashSet<LocalVariable>();
        var receiverCopies = new List<Instruction>();
        // Follows plain local-to-local moves back from the fill source to this. The copies are
        // remembered so their placement can be checked later, and each local is visited at most
        // once.
        while (!source.IsThis && copies.Add(source) &&
               definitions.TryGetValue(source, out var copy) &&
               copy.OpCode == OpCode.Move && copy.Operands.Count == 2 &&
               copy.Operands[1] is LocalVariable next)
        {
            if (owner.IsValueType && (copy.NumericConversion.HasValue || copy.WidthExtension.HasValue))
                return Refuse("receiver-conversion");
            receiverCopies.Add(copy);
            source = next;
        }
        if (!source.IsThis || method.IsStatic || source.Type != null && source.Type != owner)
            return Refuse("receiver");
        var mediaNops = new HashSet<Instruction>();
        // For a struct owner, a phi is ignored when its result is never read outside other ignored
        // phis. The set of observed locals grows through phi operands until it stops changing, and
        // unobserved joins then count as no-ops.
        if (owner.IsValueType)
        {
            var graph = method.ControlFlowGraph.Instructions;
            var observable = graph
                .Where(row => row.OpCode != OpCode.Phi)
                .SelectMany(row => row.Operands.SelectMany(ReadValueForScalarProof))
                .ToHashSet();
            var joins = graph.Where(row => row.OpCode == OpCode.Phi && row.Destination is LocalVariable)
                .ToList();
            bool grew;
            do
            {
                grew = false;
                foreach (var join in joins)
                    if (observable.Contains((LocalVariable)join.Destination!))
                        foreach (var branch in join.Operands.Skip(1).SelectMany(ReadValueForScalarProof))
                            grew |= observable.Add(branch);
            } while (grew);
            mediaNops.UnionWith(joins.Where(join => !observable.Contains((LocalVariable)join.Destination!)));
        }
        // Exactly one instance field declared by the owner must be a value type at the source
        // offset with an inline size equal to the fill size. Zero or several matches refuse with
        // "field-extent".
        var fields = owner.Fields.Where(field => field.DeclaringType == owner && !field.IsStatic &&
            field.Offset == fill.SourceOffset && field.FieldType.IsValueType &&
            GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType,
                method.AppContext.Binary.PointerSizeBytes, 0, false, out var size, out _) && size == fill.Size).ToList();
        if (fields.Count != 1) return Refuse("field-extent");
        int firstRow = -1, lastRow = -1;
        Instruction? first = null;
        foreach (var store in fill.Stores)
        {
            // Each store must be fed by a move that reads memory based on the fill source with no
            // index. Any other producer refuses.
            object stagedValue = store.Operands[1];
            if (stagedValue is LocalVariable staged && definitions.TryGetValue(staged, out var copy) &&
                copy.OpCode == OpCode.Move && copy.Operands.Count == 2)
            {
                stagedValue = copy.Operands[1];
                if (stagedValue is MemoryOperand memory && memory.Index == null &&
                    memory.Base is LocalVariable memoryBase && memoryBase == fill.Source)
                {
                    int copyRow = block.Instructions.IndexOf(copy), storeRow = block.Instructions.IndexOf(store);
                    // Copies and stores must appear in the block in order. Each copy comes before
                    // its store, and no copy precedes the first one or lands at or before the
                    // previous store.
                    if (copyRow < 0 || storeRow <= copyRow || firstRow >= 0 &&
                        (copyRow < firstRow || storeRow <= lastRow)) return Refuse("order");
                    if (firstRow < 0) { firstRow = copyRow; first = copy; }
                    lastRow = storeRow;
                    int scalarUses = 0;
                    foreach (var use in method.ControlFlowGraph.Instructions)
                    {
                        if (mediaNops.Contains(use)) continue;
                        for (int operand = 0; operand < use.Operands.Count; operand++)
                        {
                            // Operand 0 of a move is its destination, so it is not counted as a
                            // read.
                            if (operand == 0 && use.OpCode == OpCode.Move) continue;
                            scalarUses += (owner.IsValueType ? ReadValueForScalarProof(use.Operands[operand])
                                : ReadLocals(use.Operands[operand])).Count(local => local == staged);
                        }
                    }
                    // The staged value must be read exactly once, which is by its own store.
                    if (scalarUses != 1) return Refuse("scalar-use");
                    continue;
                }
            }
            return Refuse("producer");
        }
        if (owner.IsValueType)
        {
            var graph = method.ControlFlowGraph;
            var dominators = DominatorInfo.ForDominanceQueries(graph);
            var before = first!;
            // For a struct owner, each receiver copy must come before the next step toward the
            // capture. Within one block it must come earlier, and across blocks its block must
            // dominate.
            foreach (var copy in receiverCopies)
            {
                var copyBlock = graph.FindBlockByInstruction(copy);
                var captureBlock = graph.FindBlockByInstruction(before);
                if (copyBlock == null || captureBlock == null || (copyBlock == captureBlock
                        ? copyBlock.Instructions.IndexOf(copy) >= copyBlock.Instructions.IndexOf(before)
                        : !dominators.Dominates(copyBlock, captureBlock)))
                    return Refuse("receiver-dominance");
                before = copy;
            }
        }
        // The copy and scalar stores may not slide across an observable instruction.
        for (int row = firstRow; row <= lastRow; row++)
        {
            var instruction = block.Instructions[row];
            if (instruction.OpCode != OpCode.Nop &&
                (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2 ||
                 instruction.Destination is not LocalVariable))
                return Refuse("effect");
        }
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            // Any other frame write that overlaps the fill extent refuses. If its width is
            // unknown, any write starting below the fill's end refuses. For example, with a fill
            // at 0x10 of size 0x10, an unknown-width write at 0x8 is refused.
            if (TryGetFrameStoreOffset(instruction, out int writeOffset) && !fill.Stores.Contains(instruction))
            {
                if (!method.FrameAccessWidths.TryGetValue((instruction, 0), out int writeWidth))
                {
                    if (writeOffset < fill.Offset + fill.Size) return Refuse("unknown-write-width");
                }
                else if (writeOffset < fill.Offset + fill.Size && fill.Offset < writeOffset + writeWidth)
                    return Refuse("overlap");
            }
            foreach (var dom in instruction.Operands)
            {
                // Taking the fill slot's address is allowed only after the last copied row in the
                // same block, or in a block dominated by the fill's block.
                if (dom is AddressOfOperand address && address.Value is LocalVariable addressed &&
                    TryGetStackOffset(addressed, out int offset) && offset == fill.Offset)
                {
                    var user = method.ControlFlowGraph.Blocks.FirstOrDefault(b => b.Instructions.Contains(instruction));
                    if (user == null || (user == block
                            ? block.Instructions.IndexOf(instruction) > lastRow
                            : !DominatorInfo.ForDominanceQueries(method.ControlFlowGraph).Dominates(block, user)))
                        return Refuse("address-order");
                }
            }
        }
        // On success the fill records its source field and its first copy as the capture, and, for
        // struct owners, the receiver local.
        fill.OwnField = fields[0];
        fill.Capture = first;
        if (owner.IsValueType) fill.OwnFieldReceiver = source;
        return true;
    }

    private static bool TryGetFillComponent(Instruction store, HashSet<LocalVariable> read,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyDictionary<int, int> addressTaken, out FillComponent component)
    {
        // LastComponentRefusal is reset to "-" on entry and ends as "slotRead", "notSlot", a
        // "value" variant or "width" on refusal.
        component = default;
        LastComponentRefusal = "-";
        if (store.Destination is not LocalVariable slot || read.Contains(slot))
        { LastComponentRefusal = store.Destination is LocalVariable slot2 && read.Contains(slot2) ? "slotRead" : "notSlot"; return false; }
        var producer = store;
        object valueOperand = store.Operands[1];
        // One move back from the stored local is followed. That move then acts as the producer
        // whose width is consulted.
        if (valueOperand is LocalVariable value && definitions.TryGetValue(value, out var load) &&
            load.OpCode == OpCode.Move && load.Operands.Count == 2)
        {
            producer = load;
            valueOperand = load.Operands[1];
        }
        // A component is either a memory read from a root local at its addend, or a copy of a
        // plain stack slot whose address is taken at most once and whose width at producer operand
        // 1 is known.
        if (valueOperand is MemoryOperand { Base: LocalVariable loadRoot, Index: null } source &&
            source.ValueSize > 0)
            component = new FillComponent(loadRoot, null, source.Addend, source.ValueSize);
        else if (valueOperand is LocalVariable copiedRoot && IsPlainStackSlotName(copiedRoot.Register.Name) &&
            TryGetStackOffset(copiedRoot, out int rootOffset) &&
            addressTaken.GetValueOrDefault(rootOffset) <= 1 &&
            widths.TryGetValue((producer, 1), out int rootWidth))
            component = new FillComponent(null, copiedRoot, rootOffset, rootWidth);
        else { LastComponentRefusal = DroppedParameterCensus.Enabled || LayoutProbe.Enabled ? "value:" + (valueOperand?.GetType().Name ?? "null") : "value"; return false; }

        // The loaded extent must be exactly the stored extent, or this is not a component copy.
        if (widths.TryGetValue((store, 0), out int width) && width != component.Width)
        {
            if (component.Root != null && width > 0 && width < component.Width)
            {
                component = new FillComponent(component.Root, null, component.Start, width);
                return true;
            }
            LastComponentRefusal = "width";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rewrites covered stores to move from the backing local into the recovered local.
    /// </summary>
    private static bool ClaimBufferStores(MethodAnalysisContext method,
        Dictionary<(int Offset, string Struct), StackBuffer> buffers,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyList<FrameFill> fills, ICollection<Instruction>? claimedFrameStores,
        List<ClaimedFill> fillLocals, bool lateArgumentFills = false)
    {
        bool changed = false;

        foreach (var fill in fills)
        {
            // Late passes only take single-store fills from a parameter whose slot is not reused.
            if (lateArgumentFills &&
                (fill.Stores.Count != 1 || fill.SlotReused || fill.Source.ParameterIndex < 0)) continue;
            // A fill counts as already published when any contained lane is not intact, for
            // call-result copies, or is not a stored view, for other fills. Such fills are not
            // claimed here.
            bool litAlreadyPublished = fill.ContainedLanes is { } lanes &&
                lanes.Any(lane => fill.CopiesCallResult ? !lane.IsIntact : !lane.IsStoredView);
            bool components = !litAlreadyPublished && fill.Stores.TrueForAll(IsIntactStore);
            var buffer = components ? FindBuffer(buffers, fill) : null;
            object? copiedValue = null;
            // Claiming needs all stores intact and a matching buffer. If capture transport rows
            // exist, their snapshot consumers must be live. A copied value must also be found, and
            // it is assigned only when the earlier conditions hold.
            bool publish = components && buffer != null &&
                (fill.CaptureTransport == null ||
                    SpillSnapshotConsumersAreLive(method, fill, buffer.Type, buffer.Local, definitions)) &&
                (copiedValue = FindCopiedValue(method, buffer, fill, definitions, buffers)) != null;
            if (!publish)
            {
                NoteComposed("claim-copy:" + (!components ? "not-intact"
                    : FindBuffer(buffers, fill) == null ? "no-buffer" : "no-value"));
                var refusals = method.ProbeFillRefusals;
                if (refusals != null)
                    refusals[fill.Offset] = "claim:" + (!components ? "not-intact"
                        : FindBuffer(buffers, fill) == null ? "no-buffer" : "value:" + DescribeFillSource(fill, definitions));
                // Missing-buffer probe notes are written only while the probe is enabled and the
                // stores were intact but no buffer matched.
                if (!(LayoutProbe.Enabled && components) || FindBuffer(buffers, fill) != null) continue;
                LayoutProbe.RecordNote("nobuffer", new[]
                {
                    DescribeMissingBuffer(method, buffers, definitions, fill), fill.Size.ToString(),
                    DescribeFillSource(fill, definitions), lateArgumentFills ? "late" : "main",
                    method.DeclaringType?.DeclaringAssembly.Definition?.AssemblyName.Name ?? "-",
                    method.DeclaringType?.Name ?? "-", method.Name
                });
                continue;
            }
            // If the contained local is loaded before this rewrite, a snapshot taken at the load
            // is used instead. When no snapshot can be made, the fill is skipped with nothing
            // changed.
            if (copiedValue is LocalVariable contained && LoadedBeforeRewrite(method, fill, contained, definitions))
            {
                var owned = SnapshotAtLoad(method, fill, contained, buffer, definitions);
                if (owned == null) continue;
                copiedValue = owned;
            }
            var target = buffer.Local;
            // A reused slot gets a separate local for each claim, numbered from the claims so far.
            // For example, a slot "buf" with two earlier claims becomes "buf_3".
            if (fill.SlotReused)
                target = AddLocal(method, $"{buffer.Local.Register.Name}_{fillLocals.Count + 1}", buffer.Type);
            fillLocals.Add(new ClaimedFill(fill.Offset, buffer.Type, fill.SparedStores.Max(i => i.Index), target,
                fill.Capture != null, fill));
            NoteComposed("claim-copy:claimed");
            // Retarget the first store at the recovered local and reuse it as the value move;
            // NOP the rest.
            fill.Stores[0].Operands[0] = target;
            fill.Stores[0].Operands[1] = copiedValue;
            claimedFrameStores?.Add(fill.Stores[0]);
            for (int i = 1; i < fill.Stores.Count; i++)
            {
                fill.Stores[i].OpCode = OpCode.Nop;
                fill.Stores[i].Operands = new List<object>();
            }
            // Transport rows other than the capture are emptied, since the rewritten first store
            // now carries the value.
            if (fill.CaptureTransport != null)
                foreach (var transport in fill.CaptureTransport)
                    if (transport != fill.Capture)
                    {
                        transport.OpCode = OpCode.Nop;
                        transport.Operands = new List<object>();
                    }
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// This overload discards the out result of the full overload.
    /// </summary>
    private static LocalVariable? SelectFillLocal(MethodAnalysisContext method, List<ClaimedFill> fills,
        int offset, TypeAnalysisContext? type, Instruction use, bool snapshotsOnly = false)
        => SelectFillLocal(method, fills, offset, type, use, out _, snapshotsOnly);
}
