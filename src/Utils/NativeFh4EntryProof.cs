/*
 * Parses a compressed per-function exception-handling descriptor and collects the executable
 * addresses it names: cleanup actions, catch handlers and continuations. The full TryRead reads a
 * header, then the unwind map, the IP-to-state map and, if the header asks for it, the try map
 * with its handler maps. All reads go through one Reader that bounds each read and the total bytes
 * read. The shorter overloads forward to it and discard the trailing outputs. On failure it
 * returns false, and refusal keeps the name of the latest stage reached; on success refusal is
 * empty.
 */
namespace Cpp2IL.Core.Utils;

internal static class NativeFh4EntryProof
{
    /// <summary>
    /// The first three roles come from unwind entry types 1, 2 and 3; Handler and Continuation come
    /// from the try map's handler maps.
    /// </summary>
    internal enum EntryRole
    {
        CleanupObject,
        CleanupObjectPointer,
        CleanupFunclet,
        Handler,
        Continuation,
    }

    /// <summary>
    /// FrameOffset is the compressed value read after unwind types 1 and 2, or the value read under
    /// handler flag bit 2; otherwise it is null.
    /// </summary>
    internal sealed record Entry(uint Address, EntryRole Role, uint? FrameOffset = null);

    internal static bool TryRead(uint functionStart, uint functionEnd, uint descriptor, Func<uint, int, byte[]?> read, Func<uint, bool> executable, out HashSet<uint> entries, out string refusal) =>
        TryRead(functionStart, functionEnd, descriptor, read, executable, out entries, out refusal, out _);

    internal static bool TryRead(uint functionStart, uint functionEnd, uint descriptor, Func<uint, int, byte[]?> read, Func<uint, bool> executable, out HashSet<uint> entries, out string refusal, out bool cleanupOnly) =>
        TryRead(functionStart, functionEnd, descriptor, read, executable, out entries, out refusal, out cleanupOnly, out _);

    internal static bool TryRead(uint functionStart, uint functionEnd, uint descriptor, Func<uint, int, byte[]?> read, Func<uint, bool> executable, out HashSet<uint> entries, out string refusal, out bool cleanupOnly, out Dictionary<uint, uint> ipStates) =>
        TryRead(functionStart, functionEnd, descriptor, read, executable, out entries, out refusal, out cleanupOnly, out ipStates, out _);

    /// <summary>
    /// Outputs start empty so every refusal path leaves them empty. Evidence and executableSeen are
    /// published only at the two success returns.
    /// </summary>
    internal static bool TryRead(uint functionStart, uint functionEnd, uint descriptor, Func<uint, int, byte[]?> read, Func<uint, bool> executable, out HashSet<uint> entries, out string refusal, out bool cleanupOnly, out Dictionary<uint, uint> ipStates, out List<Entry> classified)
    {
        entries = [];
        cleanupOnly = false;
        ipStates = [];
        classified = [];
        var evidence = new List<Entry>();
        var executableSeen = new HashSet<uint>();
        var observedIpStates = new Dictionary<uint, uint>();
        refusal = "fh4-descriptor";
        // The function range must be non-empty and at most 0x10000 bytes long.
        if (functionStart >= functionEnd || functionEnd - functionStart > 0x10000)
            return false;
        var r = new Reader(read);
        try
        {
            uint p = descriptor;
            byte fh = r.Byte(ref p);
            // Header bits 0, 1, 2, 6 and 7 must be clear and bit 3 set; bit 4 says whether a try
            // map RVA follows, and bit 5 is not checked.
            if ((fh & 0xC7) != 0 || (fh & 8) == 0)
                return false;
            uint unwindMap = r.Rva(ref p);
            bool hasTryMap = (fh & 0x10) != 0;
            uint tryMap = hasTryMap ? r.Rva(ref p) : 0;
            uint ipMap = r.Rva(ref p);
            if (unwindMap == 0 || hasTryMap && tryMap == 0 || ipMap == 0)
                return false;

            refusal = "fh4-unwind-map";
            p = unwindMap;
            uint unwindCount = r.Count(ref p, 0x1000);
            // Seeds the back-link targets with the offset just before the first entry. With a
            // one-byte count the seed is 0, so the entry at offset 1 must encode previous = 1.
            var states = new HashSet<uint>([p - unwindMap - 1]);
            for (int i = 0; i < unwindCount; i++)
            {
                uint deltaOffset = p - unwindMap;
                uint delta = r.Compressed(ref p);
                uint previous = delta >> 2;
                // Each entry's back-link must land on the seed or on an earlier entry's start
                // offset. The current offset is added only after this check, so links always point
                // strictly backward.
                if (previous > deltaOffset || !states.Contains(deltaOffset - previous))
                    return false;
                states.Add(deltaOffset);
                uint unwindType = delta & 3;
                uint action = 0;
                if (unwindType != 0)
                {
                    action = r.Rva(ref p);
                    if (!executable(action))
                        return false;
                    executableSeen.Add(action);
                }
                // Only types 1 and 2 carry a frame value. Type 0 reads no action and adds no
                // evidence.
                uint? frame = unwindType is 1 or 2 ? r.Compressed(ref p) : null;
                if (unwindType != 0)
                    evidence.Add(new(action, unwindType switch
                    {
                        2 => EntryRole.CleanupObjectPointer,
                        1 => EntryRole.CleanupObject,
                        _ => EntryRole.CleanupFunclet,
                    }, frame));
            }

            refusal = "fh4-ip-map";
            p = ipMap;
            uint ipCount = r.Count(ref p, 0x4000);
            if (ipCount == 0)
                return false;
            uint last = functionStart;
            var observedStates = new HashSet<uint>();
            for (int i = 0; i < ipCount; i++)
            {
                uint deltaIp = r.Compressed(ref p);
                // After the first pair the delta must be nonzero, so addresses strictly increase
                // and observedIpStates.Add never sees a duplicate key.
                if (i != 0 && deltaIp == 0 || deltaIp > uint.MaxValue - last)
                    return false;
                last += deltaIp;
                uint state = r.Compressed(ref p);
                // A state may equal unwindCount. State 0 records no entry, and state n is stored
                // as index n - 1 in observedStates.
                if (last >= functionEnd || state > unwindCount)
                    return false;
                observedIpStates.Add(last, state);
                if (state != 0)
                    observedStates.Add(state - 1);
            }

            // Without a try map, the unwind actions alone are the result and cleanupOnly is set.
            if (!hasTryMap)
            {
                entries = executableSeen;
                cleanupOnly = true;
                ipStates = observedIpStates;
                classified = evidence;
                refusal = "";
                return true;
            }

            refusal = "fh4-try-map";
            p = tryMap;
            uint tryCount = r.Count(ref p, 0x1000);
            if (tryCount == 0)
                return false;
            for (int i = 0; i < tryCount; i++)
            {
                uint low = r.Compressed(ref p);
                uint high = r.Compressed(ref p);
                uint catchCount = r.Compressed(ref p);
                uint handlerMap = r.Rva(ref p);
                // Requires low <= high < catchCount < unwindCount.
                if (low > high || high >= catchCount || catchCount >= unwindCount)
                    return false;
                bool reachable = false;
                // A try range is accepted only if some IP-map state index falls inside [low,
                // high].
                foreach (uint state in observedStates)
                    if (state >= low && state <= high)
                        reachable = true;
                if (!reachable)
                    return false;

                uint c = handlerMap;
                uint handlers = r.Count(ref c, 256);
                if (handlers == 0)
                    return false;
                for (int h = 0; h < handlers; h++)
                {
                    refusal = "fh4-handler";
                    byte flags = r.Byte(ref c);
                    // Bits 6 and 7 must be clear. Bits 4-5 give the continuation count, so 3 is
                    // refused and 0 to 2 continuations follow.
                    if ((flags & 0xc0) != 0 || ((flags >> 4) & 3) == 3)
                        return false;
                    // The compressed value under bit 0 is read only to advance the cursor.
                    if ((flags & 1) != 0)
                        r.Compressed(ref c);
                    if ((flags & 2) != 0 && r.Rva(ref c) == 0)
                        return false;
                    uint? continuationDelta = (flags & 4) != 0 ? r.Compressed(ref c) : null;
                    uint handler = r.Rva(ref c);
                    if (!executable(handler))
                        return false;
                    executableSeen.Add(handler);
                    evidence.Add(new(handler, EntryRole.Handler, continuationDelta));
                    int continuationCount = (flags >> 4) & 3;
                    for (int k = 0; k < continuationCount; k++)
                    {
                        uint continuation;
                        // Bit 3 selects absolute RVAs; otherwise each continuation is a compressed
                        // offset from functionStart, checked for overflow.
                        if ((flags & 8) != 0)
                            continuation = r.Rva(ref c);
                        else
                        {
                            uint continuationOffset = r.Compressed(ref c);
                            if (continuationOffset > uint.MaxValue - functionStart)
                                return false;
                            continuation = functionStart + continuationOffset;
                        }
                        if (!executable(continuation))
                            return false;
                        executableSeen.Add(continuation);
                        evidence.Add(new(continuation, EntryRole.Continuation));
                    }
                }
            }

            entries = executableSeen;
            ipStates = observedIpStates;
            classified = evidence;
            refusal = "";
            return true;
        }
        catch (InvalidOperationException)
        {
            // Here entries is still the set created at the start, because executableSeen is
            // assigned to it only on success.
            entries.Clear();
            return false;
        }
    }

    private sealed class Reader(Func<uint, int, byte[]?> read)
    {
        /// <summary>
        /// Caps the total bytes one TryRead call may read at 131072, across every map.
        /// </summary>
        private int budget = 1 << 17;

        private byte[] Bytes(ref uint at, int count)
        {
            // Address 0, an address whose range would wrap, or running out of budget ends the
            // parse through the caller's catch.
            if (at == 0 || at > uint.MaxValue - count || (budget -= count) < 0)
                throw new InvalidOperationException();
            var result = read(at, count) ?? throw new InvalidOperationException();
            if (result.Length != count)
                throw new InvalidOperationException();
            at += (uint)count;
            return result;
        }

        internal byte Byte(ref uint at) => Bytes(ref at, 1)[0];
        internal uint U32(ref uint at) => BitConverter.ToUInt32(Bytes(ref at, 4));
        internal uint Rva(ref uint at)
        {
            uint value = U32(ref at);
            // Values with the top bit set are refused as RVAs.
            if ((int)value < 0)
                throw new InvalidOperationException();
            return value;
        }
        /// <summary>
        /// The run of low set bits in the first byte chooses the length: 0 gives 1 byte, 01 gives
        /// 2, 011 gives 3, 0111 gives 4, each shifted right by that byte count. For example, bytes
        /// 0x05 0x01 give 0x105 &gt;&gt; 2 = 65.
        /// </summary>
        internal uint Compressed(ref uint at)
        {
            byte first = Byte(ref at);
            for (int bytes = 1; bytes <= 4; bytes++)
            {
                uint mask = (1u << bytes) - 1;
                if ((first & mask) == (mask >> 1))
                {
                    uint result = first;
                    for (int extra = 1; extra < bytes; extra++)
                        result |= (uint)Byte(ref at) << (8 * extra);
                    return result >> bytes;
                }
            }
            // When the low four bits are all set, the first byte is dropped and the next four
            // bytes are the value.
            return U32(ref at);
        }
        internal uint Count(ref uint at, uint limit)
        {
            // Values above limit throw, so the maps' entry counts stay bounded.
            uint value = Compressed(ref at);
            if (value > limit)
                throw new InvalidOperationException();
            return value;
        }
    }
}
