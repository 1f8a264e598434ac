/*
 * Static single assignment form of a method's ISIL graph.
 *
 * Build renames registers so that each write makes a new version. Before it, every register operand
 * is unversioned (Version -1). After it, each write of a register gets the next version of that
 * register (1, 2, ...), every read names the version that reaches it, and a read that no write
 * reaches keeps Version -1: the value the register held on entry, which is how parameters and
 * 'this' are found later. Where versions of a register meet, a Phi row is put at the top of the
 * join block: Operands[0] is the new version and Operands[i + 1] the version arriving from
 * PhiPredecessors[i]. All phis of one block share one PhiPredecessors list, a copy of the block's
 * Predecessors. Phis are placed at the iterated dominance frontier of the writes, and only where
 * the register is live (pruned form). A frame slot whose address is taken is versioned like any
 * other register: the address-of operand names the version that reaches it, and the reads after a
 * call that writes through that address name the same version, so each version of a slot has one
 * defining row, as the passes that map a local to its definition assume; an address taken before a
 * store into its slot is taken just before the row that reads it, so it names the stored version. Rows
 * are renumbered in block order afterwards.
 *
 * Leave takes the graph out of SSA form: every phi becomes copies on its incoming edges, placed at
 * the end of the predecessor (before its closing transfer) or, where the predecessor has other
 * successors or is the entry, in a new block on that edge. The copies of one edge are made
 * sequential, breaking cycles with a temporary.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static class SsaForm
{
    /// <summary>
    /// The operand index of the phi's input arriving from <paramref name="predecessor"/> into
    /// <paramref name="block"/>, or -1 when the phi has no input from it.
    /// </summary>
    public static int PhiSourceIndex(Instruction phi, Block block, Block predecessor)
    {
        var sources = phi.PhiPredecessors ?? block.Predecessors;
        var index = sources.IndexOf(predecessor);
        return index < 0 || index + 1 >= phi.Operands.Count ? -1 : index + 1;
    }

    /// <summary>
    /// Drops the phi's input arriving from <paramref name="predecessor"/>, and the predecessor from
    /// the phi's own PhiPredecessors (other phis sharing the list are not affected). The block's
    /// Predecessors are left to the caller.
    /// </summary>
    public static void RemovePhiSource(Instruction phi, Block block, Block predecessor)
    {
        var index = PhiSourceIndex(phi, block, predecessor);
        if (index < 0)
            return;

        var sources = ISILControlFlowGraph.OwnPhiPredecessors(phi, block);
        sources.RemoveAt(index - 1);
        phi.Operands.RemoveAt(index);
    }

    #region Construction

    /// <summary>
    /// Puts the graph's registers into SSA form (see the file comment).
    /// </summary>
    public static void Build(ISILControlFlowGraph graph)
    {
        var dominators = new DominatorInfo(graph);
        var blocks = graph.Blocks.ToList();

        // An address a row takes of a slot that is stored into before the address is read (`lea rdx,[rsp+28h];
        // mov [rsp+28h],eax; call`) names the slot as its reader sees it: it is taken just before its reader instead.
        foreach (var block in blocks)
            for (var at = block.Instructions.Count - 1; at >= 0; at--)
                if (block.Instructions[at] is { OpCode: OpCode.Move, Operands: [Register copy, AddressOfOperand { Value: Register slot }] } take
                    && block.Instructions.FindIndex(at + 1, row => ReadRegisters(row).Contains(copy) || WrittenRegister(row) == copy) is var reader and > 0
                    && ReadRegisters(block.Instructions[reader]).Contains(copy) && block.Instructions.Skip(at + 1).Take(reader - at - 1).Any(row => WrittenRegister(row) == slot))
                {
                    block.Instructions.RemoveAt(at);
                    block.Instructions.Insert(reader - 1, take);
                }

        // The renamed variables: unversioned registers, keyed by register identity without version,
        // in order of first appearance.
        var variables = new List<Register>();
        var known = new HashSet<Register>();
        foreach (var row in graph.Instructions)
            foreach (var operand in row.Operands)
                CollectRegisters(operand, variables, known);
        if (variables.Count == 0)
            return;
        var renamed = variables.ToHashSet();

        // Per block: registers read before written (upward-exposed) and registers written.
        var exposed = new Dictionary<Block, HashSet<Register>>();
        var written = new Dictionary<Block, HashSet<Register>>();
        foreach (var block in blocks)
        {
            var reads = new HashSet<Register>();
            var writes = new HashSet<Register>();
            foreach (var row in block.Instructions)
            {
                foreach (var read in ReadRegisters(row))
                    if (renamed.Contains(read) && !writes.Contains(read))
                        reads.Add(read);
                if (WrittenRegister(row) is { } write && renamed.Contains(write))
                    writes.Add(write);
            }

            exposed[block] = reads;
            written[block] = writes;
        }

        // Liveness: live-in = exposed ∪ (live-out − written), live-out = ∪ live-in of successors.
        var liveIn = blocks.ToDictionary(block => block, block => new HashSet<Register>(exposed[block]));
        var work = new Queue<Block>(blocks);
        var queued = blocks.ToHashSet();
        while (work.Count > 0)
        {
            var block = work.Dequeue();
            queued.Remove(block);
            var liveOut = new HashSet<Register>();
            foreach (var successor in block.Successors)
                if (liveIn.TryGetValue(successor, out var successorIn))
                    liveOut.UnionWith(successorIn);
            liveOut.ExceptWith(written[block]);
            var before = liveIn[block].Count;
            liveIn[block].UnionWith(liveOut);
            if (liveIn[block].Count == before)
                continue;
            foreach (var predecessor in block.Predecessors)
                if (liveIn.ContainsKey(predecessor) && queued.Add(predecessor))
                    work.Enqueue(predecessor);
        }

        // Phi placement at the iterated dominance frontier of each register's writes.
        var phiOf = new Dictionary<(Block, Register), Instruction>();
        var phisIn = new Dictionary<Block, List<(Register Variable, Instruction Phi)>>();
        var phiSources = new Dictionary<Block, List<Block>>();
        foreach (var variable in variables)
        {
            var pending = new Queue<Block>(blocks.Where(block => written[block].Contains(variable)));
            var seen = pending.ToHashSet();
            while (pending.Count > 0)
            {
                var block = pending.Dequeue();
                if (!dominators.DominanceFrontiers.TryGetValue(block, out var frontier))
                    continue;
                foreach (var join in frontier)
                {
                    if (phiOf.ContainsKey((join, variable)) || !liveIn.TryGetValue(join, out var live) || !live.Contains(variable))
                        continue;

                    if (!phiSources.TryGetValue(join, out var sources))
                        phiSources[join] = sources = [..join.Predecessors];
                    var operands = new object[sources.Count + 1];
                    operands[0] = variable;
                    for (var i = 1; i < operands.Length; i++)
                        operands[i] = variable;
                    var phi = new Instruction(-1, OpCode.Phi, operands)
                    {
                        Address = join.Instructions.FirstOrDefault(row => row.Address != 0)?.Address ?? 0,
                        PhiPredecessors = sources,
                    };
                    phiOf[(join, variable)] = phi;
                    (phisIn.TryGetValue(join, out var list) ? list : phisIn[join] = []).Add((variable, phi));
                    if (seen.Add(join))
                        pending.Enqueue(join);
                }
            }
        }

        foreach (var (block, phis) in phisIn)
            block.Instructions.InsertRange(0, phis.Select(pair => pair.Phi));

        // Renaming along the dominator tree.
        var phiRows = phiOf.Values.ToHashSet();
        var counters = variables.ToDictionary(variable => variable, _ => 0);
        var current = variables.ToDictionary(variable => variable, variable => new Stack<Register>([variable]));

        Register NewVersion(Register variable)
        {
            var version = variable.Copy(++counters[variable]);
            current[variable].Push(version);
            return version;
        }

        object Rename(object operand) => operand switch
        {
            Register register when renamed.Contains(register) => current[register].Peek(),
            MemoryOperand memory => RenameMemory(memory),
            AddressOfOperand { Value: Register addressed } when renamed.Contains(addressed) => new AddressOfOperand(current[addressed].Peek()),
            _ => operand,
        };

        MemoryOperand RenameMemory(MemoryOperand memory)
        {
            if (memory.Base is Register @base && renamed.Contains(@base))
                memory.Base = current[@base].Peek();
            if (memory.Index is Register index && renamed.Contains(index))
                memory.Index = current[index].Peek();
            return memory;
        }

        var walk = new Stack<(Block Block, bool Leaving, List<Register>? Pushed)>();
        walk.Push((graph.EntryBlock, false, null));
        while (walk.Count > 0)
        {
            var (block, leaving, pushed) = walk.Pop();
            if (leaving)
            {
                foreach (var variable in pushed!)
                    current[variable].Pop();
                continue;
            }

            var defined = new List<Register>();
            foreach (var row in block.Instructions)
            {
                if (phiRows.Contains(row))
                {
                    var variable = (Register)row.Operands[0];
                    row.Operands[0] = NewVersion(variable);
                    defined.Add(variable);
                    continue;
                }

                var destination = row.DestinationIndex;
                for (var i = 0; i < row.Operands.Count; i++)
                    if (i != destination || row.Operands[i] is not Register)
                        row.Operands[i] = Rename(row.Operands[i]);

                if (destination >= 0 && row.Operands[destination] is Register target && renamed.Contains(target))
                {
                    row.Operands[destination] = NewVersion(target);
                    defined.Add(target);
                }
            }

            foreach (var successor in block.Successors.Distinct())
            {
                if (!phisIn.TryGetValue(successor, out var phis))
                    continue;
                var sources = phiSources[successor];
                for (var i = 0; i < sources.Count; i++)
                {
                    if (!ReferenceEquals(sources[i], block))
                        continue;
                    foreach (var (variable, phi) in phis)
                        phi.Operands[i + 1] = current[variable].Peek();
                }
            }

            walk.Push((block, true, defined));
            if (dominators.DominatorTreeChildren.TryGetValue(block, out var children))
                for (var i = children.Count - 1; i >= 0; i--)
                    walk.Push((children[i], false, null));
        }

        Renumber(graph);
    }

    private static void CollectRegisters(object? operand, List<Register> variables, HashSet<Register> known)
    {
        switch (operand)
        {
            case Register { Version: -1 } register:
                if (known.Add(register))
                    variables.Add(register);
                break;
            case MemoryOperand memory:
                CollectRegisters(memory.Base, variables, known);
                CollectRegisters(memory.Index, variables, known);
                break;
            case AddressOfOperand address:
                CollectRegisters(address.Value, variables, known);
                break;
        }
    }

    /// <summary>
    /// The registers a row reads: operands other than a register destination, and the base and
    /// index of memory operands anywhere in the row.
    /// </summary>
    internal static IEnumerable<Register> ReadRegisters(Instruction row)
    {
        var destination = row.DestinationIndex;
        for (var i = 0; i < row.Operands.Count; i++)
        {
            switch (row.Operands[i])
            {
                case Register register when i != destination:
                    yield return register;
                    break;
                case MemoryOperand memory:
                    if (memory.Base is Register @base)
                        yield return @base;
                    if (memory.Index is Register index)
                        yield return index;
                    break;
                case AddressOfOperand { Value: Register addressed }:
                    yield return addressed;
                    break;
            }
        }
    }

    internal static Register? WrittenRegister(Instruction row)
        => row.DestinationIndex is var destination and >= 0 && row.Operands[destination] is Register register ? register : null;

    #endregion

    #region Leaving

    /// <summary>
    /// Replaces every phi of the graph by copies on its incoming edges (see the file comment).
    /// Temporaries made to break copy cycles are added to <paramref name="locals"/> when given.
    /// </summary>
    public static void Leave(ISILControlFlowGraph graph, List<LocalVariable>? locals = null)
    {
        var temporaries = 0;
        foreach (var block in graph.Blocks.ToList())
        {
            var phis = block.Instructions.Where(row => row.OpCode == OpCode.Phi).ToList();
            if (phis.Count == 0)
                continue;

            foreach (var predecessor in block.Predecessors.Distinct().ToList())
            {
                var copies = new List<(object Destination, object Source)>();
                foreach (var phi in phis)
                {
                    var index = PhiSourceIndex(phi, block, predecessor);
                    if (index < 0 || phi.Operands[0] is not { } destination)
                        continue;
                    var source = phi.Operands[index];
                    if (source != null && !Equals(source, destination))
                        copies.Add((destination, source));
                }

                if (copies.Count == 0)
                    continue;

                var address = predecessor.Instructions.LastOrDefault(row => row.Address != 0)?.Address
                              ?? phis[0].Address;
                var moves = Sequentialize(copies, address, locals, ref temporaries);

                var splitEdge = predecessor == graph.EntryBlock
                                || predecessor.Successors.Distinct().Count() > 1 && !graph.IsExceptionalEdge(predecessor, block);
                if (!splitEdge)
                {
                    var at = predecessor.Instructions.Count;
                    if (at > 0 && !predecessor.Instructions[^1].IsFallThrough)
                        at--;
                    predecessor.Instructions.InsertRange(at, moves);
                    continue;
                }

                // A block of its own on the edge predecessor → block.
                var edge = graph.CreateBlock(BlockType.OneWay);
                edge.Instructions = [..moves, new Instruction(-1, OpCode.Jump, block) { Address = address }];
                for (var i = 0; i < predecessor.Successors.Count; i++)
                    if (predecessor.Successors[i] == block)
                        predecessor.Successors[i] = edge;
                foreach (var row in predecessor.Instructions)
                    for (var i = 0; i < row.Operands.Count; i++)
                        if (ReferenceEquals(row.Operands[i], block))
                            row.Operands[i] = edge;
                edge.Predecessors = [predecessor];
                edge.Successors = [block];
                for (var i = 0; i < block.Predecessors.Count; i++)
                    if (block.Predecessors[i] == predecessor)
                        block.Predecessors[i] = edge;
                foreach (var list in phis.Where(phi => phi.PhiPredecessors != null).Select(phi => phi.PhiPredecessors!).Distinct())
                    for (var i = 0; i < list.Count; i++)
                        if (list[i] == predecessor)
                            list[i] = edge;

                // Keep the edge block next to its predecessor in block order.
                graph.Blocks.Remove(edge);
                graph.Blocks.Insert(graph.Blocks.IndexOf(predecessor) + 1, edge);
            }

            block.Instructions.RemoveAll(row => row.OpCode == OpCode.Phi);
        }

        Renumber(graph);
    }

    /// <summary>
    /// Orders the parallel copies of one edge so that no copy overwrites a value a later copy
    /// still reads, copying into a temporary where the copies form a cycle.
    /// </summary>
    private static List<Instruction> Sequentialize(List<(object Destination, object Source)> copies, ulong address, List<LocalVariable>? locals, ref int temporaries)
    {
        var pending = copies.ToList();
        var moves = new List<Instruction>();
        while (pending.Count > 0)
        {
            var ready = pending.FindIndex(copy => !pending.Any(other => !ReferenceEquals(other.Destination, copy.Destination) && Reads(other.Source, copy.Destination)));
            if (ready >= 0)
            {
                var (destination, source) = pending[ready];
                pending.RemoveAt(ready);
                moves.Add(new Instruction(-1, OpCode.Move, destination, source) { Address = address });
                continue;
            }

            // Every remaining destination is still read by another copy: save one first.
            var saved = pending[0].Destination;
            var temporary = Temporary(saved, temporaries++, locals);
            moves.Add(new Instruction(-1, OpCode.Move, temporary, saved) { Address = address });
            for (var i = 0; i < pending.Count; i++)
                if (Reads(pending[i].Source, saved))
                    pending[i] = (pending[i].Destination, Substitute(pending[i].Source, saved, temporary));
        }

        return moves;
    }

    private static bool Reads(object source, object value) => Equals(source, value) || Instruction.Mentions(source, value);

    private static object Substitute(object operand, object value, object replacement)
    {
        if (Equals(operand, value))
            return replacement;
        if (operand is MemoryOperand memory)
        {
            if (Equals(memory.Base, value))
                memory.Base = replacement;
            if (Equals(memory.Index, value))
                memory.Index = replacement;
            return memory;
        }

        return operand;
    }

    private static object Temporary(object value, int number, List<LocalVariable>? locals)
    {
        var name = "phi_temp_" + number;
        if (value is Register register)
            return new Register(null, name + "_" + register.Name, -1);

        var local = new LocalVariable(name, new Register(null, name, -1), (value as LocalVariable)?.Type);
        locals?.Add(local);
        return local;
    }

    #endregion

    /// <summary>
    /// Numbers every row by its position in block order.
    /// </summary>
    private static void Renumber(ISILControlFlowGraph graph)
    {
        var rows = graph.Instructions;
        for (var i = 0; i < rows.Count; i++)
            rows[i].Index = i;
    }
}
