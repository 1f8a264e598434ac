namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Represents a specific place that memory can live. The exact location (base address) is not specified,
/// only the storage, and the offset and size of the data referenced.
/// </summary>
public readonly record struct MemoryLocation
{
    /// <summary>
    /// The storage area that is being referenced.
    /// </summary>
    public MemoryStorage Storage { get; }

    /// <summary>
    /// The offset within <see cref="Storage"/> of the data.
    /// </summary>
    public long Offset { get; }

    /// <summary>
    /// How large the chunk of memory referenced is.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// One-past-the-last address within <see cref="Storage"/> referenced by this <see cref="MemoryLocation"/>.
    /// Can be compared with other values to determine ranges and membership.
    /// </summary>
    public long End => checked(Offset + Width);

    /// <param name="storage">The storage area that is being referenced.</param>
    /// <param name="offset">The offset within <paramref name="storage"/> of the data.</param>
    /// <param name="width">How large the chunk of memory referenced is.</param>
    public MemoryLocation(MemoryStorage storage, long offset, int width)
    {
        if (storage == null)
            throw new ArgumentNullException(nameof(storage));
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        _ = checked(offset + width);

        Storage = storage;
        Offset = offset;
        Width = width;
    }

    internal bool Contains(MemoryLocation other) =>
        ReferenceEquals(Storage, other.Storage) && Offset <= other.Offset && End >= other.End;
}
