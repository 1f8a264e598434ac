// Stand-in for the reader of IL2CPP binaries and metadata (outside code): an index into one of the
// metadata tables, where -1 means "none" (fieldStart, genericContainerIndex, a field's own index ...).

namespace LibCpp2IL;

public readonly struct MetadataIndex(int value) : IEquatable<MetadataIndex>
{
    public int Value { get; } = value;

    public bool IsNull => Value < 0;

    public bool IsNonNull => Value >= 0;

    public bool Equals(MetadataIndex other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is MetadataIndex other && Equals(other);

    public override int GetHashCode() => Value;

    public override string ToString() => IsNull ? "null" : Value.ToString();
}
