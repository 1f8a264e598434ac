// Stand-in for the reader of IL2CPP binaries and metadata (outside code): an image (one managed
// module) of global-metadata.dat, with its type definitions and its assembly.

namespace LibCpp2IL.Metadata;

public sealed class Il2CppImageDefinition
{
    internal Il2CppImageDefinition(int index, MetadataLayout.ImageDefinition raw, string name)
    {
        Index = index;
        Raw = raw;
        Name = name;
    }

    public int Index { get; }

    internal MetadataLayout.ImageDefinition Raw { get; }

    /// <summary>The module name, e.g. "Assembly-CSharp.dll".</summary>
    public string Name { get; }

    public uint token => Raw.token;

    public Il2CppAssemblyDefinition Assembly { get; internal set; }

    /// <summary>The image's type definitions, in metadata order (nested types included).</summary>
    public Il2CppTypeDefinition[] Types { get; internal set; } = [];

    /// <summary>The codegen module's native method pointers of this image, by method RID - 1 (empty when none was found).</summary>
    public ulong[] MethodPointers { get; internal set; } = [];

    public override string ToString() => Name;
}
