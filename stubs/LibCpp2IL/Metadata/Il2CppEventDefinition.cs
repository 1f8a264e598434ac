// Stand-in for the reader of IL2CPP binaries and metadata (outside code): an event definition of
// global-metadata.dat with its delegate type and accessors.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppEventDefinition
{
    internal Il2CppEventDefinition(int index, MetadataLayout.EventDefinition raw, string name)
    {
        Index = index;
        Raw = raw;
        Name = name;
    }

    public int Index { get; }

    internal MetadataLayout.EventDefinition Raw { get; }

    public string Name { get; }

    public uint token => Raw.token;

    /// <summary>The event's attributes, which IL2CPP keeps in the attrs bits of its type.</summary>
    public EventAttributes Attributes => (EventAttributes)(RawType?.Attrs ?? 0);

    /// <summary>The delegate type (types[typeIndex]).</summary>
    public Il2CppType? RawType { get; internal set; }

    public Il2CppMethodDefinition? Adder { get; internal set; }

    public Il2CppMethodDefinition? Remover { get; internal set; }

    public Il2CppMethodDefinition? Raiser { get; internal set; }

    public Il2CppTypeDefinition DeclaringType { get; internal set; }

    public override string ToString() => $"{DeclaringType?.FullName}::{Name}";
}
