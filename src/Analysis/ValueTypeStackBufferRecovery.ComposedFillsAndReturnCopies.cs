using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Reconstructs native whole-record writers from independent frame stores before they escape.
/// </summary>
public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Tiles the window's consecutive frame stores starting at <paramref name="offset"/> into one record whose extent the terminator takes as an argument,
    /// leaving the reason in <see cref="LastComposedRefusal"/> when it declines.
    /// </summary>
    private static ComposedFill? TryBuildComposedFill(
        List<(int Offset, Instruction Store)> window, int seed, Instruction? terminator,
        MethodAnalysisContext method, HashSet<LocalVariable> valueRead,
        IReadOnlyDictionary<(Instruction Store, int Segment), int> widths, int offset)
    {
        NoteComposed("survey:seen");
        LastComposedRefusal = "-";
        if (seed >= window.Count || window[seed].Offset != offset)
        {
            NoteComposed("survey:seed-not-at-offset");
            LastComposedRefusal = "seed-not-at-offset";
            return null;
        }

        var indexAt = new Dictionary<int, int>();
        for (var i = 0; i < window.Count; i++)
            indexAt[window[i].Offset] = i;
        var tiles = new List<(Instruction Store, int Offset, int Size)>();
        var indices = new List<int>();
        var cursor = 0;
        while (indexAt.TryGetValue(offset + cursor, out var index))
        {
            var store = window[index].Store;
            // A value-read or width-less store is not a tile; tiling stops there.
            if (store.Destination is not LocalVariable destination || valueRead.Contains(destination)
                || !widths.TryGetValue((store, 0), out var tileWidth) || tileWidth <= 0)
            {
                NoteComposed("survey:store-not-a-tile");
                LastComposedRefusal = "store-not-a-tile";
                break;
            }

            tiles.Add((store, cursor, tileWidth));
            indices.Add(index);
            cursor += tileWidth;
        }
        if (tiles.Count < 2)
        {
            NoteComposed("survey:under-two-tiles");
            LastComposedRefusal = "under-two-tiles";
            return null;
        }
        // Exactly one tile prefix may end where the terminator's argument is filled; none or several refuse.
        int extent = -1;
        for (var extentTiles = 2; extentTiles <= tiles.Count; extentTiles++)
            if (FillsAnArgument(terminator, method, tiles[extentTiles - 1].Offset + tiles[extentTiles - 1].Size, offset))
            {
                if (extent >= 0)
                {
                    NoteComposed("survey:ambiguous-extent");
                    LastComposedRefusal = "ambiguous-extent";
                    return null;
                }

                extent = extentTiles;
            }
        if (extent < 0)
        {
            NoteComposed("survey:not-an-argument");
            LastComposedRefusal = "not-an-argument";
            return null;
        }

        tiles.RemoveRange(extent, tiles.Count - extent);
        indices.RemoveRange(extent, indices.Count - extent);
        cursor = tiles[^1].Offset + tiles[^1].Size;
        foreach (var tile in tiles)
            if (tile.Size != tiles[0].Size)
            {
                NoteComposed("survey:mixed-widths");
                LastComposedRefusal = ComposedRowPath == null ? "mixed-widths" : "mixed-widths:size" + cursor.ToString() + ":" + string.Join('/', tiles.Select(t => t.Size));
                if (ComposedRowPath != null)
                    LastMixedTiles = tiles.Select(t => t.Store).ToList();
                return null;
            }
        if ((indices.Max() - indices.Min()) != tiles.Count - 1)
        {
            NoteComposed("survey:not-contiguous");
            LastComposedRefusal = "not-contiguous";
            return null;
        }

        // A later store outside the tiles that overlaps any tile's bytes refuses the fill.
        var ownStores = new HashSet<int>(indices);
        for (var segment = 0; segment < tiles.Count; segment++)
        {
            var low = offset + tiles[segment].Offset;
            for (var later = indices[segment] + 1; later < window.Count; later++)
                if (!ownStores.Contains(later))
                {
                    var (laterOffset, laterInstruction) = window[later];
                    var laterWidth = widths.TryGetValue((laterInstruction, 0), out var handPosed) && handPosed > 0 ? handPosed : 1;
                    if (laterOffset < low + tiles[segment].Size && laterOffset + laterWidth > low)
                    {
                        NoteComposed("survey:overwritten");
                        LastComposedRefusal = "overwritten";
                        return null;
                    }
                }
        }

        var reversed = false;
        for (var segment = 1; segment < indices.Count; segment++)
            reversed |= indices[segment] < indices[segment - 1];
        NoteComposed("survey:built");
        return new(offset, cursor, tiles, reversed)
        {
            Terminator = terminator,
            OriginalBlock = method.ControlFlowGraph.Blocks.SingleOrDefault(b => terminator != null && b.Instructions.Contains(terminator))!,
            OriginalOrder = tiles.OrderBy(t => t.Store.Index).Select(t => t.Store).ToList()
        };
    }

    /// <summary>
    /// Whether a call takes <paramref name="size"/> bytes starting at the frame location at <paramref name="offset"/>: either as its value-type receiver,
    /// or because some callee it may land on has a value-type parameter of exactly <paramref name="size"/> bytes.
    /// </summary>
    private static bool FillsAnArgument(Instruction? call, MethodAnalysisContext method, int size, int offset)
    {
        if (call != null && method.AppContext != null && FillsInstanceReceiver(call, method.ControlFlowGraph, offset, size, method.AppContext.Binary.PointerSizeBytes))
            return true;

        List<MethodAnalysisContext>? callees = null;
        if (call?.Operands is [MethodAnalysisContext single, ..])
            callees = [single];
        else if (call?.Operands is [ulong target, ..])
            method.AppContext?.MethodsByAddress.TryGetValue(target, out callees);
        foreach (var callee in callees ?? [])
            foreach (var parameter in callee.Parameters)
                if (parameter.ParameterType.IsValueType && X64CallingConventionResolver.GetValueTypeSize(parameter.ParameterType, "/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 2908) == size)
                    return true;
        return false;
    }

    /// <summary>
    /// Whether <paramref name="call"/>'s receiver points exactly at the <paramref name="size"/>-byte tiled value starting at <paramref name="offset"/>:
    /// a non-static, non-generic instance method of a non-generic value type of that size, whose receiver reaches the frame address through plain moves.
    /// </summary>
    internal static bool FillsInstanceReceiver(Instruction call, ISILControlFlowGraph graph, int offset, int size, int pointerSize)
    {
        if (!(call.OpCode == OpCode.Call && call.Operands.Count >= 3 && call.Operands[0] is MethodAnalysisContext callee
            && callee is { IsStatic: false, GenericParameters.Count: 0 }
            && !X64CallingConventionResolver.IsReturningAnOversizedStructure(callee)
            && !X64CallingConventionResolver.UsesGenericReturnBuffer(callee)
            && callee.DeclaringType is { IsValueType: true, Definition: not null } declaringType and not GenericInstanceTypeAnalysisContext
            && declaringType.GenericParameters.Count == 0
            && GenericFieldLayout.TryGetInlineSizeAndAlignment(declaringType, pointerSize, 0, false, out var receiverSize, out _) && receiverSize == size))
            return false;

        var definitions = BuildUniqueDefinitionMap(graph.Instructions);
        var block = graph.Blocks.SingleOrDefault(b => b.Instructions.Contains(call));
        if (block == null)
            return false;

        var callSite = block.Instructions.IndexOf(call);
        var receiver = call.Operands[2];
        var seen = new HashSet<LocalVariable>();
        while (receiver is LocalVariable receiverVariable && seen.Add(receiverVariable)
            && definitions.TryGetValue(receiverVariable, out var receiverDefinition)
            && receiverDefinition.OpCode == OpCode.Move
            && receiverDefinition.Operands.Count == 2
            && receiverDefinition.NumericConversion == null
            && receiverDefinition.WidthExtension == null)
        {
            var definitionSite = block.Instructions.IndexOf(receiverDefinition);
            if (seen.Count > 32 || definitionSite < 0 || definitionSite >= callSite)
                return false;

            callSite = definitionSite;
            receiver = receiverDefinition.Operands[1];
        }

        return receiver is AddressOfOperand { Value: LocalVariable layoutStorage }
            && TryGetStackOffset(layoutStorage, out var layoutOffset) && layoutOffset == offset;
    }

    private static bool CopiesCallResult(FrameFill fill, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
        => definitions.TryGetValue(fill.Source, out var def) && (def.IsCall || def.OpCode == OpCode.IndirectCall);

    /// <summary>
    /// Whether <paramref name="fill"/>'s source IS an oversized-struct call's return region, whole: the source is read from offset zero, the call's `Operands[2]`
    /// reaches the fill's frame slot, and every method that call could land on returns an oversized value of exactly `fill.Size` bytes without a generic return buffer.
    /// </summary>
    private static bool CopiesExactWholeReturn(MethodAnalysisContext method, FrameFill fill, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (fill.SourceOffset != 0 || !definitions.TryGetValue(fill.Source, out var def)
            || def.OpCode != OpCode.Call || def.Operands.Count <= 2 || !TryGetStackLocation(def.Operands[2], definitions, out var callBase) || callBase != fill.Offset)
            return false;

        var targets = def.Operands[0] switch
        {
            MethodAnalysisContext context => new[] { context },
            ulong target when method.AppContext.MethodsByAddress.TryGetValue(target, out var contexts) => contexts.ToArray(),
            _ => Array.Empty<MethodAnalysisContext>()
        };
        return targets.Length != 0 && targets.All(target => !X64CallingConventionResolver.UsesGenericReturnBuffer(target) && X64CallingConventionResolver.IsReturningAnOversizedStructure(target) && X64CallingConventionResolver.GetValueTypeSize(target.ReturnType, "/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 2973) == fill.Size);
    }

    /// <summary>
    /// Whether <paramref name="fill"/> copies off the destination region of the call that defines its source: that call's `Operands[1]` is the source, its `Operands[2]`
    /// reaches a frame slot whose region overlaps the fill, and it is the nearest call before <paramref name="at"/>, looking back through at most eight single-predecessor blocks.
    /// </summary>
    private static bool CopiesReturnOntoItself(Block block, int at, FrameFill fill, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (!definitions.TryGetValue(fill.Source, out var source) || source.OpCode != OpCode.Call || source.Operands.Count <= 2 || source.Operands[1] != fill.Source
            || !TryGetStackLocation(source.Operands[2], definitions, out var destination)
            || destination + fill.SourceOffset >= fill.Offset + fill.Size || fill.Offset >= destination + fill.SourceOffset + fill.Size)
            return false;

        for (var hops = 0; hops < 8; hops++)
        {
            for (var index = at - 1; index >= 0; index--)
                if (block.Instructions[index].IsCall)
                    return block.Instructions[index] == source;

            // Multiple incoming edges refuse rather than guessing which one carried the copy.
            if (block.Predecessors.Count != 1)
                return false;
            block = block.Predecessors[0];
            at = block.Instructions.Count;
        }

        return false;
    }

    /// <summary>
    /// Whether a version written from a frame region is consumed as the value a native return call filled there: when <paramref name="addressed"/>, the address
    /// temporary made at <paramref name="at"/> has a single consumer, a call taking it as its return destination; otherwise a call before <paramref name="at"/>,
    /// looking back through at most eight single-predecessor blocks, returns into a region covering the version's slot before the version is written.
    /// </summary>
    private static bool ReadAfterReturnInto(MethodAnalysisContext method, Block block, int at, LocalVariable version, IReadOnlyDictionary<LocalVariable, Instruction> definitions, bool addressed, IReadOnlyList<Instruction> instructions)
    {
        if (!TryGetStackOffset(version, out var offset))
            return false;

        if (addressed)
        {
            if (block.Instructions[at] is not { OpCode: OpCode.Move } address || address.Destination is not LocalVariable addressTemporary)
                return false;

            Instruction? consumer = null;
            foreach (var instruction in instructions)
                if (instruction != address && instruction.OpCode != OpCode.Phi && instruction.Operands.Any(operand => OperandReadsLocal(operand, addressTemporary)))
                {
                    if (consumer != null)
                        return false;
                    consumer = instruction;
                }
            return consumer is { OpCode: OpCode.Call, NativeTrailingReturnBuffer: false } call
                && call.Operands.Count > 2 && ReferenceEquals(call.Operands[2], addressTemporary) && ReturnedSize(method, call.Operands[0]) > 0;
        }

        for (var hops = 0; hops < 8; hops++)
        {
            for (var index = at - 1; index >= 0; index--)
            {
                var instruction = block.Instructions[index];
                if (instruction.Destination == version)
                    return false;
                if (instruction is { OpCode: OpCode.Call, NativeTrailingReturnBuffer: false } on
                    && on.Operands.Count > 2 && TryGetStackLocation(on.Operands[2], definitions, out var returnBase)
                    && returnBase <= offset && offset < returnBase + ReturnedSize(method, on.Operands[0]))
                    return true;
            }
            if (block.Predecessors.Count != 1)
                return false;
            block = block.Predecessors[0];
            at = block.Instructions.Count;
        }
        return false;
    }

    /// <summary>
    /// The smallest return size among the call's targets that use no generic return buffer, counting a target that does not return an oversized structure as zero.
    /// A call with no resolvable target returns zero and stays out.
    /// </summary>
    private static int ReturnedSize(MethodAnalysisContext method, object target)
    {
        if (target is MethodAnalysisContext context)
            return X64CallingConventionResolver.UsesGenericReturnBuffer(context) || !X64CallingConventionResolver.IsReturningAnOversizedStructure(context)
                ? 0
                : X64CallingConventionResolver.GetValueTypeSize(context.ReturnType, "/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 3061);
        if (target is ulong address && method.AppContext.MethodsByAddress.TryGetValue(address, out var contexts))
        {
            int? candidate = null;
            foreach (var resolved in contexts)
                if (!X64CallingConventionResolver.UsesGenericReturnBuffer(resolved))
                    candidate = Math.Min(candidate ?? int.MaxValue,
                        X64CallingConventionResolver.IsReturningAnOversizedStructure(resolved) ? X64CallingConventionResolver.GetValueTypeSize(resolved.ReturnType, "/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 3070) : 0);
            return candidate ?? 0;
        }
        return 0;
    }

    /// <summary>
    /// Whether <paramref name="block"/>'s Move at <paramref name="at"/> has its value overwritten in the same basic block before any use: a plain Move (no
    /// conversion or width extension) carries the value along forward, stores landing on the written extent mark its bytes covered, and only once every byte
    /// is covered is it proven. Anything else reading a carrier, or reaching the block's end, leaves it unproven.
    /// </summary>
    private static bool OverwrittenBeforeUse(Block block, int at, int offset, int extent,
        IReadOnlyDictionary<(Instruction Store, int Segment), int> widths)
    {
        if (block.Instructions[at] is not { OpCode: OpCode.Move, Destination: LocalVariable first } || extent <= 0)
            return false;

        var covered = new bool[extent];
        var carriers = new HashSet<LocalVariable> { first };
        for (var index = at + 1; index < block.Instructions.Count; index++)
        {
            var instruction = block.Instructions[index];
            if (instruction is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 }
                && instruction.Operands[0] is LocalVariable destination
                && instruction.Operands[1] is LocalVariable carrier && carriers.Contains(carrier))
                carriers.Add(destination);
            else if (instruction.Operands.Any(operand => ReadLocals(operand).Any(carriers.Contains)))
                return false;

            if (TryGetFrameStoreOffset(instruction, out var written) && widths.TryGetValue((instruction, 0), out var writtenSize))
            {
                for (var byteOffset = Math.Max(written, offset); byteOffset < Math.Min(written + writtenSize, offset + extent); byteOffset++)
                    covered[byteOffset - offset] = true;
                if (Array.TrueForAll(covered, field => field))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether the slot a version's storage comes from is overwritten between the origin store <paramref name="since"/> and the assignment <paramref name="until"/>:
    /// an overlapping native frame write only clobbers the slot the value is read from when it lands after the origin store on some path reaching the assignment.
    /// </summary>
    private static bool SlotRewrittenBetween(MethodAnalysisContext method, FrameFill fill, LocalVariable copied, Instruction since, Instruction until)
    {
        if (!IsPlainStackSlotName(copied.Register.Name) || !TryGetStackOffset(copied, out var from) || fill.NativeWrites == null)
            return false;

        var overlapping = fill.NativeWrites
            .Where(write => write.Offset < from + fill.Size && from < write.Offset + (write.Width > 0 ? write.Width : fill.Size))
            .Select(write => write.Instruction).ToHashSet();
        overlapping.Remove(since);
        if (overlapping.Count == 0)
            return false;

        var block = method.ControlFlowGraph!.Blocks.FirstOrDefault(b => b.Instructions.Contains(until));
        if (block == null)
            return true; // No block holds the assignment: treat the unseen paths as rewriting the slot.
        var walked = new Queue<(Block Block, int From)>();
        walked.Enqueue((block, block.Instructions.IndexOf(until)));
        var seen = new HashSet<Block>();
        while (walked.TryDequeue(out var current))
        {
            var reachedSince = false;
            for (var index = current.From - 1; index >= 0 && !reachedSince; index--)
            {
                var instruction = current.Block.Instructions[index];
                if (instruction == since)
                    reachedSince = true;
                else if (overlapping.Contains(instruction))
                    return true;
            }
            if (!reachedSince)
                foreach (var predecessor in current.Block.Predecessors)
                    if (seen.Add(predecessor))
                        walked.Enqueue((predecessor, predecessor.Instructions.Count));
        }
        return false;
    }

    /// <summary>
    /// Whether any of the fill's stores takes its value from a Move after which an overlapping native write rewrites the copied slot before that store.
    /// </summary>
    private static bool LoadedBeforeRewrite(MethodAnalysisContext method, FrameFill fill, LocalVariable copied, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
        => fill.Stores.Any(store => store.Operands.Count == 2 && store.Operands[1] is LocalVariable value
            && definitions.TryGetValue(value, out var move) && move.OpCode == OpCode.Move
            && SlotRewrittenBetween(method, fill, copied, move, store));
}
