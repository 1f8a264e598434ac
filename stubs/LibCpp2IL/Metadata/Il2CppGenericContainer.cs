// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a generic container of
// global-metadata.dat (the generic parameters of one type or method).

namespace LibCpp2IL.Metadata;

public sealed class Il2CppGenericContainer
{
    internal Il2CppGenericContainer(int index, MetadataLayout.GenericContainer raw)
    {
        Index = index;
        Raw = raw;
    }

    public int Index { get; }

    internal MetadataLayout.GenericContainer Raw { get; }

    public int ownerIndex => Raw.ownerIndex;

    public int TypeArgc => Raw.type_argc;

    public bool IsMethod => Raw.is_method != 0;

    public Il2CppGenericParameter[] GenericParameters { get; internal set; } = [];

    /// <summary>The owner when IsMethod is false.</summary>
    public Il2CppTypeDefinition? OwnerType { get; internal set; }

    /// <summary>The owner when IsMethod is true.</summary>
    public Il2CppMethodDefinition? OwnerMethod { get; internal set; }
}
