// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the abstract native binary.
// Format-specific parts (address mapping, sections, exports, function bounds) come from the subclass
// (LibCpp2IL.PE.PE); this class finds and reads the v29 registration tables itself by scanning the
// initialised-data sections as the engine lays them out (see BinaryStructures/RegistrationLayout.cs
// for the exact search), and builds the shared objects: Il2CppTypes, method specs, generic method
// instances (Cpp2IlMethodRef), codegen modules, sizes, field offsets and metadata-usage slots.

using System.Runtime.InteropServices;
using System.Text;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace LibCpp2IL;

public abstract class Il2CppBinary : ClassReadingBinaryReader
{
    private readonly Dictionary<ulong, Il2CppType> _typesByAddress = new();
    private readonly Dictionary<ulong, Il2CppGenericClass> _genericClassesByAddress = new();
    private readonly Dictionary<string, Il2CppCodeGenModule> _modulesByName = new();
    private readonly Dictionary<ulong, MetadataUsage> _usagesBySlot = new();
    private Il2CppMetadata _metadata;
    private RegistrationLayout.CodeRegistration _codeRegistration;
    private RegistrationLayout.MetadataRegistration _metadataRegistration;
    private ulong[] _fieldOffsetPointers = [];
    private ulong[] _typeSizePointers = [];

    protected Il2CppBinary(byte[] raw) : base(raw)
    {
    }

    // ----- raw file -------------------------------------------------------------------------------

    public long RawLength => Raw.Length;

    public int PointerSizeBytes => is32Bit ? 4 : 8;

    public long PointerSize => PointerSizeBytes;

    /// <summary>The whole file exactly as on disk (the same array every call).</summary>
    public byte[] GetRawBinaryArray() => Raw;

    public ReadOnlySpan<byte> GetRawBinaryContent() => Raw;

    public byte GetByteAtRawAddress(ulong raw) => Raw[checked((int)raw)];

    public byte[] ReadByteArrayAtRawAddress(long raw, int count)
    {
        if (raw < 0 || count < 0 || raw + count > Raw.Length)
            throw new ArgumentOutOfRangeException(nameof(raw), $"[0x{raw:X}, +{count}) is outside the file");
        return Raw.AsSpan((int)raw, count).ToArray();
    }

    // ----- format-specific ------------------------------------------------------------------------

    /// <summary>Maps a virtual address to its file offset; false when the address has no file bytes.</summary>
    public abstract bool TryMapVirtualAddressToRaw(ulong virtualAddress, out long raw);

    /// <summary>Maps a virtual address to its file offset; on failure throws, or returns -1 when throwOnError is false.</summary>
    public long MapVirtualAddressToRaw(ulong virtualAddress, bool throwOnError = true)
    {
        if (TryMapVirtualAddressToRaw(virtualAddress, out var raw))
            return raw;
        if (throwOnError)
            throw new ArgumentOutOfRangeException(nameof(virtualAddress), $"0x{virtualAddress:X} is not backed by the file");
        return -1;
    }

    /// <summary>True when [address, address + length) lies in one section's file-backed bytes.</summary>
    public abstract bool IsFileBackedData(ulong address, int length);

    /// <summary>True when [address, address + length) lies in the file bytes of a read-only, non-code data section.</summary>
    public abstract bool IsInReadOnlyData(ulong address, int length);

    public abstract IEnumerable<KeyValuePair<string, ulong>> GetExportedFunctions();

    /// <summary>The export's virtual address, 0 when there is no such export.</summary>
    public abstract ulong GetVirtualAddressOfExportedFunctionByName(string name);

    public abstract bool TryGetExportedFunctionName(ulong address, out string name);

    /// <summary>Start of the native function (unwind entry) containing the address.</summary>
    public abstract bool TryGetFunctionStart(ulong address, out ulong start);

    /// <summary>End (exclusive) of the native function (unwind entry) containing the address.</summary>
    public abstract bool TryGetFunctionEnd(ulong address, out ulong end);

    /// <summary>The initialised, non-code data sections: (virtual address, file offset, file-backed size).</summary>
    private protected abstract IEnumerable<(ulong VirtualAddress, long RawOffset, int RawSize)> GetDataSections();

    // ----- what the registrations give ------------------------------------------------------------

    /// <summary>Virtual address of the Il2CppCodeRegistration found in the file.</summary>
    public ulong CodeRegistrationAddress { get; private set; }

    /// <summary>Virtual address of the Il2CppMetadataRegistration found in the file.</summary>
    public ulong MetadataRegistrationAddress { get; private set; }

    /// <summary>metadataRegistration.types, one shared Il2CppType per entry (index = TypeIndex).</summary>
    public Il2CppType[] AllTypes { get; private set; } = [];

    /// <summary>metadataRegistration.methodSpecs, one shared object per entry.</summary>
    public Il2CppMethodSpec[] MethodSpecs { get; private set; } = [];

    /// <summary>metadataRegistration.genericInsts, resolved.</summary>
    public Il2CppType[][] GenericInsts { get; private set; } = [];

    /// <summary>Every registered generic method instance, grouped by its generic method definition.</summary>
    public Dictionary<Il2CppMethodDefinition, List<Cpp2IlMethodRef>> ConcreteGenericMethods { get; } = new();

    /// <summary>The same instances keyed by their native code address (shared code gives several).</summary>
    public Dictionary<ulong, List<Cpp2IlMethodRef>> ConcreteGenericImplementationsByAddress { get; } = new();

    /// <summary>Metadata usages by the address of their global slot.</summary>
    public IReadOnlyDictionary<ulong, MetadataUsage> MetadataUsagesBySlot => _usagesBySlot;

    public Il2CppType? GetTypeByIndex(int index) => index >= 0 && index < AllTypes.Length ? AllTypes[index] : null;

    internal Il2CppCodeGenModule? GetCodeGenModule(string imageName) => _modulesByName.GetValueOrDefault(imageName);

    internal MetadataUsage? GetUsageBySlot(ulong address) => _usagesBySlot.GetValueOrDefault(address);

    internal bool TryGetTypeDefinitionSizes(int typeDefinitionIndex, out RegistrationLayout.TypeDefinitionSizes sizes)
    {
        sizes = default;
        if (typeDefinitionIndex < 0 || typeDefinitionIndex >= _typeSizePointers.Length || _typeSizePointers[typeDefinitionIndex] == 0)
            return false;
        return TryReadAt(_typeSizePointers[typeDefinitionIndex], out sizes);
    }

    internal int[]? GetFieldOffsets(int typeDefinitionIndex, int fieldCount)
    {
        if (fieldCount == 0 || typeDefinitionIndex < 0 || typeDefinitionIndex >= _fieldOffsetPointers.Length || _fieldOffsetPointers[typeDefinitionIndex] == 0)
            return null;
        return ReadArray<int>(_fieldOffsetPointers[typeDefinitionIndex], fieldCount);
    }

    // ----- loading --------------------------------------------------------------------------------

    /// <summary>Finds and reads the registrations for this metadata (called once, before Il2CppMetadata.Link).</summary>
    internal void Init(Il2CppMetadata metadata)
    {
        // 32-bit binaries throw here in this stub, unlike LibCpp2IL, which also reads 32-bit
        // binaries. Everything below may therefore assume 8-byte pointers, such as the 8-byte
        // stride used for the adjustor thunk table.
        if (is32Bit)
            throw new NotSupportedException("only 64-bit binaries are read");
        _metadata = metadata;

        CodeRegistrationAddress = FindCodeRegistration()
            ?? throw new InvalidDataException("no Il2CppCodeRegistration found (no codegen module array naming the metadata's images)");
        MetadataRegistrationAddress = FindMetadataRegistration()
            ?? throw new InvalidDataException("no Il2CppMetadataRegistration found (no fieldOffsets/typeDefinitionsSizes counts matching the type definitions)");
        _codeRegistration = ReadAt<RegistrationLayout.CodeRegistration>(CodeRegistrationAddress);
        _metadataRegistration = ReadAt<RegistrationLayout.MetadataRegistration>(MetadataRegistrationAddress);
        var mr = _metadataRegistration;

        var typePointers = ReadArray<ulong>(mr.types, checked((int)mr.typesCount));
        AllTypes = typePointers.Select(ReadType).ToArray();
        for (var i = 0; i < AllTypes.Length; i++)
            if (AllTypes[i].Index < 0)
                AllTypes[i].Index = i;

        GenericInsts = ReadArray<ulong>(mr.genericInsts, checked((int)mr.genericInstsCount)).Select(ReadGenericInst).ToArray();

        MethodSpecs = ReadArray<RegistrationLayout.MethodSpec>(mr.methodSpecs, checked((int)mr.methodSpecsCount))
            .Select((raw, i) => new Il2CppMethodSpec(i, raw)
            {
                MethodDefinition = metadata.MethodDefinitions[raw.methodDefinitionIndex],
                GenericClassParams = raw.classIndexIndex >= 0 ? GenericInsts[raw.classIndexIndex] : [],
                GenericMethodParams = raw.methodIndexIndex >= 0 ? GenericInsts[raw.methodIndexIndex] : [],
            }).ToArray();

        ReadGenericMethodTable();

        _fieldOffsetPointers = ReadArray<ulong>(mr.fieldOffsets, checked((int)mr.fieldOffsetsCount));
        _typeSizePointers = ReadArray<ulong>(mr.typeDefinitionsSizes, checked((int)mr.typeDefinitionsSizesCount));

        foreach (var module in ReadArray<ulong>(_codeRegistration.codeGenModules, checked((int)_codeRegistration.codeGenModulesCount)).Select(ReadCodeGenModule))
            _modulesByName[module.Name] = module;

        if (mr.metadataUsagesCount != 0 && mr.metadataUsages != 0)
        {
            foreach (var slot in ReadArray<ulong>(mr.metadataUsages, checked((int)mr.metadataUsagesCount)))
                if (TryReadAt(slot, out ulong encoded) && MetadataUsage.FromEncodedIndex(metadata, this, encoded, slot) is { } usage)
                    _usagesBySlot[slot] = usage;
        }
    }

    private void ReadGenericMethodTable()
    {
        var cr = _codeRegistration;
        var mr = _metadataRegistration;
        var pointers = ReadArray<ulong>(cr.genericMethodPointers, checked((int)cr.genericMethodPointersCount));
        foreach (var entry in ReadArray<RegistrationLayout.GenericMethodFunctionsDefinitions>(mr.genericMethodTable, checked((int)mr.genericMethodTableCount)))
        {
            if (entry.genericMethodIndex < 0 || entry.genericMethodIndex >= MethodSpecs.Length)
                continue;
            var spec = MethodSpecs[entry.genericMethodIndex];
            var pointer = entry.methodIndex >= 0 && entry.methodIndex < pointers.Length ? pointers[entry.methodIndex] : 0;
            ulong thunk = 0;
            if (entry.adjustorThunkIndex >= 0 && cr.genericAdjustorThunks != 0)
                TryReadAt(cr.genericAdjustorThunks + 8UL * (ulong)entry.adjustorThunkIndex, out thunk);
            var reference = new Cpp2IlMethodRef(spec) { GenericVariantPtr = pointer, AdjustorThunkPtr = thunk };

            if (!ConcreteGenericMethods.TryGetValue(spec.MethodDefinition, out var byMethod))
                ConcreteGenericMethods[spec.MethodDefinition] = byMethod = [];
            byMethod.Add(reference);
            if (pointer == 0)
                continue;
            if (!ConcreteGenericImplementationsByAddress.TryGetValue(pointer, out var byAddress))
                ConcreteGenericImplementationsByAddress[pointer] = byAddress = [];
            byAddress.Add(reference);
        }
    }

    private Il2CppCodeGenModule ReadCodeGenModule(ulong address)
    {
        var raw = ReadAt<RegistrationLayout.CodeGenModule>(address);
        var name = ReadCString(raw.moduleName) ?? throw new InvalidDataException($"codegen module at 0x{address:X} has no readable name");
        var pointers = ReadArray<ulong>(raw.methodPointers, checked((int)raw.methodPointerCount));

        var rgctxs = ReadArray<RegistrationLayout.RGCTXDefinition>(raw.rgctxs, checked((int)raw.rgctxsCount)).Select(ReadRgctx).ToArray();
        var byToken = new Dictionary<uint, Il2CppRGCTXDefinition[]>();
        foreach (var range in ReadArray<RegistrationLayout.TokenRangePair>(raw.rgctxRanges, checked((int)raw.rgctxRangesCount)))
        {
            if (range.start < 0 || range.length <= 0 || range.start + range.length > rgctxs.Length)
                throw new InvalidDataException($"rgctx range of token 0x{range.token:X8} in {name} is outside its rgctx table");
            byToken[range.token] = rgctxs.AsSpan(range.start, range.length).ToArray();
        }

        return new Il2CppCodeGenModule(address, name, pointers, byToken);
    }

    private Il2CppRGCTXDefinition ReadRgctx(RegistrationLayout.RGCTXDefinition raw)
    {
        var kind = (Il2CppRGCTXDataType)(int)raw.type;
        if (kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CONSTRAINED)
        {
            var constrained = ReadAt<RegistrationLayout.RGCTXConstrainedData>(raw.data);
            var method = MetadataUsage.FromEncodedIndex(_metadata, this, constrained.encodedMethodIndex, 0, false);
            return new Il2CppRGCTXDefinition(kind, constrained.typeIndex)
            {
                EncodedMethodIndex = constrained.encodedMethodIndex,
                Type = GetTypeByIndex(constrained.typeIndex),
                MethodSpec = method is { Type: MetadataUsageType.MethodRef, IsValid: true } ? method.AsMethodSpec() : null,
            };
        }

        var index = raw.data == 0 ? -1 : ReadAt<int>(raw.data);
        return new Il2CppRGCTXDefinition(kind, index)
        {
            Type = kind is Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY
                ? GetTypeByIndex(index) : null,
            MethodSpec = kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD && index >= 0 && index < MethodSpecs.Length ? MethodSpecs[index] : null,
        };
    }

    private Il2CppType[] ReadGenericInst(ulong address)
    {
        var inst = ReadAt<RegistrationLayout.GenericInst>(address);
        return ReadArray<ulong>(inst.type_argv, checked((int)inst.type_argc)).Select(ReadType).ToArray();
    }

    private Il2CppType ReadType(ulong address)
    {
        if (_typesByAddress.TryGetValue(address, out var known))
            return known;
        var raw = ReadAt<RegistrationLayout.Type>(address);
        var type = _typesByAddress[address] = new Il2CppType(address, raw);
        var definitions = _metadata.TypeDefinitions;
        var index = (int)(uint)raw.data;
        switch (type.Type)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_PTR:
                type.ElementType = ReadType(raw.data);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY:
                type.ElementType = ReadType(raw.data);
                type.ArrayRank = 1;
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_ARRAY:
                var array = ReadAt<RegistrationLayout.ArrayType>(raw.data);
                type.ElementType = ReadType(array.etype);
                type.ArrayRank = array.rank;
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST:
                type.GenericClass = ReadGenericClass(raw.data);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_VAR:
            case Il2CppTypeEnum.IL2CPP_TYPE_MVAR:
                type.GenericParameter = index >= 0 && index < _metadata.GenericParameters.Length ? _metadata.GenericParameters[index] : null;
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE
                or >= Il2CppTypeEnum.IL2CPP_TYPE_VOID and <= Il2CppTypeEnum.IL2CPP_TYPE_STRING
                or Il2CppTypeEnum.IL2CPP_TYPE_TYPEDBYREF or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U
                or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT:
                type.TypeDefinition = index >= 0 && index < definitions.Length ? definitions[index] : null;
                break;
        }

        return type;
    }

    private Il2CppGenericClass ReadGenericClass(ulong address)
    {
        if (_genericClassesByAddress.TryGetValue(address, out var known))
            return known;
        var raw = ReadAt<RegistrationLayout.GenericClass>(address);
        var generic = _genericClassesByAddress[address] = new Il2CppGenericClass(address);
        generic.GenericTypeDefinitionType = ReadType(raw.type);
        generic.ClassArguments = raw.class_inst != 0 ? ReadGenericInst(raw.class_inst) : [];
        generic.MethodArguments = raw.method_inst != 0 ? ReadGenericInst(raw.method_inst) : [];
        return generic;
    }

    // ----- locating the registrations -------------------------------------------------------------

    private ulong? FindCodeRegistration()
    {
        var images = _metadata.ImageDefinitions;
        if (images.Length == 0)
            return null;
        var imageNames = images.Select(i => i.Name).ToHashSet();
        var count = (ulong)images.Length;

        var strings = FindBytes(Encoding.UTF8.GetBytes(images[0].Name + "\0")).ToHashSet();
        var modules = ScanQwords(strings).Select(hit => hit.Address).ToHashSet();
        var elements = ScanQwords(modules).Select(hit => hit.Address).ToList();
        var arrayStarts = new HashSet<ulong>();
        foreach (var element in elements)
            for (ulong i = 0; i < count && 8 * i <= element; i++)
                arrayStarts.Add(element - 8 * i);

        foreach (var (address, _) in ScanQwords(arrayStarts))
        {
            if (address < RegistrationLayout.CodeRegistration.CodeGenModulesCountOffset + 8 || !TryReadAt(address - 8, out ulong moduleCount) || moduleCount != count)
                continue;
            var registration = address - RegistrationLayout.CodeRegistration.CodeGenModulesCountOffset - 8;
            if (!TryReadAt(registration, out RegistrationLayout.CodeRegistration candidate)
                || !TryReadArray(candidate.codeGenModules, (int)count, out ulong[] modulePointers))
                continue;
            var names = modulePointers.Select(p => TryReadAt(p, out ulong namePointer) ? ReadCString(namePointer) : null).ToList();
            if (names.All(n => n != null && imageNames.Contains(n)) && names.Distinct().Count() == names.Count)
                return registration;
        }

        return null;
    }

    private ulong? FindMetadataRegistration()
    {
        var count = (ulong)_metadata.TypeDefinitions.Length;
        const int countOffset = RegistrationLayout.MetadataRegistration.FieldOffsetsCountOffset;
        foreach (var (address, _) in ScanQwords([count]))
        {
            if (address < countOffset)
                continue;
            var registration = address - countOffset;
            if (!TryReadAt(registration, out RegistrationLayout.MetadataRegistration candidate))
                continue;
            if (candidate.fieldOffsetsCount != count || candidate.typeDefinitionsSizesCount != count)
                continue;
            if (candidate.typesCount == 0 || candidate.typesCount > int.MaxValue / 16
                || !TryReadArray(candidate.types, (int)candidate.typesCount, out ulong[] types)
                || !TryReadArray(candidate.typeDefinitionsSizes, (int)count, out ulong[] sizes)
                || !TryReadArray(candidate.fieldOffsets, (int)count, out ulong[] offsets))
                continue;
            // Every entry must point at a record of its kind: types at Il2CppTypes with a known kind byte.
            if (types.All(t => TryReadAt(t, out RegistrationLayout.Type type) && Enum.IsDefined((Il2CppTypeEnum)((type.bits >> 16) & 0xFF)))
                && sizes.All(p => IsFileBackedData(p, RegistrationLayout.TypeDefinitionSizes.Size))
                && offsets.All(p => p == 0 || IsFileBackedData(p, 4)))
                return registration;
        }

        return null;
    }

    /// <summary>Every occurrence (any alignment) of the bytes in the data sections, as virtual addresses.</summary>
    private IEnumerable<ulong> FindBytes(byte[] needle)
    {
        foreach (var (virtualAddress, rawOffset, rawSize) in GetDataSections())
        {
            var position = 0;
            while (position < rawSize)
            {
                var found = Raw.AsSpan((int)rawOffset + position, rawSize - position).IndexOf(needle);
                if (found < 0)
                    break;
                yield return virtualAddress + (ulong)(position + found);
                position += found + 1;
            }
        }
    }

    /// <summary>Every 8-aligned qword of the data sections whose value is in the set, with its virtual address.</summary>
    private List<(ulong Address, ulong Value)> ScanQwords(HashSet<ulong> values)
    {
        var hits = new List<(ulong, ulong)>();
        if (values.Count == 0)
            return hits;
        foreach (var (virtualAddress, rawOffset, rawSize) in GetDataSections())
        {
            var qwords = MemoryMarshal.Cast<byte, ulong>(Raw.AsSpan((int)rawOffset, rawSize & ~7));
            for (var i = 0; i < qwords.Length; i++)
                if (values.Contains(qwords[i]))
                    hits.Add((virtualAddress + 8UL * (ulong)i, qwords[i]));
        }

        return hits;
    }

    // ----- reading by virtual address -------------------------------------------------------------

    private bool TryReadAt<T>(ulong address, out T value) where T : unmanaged
    {
        var size = Marshal.SizeOf<T>();
        if (address != 0 && IsFileBackedData(address, size) && TryMapVirtualAddressToRaw(address, out var raw))
        {
            value = MemoryMarshal.Read<T>(Raw.AsSpan((int)raw, size));
            return true;
        }

        value = default;
        return false;
    }

    private T ReadAt<T>(ulong address) where T : unmanaged =>
        TryReadAt(address, out T value) ? value : throw new InvalidDataException($"0x{address:X} ({typeof(T).Name}) is not in the file");

    private bool TryReadArray<T>(ulong address, int count, out T[] values) where T : unmanaged
    {
        values = [];
        if (count == 0)
            return true;
        var size = checked(Marshal.SizeOf<T>() * count);
        if (address == 0 || !IsFileBackedData(address, size) || !TryMapVirtualAddressToRaw(address, out var raw))
            return false;
        values = MemoryMarshal.Cast<byte, T>(Raw.AsSpan((int)raw, size)).ToArray();
        return true;
    }

    private T[] ReadArray<T>(ulong address, int count) where T : unmanaged =>
        TryReadArray(address, count, out T[] values) ? values : throw new InvalidDataException($"0x{address:X} ({count} x {typeof(T).Name}) is not in the file");

    private string? ReadCString(ulong address)
    {
        if (address == 0 || !TryMapVirtualAddressToRaw(address, out var raw))
            return null;
        var end = Array.IndexOf(Raw, (byte)0, (int)raw);
        return end < 0 ? null : Encoding.UTF8.GetString(Raw, (int)raw, end - (int)raw);
    }
}
