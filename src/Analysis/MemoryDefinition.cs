using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Represents a single point that a given <see cref="MemoryLocation"/> can have come from. Acts as both a "definition" that was either introduced by a <see cref="MemoryDefinitionKind.Store"/> or by a merge from multiple sources (<see cref="MemoryDefinitionKind.Phi"/>,
/// and as a "use" node tracing back to the original definitions it was built from. 
/// </summary>
public sealed class MemoryDefinition
{
    /// <summary>
    /// An index starting at zero that uniquely identifies this definition.
    /// </summary>
    public int Id { get; internal init; }

    /// <summary>
    /// The type of definition that was introduced.
    /// </summary>
    public MemoryDefinitionKind Kind { get; internal init; }

    /// <summary>
    /// The location of memory that is being definined.
    /// </summary>
    public MemoryLocation Location { get; internal init; }

    /// <summary>
    /// The block in which this definition is _introduced_, and where its users are expected to run.
    /// </summary>
    public Block? MergeBlock { get; internal init; }

    /// <summary>
    /// Where this definition was introduced, if known - that is, if this is a <see cref="MemoryDefinitionKind.Store"/>.
    /// </summary>
    public Instruction? Producer { get; internal init; }

    /// <summary>
    /// What value precisely is being stored, if known. This will be null for a <see cref="MemoryDefinitionKind.Phi"/> that takes input from multiple different producers.
    /// </summary>
    public object? Value { get; internal init; }

    /// <remarks>
    /// Does not use a Block,MemorySlice tuple as this allows us to leverage <see cref="MemorySlice"/>'s layout as a slice of a definition starting at a specific offset - in
    /// this case, this slice represents the exact same memory block that <see cref="Incoming"/>'s Predecessors would have.
    /// </remarks>
    public IReadOnlyList<MemoryIncoming> Incoming { get; internal set; } = Array.Empty<MemoryIncoming>();

    /// <summary>
    /// Why exactly this definition could not be tracked, if this is the case.
    /// </summary>
    public string? UnknownReason { get; internal init; }
}
