/*
 * Holds the graph-walking helpers of object-construction recovery. Each one carries its shared
 * inputs in a scope struct passed by ref. BuildControlNode turns the blocks after a point into a
 * tree of effect lists that splits at path conditions. TraceStaticCallOrigin follows moves and
 * eight-byte loads back to a constructor root. FollowUnambiguousMoves and FollowDominatingMoves
 * chase copy chains. TryReadParameterBits narrows a bound value to 32 bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// The budget in state is shared by ref across both arms of every branch. The visited set is
    /// copied per arm, so arms may revisit the same block independently, while a cycle on one path
    /// fails. Any unreadable instruction or shape yields null for the whole tree.
    /// </summary>
    private static ConstructorControlNode? BuildControlNode(
        Block block,
        TraceReader reader,
        HashSet<Block> visited,
        ref ControlNodeScope state)
    {
        // Every call spends one unit, including calls that fail. For example, with a budget of 1
        // the first block is built and the next call drops it to -1 and returns null.
        var budget = unchecked(state.budget - 1);
        state.budget = budget;
        if (budget < 0 || !visited.Add(block)) return null;

        var allocationEffects = new List<TraceEffect>();
        foreach (var instruction in block.Instructions)
        {
            // Reaching a recovery root inside the walked code aborts the build.
            if (state.graph.IsRecoveryRoot(instruction)) return null;

            switch (instruction.OpCode)
            {
                case OpCode.Nop or OpCode.Jump or OpCode.ShiftStack:
                    break;

                case OpCode.Return:
                    // A path ends only at a return with no value, carrying this block's effects. A
                    // value-returning return fails.
                    return instruction.Operands.Count == 0
                        ? new ConstructorControlNode(allocationEffects)
                        : null;
                // Instructions that ReadControlComparison accepts add no effect and are skipped.
                // Only the rest are handled here.
                case var _ when !ReadControlComparison(reader, instruction):
                    if (instruction.OpCode == OpCode.ConditionalJump)
                    {
#pragma warning disable S1067, S2589
                        // The jump must target one of exactly two successors, and its condition
                        // must read as a constructor path condition.
                        if (instruction.Operands is not [Block target, var condition] ||
                            block.Successors.Count != 2 ||
                            !block.Successors.Contains(target) ||
                            reader.ReadValue(condition) is not ConstructorPathCondition branch)
                            return null;
#pragma warning restore S2589, S1067

                        var fallthrough = block.Successors.Single(next => !ReferenceEquals(next, target));
                        // Each arm gets its own reader copy so that reads in one arm do not leak
                        // into the other.
                        var takenControl = BuildControlNode(target, reader.Copy(), new(visited), ref state);
                        var fallbackControl = BuildControlNode(fallthrough, reader.Copy(), new(visited), ref state);
                        return takenControl is null || fallbackControl is null
                            ? null
                            : new(allocationEffects, branch, takenControl, fallbackControl);
                    }

                    // Every other instruction must be readable by the reader. A null effect is
                    // allowed and simply adds nothing.
                    if (!reader.Read(instruction, out var effect))
                        return null;
                    if (effect != null)
                        allocationEffects.Add(effect);

                    break;
            }
        }

        // Falling through needs a single successor. This block's effects are then prepended to the
        // successor's node, which keeps that node's branch and arms.
        if (block.Successors.Count != 1) return null;
        var successor = BuildControlNode(block.Successors[0], reader, visited, ref state);
        if (successor is null) return null;
        var result = successor with
        {
            Effects =
            [
                .. allocationEffects,
                .. successor.Effects
            ]
        };

        return result;
    }

    private static NativeConstructorStaticCallProof.Origin? TraceStaticCallOrigin(
        object? value,
        Instruction use,
        HashSet<LocalVariable> visited,
        ref StaticCallOriginScope state)
    {
        // More than 64 visited locals stops the trace.
        if (visited.Count > 64) return null;
        if (value is MethodAnalysisContext method &&
            NativeConstructorStaticCallProof.IsConstructorRoot(method, state.constructor))
            return new NativeConstructorStaticCallProof.MethodOrigin(method, method);

        switch (value)
        {
            case LocalVariable variable:
            {
                // A local is followed only through a single plain two-operand move with no
                // conversion or width change. Its block must dominate the use and, within one
                // block, come before it. The trace then continues from the move's source with the
                // move as the new use.
                if (!visited.Add(variable) ||
                    !state.definitions.TryGetValue(variable, out var definition) ||
                    definition is not
                    {
                        OpCode: OpCode.Move,
                        Operands: [_, _]
                    } ||
                    definition.NumericConversion.HasValue ||
                    definition.WidthExtension.HasValue ||
                    definition.NarrowArithmeticBytes != null)
                    return null;

                var definitionBlock = state.graph.FindBlockByInstruction(definition);
                if (definitionBlock is null) return null;
                var useBlock = state.graph.FindBlockByInstruction(use);
                if (useBlock is null) return null;

                return state.dominance.Dominates(definitionBlock, useBlock) &&
                       (!ReferenceEquals(definitionBlock, useBlock) ||
                        definitionBlock.Instructions.IndexOf(definition) <
                        useBlock.Instructions.IndexOf(use))
                    ? TraceStaticCallOrigin(definition.Operands[1], definition, visited, ref state)
                    : null;
            }

            // An eight-byte load at a non-negative offset from a bare base is followed by tracing
            // the base. The origin is then derived from the base origin and the offset.
            case MemoryOperand
            {
                Index: null,
                Scale: 0,
                ValueSize: 8,
                Addend: >= 0,
                IsRecoveredLane: false,
                IsWholeValueCopy: false,
                IsExactWidthView: false
            } memory
                when TraceStaticCallOrigin(memory.Base, use, visited, ref state) is { } baseOrigin:
                return NativeConstructorStaticCallProof.Load(
                    state.constructor.AppContext,
                    baseOrigin,
                    memory.Addend);

            default:
                return null;
        }
    }

    private static bool TryReadParameterBits(
        object? value,
        out uint bits,
        ref ParameterBitsScope state)
    {
        // A parameter slot is first replaced by its binding; an out-of-range or unbound slot
        // fails.
        if (value is ParameterSlot slot)
        {
            if (slot.Index >= 0 &&
                slot.Index < state.bindings.Length &&
                state.bindings[slot.Index] != null)
                value = state.bindings[slot.Index];
            else
            {
                bits = default;
                return false;
            }
        }

        if (value is int signedValue)
        {
            bits = (uint)signedValue;
            return true;
        }

        if (value is uint unsignedValue)
        {
            bits = unsignedValue;
            return true;
        }

        // Wide values must fit 32 bits as signed or unsigned. For example, long -1 gives
        // 0xFFFFFFFF, while 0x1_0000_0000 is rejected.
        if (value is long wideValue && wideValue >= int.MinValue && wideValue <= uint.MaxValue)
        {
            bits = (uint)wideValue;
            return true;
        }

        if (value is ulong unsignedWideValue && unsignedWideValue <= uint.MaxValue)
        {
            bits = (uint)unsignedWideValue;
            return true;
        }

        bits = default;
        return false;
    }

    private static object? FollowUnambiguousMoves(object? value, ref MoveChainScope state)
    {
        var visited = new HashSet<LocalVariable>();
        // Stops, returning the current value, at the first local that repeats, is ambiguous, has
        // no definition, or is not a plain move from a source other than a field, memory operand
        // or static field.
        while (value is LocalVariable local &&
               visited.Add(local) &&
               !state.ambiguous.Contains(local) &&
               state.definitions.TryGetValue(local, out var definition) &&
               definition is {OpCode: OpCode.Move, NumericConversion: null, Operands: [_, not FieldReference and not MemoryOperand and not FieldAnalysisContext {IsStatic: true}]})
            value = definition.Operands[1];

        return value;
    }

    private static void RecordInlineDelegateNote(string reason, ref InlineDelegateScope state)
    {
        if (LayoutProbe.Enabled)
            LayoutProbe.RecordNote(
                "inline-delegate-graph",
                state.allocation.Address.ToString("X"),
                reason);
    }

    private static object? FollowDominatingMoves(object? value, Instruction use, ref DominatedValueScope state)
    {
        var visited = new HashSet<LocalVariable>();
        while (value is LocalVariable local)
        {
            // An undefined local ends the chase and is returned as is. A repeat or a
            // non-dominating definition returns null instead.
            if (!state.definitions.TryGetValue(local, out var definition)) break;
            if (!visited.Add(local)) return null;

            var definitionBlock = state.graph.FindBlockByInstruction(definition);
            if (definitionBlock is null) return null;
            var useBlock = state.graph.FindBlockByInstruction(use);
            if (useBlock is null) return null;

            // Dominators are built on first need and cached in the scope for later calls.
            var dominators = state.dominators ??= new(state.graph);
            if (!dominators.Dominates(definitionBlock, useBlock) ||
                ReferenceEquals(definitionBlock, useBlock) &&
                definitionBlock.Instructions.IndexOf(definition) >=
                useBlock.Instructions.IndexOf(use))
                return null;

            // A definition that is not a plain move leaves the local itself as the result.
            if (definition is not {OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [_, not FieldReference and not MemoryOperand and not FieldAnalysisContext {IsStatic: true}]})
                break;
            value = definition.Operands[1];
            use = definition;
        }

        return value;
    }

    private sealed record ClosedTraceBox(
        IReadOnlyList<EffectTrace> Traces,
        ConstructorControlProfile? Control = null);

    private sealed record StaticCallBox(IReadOnlyDictionary<ulong, NativeConstructorStaticCallProof.MethodOrigin> Calls);

    internal sealed record ConstructorArrayOrigins(
        Dictionary<Instruction, SzArrayTypeAnalysisContext> Classes,
        HashSet<Instruction> Setup)
    {
        /// <summary>
        /// Starts empty for each instance and is filled separately from the constructor arguments.
        /// </summary>
        internal readonly Dictionary<Instruction, FieldAnalysisContext> StaticReads = new();
    }

    internal partial record ConstructorControlNode(
        List<TraceEffect> Effects,
        ConstructorPathCondition? Branch = null,
        ConstructorControlNode? Taken = null,
        ConstructorControlNode? NotTaken = null);
}
