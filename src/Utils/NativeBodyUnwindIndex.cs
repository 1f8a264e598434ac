/*
 * Compares the unwind entries of two native code ranges in a PE binary. Read parses the image's
 * exception directory once per binary into absolute-address records. Directory notes whether those
 * records are sorted by start. Same then compares the entries that start inside each range, by
 * binary search on a sorted table or by a full scan otherwise. A missing or malformed table
 * becomes an empty directory, for which every comparison is false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cpp2IL.Core.Utils;

internal static class NativeBodyUnwindIndex
{
    /// <summary>
    /// Each binary gets one lazily parsed directory, weakly keyed so the cache does not keep the
    /// binary alive.
    /// </summary>
    private static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, Lazy<Directory>> Tables = new();

    internal static bool Same(LibCpp2IL.Il2CppBinary binary, ulong left, int leftLength, ulong right, int rightLength)
    {
        return binary is LibCpp2IL.PE.PE && leftLength == rightLength && Tables.GetValue(binary, static b => new(() => Read(b))).Value.Same(left, leftLength, right, rightLength);
    }

    private static Directory Read(LibCpp2IL.Il2CppBinary binary)
    {
        var empty = new Directory([]);
        var data = binary.GetRawBinaryArray();
        if (!NativeBodyEquivalence.TryReadPeSections(data, out var imageBase, out _))
            return empty;
        // Offset 0x3C holds the PE header position. Adding 24 skips the four-byte signature and
        // the 20-byte file header to reach the optional header, which must be at least 144 bytes
        // and list at least four data directories.
        var peOffset = BitConverter.ToInt32(data, 0x3C);
        var moduleHeader = peOffset + 24;
        if (BitConverter.ToUInt16(data, peOffset + 20) < 144 || BitConverter.ToUInt32(data, moduleHeader + 0x6C) < 4)
            return empty;
        // These are the RVA and size of the fourth data directory, the exception table in a PE32+
        // optional header.
        var rva = BitConverter.ToUInt32(data, moduleHeader + 0x88);
        var size = BitConverter.ToUInt32(data, moduleHeader + 0x8C);
        // Each entry is three 32-bit values, so the table is accepted only if its size is a
        // nonzero multiple of 12 and it maps wholly inside the file.
        if (size == 0 || size % 12 != 0 ||
            !binary.TryMapVirtualAddressToRaw(imageBase + rva, out var offset) || offset < 0 || (ulong)(offset + size) > (ulong)data.LongLength)
            return empty;

        var result = new Record[size / 12];
        for (var i = 0; i < result.Length; i++)
        {
            var position = checked((int)(offset + i * 12L));
            // Begin and end get the image base added so they compare directly with callers'
            // addresses, while the unwind RVA stays raw.
            result[i] = new(imageBase + BitConverter.ToUInt32(data, position), imageBase + BitConverter.ToUInt32(data, position + 4), BitConverter.ToUInt32(data, position + 8));
        }
        return new(result);
    }

    internal readonly record struct Record(ulong Start, ulong End, uint Unwind);

    internal sealed class Directory
    {
        private readonly Record[] records;
        /// <summary>
        /// This stays true while starts never decrease, including equal starts, and only then is
        /// the binary search in Range valid.
        /// </summary>
        private readonly bool ordered;

        internal Directory(IReadOnlyList<Record> input)
        {
            records = new Record[input.Count];
            ordered = true;
            for (var i = 0; i < records.Length; i++)
            {
                records[i] = input[i];
                if (i > 0 && records[i - 1].Start > records[i].Start)
                    ordered = false;
            }
        }

        /// <summary>
        /// For example, left 0x1000, length 0x40, with entries 0x1000–0x1020 and 0x1020–0x1040,
        /// gives the tuples (0,0x20,u1) and (0x20,0x40,u2). The right range must yield the same
        /// tuples, identical unwind RVAs included.
        /// </summary>
        internal bool Same(ulong left, int leftLength, ulong right, int rightLength)
        {
            if (leftLength != rightLength)
                return false;
            if (!ordered)
                return Linear(left, leftLength, right);
            var a = Range(left, leftLength);
            var b = Range(right, rightLength);
            if (a.End - a.Start <= 0 || a.End - a.Start != b.End - b.Start)
                return false;
            for (var i = 0; i < a.End - a.Start; i++)
            {
                var x = Relative(records[a.Start + i], left);
                var y = Relative(records[b.Start + i], right);
                if (x != y)
                    return false;
            }
            // Matching tuples alone would allow gaps at the edges, so the first entry must begin
            // exactly at left and the last must end exactly at left plus length.
            return records[a.Start].Start == left && records[a.End - 1].End - left == (ulong)leftLength;
        }

        private (int Start, int End) Range(ulong start, int length)
        {
            int Lower(ulong value)
            {
                var low = 0;
                var high = records.Length;
                while (low < high)
                {
                    var middle = low + (high - low) / 2;
                    if (records[middle].Start < value)
                        low = middle + 1;
                    else
                        high = middle;
                }
                return low;
            }
            var extent = start + (ulong)length;
            // The result is the half-open slice of entries whose start lies in [start, start +
            // length). An overflowing end gives an empty slice, and so false.
            return extent < start ? (0, 0) : (Lower(start), Lower(extent));
        }

        private static (ulong Start, ulong End, uint Unwind) Relative(Record record, ulong start) => (record.Start - start, record.End - start, record.Unwind);

        private bool Linear(ulong left, int length, ulong right)
        {
            var x = new List<(ulong, ulong, uint)>();
            var y = new List<(ulong, ulong, uint)>();
            foreach (var record in records)
            {
                if (record.Start >= left && record.Start < left + (ulong)length)
                    x.Add(Relative(record, left));
                if (record.Start >= right && record.Start < right + (ulong)length)
                    y.Add(Relative(record, right));
            }
            if (x.Count == 0 || x.Count != y.Count)
                return false;
            for (var i = 0; i < x.Count; i++)
            {
                if (x[i] != y[i])
                    return false;
            }
            return x[0].Item1 == 0 && x[x.Count - 1].Item2 == (ulong)length;
        }
    }
}
