// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the on-disk layout of
// global-metadata.dat, version 31 (as Unity 2022.2 - 6000.0 write it), as plain blittable records.
//
// Every record is Pack = 1, little-endian, with exactly the field order and width of the engine's file,
// so MemoryMarshal.Read<T>/Write<T> (or Unsafe.SizeOf<T>()) on the raw bytes give the real layout.
// The game-build stand-in (stubs/PlayerBuild) serialises with these same records.
//
// File shape: Header at offset 0 (sanity 0xFAB11BAF, version 31, then 31 (offset, size) pairs in the
// order below; sizes are in BYTES), then the sections wherever the offsets say. Strings (nameIndex
// etc.) are byte offsets into the string section, NUL-terminated UTF-8.
// Indices: -1 means "none" everywhere (TypeIndex, GenericContainerIndex, FieldIndex ...).
// TypeIndex = index into the binary's Il2CppMetadataRegistration.types table.
// EncodedMethodIndex (vtableMethods, Il2CppRGCTX constrained data): (usage << 29) | (index << 1) | 1,
// usage 3 = MethodDef (index into methods), 6 = MethodRef (index into the binary's methodSpecs).
//
// Stable; any later change is noted here. Moved from version 29 to 31: MethodDefinition gained
// returnParameterToken (and the binary's CodeRegistration its two unresolved-call tables).

using System.Runtime.InteropServices;

namespace LibCpp2IL.Metadata;

public static class MetadataLayout
{
    public const uint Sanity = 0xFAB11BAF;
    public const int Version = 31;

    /// <summary>Il2CppGlobalMetadataHeader, v29 - v31: 8 + 31 * 8 = 256 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Header
    {
        public const int Size = 256;
        public uint sanity;
        public int version;
        public int stringLiteralOffset; public int stringLiteralSize;                 // StringLiteral[]
        public int stringLiteralDataOffset; public int stringLiteralDataSize;         // UTF-8 bytes
        public int stringOffset; public int stringSize;                               // NUL-terminated names
        public int eventsOffset; public int eventsSize;                               // EventDefinition[]
        public int propertiesOffset; public int propertiesSize;                       // PropertyDefinition[]
        public int methodsOffset; public int methodsSize;                             // MethodDefinition[]
        public int parameterDefaultValuesOffset; public int parameterDefaultValuesSize; // ParameterDefaultValue[]
        public int fieldDefaultValuesOffset; public int fieldDefaultValuesSize;       // FieldDefaultValue[]
        public int fieldAndParameterDefaultValueDataOffset; public int fieldAndParameterDefaultValueDataSize; // bytes
        public int fieldMarshaledSizesOffset; public int fieldMarshaledSizesSize;     // FieldMarshaledSize[]
        public int parametersOffset; public int parametersSize;                       // ParameterDefinition[]
        public int fieldsOffset; public int fieldsSize;                               // FieldDefinition[]
        public int genericParametersOffset; public int genericParametersSize;         // GenericParameter[]
        public int genericParameterConstraintsOffset; public int genericParameterConstraintsSize; // int TypeIndex[]
        public int genericContainersOffset; public int genericContainersSize;         // GenericContainer[]
        public int nestedTypesOffset; public int nestedTypesSize;                     // int TypeDefinitionIndex[]
        public int interfacesOffset; public int interfacesSize;                       // int TypeIndex[]
        public int vtableMethodsOffset; public int vtableMethodsSize;                 // uint EncodedMethodIndex[]
        public int interfaceOffsetsOffset; public int interfaceOffsetsSize;           // InterfaceOffsetPair[]
        public int typeDefinitionsOffset; public int typeDefinitionsSize;             // TypeDefinition[]
        public int imagesOffset; public int imagesSize;                               // ImageDefinition[]
        public int assembliesOffset; public int assembliesSize;                       // AssemblyDefinition[]
        public int fieldRefsOffset; public int fieldRefsSize;                         // FieldRef[]
        public int referencedAssembliesOffset; public int referencedAssembliesSize;   // int[]
        public int attributeDataOffset; public int attributeDataSize;                 // bytes
        public int attributeDataRangeOffset; public int attributeDataRangeSize;       // CustomAttributeDataRange[]
        public int unresolvedVirtualCallParameterTypesOffset; public int unresolvedVirtualCallParameterTypesSize; // int TypeIndex[]
        public int unresolvedVirtualCallParameterRangesOffset; public int unresolvedVirtualCallParameterRangesSize; // MetadataRange[]
        public int windowsRuntimeTypeNamesOffset; public int windowsRuntimeTypeNamesSize; // (int, int)[]
        public int windowsRuntimeStringsOffset; public int windowsRuntimeStringsSize; // bytes
        public int exportedTypeDefinitionsOffset; public int exportedTypeDefinitionsSize; // int TypeDefinitionIndex[]
    }

    /// <summary>Il2CppStringLiteral: 8 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StringLiteral
    {
        public const int Size = 8;
        public uint length;    // bytes
        public int dataIndex;  // offset into the string-literal data section
    }

    /// <summary>Il2CppImageDefinition: 40 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ImageDefinition
    {
        public const int Size = 40;
        public int nameIndex;            // e.g. "Assembly-CSharp.dll"
        public int assemblyIndex;
        public int typeStart;            // first TypeDefinition of the image (images own consecutive runs)
        public uint typeCount;
        public int exportedTypeStart;
        public uint exportedTypeCount;
        public int entryPointIndex;      // MethodIndex or -1
        public uint token;               // 0x00000001
        public int customAttributeStart;
        public uint customAttributeCount;
    }

    /// <summary>Il2CppAssemblyNameDefinition: 48 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AssemblyNameDefinition
    {
        public const int Size = 48;
        public int nameIndex;            // e.g. "Assembly-CSharp"
        public int cultureIndex;
        public int publicKeyIndex;
        public uint hash_alg;
        public int hash_len;
        public uint flags;
        public int major;
        public int minor;
        public int build;
        public int revision;
        public ulong public_key_token;   // uint8_t[8]
    }

    /// <summary>Il2CppAssemblyDefinition: 16 + 48 = 64 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AssemblyDefinition
    {
        public const int Size = 64;
        public int imageIndex;
        public uint token;               // 0x20000001
        public int referencedAssemblyStart;
        public int referencedAssemblyCount;
        public AssemblyNameDefinition aname;
    }

    /// <summary>Il2CppTypeDefinition, v29 (no byrefTypeIndex, no rgctx fields): 88 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TypeDefinition
    {
        public const int Size = 88;
        public int nameIndex;
        public int namespaceIndex;
        public int byvalTypeIndex;       // TypeIndex of this type's own Il2CppType (CLASS/VALUETYPE with data = type def index)
        public int declaringTypeIndex;   // TypeIndex or -1
        public int parentIndex;          // TypeIndex or -1
        public int elementTypeIndex;     // TypeIndex (enums: underlying type) or -1
        public int genericContainerIndex;// or -1
        public uint flags;               // System.Reflection.TypeAttributes
        public int fieldStart;           // FieldIndex or -1
        public int methodStart;          // MethodIndex or -1
        public int eventStart;
        public int propertyStart;
        public int nestedTypesStart;     // index into nestedTypes
        public int interfacesStart;      // index into interfaces
        public int vtableStart;          // index into vtableMethods
        public int interfaceOffsetsStart;
        public ushort method_count;
        public ushort property_count;
        public ushort field_count;
        public ushort event_count;
        public ushort nested_type_count;
        public ushort vtable_count;
        public ushort interfaces_count;
        public ushort interface_offsets_count;
        public uint bitfield;            // see TypeBits
        public uint token;               // 0x02000000 | rid (rid counted per image, from 1)
    }

    /// <summary>Bit positions in TypeDefinition.bitfield.</summary>
    public static class TypeBits
    {
        public const int ValueType = 0;             // 1 bit
        public const int EnumType = 1;              // 1 bit
        public const int HasFinalize = 2;           // 1 bit
        public const int HasCctor = 3;              // 1 bit
        public const int IsBlittable = 4;           // 1 bit
        public const int IsImportOrWindowsRuntime = 5; // 1 bit
        public const int PackingSize = 6;           // 4 bits: packing as log2-coded value (0 = default, 1..8 -> 2^(n-1))
        public const int PackingSizeIsDefault = 10; // 1 bit
        public const int ClassSizeIsDefault = 11;   // 1 bit
        public const int SpecifiedPackingSize = 12; // 4 bits
        public const int IsByRefLike = 16;          // 1 bit
    }

    /// <summary>Il2CppMethodDefinition, v31: 36 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MethodDefinition
    {
        public const int Size = 36;
        public int nameIndex;
        public int declaringType;        // TypeDefinitionIndex
        public int returnType;           // TypeIndex
        public uint returnParameterToken;// 0x08000000 | rid of the return value's Param row (rid 0: none)
        public int parameterStart;       // ParameterIndex (or -1 when no parameters)
        public int genericContainerIndex;// or -1
        public uint token;               // 0x06000000 | rid (rid counted per image, from 1, in metadata order)
        public ushort flags;             // System.Reflection.MethodAttributes
        public ushort iflags;            // System.Reflection.MethodImplAttributes
        public ushort slot;              // vtable slot or 0xFFFF
        public ushort parameterCount;
    }

    /// <summary>Il2CppParameterDefinition: 12 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ParameterDefinition
    {
        public const int Size = 12;
        public int nameIndex;
        public uint token;               // 0x08000000 | rid
        public int typeIndex;            // TypeIndex
    }

    /// <summary>Il2CppFieldDefinition: 12 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FieldDefinition
    {
        public const int Size = 12;
        public int nameIndex;
        public int typeIndex;            // TypeIndex (the Il2CppType's attrs carry the FieldAttributes)
        public uint token;               // 0x04000000 | rid
    }

    /// <summary>Il2CppFieldDefaultValue / Il2CppParameterDefaultValue: 12 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DefaultValue
    {
        public const int Size = 12;
        public int ownerIndex;           // FieldIndex or ParameterIndex
        public int typeIndex;
        public int dataIndex;            // offset into fieldAndParameterDefaultValueData, or -1
    }

    /// <summary>Il2CppFieldMarshaledSize: 12 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FieldMarshaledSize
    {
        public const int Size = 12;
        public int fieldIndex;
        public int typeIndex;
        public int size;
    }

    /// <summary>Il2CppPropertyDefinition: 20 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PropertyDefinition
    {
        public const int Size = 20;
        public int nameIndex;
        public int get;                  // method index relative to the declaring type's methodStart, or -1
        public int set;
        public uint attrs;
        public uint token;
    }

    /// <summary>Il2CppEventDefinition: 24 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventDefinition
    {
        public const int Size = 24;
        public int nameIndex;
        public int typeIndex;
        public int add;
        public int remove;
        public int raise;
        public uint token;
    }

    /// <summary>Il2CppGenericContainer: 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GenericContainer
    {
        public const int Size = 16;
        public int ownerIndex;           // TypeDefinitionIndex (is_method == 0) or MethodIndex (is_method == 1)
        public int type_argc;
        public int is_method;
        public int genericParameterStart;// GenericParameterIndex
    }

    /// <summary>Il2CppGenericParameter: 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GenericParameter
    {
        public const int Size = 16;
        public int ownerIndex;           // GenericContainerIndex
        public int nameIndex;
        public short constraintsStart;   // index into genericParameterConstraints
        public short constraintsCount;
        public ushort num;               // position in its container
        public ushort flags;             // GenericParameterAttributes
    }

    /// <summary>Il2CppInterfaceOffsetPair: 8 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InterfaceOffsetPair
    {
        public const int Size = 8;
        public int interfaceTypeIndex;
        public int offset;
    }

    /// <summary>Il2CppFieldRef: 8 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FieldRef
    {
        public const int Size = 8;
        public int typeIndex;
        public int fieldIndex;           // relative to the type's fieldStart
    }

    /// <summary>Il2CppCustomAttributeDataRange: 8 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CustomAttributeDataRange
    {
        public const int Size = 8;
        public uint token;
        public uint startOffset;
    }

    /// <summary>Il2CppMetadataRange: 8 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MetadataRange
    {
        public const int Size = 8;
        public int start;
        public int length;
    }
}
