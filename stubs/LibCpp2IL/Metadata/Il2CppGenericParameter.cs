// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a generic parameter of
// global-metadata.dat (name, position, flags and constraints).

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppGenericParameter
{
    internal Il2CppGenericParameter(int index, MetadataLayout.GenericParameter raw, string name)
    {
        Index = index;
        Raw = raw;
        Name = name;
    }

    public int Index { get; }

    internal MetadataLayout.GenericParameter Raw { get; }

    public string Name { get; }

    /// <summary>Position in its container.</summary>
    public int Num => Raw.num;

    public GenericParameterAttributes Flags => (GenericParameterAttributes)Raw.flags;

    public Il2CppGenericContainer Container { get; internal set; }

    /// <summary>Constraint types (genericParameterConstraints, resolved in the binary's types table).</summary>
    public Il2CppType[] Constraints { get; internal set; } = [];

    public override string ToString() => Name;
}
