namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Represents a single read from a chunk of memory.
/// </summary>
/// <param name="Location">The location of the memory being read from.</param>
/// <param name="Slices">The incoming stored data as slices that can be mapped back onto a specific <see cref="MemoryDefinition"/>.</param>
public sealed record MemoryRead(MemoryLocation Location, IReadOnlyList<MemorySlice> Slices)
{
    /// <summary>
    /// Whether this read was a fully-defined read, that is, if the entire requested <see cref="Location"/> comes from a valid <see cref="MemoryDefinitionKind.Store"/>.
    /// </summary>
    public bool IsFullyDefined => CheckDefined();

    internal bool CheckDefined(int budget = 250_000)
    {
        foreach (var slice in Slices)
        {
            var visited = new HashSet<MemoryDefinition>();
            var stack = new Stack<MemoryDefinition>();
            stack.Push(slice.Definition);
            var foundAStore = false;
            while (stack.TryPop(out var def))
            {
                if (--budget < 0)
                    return false;
                if (!visited.Add(def))
                    continue;
                switch (def.Kind)
                {
                    case MemoryDefinitionKind.Store:
                        foundAStore = true;
                        break;
                    case MemoryDefinitionKind.Phi when def.Incoming.Count == 0:
                        return false;
                    case MemoryDefinitionKind.Phi:
                    {
                        foreach (var incomingSlice in def.Incoming)
                            stack.Push(incomingSlice.Slice.Definition);
                        break;
                    }
                    default:
                        return false;
                }
            }

            if (!foundAStore)
                return false;
        }

        return Slices.Count > 0 && Slices.Sum(s => s.Width) == Location.Width;
    }
}
