/*
 * Finds stack regions filled by two or more narrower stores and then read whole by one wider move,
 * and reports each region with its pieces and that reading move. Survey first indexes plain stack
 * slots: the lone store at each offset, the reads of each stored value, the offsets whose address
 * is taken, and every sized access. Phi nodes then mark values that reach a read through a merge.
 * Each single-use store read by something wider is handed to TryTile, which walks the region tile
 * by tile and rejects any overlap it cannot account for.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class TiledSlotSurvey
{
    /// <summary>
    /// A region is found only from the store at its lowest offset, because TryTile refuses later
    /// tiles whose values have uses of their own.
    /// </summary>
    public static List<TiledSlotRegion> Survey(MethodAnalysisContext method)
    {
        var regions = new List<TiledSlotRegion>();
        var graph = method.ControlFlowGraph;
        if (graph == null) return regions;

        var frameWidths = method.FrameAccessWidths;
        // A second store to the same offset replaces the entry with null, so that offset can never
        // be part of a tile.
        var storeAt = new Dictionary<int, (Instruction Store, LocalVariable Value, int Width)?>();
        var uses = new Dictionary<LocalVariable, List<(Instruction Use, int Operand)>>();
        var addressTaken = new HashSet<int>();
        var ranges = new List<(Instruction Store, int Operand, int Frame, int Width)>();
        var phis = new List<Instruction>();
        var readLocals = new HashSet<LocalVariable>();

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode == OpCode.Phi)
            {
                phis.Add(instruction);
                continue;
            }

            // Operand 0 of a two-operand move is its destination, so only that position counts as
            // a store; every other appearance of a slot is a use.
            var plainMove = instruction.OpCode == OpCode.Move
                            && instruction.Operands.Count == 2
                            && instruction.Operands[0] is LocalVariable moveSource
                            && IsPlainSlot(moveSource, out _);

            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                var operand = instruction.Operands[i];

                if (operand is AddressOfOperand addressOf && addressOf.Value is LocalVariable addressed
                    && IsPlainSlot(addressed, out var addressedOffset))
                    addressTaken.Add(addressedOffset);

                foreach (var local in ReadLocals(operand))
                {
                    if (!IsPlainSlot(local, out var offset)) continue;

                    if (frameWidths.TryGetValue((instruction, i), out var width) && width > 0)
                        ranges.Add((instruction, i, offset, width));

                    // Example: two moves into stack_8 leave storeAt[8] null, while a single move
                    // keeps its instruction, destination local and width (0 when no width was
                    // recorded).
                    if (plainMove && i == 0)
                        storeAt[offset] = storeAt.ContainsKey(offset)
                            ? null
                            : (instruction, local, frameWidths.GetValueOrDefault((instruction, 0)));
                    else
                    {
                        if (!uses.TryGetValue(local, out var locations))
                            locations = uses[local] = [];
                        locations.Add((instruction, i));
                        readLocals.Add(local);
                    }
                }
            }
        }

        // Repeats until nothing changes, so a slot reaching a read local through a chain of phis
        // is also counted as read.
        bool grew;
        do
        {
            grew = false;
            foreach (var phi in phis)
            {
                if (phi.Operands.Count == 0 || phi.Operands[0] is not LocalVariable target
                    || !readLocals.Contains(target)) continue;

                for (var i = 1; i < phi.Operands.Count; i++)
                    if (phi.Operands[i] is LocalVariable source
                        && IsPlainSlot(source, out _)
                        && readLocals.Add(source))
                        grew = true;
            }
        } while (grew);

        // A tile whose value is among these sources reaches the code through a phi as well, and
        // TryTile refuses it.
        var mergedReads = new HashSet<LocalVariable>();
        foreach (var phi in phis)
        {
            if (phi.Operands.Count == 0 || phi.Operands[0] is not LocalVariable target
                || !readLocals.Contains(target)) continue;

            for (var i = 1; i < phi.Operands.Count; i++)
                if (phi.Operands[i] is LocalVariable source)
                    mergedReads.Add(source);
        }

        var positions = BuildPositionIndex(graph);
        var dominators = method.DominatorInfo;

        // A seed needs one store whose value has exactly one use: operand 1 of a move into a local
        // that reads more bytes than the store wrote.
        foreach (var (slotOffset, writer) in storeAt)
        {
            if (writer is not { } first) continue;
            if (first.Width <= 0 || !uses.TryGetValue(first.Value, out var valueUses) || valueUses.Count != 1)
                continue;

            var (reader, readOperand) = valueUses[0];
            if (reader.OpCode != OpCode.Move || reader.Operands.Count != 2 || readOperand != 1
                || reader.Destination is not LocalVariable)
                continue;
            if (!frameWidths.TryGetValue((reader, 1), out var readWidth) || readWidth <= first.Width)
                continue;

            var tiles = TryTile(storeAt, uses, mergedReads, addressTaken, ranges, positions, dominators,
                reader, slotOffset, readWidth);
            if (tiles != null)
                regions.Add(new TiledSlotRegion(slotOffset, readWidth, tiles, reader));
        }

        return regions;
    }

    /// <summary>
    /// Example: 4-byte stores at 0x10 and 0x14 with an 8-byte read at 0x10 move the cursor 0x10,
    /// 0x14, 0x18 and give parts at 0 and 4; any failed check returns null.
    /// </summary>
    private static List<(Instruction, int)>? TryTile(
        Dictionary<int, (Instruction Store, LocalVariable Value, int Width)?> storeAt,
        Dictionary<LocalVariable, List<(Instruction Use, int Operand)>> uses,
        HashSet<LocalVariable> merged,
        HashSet<int> addressTaken,
        List<(Instruction Store, int Operand, int Frame, int Width)> ranges,
        Dictionary<Instruction, (Block Block, int Index)> positions,
        DominatorInfo? dominators,
        Instruction read,
        int offset,
        int size)
    {
        if (!positions.TryGetValue(read, out var readPosition))
            return null;

        var parts = new List<(Instruction Instruction, int Offset)>();
        var covered = new HashSet<int>();

        for (var cursor = offset; cursor < offset + size;)
        {
            if (addressTaken.Contains(cursor)
                || !storeAt.TryGetValue(cursor, out var tiled) || tiled is not { Width: > 0 } tile
                || cursor + tile.Width > offset + size)
                return null;

            // Only the first tile's value may have a use, the wide read that started this call.
            if (merged.Contains(tile.Value) || (cursor != offset && uses.ContainsKey(tile.Value)))
                return null;

            // A store in another block counts only if its block dominates the reader's.
            if (!positions.TryGetValue(tile.Store, out var tilePosition)
                || !RunsBefore(tilePosition, readPosition, dominators))
                return null;

            parts.Add((tile.Store, cursor - offset));
            covered.Add(cursor);
            cursor += tile.Width;
        }

        if (parts.Count < 2)
            return null;

        // Every byte is checked, so an address taken inside a tile, or any store starting
        // mid-tile, also fails.
        for (var cursor = offset; cursor < offset + size; cursor++)
        {
            if (addressTaken.Contains(cursor))
                return null;
            if (storeAt.TryGetValue(cursor, out var writer) && (writer is null || !covered.Contains(cursor)))
                return null;
        }

        // Any other sized access overlapping the region must start at a tile start and end inside
        // it; only the reader's operand 1 is exempt.
        foreach (var (store, index, frame, width) in ranges)
        {
            if (frame + width <= offset || frame >= offset + size)
                continue;
            if (ReferenceEquals(store, read) && index == 1)
                continue;
            if (!covered.Contains(frame) || frame + width > offset + size)
                return null;
        }

        return parts;
    }

    /// <summary>
    /// With no dominator information, stores in other blocks never count as running first.
    /// </summary>
    private static bool RunsBefore((Block Block, int Index) store, (Block Block, int Index) read, DominatorInfo? dominators)
    {
        if (!ReferenceEquals(store.Block, read.Block))
            return dominators != null && dominators.Dominates(store.Block, read.Block);

        return store.Index < read.Index;
    }

    private static Dictionary<Instruction, (Block Block, int Index)> BuildPositionIndex(ISILControlFlowGraph graph)
    {
        var positions = new Dictionary<Instruction, (Block, int)>();
        foreach (var block in graph.Blocks)
            for (var i = 0; i < block.Instructions.Count; i++)
                positions[block.Instructions[i]] = (block, i);

        return positions;
    }

    private static IEnumerable<LocalVariable> ReadLocals(object operand)
    {
        switch (operand)
        {
            case LocalVariable local:
                yield return local;
                break;
            case MemoryOperand memory:
                if (memory.Base is LocalVariable @base) yield return @base;
                if (memory.Index is LocalVariable index) yield return index;
                break;
            case AddressOfOperand addressOf when addressOf.Value is LocalVariable addressed:
                yield return addressed;
                break;
            case FieldReference field when field.Local is { } local:
                yield return local;
                break;
        }
    }

    /// <summary>
    /// HexNumber parsing takes no sign, so a leading minus is stripped and reapplied: stack_1C
    /// gives 28, stack_-8 gives -8, and stack_8_1 is rejected.
    /// </summary>
    private static bool IsPlainSlot(LocalVariable local, out int offset)
    {
        offset = 0;
        var name = local.Register.Name;
        if (name is not null && name.StartsWith("stack_", StringComparison.Ordinal) && name.IndexOf('_', 6) < 0)
        {
            var hex = name["stack_".Length..];
            var negative = hex.StartsWith("-", StringComparison.Ordinal);
            if (negative) hex = hex[1..];

            if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out offset))
            {
                if (negative) offset = -offset;
                return true;
            }
        }

        return false;
    }
}
