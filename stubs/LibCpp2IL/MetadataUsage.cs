// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a decoded metadata usage,
// i.e. what a global slot of the binary (or a vtable entry) names. Metadata v27+ encodes a usage as
// (kind << 29) | (index << 1) | 1 (the low bit marks "not yet resolved by the runtime"); the kind is
// a MetadataUsageType and the index points into the table that kind names.

using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace LibCpp2IL;

public sealed class MetadataUsage
{
    private readonly Il2CppMetadata _metadata;
    private readonly Il2CppBinary _binary;

    private MetadataUsage(Il2CppMetadata metadata, Il2CppBinary binary, MetadataUsageType type, uint index, ulong rawValue, ulong address)
    {
        _metadata = metadata;
        _binary = binary;
        Type = type;
        Index = index;
        RawValue = rawValue;
        Address = address;
    }

    public MetadataUsageType Type { get; }

    /// <summary>Index into the table the kind names (types, methods, fieldRefs, string literals, methodSpecs).</summary>
    public uint Index { get; }

    /// <summary>The encoded value as stored.</summary>
    public ulong RawValue { get; }

    /// <summary>The slot's virtual address (0 for vtable entries).</summary>
    public ulong Address { get; }

    /// <summary>True when the kind is known and the index is inside its table.</summary>
    public bool IsValid => Type switch
    {
        MetadataUsageType.TypeInfo or MetadataUsageType.Type => Index < (uint)_binary.AllTypes.Length,
        MetadataUsageType.MethodDef => Index < (uint)_metadata.MethodDefinitions.Length,
        MetadataUsageType.MethodRef => Index < (uint)_binary.MethodSpecs.Length,
        MetadataUsageType.StringLiteral => Index < (uint)_metadata.StringLiterals.Length,
        MetadataUsageType.FieldInfo => true,
        _ => false,
    };

    // Global slots must carry the low "unresolved" bit; vtable and constrained-call entries need not.
    internal static MetadataUsage? FromEncodedIndex(Il2CppMetadata metadata, Il2CppBinary binary, ulong encoded, ulong address, bool requireLowBit = true)
    {
        if (requireLowBit && (encoded & 1) == 0 || encoded > uint.MaxValue)
            return null;
        var type = (MetadataUsageType)((encoded & 0xE0000000) >> 29);
        if (type is < MetadataUsageType.TypeInfo or > MetadataUsageType.MethodRef)
            return null;
        return new MetadataUsage(metadata, binary, type, (uint)((encoded & 0x1FFFFFFE) >> 1), encoded, address);
    }

    /// <summary>TypeInfo / Type usages: types[Index].</summary>
    public Il2CppType AsType() => Type is MetadataUsageType.TypeInfo or MetadataUsageType.Type && IsValid
        ? _binary.AllTypes[Index]
        : throw new InvalidOperationException($"{this} is not a valid type usage");

    /// <summary>MethodDef usages: the method definition; MethodRef usages: the spec's generic method definition.</summary>
    public Il2CppMethodDefinition AsMethod() => Type switch
    {
        MetadataUsageType.MethodDef when IsValid => _metadata.MethodDefinitions[Index],
        MetadataUsageType.MethodRef when IsValid => _binary.MethodSpecs[Index].MethodDefinition,
        _ => throw new InvalidOperationException($"{this} is not a valid method usage"),
    };

    /// <summary>MethodRef usages: the method spec.</summary>
    public Il2CppMethodSpec AsMethodSpec() => Type == MetadataUsageType.MethodRef && IsValid
        ? _binary.MethodSpecs[Index]
        : throw new InvalidOperationException($"{this} is not a valid method-ref usage");

    /// <summary>MethodRef usages: a method ref built from the spec (no native pointer of its own).</summary>
    public Cpp2IlMethodRef AsGenericMethodRef() => new(AsMethodSpec());

    /// <summary>StringLiteral usages: the literal.</summary>
    public string AsLiteral() => Type == MetadataUsageType.StringLiteral && IsValid
        ? _metadata.StringLiterals[Index]
        : throw new InvalidOperationException($"{this} is not a valid string-literal usage");

    public override string ToString() => $"{Type} #{Index} (0x{RawValue:X})";
}
