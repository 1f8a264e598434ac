/*
 * Two in-place rewrites of an ISIL control-flow graph, each returning whether it changed anything.
 * The first drops an empty bridge block between a branch on a type-test compared with zero and the
 * join block it falls into, so the branch becomes an unconditional jump. The second flips an
 * equality test and retargets its jump so that the arm with more uniquely reachable instructions
 * stops being the jump target. Neither rewrite touches the compared values or their operands.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Collapses a conditional jump on an equality test of a type-test result against zero when one arm is an empty
/// block that only continues into the other arm, so the branch becomes an unconditional jump to the join block.
/// Methods with protected ranges are left alone.
/// </summary>
internal static class EmptyTypeTestBranchRecovery
{
    internal static bool Run(ISILControlFlowGraph graph)
    {
        if (graph.ExceptionalEntries.Count != 0)
            return false;

        var changed = false;

        // Iterates a snapshot because a matched bridge block is removed from graph.Blocks inside
        // the loop.
        foreach (var block in graph.Blocks.ToList())
        {
            // Two distinct successors are needed so that one can serve as the bridge and the other
            // as the join.
            if (block.Successors.Count != 2 || block.Successors[0] == block.Successors[1])
                continue;

            if (block.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block target, LocalVariable condition] } branch)
                continue;

            // The jump target must really be a successor, and instructions marked as recovery
            // roots are never rewritten.
            if (!block.Successors.Contains(target) || graph.IsRecoveryRoot(branch))
                continue;

            // The condition local must be written by exactly one instruction in this block, an
            // equality test of a local against the constant 0; a second write or any other
            // constant rejects the block.
            if (block.Instructions.Where(instruction => ReferenceEquals(instruction.Destination, condition)).ToArray() is not [{ OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual, Operands: [_, LocalVariable tested, 0] } check])
                continue;

            if (check.NumericConversion.HasValue || check.PreservesReadTiming || graph.IsRecoveryRoot(check))
                continue;

            // The tested local must likewise have a single writer here, an IsInstance test of a
            // local against a type, and that writer must come before the comparison.
            if (block.Instructions.Where(instruction => ReferenceEquals(instruction.Destination, tested)).ToArray() is not [{ OpCode: OpCode.IsInstance, Operands: [_, LocalVariable, TypeAnalysisContext] } typeTest])
                continue;

            if (typeTest.NumericConversion.HasValue || typeTest.PreservesReadTiming || graph.IsRecoveryRoot(typeTest) || block.Instructions.IndexOf(typeTest) >= block.Instructions.IndexOf(check))
                continue;

            // Tries each successor as the empty bridge; the snapshot keeps the loop valid after
            // Successors is replaced.
            foreach (var bridge in block.Successors.ToList())
            {
                // With two distinct successors this yields exactly the other one.
                var join = block.Successors.Single(successor => successor != bridge);

                if (join == graph.ExitBlock || join == block)
                    continue;

                if (bridge.Predecessors.Count != 1 || bridge.Predecessors[0] != block || bridge.Successors.Count != 1 || bridge.Successors[0] != join)
                    continue;

                // Both the direct edge and the bridge edge must appear in the join's predecessor
                // list, since the bridge edge is removed below.
                if (!join.Predecessors.Contains(block) || !join.Predecessors.Contains(bridge))
                    continue;

                // Joins holding phi instructions are skipped because the rewrite removes one of
                // their incoming edges and does not adjust any phi.
                if (join.Instructions.Any(instruction => instruction.OpCode == OpCode.Phi))
                    continue;

                // The bridge may hold only Nops and jumps straight to the join, so deleting it
                // drops no work: a block of just Nop and Jump join qualifies, one with a Move does
                // not.
                if (bridge.Instructions.Any(instruction => graph.IsRecoveryRoot(instruction) || (instruction.OpCode != OpCode.Nop && !(instruction.OpCode == OpCode.Jump && instruction.Operands is [Block to] && to == join))))
                    continue;

                // Example: a block ending x = IsInstance(o, T); c = CheckEqual(x, 0);
                // ConditionalJump(B, c), where B is empty and falls into J, becomes Jump(J); the
                // type test and comparison stay in place.
                branch.OpCode = OpCode.Jump;
                branch.Operands = [join];
                block.Successors = [join];
                block.CalculateBlockType();

                // The bridge is detached on both sides and removed; the block's own edge stays in
                // join.Predecessors.
                bridge.Predecessors.Clear();
                bridge.Successors.Clear();
                join.Predecessors.Remove(bridge);
                graph.Blocks.Remove(bridge);

                changed = true;
                // Stops after one rewrite: the block now has a single successor, so the next
                // candidate's Single call would find no other successor and throw.
                break;
            }
        }

        return changed;
    }
}

/// <summary>
/// Inverts an equality/inequality test that feeds a conditional jump when the jump's target uniquely reaches more
/// code than the other successor, flipping the test and retargeting the jump so that the larger arm becomes the
/// fall-through path. Only tests whose result local is used exactly twice are touched.
/// </summary>
public static class EqualityBranchInverter
{
    public static bool Run(MethodAnalysisContext method) => Run(method.ControlFlowGraph);

    public static bool Run(ISILControlFlowGraph graph)
    {
        bool changed = false;

        // The counts are taken once and never refreshed, which holds because flipping an opcode or
        // a jump target changes no local operands.
        var useCounts = ComparisonBranchFusion.CountLocalUses(graph);
        // Maps each local to the last instruction, in graph order, whose first operand is that
        // local, treating it as the local's definition.
        var definedBy = new Dictionary<LocalVariable, Instruction>();

        foreach (var instruction in graph.Instructions)
            if (instruction.Operands.Count > 0 && instruction.Operands[0] is LocalVariable local)
                definedBy[local] = instruction;

        foreach (var block in graph.Blocks)
        {
            if (block.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block taken, LocalVariable testLocal] } branch)
                continue;

            // The other successor is the fall-through arm; a block whose successors all equal the
            // jump target has none and is skipped.
            var successor = block.Successors.FirstOrDefault(successor => successor != taken);
            if (successor is null || !block.Successors.Contains(taken) || taken == graph.ExitBlock || successor == graph.ExitBlock)
                continue;

            if (useCounts.GetValueOrDefault(testLocal) != 2 || !definedBy.TryGetValue(testLocal, out var test) || test.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
                continue;

            // Example: if only the taken arm reaches 12 instructions and only the other reaches 3,
            // the branch is inverted; at 5 and 5 it is left as is.
            var takenArm = UniquelyReachable(taken, successor, block);
            var fallenThroughArm = UniquelyReachable(successor, taken, block);

            if (Size(takenArm) <= Size(fallenThroughArm) || WouldScatterAProtectedRange(graph.ExceptionalEntries, block, takenArm, fallenThroughArm))
                continue;

            // Flipping the test and swapping the target together keep each outcome on the same
            // path, and Successors need no change because the same two blocks remain.
            test.OpCode = test.OpCode is OpCode.CheckEqual ? OpCode.CheckNotEqual : OpCode.CheckEqual;
            branch.Operands[0] = successor;
            changed = true;
        }

        return changed;
    }

    private static int Size(HashSet<Block> region) => region.Sum(block => block.Instructions.Count);

    /// <summary>
    /// Whether the branch lies inside a protected range that the fall-through arm stays within while the taken arm leaves it.
    /// </summary>
    private static bool WouldScatterAProtectedRange(IEnumerable<ExceptionalEntry> entries, Block branch, HashSet<Block> takenArm, HashSet<Block> fallenThroughArm)
    {
        foreach ((var edge, _) in entries)
            if (Covers(edge, branch) && !Escapes(edge, fallenThroughArm) && Escapes(edge, takenArm))
                return true;

        return false;
    }

    /// <summary>
    /// A block's position is the address of its first instruction with a nonzero address; address 0
    /// counts as unaddressed, and a block with no addressed instruction counts as uncovered. The
    /// range is half-open.
    /// </summary>
    private static bool Covers(ExceptionalEdge edge, Block block)
    {
        foreach (var instruction in block.Instructions)
            if (instruction.Address != 0)
                return instruction.Address >= edge.ProtectedStart && instruction.Address < edge.ProtectedEnd;

        return false;
    }

    /// <summary>
    /// A single addressed instruction outside the half-open range is enough to count as leaving it.
    /// </summary>
    private static bool Escapes(ExceptionalEdge edge, HashSet<Block> region)
    {
        foreach (var instruction in region.SelectMany(block => block.Instructions))
            if (instruction.Address != 0 && (instruction.Address < edge.ProtectedStart || instruction.Address >= edge.ProtectedEnd))
                return true;

        return false;
    }

    /// <summary>
    /// Blocks both arms reach, such as a shared join and everything after it, are subtracted so
    /// only each arm's own code is compared.
    /// </summary>
    private static HashSet<Block> UniquelyReachable(Block from, Block other, Block branch)
    {
        var unique = Reachable(from, branch);
        unique.ExceptWith(Reachable(other, branch));
        return unique;
    }

    private static HashSet<Block> Reachable(Block start, Block branch)
    {
        // Seeding seen with the branch block stops the search from passing back through it, so
        // loops returning to the branch do not pull in the other arm; it is removed before
        // returning, and a start equal to the branch yields an empty set.
        var seen = new HashSet<Block>([branch]);
        var work = new Queue<Block>();
        work.Enqueue(start);

        while (work.Count > 0)
        {
            var block = work.Dequeue();
            if (!seen.Add(block))
                continue;

            foreach (var successor in block.Successors)
                work.Enqueue(successor);
        }

        seen.Remove(branch);
        return seen;
    }
}
