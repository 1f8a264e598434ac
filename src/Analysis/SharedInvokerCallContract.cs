/*
 * Recognizes an indirect call whose target, state argument and method pointer are all read from
 * one metadata slot, and reports the method resolved from that slot together with the call's
 * operands 4 and 5 and the pointer's offset. Find first rejects calls by opcode, operand count or
 * tail-call marker, then traces each operand back through plain SSA moves with the nested
 * ValueEquivalent. All traces share one dominator tree, built at most once. Any operand that does
 * not reduce to the expected memory shape yields null.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class SharedInvokerCallContract {
    /// <summary>
    /// Receiver and Arguments are the call's operands at indexes 4 and 5, taken as they stand and
    /// not traced; MethodPointerOffset is always 0 or 8.
    /// </summary>
    internal sealed record Contract(
        MethodAnalysisContext Target,
        object Receiver,
        object Arguments,
        long MethodPointerOffset);

    internal static Contract? Find(
        ISILControlFlowGraph graph,
        Instruction call,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        long invokerOffset,
        Func<MemoryOperand, MethodAnalysisContext?> resolve) {
        // Indexes 0 and 2 through 5 are read below, hence six operands; a non-positive offset can
        // never match because the target load's addend must equal it.
        if (invokerOffset <= 0
            || call.OpCode != OpCode.IndirectCall
            || call.Operands.Count < 6
            || call.Operands.Contains("$tail-call-candidate")) {
            return null;
        }

        DominatorInfo? dominance = null;

        static object? ValueEquivalent(
            object? value,
            Instruction call,
            IReadOnlyDictionary<LocalVariable, Instruction> definitions,
            ISILControlFlowGraph graph,
            ref DominatorInfo? dominance) {
            // A MOV is an ISIL SSA copy, not an identity on registers: names are reused for
            // unrelated values on different paths. Only follow it where its definition is known
            // to reach this slot load, and reject every other definition form.
            var seenLocals = new HashSet<LocalVariable>();
            while (value is LocalVariable local && definitions.TryGetValue(local, out var definition)) {
                // A local seen twice means the moves form a cycle, so the trace gives up instead
                // of looping.
                if (!seenLocals.Add(local) || definition is null || definition.OpCode != OpCode.Move) {
                    return null;
                }

                if (definition.Operands is not { Count: 2 }
                    || definition.NumericConversion is not null
                    || definition.WidthExtension is not null || definition.PreservesReadTiming) {
                    return null;
                }

                var copyBlock = graph.FindBlockByInstruction(definition);
                var useBlock = graph.FindBlockByInstruction(call);
                if (copyBlock is null || useBlock is null) {
                    return null;
                }

                if (copyBlock == useBlock) {
                    // Within one block, the copy must come strictly before the instruction it
                    // feeds.
                    if (copyBlock.Instructions.IndexOf(definition) >= copyBlock.Instructions.IndexOf(call)) {
                        return null;
                    }
                }
                else {
                    dominance ??= DominatorInfo.ForDominanceQueries(graph);
                    if (!dominance.Dominates(copyBlock, useBlock)) {
                        return null;
                    }
                }

                // The trace steps to the copy's source, and the copy becomes the point that source
                // must in turn reach, so each hop is checked against the previous one.
                value = definition.Operands[1];
                call = definition;
            }

            return value;
        }

        // IL2CPP emits the method and its inlined effective method pointer as distinct
        // synthetic definitions loaded from one metadata slot. Those two loads cannot be
        // provenance-compared by local identity; the slot and offset must be an exact pair.
        if (ValueEquivalent(call.Operands[0], call, definitions, graph, ref dominance) is not MemoryOperand counter
            || counter.Base is not { } mutable
            || counter.Index is not null || counter.Scale != 0 || counter.ValueSize != 8
            || counter.Addend != invokerOffset
            || ValueEquivalent(mutable, call, definitions, graph, ref dominance) is not MemoryOperand state
            || state.Index is not null || state.Scale != 0 || state.ValueSize != 8
            || ValueEquivalent(call.Operands[3], call, definitions, graph, ref dominance) is not MemoryOperand counterBase
            || !state.Equals(counterBase)
            || ValueEquivalent(call.Operands[2], call, definitions, graph, ref dominance) is not MemoryOperand pointer
            || pointer.Base is not { } slot
            || pointer.Index is not null
            || pointer.Scale != 0
            || pointer.Addend is not (0 or 8)
            || pointer.ValueSize != 8
            || ValueEquivalent(slot, call, definitions, graph, ref dominance) is not MemoryOperand pointerSlot
            || !state.Equals(pointerSlot)
            || resolve(state) is not { } method) {
            // Reached when any link fails; with invokerOffset 0x40, a match needs operand 0 to
            // read [m+0x40] where m copies [s], operand 3 to reduce to [s], and operand 2 to read
            // [p+0] or [p+8] where p copies [s], after which [s] is passed to resolve.
            return null;
        }

        return new(method, call.Operands[4], call.Operands[5], pointer.Addend);
    }
}
