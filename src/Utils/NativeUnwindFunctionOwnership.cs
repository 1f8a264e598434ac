/*
 * Finds the full address range of the native x64 function that contains a given address, using the
 * exception directory of a 64-bit PE image. ReadTable parses and checks that directory once per
 * binary, and the result is cached in Tables. TryGetValidatedRange locates the entry covering the
 * address with Find. It then follows chained unwind info back to a root entry and extends the
 * range over directly adjacent entries that resolve to the same root. Unwind bytes come through a
 * callback, so the binary overload reads them from the raw file and the list overload can take any
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Resolves the complete contiguous range of a native x64 function from the PE
/// exception directory (.pdata) and its unwind info (.xdata). Chained unwind entries
/// are followed back to their root entry, and adjacent entries that chain to the same
/// root are merged into one range.
/// </summary>
internal static class NativeUnwindFunctionOwnership
{
    /// <summary>
    /// Keyed weakly by binary, so a table lives only as long as its binary; every failed parse is
    /// cached too, as an empty table.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, Table> Tables = [];

    /// <summary>
    /// Start, End and Unwind are RVAs, and End is exclusive: Find treats an address equal to End as
    /// outside the entry.
    /// </summary>
    internal readonly record struct RuntimeFunction(uint Start, uint End, uint Unwind);
    private sealed record Table(ulong ImageBase, RuntimeFunction[] Records)
    {
        public readonly IReadOnlyList<RuntimeFunction> ReadOnlyRecords = Array.AsReadOnly(Records);
    }

    /// <summary>
    /// Needs no PE or bitness check, because ReadTable returns ImageBase 0 with no records for
    /// anything other than a valid PE32+ AMD64 image.
    /// </summary>
    internal static (ulong ImageBase, IReadOnlyList<RuntimeFunction> Records) GetRecords(Il2CppBinary binary)
    {
        var table = Tables.GetValue(binary, ReadTable);
        return (table.ImageBase, table.ReadOnlyRecords);
    }

    /// <summary>
    /// Returns the half-open index span of entries whose Start lies in [start, end), with both
    /// bounds in Start's units. Example: starts 0x1000, 0x1200, 0x1400 with start 0x1100 and end
    /// 0x1400 give (1, 2).
    /// </summary>
    internal static (int First, int End) StartingInRange(IReadOnlyList<RuntimeFunction> records, ulong start, ulong end)
    {
        int LowerBound(ulong address)
        {
            var low = 0;
            var high = records.Count;
            while (low < high)
            {
                var middle = low + ((high - low) / 2);
                if (records[middle].Start < address)
                    low = middle + 1;
                else
                    high = middle;
            }
            return low;
        }
        return (LowerBound(start), LowerBound(end));
    }

    internal static bool TryGetRange(Il2CppBinary binary, ulong address, out ulong start, out ulong end, bool requireHandlerFree = false)
    {
        start = end = 0;
        if (binary.is32Bit || binary is not LibCpp2IL.PE.PE)
            return false;
        var table = Tables.GetValue(binary, ReadTable);
        if (address < table.ImageBase || address - table.ImageBase > uint.MaxValue)
            return false;
        // Returns null unless all count bytes are file-backed and map to one contiguous raw run;
        // the callers' length patterns reject null.
        byte[] ReadUnwind(uint rva, int count)
        {
            var va = table.ImageBase + rva;
            if (va < table.ImageBase || !binary.IsFileBackedData(va, count) ||
                !binary.TryMapVirtualAddressToRaw(va, out var first) ||
                !binary.TryMapVirtualAddressToRaw(va + (uint)count - 1u, out var last) ||
                last - first != count - 1 || first < 0 || last >= binary.RawLength)
                return null!;
            var buffer = new byte[count];
            Array.Copy(binary.GetRawBinaryArray(), first, buffer, 0, count);
            return buffer;
        }
        if (!TryGetValidatedRange(
            table.Records,
            (uint)(address - table.ImageBase),
            ReadUnwind,
            out var startRva,
            out var endRva,
            requireHandlerFree))
            return false;

        start = table.ImageBase + startRva;
        end = table.ImageBase + endRva;
        // Converts the resolved RVAs back to virtual addresses.
        return end > start;
    }

    internal static bool TryGetRange(
        IReadOnlyList<RuntimeFunction> records,
        uint address,
        Func<uint, int, byte[]> readUnwind,
        out uint start,
        out uint end,
        bool requireHandlerFree = false)
    {
        start = end = 0;
        // Entries from callers are checked here for being non-empty, sorted and non-overlapping,
        // which Find's binary search relies on; the binary overload skips this because ReadTable
        // already enforced it.
        for (var index = 0; index < records.Count; index++)
        {
            if (records[index].Start >= records[index].End ||
                index > 0 && records[index - 1].End > records[index].Start)
                return false;
        }

        return TryGetValidatedRange(records, address, readUnwind, out start, out end, requireHandlerFree);
    }

    private static bool TryGetValidatedRange(
        IReadOnlyList<RuntimeFunction> records,
        uint address,
        Func<uint, int, byte[]> readUnwind,
        out uint start,
        out uint end,
        bool requireHandlerFree)
    {
        start = end = 0;
        // PDATA ranges are already non-overlapping and ordered by Start.
        var index = Find(records, address);
        if (index < 0)
            return false;
        // Memoizes entry index to root index, so the merge loop's repeated Root calls reuse
        // earlier resolutions.
        var roots = new Dictionary<int, int>();
        int Root(int candidate)
        {
            var seen = new HashSet<int>();
            while (true)
            {
                if (roots.TryGetValue(candidate, out var known))
                {
                    foreach (var visited in seen)
                        roots[visited] = known;
                    return known;
                }
                // A repeated index means a chain cycle; chains longer than 64 links are also
                // rejected.
                if (!seen.Add(candidate) || seen.Count > 64)
                    return -1;
                var link = records[candidate];
                // The unwind RVA must be nonzero and 4-aligned. The low three header bits must
                // give version 1 or 2.
                if (link.Start >= link.End || link.Unwind == 0 || (link.Unwind & 3) != 0
                    || readUnwind(link.Unwind, 4) is not { Length: 4 } header
                    || (header[0] & 7) is not (1 or 2))
                    return -1;
                var flags = header[0] >> 3;
                // Only the handler bits (1, 2) and the chain bit (4) may be set.
                // requireHandlerFree rejects any entry carrying a handler.
                if ((flags & ~7) != 0 || requireHandlerFree && (flags & 3) != 0)
                    return -1;
                // header[2] is the unwind-code count, rounded up to even at two bytes each.
                // Example: 3 codes give 4 + 4 * 2 = 12 bytes.
                var codeBytes = 4u + ((((header[2] + 1u) & ~1u) * 2u));
                // A chained entry is followed by a 12-byte parent entry, and a handler entry by a
                // 4-byte handler RVA.
                var length = checked((int)codeBytes + ((flags & 4) != 0 ? 12 : (flags & 3) != 0 ? 4 : 0));
                if (link.Unwind > uint.MaxValue - (uint)length ||
                    readUnwind(link.Unwind, length) is not { Length: var totalLength } ||
                    totalLength != length)
                    return -1;
                if ((flags & 4) == 0)
                {
                    foreach (var visited in seen)
                        roots[visited] = candidate;
                    return candidate;
                }
                if ((flags & 3) != 0 || link.Unwind > uint.MaxValue - codeBytes)
                    return -1;
                // Chain info plus handler bits is rejected, so the parent entry sits directly
                // after the codes.
                if (readUnwind(link.Unwind + codeBytes, 12) is not { Length: 12 } parent)
                    return -1;
                var unchainedParent = new RuntimeFunction(
                    BitConverter.ToUInt32(parent, 0),
                    BitConverter.ToUInt32(parent, 4),
                    BitConverter.ToUInt32(parent, 8));
                var resolved = Find(records, unchainedParent.Start);
                // The parent must match a table entry exactly in all three fields, not just
                // contain its start address.
                if (resolved < 0 || records[resolved] != unchainedParent)
                    return -1;
                candidate = resolved;
            }
        }
        var owning = Root(index);
        // A root that starts after the queried entry is rejected.
        if (owning < 0 || records[owning].Start > records[index].Start)
            return false;
        var root = records[owning];
        var rangeEnd = root.End;
        // A root range longer than 0x10000 bytes is rejected, and the merge loop keeps this limit.
        if (rangeEnd - root.Start > 0x10000)
            return false;
        var currentRoot = owning;
        // Merging continues only across entries that start exactly where the range ends and share
        // the same root. Example: root [0x1000,0x1100) plus a chained [0x1100,0x1180) give
        // [0x1000,0x1180).
        while (currentRoot + 1 < records.Count && records[currentRoot + 1].Start == rangeEnd)
        {
            if (Root(currentRoot + 1) != owning)
                break;
            currentRoot++;
            rangeEnd = records[currentRoot].End;
            if (rangeEnd <= root.Start || rangeEnd - root.Start > 0x10000)
                return false;
        }
        // The queried entry must fall within the merged run. A chained entry separated from its
        // root by a gap or by another function fails here.
        if (index < owning || index > currentRoot || address >= rangeEnd)
            return false;
        start = root.Start;
        end = rangeEnd;
        return true;
    }

    /// <summary>
    /// Binary search for the entry with Start &lt;= address &lt; End, returning -1 when the address
    /// falls between or outside entries.
    /// </summary>
    private static int Find(IReadOnlyList<RuntimeFunction> records, uint address)
    {
        var low = 0;
        var high = records.Count - 1;
        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            var candidate = records[middle];
            if (address < candidate.Start)
                high = middle - 1;
            else if (address >= candidate.End)
                low = middle + 1;
            else
                return middle;
        }
        return -1;
    }

    private static Table ReadTable(Il2CppBinary binary)
    {
        var empty = new Table(0, []);
        var bytes = binary.GetRawBinaryArray();
        // Requires the MZ signature, and then the e_lfanew offset stored at 0x3C.
        if (bytes.Length < 0x40 || BitConverter.ToUInt16(bytes, 0) != 0x5A4D)
            return empty;
        var lfanew = BitConverter.ToInt32(bytes, 0x3C);
        // Checks the PE signature, AMD64 machine, PE32+ magic, an optional header big enough for
        // the directories, and at least four directory entries, so that the exception directory
        // (index 3) exists. The 0xA8 bound keeps every read up to lfanew + 168 inside the file.
        if (lfanew < 0 || lfanew > bytes.Length - 0xA8 ||
            BitConverter.ToUInt32(bytes, lfanew) != 0x4550 ||
            BitConverter.ToUInt16(bytes, lfanew + 4) != 0x8664 ||
            BitConverter.ToUInt16(bytes, lfanew + 24) != 0x20B ||
            BitConverter.ToUInt16(bytes, lfanew + 20) < 0x90 ||
            BitConverter.ToUInt32(bytes, lfanew + 132) < 4)
            return empty;

        var imageBase = BitConverter.ToUInt64(bytes, lfanew + 48);
        // This cap ensures that adding any 32-bit RVA to the image base cannot overflow a ulong.
        if (imageBase > 0xFFFFFFFF00000000)
            return empty;
        var exceptionRva = BitConverter.ToUInt32(bytes, lfanew + 160);
        var exceptionSize = BitConverter.ToUInt32(bytes, lfanew + 164);
        // Each exception entry is 12 bytes. The whole directory must be file-backed and contiguous
        // in the raw bytes.
        if (exceptionSize == 0 || exceptionSize % 12 != 0 || exceptionSize > int.MaxValue ||
            imageBase > ulong.MaxValue - exceptionRva ||
            !binary.IsFileBackedData(imageBase + exceptionRva, (int)exceptionSize) ||
            !binary.TryMapVirtualAddressToRaw(imageBase + exceptionRva, out var raw) ||
            !binary.TryMapVirtualAddressToRaw(imageBase + exceptionRva + exceptionSize - 1, out var lastRaw) ||
            raw < 0 || lastRaw - raw != exceptionSize - 1 || lastRaw >= bytes.Length)
            return empty;

        var records = new RuntimeFunction[(int)(exceptionSize / 12)];
        for (var i = 0; i < records.Length; i++)
        {
            var offset = checked((int)(raw + i * 12L));
            var record = new RuntimeFunction(
                BitConverter.ToUInt32(bytes, offset),
                BitConverter.ToUInt32(bytes, offset + 4),
                BitConverter.ToUInt32(bytes, offset + 8));
            // A single empty, unsorted or overlapping entry discards the whole table, which leaves
            // every lookup for this binary failing.
            if (record.Start >= record.End || i > 0 && records[i - 1].End > record.Start)
                return empty;
            records[i] = record;
        }
        return new Table(imageBase, records);
    }
}
