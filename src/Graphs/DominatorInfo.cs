/*
 * Dominators of a control-flow graph, computed from the entry block along Successors with the
 * iterative algorithm of Cooper, Harvey and Kennedy over reverse postorder. A block dominates
 * itself. Blocks the entry cannot reach are dominated only by themselves and have no immediate
 * dominator; the entry has none either. Each computation also records the immediate dominator on
 * Block.Dominator and the dominance frontiers. The constructor takes a snapshot; when asked about a
 * block the snapshot has not seen (added by a later edit) it recomputes. ForDominanceQueries hands
 * out one instance per graph and recomputes it when the graph's edges have changed since.
 */
using System.Runtime.CompilerServices;

namespace Cpp2IL.Core.Graphs;

public class DominatorInfo
{
    private static readonly ConditionalWeakTable<ControlFlowGraph, DominatorInfo> Shared = new();

    private readonly ControlFlowGraph _graph;
    private int _shape;

    /// <summary>
    /// The immediate dominator of every reachable block but the entry.
    /// </summary>
    public Dictionary<Block, Block> ImmediateDominators { get; private set; } = new();

    /// <summary>
    /// For every block of the graph, the blocks that dominate it (itself included).
    /// </summary>
    public Dictionary<Block, ISet<Block>> Dominators { get; private set; } = new();

    /// <summary>
    /// For every block, the blocks where its dominance ends: successors of blocks it dominates that
    /// it does not strictly dominate.
    /// </summary>
    public Dictionary<Block, HashSet<Block>> DominanceFrontiers { get; private set; } = new();

    /// <summary>
    /// For every reachable block, the blocks it immediately dominates.
    /// </summary>
    public Dictionary<Block, List<Block>> DominatorTreeChildren { get; private set; } = new();

    public DominatorInfo(ControlFlowGraph graph)
    {
        _graph = graph;
        Compute();
    }

    /// <summary>
    /// The graph's shared instance, recomputed first when blocks or edges changed since it was last
    /// computed.
    /// </summary>
    public static DominatorInfo ForDominanceQueries(ControlFlowGraph graph)
    {
        var shared = Shared.GetValue(graph, key => new DominatorInfo(key));
        lock (shared)
        {
            if (shared._shape != Shape(graph))
                shared.Compute();
        }

        return shared;
    }

    /// <summary>
    /// Whether every path from the entry to <paramref name="block"/> passes through
    /// <paramref name="dominator"/>. True when they are the same block.
    /// </summary>
    public bool Dominates(Block dominator, Block block)
    {
        if (ReferenceEquals(dominator, block))
            return true;
        if (!Dominators.ContainsKey(block) || !Dominators.ContainsKey(dominator))
            Compute();
        return Dominators.TryGetValue(block, out var set) && set.Contains(dominator);
    }

    /// <summary>
    /// Whether <paramref name="block"/> is dominated by <paramref name="dominator"/>.
    /// </summary>
    public bool IsDominatedBy(Block block, Block dominator) => Dominates(dominator, block);

    /// <summary>
    /// Whether <paramref name="dominator"/> dominates <paramref name="block"/> and is not it.
    /// </summary>
    public bool StrictlyDominates(Block dominator, Block block) => !ReferenceEquals(dominator, block) && Dominates(dominator, block);

    private void Compute()
    {
        var entry = _graph.EntryBlock;

        // Postorder numbering of the blocks reachable from the entry.
        var postorder = new List<Block>();
        var visited = new HashSet<Block>();
        var stack = new Stack<(Block Block, int Next)>();
        visited.Add(entry);
        stack.Push((entry, 0));
        while (stack.Count > 0)
        {
            var (block, next) = stack.Pop();
            if (next < block.Successors.Count)
            {
                stack.Push((block, next + 1));
                var successor = block.Successors[next];
                if (visited.Add(successor))
                    stack.Push((successor, 0));
                continue;
            }

            postorder.Add(block);
        }

        var number = new Dictionary<Block, int>();
        for (var i = 0; i < postorder.Count; i++)
            number[postorder[i]] = i;

        var idom = new Dictionary<Block, Block> { [entry] = entry };
        var changed = true;
        while (changed)
        {
            changed = false;
            for (var i = postorder.Count - 1; i >= 0; i--)
            {
                var block = postorder[i];
                if (block == entry)
                    continue;

                Block? candidate = null;
                foreach (var predecessor in block.Predecessors)
                {
                    if (!idom.ContainsKey(predecessor) || !number.ContainsKey(predecessor))
                        continue;
                    candidate = candidate == null ? predecessor : Intersect(predecessor, candidate, idom, number);
                }

                if (candidate != null && (!idom.TryGetValue(block, out var current) || current != candidate))
                {
                    idom[block] = candidate;
                    changed = true;
                }
            }
        }

        var immediate = new Dictionary<Block, Block>();
        foreach (var (block, dominator) in idom)
            if (block != entry)
                immediate[block] = dominator;

        var children = new Dictionary<Block, List<Block>>();
        foreach (var block in postorder)
            children[block] = [];
        foreach (var (block, dominator) in immediate)
            children[dominator].Add(block);

        // Dominator sets, top-down along the tree.
        var sets = new Dictionary<Block, ISet<Block>>();
        var order = new Stack<Block>();
        order.Push(entry);
        sets[entry] = new HashSet<Block> { entry };
        while (order.Count > 0)
        {
            var block = order.Pop();
            foreach (var child in children[block])
            {
                sets[child] = new HashSet<Block>(sets[block]) { child };
                order.Push(child);
            }
        }

        foreach (var block in _graph.Blocks)
            if (!sets.ContainsKey(block))
                sets[block] = new HashSet<Block> { block };

        var frontiers = new Dictionary<Block, HashSet<Block>>();
        foreach (var block in _graph.Blocks)
            frontiers[block] = [];
        foreach (var block in postorder)
        {
            var reachablePredecessors = block.Predecessors.Where(number.ContainsKey).Distinct().ToList();
            if (reachablePredecessors.Count < 2)
                continue;
            var stop = immediate.GetValueOrDefault(block);
            foreach (var predecessor in reachablePredecessors)
            {
                for (var runner = predecessor; runner != null && runner != stop; runner = immediate.GetValueOrDefault(runner))
                {
                    (frontiers.TryGetValue(runner, out var frontier) ? frontier : frontiers[runner] = []).Add(block);
                    if (runner == entry)
                        break;
                }
            }
        }

        foreach (var block in _graph.Blocks)
            block.Dominator = immediate.GetValueOrDefault(block);

        ImmediateDominators = immediate;
        Dominators = sets;
        DominanceFrontiers = frontiers;
        DominatorTreeChildren = children;
        _shape = Shape(_graph);
    }

    private static Block Intersect(Block left, Block right, Dictionary<Block, Block> idom, Dictionary<Block, int> number)
    {
        while (left != right)
        {
            while (number[left] < number[right])
                left = idom[left];
            while (number[right] < number[left])
                right = idom[right];
        }

        return left;
    }

    /// <summary>
    /// A fingerprint of the graph's blocks and edges.
    /// </summary>
    private static int Shape(ControlFlowGraph graph)
    {
        var hash = new HashCode();
        hash.Add(RuntimeHelpers.GetHashCode(graph.EntryBlock));
        foreach (var block in graph.Blocks)
        {
            hash.Add(RuntimeHelpers.GetHashCode(block));
            foreach (var successor in block.Successors)
                hash.Add(RuntimeHelpers.GetHashCode(successor));
            hash.Add(-1);
            foreach (var predecessor in block.Predecessors)
                hash.Add(RuntimeHelpers.GetHashCode(predecessor));
            hash.Add(-2);
        }

        return hash.ToHashCode();
    }
}
