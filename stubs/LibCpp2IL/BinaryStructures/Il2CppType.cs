// Stand-in for the reader of IL2CPP binaries and metadata (outside code): one Il2CppType record of the
// binary (metadataRegistration.types[i], or a record reached from one: element types, generic
// arguments). One shared object per record address, so reference equality works.

using LibCpp2IL.Metadata;

namespace LibCpp2IL.BinaryStructures;

public sealed class Il2CppType
{
    internal Il2CppType(ulong address, RegistrationLayout.Type raw)
    {
        Address = address;
        Data = raw.data;
        Bits = raw.bits;
    }

    /// <summary>Virtual address of the record in the binary.</summary>
    public ulong Address { get; }

    /// <summary>Index in metadataRegistration.types, or -1 when the record is only reached through another.</summary>
    public int Index { get; internal set; } = -1;

    /// <summary>The raw `data` union (type definition index, generic parameter index or a pointer).</summary>
    public ulong Data { get; }

    /// <summary>The raw packed word: attrs:16, type:8, num_mods:5, byref:1, pinned:1, valuetype:1.</summary>
    public uint Bits { get; }

    public Il2CppTypeEnum Type => (Il2CppTypeEnum)((Bits >> 16) & 0xFF);

    public ushort Attrs => (ushort)(Bits & 0xFFFF);

    public int NumMods => (int)((Bits >> 24) & 0x1F);

    public bool Byref => ((Bits >> 29) & 1) != 0;

    public bool Pinned => ((Bits >> 30) & 1) != 0;

    public uint ValueType => Bits >> 31;

    /// <summary>CLASS / VALUETYPE and the primitive kinds: the type definition named by `data` (null when -1).</summary>
    public Il2CppTypeDefinition? TypeDefinition { get; internal set; }

    /// <summary>PTR / SZARRAY / ARRAY: the element type.</summary>
    public Il2CppType? ElementType { get; internal set; }

    /// <summary>ARRAY: the rank (SZARRAY: 1).</summary>
    public int ArrayRank { get; internal set; }

    /// <summary>GENERICINST: the generic type definition and its arguments.</summary>
    public Il2CppGenericClass? GenericClass { get; internal set; }

    /// <summary>VAR / MVAR: the generic parameter.</summary>
    public Il2CppGenericParameter? GenericParameter { get; internal set; }

    public override string ToString() => Type switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE => TypeDefinition?.FullName ?? Type.ToString(),
        Il2CppTypeEnum.IL2CPP_TYPE_PTR => ElementType + "*",
        Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY => ElementType + "[]",
        Il2CppTypeEnum.IL2CPP_TYPE_ARRAY => ElementType + "[" + new string(',', Math.Max(ArrayRank - 1, 0)) + "]",
        Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST => GenericClass?.ToString() ?? Type.ToString(),
        Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR => GenericParameter?.Name ?? Type.ToString(),
        _ => TypeDefinition?.FullName ?? Type.ToString(),
    } + (Byref ? "&" : "");
}
