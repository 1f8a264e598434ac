// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a property definition of
// global-metadata.dat with its accessors.

using System.Reflection;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppPropertyDefinition
{
    internal Il2CppPropertyDefinition(int index, MetadataLayout.PropertyDefinition raw, string name)
    {
        Index = index;
        Raw = raw;
        Name = name;
    }

    public int Index { get; }

    internal MetadataLayout.PropertyDefinition Raw { get; }

    public string Name { get; }

    public uint token => Raw.token;

    public PropertyAttributes Attributes => (PropertyAttributes)Raw.attrs;

    public Il2CppMethodDefinition? Getter { get; internal set; }

    public Il2CppMethodDefinition? Setter { get; internal set; }

    public Il2CppTypeDefinition DeclaringType { get; internal set; }

    public override string ToString() => $"{DeclaringType?.FullName}::{Name}";
}
