using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Used to define an incoming value for a <see cref="MemoryDefinitionKind.Phi"/>.
/// </summary>
/// <param name="Predecessor">The predecessor block that precedes a given <see cref="MemoryDefinition"/>'s <see cref="MemoryDefinition.MergeBlock"/>.</param>
/// <param name="Slice">The memory slice that is present in this branch.</param>
public sealed record MemoryIncoming(Block Predecessor, MemorySlice Slice);
