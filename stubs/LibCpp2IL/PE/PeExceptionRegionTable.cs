// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the C++ exception regions
// of an x64 PE, decoded from .pdata (RUNTIME_FUNCTION) -> UNWIND_INFO (flags EHANDLER/UHANDLER, the
// handler routine and its language-specific data) -> the MSVC C++ EH tables:
// * __CxxFrameHandler4 / __GSHandlerCheck_EH4 ("FH4"): the data starts with the RVA of a FuncInfo4
//   (header byte, then RVAs of the unwind map, try-block map and IP-to-state map, all with FH4's
//   compressed integers); continuations come from HandlerType4 (RVA or offset from the function start).
// * __CxxFrameHandler3 / __GSHandlerCheck_EH ("FH3"): the data starts with the RVA of a FuncInfo
//   (magic 0x19930520..22); the continuation is the address the catch funclet returns in RAX (its
//   last `lea rax, [rip+X]`).
// * __C_specific_handler: its scope records are counted, no regions.
// The handler routine is named through the import it jumps to (a `jmp [rip+IAT]` thunk or the IAT slot
// itself); when it can't be named, a FuncInfo magic selects FH3, otherwise FH4 is tried.
// A region is one try block x one of its catch handlers x one run of code whose EH state lies in the
// try block's [tryLow, tryHigh]: ProtectedStart/End (end exclusive), Handler (catch funclet entry),
// Continuation (where execution resumes after the catch, 0 if unknown) and TypeName (the decorated
// name in the caught type's TypeDescriptor, null for catch (...)). Functions without handler data, or
// whose tables have no try blocks, simply contribute no regions.

using System.Collections;
using System.Text;
using AsmResolver.PE.Exceptions;
using Iced.Intel;

namespace LibCpp2IL.PE;

public sealed class PeExceptionRegion
{
    public ulong ProtectedStart { get; init; }

    public ulong ProtectedEnd { get; init; }

    public ulong Handler { get; init; }

    public ulong Continuation { get; init; }

    public string? TypeName { get; init; }

    /// <summary>Start of the function whose tables describe the region.</summary>
    public ulong FunctionStart { get; init; }

    public override string ToString() =>
        $"try [0x{ProtectedStart:X}, 0x{ProtectedEnd:X}) catch {TypeName ?? "..."} -> 0x{Handler:X}, continue at 0x{Continuation:X}";
}

/// <summary>Regions sorted by ProtectedStart, narrowed by GetRegionsInRange.</summary>
public sealed class PeExceptionRegionList : IReadOnlyList<PeExceptionRegion>
{
    private readonly PeExceptionRegion[] _regions;
    private readonly ulong _longest;

    internal PeExceptionRegionList(PeExceptionRegion[] sortedRegions)
    {
        _regions = sortedRegions;
        _longest = sortedRegions.Length == 0 ? 0 : sortedRegions.Max(r => r.ProtectedEnd - r.ProtectedStart);
    }

    public int Count => _regions.Length;

    public int Length => _regions.Length;

    public PeExceptionRegion this[int index] => _regions[index];

    /// <summary>The regions whose protected range overlaps [start, endExclusive).</summary>
    public PeExceptionRegionList GetRegionsInRange(ulong start, ulong endExclusive)
    {
        var lowest = start > _longest ? start - _longest : 0;
        int low = 0, high = _regions.Length;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (_regions[middle].ProtectedStart < lowest)
                low = middle + 1;
            else
                high = middle;
        }

        var found = new List<PeExceptionRegion>();
        for (var i = low; i < _regions.Length && _regions[i].ProtectedStart < endExclusive; i++)
            if (_regions[i].ProtectedEnd > start)
                found.Add(_regions[i]);
        return new PeExceptionRegionList(found.ToArray());
    }

    public IEnumerator<PeExceptionRegion> GetEnumerator() => ((IEnumerable<PeExceptionRegion>)_regions).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class PeExceptionRegionTable
{
    private const uint Fh3MagicLow = 0x19930520, Fh3MagicHigh = 0x19930522;
    private readonly PE _pe;
    private readonly Dictionary<string, int> _refusals = new();

    internal PeExceptionRegionTable(PE pe)
    {
        _pe = pe;
        var regions = new List<PeExceptionRegion>();
        var unwindRecords = new HashSet<uint>();
        var seen = new HashSet<(uint, uint)>();

        foreach (var function in pe.RuntimeFunctions)
        {
            RuntimeFunctions++;
            var info = function.UnwindInfo;
            if (info == null)
                continue;
            unwindRecords.Add(info.Rva);
            if ((info.Flags & (X64UnwindFlags.ExceptionHandler | X64UnwindFlags.TerminationHandler)) == 0
                || (info.Flags & X64UnwindFlags.ChainedUnwindInfo) != 0)
                continue;
            LanguageHandlers++;
            try
            {
                // The handler RVA follows the unwind codes, whose count is rounded up to even (read here
                // from the record itself: the library's reader skips that padding).
                var codes = TryReadBytes(info.Rva, 4, out var head) ? head[2] : throw new InvalidDataException("unwind info outside the file");
                var handlerAt = info.Rva + 4 + 2 * (uint)((codes + 1) & ~1);
                var handler = ReadU32(handlerAt);
                var data = handlerAt + 4;
                switch (Classify(handler, data, out var name))
                {
                    case HandlerKind.Fh4:
                        if (seen.Add((ReadU32(data), function.Begin)))
                            ReadFh4(function, ReadU32(data), regions);
                        break;
                    case HandlerKind.Fh3:
                        if (seen.Add((ReadU32(data), function.Begin)))
                            ReadFh3(function, ReadU32(data), regions);
                        break;
                    case HandlerKind.Scope:
                        ScopeRecords += (int)ReadU32(data);
                        break;
                    case HandlerKind.NoTables:
                        break;
                    default:
                        Refuse("handler " + (name ?? "unnamed"));
                        break;
                }
            }
            catch (InvalidDataException e)
            {
                Refuse(e.Message);
            }
        }

        UnwindRecords = unwindRecords.Count;
        Regions = new PeExceptionRegionList(regions.OrderBy(r => r.ProtectedStart).ThenBy(r => r.ProtectedEnd).ToArray());
    }

    public PeExceptionRegionList Regions { get; }

    /// <summary>.pdata entries.</summary>
    public int RuntimeFunctions { get; }

    /// <summary>Distinct UNWIND_INFO records.</summary>
    public int UnwindRecords { get; }

    /// <summary>Unwind records with an exception or termination handler.</summary>
    public int LanguageHandlers { get; }

    /// <summary>Functions with C++ EH tables (FH3 or FH4) read.</summary>
    public int CxxFunctions { get; private set; }

    public int CxxTryBlocks { get; private set; }

    /// <summary>Try blocks whose catches are all catch (...) (no type), the shape of cleanup handlers.</summary>
    public int CxxCleanupTryBlocks { get; private set; }

    public int CxxHandlers { get; private set; }

    /// <summary>__C_specific_handler scope-table records.</summary>
    public int ScopeRecords { get; private set; }

    /// <summary>Why handler data was not decoded, with counts.</summary>
    public IReadOnlyDictionary<string, int> Refusals => _refusals;

    public PeExceptionRegionList GetRegionsInRange(ulong start, ulong endExclusive) => Regions.GetRegionsInRange(start, endExclusive);

    private void Refuse(string reason) => _refusals[reason] = _refusals.GetValueOrDefault(reason) + 1;

    private enum HandlerKind { Unknown, Fh4, Fh3, Scope, NoTables }

    private HandlerKind Classify(uint handlerRva, uint dataRva, out string? name)
    {
        name = ImportedName(handlerRva);
        switch (name)
        {
            case "__CxxFrameHandler4" or "__GSHandlerCheck_EH4":
                return HandlerKind.Fh4;
            case "__CxxFrameHandler3" or "__CxxFrameHandler" or "__GSHandlerCheck_EH":
                return HandlerKind.Fh3;
            case "__C_specific_handler" or "__GSHandlerCheck_SEH":
                return HandlerKind.Scope;
            case "__GSHandlerCheck":
                return HandlerKind.NoTables;
            case null:
                if (TryReadU32(dataRva, out var funcInfo) && TryReadU32(funcInfo, out var magic) && magic is >= Fh3MagicLow and <= Fh3MagicHigh)
                    return HandlerKind.Fh3;
                return HandlerKind.Fh4;
            default:
                return HandlerKind.Unknown;
        }
    }

    // The import a handler routine names: its own IAT slot, or a `jmp qword ptr [rip+disp32]` thunk to one.
    private string? ImportedName(uint handlerRva)
    {
        var address = _pe.ImageBase + handlerRva;
        if (_pe.ImportsByAddressTableEntry.TryGetValue(address, out var direct))
            return direct;
        if (TryReadBytes(handlerRva, 6, out var thunk) && thunk[0] == 0xFF && thunk[1] == 0x25)
        {
            var slot = (ulong)((long)address + 6 + BitConverter.ToInt32(thunk, 2));
            if (_pe.ImportsByAddressTableEntry.TryGetValue(slot, out var viaThunk))
                return viaThunk;
        }

        return null;
    }

    // ----- FH4 --------------------------------------------------------------------------------------

    private void ReadFh4(PE.RuntimeFunction function, uint funcInfoRva, List<PeExceptionRegion> regions)
    {
        var r = new Reader(this, funcInfoRva);
        var header = r.Byte();
        const byte isCatch = 0x01, isSeparated = 0x02, bbt = 0x04, unwindMap = 0x08, tryBlockMap = 0x10;
        if ((header & isCatch) != 0)
            return; // a catch funclet's own info: its parent function carries the regions
        if ((header & isSeparated) != 0)
            throw new InvalidDataException("fh4 separated ip-to-state map");
        if ((header & bbt) != 0)
            r.Compressed();
        if ((header & unwindMap) != 0)
            r.U32();
        var tryMapRva = (header & tryBlockMap) != 0 ? r.U32() : 0;
        var ipMapRva = r.U32();
        CxxFunctions++;
        if (tryMapRva == 0)
            return;

        var states = new List<(uint Rva, int State)>();
        var ipMap = new Reader(this, ipMapRva);
        var ip = function.Begin;
        for (uint i = 0, count = ipMap.Compressed(); i < count; i++)
        {
            ip += ipMap.Compressed();
            states.Add((ip, (int)ipMap.Compressed() - 1));
        }

        var tryMap = new Reader(this, tryMapRva);
        for (uint t = 0, tryCount = tryMap.Compressed(); t < tryCount; t++)
        {
            var tryLow = (int)tryMap.Compressed();
            var tryHigh = (int)tryMap.Compressed();
            tryMap.Compressed(); // catchHigh
            var handlers = new Reader(this, tryMap.U32());
            var catches = new List<(ulong Handler, ulong Continuation, string? TypeName)>();
            for (uint h = 0, handlerCount = handlers.Compressed(); h < handlerCount; h++)
            {
                var flags = handlers.Byte();
                if ((flags & 0x01) != 0)
                    handlers.Compressed(); // adjectives
                var typeRva = (flags & 0x02) != 0 ? handlers.U32() : 0;
                if ((flags & 0x04) != 0)
                    handlers.Compressed(); // catch object frame offset
                var handlerRva = handlers.U32();
                ulong continuation = 0;
                for (int k = 0, continuations = (flags >> 4) & 3; k < continuations; k++)
                {
                    var value = (flags & 0x08) != 0 ? handlers.U32() : function.Begin + handlers.Compressed();
                    if (k == 0)
                        continuation = _pe.ImageBase + value;
                }

                catches.Add((_pe.ImageBase + handlerRva, continuation, TypeName(typeRva)));
            }

            AddRegions(function, states, tryLow, tryHigh, catches, regions);
        }
    }

    // ----- FH3 --------------------------------------------------------------------------------------

    private void ReadFh3(PE.RuntimeFunction function, uint funcInfoRva, List<PeExceptionRegion> regions)
    {
        var r = new Reader(this, funcInfoRva);
        var magic = r.U32();
        if (magic is < Fh3MagicLow or > Fh3MagicHigh)
            throw new InvalidDataException("fh3 bad magic");
        r.U32(); // maxState
        r.U32(); // dispUnwindMap
        var tryCount = r.U32();
        var tryMapRva = r.U32();
        var ipCount = r.U32();
        var ipMapRva = r.U32();
        CxxFunctions++;

        var states = new List<(uint Rva, int State)>();
        var ipMap = new Reader(this, ipMapRva);
        for (uint i = 0; i < ipCount; i++)
            states.Add((ipMap.U32(), (int)ipMap.U32()));

        var tryMap = new Reader(this, tryMapRva);
        for (uint t = 0; t < tryCount; t++)
        {
            var tryLow = (int)tryMap.U32();
            var tryHigh = (int)tryMap.U32();
            tryMap.U32(); // catchHigh
            var catchCount = tryMap.U32();
            var handlers = new Reader(this, tryMap.U32());
            var catches = new List<(ulong Handler, ulong Continuation, string? TypeName)>();
            for (uint h = 0; h < catchCount; h++)
            {
                handlers.U32(); // adjectives
                var typeRva = handlers.U32();
                handlers.U32(); // dispCatchObj
                var handler = _pe.ImageBase + handlers.U32();
                handlers.U32(); // dispFrame
                catches.Add((handler, FunctionReturnedAddress(handler), TypeName(typeRva)));
            }

            AddRegions(function, states, tryLow, tryHigh, catches, regions);
        }
    }

    // The address a catch funclet hands back in RAX: its last `lea rax, [rip+X]`.
    private ulong FunctionReturnedAddress(ulong funclet)
    {
        if (!_pe.TryGetFunctionEnd(funclet, out var end) || end <= funclet || !_pe.TryMapVirtualAddressToRaw(funclet, out var raw)
            || raw + (long)(end - funclet) > _pe.RawLength)
            return 0;
        var decoder = Iced.Intel.Decoder.Create(64, new ByteArrayCodeReader(_pe.GetRawBinaryArray(), (int)raw, (int)(end - funclet)), funclet);
        ulong result = 0;
        while (decoder.IP < end)
        {
            decoder.Decode(out var instruction);
            if (instruction.IsInvalid)
                break;
            if (instruction.Mnemonic == Mnemonic.Lea && instruction.Op0Register == Register.RAX && instruction.IsIPRelativeMemoryOperand)
                result = instruction.IPRelativeMemoryAddress;
        }

        return result;
    }

    // ----- shared -----------------------------------------------------------------------------------

    private void AddRegions(PE.RuntimeFunction function, List<(uint Rva, int State)> states, int tryLow, int tryHigh,
        List<(ulong Handler, ulong Continuation, string? TypeName)> catches, List<PeExceptionRegion> regions)
    {
        CxxTryBlocks++;
        CxxHandlers += catches.Count;
        if (catches.Count > 0 && catches.All(c => c.TypeName == null))
            CxxCleanupTryBlocks++;

        var ranges = new List<(uint Start, uint End)>();
        for (var i = 0; i < states.Count; i++)
        {
            if (states[i].State < tryLow || states[i].State > tryHigh)
                continue;
            var start = states[i].Rva;
            var end = i + 1 < states.Count ? states[i + 1].Rva : function.End;
            if (end <= start)
                continue;
            if (ranges.Count > 0 && ranges[^1].End == start)
                ranges[^1] = (ranges[^1].Start, end);
            else
                ranges.Add((start, end));
        }

        foreach (var (start, end) in ranges)
        foreach (var (handler, continuation, typeName) in catches)
            regions.Add(new PeExceptionRegion
            {
                ProtectedStart = _pe.ImageBase + start,
                ProtectedEnd = _pe.ImageBase + end,
                Handler = handler,
                Continuation = continuation,
                TypeName = typeName,
                FunctionStart = _pe.ImageBase + function.Begin,
            });
    }

    // A TypeDescriptor is { pVFTable, spare, char name[] }: the decorated name starts at +16 on x64.
    private string? TypeName(uint typeDescriptorRva)
    {
        if (typeDescriptorRva == 0 || !_pe.TryMapVirtualAddressToRaw(_pe.ImageBase + typeDescriptorRva + 16, out var raw))
            return null;
        var bytes = _pe.GetRawBinaryArray();
        var end = Array.IndexOf(bytes, (byte)0, (int)raw);
        return end < 0 ? null : Encoding.ASCII.GetString(bytes, (int)raw, end - (int)raw);
    }

    private bool TryReadBytes(uint rva, int count, out byte[] bytes)
    {
        bytes = [];
        var address = _pe.ImageBase + rva;
        if (!_pe.IsFileBackedData(address, count) || !_pe.TryMapVirtualAddressToRaw(address, out var raw))
            return false;
        bytes = _pe.ReadByteArrayAtRawAddress(raw, count);
        return true;
    }

    private bool TryReadU32(uint rva, out uint value)
    {
        value = 0;
        if (!TryReadBytes(rva, 4, out var bytes))
            return false;
        value = BitConverter.ToUInt32(bytes);
        return true;
    }

    private uint ReadU32(uint rva) => TryReadU32(rva, out var value) ? value : throw new InvalidDataException("eh data outside the file");

    private sealed class Reader(PeExceptionRegionTable table, uint rva)
    {
        private uint _at = rva;

        public byte Byte() => table.TryReadBytes(_at++, 1, out var b) ? b[0] : throw new InvalidDataException("eh data outside the file");

        public uint U32()
        {
            var value = table.ReadU32(_at);
            _at += 4;
            return value;
        }

        // FH4 compressed unsigned: the low bits of the first byte give the length (0 -> 1 byte,
        // 01 -> 2, 011 -> 3, 0111 -> 4, 1111 -> a plain uint32 follows).
        public uint Compressed()
        {
            var first = Byte();
            if ((first & 0x0F) == 0x0F)
                return U32();
            var length = (first & 1) == 0 ? 1 : (first & 3) == 1 ? 2 : (first & 7) == 3 ? 3 : 4;
            uint value = first;
            for (var i = 1; i < length; i++)
                value |= (uint)Byte() << (8 * i);
            return value >> length;
        }
    }
}
