/*
 * Finds stores of zero into fixed stack-frame slots in a method's control flow graph, then tracks
 * byte by byte which zeroed bytes may later hold something else. Survey scans the graph twice to
 * build ZeroFill records and passes them to MarkDisturbed. MarkDisturbed flags bytes that are
 * written, have their address taken, or are read where the zeroing store does not dominate the
 * read. Frame slots are recognized from register names by TryGetFrameOffset, and widths come from
 * FrameAccessWidths, keyed by instruction and operand index. CoversUndisturbed and Covers let
 * callers ask whether a range is known zero or only lies inside a fill.
 */
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using System.Globalization;

namespace Cpp2IL.Core.Analysis;

public static class FrameZeroFillSurvey
{
    /// <summary>
    /// One zeroing store of Size bytes at frame Offset; Disturbed has exactly Size entries, so
    /// index i stands for frame byte Offset + i.
    /// </summary>
    public sealed class ZeroFill(int offset, int size, Instruction store, Block block)
    {
        public readonly int Offset = offset;
        public readonly int Size = size;
        public readonly Instruction Store = store;
        public readonly Block Block = block;
        public readonly bool[] Disturbed = new bool[size];

        /// <summary>
        /// True only when every byte is flagged, so a fill with a single undisturbed byte still
        /// counts as clean, including in the probe note written by Survey.
        /// </summary>
        public bool AllDisturbed
        {
            get
            {
                foreach (var hit in Disturbed)
                {
                    if (!hit)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Flags the half-open range [from, to) clipped to the fill: for Offset 0x20 and Size 16,
        /// Disturb(0x28, int.MaxValue) flags indices 8 through 15 and nothing past the fill.
        /// </summary>
        public void Disturb(int from, int to)
        {
            for (var offset = System.Math.Max(from, Offset); offset < System.Math.Min(to, Offset + Size); offset++)
                Disturbed[offset - Offset] = true;
        }
    }

    public static List<ZeroFill> Survey(MethodAnalysisContext method)
    {
        var fills = new List<ZeroFill>();
        var graph = method.ControlFlowGraph;

        if (graph == null)
            return fills;

        var zeroed = new HashSet<LocalVariable>();

        // Pass 0 only fills the zeroed set, and fills are recorded only in pass 1. This way a move
        // whose source is zeroed in a block listed later in graph.Blocks is still seen as a zero
        // store.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var block in graph.Blocks)
            {
                foreach (var instruction in block.Instructions)
                {
                    if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2 || instruction.Operands[0] is not LocalVariable destination || !IsZeroSource(instruction.Operands[1], zeroed))
                        continue;

                    // A destination that is not a frame slot becomes a known-zero local that later
                    // moves may copy from.
                    if (!TryGetFrameOffset(destination, out var offset))
                    {
                        zeroed.Add(destination);
                        continue;
                    }

                    // The width comes from FrameAccessWidths for operand 0; a store with no
                    // recorded width, or a non-positive one, yields no fill.
                    if (pass == 0 || !method.FrameAccessWidths.TryGetValue((instruction, 0), out var width) || width <= 0)
                        continue;

                    fills.Add(new(offset, width, instruction, block));
                }
            }
        }

        if (fills.Count > 0)
            MarkDisturbed(method, graph, fills);

        if (LayoutProbe.Enabled)
        {
            foreach (var fill in fills)
            {
                LayoutProbe.RecordNote("zerofill",
                    fill.AllDisturbed ? "disturbed" : "clean",
                    fill.Offset.ToString(CultureInfo.InvariantCulture),
                    fill.Size.ToString(CultureInfo.InvariantCulture),
                    method.DeclaringType?.Name ?? "-",
                    method.Name ?? "-");
            }
        }

        return fills;
    }

    private static void MarkDisturbed(MethodAnalysisContext method, ISILControlFlowGraph graph, List<ZeroFill> fills)
    {
        var dominators = new DominatorInfo(graph);
        var stores = new HashSet<Instruction>();
        foreach (var fill in fills)
            stores.Add(fill.Store);

        // Depth-first walk from the entry block; blocks it never reaches are left out of the
        // disturbance scan.
        var reaching = new HashSet<Block>();
        var stack = new Stack<Block>();
        stack.Push(graph.EntryBlock);
        while (stack.Count > 0)
        {
            var visited = stack.Pop();
            if (!reaching.Add(visited))
                continue;

            foreach (var successor in visited.Successors)
                stack.Push(successor);
        }

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];

                //the zeroing store is what the rule protects, never what disturbs it
                if (!reaching.Contains(block) || stores.Contains(instruction))
                    continue;

                for (var operand = 0; operand < instruction.Operands.Count; operand++)
                {
                    int frameOffset;
                    var width = 0;
                    var exact = false;
                    // An address-of on a frame slot is exact and disturbs from that offset to the
                    // fill's end, since the size reached through the pointer is unknown. A direct
                    // slot uses its recorded width, which stays 0 if none is recorded. Other
                    // operands continue the operand loop.
                    switch (instruction.Operands[operand])
                    {
                        case AddressOfOperand { Value: LocalVariable local } when TryGetFrameOffset(local, out frameOffset):
                            exact = true;
                            break;
                        case LocalVariable local when TryGetFrameOffset(local, out frameOffset):
                            method.FrameAccessWidths.TryGetValue((instruction, operand), out width);
                            break;
                        default:
                            continue;
                    }

                    foreach (var fill in fills)
                    {
                        if (exact)
                        {
                            if (frameOffset >= fill.Offset && frameOffset < fill.Offset + fill.Size)
                                fill.Disturb(frameOffset, int.MaxValue);
                            continue;
                        }

                        // A direct access counts only if it overlaps and is a write or a read the
                        // store does not reach first: for a fill at 0x20 of size 8, a width-4 read
                        // at 0x24 in a block not dominated by the store's block flags indices 4 to
                        // 7.
                        if (Overlaps(fill, frameOffset, width) && (IsWrite(instruction, operand) || !Reaches(fill, dominators, block, index)))
                            fill.Disturb(frameOffset, frameOffset + System.Math.Max(width, 1));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Across blocks the store's block must dominate the access; inside the store's own block the
    /// access must come after the store's index.
    /// </summary>
    private static bool Reaches(ZeroFill fill, DominatorInfo dominators, Block block, int at)
    {
        return fill.Block != block ? dominators.Dominates(fill.Block, block) : at > block.Instructions.IndexOf(fill.Store);
    }

    /// <summary>
    /// A zero width counts as one byte: for a fill at 16 of size 8, an access at 20 with width 0
    /// gives 20 &lt; 24 and 21 &gt; 16, so it overlaps.
    /// </summary>
    private static bool Overlaps(ZeroFill fill, int offset, int width)
    {
        return offset < fill.Offset + fill.Size && offset + System.Math.Max(width, 1) > fill.Offset;
    }

    /// <summary>
    /// Operand 0 is always taken as written, as is any operand equal to the instruction's
    /// Destination.
    /// </summary>
    private static bool IsWrite(Instruction instruction, int operand)
    {
        return operand == 0 || instruction.Destination == instruction.Operands[operand];
    }

    /// <summary>
    /// True when one fill alone contains all of [offset, offset + size) with none of those bytes
    /// disturbed. A range split across two adjacent fills returns false, and a size of 0 inside a
    /// fill returns true.
    /// </summary>
    public static bool CoversUndisturbed(List<ZeroFill> fills, int offset, int size)
    {
        foreach (var fill in fills)
        {
            if (offset < fill.Offset || offset + size > fill.Offset + fill.Size)
                continue;

            var clean = true;
            for (var at = offset; at < offset + size; at++)
                clean &= !fill.Disturbed[at - fill.Offset];

            if (clean)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tests containment of one byte only and ignores the Disturbed flags.
    /// </summary>
    public static bool Covers(List<ZeroFill> fills, int offset)
    {
        foreach (var fill in fills)
        {
            if (offset >= fill.Offset && offset < fill.Offset + fill.Size)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Parses names made of stack_, an optional minus sign and hex digits, stopping at the next
    /// underscore: stack_10 gives 16 and stack_-8_tail gives -8. Other names return false with
    /// offset 0.
    /// </summary>
    public static bool TryGetFrameOffset(LocalVariable local, out int offset)
    {
        offset = 0;
        var name = local.Register.Name;

        if (name is null || !name.StartsWith("stack_", System.StringComparison.Ordinal))
            return false;

        var span = name.AsSpan(6);
        var negative = span is ['-', ..];

        if (negative)
            span = span[1..];

        var separator = span.IndexOf('_');
        if (separator >= 0)
            span = span[..separator];

        if (span.Length == 0 || !int.TryParse(span, NumberStyles.HexNumber, null, out offset))
            return false;

        if (negative)
            offset = -offset;

        return true;
    }

    /// <summary>
    /// A zero counts only as a constant operand or a local known to hold one.
    /// </summary>
    private static bool IsZeroSource(object operand, HashSet<LocalVariable> zeroed)
    {
        // Only int, uint, long, ulong, float and double zeros qualify; any other constant type
        // returns false.
        if (Instruction.IsConstantValue(operand))
        {
            return operand switch
            {
                int i => i == 0,
                uint u => u == 0,
                long l => l == 0,
                ulong u => u == 0,
                float f => f == 0f,
                double d => d == 0d,
                _ => false
            };
        }

        return operand is LocalVariable local && zeroed.Contains(local);
    }
}
