using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// The element-class guard in front of an unbox whose type it proves (the generator's aliased unbox candidates,
/// <see cref="UnboxTypeRecovery.FindAliasedCandidates"/>): `if (o->klass->element_class != T->element_class) throw`
/// is the check the CIL unbox makes itself. <see cref="Detach"/> takes each such guard out of the graph (its compare,
/// the branch to the raise and the reads only the compare used, among them the box's klass read), so the admission's
/// box-producer proof sees the box read by the unbox alone; <see cref="Restore"/> puts back the guards of the unboxes
/// that were not admitted (whose result is still untyped) and drops the raise blocks the others left unreached. A struct's
/// unbox, typed from the same guard before the generator runs, has its guard taken out as well.
/// </summary>
internal sealed class UnboxGuardElision
{
    private sealed record Guard(LocalVariable Result, Block Block, Instruction Jump, OpCode JumpOpCode, List<object> JumpOperands,
        List<Block> Successors, List<(int Index, Instruction Row)> Rows);

    private readonly ISILControlFlowGraph _graph;
    private readonly List<Guard> _guards = [];

    private UnboxGuardElision(ISILControlFlowGraph graph) => _graph = graph;

    internal static UnboxGuardElision Detach(ISILControlFlowGraph graph, IEnumerable<(Instruction Instruction, TypeAnalysisContext ProvenType)> candidates)
    {
        var elision = new UnboxGuardElision(graph);
        foreach (var (unbox, _) in candidates)
            if (unbox.Operands is [_, LocalVariable { Type: null } result, ..] && graph.FindBlockByInstruction(unbox) is { } block)
                elision.DetachGuardOf(result, block);
        // A struct's unbox typed earlier from its guard (UnboxTypeRecovery.Run) becomes unbox.any, which checks the class too.
        foreach (var unbox in graph.Instructions.Where(row => row is { OpCode: OpCode.Call, Operands: ["il2cpp_object_unbox" or "il2cpp_vm_object_unbox", LocalVariable { Type.IsValueType: true }, ..] }).ToList())
            if (graph.FindBlockByInstruction(unbox) is { } block)
                elision.DetachGuardOf((LocalVariable)unbox.Operands[1], block);
        return elision;
    }

    /// <summary>
    /// The guard of the unbox in <paramref name="cursor"/>: the branch ending the nearest single predecessor that ends in
    /// one, an equality compare (a ConditionalJump on a CheckEqual/CheckNotEqual, or the fused CompareAndJump).
    /// </summary>
    private void DetachGuardOf(LocalVariable result, Block cursor)
    {
        var visited = new HashSet<Block>();
        while (visited.Add(cursor) && cursor.Predecessors is [var block])
        {
            var jump = block.Instructions.LastOrDefault(row => row.OpCode != OpCode.Nop);
            var removed = new HashSet<Instruction>();
            Block taken;
            if (jump is { OpCode: OpCode.ConditionalJump, Operands: [Block conditionalTarget, LocalVariable condition] })
            {
                if (block.Instructions.LastOrDefault(row => row.Destination == condition) is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } compare
                    || _graph.Instructions.Any(other => other != jump && other != compare && condition.IsUsedBy(other)))
                    return;
                removed.Add(compare);
                taken = conditionalTarget;
            }
            else if (jump is { OpCode: OpCode.CompareAndJump, Operands: [Block fusedTarget, OpCode.CheckEqual or OpCode.CheckNotEqual, _, _] })
                taken = fusedTarget;
            else
            {
                cursor = block;
                continue;
            }
            if (result.Type is { } typed && !block.Instructions.Any(row => (row == jump || removed.Contains(row)) && row.Operands.Any(operand => operand is MemoryOperand { Base: var read } && read == typed)))
                return;
            if (block.Successors.Count != 2 || !block.Successors.Contains(cursor))
                return;

            // The reads only the compare used: moves of the guard's block whose value nothing else reads.
            for (var grew = true; grew;)
            {
                grew = false;
                foreach (var row in block.Instructions)
                    if (!removed.Contains(row) && row is { OpCode: OpCode.Move, Destination: LocalVariable read }
                        && (read.IsUsedBy(jump) || removed.Any(read.IsUsedBy))
                        && !_graph.Instructions.Any(other => other != jump && !removed.Contains(other) && read.IsUsedBy(other)))
                        grew |= removed.Add(row);
            }

            _guards.Add(new Guard(result, block, jump, jump.OpCode, jump.Operands, block.Successors.ToList(),
                block.Instructions.Select((row, index) => (index, row)).Where(pair => removed.Contains(pair.row)).ToList()));
            block.Instructions.RemoveAll(removed.Contains);
            jump.OpCode = taken == cursor ? OpCode.Jump : OpCode.Nop;
            jump.Operands = taken == cursor ? [cursor] : [];
            foreach (var successor in block.Successors.Where(successor => successor != cursor))
                successor.Predecessors.Remove(block);
            block.Successors.RemoveAll(successor => successor != cursor);
            block.CalculateBlockType();
            return;
        }
    }

    internal void Restore()
    {
        var dropped = false;
        foreach (var guard in _guards)
        {
            if (guard.Result.Type != null)
            {
                dropped = true;
                continue;
            }
            foreach (var (index, row) in guard.Rows)
                guard.Block.Instructions.Insert(index, row);
            (guard.Jump.OpCode, guard.Jump.Operands) = (guard.JumpOpCode, guard.JumpOperands);
            guard.Block.Successors.Clear();
            guard.Block.Successors.AddRange(guard.Successors);
            foreach (var successor in guard.Successors.Where(successor => !successor.Predecessors.Contains(guard.Block)))
                successor.Predecessors.Add(guard.Block);
            guard.Block.CalculateBlockType();
        }
        if (dropped)
            _graph.RemoveUnreachableBlocks();
    }
}
