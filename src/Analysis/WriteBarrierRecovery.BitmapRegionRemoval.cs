/*
 * Removes bitmap regions from an ISIL control flow graph in two phases: every region is planned
 * and checked first, and the graph is changed only when all checks pass. A region's branch row
 * targets the exit and sits in the gate block. The blocks reachable from the gate before the exit
 * form the inner part, and their addressed rows must lie in the filler range. A graph-wide
 * liveness pass then adds dead non-volatile definitions. Surviving rows must not read any dropped
 * output. Finally inner phi sources, rows and blocks are removed, and each gate jumps to its exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
    internal static bool RemoveBitmapRegions(ISILControlFlowGraph graph, IReadOnlyList<BitmapRegion> regions, Action<string>? decline = null)
    {
        var rows = graph.Instructions;
        var plans = new List<BitmapPlan>();
        foreach (var region in regions)
        {
            // A region whose branch, post-initialize call and fill-loop rows are all absent is
            // skipped. One with only the branch missing declines at the gate check.
            var branch = rows.FirstOrDefault(instruction => instruction.Address == region.Branch);
            if (branch == null && !rows.Any(instruction =>
                    instruction.Address == region.PostInitializeCall || instruction.Address == region.FillLoop))
                continue;

            // The branch's first operand must be a block that is also a successor of the branch's
            // own block; that block becomes the exit, and the branch's block becomes the gate.
            if (branch?.Operands.FirstOrDefault() is not Block exit || graph.FindBlockByInstruction(branch) is not { } gate || !gate.Successors.Contains(exit))
                return Decline("gate");

            // Depth-first walk from the gate's other successors; the exit ends each path, so every
            // block reached before it belongs to the region's inner part.
            var inner = new HashSet<Block>(); var pending = new Stack<Block>(gate.Successors.Where(block => block != exit));
            while (pending.Count != 0)
            {
                var block = pending.Pop();
                // With DuplicatedReturn, the graph's exit block is a permitted end of a path and
                // is not collected.
                if (region.DuplicatedReturn && block == graph.ExitBlock) continue;
                // Reaching the gate again, the entry, or the graph exit outside that allowance
                // would make the region a loop or let control leave it.
                if (block == gate || block == graph.ExitBlock || block == graph.EntryBlock) return Decline("cycle-boundary");
                if (!inner.Add(block)) continue;
                // Rows with address 0 are exempt; every other row in an inner block must lie
                // within FillerStart to FillerEnd inclusive.
                if (block.Instructions.Any(instruction =>
                        instruction.Address != 0 && (instruction.Address < region.FillerStart ||
                                                     instruction.Address > region.FillerEnd))) return Decline("outside-row");
                // With DuplicatedReturnSuffix, a block ending in Return does not follow its edge
                // to the graph exit.
                foreach (var successor in block.Successors)
                    if (successor != exit && !(region.DuplicatedReturnSuffix && successor == graph.ExitBlock &&
                                               block.Instructions.LastOrDefault()?.OpCode == OpCode.Return))
                        pending.Push(successor);
            }
            // Rechecks the finished set: it must be non-empty and hold no entry block, exit block
            // or exception handler. This time the gate's addressed rows must also lie in the
            // filler range.
            if (inner.Count == 0 || inner.Any(block => block == graph.EntryBlock || block == graph.ExitBlock) ||
                graph.ExceptionalEntries.Any(entry => inner.Contains(entry.Handler)) ||
                inner.Append(gate).Any(block => block.Instructions.Any(instruction => instruction.Address != 0 &&
                                                                                       (instruction.Address < region.FillerStart || instruction.Address > region.FillerEnd))))
                return Decline("external-edge");
            if (region.DuplicatedReturn && inner.Any(block => block == graph.ExitBlock || block.Instructions.Any(instruction =>
                    instruction.Address != 0 && (instruction.Address < region.FillerStart || instruction.Address > region.FillerEnd))))
                return Decline("duplicated-return-boundary");
            // The rows to drop are all inner rows plus the gate's rows inside the filler range;
            // the gate's other rows stay.
            var exact = inner.SelectMany(block => block.Instructions).Concat(gate.Instructions.Where(instruction =>
                instruction.Address >= region.FillerStart && instruction.Address <= region.FillerEnd)).ToHashSet();
            plans.Add(new(region, gate, exit, branch, inner, exact));
        }
        // No region needed work, so false is returned without any decline reason.
        if (plans.Count == 0) return false;

        var removed = plans.SelectMany(plan => plan.Rows).ToHashSet();
        var definitions = BuildUniqueDefinitionMap(graph);
        var restoredEdgeCopies = plans.SelectMany(plan => plan.Rows).ToHashSet();
        // Maps each exit phi to the operand columns from inner predecessors that SameFrameRestore
        // links to the gate's operand; liveness tracing skips these columns.
        var restoredPhiColumns = new Dictionary<Instruction, HashSet<int>>();
        foreach (var plan in plans.Where(static plan => plan.Exit.Instructions.FirstOrDefault()?.OpCode == OpCode.Phi))
            foreach (var phi in plan.Exit.Instructions.Where(static instruction => instruction.OpCode == OpCode.Phi))
            {
                int gateIndex = SsaForm.PhiSourceIndex(phi, plan.Exit, plan.Gate);
                if (gateIndex < 0) continue;
                foreach (var predecessor in plan.Exit.Predecessors.Where(plan.Inner.Contains))
                {
                    int index = SsaForm.PhiSourceIndex(phi, plan.Exit, predecessor);
                    if (index >= 0 && SameFrameRestore(plan.Region, phi.Operands[index], phi.Operands[gateIndex], definitions))
                        (restoredPhiColumns.TryGetValue(phi, out var columns) ? columns : restoredPhiColumns[phi] = new())
                            .Add(index);
                }
            }

        var readSets = rows.ToDictionary(static instruction => instruction, ReadLocals);
        var globalDefinitions = rows.Where(static instruction => instruction.Destination is LocalVariable).ToHashSet();
        // Volatile definitions are left out of the starting candidates, so they survive unless
        // they read a dropped value.
        var candidates = globalDefinitions.Where(static instruction => !IsVolatile(instruction)).ToHashSet();
        var exactUses = globalDefinitions.SelectMany(instruction => readSets[instruction].Select(variable => (variable, instruction)))
            .ToLookup(static pair => pair.variable, static pair => pair.instruction);
        var readDependentDefinitions = new Queue<LocalVariable>(removed.Select(static row => row.Destination).OfType<LocalVariable>());
        var exactReadUsers = new HashSet<LocalVariable>();
        // Closes over readers: any definition that reads a dropped row's output, directly or
        // through a chain, becomes a candidate even if volatile.
        while (readDependentDefinitions.Count != 0)
        {
            var variable = readDependentDefinitions.Dequeue();
            if (!exactReadUsers.Add(variable)) continue;
            foreach (var user in exactUses[variable]) { candidates.Add(user); readDependentDefinitions.Enqueue((LocalVariable)user.Destination!); }
        }
        var live = new HashSet<Instruction>();
        var uses = rows.Where(static instruction => instruction.Destination is LocalVariable).ToLookup(static instruction => (LocalVariable)instruction.Destination!);
        // Liveness starts from the locals read by rows with a nonzero address. uses maps a local
        // to its defining rows, so the work walks from reads back to definitions.
        var work = new Queue<LocalVariable>(rows.Where(static instruction => instruction.Address != 0).SelectMany(instruction => readSets[instruction]));
        while (work.Count != 0) foreach (var user in uses[work.Dequeue()])
        {
            if (!candidates.Contains(user) || !live.Add(user)) continue;
            // A phi with restored columns propagates reads only from its other operands, starting
            // at operand 1.
            if (!restoredPhiColumns.TryGetValue(user, out var ignored))
            {
                foreach (var variable in readSets[user]) work.Enqueue(variable);
                continue;
            }
            for (int index = 1; index < user.Operands.Count; index++)
                if (!ignored.Contains(index))
                {
                    var reads = new HashSet<LocalVariable>();
                    AddReadLocals(user.Operands[index], reads);
                    foreach (var variable in reads) work.Enqueue(variable);
                }
        }

        // Every candidate that no live read reaches is dropped too, anywhere in the graph and not
        // only inside regions.
        removed.UnionWith(candidates.Where(row => !live.Contains(row)));
        var exitPhis = plans.SelectMany(plan => plan.Exit.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi &&
            !removed.Contains(instruction))
            .Select(instruction => (instruction, plan))).ToArray();
        // Each surviving exit phi needs a gate column. Every inner predecessor's operand must
        // resolve to the gate's address or be a same-frame restore of it, because after removal
        // only the gate's value reaches the exit.
        foreach (var (row, plan) in exitPhis)
        {
            int gateIndex = SsaForm.PhiSourceIndex(row, plan.Exit, plan.Gate);
            if (gateIndex < 0) return Decline("phi-gate");
            var gateAddress = TryResolveAddress(row.Operands[gateIndex], definitions);
            foreach (var predecessor in plan.Exit.Predecessors.Where(plan.Inner.Contains))
            {
                int index = SsaForm.PhiSourceIndex(row, plan.Exit, predecessor);
                if (index < 0 ||
                    (!Equals(TryResolveAddress(row.Operands[index], definitions), gateAddress) &&
                     !SameFrameRestore(plan.Region, row.Operands[index], row.Operands[gateIndex], definitions)))
                    return Decline("phi-difference:" + row.Destination);
            }
        }
        var outputs = removed.Select(static row => row.Destination).OfType<LocalVariable>().ToHashSet();
        foreach (var row in rows.Where(instruction => !removed.Contains(instruction)))
        {
            var plan = exitPhis.FirstOrDefault(pair => pair.instruction == row).plan;
            if (plan != null)
            {
                // Predecessor position i maps to operand i + 1; only columns from the gate or
                // inner blocks are checked against dropped outputs.
                foreach (var (predecessor, index) in (row.PhiPredecessors ?? plan.Exit.Predecessors).Select(static (block, i) => (block, i))
                             .Where(pair => pair.block == plan.Gate || plan.Inner.Contains(pair.block)))
                {
                    var incoming = new HashSet<LocalVariable>();
                    AddReadLocals(row.Operands[index + 1], incoming);
                    if (incoming.Overlaps(outputs)) return Decline("phi-escape");
                }
                continue;
            }
            // Any other surviving row that reads a dropped output declines, with its opcode and
            // hex address in the reason.
            if (readSets[row].Any(variable => outputs.Contains(variable)))
                return Decline("escape:" + row.OpCode + "/" + row.Address.ToString("X"));
        }
        // This is the last check; every decline above returns before the graph is changed.
        if (removed.Any(graph.IsRecoveryRoot)) return Decline("recovery-root");
        // The predecessor list is copied before RemovePhiSource is called for each inner
        // predecessor.
        foreach (var (row, plan) in exitPhis)
            foreach (var predecessor in plan.Exit.Predecessors.Where(plan.Inner.Contains).ToArray())
                SsaForm.RemovePhiSource(row, plan.Exit, predecessor);
        foreach (var block in graph.Blocks)
            block.Instructions.RemoveAll(removed.Contains);
        // The gate gets an unconditional Jump to the exit at the branch's address, reusing the
        // branch row's index.
        foreach (var plan in plans)
            plan.Gate.Instructions.Add(new(plan.Branch.Index, OpCode.Jump, plan.Exit) { Address = plan.Region.Branch });
        var regionBlocks = plans.SelectMany(static plan => plan.Inner).ToHashSet();
        // Inner blocks are unlinked on both sides before they are removed from the block list.
        foreach (var block in regionBlocks)
        {
            foreach (var predecessor in block.Predecessors) predecessor.Successors.Remove(block);
            foreach (var successor in block.Successors) successor.Predecessors.Remove(block);
        }
        graph.Blocks.RemoveAll(regionBlocks.Contains);
        // The gate's block type is recalculated because its last row is now the appended Jump.
        foreach (var plan in plans) plan.Gate.CalculateBlockType();
        return true;

        // Reports the reason to the optional callback and yields false for the caller to return.
        bool Decline(string reason)
        {
            decline?.Invoke(reason);
            return false;
        }
    }
}
