// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a method definition of
// global-metadata.dat (v29 record), joined with its native code pointer and RGCTX entries from the
// binary's codegen module. One shared object per method index.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace LibCpp2IL.Metadata;

public sealed class Il2CppMethodDefinition
{
    internal Il2CppMethodDefinition(int index, MetadataLayout.MethodDefinition raw, string name)
    {
        Index = index;
        Raw = raw;
        Name = name;
    }

    /// <summary>Index in the metadata methods table.</summary>
    public int Index { get; }

    internal MetadataLayout.MethodDefinition Raw { get; }

    public string Name { get; }

    public uint token => Raw.token;

    public ushort flags => Raw.flags;

    public ushort iflags => Raw.iflags;

    public ushort slot => Raw.slot;

    public ushort parameterCount => Raw.parameterCount;

    public MethodAttributes Attributes => (MethodAttributes)Raw.flags;

    public MethodImplAttributes MethodImplAttributes => (MethodImplAttributes)Raw.iflags;

    public bool IsStatic => (Attributes & MethodAttributes.Static) != 0;

    public Il2CppTypeDefinition DeclaringType { get; internal set; }

    /// <summary>types[returnType].</summary>
    public Il2CppType RawReturnType { get; internal set; }

    public Il2CppParameterDefinition[] Parameters { get; internal set; } = [];

    public MetadataIndex GenericContainerIndex => new(Raw.genericContainerIndex);

    public Il2CppGenericContainer? GenericContainer { get; internal set; }

    /// <summary>The native code address from the image's codegen module (methodPointers[rid - 1]); 0 when none.</summary>
    public ulong MethodPointer { get; internal set; }

    /// <summary>This method's runtime generic context entries (codegen module rgctxRanges by token), null when none.</summary>
    public Il2CppRGCTXDefinition[]? RgctXs { get; internal set; }

    public override string ToString() => $"{DeclaringType?.FullName}::{Name}";
}
