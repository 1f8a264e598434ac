using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes null-check-and-throw blocks from control flow graphs.
/// A conditional jump whose condition compares a value against zero and whose target only
/// throws a <c>System.NullReferenceException</c> is replaced by a fallthrough.
/// </summary>
public static class NullCheckRemover
{
    /// <summary>
    /// Runs null-check removal on the given method's control flow graph.
    /// </summary>
    /// <param name="method">Method whose control flow graph should be analysed.</param>
    public static void Run(MethodAnalysisContext method)
    {
        Run(method.ControlFlowGraph);
    }

    /// <summary>
    /// Runs null-check removal on the given control flow graph.
    /// </summary>
    /// <param name="cfg">The control flow graph to transform.</param>
    public static void Run(ISILControlFlowGraph cfg)
    {
        // Built once up front; a variable assigned more than once is left out of the map.
        var defMap = BuildDefMap(cfg);

        var modified = false;

        foreach (var block in cfg.Blocks)
        {
            if (block.BlockType != BlockType.TwoWay || block.Instructions.Count == 0)
                continue;

            var lastInstr = block.Instructions[^1];
            if (lastInstr.OpCode != OpCode.ConditionalJump)
                continue;

            // Operand 0 is the jump target taken when the condition holds; a non-block target is
            // left untouched.
            if (lastInstr.Operands[0] is not Block falseTarget)
                continue;

            if (!IsNullCheckThrowBlock(falseTarget))
                continue;

            if (lastInstr.Operands[1] is not LocalVariable condVar || !defMap.TryGetValue(condVar, out var condDef))
                continue;

            if (condDef.OpCode != OpCode.CheckEqual)
                continue;

            // Only a comparison whose third operand is the literal zero counts as a null test.
            if (condDef.Operands[2] is not (0 or 0L or 0u or 0UL))
                continue;

            // Null check confirmed - replace jump with a fallthrough to the true successor
            lastInstr.OpCode = OpCode.Nop;
            // The jump becomes a no-op in place, so the instruction list keeps its length and the
            // block's remaining successor is the fallthrough.
            lastInstr.SetOperands([]);

            // Both edge directions are removed so the predecessor and successor lists stay
            // consistent.
            block.Successors.Remove(falseTarget);
            falseTarget.Predecessors.Remove(block);

            block.CalculateBlockType();
            modified = true;
        }

        // With no edge removed, no block can have become unreachable, so cleanup is skipped.
        if (!modified)
            return;

        // Proactively remove any block that is now unreachable and is itself a null-check-throw block.
        foreach (var block in new List<Block>(cfg.Blocks))
        {
            // Iterating a copy lets blocks be removed from the graph inside the loop.
            if (block == cfg.EntryBlock || block.Predecessors.Count > 0)
                continue;

            if (!IsNullCheckThrowBlock(block))
                continue;

            foreach (var succ in block.Successors)
                succ.Predecessors.Remove(block);

            block.Successors.Clear();
            cfg.Blocks.Remove(block);
        }

        // Removes any other blocks and code left unreachable by the edge removals.
        DeadCodeEliminator.Run(cfg);
    }

    /// <summary>
    /// Returns true if the given block contains only instructions that together mean
    /// "throw a NullReferenceException if we reach here".
    /// </summary>
    private static bool IsNullCheckThrowBlock(Block block)
    {
        var hasThrow = false;

        foreach (var instr in block.Instructions)
        {
            switch (instr.OpCode)
            {
                case OpCode.Throw:
                    // A throw of any other type, or with extra operands, disqualifies the block.
                    if (instr.Operands is [TypeAnalysisContext { FullName: "System.NullReferenceException" }])
                        hasThrow = true;
                    else
                        return false;
                    break;

                case OpCode.Return:
                    if (hasThrow)
                        break; // unreachable return after throw - valid
                    return false;

                case OpCode.Nop:
                    // Nop instructions are counted as 'empty' while still permitting the block.
                    break;

                default:
                    return false;
            }
        }

        // A block of only nops, or an empty block, is not a throw block.
        return hasThrow;
    }

    private static Dictionary<LocalVariable, Instruction> BuildDefMap(ISILControlFlowGraph cfg)
    {
        var map = new Dictionary<LocalVariable, Instruction>();
        var multiDefs = new HashSet<LocalVariable>();
        foreach (var instr in cfg.Instructions)
        {
            if (instr.Destination is LocalVariable lv && !map.TryAdd(lv, instr))
                multiDefs.Add(lv);
        }

        foreach (var v in multiDefs)
            map.Remove(v);

        return map;
    }
}
