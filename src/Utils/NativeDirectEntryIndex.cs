/*
 * Scans a PE image's raw bytes once, recording each 8-byte little-endian value at any offset, and
 * each x86 relative branch in sections with the 0x20000000 bit, whose target falls in a 4 GiB
 * window above the image base. Both lists are sorted into RangeIndex tables, so
 * HasNoInteriorEntries can find by binary search anything aimed strictly inside a range. If the
 * section checks fail, both tables stay empty and Covers returns false.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL;
using Cpp2IL.Core.Analysis;
using System;
using System.Runtime.CompilerServices;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Sorted whole-image index of stored pointers and direct branch targets
/// that fall inside the image's address range.
/// </summary>
internal sealed class NativeDirectEntryIndex
{
    private readonly RangeIndex<int> pointers;
    /// <summary>
    /// Keeps each branch's own address so callers can tell outside branches from a range's own
    /// jumps.
    /// </summary>
    private readonly RangeIndex<(ulong source, ulong target)> branches;
    private readonly ulong imageBase, limit;
    private readonly bool valid;

    internal NativeDirectEntryIndex(byte[] raw, ulong imageBase, System.Collections.Generic.List<NativeBodyEquivalence.ImageSection> sections)
    {
        this.imageBase = imageBase;
        var p = new List<(ulong, int)>();
        var b = new List<(ulong, (ulong source, ulong target))>();
        // Every section with the 0x20000000 bit must lie within raw and be addable to imageBase,
        // and imageBase + 0xffffffff must not overflow.
        valid = imageBase <= ulong.MaxValue - 0xffffffffUL && sections.All(s => (s.Characteristics & 0x20000000) == 0 || (ulong)s.RawOffset + s.RawSize <= (ulong)raw.Length && imageBase <= ulong.MaxValue - s.Rva - s.RawSize);
        limit = valid ? imageBase + 0xffffffffUL : 0;
        if (valid)
        {
            // Every byte offset is tried, not only 8-aligned ones, so unaligned stored pointers
            // are found too.
            for (int o = 0; o <= raw.Length - 8; o++)
            {
                ulong target = BinaryPrimitives.ReadUInt64LittleEndian(raw.AsSpan(o, 8));
                if (target >= imageBase && target < limit)
                    p.Add((target, o));
            }

            foreach (var section in sections.Where(x => (x.Characteristics & 0x20000000) != 0))
            {
                int end = (int)(section.RawOffset + section.RawSize);
                for (int cursor = (int)section.RawOffset; cursor < end; cursor++)
                {
                    ulong source = imageBase + section.Rva + ((ulong)cursor - section.RawOffset);
                    byte first = raw[cursor];
                    // Every byte is decoded as if an instruction began there: 0xe8/0xe9 carry a
                    // 4-byte displacement, 0x70-0x7f, 0xe0-0xe3 and 0xeb carry one byte, and other
                    // bytes carry none and are skipped; 0x0f followed by 0x80-0x8f is the two-byte
                    // form with a 4-byte displacement.
                    int opcodeSize = 1, displacementSize = first is >= 0xe8 and <= 0xe9 ? 4 : (first is >= 0x70 and <= 0x7f or >= 0xe0 and <= 0xe3 or 0xeb) ? 1 : 0;
                    if (first == 0x0f && cursor + 1 < end && raw[cursor + 1] >= 0x80 && raw[cursor + 1] <= 0x8f)
                        (opcodeSize, displacementSize) = (2, 4);
                    if (displacementSize == 0 || cursor > end - opcodeSize - displacementSize)
                        continue;
                    int displacement = displacementSize == 1
                        ? unchecked((sbyte)raw[cursor + opcodeSize])
                        : BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(cursor + opcodeSize, 4));
                    // Displacement counts from the instruction's end: 0xe8 at S with displacement
                    // 0x10 gives S + 1 + 4 + 0x10 = S + 0x15.
                    ulong target = unchecked(source + (ulong)opcodeSize + (ulong)displacementSize + (ulong)displacement);
                    if (target >= imageBase && target < limit)
                        b.Add((target, (source, target)));
                }
            }
        }

        pointers = new RangeIndex<int>(p);
        branches = new RangeIndex<(ulong, ulong)>(b);
    }

    internal bool Covers(ulong start, ulong end) =>
        valid && start >= imageBase && end <= limit;

    internal bool HasNoInteriorEntries(byte[] raw, ulong start, ulong end,
        Func<ulong, bool>? provenNonEntrySource)
    {
        // Querying from start + 1 lets the range's own first address be referenced freely, and end
        // is exclusive.
        foreach (int offset in pointers.InRange(start + 1, end))
        {
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("native-guard-interior-pointer", start.ToString("X"),
                    offset.ToString("X"), BinaryPrimitives.ReadUInt64LittleEndian(raw.AsSpan(offset, 8)).ToString("X"));
            return false;
        }

        foreach ((ulong source, ulong target) in branches.InRange(start + 1, end))
        {
            // A branch from inside [start, end) is allowed; one from elsewhere only when
            // provenNonEntrySource vouches for its source.
            bool internalToNativeSegment = source >= start && source < end;
            if (!internalToNativeSegment &&
                (provenNonEntrySource is null || !provenNonEntrySource(source)))
            {
                if (LayoutProbe.Enabled)
                    LayoutProbe.RecordNote("native-guard-interior-entry", start.ToString("X"),
                        source.ToString("X"), target.ToString("X"));
                return false;
            }
        }

        return true;
    }

    private sealed class RangeIndex<T>
    {
        private readonly (ulong target, T value, int order)[] rows;

        internal RangeIndex(List<(ulong target, T value)> input)
        {
            rows = input.Select((row, order) => (row.target, row.value, order))
                .OrderBy(row => row.target).ToArray();
        }

        internal IEnumerable<T> InRange(ulong start, ulong end)
        {
            // Lower bound: low ends at the first row with target >= start.
            int low = 0, high = rows.Length;
            while (low < high)
            {
                int mid = low + ((high - low) >> 1);
                if (rows[mid].target < start)
                    low = mid + 1;
                else
                    high = mid;
            }

            var result = new List<(ulong target, T value, int order)>();
            for (int i = low; i < rows.Length && rows[i].target < end; i++)
                result.Add(rows[i]);
            // Restores input order, so results come back in scan order rather than target order.
            result.Sort((left, right) => left.order.CompareTo(right.order));
            return result.Select(row => row.value);
        }
    }
}
