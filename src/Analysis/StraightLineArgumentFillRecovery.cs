using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds the frame writes that fill a stack slot whose address is taken once and then passed to a
/// call in the same block. Those writes are retained on the control flow graph for recovery.
/// </summary>
internal static class StraightLineArgumentFillRecovery
{
    /// <summary>
    /// Stack offsets of locals whose address (any <see cref="AddressOfOperand"/> occurrence) appears
    /// exactly once in the whole method.
    /// </summary>
    internal static HashSet<int> FindSingleAddressSlots(MethodAnalysisContext method)
    {
        var counts = new Dictionary<int, int>();
        foreach (var addressOf in method.ControlFlowGraph.Instructions
                     .SelectMany(r => r.Operands).OfType<AddressOfOperand>())
        {
            if (addressOf.Value is LocalVariable local && ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var offset))
                counts[offset] = counts.GetValueOrDefault(offset) + 1;
        }

        return counts.Where(pair => pair.Value == 1).Select(pair => pair.Key).ToHashSet();
    }

    internal static IDisposable Retain(
        MethodAnalysisContext method,
        HashSet<int>? singleAddressSlots = null)
        => method.ControlFlowGraph.RetainForRecovery(FindStores(method, singleAddressSlots));

    /// <summary>
    /// Frame writes that build a single-address slot before the first call receiving a pointer to
    /// it, plus the earlier frame writes covering the stack locations those writes copy from.
    /// </summary>
    internal static HashSet<Instruction> FindStores(
        MethodAnalysisContext method,
        HashSet<int>? singleAddressSlots = null)
    {
        var graph = method.ControlFlowGraph;

        // Only slots that are merged by a phi are considered.
        var phiTargets = graph.Instructions.Where(r => r.OpCode == OpCode.Phi).Select(r => r.Destination).ToHashSet();
        singleAddressSlots ??= FindSingleAddressSlots(method);
        var results = new HashSet<Instruction>();
        foreach (var block in graph.Blocks)
            for (var storeIndex = 0; storeIndex < block.Instructions.Count; storeIndex++)
            {
                var store = block.Instructions[storeIndex];
                if (store is not { OpCode: OpCode.Move, Operands: [LocalVariable carrier, AddressOfOperand { Value: LocalVariable storedSlot }] }
                    || !phiTargets.Contains(storedSlot)
                    || !ValueTypeStackBufferRecovery.TryGetStackOffset(storedSlot, out var offset)
                    || !singleAddressSlots.Contains(offset))
                    continue;

                HashSet<LocalVariable> carriers = [carrier];
                var carrierMoves = new List<(Instruction Instruction, int Offset, int Width)>();
                for (var instructionIndex = storeIndex + 1; instructionIndex < block.Instructions.Count; instructionIndex++)
                {
                    var candidate = block.Instructions[instructionIndex];
                    if (candidate.IsCall || candidate.OpCode == OpCode.IndirectCall)
                    {
                        // The first call ends the window; it only counts when it is passed the
                        // slot's address through one of the carriers.
                        if (candidate.Operands[0] is MethodAnalysisContext
                            || candidate.Operands.Skip(candidate.OpCode == OpCode.CallVoid ? 1 : 2)
                                .All(operand => operand is not LocalVariable local || !carriers.Contains(local)))
                            break;

                        var writeEnd = (long)offset;
                        foreach (var write in carrierMoves.OrderBy(write => write.Offset))
                            if (write.Offset >= offset && write.Offset <= writeEnd)
                            {
                                results.Add(write.Instruction);
                                writeEnd = Math.Max(writeEnd, (long)write.Offset + write.Width);
                            }

                        break;
                    }

                    // Plain copies of a carrier are carriers too. Width-changing copies are not.
                    if (candidate is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [LocalVariable destination, LocalVariable source] }
                        && carriers.Contains(source))
                        carriers.Add(destination);

                    if (candidate is { OpCode: OpCode.Move, Destination: LocalVariable { } moveDestination }
                        && ValueTypeStackBufferRecovery.TryGetStackOffset(moveDestination, out var writeOffset)
                        && method.FrameAccessWidths.GetValueOrDefault((candidate, 0)) is > 0 and var writeWidth)
                        carrierMoves.Add((candidate, writeOffset, writeWidth));
                }
            }

        // Variables with exactly one defining instruction.
        var definitions = graph.Instructions
            .Where(instruction => instruction.Destination is LocalVariable)
            .GroupBy(instruction => (LocalVariable)instruction.Destination!)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        var todo = new Queue<Instruction>(results);
        var seen = new HashSet<Instruction>();
        while (todo.TryDequeue(out var physical))
        {
            if (!seen.Add(physical))
                continue;

            // Follow each source back to its single definition.
            foreach (var source in physical.Sources.OfType<LocalVariable>())
                if (definitions.TryGetValue(source, out var sourceDefinition))
                    todo.Enqueue(sourceDefinition);

            // A copy out of a stack location pulls in the earlier frame writes covering its bytes,
            // scanning back through single-predecessor blocks until a call is met.
            if (physical is not { OpCode: OpCode.Move, Operands: [_, LocalVariable storedCarrier] }
                || !ValueTypeStackBufferRecovery.TryGetStackOffset(storedCarrier, out var carrierOffset)
                || !(method.FrameAccessWidths.GetValueOrDefault((physical, 1)) is > 0 and var carrierWidth)
                || carrierWidth > 4096)
                continue;

            var block = graph.FindBlockByInstruction(physical);
            if (block is null)
                continue;
            var start = block.Instructions.IndexOf(physical);
            var uncovered = Enumerable.ToArray(Enumerable.Repeat(true, carrierWidth));
            var scanned = new HashSet<Block>();
            while (scanned.Add(block))
            {
                var closed = false;
                for (var index = start - 1; index >= 0; index--)
                {
                    var instruction = block.Instructions[index];
                    if (instruction.IsCall || instruction.OpCode == OpCode.IndirectCall)
                    {
                        closed = true;
                        break;
                    }

                    if (instruction is not { OpCode: OpCode.Move, Destination: LocalVariable destination }
                        || !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset)
                        || !(method.FrameAccessWidths.GetValueOrDefault((instruction, 0)) is > 0 and var width))
                        continue;

                    var begin = (int)Math.Max(0, (long)offset - carrierOffset);
                    var end = (int)Math.Min(carrierWidth, (long)offset + width - carrierOffset);
                    if (begin >= end)
                        continue;

                    if (Enumerable.Range(begin, end - begin).Any(bit => uncovered[bit]))
                    {
                        results.Add(instruction);
                        todo.Enqueue(instruction);
                        for (var covered = begin; covered < end; covered++)
                            uncovered[covered] = false;
                    }
                }

                if (closed || !uncovered.Contains(true) || block.Predecessors.Count != 1)
                    break;
                block = block.Predecessors[0];
                start = block.Instructions.Count;
            }
        }

        return results;
    }
}
