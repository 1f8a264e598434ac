/*
 * The block structure shared by control-flow graphs: the blocks, the empty entry and exit
 * sentinels, and the queries over them. Instructions lists every row of every block in block order;
 * it is rebuilt from the blocks on each read, so edits made through Block.Instructions are always
 * seen, and it records on each row the block that holds it.
 */
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Graphs;

public abstract class ControlFlowGraph
{
    private int _nextBlockId;

    public List<Block> Blocks { get; } = [];

    /// <summary>
    /// Empty sentinel that leads to the method's first block.
    /// </summary>
    public Block EntryBlock { get; protected set; }

    /// <summary>
    /// Empty sentinel that every returning block leads to.
    /// </summary>
    public Block ExitBlock { get; protected set; }

    protected ControlFlowGraph()
    {
        EntryBlock = CreateBlock(BlockType.Entry);
        ExitBlock = CreateBlock(BlockType.Exit);
    }

    /// <summary>
    /// Every row of every block, in the order of <see cref="Blocks"/>.
    /// </summary>
    public List<Instruction> Instructions
    {
        get
        {
            // The last list is handed out again while the blocks still hold exactly its rows; any
            // edit makes a new list, so a list a caller is walking never changes under it.
            if (_instructions != null && StillMatches(_instructions))
                return _instructions;

            var result = new List<Instruction>();
            foreach (var block in Blocks)
            {
                foreach (var instruction in block.Instructions)
                {
                    instruction.Block = block;
                    foreach (var operand in instruction.Operands)
                        if (operand is LocalVariable local)
                            local.Graph = this;
                }

                result.AddRange(block.Instructions);
            }

            _instructions = result;
            return result;
        }
    }

    private List<Instruction>? _instructions;

    private bool StillMatches(List<Instruction> listed)
    {
        var at = 0;
        foreach (var block in Blocks)
        {
            foreach (var instruction in block.Instructions)
            {
                if (at >= listed.Count || !ReferenceEquals(listed[at++], instruction) || !ReferenceEquals(instruction.Block, block))
                    return false;
            }
        }

        return at == listed.Count;
    }

    /// <summary>
    /// Makes a new, unconnected block of the given type and adds it to <see cref="Blocks"/>.
    /// </summary>
    public Block CreateBlock(BlockType type)
    {
        var block = new Block { BlockType = type, ID = _nextBlockId++, Graph = this };
        Blocks.Add(block);
        return block;
    }

    /// <summary>
    /// The block of this graph that holds the row, or null when no block does.
    /// </summary>
    public Block? FindBlockByInstruction(Instruction instruction)
    {
        if (instruction.Block is { } known && ReferenceEquals(known.Graph, this) && known.Instructions.Contains(instruction) && Blocks.Contains(known))
            return known;

        foreach (var block in Blocks)
        {
            if (!block.Instructions.Contains(instruction))
                continue;

            instruction.Block = block;
            return block;
        }

        return null;
    }

    /// <summary>
    /// Blocks in breadth-first order of Successors from the entry, then from each block not yet
    /// reached, in <see cref="Blocks"/> order.
    /// </summary>
    public List<Block> GetBreadthFirstOrder()
    {
        var order = new List<Block>();
        var seen = new HashSet<Block>();
        var queue = new Queue<Block>();

        void Walk(Block root)
        {
            if (!seen.Add(root))
                return;
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var block = queue.Dequeue();
                order.Add(block);
                foreach (var successor in block.Successors)
                    if (seen.Add(successor))
                        queue.Enqueue(successor);
            }
        }

        Walk(EntryBlock);
        foreach (var root in AdditionalRoots())
            Walk(root);
        foreach (var block in Blocks.ToList())
            Walk(block);
        return order;
    }

    /// <summary>
    /// Blocks other than the entry that control can start at (handler entries).
    /// </summary>
    protected internal virtual IEnumerable<Block> AdditionalRoots() => [];

    /// <summary>
    /// Whether <paramref name="dominator"/> dominates <paramref name="block"/> (a block dominates itself).
    /// </summary>
    public bool Dominates(Block dominator, Block block) => DominatorInfo.ForDominanceQueries(this).Dominates(dominator, block);

    /// <summary>
    /// Blocks reachable from the entry and the additional roots along Successors.
    /// </summary>
    internal HashSet<Block> ReachableBlocks()
    {
        var reachable = new HashSet<Block>();
        var stack = new Stack<Block>();
        stack.Push(EntryBlock);
        foreach (var root in AdditionalRoots())
            stack.Push(root);

        while (stack.Count > 0)
        {
            var block = stack.Pop();
            if (!reachable.Add(block))
                continue;
            foreach (var successor in block.Successors)
                stack.Push(successor);
        }

        return reachable;
    }

    /// <summary>
    /// Adds the edge from → to at the end of both lists.
    /// </summary>
    internal static void Link(Block from, Block to)
    {
        from.Successors.Add(to);
        to.Predecessors.Add(from);
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var block in Blocks)
        {
            builder.Append(block).Append(" <- [").Append(string.Join(", ", block.Predecessors.Select(p => p.ID)))
                .Append("] -> [").Append(string.Join(", ", block.Successors.Select(s => s.ID))).AppendLine("]");
            foreach (var instruction in block.Instructions)
                builder.Append("    ").AppendLine(instruction.ToString());
        }

        return builder.ToString();
    }
}
