/*
 * The control-flow graph of a method's ISIL rows. The constructor cuts the rows into basic blocks
 * at branch targets and after every transfer (jump, conditional jump, switch, indirect jump,
 * return, interrupt, throw), links them, and rewrites branch operands to the target Block. Branch
 * operands may name their target as a row, as a native address (ulong) or already as a Block. A
 * conditional jump's block lists the taken target first, then the fall-through. A switch keeps
 * its default arm as an explicit Jump right after it in the same block (one is added when the
 * switch falls through). Returning blocks lead to the empty ExitBlock; the empty EntryBlock leads
 * to the first block. With exception data, blocks are also cut at protected-range and handler
 * boundaries, each handler start becomes an entry of ExceptionalEntries, and every block holding a
 * protected row lists its handler's entry among its successors.
 */
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Graphs;

public class ISILControlFlowGraph : ControlFlowGraph
{
    private readonly Dictionary<Instruction, int> _recoveryRoots = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Protected ranges with the block their handler starts at.
    /// </summary>
    public List<ExceptionalEntry> ExceptionalEntries { get; } = [];

    public ISILControlFlowGraph(List<Instruction> instructions) : this(instructions, [])
    {
    }

    public ISILControlFlowGraph(List<Instruction> instructions, IEnumerable<ExceptionalEdge> exceptionalEdges)
    {
        var edges = exceptionalEdges.ToList();
        var rows = instructions.ToList();
        var rowIndex = new Dictionary<Instruction, int>(ReferenceEqualityComparer.Instance);
        var addressIndex = new Dictionary<ulong, int>();
        for (var i = 0; i < rows.Count; i++)
        {
            rowIndex.TryAdd(rows[i], i);
            if (rows[i].Address != 0)
                addressIndex.TryAdd(rows[i].Address, i);
        }

        int? Resolve(object? target) => target switch
        {
            Instruction row when rowIndex.TryGetValue(row, out var index) => index,
            ulong address when addressIndex.TryGetValue(address, out var index) => index,
            long address when addressIndex.TryGetValue(unchecked((ulong)address), out var index) => index,
            _ => null,
        };

        // A switch that falls through to its default arm gets that arm as an explicit jump.
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].OpCode != OpCode.Switch || i + 1 < rows.Count && rows[i + 1].OpCode == OpCode.Jump)
                continue;
            if (i + 1 >= rows.Count)
                continue;
            rows.Insert(i + 1, new Instruction(-1, OpCode.Jump, rows[i + 1]) { Address = rows[i].Address });
            rowIndex.Clear();
            for (var j = 0; j < rows.Count; j++)
                rowIndex.TryAdd(rows[j], j);
            foreach (var (address, index) in addressIndex.ToList())
                if (index > i)
                    addressIndex[address] = index + 1;
        }

        // Leaders: the first row, every branch target, every row after a transfer, and the
        // boundaries of protected ranges and handlers.
        var leaders = new SortedSet<int>();
        if (rows.Count > 0)
            leaders.Add(0);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            foreach (var target in BranchTargets(row))
                if (Resolve(target) is { } index)
                    leaders.Add(index);

            if (EndsBlock(rows, i) && i + 1 < rows.Count)
                leaders.Add(i + 1);
        }

        foreach (var edge in edges)
        {
            AddBoundary(leaders, rows, edge.ProtectedStart);
            AddBoundary(leaders, rows, edge.ProtectedEnd);
            AddBoundary(leaders, rows, edge.HandlerStart);
        }

        var blockOfRow = new Block[rows.Count];
        var leaderList = leaders.ToList();
        var blocks = new List<Block>();
        for (var l = 0; l < leaderList.Count; l++)
        {
            var start = leaderList[l];
            var end = l + 1 < leaderList.Count ? leaderList[l + 1] : rows.Count;
            var block = CreateBlock(BlockType.Unknown);
            block.Instructions = rows.GetRange(start, end - start);
            for (var i = start; i < end; i++)
                blockOfRow[i] = block;
            blocks.Add(block);
        }

        // Keep the exit sentinel last.
        Blocks.Remove(ExitBlock);
        Blocks.Add(ExitBlock);

        Link(EntryBlock, blocks.Count > 0 ? blocks[0] : ExitBlock);

        for (var b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            var next = b + 1 < blocks.Count ? blocks[b + 1] : ExitBlock;
            var last = block.Instructions[^1];

            Block? TargetBlock(object? operand) => operand is Block direct ? direct : Resolve(operand) is { } index ? blockOfRow[index] : null;

            void AddSuccessor(Block successor)
            {
                if (!block.Successors.Contains(successor))
                    Link(block, successor);
            }

            switch (last.OpCode)
            {
                case OpCode.Jump when block.Instructions.Count > 1 && block.Instructions[^2].OpCode == OpCode.Switch:
                {
                    var @switch = block.Instructions[^2];
                    for (var i = 1; i < @switch.Operands.Count; i++)
                        if (TargetBlock(@switch.Operands[i]) is { } target)
                        {
                            @switch.Operands[i] = target;
                            AddSuccessor(target);
                        }

                    var fallback = TargetBlock(last.Operands.FirstOrDefault()) ?? ExitBlock;
                    if (last.Operands.Count > 0 && fallback != ExitBlock)
                        last.Operands[0] = fallback;
                    AddSuccessor(fallback);
                    break;
                }
                case OpCode.Jump:
                case OpCode.Leave:
                {
                    var target = TargetBlock(last.Operands.FirstOrDefault());
                    if (target != null)
                        last.Operands[0] = target;
                    AddSuccessor(target ?? ExitBlock);
                    break;
                }
                case OpCode.ConditionalJump:
                case OpCode.CompareAndJump:
                {
                    var target = TargetBlock(last.Operands.FirstOrDefault());
                    if (target != null)
                        last.Operands[0] = target;
                    AddSuccessor(target ?? ExitBlock);
                    AddSuccessor(next);
                    break;
                }
                case OpCode.Switch:
                {
                    // A switch at the very end of the rows: no default arm to fall to.
                    for (var i = 1; i < last.Operands.Count; i++)
                        if (TargetBlock(last.Operands[i]) is { } target)
                        {
                            last.Operands[i] = target;
                            AddSuccessor(target);
                        }

                    break;
                }
                case OpCode.Return:
                case OpCode.Tail:
                case OpCode.EndFinally:
                case OpCode.IndirectJump:
                case OpCode.CallVoid when IsRaise(last):
                    AddSuccessor(ExitBlock);
                    break;
                case OpCode.Interrupt:
                case OpCode.Throw:
                    break;
                default:
                    AddSuccessor(next);
                    break;
            }

            block.CalculateBlockType();
        }

        foreach (var edge in edges)
        {
            if (!addressIndex.TryGetValue(edge.HandlerStart, out var handlerRow))
                continue;
            var handler = blockOfRow[handlerRow];
            ExceptionalEntries.Add(new ExceptionalEntry(edge, handler));
            foreach (var block in blocks)
                if (!block.Successors.Contains(handler) && block.Instructions.Any(row => edge.Covers(row.Address)))
                    Link(block, handler);
        }

        _ = Instructions;
    }

    private static void AddBoundary(SortedSet<int> leaders, List<Instruction> rows, ulong address)
    {
        var index = rows.FindIndex(row => row.Address != 0 && row.Address >= address);
        if (index > 0)
            leaders.Add(index);
    }

    /// <summary>
    /// The operands of a row that name branch targets.
    /// </summary>
    private static IEnumerable<object?> BranchTargets(Instruction row) => row.OpCode switch
    {
        OpCode.Jump or OpCode.ConditionalJump or OpCode.CompareAndJump or OpCode.Leave => row.Operands.Take(1),
        OpCode.Switch => row.Operands.Skip(1),
        _ => [],
    };

    /// <summary>
    /// Whether control leaves the straight line after rows[i]. A switch directly followed by the
    /// jump to its default arm ends the block after that jump.
    /// </summary>
    private static bool EndsBlock(List<Instruction> rows, int i) => rows[i].OpCode switch
    {
        OpCode.Switch => !(i + 1 < rows.Count && rows[i + 1].OpCode == OpCode.Jump),
        OpCode.Jump or OpCode.ConditionalJump or OpCode.CompareAndJump or OpCode.IndirectJump or OpCode.Return or OpCode.Tail
            or OpCode.Interrupt or OpCode.Throw or OpCode.Leave or OpCode.EndFinally => true,
        // A call the native code follows with a trap ends its block, so a no-return call ends it as the passes
        // expect (NoReturnCallRecovery); a call of the runtime's raise never returns.
        OpCode.Call or OpCode.CallVoid => i + 1 < rows.Count && rows[i + 1].OpCode == OpCode.Interrupt || IsRaise(rows[i]),
        _ => false,
    };

    /// <summary>A call of the runtime's raise (vm::Exception::Raise and the helpers leading to it), which never returns.</summary>
    private static bool IsRaise(Instruction row)
        => row is { OpCode: OpCode.CallVoid, Operands: ["il2cpp_raise_exception" or "il2cpp_vm_exception_raise" or "il2cpp_codegen_raise_exception", ..] };

    protected internal override IEnumerable<Block> AdditionalRoots() => ExceptionalEntries.Select(entry => entry.Item2);

    /// <summary>
    /// Whether the edge from → to is taken only by an exception: <paramref name="to"/> is a handler
    /// entry and <paramref name="from"/> holds a row its protected range covers.
    /// </summary>
    public bool IsExceptionalEdge(Block from, Block to)
    {
        foreach (var entry in ExceptionalEntries)
            if (ReferenceEquals(entry.Item2, to) && from.Instructions.Any(row => entry.Item1.Covers(row.Address)))
                return true;
        return false;
    }

    #region Recovery roots

    /// <summary>
    /// Rows that dead-code elimination and other clean-ups must keep while a recovery holds them.
    /// </summary>
    public IEnumerable<Instruction> RecoveryRoots => _recoveryRoots.Keys.ToList();

    public bool IsRecoveryRoot(Instruction instruction) => _recoveryRoots.ContainsKey(instruction);

    /// <summary>
    /// Keeps the rows as recovery roots until the returned handle is disposed. Holds nest: a row
    /// retained twice stays a root until both handles are disposed.
    /// </summary>
    public IDisposable RetainForRecovery(IEnumerable<Instruction> instructions)
    {
        var retained = instructions.Where(row => row != null).ToList();
        foreach (var row in retained)
            _recoveryRoots[row] = _recoveryRoots.GetValueOrDefault(row) + 1;
        return new Retention(this, retained);
    }

    private sealed class Retention(ISILControlFlowGraph graph, List<Instruction> rows) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var row in rows)
            {
                var count = graph._recoveryRoots.GetValueOrDefault(row) - 1;
                if (count <= 0)
                    graph._recoveryRoots.Remove(row);
                else
                    graph._recoveryRoots[row] = count;
            }
        }
    }

    #endregion

    #region Clean-up

    /// <summary>
    /// Removes every Nop row.
    /// </summary>
    public void RemoveNops()
    {
        foreach (var block in Blocks)
            block.Instructions.RemoveAll(row => row.OpCode == OpCode.Nop);
    }

    /// <summary>
    /// Removes blocks without rows (other than the entry and exit), sending their predecessors
    /// straight to their single successor. A block is kept when that would merge two edges from one
    /// predecessor whose phi inputs differ.
    /// </summary>
    public void RemoveEmptyBlocks()
    {
        foreach (var block in Blocks.ToList())
        {
            if (block == EntryBlock || block == ExitBlock || block.Instructions.Count != 0)
                continue;
            if (block.Successors.Distinct().Count() != 1)
                continue;

            var successor = block.Successors[0];
            if (successor == block)
                continue;

            var phis = successor.Instructions.Where(row => row.OpCode == OpCode.Phi).ToList();
            // A handler entry carrying phi inputs keeps its block: an exceptional edge has no end to hold the copies.
            if (phis.Count > 0 && ExceptionalEntries.Any(entry => entry.Item2 == block))
                continue;
            var predecessors = block.Predecessors.ToList();
            if (phis.Count > 0 && predecessors.Any(predecessor => successor.Predecessors.Contains(predecessor)
                                                                && phis.Any(phi => !Equals(PhiInput(phi, successor, predecessor), PhiInput(phi, successor, block)))))
                continue;

            // Phi inputs that came through the block now come from each of its predecessors.
            foreach (var phi in phis)
            {
                var index = Analysis.SsaForm.PhiSourceIndex(phi, successor, block);
                if (index < 0)
                    continue;
                var value = phi.Operands[index];
                var sources = OwnPhiPredecessors(phi, successor);
                sources.RemoveAt(index - 1);
                phi.Operands.RemoveAt(index);
                foreach (var predecessor in predecessors)
                {
                    if (sources.Contains(predecessor))
                        continue;
                    sources.Add(predecessor);
                    phi.Operands.Add(value);
                }
            }

            successor.Predecessors.RemoveAll(p => p == block);
            foreach (var predecessor in predecessors)
            {
                for (var i = 0; i < predecessor.Successors.Count; i++)
                    if (predecessor.Successors[i] == block)
                        predecessor.Successors[i] = successor;
                var seen = new HashSet<Block>();
                predecessor.Successors.RemoveAll(s => !seen.Add(s));

                foreach (var row in predecessor.Instructions)
                    for (var i = 0; i < row.Operands.Count; i++)
                        if (ReferenceEquals(row.Operands[i], block))
                            row.Operands[i] = successor;

                if (!successor.Predecessors.Contains(predecessor))
                    successor.Predecessors.Add(predecessor);
            }

            for (var i = 0; i < ExceptionalEntries.Count; i++)
                if (ExceptionalEntries[i].Item2 == block)
                    ExceptionalEntries[i] = new ExceptionalEntry(ExceptionalEntries[i].Item1, successor);

            block.Successors.Clear();
            block.Predecessors.Clear();
            Blocks.Remove(block);
        }
    }

    private static object? PhiInput(Instruction phi, Block block, Block predecessor)
    {
        var index = Analysis.SsaForm.PhiSourceIndex(phi, block, predecessor);
        return index < 0 ? null : phi.Operands[index];
    }

    /// <summary>
    /// The phi's predecessor list, made its own (not shared with other phis) and filled from the
    /// block's predecessors when it was null.
    /// </summary>
    internal static List<Block> OwnPhiPredecessors(Instruction phi, Block block)
    {
        phi.PhiPredecessors = [..phi.PhiPredecessors ?? block.Predecessors];
        return phi.PhiPredecessors;
    }

    /// <summary>
    /// Removes blocks that control cannot reach from the entry or a handler entry, with their edges
    /// and the phi inputs that came from them. The exit sentinel stays.
    /// </summary>
    public void RemoveUnreachableBlocks()
    {
        var reachable = ReachableBlocks();
        var unreachable = Blocks.Where(block => !reachable.Contains(block) && block != ExitBlock && block != EntryBlock).ToList();
        if (unreachable.Count == 0)
            return;

        foreach (var block in unreachable)
        {
            foreach (var successor in block.Successors.Distinct().ToList())
            {
                if (!reachable.Contains(successor))
                    continue;
                foreach (var phi in successor.Instructions.Where(row => row.OpCode == OpCode.Phi).ToList())
                    while (Analysis.SsaForm.PhiSourceIndex(phi, successor, block) >= 0)
                        Analysis.SsaForm.RemovePhiSource(phi, successor, block);
                successor.Predecessors.RemoveAll(p => p == block);
            }

            block.Successors.Clear();
            block.Predecessors.Clear();
        }

        var removed = unreachable.ToHashSet();
        Blocks.RemoveAll(removed.Contains);
        ExitBlock.Predecessors.RemoveAll(removed.Contains);
        ExceptionalEntries.RemoveAll(entry => removed.Contains(entry.Item2));
    }

    /// <summary>
    /// Keeps one edge between any two blocks, dropping later repeats from both lists and the phi
    /// inputs of the dropped edges.
    /// </summary>
    public void RemoveDuplicateEdges()
    {
        foreach (var block in Blocks)
        {
            var seen = new HashSet<Block>();
            for (var i = 0; i < block.Successors.Count; i++)
            {
                if (seen.Add(block.Successors[i]))
                    continue;
                block.Successors.RemoveAt(i--);
            }

            seen.Clear();
            for (var i = 0; i < block.Predecessors.Count; i++)
            {
                var predecessor = block.Predecessors[i];
                if (seen.Add(predecessor))
                    continue;

                // The i-th predecessor is a repeat; drop its phi input where inputs follow the
                // predecessor order, or the later named input otherwise.
                foreach (var phi in block.Instructions.Where(row => row.OpCode == OpCode.Phi))
                {
                    if (phi.PhiPredecessors == null)
                    {
                        if (i + 1 < phi.Operands.Count)
                            phi.Operands.RemoveAt(i + 1);
                        continue;
                    }

                    var first = phi.PhiPredecessors.IndexOf(predecessor);
                    var repeat = first < 0 ? -1 : phi.PhiPredecessors.IndexOf(predecessor, first + 1);
                    if (repeat < 0)
                        continue;
                    var sources = OwnPhiPredecessors(phi, block);
                    sources.RemoveAt(repeat);
                    if (repeat + 1 < phi.Operands.Count)
                        phi.Operands.RemoveAt(repeat + 1);
                }

                block.Predecessors.RemoveAt(i--);
            }
        }
    }

    /// <summary>
    /// Splits blocks where a row's protection changes, so no block holds both protected and
    /// unprotected rows. Rows without an address go with the row before them.
    /// </summary>
    public void SplitAtProtectedBoundaries()
        => SplitWhere(row => ExceptionalEntries.Any(entry => entry.Item1.Covers(row.Address)) ? "protected" : "");

    /// <summary>
    /// Splits blocks where the set of protected ranges covering a row changes.
    /// </summary>
    public void SplitAtProtectedMembershipBoundaries()
        => SplitWhere(row => string.Join(";", ExceptionalEntries.Select((entry, index) => (entry, index))
            .Where(pair => pair.entry.Item1.Covers(row.Address)).Select(pair => pair.index)));

    private void SplitWhere(Func<Instruction, string> membership)
    {
        if (ExceptionalEntries.Count == 0)
            return;

        var handlers = ExceptionalEntries.Select(entry => entry.Item2).ToHashSet();
        var work = new Queue<Block>(Blocks.Where(block => block != EntryBlock && block != ExitBlock));
        while (work.Count > 0)
        {
            var block = work.Dequeue();
            string? current = null;
            var split = -1;
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var row = block.Instructions[i];
                if (row.Address == 0 || row.OpCode == OpCode.Phi)
                    continue;
                var key = membership(row);
                if (current != null && key != current)
                {
                    split = i;
                    break;
                }

                current = key;
            }

            if (split <= 0)
                continue;

            // Synthetic rows right before the cut go with the rows after it.
            while (split > 0 && block.Instructions[split - 1].Address == 0 && block.Instructions[split - 1].OpCode != OpCode.Phi)
                split--;
            if (split == 0)
                continue;

            work.Enqueue(SplitBefore(block, split, handlers));
        }
    }

    /// <summary>
    /// Makes the row at <paramref name="address"/> the first of its block (a block of its own starts there),
    /// when a block holds it after other rows. Returns whether a block was split.
    /// </summary>
    public bool StartBlockAt(ulong address)
    {
        var block = Blocks.FirstOrDefault(candidate => candidate != EntryBlock && candidate != ExitBlock
            && candidate.Instructions.Any(row => row.Address == address));
        var split = block?.Instructions.FindIndex(row => row.Address == address) ?? -1;
        if (block == null || split <= 0 || block.Instructions.Take(split).All(row => row.Address == 0 || row.Address == address))
            return false;
        SplitBefore(block, split, ExceptionalEntries.Select(entry => entry.Item2).ToHashSet());
        return true;
    }

    /// <summary>Moves the rows from <paramref name="split"/> on into a new block that follows <paramref name="block"/>.</summary>
    private Block SplitBefore(Block block, int split, HashSet<Block> handlers)
    {
        var exceptional = block.Successors.Where(successor => handlers.Contains(successor) && IsExceptionalEdge(block, successor)).ToList();
        var tail = CreateBlock(block.BlockType);
        tail.Instructions = block.Instructions.GetRange(split, block.Instructions.Count - split);
        block.Instructions.RemoveRange(split, block.Instructions.Count - split);
        foreach (var row in tail.Instructions)
            row.Block = tail;
        tail.Successors = block.Successors;
        foreach (var successor in tail.Successors)
        {
            for (var i = 0; i < successor.Predecessors.Count; i++)
                if (successor.Predecessors[i] == block)
                    successor.Predecessors[i] = tail;
            foreach (var list in successor.Instructions.Where(row => row.OpCode == OpCode.Phi && row.PhiPredecessors != null).Select(row => row.PhiPredecessors!).Distinct())
                for (var i = 0; i < list.Count; i++)
                    if (list[i] == block)
                        list[i] = tail;
        }

        tail.Predecessors = [block];
        block.Successors = [tail];
        block.BlockType = BlockType.Fall;
        tail.CalculateBlockType();

        // Handler edges go with the part whose rows the range covers.
        foreach (var handler in exceptional)
        {
            if (!IsExceptionalEdge(tail, handler))
            {
                tail.Successors.Remove(handler);
                handler.Predecessors.Remove(tail);
            }

            if (IsExceptionalEdge(block, handler))
                Link(block, handler);
        }

        // Keep block order: the tail follows its head.
        Blocks.Remove(tail);
        Blocks.Insert(Blocks.IndexOf(block) + 1, tail);
        return tail;
    }

    #endregion

    /// <summary>
    /// Fills each block's Use (locals read before being written in the block) and Def (locals
    /// written in the block).
    /// </summary>
    public void BuildUseDefLists()
    {
        foreach (var block in Blocks)
        {
            var use = new List<LocalVariable>();
            var def = new List<LocalVariable>();
            var defined = new HashSet<LocalVariable>();
            foreach (var row in block.Instructions)
            {
                var destination = row.DestinationIndex;
                for (var i = 0; i < row.Operands.Count; i++)
                {
                    var operand = row.Operands[i];
                    if (i == destination && operand is LocalVariable)
                        continue;
                    foreach (var local in LocalsIn(operand))
                    {
                        local.Graph = this;
                        if (!defined.Contains(local) && !use.Contains(local))
                            use.Add(local);
                    }
                }

                if (destination >= 0 && row.Operands[destination] is LocalVariable written)
                {
                    written.Graph = this;
                    if (defined.Add(written))
                        def.Add(written);
                }
            }

            block.Use = use;
            block.Def = def;
        }
    }

    /// <summary>
    /// The locals an operand reads: itself, a memory operand's base and index, an address-of
    /// target, a field reference's owner, an array element's array.
    /// </summary>
    internal static IEnumerable<LocalVariable> LocalsIn(object? operand)
    {
        switch (operand)
        {
            case LocalVariable local:
                yield return local;
                break;
            case MemoryOperand memory:
                foreach (var local in LocalsIn(memory.Base))
                    yield return local;
                foreach (var local in LocalsIn(memory.Index))
                    yield return local;
                break;
            case AddressOfOperand address:
                foreach (var local in LocalsIn(address.Value))
                    yield return local;
                break;
            case FieldReference { Local: { } owner }:
                yield return owner;
                break;
            case ElementReference element:
                foreach (var local in LocalsIn(element.Array))
                    yield return local;
                break;
        }
    }

    #region Single-site queries

    /// <summary>
    /// The declared-parameter index of a local that holds a parameter on entry, otherwise null.
    /// </summary>
    public int? ParameterSlot(LocalVariable local) => local.ParameterIndex >= 0 ? local.ParameterIndex : null;

    /// <summary>
    /// For a constructor input (a parameter or 'this' on entry): its slot, 'this' being 0 and the
    /// declared parameters following. Null for any other local.
    /// </summary>
    public int? ConstructorInputSlot(LocalVariable local) => local.IsThis ? 0 : local.ParameterIndex >= 0 ? local.ParameterIndex + 1 : null;

    /// <summary>
    /// Whether the local is read in a handler entry block before that block writes it, so its value
    /// there is whatever the protected code left behind.
    /// </summary>
    public bool IsCatchBindingFallback(LocalVariable local)
    {
        foreach (var entry in ExceptionalEntries)
        {
            foreach (var row in entry.Item2.Instructions)
            {
                if (local.IsUsedBy(row))
                    return true;
                if (ReferenceEquals(row.Destination, local))
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the graph has the shape the analyses expect: the entry leads somewhere and every
    /// block's edges are mirrored in the other direction.
    /// </summary>
    public bool HasForm => EntryBlock.Successors.Count > 0 && Blocks.All(block =>
        block.Successors.All(successor => successor.Predecessors.Contains(block)) &&
        block.Predecessors.All(predecessor => predecessor.Successors.Contains(block)));

    /// <summary>
    /// The name of the general-purpose register with the given number in the lifter's naming
    /// (0 = rax, 1 = rcx, ... 15 = r15), as held by rows that read a constant register.
    /// </summary>
    public string GetConstantRegisterName(int number) => number switch
    {
        0 => "rax", 1 => "rcx", 2 => "rdx", 3 => "rbx", 4 => "rsp", 5 => "rbp", 6 => "rsi", 7 => "rdi",
        >= 8 and <= 15 => "r" + number,
        _ => "reg" + number,
    };

    #endregion
}
