/*
 * Fuses a boolean-producing comparison and the conditional jump that consumes it into one
 * CompareAndJump instruction, one graph block at a time. Run first counts every local's
 * occurrences across the whole graph with CountLocalUses. It then checks each block's last
 * instruction against a chain of guards. The rewrite happens only when the jump's condition local
 * is referenced exactly twice and the nearest non-Nop instruction before the jump is a comparison
 * that defines that local. Run returns the condition locals that were folded away, so callers can
 * tell which booleans no longer exist as values.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.ISIL;

/// <summary>
/// Collapses adjacent "comparison + boolean branch" sequences into comparison-and-jump instructions.
/// ISIL lowers a high-level condition such as <c>something == null</c> into:
/// <list type="number">
///   <item><description>a comparison of some pair of operands producing a boolean,</description></item>
///   <item><description>a conditional jump on that boolean.</description></item>
/// </list>
/// When the boolean is used by nothing else, the two are fused so the jump carries the comparison directly.
/// </summary>
public static class ComparisonBranchFusion
{
    /// <summary>
    /// Returns whether <paramref name="opcode"/> is one of the comparison opcodes this pass fuses.
    /// </summary>
    public static bool IsComparison(OpCode opcode) =>
        opcode is OpCode.CheckEqual or OpCode.CheckNotEqual
            or OpCode.CheckGreaterThan or OpCode.CheckLessThan
            or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual;

    /// <summary>
    /// Returns the list of locals whose values participated in a collapsed comparison+jump; the jump has been folded
    /// into a <see cref="OpCode.CompareAndJump"/>, so these locals no longer appear in it.
    /// </summary>
    public static List<LocalVariable> Run(ISILControlFlowGraph graph)
    {
        // Gets one entry per fused block, holding the condition local that the rewritten jump no
        // longer mentions.
        var preserved = new List<LocalVariable>();

        // Count every reference to every local across the graph, counting each operand occurrence found anywhere
        // at a value site (instruction operands, memory-operand components, field/address receivers).
        var useCounts = CountLocalUses(graph);

        // Blocks are independent: only the last instruction of each block is ever considered as
        // the jump.
        foreach (var block in graph.Blocks)
        {
            var instructions = block.Instructions;

            // Pre-scan is cheap; bail fast for short blocks.
            if (instructions.Count < 2)
                continue;

            // We only collapse a comparison when the very next non-trivial instruction is the conditional jump,
            // so we can reorder by replacing both in place. Nops in between are skipped.
            var jump = instructions[^1];
            // The count check comes before reading Operands[1], so a malformed jump is skipped
            // rather than throwing.
            if (jump.OpCode != OpCode.ConditionalJump || jump.Operands.Count < 2)
                continue;

            // The jump's condition operand must be a LocalVariable: ConditionalJump's contract is
            // Operands[0] == jump target, Operands[1] == condition boolean.
            if (jump.Operands[1] is not LocalVariable condition)
                continue;

            // The condition must be referenced by exactly 2 operands: the comparison's destination and this jump's condition.
            // Any wider use means the boolean is genuinely needed as a value and must be kept.
            if (useCounts.GetValueOrDefault(condition) != 2)
                continue;

            // Walk backwards to find the defining comparison. If we hit another Nop first then skip them.
            var comparisonIdx = instructions.Count - 2;
            // Starts at Count - 2, which is at least 0 after the length check. If everything
            // before the jump is a Nop, the index ends at -1 and the block is skipped.
            while (comparisonIdx >= 0 && instructions[comparisonIdx].OpCode == OpCode.Nop)
                comparisonIdx--;

            if (comparisonIdx < 0)
                continue;

            // Example: [..., CheckEqual v3 v1 null, Nop, ConditionalJump L v3] walks past the Nop
            // and lands on the CheckEqual, whose destination v3 matches the jump's condition.
            var comparison = instructions[comparisonIdx];
            // Only fuse when the comparison's destination is exactly the boolean we're about to jump on.
            if (comparison.Operands.Count < 1 || comparison.Operands[0] != condition)
                continue;

            // Only comparison opcodes with a destination and two operands are fused.
            if (!IsComparison(comparison.OpCode) || comparison.Operands.Count != 3)
                continue;

            // Ordered comparisons involving an array-typed local are left unfused.
            if (IsArrayLengthAgainstNull(comparison))
                continue;

            // Found a fusable pair: remove the comparison and rewrite the jump to compare-and-jump.
            // Operand layout: [target, comparison opcode, LHS, RHS].
            jump.OpCode = OpCode.CompareAndJump;
            // Example: the jump above becomes CompareAndJump with operands [L, CheckEqual, v1,
            // null]. The comparison opcode itself is stored as an operand.
            jump.Operands = [jump.Operands[0], comparison.OpCode, comparison.Operands[1], comparison.Operands[2]];
            // The jump inherits the comparison's float and signedness flags, because the
            // comparison instruction is about to be removed.
            jump.FloatingDomain = comparison.FloatingDomain;
            jump.Unsigned = comparison.Unsigned;
            // Only the comparison is removed. Any Nops between it and the jump stay in place, and
            // the jump keeps its index relative to them.
            instructions.RemoveAt(comparisonIdx);
            preserved.Add(condition);
        }

        return preserved;
    }

    /// <summary>
    /// Walks the entire graph and counts each local's occurrences as a value operand: instruction operands,
    /// memory-operand components and field/address receivers.
    /// </summary>
    internal static Dictionary<LocalVariable, int> CountLocalUses(ISILControlFlowGraph graph)
    {
        // Definitions and uses are counted alike, so a local written once and read once ends with
        // a count of 2.
        var counts = new Dictionary<LocalVariable, int>();

        foreach (var block in graph.Blocks)
            foreach (var insn in block.Instructions)
                foreach (var operand in insn.Operands)
                    CountLocalOccurrences(operand, counts);

        return counts;
    }

    /// <summary>
    /// True when the comparison is an ordered comparison (not an equality check) that has an array-typed local
    /// as either operand.
    /// </summary>
    private static bool IsArrayLengthAgainstNull(Instruction comparison)
    {
        // Equality checks are never blocked here. Only ordered comparisons (greater, less and
        // their or-equal forms) reach the array test.
        if (comparison.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual)
            return false;

        // Operands 1 and 2 exist here, because Run checks for exactly three operands before
        // calling this.
        return IsArrayLocal(comparison.Operands[1]) || IsArrayLocal(comparison.Operands[2]);
    }

    private static bool IsArrayLocal(object operand) =>
        operand is LocalVariable local && local.Type is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext;

    /// <summary>
    /// Null operands and any types not listed fall through the switch without being counted. A
    /// memory operand with no index adds nothing for its Index.
    /// </summary>
    private static void CountLocalOccurrences(object operand, Dictionary<LocalVariable, int> counts)
    {
        switch (operand)
        {
            case LocalVariable local:
                counts[local] = counts.GetValueOrDefault(local) + 1;
                break;

            case AddressOfOperand { Value: var value }:
                CountLocalOccurrences(value, counts);
                break;

            // field.Local resolves through the parent chain, so a nested field reference counts
            // its root object's local.
            case FieldReference field:
                CountLocalOccurrences(field.Local, counts);
                break;

            // Only Base and Index are inspected. A register or other non-local in either slot is
            // ignored, because it matches no case.
            case MemoryOperand memory:
                CountLocalOccurrences(memory.Base, counts);
                CountLocalOccurrences(memory.Index, counts);
                break;
        }
    }
}
