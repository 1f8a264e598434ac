// Stand-in for the reader of IL2CPP binaries and metadata (outside code): an Il2CppGenericClass record
// of the binary (a closed generic type: its generic type definition and its class arguments).

using LibCpp2IL.Metadata;

namespace LibCpp2IL.BinaryStructures;

public sealed class Il2CppGenericClass
{
    internal Il2CppGenericClass(ulong address) => Address = address;

    public ulong Address { get; }

    /// <summary>The Il2CppType of the generic type definition (CLASS / VALUETYPE).</summary>
    public Il2CppType GenericTypeDefinitionType { get; internal set; }

    public Il2CppTypeDefinition? TypeDefinition => GenericTypeDefinitionType?.TypeDefinition;

    /// <summary>The class generic arguments (context.class_inst).</summary>
    public Il2CppType[] ClassArguments { get; internal set; } = [];

    /// <summary>The method generic arguments (context.method_inst; usually empty).</summary>
    public Il2CppType[] MethodArguments { get; internal set; } = [];

    public override string ToString() => $"{TypeDefinition?.FullName}<{string.Join(", ", ClassArguments.Select(a => a.ToString()))}>";
}
