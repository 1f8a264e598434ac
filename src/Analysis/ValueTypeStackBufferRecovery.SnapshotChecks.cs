/*
 * Checks whether a stack region filled with a value type's bytes still holds those bytes where a
 * later instruction uses it. SelectFillLocal picks the latest matching claimed fill before a use.
 * It rejects plain fills that RewrittenBeforeUse finds overwritten, and snapshots that
 * SnapshotReachesUse cannot prove. Both checks walk the control-flow graph backwards from the use
 * over the fill's recorded native frame writes. CopiedBytes, CopyRoot and StableRoots trace where
 * a stored value was copied from, so a write that repeats the same source bytes is not counted as
 * a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Returns the local of the fill with the greatest FilledAt among fills at this offset and type
    /// name that complete before the use. An overwritten plain fill is skipped and only sets
    /// rewritten, so a null result can mean either no fill or a clobbered one. With snapshotsOnly,
    /// plain fills are ignored.
    /// </summary>
    private static LocalVariable? SelectFillLocal(MethodAnalysisContext method, List<ClaimedFill> fills, int offset, TypeAnalysisContext type, Instruction use, out bool rewritten, bool snapshotsOnly = false)
    {
        rewritten = false;
        // An empty list, or a use with a negative index, has no earlier fill to choose.
        if (fills.Count == 0 || use.Index < 0)
            return null;
        ClaimedFill? best = null;
        foreach (var claimed in fills)
            if (claimed.Offset == offset && claimed.Type.FullName == type.FullName && claimed.FilledAt < use.Index && (!snapshotsOnly || claimed.Snapshot) && (!claimed.Snapshot || (SameSnapshotType(claimed.Type, type) && SnapshotReachesUse(method, claimed, use))))
                if (!claimed.Snapshot && RewrittenBeforeUse(method, claimed, use))
                    rewritten = true;
                else if (best == null || claimed.FilledAt > best.FilledAt)
                    best = claimed;
        return best?.Local;
    }
    /// <summary>
    /// Walks predecessors back from the use with a per-byte mask of the fill's bytes not yet
    /// accounted for. The first foreign write that touches an open byte means the use may see other
    /// data. A byte closed by a nearer write hides farther writes to it on that path.
    /// </summary>
    private static bool RewrittenBeforeUse(MethodAnalysisContext method, ClaimedFill claimed, Instruction use)
    {
        if (claimed.Proof is not { NativeWrites: { } writes } fill || method.ControlFlowGraph.Blocks.FirstOrDefault(block => block.Instructions.Contains(use)) is not { } useBlock)
            return false;
        var graph = method.ControlFlowGraph;
        // Maps each instruction in the graph to its block, so writes whose instruction is no
        // longer in the graph are dropped.
        var present = graph.Blocks.SelectMany(block => block.Instructions.Select(row => (row, block))).ToDictionary(pair => pair.row, pair => pair.block);
        // Writes in a block are ordered latest first, so the write nearest the use closes bytes
        // before earlier ones are tested.
        var byBlock = writes.Where(write => present.TryGetValue(write.Instruction, out _)).GroupBy(write => present[write.Instruction]).ToDictionary(group => group.Key, group => group.OrderByDescending(write => write.Index).ToList());
        var spared = fill.SparedStores.ToHashSet();
        var stores = writes.Where(write => spared.Contains(write.Instruction)).ToList();
        var pending = new Stack<(Block Block, int End, bool[] Open)>();
        // A block is revisited only with a different open mask, which bounds the walk through
        // loops; the mask is hashed as a string of 1s and 0s.
        var seen = new HashSet<(Block, string)>();
        // Only the use's own block is cut off at the use; predecessors are scanned whole through
        // int.MaxValue.
        pending.Push((useBlock, use.Index, Enumerable.Repeat(true, fill.Size).ToArray()));
        while (pending.TryPop(out var state))
            if (seen.Add((state.Block, new string(state.Open.Select(n => n ? '1' : '0').ToArray()))))
            {
                // Cloned because the incoming mask is shared by every predecessor state pushed
                // from the same block.
                var open = (bool[])state.Open.Clone();
                foreach (var write in byBlock.GetValueOrDefault(state.Block) ?? [])
                    if (write.Index < state.End)
                    {
                        // Clamps the write to the fill, relative to the fill's start. Fill at 0x20
                        // size 8 and write at 0x24 width 8 give from 4, to 8. A write outside the
                        // fill gives to <= from and touches no byte.
                        int from = Math.Max(write.Offset, fill.Offset) - fill.Offset, to = Math.Min(write.Offset + write.Width, fill.Offset + fill.Size) - fill.Offset;
                        // The fill's own stores and writes copying identical bytes are not
                        // rewrites, but they still close the bytes they cover.
                        if (!spared.Contains(write.Instruction) && !CopiesSameBytes(write, stores) && Enumerable.Range(from, Math.Max(0, to - from)).Any(b => open[b]))
                            return true;
                        for (int position = from; position < to; position++)
                            open[position] = false;
                        if (!open.Contains(true))
                            break;
                    }
                // Predecessors are followed only while some byte is still open.
                if (open.Contains(true))
                    foreach (var pred in state.Block.Predecessors)
                        pending.Push((pred, int.MaxValue, open));
            }
        return false;
    }
    /// <summary>
    /// True when the write copies from a source that one of the fill's own stores also copies from,
    /// at the matching displacement. Own store at 0x20 width 16 from (p, 0), write at 0x28 width 8
    /// from (p, 8): 8 - 0 equals 0x28 - 0x20 and the range fits inside.
    /// </summary>
    private static bool CopiesSameBytes(NativeFrameWrite write, List<NativeFrameWrite> own) => write.Copied is { } copied && own.Any(store => store.Copied is { } source && ReferenceEquals(source.Local, copied.Local) && store.Offset <= write.Offset && write.Offset + write.Width <= store.Offset + store.Width && copied.Addend - source.Addend == write.Offset - store.Offset);
    /// <summary>
    /// For a load from [frame + addend] whose frame root is stable, returns that root and the
    /// addend; otherwise returns the stored local's root with addend 0. Stores with a conversion,
    /// an extension or a non-local source yield null.
    /// </summary>
    private static (LocalVariable Local, long Addend)? CopiedBytes(Instruction store, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> stable)
    {
        if (store.Operands.Count != 2 || store.NumericConversion != null || store.WidthExtension != null || store.Operands[1] is not LocalVariable source)
            return null;
        if (definitions.TryGetValue(source, out var move) && move is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } && move.Operands[1] is MemoryOperand { Base: LocalVariable { } frame, Index: null } operand && stable.Contains(CopyRoot(frame, definitions)))
            return (CopyRoot(frame, definitions), operand.Addend);
        return (CopyRoot(source, definitions), 0);
    }
    /// <summary>
    /// Follows plain local-to-local moves back at most eight steps and returns the last local
    /// reached.
    /// </summary>
    private static LocalVariable CopyRoot(LocalVariable local, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        for (int depth = 0; depth < 8 && definitions.TryGetValue(local, out var instruction) && instruction is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } && instruction.Operands[1] is LocalVariable next; depth++)
            local = next;
        return local;
    }
    /// <summary>
    /// Value-type parameters other than this, not by-ref or pointer, never written through and
    /// never passed to a call. CopiedBytes follows a memory load only when its frame root is in
    /// this set.
    /// </summary>
    private static HashSet<LocalVariable> StableRoots(MethodAnalysisContext method, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var stable = method.Locals.Where(local => !local.IsThis && local.ParameterIndex >= 0 && local.ParameterIndex < method.Parameters.Count && method.Parameters[local.ParameterIndex].ParameterType is { IsValueType: true } type && type is not ByRefTypeAnalysisContext && type is not PointerTypeAnalysisContext).ToHashSet();
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            if (instruction.Destination is MemoryOperand { Base: LocalVariable local } && local != null)
                stable.Remove(CopyRoot(local, definitions));
            // Operands after the first, which is the call target, are the arguments; any root
            // passed to a call leaves the set.
            if (instruction.IsCall)
                foreach (var argument in instruction.Operands.Skip(1).OfType<LocalVariable>())
                    stable.Remove(CopyRoot(argument, definitions));
        }
        return stable;
    }
    internal static bool SameSnapshotType(TypeAnalysisContext left, TypeAnalysisContext right)
    {
        if (ReferenceEquals(left, right))
            return true;
        // Types from different assemblies never match, even if their names agree.
        if (!ReferenceEquals(left.DeclaringAssembly, right.DeclaringAssembly))
            return false;
        // Generic instances match when their generic types and every argument pair match
        // recursively; a generic instance never matches a non-generic type.
        if (left is GenericInstanceTypeAnalysisContext leftGeneric)
            return right is GenericInstanceTypeAnalysisContext rightGeneric && SameSnapshotType(leftGeneric.GenericType, rightGeneric.GenericType) && leftGeneric.GenericArguments.Count == rightGeneric.GenericArguments.Count && leftGeneric.GenericArguments.Zip(rightGeneric.GenericArguments, SameSnapshotType).All(equal => equal);
        if (left is GenericInstanceTypeAnalysisContext || right is GenericInstanceTypeAnalysisContext)
            return false;
        // Otherwise both must share the same non-null definition.
        return left.Definition is { } definition && ReferenceEquals(definition, right.Definition);
    }
    /// <summary>Accept a return-buffer proof only when the same initialised object can reach every observed live snapshot use.</summary>
    private static bool SpillSnapshotConsumersAreLive(MethodAnalysisContext method, FrameFill fill, TypeAnalysisContext type, LocalVariable local, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // The snapshot counts as filled at its last spared store.
        var claimed = new ClaimedFill(fill.Offset, type, fill.SparedStores.Max(i => i.Index), local, true, fill);
        var proven = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(method.ControlFlowGraph.Instructions.ToList());
        bool live = false;
        // Every later call taking a value of this type from the fill's offset must be reached by
        // the snapshot; with no such call the result is false.
        foreach (var use in method.ControlFlowGraph.Instructions)
            if (use.IsCall && use.Index > claimed.FilledAt)
                for (int operand = 0; operand < use.Operands.Count; operand++)
                    if (TryGetExpectedValueType(use, operand, out var expected, proven) && SameSnapshotType(expected, type) && TryGetStackLocation(use.Operands[operand], definitions, out var offset) && offset == fill.Offset)
                    {
                        live = true;
                        if (!SnapshotReachesUse(method, claimed, use))
                            return false;
                    }
        return live;
    }
    /// <summary>A snapshot is usable only when the store completing it comes before the use on every path and no path back from the use meets another write over its bytes.</summary>
    private static bool SnapshotReachesUse(MethodAnalysisContext method, ClaimedFill claimed, Instruction use)
    {
        if (claimed.Proof is not { NativeWrites: { } writes } fill)
            return false;
        var graph = method.ControlFlowGraph;
        // The snapshot is complete only at its latest spared store.
        var completed = fill.SparedStores.OrderByDescending(i => i.Index).First();
        var startBlock = graph.Blocks.FirstOrDefault(block => block.Instructions.Contains(completed));
        var useBlock = graph.Blocks.FirstOrDefault(block => block.Instructions.Contains(use));
        bool Overlaps(NativeFrameWrite write) => write.Width > 0 && write.Offset < fill.Offset + fill.Size && fill.Offset < write.Offset + write.Width;
        // In one block the completing store must come before the use; across blocks its block must
        // dominate the use's block.
        if (startBlock == null || useBlock == null || (ReferenceEquals(startBlock, useBlock) ? startBlock.Instructions.IndexOf(completed) >= startBlock.Instructions.IndexOf(use) : !DominatorInfo.ForDominanceQueries(graph).Dominates(startBlock, useBlock)))
            return false;
        var present = graph.Blocks.SelectMany(b => b.Instructions.Select(i => (i, b))).ToDictionary(x => x.i, x => x.b);
        var seen = new HashSet<(Block, int)>();
        var pending = new Stack<(Block Block, int End)>();
        pending.Push((useBlock, use.Index));
        while (pending.TryPop(out var state))
            if (seen.Add(state))
            {
                // In the completing store's block only writes after completion count, and the walk
                // goes no further back from there.
                bool first = ReferenceEquals(state.Block, startBlock) && claimed.FilledAt < state.End;
                foreach (var write in writes)
                    if (Overlaps(write) && write.Index < state.End && (!first || write.Index > claimed.FilledAt))
                    {
                        // A write outside the graph cannot be placed, so the snapshot is rejected.
                        if (!present.TryGetValue(write.Instruction, out var writer))
                            return false;
                        // Overlapping writes in other blocks are judged when those blocks are
                        // visited.
                        if (ReferenceEquals(writer, state.Block))
                            return false;
                    }
                if (!first)
                    foreach (var pred in state.Block.Predecessors)
                        pending.Push((pred, int.MaxValue));
            }
        return true;
    }
    /// <summary>
    /// Only the opcode and operand count are checked, not conversions or extensions.
    /// </summary>
    private static bool IsIntactStore(Instruction store) => store.OpCode == OpCode.Move && store.Operands.Count == 2;
}
