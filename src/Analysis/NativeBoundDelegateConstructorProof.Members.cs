using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeBoundDelegateConstructorProof
{
    /// <summary>
    /// The whole-graph proof that an inline delegate initializer can be replaced by one NewDelegate row: every row
    /// that survives the removal of <paramref name="removed"/> and still reads a value only a removed row produced
    /// (a <paramref name="scratch"/> local) is either a call argument or phi input the consumer never uses (recorded
    /// in <paramref name="unused"/>, to be zeroed) or a non-faulting plain copy whose own result is, in turn, only
    /// consumed that way (recorded in <paramref name="deadAliases"/>, to be removed). The delegate's own names
    /// (<paramref name="aliases"/>) stay available and may not be scratch. The walk must end at a real cursor of the
    /// block the decided path from <paramref name="entry"/> reaches.
    /// </summary>
    internal static bool Prove(
        ISILControlFlowGraph graph,
        Block entry,
        int offset,
        ISIL.Instruction allocation,
        HashSet<LocalVariable> aliases,
        HashSet<ISIL.Instruction> removed,
        Dictionary<Block, Block> decisions,
        Dictionary<Block, Block> previous,
        Func<ISIL.Instruction, int, bool>? unusedArgument,
        HashSet<LocalVariable> scratch,
        HashSet<(ISIL.Instruction, int)> unused,
        Func<ISIL.Instruction, bool> faults,
        HashSet<ISIL.Instruction> deadAliases)
    {
        var end = entry;
        var path = new HashSet<Block> { entry };
        while (decisions.TryGetValue(end, out var next))
        {
            if (!path.Add(next) || !previous.TryGetValue(next, out var back) || back != end)
                return false;
            end = next;
        }
        if (offset < 0 || offset > end.Instructions.Count || removed.Contains(allocation) || scratch.Overlaps(aliases))
            return false;

        var dead = new HashSet<LocalVariable>(scratch);
        var pending = new Queue<LocalVariable>(dead);
        var survivors = graph.Instructions.Where(row => !removed.Contains(row) && !ReferenceEquals(row, allocation)).ToArray();
        while (pending.Count > 0)
        {
            var local = pending.Dequeue();
            foreach (var row in survivors)
            {
                if (deadAliases.Contains(row) || !local.IsUsedBy(row))
                    continue;
                var destination = row.DestinationIndex;
                if (row is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [LocalVariable copy, LocalVariable source] } &&
                    ReferenceEquals(source, local) && !aliases.Contains(copy) && !faults(row))
                {
                    deadAliases.Add(row);
                    if (dead.Add(copy))
                        pending.Enqueue(copy);
                    continue;
                }

                for (var index = 0; index < row.Operands.Count; index++)
                {
                    var operand = row.Operands[index];
                    if (index == destination && ReferenceEquals(operand, local) || !ISIL.Instruction.Mentions(operand, local))
                        continue;
                    if (!ReferenceEquals(operand, local))
                        return false;
                    if (row.OpCode == OpCode.Phi && index > 0 && row.Operands[0] is LocalVariable merged && !aliases.Contains(merged))
                    {
                        unused.Add((row, index));
                        if (dead.Add(merged))
                            pending.Enqueue(merged);
                        continue;
                    }
                    if (unusedArgument?.Invoke(row, index) != true)
                        return false;
                    unused.Add((row, index));
                }
            }
        }

        return true;
    }
}
