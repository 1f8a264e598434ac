// Stand-in for the engine's IL2CPP player build: writes global-metadata.dat, version 31, with the engine's
// record layouts (the reader stand-in's LibCpp2IL.Metadata.MetadataLayout): header, then the sections in
// header order, each 4-aligned.

using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using LibCpp2IL.Metadata;

namespace PlayerBuild;

internal static class MetadataFileWriter
{
    public static byte[] Build(GameLayout layout)
    {
        var strings = new StringHeap();
        var empty = strings.Add("");

        var images = layout.Images.Select((image, i) => new MetadataLayout.ImageDefinition
        {
            nameIndex = strings.Add(image.Assembly.ImageName),
            assemblyIndex = i,
            typeStart = image.TypeStart,
            typeCount = (uint)image.Assembly.Types.Count,
            exportedTypeStart = -1,
            exportedTypeCount = 0,
            entryPointIndex = -1,
            token = 1,
            customAttributeStart = 0,
            customAttributeCount = 0,
        }).ToArray();

        // Each assembly gets only a major version (4 for corlib, 0 for the rest), zero minor,
        // build and revision, no hash and no referenced assemblies. The engine's build copies each
        // assembly's own name fields and lists the assemblies it references.
        var assemblies = layout.Images.Select((image, i) => new MetadataLayout.AssemblyDefinition
        {
            imageIndex = i,
            token = 0x20000001,
            referencedAssemblyStart = -1,
            referencedAssemblyCount = 0,
            aname = new MetadataLayout.AssemblyNameDefinition
            {
                nameIndex = strings.Add(image.Assembly.Name),
                cultureIndex = empty,
                publicKeyIndex = empty,
                hash_alg = 0x8004, // SHA1
                hash_len = 0,
                flags = 0,
                major = image.Assembly.IsCorlib ? 4 : 0,
                // mscorlib's public key token b77a5c561934e089, as bytes in file order
                public_key_token = image.Assembly.IsCorlib ? 0x89E03419565C7AB7UL : 0,
            },
        }).ToArray();

        // Each type's vtable (GameVirtuals): a run of vtableMethods entries.
        var vtableMethods = new List<uint>();
        var vtables = layout.TypeDefinitions.ToDictionary(type => type, type =>
        {
            var vtable = GameVirtuals.VTable(type);
            var start = vtable.Count == 0 ? -1 : vtableMethods.Count;
            vtableMethods.AddRange(vtable.Select(method => GameVirtuals.Encode(layout, method)));
            return (Start: start, Count: (ushort)vtable.Count);
        });

        var declarations = GameDeclarationTables.Of(layout);
        uint propertyRid = 0, eventRid = 0;
        var typeDefinitions = layout.TypeDefinitions.Select(type =>
        {
            var bits = (type.IsValueType ? 1u : 0) << MetadataLayout.TypeBits.ValueType
                       | (type.IsEnum ? 1u : 0) << MetadataLayout.TypeBits.EnumType
                       | (type.Methods.Any(m => m.Name == ".cctor") ? 1u : 0) << MetadataLayout.TypeBits.HasCctor
                       | 1u << MetadataLayout.TypeBits.PackingSizeIsDefault
                       | 1u << MetadataLayout.TypeBits.ClassSizeIsDefault;
            if (type.Assembly.ModuleType == type)
                propertyRid = eventRid = 0;
            var definition = new MetadataLayout.TypeDefinition
            {
                nameIndex = strings.Add(type.Name),
                namespaceIndex = strings.Add(type.Namespace),
                byvalTypeIndex = layout.ByvalTypeIndex[type],
                declaringTypeIndex = -1,
                parentIndex = type.BaseType is { } baseType ? layout.ByvalTypeIndex[baseType] : -1,
                elementTypeIndex = -1,
                genericContainerIndex = GameGenerics.Of(layout).ContainerIndex(type),
                flags = (uint)type.Attributes,
                fieldStart = layout.FieldStart[type],
                methodStart = layout.MethodStart[type],
                eventStart = -1,
                propertyStart = -1,
                nestedTypesStart = -1,
                interfacesStart = -1,
                vtableStart = vtables[type].Start,
                interfaceOffsetsStart = -1,
                method_count = (ushort)type.Methods.Count,
                field_count = (ushort)type.Fields.Count,
                vtable_count = vtables[type].Count,
                bitfield = bits,
                token = layout.TypeTokens[type],
            };
            declarations.Fill(type, ref definition, strings.Add, ref propertyRid, ref eventRid);
            return definition;
        }).ToArray();

        var methods = layout.Methods.Select(method => new MetadataLayout.MethodDefinition
        {
            nameIndex = strings.Add(method.Name),
            declaringType = layout.TypeDefinitionIndex[method.DeclaringType],
            returnType = layout.ReturnTypeIndex[method],
            returnParameterToken = 0x08000000, // no Param row for the return value
            parameterStart = layout.ParameterStart[method],
            genericContainerIndex = GameGenerics.Of(layout).ContainerIndex(method),
            token = layout.MethodTokens[method],
            flags = (ushort)method.Attributes,
            iflags = (ushort)method.ImplAttributes,
            slot = method.VTableSlot(),
            parameterCount = (ushort)method.Parameters.Count,
        }).ToArray();

        var parameters = layout.Parameters.Select(parameter => new MetadataLayout.ParameterDefinition
        {
            nameIndex = strings.Add(parameter.Parameter.Name),
            token = parameter.Token,
            typeIndex = parameter.TypeIndex,
        }).ToArray();

        var fields = layout.Fields.Select(field => new MetadataLayout.FieldDefinition
        {
            nameIndex = strings.Add(field.Name),
            typeIndex = layout.FieldTypeIndex[field],
            token = layout.FieldTokens[field],
        }).ToArray();

        var genericParameters = GameGenerics.Of(layout).GenericParameters(strings.Add);

        // Header, then every section in header order.
        var file = new MemoryStream();
        // Below, the custom attribute data and ranges, field refs, referenced assemblies, generic
        // parameter constraints and marshaled field sizes are written as empty sections, and every
        // image has no custom attributes. The engine's build fills these from the assemblies it
        // compiles whenever they have such entries.
        file.Write(new byte[MetadataLayout.Header.Size]);
        var header = new MetadataLayout.Header { sanity = MetadataLayout.Sanity, version = MetadataLayout.Version };

        (int Offset, int Size) Section(ReadOnlySpan<byte> bytes)
        {
            while (file.Length % 4 != 0)
                file.WriteByte(0);
            var offset = (int)file.Length;
            file.Write(bytes);
            return (offset, bytes.Length);
        }

        (int, int) Records<T>(T[] records) where T : struct => Section(MemoryMarshal.AsBytes(records.AsSpan()));

        // String literals (StringLiteral usages index this table): lengths in bytes, data not NUL-terminated.
        var literalData = new MemoryStream();
        var literals = layout.Game.Usages.Literals.Select(literal =>
        {
            var utf8 = Encoding.UTF8.GetBytes(literal);
            var record = new MetadataLayout.StringLiteral { length = (uint)utf8.Length, dataIndex = (int)literalData.Length };
            literalData.Write(utf8);
            return record;
        }).ToArray();
        (header.stringLiteralOffset, header.stringLiteralSize) = Records(literals);
        (header.stringLiteralDataOffset, header.stringLiteralDataSize) = Section(literalData.ToArray());
        (header.stringOffset, header.stringSize) = Section(strings.ToArray());
        (header.eventsOffset, header.eventsSize) = Records(declarations.Events.ToArray());
        (header.propertiesOffset, header.propertiesSize) = Records(declarations.Properties.ToArray());
        (header.methodsOffset, header.methodsSize) = Records(methods);
        (header.parameterDefaultValuesOffset, header.parameterDefaultValuesSize) = Records(declarations.ParameterDefaultValues());
        (header.fieldDefaultValuesOffset, header.fieldDefaultValuesSize) = Records(declarations.FieldDefaultValues.ToArray());
        (header.fieldAndParameterDefaultValueDataOffset, header.fieldAndParameterDefaultValueDataSize) = Section(declarations.DefaultValueData);
        (header.fieldMarshaledSizesOffset, header.fieldMarshaledSizesSize) = Section([]);
        (header.parametersOffset, header.parametersSize) = Records(parameters);
        (header.fieldsOffset, header.fieldsSize) = Records(fields);
        (header.genericParametersOffset, header.genericParametersSize) = Records(genericParameters);
        (header.genericParameterConstraintsOffset, header.genericParameterConstraintsSize) = Section([]);
        (header.genericContainersOffset, header.genericContainersSize) = Records(GameGenerics.Of(layout).Containers());
        (header.nestedTypesOffset, header.nestedTypesSize) = Records(declarations.NestedTypes.ToArray());
        (header.interfacesOffset, header.interfacesSize) = Records(declarations.Interfaces.ToArray());
        (header.vtableMethodsOffset, header.vtableMethodsSize) = Records(vtableMethods.ToArray());
        (header.interfaceOffsetsOffset, header.interfaceOffsetsSize) = Records(declarations.InterfaceOffsets.ToArray());
        (header.typeDefinitionsOffset, header.typeDefinitionsSize) = Records(typeDefinitions);
        (header.imagesOffset, header.imagesSize) = Records(images);
        (header.assembliesOffset, header.assembliesSize) = Records(assemblies);
        (header.fieldRefsOffset, header.fieldRefsSize) = Section([]);
        (header.referencedAssembliesOffset, header.referencedAssembliesSize) = Section([]);
        (header.attributeDataOffset, header.attributeDataSize) = Section([]);
        (header.attributeDataRangeOffset, header.attributeDataRangeSize) = Section([]);
        (header.unresolvedVirtualCallParameterTypesOffset, header.unresolvedVirtualCallParameterTypesSize) = Section([]);
        (header.unresolvedVirtualCallParameterRangesOffset, header.unresolvedVirtualCallParameterRangesSize) = Section([]);
        (header.windowsRuntimeTypeNamesOffset, header.windowsRuntimeTypeNamesSize) = Section([]);
        (header.windowsRuntimeStringsOffset, header.windowsRuntimeStringsSize) = Section([]);
        (header.exportedTypeDefinitionsOffset, header.exportedTypeDefinitionsSize) = Section([]);

        var bytes = file.ToArray();
        MemoryMarshal.Write(bytes, in header);
        return bytes;
    }

    /// <summary>The string section: NUL-terminated UTF-8 names, each stored once, indexed by byte offset.</summary>
    private sealed class StringHeap
    {
        private readonly MemoryStream _bytes = new();
        private readonly Dictionary<string, int> _offsets = new();

        public int Add(string value)
        {
            if (_offsets.TryGetValue(value, out var offset))
                return offset;
            offset = (int)_bytes.Length;
            _bytes.Write(Encoding.UTF8.GetBytes(value));
            _bytes.WriteByte(0);
            _offsets[value] = offset;
            return offset;
        }

        public byte[] ToArray() => _bytes.ToArray();
    }
}
