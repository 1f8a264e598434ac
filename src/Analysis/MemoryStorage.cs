namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Represents a distinct place that memory located at a <see cref="MemoryLocation"/> can live.
/// </summary>
public sealed class MemoryStorage
{
    public MemoryStorage(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
