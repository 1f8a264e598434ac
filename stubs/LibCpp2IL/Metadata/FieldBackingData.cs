// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a field definition together
// with its offset from the binary (metadataRegistration.fieldOffsets[type][ordinal]).

namespace LibCpp2IL.Metadata;

public sealed class FieldBackingData(Il2CppFieldDefinition field, int fieldOffset)
{
    public Il2CppFieldDefinition Field { get; } = field;

    /// <summary>The offset as the binary records it (instance fields include the 16-byte object header).</summary>
    public int FieldOffset { get; } = fieldOffset;

    public override string ToString() => $"{Field} @0x{FieldOffset:X}";
}
