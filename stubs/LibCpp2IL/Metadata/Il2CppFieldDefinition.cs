// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a field definition of
// global-metadata.dat. One shared object per field index.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppFieldDefinition
{
    internal Il2CppFieldDefinition(int index, MetadataLayout.FieldDefinition raw, string name)
    {
        FieldIndex = new MetadataIndex(index);
        Raw = raw;
        Name = name;
    }

    /// <summary>Global index in the metadata fields table.</summary>
    public MetadataIndex FieldIndex { get; }

    internal MetadataLayout.FieldDefinition Raw { get; }

    public string Name { get; }

    public uint token => Raw.token;

    public int typeIndex => Raw.typeIndex;

    /// <summary>types[typeIndex]; its Attrs are the field's attributes.</summary>
    public Il2CppType RawFieldType { get; internal set; }

    public FieldAttributes Attributes => (FieldAttributes)(RawFieldType?.Attrs ?? 0);

    public bool IsStatic => (Attributes & FieldAttributes.Static) != 0;

    public Il2CppTypeDefinition DeclaringType { get; internal set; }

    /// <summary>The field's offset from the binary (-1 when the binary has none).</summary>
    public int Offset { get; internal set; } = -1;

    /// <summary>The constant of a HasDefault field (fieldDefaultValues), typed as its Il2CppType says; null when none.</summary>
    public object? DefaultValue { get; internal set; }

    public override string ToString() => $"{DeclaringType?.FullName}::{Name}";
}
