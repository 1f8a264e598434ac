// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a type definition of
// global-metadata.dat (v29 record), joined with what the binary holds for it (its Il2CppType, sizes,
// field offsets, RGCTX entries). One shared object per type-definition index.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppTypeDefinition
{
    internal Il2CppTypeDefinition(int index, MetadataLayout.TypeDefinition raw, string name, string @namespace)
    {
        Index = index;
        Raw = raw;
        Name = name;
        Namespace = @namespace;
    }

    /// <summary>Index in the metadata type-definitions table.</summary>
    public int Index { get; }

    internal MetadataLayout.TypeDefinition Raw { get; }

    public string Name { get; }

    public string Namespace { get; }

    /// <summary>Namespace.Name; nested types: DeclaringType.FullName + "/" + Name.</summary>
    public string FullName => DeclaringType != null
        ? DeclaringType.FullName + "/" + Name
        : string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;

    public uint Token => Raw.token;

    public TypeAttributes Attributes => (TypeAttributes)Raw.flags;

    public uint Bitfield => Raw.bitfield;

    public bool IsValueType => Bit(MetadataLayout.TypeBits.ValueType);

    public bool IsEnumType => Bit(MetadataLayout.TypeBits.EnumType);

    public bool HasFinalize => Bit(MetadataLayout.TypeBits.HasFinalize);

    public bool HasCctor => Bit(MetadataLayout.TypeBits.HasCctor);

    public bool IsBlittable => Bit(MetadataLayout.TypeBits.IsBlittable);

    public bool IsByRefLike => Bit(MetadataLayout.TypeBits.IsByRefLike);

    public bool PackingSizeIsDefault => Bit(MetadataLayout.TypeBits.PackingSizeIsDefault);

    public bool ClassSizeIsDefault => Bit(MetadataLayout.TypeBits.ClassSizeIsDefault);

    /// <summary>The packing size (StructLayout.Pack), 0 when default; decoded from its 4-bit code.</summary>
    public uint PackingSize => DecodePacking((Raw.bitfield >> MetadataLayout.TypeBits.PackingSize) & 0xF);

    public uint SpecifiedPackingSize => DecodePacking((Raw.bitfield >> MetadataLayout.TypeBits.SpecifiedPackingSize) & 0xF);

    /// <summary>Metadata v29 has no inline-array flag (that attribute arrived with later runtimes), so always false.</summary>
    public bool HasInlineArray => false;

    public Il2CppImageDefinition Image { get; internal set; }

    /// <summary>The type's own Il2CppType (types[byvalTypeIndex]).</summary>
    public Il2CppType RawType { get; internal set; }

    /// <summary>The base type (types[parentIndex]), null for interfaces and System.Object.</summary>
    public Il2CppType? RawBaseType { get; internal set; }

    /// <summary>Enums: the underlying type (types[elementTypeIndex]).</summary>
    public Il2CppType? RawElementType { get; internal set; }

    public Il2CppTypeDefinition? DeclaringType { get; internal set; }

    public Il2CppTypeDefinition[] NestedTypes { get; internal set; } = [];

    public Il2CppType[] Interfaces { get; internal set; } = [];

    public MetadataIndex GenericContainerIndex => new(Raw.genericContainerIndex);

    public Il2CppGenericContainer? GenericContainer { get; internal set; }

    public MetadataIndex FirstFieldIdx => new(Raw.fieldStart);

    public int FieldCount => Raw.field_count;

    public Il2CppFieldDefinition[] Fields { get; internal set; } = [];

    /// <summary>Each field with its offset from the binary.</summary>
    public FieldBackingData[] FieldInfos { get; internal set; } = [];

    public Il2CppMethodDefinition[] Methods { get; internal set; } = [];

    public Il2CppPropertyDefinition[] Properties { get; internal set; } = [];

    public Il2CppEventDefinition[] Events { get; internal set; } = [];

    /// <summary>interfaceOffsets[interfaceOffsetsStart ..]: each interface and the first slot of its methods in the vtable.</summary>
    public (Il2CppType Interface, int Offset)[] InterfaceOffsets { get; internal set; } = [];

    /// <summary>vtableMethods[vtableStart .. +vtable_count] as MethodDef / MethodRef usages (null for empty slots).</summary>
    public MetadataUsage?[] VTable { get; internal set; } = [];

    /// <summary>typeDefinitionsSizes[Index]->instance_size (includes the 16-byte object header).</summary>
    public uint InstanceSize { get; internal set; }

    public int NativeSize { get; internal set; }

    public uint StaticFieldsSize { get; internal set; }

    /// <summary>This type's runtime generic context entries (codegen module rgctxRanges by Token), null when none.</summary>
    public Il2CppRGCTXDefinition[]? RgctXs { get; internal set; }

    private bool Bit(int position) => ((Raw.bitfield >> position) & 1) != 0;

    private static uint DecodePacking(uint code) => code == 0 ? 0 : 1u << (int)(code - 1);

    public override string ToString() => FullName;
}
