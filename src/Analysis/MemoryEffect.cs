namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Represents a hidden action caused by an invoked method. This is used to modify the incoming memory state in a way that is invisible and unnecessary to model in the ISIL.
/// </summary>
public sealed record MemoryEffect(MemoryEffectKind Kind, MemoryLocation Location, object? Value = null, string? Reason = null)
{
    /// <inheritdoc cref="MemoryEffectKind"/>
    public MemoryEffectKind Kind { get; init; } = Kind;

    /// <inheritdoc cref="MemoryLocation"/>
    public MemoryLocation Location { get; init; } = Location;

    /// <summary>
    /// Used for <see cref="MemoryEffectKind.Unknown"/> to give the value for a specified <see cref="Location"/>.
    /// </summary>
    public object? Value { get; init; } = Value;

    /// <summary>
    /// Used for <see cref="MemoryEffectKind.Unknown"/> to give a human-readable reason for why this unknown memory value happened.
    /// </summary>
    public string? Reason { get; init; } = Reason;
}
