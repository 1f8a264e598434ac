/*
 * For 64-bit PE images, proves which addresses a function's exception-handling records make into
 * entry points, and whether direct branches into a code range are closed. TryRead walks the
 * runtime-function records starting in the function's unwind range, checks each personality
 * routine through NativeFh4RuntimeProof, passes handler data to NativeFh4EntryProof, and merges
 * the returned RVAs into absolute entries and instruction-pointer states. Per-binary results are
 * cached in weak tables that live as long as their Il2CppBinary.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LibCpp2IL.PE;
using Cpp2IL.Core.Analysis;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>Explicit entry grammar for exceptional x86-64 records.</summary>
internal static class NativeExceptionalEntryProof
{
    /// <summary>
    /// Keyed by absolute personality address, so each routine is recognized once per binary.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> Personalities = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<(ulong start, int length), bool>> DirectClosures = new();
    /// <summary>
    /// Lazy runs the whole-image scan once per binary; the value is null when PE sections cannot be
    /// read.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Il2CppBinary, Lazy<NativeDirectEntryIndex?>> DirectIndexes = new();

    internal static NativeDirectEntryIndex? GetDirectIndex(Il2CppBinary binary) =>
        DirectIndexes.GetValue(binary, _ => new(() =>
        {
            return NativeBodyEquivalence.TryReadPeSections(binary.GetRawBinaryArray(), out ulong imageBase, out var sections)
                ? new(binary.GetRawBinaryArray(), imageBase, sections)
                : null;
        })).Value;

    internal static bool HasClosedDirectEntries(Il2CppBinary binary, ulong start, int length)
    {
        return DirectClosures.GetOrCreateValue(binary).GetOrAdd((start, length), target =>
        {
            var raw = binary.GetRawBinaryArray();
            if (!NativeBodyEquivalence.TryReadPeSections(raw, out ulong imageBase, out var sections)) return false;
            // Body copies keyed by start, shared across callback calls within this one computation
            // so each body is copied once.
            var bodies = new Dictionary<ulong, (ulong start, byte[] raw)>();
            return NativeBodyEquivalence.HasNoDirectInteriorEntryClosure(raw,
                imageBase, sections,
                target.start, target.length, (candidate, entry, callLength) =>
                {
                    // The callback returns null when the candidate has no unwind-owned range, an
                    // empty one, or one over 0x10000 bytes.
                    if (!NativeUnwindFunctionOwnership.TryGetRange(binary, candidate, out ulong bodyStart, out ulong bodyEnd, false)
                        || bodyEnd <= bodyStart || bodyEnd - bodyStart > 0x10000UL)
                        return null;
                    if (!bodies.TryGetValue(bodyStart, out var body))
                    {
                        int count = checked((int)(bodyEnd - bodyStart));
                        // The body must be file-backed and contiguous in the file: 0x40 bytes
                        // starting at raw 0x400 must end at raw 0x43F.
                        if (!binary.IsFileBackedData(bodyStart, count)
                            || !binary.TryMapVirtualAddressToRaw(bodyStart, out long first)
                            || !binary.TryMapVirtualAddressToRaw(bodyEnd - 1, out long last)
                            || first < 0 || last - first != count - 1 || last >= raw.Length)
                            return null;
                        byte[] copy = new byte[count];
                        System.Array.Copy(raw, first, copy, 0, count);
                        body = (bodyStart, copy);
                        bodies[bodyStart] = body;
                    }
                    return NativeBodyEquivalence.IsProvenNonEntryEncoding(body.raw, body.start,
                        candidate, entry, callLength, out ulong proofStart, out int proofLength)
                        ? (proofStart, proofLength) : null;
                }, 64, GetDirectIndex(binary));
        });
    }
    internal static bool TryRead(Il2CppBinary binary, ulong address, ulong decodedEnd, out HashSet<ulong> entries, out string refusal) =>
        TryRead(binary, address, decodedEnd, out entries, out refusal, out _, out _);

    internal static bool TryRead(Il2CppBinary binary, ulong address, ulong decodedEnd, out HashSet<ulong> entries, out string refusal, out Dictionary<ulong, uint> ipStates, out bool cleanupOnly) =>
        TryRead(binary, address, decodedEnd, out entries, out refusal, out ipStates, out cleanupOnly, out _);

    internal static bool TryRead(Il2CppBinary binary, ulong address, ulong decodedEnd, out HashSet<ulong> entries, out string refusal, out Dictionary<ulong, uint> ipStates, out bool cleanupOnly, out List<Entry> classified)
    {
        entries = [];
        ipStates = [];
        cleanupOnly = false;
        classified = [];
        refusal = "exceptional-entry-ownership";
        // address must be exactly the start of its unwind-owned range, and decodedEnd that range's
        // end; 32-bit and non-PE images are refused.
        if (binary is not PE pe || pe.is32Bit
            || !NativeUnwindFunctionOwnership.TryGetRange(binary, address, out ulong start, out ulong end, false)
            || start != address || decodedEnd != end
            || !NativeBodyEquivalence.TryReadPeSections(binary.GetRawBinaryArray(), out _, out var sections))
            return false;
        (ulong imageBase, IReadOnlyList<NativeUnwindFunctionOwnership.RuntimeFunction> records) records = NativeUnwindFunctionOwnership.GetRecords(binary);
        ulong imageBase = records.imageBase;
        var imports = (Dictionary<ulong, string>?)null;
        var expandedEntries = new HashSet<ulong>();
        var expandedClassified = new List<Entry>();
        // The function start is seeded with state 0 and, unlike other addresses, may be reassigned
        // by a record without failing.
        var expandedStates = new Dictionary<ulong, uint> { [start] = 0 };
        var (first, last) = NativeUnwindFunctionOwnership.StartingInRange(records.records, start - imageBase, end - imageBase);
        // Cleanup-only can hold only for exactly one record; zero or several records make it false
        // from the start.
        bool expandedCleanup = last - first == 1;
        for (int index = first; index < last; index++)
        {
            var record = records.records[index];
            var header = Read(record.Unwind, 4);
            // The low three bits are the unwind version; only 1 and 2 pass.
            if (header is not { Length: 4 } || (header[0] & 7) is not (1 or 2))
                return false;
            int flags = header[0] >> 3;
            // Any flag above the low three refuses; records with the chain bit, or with neither
            // handler bit, carry no handler data and are skipped.
            if ((flags & ~7) != 0) return false;
            if ((flags & 4) != 0 || (flags & 3) == 0) continue;
            // Handler data follows the unwind codes, padded to an even count: CountOfCodes 3 gives
            // (3+1)&~1 = 4 two-byte slots, so offset 4 + 8 = 12.
            uint offset = 4 + (((uint)header[2] + 1) & ~1U) * 2;
            // The trailer holds the personality routine's RVA, then the handler data RVA.
            if (record.Unwind > 0xffffffffUL - offset || Read(record.Unwind + offset, 8) is not { Length: 8 } trailer)
                return false;
            uint personality = BitConverter.ToUInt32(trailer, 0), data = BitConverter.ToUInt32(trailer, 4);
            if (imageBase > ulong.MaxValue - personality) return false;
            // From here a failure is reported as a personality certificate refusal until
            // NativeFh4EntryProof sets its own.
            refusal = "fh4-runtime-code-certificate";
            if (!Personalities.GetOrCreateValue(binary).GetOrAdd(imageBase + personality,
                personalityAddress => NativeFh4RuntimeProof.TryRecognize(personalityAddress, imageBase, ReadImageAddress, ReadAddress, ReadImport, out _)))
                return false;
            if (!NativeFh4EntryProof.TryRead(record.Start, record.End, data, Read, IsExecutable, out var frameEntries, out refusal, out bool recordCleanup, out var frameStates, out var classifiedFrameEntries)) return false;
            foreach (var entry in classifiedFrameEntries)
                expandedClassified.Add(new Entry(imageBase + entry.Address, entry.Role, entry.FrameOffset));
            expandedCleanup &= recordCleanup;
            foreach (var state in frameStates)
            {
                // Records may repeat an address's state, but two different states for one address,
                // other than start, refuse the function.
                if (expandedStates.TryGetValue(imageBase + state.Key, out uint previous) && previous != state.Value && imageBase + state.Key != start)
                    return false;
                expandedStates[imageBase + state.Key] = state.Value;
            }
            foreach (uint frameEntry in frameEntries)
                expandedEntries.Add(imageBase + frameEntry);
        }
        entries = expandedEntries;
        ipStates = expandedStates;
        cleanupOnly = expandedCleanup;
        classified = expandedClassified;
        refusal = "";
        return true;
        // Copies count bytes at a virtual address only when they are file-backed and occupy one
        // contiguous raw span.
        byte[]? ReadAddress(ulong at, int count)
        {
            if (count <= 0 || at > ulong.MaxValue - (uint)count || !binary.IsFileBackedData(at, count)
                || !binary.TryMapVirtualAddressToRaw(at, out long rawFirst)
                || !binary.TryMapVirtualAddressToRaw(at + (uint)count - 1, out long rawLast)
                || rawFirst < 0 || rawLast >= binary.RawLength || rawLast - rawFirst != count - 1)
                return null;
            byte[] copy = new byte[count];
            System.Array.Copy(binary.GetRawBinaryArray(), rawFirst, copy, 0, count);
            return copy;
        }
        // Refuses addresses below imageBase or more than 0xffffffff above it.
        byte[]? ReadImageAddress(ulong at, int count) =>
            at < imageBase || at - imageBase > 0xffffffffUL
                ? null : Read((uint)(at - imageBase), count);
        // The whole read must fit in the raw data of one section whose 0x80000000 bit is clear.
        byte[]? Read(uint rva, int count)
        {
            return count > 0 && imageBase <= ulong.MaxValue - rva
                && sections.Any(s => (s.Characteristics & 0x80000000) == 0 && rva >= s.Rva && (ulong)rva - s.Rva + (uint)count <= s.RawSize)
                    ? ReadAddress(imageBase + rva, count) : null;
        }
        // Requires a section with the 0x20000000 bit and that Read can reach the byte.
        bool IsExecutable(uint rva) =>
            imageBase <= ulong.MaxValue - rva
            && sections.Any(s => (s.Characteristics & 0x20000000) != 0 && rva >= s.Rva && (ulong)rva - s.Rva < s.RawSize)
            && Read(rva, 1) is not null;
        // The import map is built on first use and reused within this call.
        string? ReadImport(ulong slot)
        {
            imports ??= ReadImports(binary.GetRawBinaryArray(), imageBase, Read);
            return imports.GetValueOrDefault(slot);
        }
    }

    /// <summary>
    /// Maps each absolute IAT slot address to "module!function" by walking PE32+ import
    /// descriptors, bounded to 256 descriptors, 4096 slots per module and 128-byte names.
    /// </summary>
    internal static Dictionary<ulong, string> ReadImports(byte[] raw, ulong imageBase, Func<uint, int, byte[]?> read)
    {
        var result = new Dictionary<ulong, string>();
        var seenNames = new HashSet<ulong>();
        if (raw.Length < 64) return result;
        int peOffset = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(60));
        if (peOffset < 0 || peOffset > raw.Length - 152) return result;
        // In a PE32+ header, offset 144 from the signature is the import directory's RVA: 24
        // header bytes plus 120 into the optional header.
        uint importRva = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(peOffset + 144));
        for (uint descriptor = 0; descriptor < 256; descriptor++)
        {
            if (importRva > uint.MaxValue - descriptor * 20) break;
            // Descriptors are 20 bytes: lookup table RVA at 0, module name RVA at 12, IAT RVA at
            // 16.
            if (read(importRva + descriptor * 20, 20) is not { Length: 20 } row) break;
            uint lookup = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(0));
            uint module = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(12));
            uint iat = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(16));
            if (lookup == 0 && module == 0 && iat == 0) break;
            if (lookup == 0 || iat == 0) continue;
            if (AsciiZ(module) is not { } moduleName) continue;
            for (uint slot = 0; slot < 4096; slot++)
            {
                if (lookup > uint.MaxValue - slot * 8UL || iat > uint.MaxValue - slot * 8UL) break;
                if (read(lookup + slot * 8, 8) is not { Length: 8 } lrow) break;
                ulong runtimeSlot = imageBase + iat + slot * 8UL;
                // A slot address seen twice, as when two descriptors share IAT space, discards all
                // results and returns an empty map.
                if (!seenNames.Add(runtimeSlot)) return new();
                ulong value = BitConverter.ToUInt64(lrow, 0);
                if (value == 0) break;
                // Values wider than 32 bits, including ordinal imports with the top bit set, are
                // skipped.
                if (value > 0xffffffffUL) continue;
                // IMAGE_IMPORT_BY_NAME.Name starts after its two-byte Hint.
                if (value > 0xffffffffUL - 2) continue;
                if (AsciiZ((uint)value + 2) is { } name)
                    result[imageBase + iat + slot * 8] = moduleName + "!" + name;
            }
        }
        return result;
        // An unreadable byte, or no terminator within 128 bytes, gives null.
        string? AsciiZ(uint rva)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < 128; i++)
            {
                if (rva > uint.MaxValue - (uint)i || read(rva + (uint)i, 1) is not { Length: 1 } one) return null;
                if (one[0] == 0) return Encoding.ASCII.GetString(bytes.ToArray());
                bytes.Add(one[0]);
            }
            return null;
        }
    }
    internal sealed record Entry(ulong Address, NativeFh4EntryProof.EntryRole Role, uint? FrameOffset);
}
