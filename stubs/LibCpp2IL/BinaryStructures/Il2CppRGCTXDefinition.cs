// Stand-in for the reader of IL2CPP binaries and metadata (outside code): one runtime generic context
// entry of a codegen module (module.rgctxs[i], v31: kind + pointer to its data), resolved.

namespace LibCpp2IL.BinaryStructures;

public sealed class Il2CppRGCTXDefinition
{
    internal Il2CppRGCTXDefinition(Il2CppRGCTXDataType type, int typeIndex) 
    {
        this.type = type;
        TypeIndex = typeIndex;
    }

    /// <summary>The entry kind.</summary>
    public Il2CppRGCTXDataType type { get; }

    /// <summary>The raw data index: a TypeIndex (TYPE / CLASS / ARRAY / CONSTRAINED), a methodSpecs index (METHOD).</summary>
    public int TypeIndex { get; }

    /// <summary>CONSTRAINED: the encoded method index of the constrained call.</summary>
    public uint EncodedMethodIndex { get; internal set; }

    /// <summary>TYPE / CLASS / ARRAY / CONSTRAINED: types[TypeIndex].</summary>
    public Il2CppType? Type { get; internal set; }

    /// <summary>METHOD: methodSpecs[index]; CONSTRAINED: the spec of its MethodRef-encoded method, if any.</summary>
    public Il2CppMethodSpec? MethodSpec { get; internal set; }

    public override string ToString() => $"{type.ToString().Replace("IL2CPP_RGCTX_DATA_", "")} {(object?)MethodSpec ?? Type}";
}
