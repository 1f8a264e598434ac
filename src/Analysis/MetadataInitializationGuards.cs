/*
 * Removes lazy metadata-initialization guards from an ISIL control flow graph. Each guard is a
 * block that compares a pointer loaded from memory against zero and then branches either to a join
 * block or into a small side region. Remove finds candidate guards and TryGetGuardedPointer
 * extracts the tested pointer. TryCollectRegion and EscapesRegion check that the region is
 * self-contained, entered only from the guard, and that nothing outside reads its results. The
 * guard is then rewired straight to the join block and region phi inputs are dropped. Unreachable
 * blocks are purged once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

internal static class MetadataInitializationGuards
{
    /// <summary>
    /// Upper bound on how many blocks a guarded region may contain before the guard is left alone.
    /// </summary>
    private const int MaxRegionBlocks = 16;

    /// <summary>
    /// Call targets treated as initialization helpers; calling one of these makes a region
    /// removable.
    /// </summary>
    private static readonly HashSet<string> Helpers = new()
    {
        "il2cpp_codegen_initialize_method",
        "il2cpp_codegen_initialize_runtime_metadata",
        "il2cpp_runtime_class_init_export",
    };

    internal static void Remove(ISILControlFlowGraph graph, float metadataVersion = 0f, bool is32Bit = false)
    {
        // Offset of the rgctx data field in the method info for this metadata version and pointer
        // size.
        var rgctxDataOffset = Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(metadataVersion, is32Bit);
        var changed = false;

        // Iterates over a snapshot of the block list, while edges of the live graph are rewired
        // inside the loop.
        foreach (var guard in graph.Blocks.ToList())
        {
            // Only blocks ending in a conditional jump with exactly the operands [join block,
            // condition local] are considered.
            if (guard.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump } conditionalJump ||
                conditionalJump.Operands?.Count != 2 ||
                conditionalJump.Operands[0] is not Block join ||
                conditionalJump.Operands[1] is not LocalVariable condition)
                continue;

            // The entry is the other successor; a guard whose successors are all the join has no
            // region and is skipped.
            var entry = guard.Successors.FirstOrDefault(successor => successor != join);
            if (entry == null || !TryGetGuardedPointer(guard, condition, out var guarded, out var guardedOffset))
                continue;

            // A guarded load of the method info's own rgctx data field qualifies even without a
            // helper call.
            var guardsOwnMethodInfo = guarded.IsMethodInfo && guardedOffset == rgctxDataOffset;
            if (!TryCollectRegion(graph, entry, join, guard, guarded, guardsOwnMethodInfo, out var region))
                continue;

            // The jump is turned into a Nop with no operands, so the guard falls through
            // unconditionally.
            conditionalJump.OpCode = OpCode.Nop;
            conditionalJump.Operands = [];

            // Every old edge is unlinked from both sides before the single guard-to-join edge is
            // added, so predecessor lists stay consistent.
            foreach (var successor in guard.Successors)
                successor.Predecessors.Remove(guard);
            guard.Successors.Clear();
            guard.Successors.Add(join);
            if (!join.Predecessors.Contains(guard))
                join.Predecessors.Add(guard);

            guard.CalculateBlockType();
            // Join phis must lose inputs from the region, because those blocks will no longer
            // reach the join.
            RemoveRegionPhiInputs(join, region);
            changed = true;
        }

        // Pruning is done once after all guards, so the now-orphaned region blocks disappear
        // together.
        if (changed)
            graph.RemoveUnreachableBlocks();
    }

    private static bool TryGetGuardedPointer(Block guard, LocalVariable condition, out LocalVariable guarded, out long guardedOffset)
    {
        guarded = null!;
        guardedOffset = 0;

        // Takes the last instruction writing the condition, because an earlier write would be
        // overwritten.
        var comparison = guard.Instructions.LastOrDefault(instruction => instruction.Destination == condition);
        // Requires a zero constant and a plain [local + addend] memory operand among the compared
        // operands (the first operand is skipped), with no index and zero scale.
        if (comparison is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } || comparison.Operands.Count < 3 ||
            !comparison.Operands.Skip(1).Any(IsZero) ||
            comparison.Operands.Skip(1).OfType<MemoryOperand>().FirstOrDefault() is not { Base: LocalVariable pointer, Index: null, Scale: 0 } memory)
        {
            return false;
        }

        guarded = pointer;
        guardedOffset = memory.Addend;
        return true;
    }

    /// <summary>
    /// Breadth-first walk from the entry that stops at the join and guard. Every block reached
    /// joins the region.
    /// </summary>
    private static bool TryCollectRegion(ISILControlFlowGraph graph, Block entry, Block join, Block guard, LocalVariable guarded, bool guardsOwnMethodInfo, out HashSet<Block> region)
    {
        region = [];
        var callsHelper = false;
        var queue = new Queue<Block>();
        queue.Enqueue(entry);

        while (queue.Count > 0)
        {
            var block = queue.Dequeue();
            if (block == join || block == guard || !region.Add(block))
                continue;
            // Fails on the 17th block or on reaching the exit block, which means the region is not
            // a detour back to the join.
            if (region.Count > MaxRegionBlocks || block == graph.ExitBlock)
                return false;

            foreach (var instruction in block.Instructions)
            {
                switch (instruction.OpCode)
                {
                    // Pure data-movement and branching instructions are allowed inside the region.
                    case OpCode.Nop or OpCode.Move or OpCode.Phi or OpCode.Jump or OpCode.ConditionalJump or OpCode.CheckEqual or OpCode.CheckNotEqual:
                        break;
                    default:
                        if (!instruction.IsCall)
                            return false;
                        if (instruction.Operands.FirstOrDefault() is string helper && Helpers.Contains(helper))
                        {
                            callsHelper = true;
                            break;
                        }

                        // For OpCode.Call the arguments searched start at operand 2, for other
                        // call opcodes at 1. A non-helper call needs a ulong target and must pass
                        // the guarded pointer.
                        var target = instruction.OpCode == OpCode.Call ? 2 : 1;
                        if (instruction.Operands.FirstOrDefault() is not ulong || !instruction.Operands.Skip(target).Any(operand => operand == guarded))
                            return false;
                        break;
                }
            }
            foreach (var successor in block.Successors)
                queue.Enqueue(successor);
        }

        if (!callsHelper && !guardsOwnMethodInfo)
            return false;

        var collected = region;
        // Side entries into the region from anywhere other than the guard disqualify it.
        foreach (var block in region)
        {
            if (block.Predecessors.Any(predecessor => predecessor != guard && !collected.Contains(predecessor)))
                return false;
        }

        return !EscapesRegion(graph, region, join);
    }

    private static bool EscapesRegion(ISILControlFlowGraph graph, HashSet<Block> region, Block join)
    {
        // Collects every local written anywhere in the region.
        var locals = new HashSet<LocalVariable>(region.SelectMany(block => block.Instructions).Select(instruction => instruction.Destination).OfType<LocalVariable>());
        if (locals.Count == 0)
            return false;

        foreach (var block in graph.Blocks)
        {
            if (region.Contains(block))
                continue;
            foreach (var instruction in block.Instructions)
            {
                // Join phis are exempt because their region inputs are removed afterwards.
                if (block == join && instruction.OpCode == OpCode.Phi)
                    continue;
                if (instruction.Operands.SelectMany(ReferencedLocals).Any(locals.Contains))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields locals read through an operand: direct locals, memory base and index, address-of
    /// targets recursively, and locals along a field reference's Parent chain.
    /// </summary>
    private static IEnumerable<LocalVariable> ReferencedLocals(object operand)
    {
        switch (operand)
        {
            case LocalVariable local:
                yield return local;
                break;
            case MemoryOperand memory:
                if (memory.Base is LocalVariable @base)
                    yield return @base;
                if (memory.Index is LocalVariable index)
                    yield return index;
                break;
            case AddressOfOperand { Value: var value }:
                foreach (var local in ReferencedLocals(value!))
                    yield return local;
                break;
            case FieldReference field:
                for (var current = field; current != null; current = current.Parent)
                    if (current.Local != null)
                        yield return current.Local;
                break;
        }
    }

    private static void RemoveRegionPhiInputs(Block join, HashSet<Block> region)
    {
        var definedLocals = new HashSet<LocalVariable>(region.SelectMany(block => block.Instructions).Select(instruction => instruction.Destination).OfType<LocalVariable>());

        foreach (var phi in join.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi))
        {
            // Walks inputs backwards from the end, so RemoveAt never shifts an index still to be
            // visited. The first operand is never removed.
            for (var operand = phi.Operands.Count - 1; operand >= 1; operand--)
            {
                if (phi.Operands[operand] is not LocalVariable local || !definedLocals.Contains(local))
                    continue;

                phi.Operands.RemoveAt(operand);
                var predecessors = phi.PhiPredecessors;
                // PhiPredecessors is offset by one from Operands and is trimmed only when it is
                // long enough.
                if (predecessors != null && operand - 1 < predecessors.Count)
                    predecessors.RemoveAt(operand - 1);
            }

            // Example: [x, a, b] with b from the region becomes [x, a], a single input, so the phi
            // becomes a Move.
            if (phi.Operands.Count == 2)
                phi.OpCode = OpCode.Move;
        }
    }

    /// <summary>
    /// Matches a boxed zero of any built-in integer type. Every other type yields false.
    /// </summary>
    private static bool IsZero(object operand)
    {
        return operand switch
        {
            byte value => value == 0,
            sbyte value => value == 0,
            short value => value == 0,
            ushort value => value == 0,
            int value => value == 0,
            uint value => value == 0,
            long value => value == 0,
            ulong value => value == 0,
            _ => false,
        };
    }
}
