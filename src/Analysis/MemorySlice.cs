namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Represents a slice of some chunk, or possibly multiple chunks, of memory. In the case of a <see cref="MemoryRead"/>, this is used to define the data that was accessed.
/// In the case of a <see cref="MemoryDefinition"/>, this is used to define the data that was stored in the chunk of memory at the definition.
/// </summary>
/// <param name="Definition">Where the memory described by this <see cref="MemorySlice"/> was introduced.</param>
/// <param name="SourceOffset">The offset in bytes where the source-side bytes start.</param>
/// <param name="Width">The size of the slice/number of bytes copied.</param>
public sealed record MemorySlice(MemoryDefinition Definition, int SourceOffset, int Width);
