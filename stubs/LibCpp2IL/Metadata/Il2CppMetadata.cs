// Stand-in for the reader of IL2CPP binaries and metadata (outside code): global-metadata.dat of
// version 31 (as Unity 2022.2 - 6000.0 write it; layout in MetadataLayout.cs). Reads the header and
// the tables the model needs (strings, string literals, images, assemblies, type definitions, methods,
// fields and parameters (with their default values), properties, events, interface offsets, generic containers / parameters / constraints, nested types,
// interfaces, vtable methods) into one shared object per index; Link() then joins them with the
// binary's tables (types, sizes, field offsets, method pointers, RGCTX, method specs).

#nullable disable warnings

using System.Runtime.InteropServices;
using System.Text;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppMetadata
{
    private readonly byte[] _bytes;
    private readonly Dictionary<int, string> _strings = new();

    internal MetadataLayout.Header Header;
    internal readonly int[] NestedTypeIndices;
    internal readonly int[] InterfaceIndices;
    internal readonly uint[] VTableMethodIndices;
    internal readonly int[] GenericParameterConstraintIndices;
    private readonly MetadataLayout.InterfaceOffsetPair[] _interfaceOffsets;
    private readonly MetadataLayout.DefaultValue[] _fieldDefaultValues;
    private readonly MetadataLayout.DefaultValue[] _parameterDefaultValues;

    public Il2CppMetadata(byte[] bytes)
    {
        _bytes = bytes;
        if (bytes.Length < MetadataLayout.Header.Size)
            throw new FormatException("global-metadata.dat is shorter than its header");
        Header = MemoryMarshal.Read<MetadataLayout.Header>(bytes);
        if (Header.sanity != MetadataLayout.Sanity)
            throw new FormatException($"bad metadata sanity 0x{Header.sanity:X8} (expected 0x{MetadataLayout.Sanity:X8})");
        // Any header version except the single one in MetadataLayout is rejected here, and
        // MetadataVersion can only become that whole number, whereas LibCpp2IL reads a range of
        // metadata versions, fractional ones such as 24.2 included, and adjusts its record layouts
        // to each.
        if (Header.version != MetadataLayout.Version)
            throw new FormatException($"metadata version {Header.version} is not supported (only {MetadataLayout.Version})");
        MetadataVersion = Header.version;

        var images = Table<MetadataLayout.ImageDefinition>(Header.imagesOffset, Header.imagesSize);
        var assemblies = Table<MetadataLayout.AssemblyDefinition>(Header.assembliesOffset, Header.assembliesSize);
        var types = Table<MetadataLayout.TypeDefinition>(Header.typeDefinitionsOffset, Header.typeDefinitionsSize);
        var methods = Table<MetadataLayout.MethodDefinition>(Header.methodsOffset, Header.methodsSize);
        var fields = Table<MetadataLayout.FieldDefinition>(Header.fieldsOffset, Header.fieldsSize);
        var parameters = Table<MetadataLayout.ParameterDefinition>(Header.parametersOffset, Header.parametersSize);
        var properties = Table<MetadataLayout.PropertyDefinition>(Header.propertiesOffset, Header.propertiesSize);
        var events = Table<MetadataLayout.EventDefinition>(Header.eventsOffset, Header.eventsSize);
        _interfaceOffsets = Table<MetadataLayout.InterfaceOffsetPair>(Header.interfaceOffsetsOffset, Header.interfaceOffsetsSize);
        _fieldDefaultValues = Table<MetadataLayout.DefaultValue>(Header.fieldDefaultValuesOffset, Header.fieldDefaultValuesSize);
        _parameterDefaultValues = Table<MetadataLayout.DefaultValue>(Header.parameterDefaultValuesOffset, Header.parameterDefaultValuesSize);
        var containers = Table<MetadataLayout.GenericContainer>(Header.genericContainersOffset, Header.genericContainersSize);
        var genericParameters = Table<MetadataLayout.GenericParameter>(Header.genericParametersOffset, Header.genericParametersSize);
        var literals = Table<MetadataLayout.StringLiteral>(Header.stringLiteralOffset, Header.stringLiteralSize);
        NestedTypeIndices = Table<int>(Header.nestedTypesOffset, Header.nestedTypesSize);
        InterfaceIndices = Table<int>(Header.interfacesOffset, Header.interfacesSize);
        VTableMethodIndices = Table<uint>(Header.vtableMethodsOffset, Header.vtableMethodsSize);
        GenericParameterConstraintIndices = Table<int>(Header.genericParameterConstraintsOffset, Header.genericParameterConstraintsSize);

        ImageDefinitions = images.Select((r, i) => new Il2CppImageDefinition(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        AssemblyDefinitions = assemblies.Select((r, i) => new Il2CppAssemblyDefinition(i, r,
            new Il2CppAssemblyNameDefinition(r.aname, GetStringFromIndex(r.aname.nameIndex), GetStringFromIndex(r.aname.cultureIndex)))).ToArray();
        TypeDefinitions = types.Select((r, i) => new Il2CppTypeDefinition(i, r, GetStringFromIndex(r.nameIndex), GetStringFromIndex(r.namespaceIndex))).ToArray();
        MethodDefinitions = methods.Select((r, i) => new Il2CppMethodDefinition(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        FieldDefinitions = fields.Select((r, i) => new Il2CppFieldDefinition(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        ParameterDefinitions = parameters.Select((r, i) => new Il2CppParameterDefinition(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        PropertyDefinitions = properties.Select((r, i) => new Il2CppPropertyDefinition(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        EventDefinitions = events.Select((r, i) => new Il2CppEventDefinition(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        GenericContainers = containers.Select((r, i) => new Il2CppGenericContainer(i, r)).ToArray();
        GenericParameters = genericParameters.Select((r, i) => new Il2CppGenericParameter(i, r, GetStringFromIndex(r.nameIndex))).ToArray();
        StringLiterals = literals.Select(l => Encoding.UTF8.GetString(Slice(Header.stringLiteralDataOffset + l.dataIndex, (int)l.length))).ToArray();

        LinkMetadataOnly();
    }

    /// <summary>The header version as a float (31).</summary>
    public float MetadataVersion { get; }

    public Il2CppImageDefinition[] ImageDefinitions { get; }

    public Il2CppAssemblyDefinition[] AssemblyDefinitions { get; }

    public Il2CppTypeDefinition[] TypeDefinitions { get; }

    public Il2CppMethodDefinition[] MethodDefinitions { get; }

    public Il2CppFieldDefinition[] FieldDefinitions { get; }

    public Il2CppParameterDefinition[] ParameterDefinitions { get; }

    public Il2CppPropertyDefinition[] PropertyDefinitions { get; }

    public Il2CppEventDefinition[] EventDefinitions { get; }

    public Il2CppGenericContainer[] GenericContainers { get; }

    public Il2CppGenericParameter[] GenericParameters { get; }

    /// <summary>The managed string literals (index = StringLiteral usage index).</summary>
    public string[] StringLiterals { get; }

    /// <summary>The binary's metadataRegistration.methodSpecs (filled by Link).</summary>
    public Il2CppMethodSpec[] methodSpecs { get; private set; } = [];

    /// <summary>Every generic method spec (the same table as methodSpecs).</summary>
    public Il2CppMethodSpec[] AllGenericMethodSpecs => methodSpecs;

    /// <summary>A NUL-terminated UTF-8 string of the string section, by its byte offset.</summary>
    public string GetStringFromIndex(int index)
    {
        if (index < 0)
            return string.Empty;
        lock (_strings)
        {
            if (_strings.TryGetValue(index, out var cached))
                return cached;
            var start = Header.stringOffset + index;
            if (start >= Math.Min(_bytes.Length, Header.stringOffset + Header.stringSize))
                throw new FormatException($"string index {index} is outside the string section");
            var end = Array.IndexOf(_bytes, (byte)0, start);
            if (end < 0)
                end = _bytes.Length;
            return _strings[index] = Encoding.UTF8.GetString(_bytes, start, end - start);
        }
    }

    private ReadOnlySpan<byte> Slice(int offset, int size)
    {
        if (offset < 0 || size < 0 || (long)offset + size > _bytes.Length)
            throw new FormatException($"metadata section [{offset}, +{size}) is outside the file");
        return _bytes.AsSpan(offset, size);
    }

    private T[] Table<T>(int offset, int size) where T : unmanaged =>
        MemoryMarshal.Cast<byte, T>(Slice(offset, size - size % Marshal.SizeOf<T>())).ToArray();

    private static T? At<T>(T[] table, int index) where T : class => index >= 0 && index < table.Length ? table[index] : null;

    // Joins what the metadata alone gives: owners, ranges, nesting, generic containers.
    private void LinkMetadataOnly()
    {
        foreach (var assembly in AssemblyDefinitions)
        {
            assembly.Image = At(ImageDefinitions, assembly.Raw.imageIndex)!;
        }

        foreach (var image in ImageDefinitions)
        {
            image.Assembly = At(AssemblyDefinitions, image.Raw.assemblyIndex)!;
            image.Types = Range(TypeDefinitions, image.Raw.typeStart, (int)image.Raw.typeCount);
            foreach (var type in image.Types)
                type.Image = image;
        }

        foreach (var type in TypeDefinitions)
        {
            var raw = type.Raw;
            type.Fields = Range(FieldDefinitions, raw.fieldStart, raw.field_count);
            foreach (var field in type.Fields)
                field.DeclaringType = type;
            type.Methods = Range(MethodDefinitions, raw.methodStart, raw.method_count);
            foreach (var method in type.Methods)
                method.DeclaringType = type;
            type.Properties = Range(PropertyDefinitions, raw.propertyStart, raw.property_count);
            foreach (var property in type.Properties)
            {
                property.DeclaringType = type;
                property.Getter = property.Raw.get >= 0 ? At(type.Methods, property.Raw.get) : null;
                property.Setter = property.Raw.set >= 0 ? At(type.Methods, property.Raw.set) : null;
            }
            type.Events = Range(EventDefinitions, raw.eventStart, raw.event_count);
            foreach (var declared in type.Events)
            {
                declared.DeclaringType = type;
                declared.Adder = At(type.Methods, declared.Raw.add);
                declared.Remover = At(type.Methods, declared.Raw.remove);
                declared.Raiser = At(type.Methods, declared.Raw.raise);
            }

            type.NestedTypes = Indices(NestedTypeIndices, raw.nestedTypesStart, raw.nested_type_count)
                .Select(i => At(TypeDefinitions, i)).OfType<Il2CppTypeDefinition>().ToArray();
            foreach (var nested in type.NestedTypes)
                nested.DeclaringType = type;
            type.GenericContainer = At(GenericContainers, raw.genericContainerIndex);
        }

        foreach (var method in MethodDefinitions)
        {
            method.GenericContainer = At(GenericContainers, method.Raw.genericContainerIndex);
            method.Parameters = method.Raw.parameterCount == 0 ? [] : Range(ParameterDefinitions, method.Raw.parameterStart, method.Raw.parameterCount);
            for (var i = 0; i < method.Parameters.Length; i++)
            {
                method.Parameters[i].Position = i;
                method.Parameters[i].Method = method;
            }
        }

        foreach (var container in GenericContainers)
        {
            container.GenericParameters = Range(GenericParameters, container.Raw.genericParameterStart, container.Raw.type_argc);
            foreach (var parameter in container.GenericParameters)
                parameter.Container = container;
            if (container.IsMethod)
                container.OwnerMethod = At(MethodDefinitions, container.ownerIndex);
            else
                container.OwnerType = At(TypeDefinitions, container.ownerIndex);
        }
    }

    // Joins the metadata with the binary's tables (called once both are read).
    internal void Link(Il2CppBinary binary)
    {
        methodSpecs = binary.MethodSpecs;

        foreach (var type in TypeDefinitions)
        {
            var raw = type.Raw;
            type.RawType = binary.GetTypeByIndex(raw.byvalTypeIndex);
            type.RawBaseType = raw.parentIndex >= 0 ? binary.GetTypeByIndex(raw.parentIndex) : null;
            type.RawElementType = raw.elementTypeIndex >= 0 ? binary.GetTypeByIndex(raw.elementTypeIndex) : null;
            if (type.DeclaringType == null && raw.declaringTypeIndex >= 0)
                type.DeclaringType = binary.GetTypeByIndex(raw.declaringTypeIndex)?.TypeDefinition;
            type.Interfaces = Indices(InterfaceIndices, raw.interfacesStart, raw.interfaces_count)
                .Select(binary.GetTypeByIndex).OfType<Il2CppType>().ToArray();
            type.InterfaceOffsets = Range(_interfaceOffsets, raw.interfaceOffsetsStart, raw.interface_offsets_count)
                .Select(pair => (binary.GetTypeByIndex(pair.interfaceTypeIndex), pair.offset)).Where(pair => pair.Item1 != null).ToArray()!;
            type.VTable = Indices(VTableMethodIndices, raw.vtableStart, raw.vtable_count)
                .Select(encoded => encoded == 0 ? null : MetadataUsage.FromEncodedIndex(this, binary, encoded, 0, false)).ToArray();

            if (binary.TryGetTypeDefinitionSizes(type.Index, out var sizes))
            {
                type.InstanceSize = sizes.instance_size;
                type.NativeSize = sizes.native_size;
                type.StaticFieldsSize = sizes.static_fields_size;
            }

            var offsets = binary.GetFieldOffsets(type.Index, type.Fields.Length);
            for (var i = 0; i < type.Fields.Length; i++)
                type.Fields[i].Offset = offsets?[i] is >= 0 and var at && type.IsValueType
                                        && ((binary.GetTypeByIndex(type.Fields[i].typeIndex)?.Attrs ?? 0) & (ushort)System.Reflection.FieldAttributes.Static) == 0
                    ? at - 2 * 8 // instance fields of a value type: offset in the unboxed value
                    : offsets?[i] ?? -1;
            type.FieldInfos = type.Fields.Select(f => new FieldBackingData(f, f.Offset)).ToArray();
        }

        foreach (var field in FieldDefinitions)
            field.RawFieldType = binary.GetTypeByIndex(field.typeIndex);
        foreach (var row in _fieldDefaultValues)
            if (At(FieldDefinitions, row.ownerIndex) is { } field && row.dataIndex >= 0 && binary.GetTypeByIndex(row.typeIndex) is { } constantType)
                field.DefaultValue = ReadDefaultValue(constantType.Type, Header.fieldAndParameterDefaultValueDataOffset + row.dataIndex);
        foreach (var row in _parameterDefaultValues)
            if (At(ParameterDefinitions, row.ownerIndex) is { } parameter && row.dataIndex >= 0 && binary.GetTypeByIndex(row.typeIndex) is { } constantType)
                parameter.DefaultValue = ReadDefaultValue(constantType.Type, Header.fieldAndParameterDefaultValueDataOffset + row.dataIndex);
        foreach (var declared in EventDefinitions)
            declared.RawType = binary.GetTypeByIndex(declared.Raw.typeIndex);
        foreach (var parameter in ParameterDefinitions)
            parameter.RawType = binary.GetTypeByIndex(parameter.typeIndex);
        foreach (var parameter in GenericParameters)
            parameter.Constraints = Indices(GenericParameterConstraintIndices, parameter.Raw.constraintsStart, parameter.Raw.constraintsCount)
                .Select(binary.GetTypeByIndex).OfType<Il2CppType>().ToArray();

        foreach (var image in ImageDefinitions)
        {
            var module = binary.GetCodeGenModule(image.Name);
            image.MethodPointers = module?.MethodPointers ?? [];
            foreach (var type in image.Types)
            {
                type.RgctXs = module?.GetRgctxs(type.Token);
                foreach (var method in type.Methods)
                {
                    method.RawReturnType = binary.GetTypeByIndex(method.Raw.returnType);
                    var rid = (int)(method.token & 0x00FFFFFF);
                    method.MethodPointer = rid >= 1 && rid <= image.MethodPointers.Length ? image.MethodPointers[rid - 1] : 0;
                    method.RgctXs = module?.GetRgctxs(method.token);
                }
            }
        }
    }

    /// <summary>A constant in fieldAndParameterDefaultValueData (v29+: I4/U4 and string lengths compressed).</summary>
    private object? ReadDefaultValue(Il2CppTypeEnum type, int offset)
    {
        var at = offset;
        var data = _bytes.AsSpan();
        return type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN => data[at] != 0,
            Il2CppTypeEnum.IL2CPP_TYPE_I1 => (sbyte)data[at],
            Il2CppTypeEnum.IL2CPP_TYPE_U1 => data[at],
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR => (char)BitConverter.ToUInt16(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_I2 => BitConverter.ToInt16(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_U2 => BitConverter.ToUInt16(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_I4 => DecodeSigned(ReadCompressed(ref at)),
            Il2CppTypeEnum.IL2CPP_TYPE_U4 => ReadCompressed(ref at),
            Il2CppTypeEnum.IL2CPP_TYPE_I8 => BitConverter.ToInt64(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_U8 => BitConverter.ToUInt64(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => BitConverter.ToSingle(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => BitConverter.ToDouble(data[at..]),
            Il2CppTypeEnum.IL2CPP_TYPE_STRING => ReadString(ref at),
            _ => null,
        };
    }

    private string ReadString(ref int at)
    {
        var length = DecodeSigned(ReadCompressed(ref at));
        return Encoding.UTF8.GetString(Slice(at, length));
    }

    private static int DecodeSigned(uint encoded)
        => encoded == uint.MaxValue ? int.MinValue : (encoded & 1) != 0 ? -(int)(encoded >> 1) - 1 : (int)(encoded >> 1);

    private uint ReadCompressed(ref int at)
    {
        var first = _bytes[at++];
        if ((first & 0x80) == 0)
            return first;
        if ((first & 0xC0) == 0x80)
            return ((first & 0x3Fu) << 8) | _bytes[at++];
        if ((first & 0xE0) == 0xC0)
        {
            var value = ((first & 0x1Fu) << 24) | ((uint)_bytes[at] << 16) | ((uint)_bytes[at + 1] << 8) | _bytes[at + 2];
            at += 3;
            return value;
        }
        if (first == 0xF0)
        {
            at += 4;
            return BitConverter.ToUInt32(_bytes, at - 4);
        }
        return first == 0xFE ? uint.MaxValue - 1 : uint.MaxValue;
    }

    private static T[] Range<T>(T[] table, int start, int count)
    {
        if (start < 0 || count <= 0)
            return [];
        if (start + count > table.Length)
            throw new FormatException($"metadata range [{start}, +{count}) exceeds a table of {table.Length}");
        return table.AsSpan(start, count).ToArray();
    }

    private static IEnumerable<T> Indices<T>(T[] table, int start, int count) => Range(table, start, count);
}
