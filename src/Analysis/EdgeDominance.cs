using System.Collections.Generic;
using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

//Dominance by reachability: a dominates b iff b is unreachable from the entry once a is removed. Exceptional
//edges are stripped. The reachable-avoiding-a set is cached per block
internal sealed class EdgeDominance
{
    private readonly Dictionary<Block, List<Block>> successors;
    private readonly Block entry;
    private readonly Dictionary<Block, HashSet<Block>> avoiding = new();
    private HashSet<Block>? reachable;

    private EdgeDominance(Block entry, Dictionary<Block, List<Block>> successors)
    {
        this.entry = entry;
        this.successors = successors;
    }

    internal static EdgeDominance Normal(ISILControlFlowGraph graph)
        => new(graph.EntryBlock, BuildSuccessors(graph, false));

    internal static EdgeDominance Semantic(ISILControlFlowGraph graph)
        => new(graph.EntryBlock, BuildSuccessors(graph, true));

    private static Dictionary<Block, List<Block>> BuildSuccessors(ISILControlFlowGraph graph, bool semantic)
    {
        var result = new Dictionary<Block, List<Block>>(graph.Blocks.Count);
        foreach (var block in graph.Blocks)
        {
            var list = new List<Block>(block.Successors.Count);
            foreach (var successor in block.Successors)
                if (!graph.IsExceptionalEdge(block, successor))
                    list.Add(successor);
            result[block] = list;
        }

        //In the semantic view, each block inside a protected range also reaches that range's handler entry
        if (!semantic)
            return result;

        foreach (var (edge, entryBlock) in graph.ExceptionalEntries)
        foreach (var block in graph.Blocks)
        {
            if (ReferenceEquals(block, entryBlock))
                continue;
            if (CoversRange(block, edge) && !result[block].Contains(entryBlock))
                result[block].Add(entryBlock);
        }

        return result;
    }

    private static bool CoversRange(Block block, ExceptionalEdge edge)
    {
        foreach (var instruction in block.Instructions)
            if (instruction.Address >= edge.ProtectedStart && instruction.Address < edge.ProtectedEnd)
                return true;

        return false;
    }

    //a dominates b iff b is unreachable when a is removed. The search is O(N+E) and the per-a avoiding set is cached
    internal bool Dominates(Block a, Block b)
    {
        if (ReferenceEquals(a, b))
            return true;

        if (reachable is null)
            reachable = Reach(null);

        if (!reachable.Contains(b) || !reachable.Contains(a))
            return false;

        if (!avoiding.TryGetValue(a, out var removed))
            avoiding[a] = removed = Reach(a);

        return !removed.Contains(b);
    }

    private HashSet<Block> Reach(Block? avoid)
    {
        var visited = new HashSet<Block>();
        if (ReferenceEquals(entry, avoid))
            return visited;

        visited.Add(entry);
        var work = new Stack<Block>();
        work.Push(entry);
        while (work.Count > 0)
        {
            foreach (var successor in successors[work.Pop()])
            {
                if (ReferenceEquals(successor, avoid) || !visited.Add(successor))
                    continue;
                work.Push(successor);
            }
        }

        return visited;
    }
}
