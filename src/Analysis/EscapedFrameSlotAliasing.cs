/*
 * Finds calls that receive the address of a typed stack buffer and turns plain stack slots lying
 * strictly inside that buffer into field references on the buffer's type. Run handles reads. For
 * each escape it walks the blocks reachable from the call, stops at the first interior write and
 * skips blocks entered past one. It renames only slots whose value was assigned before the call,
 * and queues any member copies for insertion once the walk ends. RunStores handles stores made
 * before the call into slots never read anywhere, rewriting or only recording them. Both share
 * CollectEscapes, the stack-slot name parsing and MemberPathAt, while totals and probe rows
 * accumulate across calls until ReportStores prints them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// When the address of a stack buffer is passed to a call, plain <c>stack_</c> slots that lie
/// inside that buffer are really members of it. Reads after the call (and, optionally, stores
/// before it) are rewritten as field references on the buffer.
/// </summary>
public static class EscapedFrameSlotAliasing
{
    /// <summary>
    /// Only the exact value "1" enables rewriting; otherwise TryNameStore still counts and records
    /// spellable stores but leaves their destinations unchanged.
    /// </summary>
    internal static bool RewriteStores = Environment.GetEnvironmentVariable("CPP2IL_ESCSTORE") == "1";
    /// <summary>
    /// Probe rows added by TryNameStore; a concurrent bag keeps rows added from parallel calls, and
    /// ReportStores writes them in no guaranteed order.
    /// </summary>
    private static readonly ConcurrentBag<string> StoreRows = [];
    /// <summary>
    /// Totals across all RunStores calls, updated through Interlocked and read by ReportStores:
    /// found counts unique candidate stores, named counts those TryNameStore accepted, and regions
    /// counts escapes with at least one accepted store.
    /// </summary>
    private static int storesNamed, regionsWithNamedStores, storesFound;

    /// <summary>
    /// Returns whether any operand was replaced; without a control flow graph, dominator info or
    /// any escape it returns false and changes nothing.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } graph || method.DominatorInfo is not { } dominance)
            return false;

        var escapes = CollectEscapes(method, graph);
        if (escapes.Count == 0)
            return false;

        // Both maps record where each local is assigned; a local assigned more than once keeps the
        // last assignment seen in block order.
        var definingBlocks = BuildDefiningBlocks(graph);
        var definitionIndices = BuildDefinitionIndices(graph);

        var renamed = false;
        // Snapshots are inserted after the walk so that instruction indices stay valid during it.
        var snapshots = new List<(Block Block, Instruction Anchor, Instruction Snapshot)>();

        foreach (var escape in escapes)
        {
            // The buffer's definition, if any, must dominate the escaping call.
            if (definingBlocks.TryGetValue(escape.Buffer, out var definingBlock) && !dominance.Dominates(definingBlock, escape.Block))
                continue;

            // The set includes the escape's own block, so instructions after the call there are
            // scanned as well.
            var reachable = Reachable(escape.Block);
            var interiorWrites = InteriorWrites(escape, reachable);
            // Only blocks entered after passing a write are excluded below; a writing block stays
            // in unless a loop leads back to it, and is scanned only up to its first write.
            var reachedByAWrite = ReachedByAWrite(interiorWrites.Keys, reachable);

            foreach (var block in reachable)
            {
                // Entered past an interior write: the slot may hold a new value.
                if (reachedByAWrite.Contains(block))
                    continue;
                // A block not dominated by the buffer's definition can be entered on a path that
                // never assigned the buffer, so it is skipped too.
                if (definingBlocks.TryGetValue(escape.Buffer, out var preHeader) && !dominance.Dominates(preHeader, block))
                    continue;

                // In the escape's block the scan starts after the call; it ends at the first interior write.
                var start = ReferenceEquals(block, escape.Block) ? escape.Index + 1 : 0;
                // end is inclusive, so the operands of the first interior write itself are still
                // examined.
                var end = interiorWrites.TryGetValue(block, out var firstWrite) ? firstWrite : block.Instructions.Count - 1;
                for (var i = start; i <= end; i++)
                {
                    var instruction = block.Instructions[i];
                    if (instruction.OpCode is OpCode.Phi)
                        continue;

                    // Leading operands are not treated as reads: two for Call and IndirectCall,
                    // one for CallVoid, one for any other instruction with a destination;
                    // ValueReads applies the same rule.
                    var operandIndex = instruction.OpCode switch
                    {
                        OpCode.Call or OpCode.IndirectCall => 2,
                        OpCode.CallVoid => 1,
                        _ => instruction.Destination != null ? 1 : 0,
                    };
                    for (var index = operandIndex; index < instruction.Operands.Count; index++)
                    {
                        if (instruction.Operands[index] is not LocalVariable read)
                            continue;
                        // A definition in the call's block must have a lower index than the call,
                        // one in another block must dominate it; a local with no recorded
                        // definition is left alone.
                        if (!StoredBefore(read, escape, definingBlocks, definitionIndices, dominance))
                            continue;
                        // TryRename repeats the stack-slot and bounds checks itself, so any local
                        // passing StoredBefore can be handed to it.
                        renamed |= TryRename(method, instruction, index, escape, block, snapshots);
                    }
                }
            }
        }

        // Each snapshot goes immediately before the instruction whose operand was rewritten.
        foreach (var (block, anchor, snapshot) in snapshots)
            block.Instructions.Insert(block.Instructions.IndexOf(anchor), snapshot);

        return renamed;
    }

    /// <summary>
    /// Logs the store counters and, when a probe path is set, writes the collected store rows
    /// to it as tab-separated values.
    /// </summary>
    public static void ReportStores()
    {
        // The suffix marks runs with RewriteStores off, where the named count covers stores that
        // were only recorded, not rewritten.
        Logger.InfoNewline($"Escaped-frame stores: {storesFound} found, {storesNamed} spellable in {regionsWithNamedStores} regions" + (RewriteStores ? "" : " (rewrite off)"), "EscapedFrameStores");

        var path = Environment.GetEnvironmentVariable("CPP2IL_ESCSTORE_PROBE");
        if (path == null)
            return;
        // The file is overwritten on each call and holds whatever TryNameStore recorded while the
        // same variable was set.
        using var writer = new StreamWriter(path);
        writer.WriteLine("method\tregionType\tregionSize\tmemberOffset\twidth\tmember");
        foreach (var row in StoreRows)
            writer.WriteLine(row);
    }

    /// <summary>
    /// Returns true once any store is accepted, even when RewriteStores is off and no destination
    /// actually changed.
    /// </summary>
    public static bool RunStores(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } graph || method.DominatorInfo is not { } dominance)
            return false;

        var escapes = CollectEscapes(method, graph);
        if (escapes.Count == 0)
            return false;

        var definingBlocks = BuildDefiningBlocks(graph);
        var positions = BuildPositions(graph);
        // Computed once per method: every local appearing as a read operand, used to discard
        // stores whose value is consumed anywhere.
        var valueRead = ValueReads(graph);
        var renamed = false;

        foreach (var escape in escapes)
        {
            if (definingBlocks.TryGetValue(escape.Buffer, out var definingBlock) && !dominance.Dominates(definingBlock, escape.Block))
                continue;

            // Maps each interior offset to its single store before the call; a null value marks an
            // offset stored more than once, which stays unnamed.
            var stackStores = new Dictionary<int, Instruction?>();
            foreach (var block in graph.Blocks)
                foreach (var instruction in block.Instructions)
                {
                    if (instruction.OpCode != OpCode.Move)
                        continue;
                    if (instruction.Destination is not LocalVariable destination)
                        continue;
                    // Slots that are read anywhere in the function are left alone.
                    if (valueRead.Contains(destination))
                        continue;
                    if (!IsPlainStackSlot(destination.Register.Name) || !TryGetStackOffset(destination.Register.Name, out var offset))
                        continue;
                    // Strict bounds: with the buffer at -64 and size 24, offsets -63 through -41
                    // qualify, while -64 and -40 do not.
                    if (offset <= escape.Offset || offset >= escape.Offset + escape.Size)
                        continue;
                    // Precedes accepts an earlier index in the call's block or a block dominating
                    // the call's block.
                    if (!positions.TryGetValue(instruction, out var at) || !Precedes(at, escape, dominance))
                        continue;
                    // A second store at an offset flips the entry to null, and any further store
                    // keeps it null because the key then exists.
                    stackStores[offset] = stackStores.ContainsKey(offset) ? null : instruction;
                }

            // Offsets marked null are not counted as found.
            Interlocked.Add(ref storesFound, stackStores.Count(entry => entry.Value != null));
            var named = 0;
            foreach (var (offset, store) in stackStores)
            {
                // The member offset is relative to the buffer start: buffer at -64 and a store to
                // stack_-30 (-48) give 16.
                if (store != null && TryNameStore(method, store, offset - escape.Offset, escape))
                {
                    named++;
                    renamed = true;
                }
            }

            // An escape counts as one region however many of its stores were named.
            if (named != 0)
            {
                Interlocked.Add(ref storesNamed, named);
                Interlocked.Increment(ref regionsWithNamedStores);
            }
        }

        return renamed;
    }

    /// <summary>
    /// Unlike the read walk in Run, phi instructions are included here.
    /// </summary>
    private static HashSet<LocalVariable> ValueReads(ISILControlFlowGraph graph)
    {
        var reads = new HashSet<LocalVariable>();
        foreach (var block in graph.Blocks)
            foreach (var instruction in block.Instructions)
            {
                var operandIndex = instruction.OpCode switch
                {
                    OpCode.Call or OpCode.IndirectCall => 2,
                    OpCode.CallVoid => 1,
                    _ => instruction.Destination != null ? 1 : 0,
                };
                for (var index = operandIndex; index < instruction.Operands.Count; index++)
                    if (instruction.Operands[index] is LocalVariable read)
                        reads.Add(read);
            }
        return reads;
    }

    /// <summary>
    /// By index when the store shares the call's block, otherwise by dominance of the store's block
    /// over the call's block.
    /// </summary>
    private static bool Precedes((Block Block, int Index) at, Escape escape, DominatorInfo dominance)
        => ReferenceEquals(at.Block, escape.Block) ? at.Index < escape.Index : dominance.Dominates(at.Block, escape.Block);

    /// <summary>
    /// Accepts a store only when its path is non-empty, spellable and writable at every step;
    /// acceptance records a probe row when probing is on and rewrites the destination only when
    /// RewriteStores is set.
    /// </summary>
    private static bool TryNameStore(MethodAnalysisContext method, Instruction store, int memberOffset, Escape escape)
    {
        // A missing width entry leaves width at 0, which MemberPathAt treats as an unknown access
        // width.
        method.FrameAccessWidths.TryGetValue((store, 0), out var width);
        var path = MemberPathAt(escape.Buffer.Type, memberOffset, width, method);
        if (path is not { Count: > 0 } || !Spellable(path, method) || !path.All(step => Writable(step, method)))
            return false;

        if (Environment.GetEnvironmentVariable("CPP2IL_ESCSTORE_PROBE") != null)
            StoreRows.Add(string.Join("\t", [method.FullName, escape.Buffer.Type.FullName, escape.Size, memberOffset, width, string.Join(".", path.Select(p => p.Name))]));

        if (!RewriteStores)
            return true;

        FieldReference? destination = null;
        // Each new reference takes the previous one as its last argument, so after the loop
        // destination is the reference for the final step, carrying the earlier ones.
        foreach (var step in path)
            destination = new FieldReference(step, escape.Buffer, memberOffset, destination);
        // path is non-empty here, so destination was assigned at least once.
        destination!.ResolvedAgainst = escape.Buffer.Type;
        store.Destination = destination;
        return true;
    }

    /// <summary>
    /// Records each instruction's block and index before any rewriting moves instructions.
    /// </summary>
    private static Dictionary<Instruction, (Block Block, int Index)> BuildPositions(ISILControlFlowGraph graph)
    {
        var positions = new Dictionary<Instruction, (Block, int)>();
        foreach (var block in graph.Blocks)
            for (var i = 0; i < block.Instructions.Count; i++)
                positions[block.Instructions[i]] = (block, i);
        return positions;
    }

    /// <summary>
    /// Returns false for a local the graph never assigns.
    /// </summary>
    private static bool StoredBefore(LocalVariable read, Escape escape, IReadOnlyDictionary<LocalVariable, Block> definingBlock, IReadOnlyDictionary<LocalVariable, int> definitionIndex, DominatorInfo dominance)
    {
        if (!definingBlock.TryGetValue(read, out var defBlock))
            return false;
        return ReferenceEquals(defBlock, escape.Block) ? definitionIndex[read] < escape.Index : dominance.Dominates(defBlock, escape.Block);
    }

    /// <summary>
    /// Replaces one local operand with a field reference into the buffer when the slot lies
    /// strictly inside it and a member path exists. If the path cannot be spelled from this method,
    /// it may instead copy the root member into a new local through a queued Move and spell the
    /// rest against that local.
    /// </summary>
    private static bool TryRename(MethodAnalysisContext method, Instruction instruction, int operandIndex, Escape escape, Block block, List<(Block, Instruction, Instruction)> snapshots)
    {
        if (instruction.Operands[operandIndex] is not LocalVariable stackSlot)
            return false;
        if (!IsPlainStackSlot(stackSlot.Register.Name))
            return false;
        if (!TryGetStackOffset(stackSlot.Register.Name, out var slotOffset))
            return false;
        if (slotOffset <= escape.Offset || slotOffset >= escape.Offset + escape.Size)
            return false;

        // E.g. buffer stack_-40 parses to -64 and slot stack_-30 to -48, giving member offset 16.
        var memberOffset = slotOffset - escape.Offset;
        // Widths are keyed by instruction and operand index, so the same slot can resolve to
        // different members at different uses.
        method.FrameAccessWidths.TryGetValue((instruction, operandIndex), out var width);
        var path = MemberPathAt(escape.Buffer.Type, memberOffset, width, method);
        if (path is not { Count: > 0 })
            return false;

        var base_ = escape.Buffer;

        if (!Spellable(path, method))
        {
            // The root member is not reachable from here: copy it into a new local first and
            // spell the rest of the path against that local.
            if (path.Count < 3)
                return false;
            // With at least three steps and every step after the root reachable, the remaining
            // path satisfies Spellable whether it has two steps or more.
            if (!path.Skip(1).All(step => Reachable(step, method)))
                return false;

            var owner = path[0];
            // The name uses the current count of locals, so hoisted members get distinct names as
            // long as locals are only appended.
            var promoted = method.Locals.Count;
            var name = "escaped_member_" + promoted;
            base_ = new LocalVariable(name, new Register(null, name, -1), owner.FieldType);
            method.Locals.Add(base_);

            // A concrete generic field takes its offset from the instantiated layout.
            var storedOffset = owner is ConcreteGenericFieldAnalysisContext concrete
                ? GenericFieldLayout.Get(escape.Buffer.Type).Fields
                    .Single(p => ReferenceEquals(p.DefinitionField, concrete.BaseFieldContext)).Offset
                : owner.Offset;
            // The copy reads the root member out of the buffer and is queued with the rewritten
            // instruction as its anchor.
            snapshots.Add((block, instruction, new Instruction(instruction.Index, OpCode.Move, base_,
                new FieldReference(owner, escape.Buffer, storedOffset) { ResolvedAgainst = escape.Buffer.Type })));
            // Later offsets become relative to the hoisted member: member offset 16 with the root
            // stored at 8 leaves 8.
            memberOffset -= storedOffset;
            path = path.Skip(1).ToArray();
        }

        // Unhoisted paths are built against the buffer, hoisted ones against the new local, and
        // ResolvedAgainst follows whichever base_ is used.
        FieldReference? destination = null;
        foreach (var step in path)
            destination = new FieldReference(step, base_, memberOffset, destination);
        destination!.ResolvedAgainst = base_.Type;
        instruction.Operands[operandIndex] = destination;
        return true;
    }

    /// <summary>
    /// Maps an offset inside type and an access width to a field path, or null when nothing fits;
    /// width 0 means no recorded width.
    /// </summary>
    internal static IReadOnlyList<FieldAnalysisContext>? MemberPathAt(TypeAnalysisContext type, int offset, int width, MethodAnalysisContext method)
    {
        // An exact declared field that is not a block buffer is the path only if the access fits it.
        var exact = MetadataResolver.FindFieldAtOffset(type, offset, followNestedStructs: false);
        // A non-buffer field at exactly this offset decides the result alone: it is used if the
        // access fits and otherwise null is returned, with no nested search.
        if (exact != null && !ValueTypeStackBufferRecovery.IsBlockBufferType(exact.FieldType))
            return MetadataResolver.AccessFitsField(exact, width, method) ? [exact] : null;
        // A buffer-typed field at this offset is taken whole when the width equals its estimated
        // size; otherwise the search goes into nested fields.
        if (exact != null && width > 0 && MetadataResolver.EstimateStructSize(exact.FieldType, method.AppContext.Binary.PointerSizeBytes) == width)
            return [exact];

        // Otherwise descend into nested fields, first at the access width.
        if (width > 0 && MetadataResolver.TryFindNestedFieldAtOffset(type, offset, width, method, out var containing))
            return Trimmed(containing);

        // Finally, any nested field that covers the offset.
        return !MetadataResolver.TryFindNestedFieldAtOffset(type, offset, 1, method, out containing) ? null : Trimmed(containing);
    }

    /// <summary>
    /// A single step is always spellable; otherwise the last step must be reachable, and for
    /// paths longer than two steps the first one too.
    /// </summary>
    internal static bool Spellable(IReadOnlyList<FieldAnalysisContext> path, MethodAnalysisContext method)
        => path.Count == 1 || (Reachable(path[^1], method) && (path.Count == 2 || Reachable(path[0], method)));

    /// <summary>
    /// Stores need a public field or one declared by the analysed method's own type.
    /// </summary>
    private static bool Writable(FieldAnalysisContext field, MethodAnalysisContext method)
        => field.Visibility == System.Reflection.FieldAttributes.Public || ReferenceEquals(field.DeclaringType, method.DeclaringType);

    /// <summary>
    /// The same test as Writable, applied to read paths in Spellable and to the steps after a
    /// hoisted root.
    /// </summary>
    private static bool Reachable(FieldAnalysisContext field, MethodAnalysisContext method)
        => field.Visibility == System.Reflection.FieldAttributes.Public || ReferenceEquals(field.DeclaringType, method.DeclaringType);

    /// <summary>
    /// Cuts the path after the last entry whose preceding entry's type is not a single-value type.
    /// </summary>
    private static IReadOnlyList<FieldAnalysisContext> Trimmed(IReadOnlyList<FieldAnalysisContext> path)
    {
        // Trailing descents into single-value types are dropped.
        var end = path.Count;
        // E.g. for [A, B, C] where B's type is single-value, end drops to 2 and [A, B] is
        // returned; if A's type is single-value too, only [A] remains, and the first entry is
        // never dropped.
        while (end > 1 && ValueTypeStackBufferRecovery.IsSingleValueType(path[end - 2].FieldType))
            end--;

        // An untouched path is returned as the same list.
        return end == path.Count ? path : [.. path.Take(end)];
    }

    /// <summary>
    /// One call receiving the buffer's address: Offset is the parsed stack offset of the buffer
    /// slot, Size its estimated struct size, and Block with Index locate the call.
    /// </summary>
    private sealed class Escape(int offset, int size, LocalVariable buffer, Block block, int index)
    {
        public readonly int Offset = offset;
        public readonly int Size = size;
        public readonly LocalVariable Buffer = buffer;
        public readonly Block Block = block;
        public readonly int Index = index;
    }

    /// <summary>
    /// Scans every call for address-of operands on typed plain stack slots whose type is a block
    /// buffer larger than a pointer, then drops escapes that overlap one at another offset.
    /// </summary>
    private static List<Escape> CollectEscapes(MethodAnalysisContext method, ISILControlFlowGraph graph)
    {
        var escapes = new List<Escape>();
        var ptrSize = method.AppContext.Binary.PointerSizeBytes;

        foreach (var block in graph.Blocks)
        {
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var instruction = block.Instructions[i];
                if (instruction.OpCode is not (OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall))
                    continue;

                foreach (var operand in instruction.Operands)
                {
                    // Only the address of a typed stack slot passed to the call counts as an escape.
                    if (operand is not AddressOfOperand { Value: LocalVariable { Type: { } type } buffer })
                        continue;
                    if (!IsPlainStackSlot(buffer.Register.Name) || !TryGetStackOffset(buffer.Register.Name, out var loadOffset))
                        continue;
                    if (!ValueTypeStackBufferRecovery.IsBlockBufferType(type))
                        continue;

                    var size = MetadataResolver.EstimateStructSize(type, ptrSize);
                    // With 8-byte pointers a 16-byte buffer qualifies and an 8-byte one does not.
                    if (size <= ptrSize)
                        continue;

                    escapes.Add(new Escape(loadOffset, size, buffer, block, i));
                }
            }
        }

        // An escape overlapping another one that starts at a different offset is dropped.
        var all = escapes.ToArray();
        // Comparison runs against the original list, including entries already removed, so both
        // escapes in an overlapping pair are dropped; escapes at the same offset, such as one
        // buffer passed to two calls, do not remove each other.
        for (var i = escapes.Count - 1; i >= 0; i--)
        {
            foreach (var other in all)
            {
                if (ReferenceEquals(other, escapes[i]) || other.Offset == escapes[i].Offset)
                    continue;
                // Half-open ranges: [-64, -40) and [-48, -24) overlap, while [-64, -48) and [-48,
                // -32) only touch and both stay.
                if (other.Offset < escapes[i].Offset + escapes[i].Size && escapes[i].Offset < other.Offset + other.Size)
                {
                    escapes.RemoveAt(i);
                    break;
                }
            }
        }

        return escapes;
    }

    /// <summary>
    /// Blocks reachable from the escape in which an interior slot of the buffer is written,
    /// mapped to the index of the first such write.
    /// </summary>
    private static Dictionary<Block, int> InteriorWrites(Escape escape, HashSet<Block> reachable)
    {
        // Only the first interior write per block is recorded, under the same strict bounds that
        // TryRename uses.
        var writes = new Dictionary<Block, int>();
        foreach (var block in reachable)
        {
            // In the escape's own block, writes before the call do not count.
            var start = ReferenceEquals(block, escape.Block) ? escape.Index + 1 : 0;
            for (var i = start; i < block.Instructions.Count; i++)
            {
                if (block.Instructions[i].Destination is not LocalVariable dest)
                    continue;
                if (!IsPlainStackSlot(dest.Register.Name) || !TryGetStackOffset(dest.Register.Name, out var destOffset))
                    continue;
                if (destOffset <= escape.Offset || destOffset >= escape.Offset + escape.Size)
                    continue;
                writes[block] = i;
                break;
            }
        }

        return writes;
    }

    /// <summary>
    /// Blocks paths can still enter past a write: its successors and everything they reach.
    /// </summary>
    private static HashSet<Block> ReachedByAWrite(IEnumerable<Block> writers, HashSet<Block> reachable)
    {
        // Seeds are the writers' successors rather than the writers, and the walk never leaves the
        // reachable set.
        var covered = new HashSet<Block>();
        var work = new Stack<Block>();
        foreach (var writer in writers)
            foreach (var successor in writer.Successors)
                if (reachable.Contains(successor) && covered.Add(successor))
                    work.Push(successor);

        while (work.Count > 0)
            foreach (var successor in work.Pop().Successors)
                if (reachable.Contains(successor) && covered.Add(successor))
                    work.Push(successor);

        return covered;
    }

    /// <summary>
    /// Depth-first walk over successors; the start block is always included.
    /// </summary>
    private static HashSet<Block> Reachable(Block start)
    {
        var reachable = new HashSet<Block> { start };
        var work = new Stack<Block>();
        work.Push(start);
        while (work.Count > 0)
        {
            var block = work.Pop();
            foreach (var successor in block.Successors)
                if (reachable.Add(successor))
                    work.Push(successor);
        }

        return reachable;
    }

    /// <summary>
    /// A local that is never a destination is absent, which Run and StoredBefore treat as having no
    /// definition.
    /// </summary>
    private static Dictionary<LocalVariable, Block> BuildDefiningBlocks(ISILControlFlowGraph graph)
    {
        var definingBlock = new Dictionary<LocalVariable, Block>();
        foreach (var block in graph.Blocks)
            foreach (var instruction in block.Instructions)
                if (instruction.Destination is LocalVariable defined)
                    definingBlock[defined] = block;
        return definingBlock;
    }

    private static Dictionary<LocalVariable, int> BuildDefinitionIndices(ISILControlFlowGraph graph)
    {
        var definitionIndex = new Dictionary<LocalVariable, int>();
        foreach (var block in graph.Blocks)
            for (var i = 0; i < block.Instructions.Count; i++)
                if (block.Instructions[i].Destination is LocalVariable defined)
                    definitionIndex[defined] = i;
        return definitionIndex;
    }

    /// <summary>
    /// Accepts names like stack_40 or stack_-40 and rejects null or any name with another
    /// underscore after the prefix.
    /// </summary>
    private static bool IsPlainStackSlot(string name) => name is not null && name.StartsWith("stack_", StringComparison.Ordinal) && name.IndexOf('_', "stack_".Length) < 0;

    /// <summary>
    /// Callers check IsPlainStackSlot first, which guarantees the six-character prefix sliced off
    /// below.
    /// </summary>
    private static bool TryGetStackOffset(string name, out int offset)
    {
        var body = name[6..];
        var negative = body.StartsWith("-", StringComparison.Ordinal);
        if (negative)
            body = body[1..];
        // The body is hexadecimal: stack_-40 yields -64 and stack_1c yields 28; HexNumber permits
        // no sign, hence the manual minus handling.
        if (!int.TryParse(body, NumberStyles.HexNumber, null, out offset))
            return false;
        if (negative)
            offset = -offset;
        return true;
    }
}
