// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a parameter definition of
// global-metadata.dat. One shared object per parameter index.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppParameterDefinition
{
    internal Il2CppParameterDefinition(int index, MetadataLayout.ParameterDefinition raw, string name)
    {
        Index = index;
        Raw = raw;
        Name = name;
    }

    public int Index { get; }

    internal MetadataLayout.ParameterDefinition Raw { get; }

    public string Name { get; }

    public uint token => Raw.token;

    public int typeIndex => Raw.typeIndex;

    /// <summary>types[typeIndex]; its Attrs are the parameter's attributes, Byref marks ref/out.</summary>
    public Il2CppType RawType { get; internal set; }

    public ParameterAttributes Attributes => (ParameterAttributes)(RawType?.Attrs ?? 0);

    /// <summary>0-based position in the method's parameter list.</summary>
    public int Position { get; internal set; }

    public Il2CppMethodDefinition Method { get; internal set; }

    /// <summary>The default of an optional parameter (parameterDefaultValues), typed as its Il2CppType says; null when none.</summary>
    public object? DefaultValue { get; internal set; }

    public override string ToString() => $"{RawType} {Name}";
}
