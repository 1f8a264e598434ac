// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a Windows PE binary
// (GameAssembly.dll). Headers, sections, exports, imports and the .pdata runtime functions come from
// AsmResolver.PE; address mapping goes through the section table (file-backed bytes only: the
// zero-filled tail of a section past SizeOfRawData has no file offset). The registration tables are
// read by Il2CppBinary; the C++ exception regions by PeExceptionRegionTable.

using AsmResolver.PE;
using AsmResolver.PE.Exceptions;
using AsmResolver.PE.File;

namespace LibCpp2IL.PE;

public sealed class PE : Il2CppBinary
{
    private readonly Section[] _sections;
    private readonly uint _sizeOfHeaders;
    private readonly Dictionary<string, ulong> _exportsByName = new();
    private readonly Dictionary<ulong, string> _exportsByAddress = new();
    private readonly RuntimeFunction[] _functions;
    private readonly Lazy<PeExceptionRegionTable> _exceptionRegions;

    internal readonly record struct Section(string Name, uint VirtualAddress, uint VirtualSize, uint RawOffset, uint RawSize, SectionFlags Flags)
    {
        /// <summary>Bytes of the section that are in the file (and mapped).</summary>
        public uint FileBackedSize => VirtualSize == 0 ? RawSize : Math.Min(VirtualSize, RawSize);
    }

    /// <summary>One .pdata entry: [Begin, End) as RVAs, with its unwind info.</summary>
    internal readonly record struct RuntimeFunction(uint Begin, uint End, X64UnwindInfo? UnwindInfo);

    public PE(byte[] raw) : base(raw)
    {
        var file = PEFile.FromBytes(raw);
        is32Bit = file.OptionalHeader.Magic == OptionalHeaderMagic.PE32;
        ImageBase = file.OptionalHeader.ImageBase;
        _sizeOfHeaders = file.OptionalHeader.SizeOfHeaders;
        _sections = file.Sections.Select(s => s.CreateHeader())
            .Select(h => new Section(h.Name.ToString(), h.VirtualAddress, h.VirtualSize, h.PointerToRawData, h.SizeOfRawData, h.Characteristics))
            .ToArray();

        var image = PEImage.FromFile(file);
        if (image.Exports != null)
        {
            foreach (var export in image.Exports.Entries)
            {
                if (!export.IsByName || export.IsForwarder || export.Address == null)
                    continue;
                var address = ImageBase + export.Address.Rva;
                _exportsByName[export.Name!] = address;
                _exportsByAddress.TryAdd(address, export.Name!);
            }
        }

        ImportsByAddressTableEntry = image.Imports
            .SelectMany(module => module.Symbols)
            .Where(symbol => symbol.IsImportByName && symbol.AddressTableEntry != null)
            .GroupBy(symbol => ImageBase + symbol.AddressTableEntry!.Rva)
            .ToDictionary(g => g.Key, g => g.First().Name!);

        _functions = image.Exceptions?.GetFunctions().OfType<X64RuntimeFunction>()
            .Select(f => new RuntimeFunction(f.Begin.Rva, f.End.Rva, f.UnwindInfo)).OrderBy(f => f.Begin).ToArray() ?? [];

        _exceptionRegions = new Lazy<PeExceptionRegionTable>(() => new PeExceptionRegionTable(this), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public ulong ImageBase { get; }

    /// <summary>The C++ exception regions described by .pdata, the unwind info and the MSVC EH tables (built on first use).</summary>
    public PeExceptionRegionTable ExceptionRegions => _exceptionRegions.Value;

    internal IReadOnlyList<RuntimeFunction> RuntimeFunctions => _functions;

    /// <summary>Imported function names by the virtual address of their import-address-table slot.</summary>
    internal IReadOnlyDictionary<ulong, string> ImportsByAddressTableEntry { get; }

    public override bool TryMapVirtualAddressToRaw(ulong virtualAddress, out long raw)
    {
        raw = -1;
        if (virtualAddress < ImageBase || virtualAddress - ImageBase > uint.MaxValue)
            return false;
        var rva = (uint)(virtualAddress - ImageBase);
        if (rva < _sizeOfHeaders && rva < RawLength)
        {
            raw = rva;
            return true;
        }

        foreach (var section in _sections)
        {
            if (rva < section.VirtualAddress || rva - section.VirtualAddress >= section.FileBackedSize)
                continue;
            raw = (long)section.RawOffset + (rva - section.VirtualAddress);
            return raw < RawLength;
        }

        return false;
    }

    public override bool IsFileBackedData(ulong address, int length) => FindSection(address, length) != null;

    public override bool IsInReadOnlyData(ulong address, int length) =>
        FindSection(address, length) is { } section
        && (section.Flags & SectionFlags.ContentInitializedData) != 0
        && (section.Flags & (SectionFlags.MemoryWrite | SectionFlags.MemoryExecute | SectionFlags.ContentCode)) == 0;

    private Section? FindSection(ulong address, int length)
    {
        if (address < ImageBase || address - ImageBase > uint.MaxValue)
            return null;
        var rva = address - ImageBase;
        var size = (ulong)Math.Max(length, 1);
        foreach (var section in _sections)
            if (rva >= section.VirtualAddress && rva - section.VirtualAddress + size <= section.FileBackedSize)
                return (long)section.RawOffset + (long)(rva - section.VirtualAddress) + (long)size <= RawLength ? section : null;
        return null;
    }

    private protected override IEnumerable<(ulong VirtualAddress, long RawOffset, int RawSize)> GetDataSections() =>
        _sections
            .Where(s => (s.Flags & SectionFlags.ContentInitializedData) != 0 && (s.Flags & (SectionFlags.MemoryExecute | SectionFlags.ContentCode)) == 0)
            .Where(s => s.RawOffset < RawLength)
            .Select(s => (ImageBase + s.VirtualAddress, (long)s.RawOffset, (int)Math.Min(s.FileBackedSize, RawLength - s.RawOffset)));

    public override IEnumerable<KeyValuePair<string, ulong>> GetExportedFunctions() => _exportsByName;

    public override ulong GetVirtualAddressOfExportedFunctionByName(string name) => _exportsByName.GetValueOrDefault(name);

    public override bool TryGetExportedFunctionName(ulong address, out string name) => _exportsByAddress.TryGetValue(address, out name!);

    public override bool TryGetFunctionStart(ulong address, out ulong start)
    {
        start = 0;
        if (FindFunction(address) is not { } function)
            return false;
        start = ImageBase + function.Begin;
        return true;
    }

    public override bool TryGetFunctionEnd(ulong address, out ulong end)
    {
        end = 0;
        if (FindFunction(address) is not { } function)
            return false;
        end = ImageBase + function.End;
        return true;
    }

    /// <summary>The .pdata entry whose [Begin, End) contains the address.</summary>
    internal RuntimeFunction? FindFunction(ulong address)
    {
        if (address < ImageBase || address - ImageBase > uint.MaxValue)
            return null;
        var rva = (uint)(address - ImageBase);
        int low = 0, high = _functions.Length - 1;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            if (_functions[middle].Begin > rva)
                high = middle - 1;
            else if (_functions[middle].End <= rva)
                low = middle + 1;
            else
                return _functions[middle];
        }

        return null;
    }
}
