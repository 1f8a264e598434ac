using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Where an exception handler's protected region is entered, for the values live into the handler.
/// </summary>
public static class HandlerLiveInRecovery
{
    /// <summary>
    /// The block through which the protected range of <paramref name="edge"/> is entered: the block that starts at the
    /// range's start address, or otherwise the block holding the lowest-addressed row inside the range. Null when no
    /// row of the graph lies in the range.
    /// </summary>
    public static Block? FindProtectedBlock(ISILControlFlowGraph graph, ExceptionalEdge edge)
    {
        Block? lowest = null;
        var lowestAddress = ulong.MaxValue;

        foreach (var block in graph.Blocks)
        {
            foreach (var instruction in block.Instructions)
            {
                if (!edge.Covers(instruction.Address))
                    continue;

                if (instruction.Address == edge.ProtectedStart && ReferenceEquals(block.Instructions[0], instruction))
                    return block;

                if (instruction.Address < lowestAddress)
                {
                    lowestAddress = instruction.Address;
                    lowest = block;
                }
            }
        }

        return lowest;
    }
}
