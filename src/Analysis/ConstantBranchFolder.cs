/*
 * Turns ISIL conditional jumps whose condition is constant into a plain jump or a nop, rewires the
 * graph edges to match, and then drops blocks that became unreachable.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rewrites statically known ISIL conditional jumps into direct jumps or falls through.
/// </summary>
public static class ConstantBranchFolder
{
    public static bool Run(MethodAnalysisContext method) => Run(method.ControlFlowGraph);

    public static bool Run(ISILControlFlowGraph graph)
    {
        var changed = false;
        foreach (var block in graph.Blocks.ToList())
        {
            if (!graph.Blocks.Contains(block)) continue;
            if (block.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump } jump) continue;
            // Only jumps of the form [target block, condition] with a bool or comparable constant
            // condition are folded, and the target must already be a successor.
            if (jump.Operands is not [Block taken, var condition] || !TryGetTruthValue(condition, out var value)) continue;
            if (!block.Successors.Contains(taken)) continue;

            // The other successor is the fall-through; a block without a second successor is left
            // unchanged.
            var fallthrough = block.Successors.FirstOrDefault(successor => successor != taken);
            if (fallthrough is null) continue;

            var target = value ? taken : fallthrough;
            if (target == graph.ExitBlock) continue;

            // Falling through needs no instruction, so the jump becomes a nop; otherwise it
            // becomes an unconditional jump.
            if (target == fallthrough)
            {
                jump.OpCode = OpCode.Nop;
                jump.Operands = [];
            }
            else
            {
                jump.OpCode = OpCode.Jump;
                jump.Operands = [target];
            }

            // The block keeps one edge, to the chosen target, and is removed from each old
            // successor's predecessors.
            foreach (var successor in block.Successors)
                successor.Predecessors.Remove(block);

            block.Successors.Clear();
            block.Successors.Add(target);
            if (!target.Predecessors.Contains(block))
                target.Predecessors.Add(block);
            block.CalculateBlockType();
            changed = true;
        }

        if (changed)
            graph.RemoveUnreachableBlocks();

        return changed;
    }

    private static bool TryGetTruthValue(object? condition, out bool value)
    {
        if (condition is bool boolean)
        {
            value = boolean;
            return true;
        }

        if (!Simplifier.TryGetComparableConstant(condition, out var constant))
        {
            value = false;
            return false;
        }

        // Any nonzero constant counts as true, so 0 selects the fall-through and 5 the taken
        // block.
        value = constant != 0;
        return true;
    }
}
