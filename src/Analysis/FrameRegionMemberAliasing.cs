/*
 * Rewrites accesses to frame slots that lie strictly inside a wider value-type region, written by
 * one move, into field-reference chains on the variable that move wrote. Run scans every
 * instruction once, collecting address-taken offsets, per-offset counts of leading-operand uses,
 * access widths, candidate moves and interior accesses. IsWholeRegion rejects regions whose bytes
 * are used or overlapped elsewhere, and RunsBefore keeps only accesses the move precedes.
 */
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

public static class FrameRegionMemberAliasing
{
    /// <summary>
    /// Returns true only when an operand was replaced; without a graph or dominator info it returns
    /// false at once.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } cfg || method.DominatorInfo is not { } dominance)
            return false;

        var widths = method.FrameAccessWidths;
        var taps = new Dictionary<int, int>();
        var taken = new HashSet<int>();
        var accesses = new List<(int Offset, int Size)>();

        var wholeReads = new List<(Instruction Instruction, int OperandIndex, Block Block, int Index, int Offset, int Size)>();
        var localAccesses = new List<(Instruction Instruction, int OperandIndex, Block Block, int Index, int Offset, int Size)>();
        var candidates = new List<(Block Block, int Index, int Offset, int Width, LocalVariable Variable)>();

        foreach (var block in cfg.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];
                // Leading operands counted per offset: two for calls and indirect calls, one for
                // void calls or instructions with a destination, otherwise none.
                var sourceWindow = instruction.OpCode == OpCode.Call || instruction.OpCode == OpCode.IndirectCall
                    ? 2
                    : instruction.OpCode == OpCode.CallVoid ? 1
                    : instruction.Destination != null ? 1 : 0;

                for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    // An address-taken offset blocks any region covering it, except as the
                    // region's first byte.
                    if (instruction.Operands[operandIndex] is AddressOfOperand { Value: LocalVariable taken0 } &&
                        ValueTypeStackBufferRecovery.TryGetStackOffset(taken0, out var address))
                    {
                        taken.Add(address);
                        continue;
                    }

                    if (instruction.Operands[operandIndex] is not LocalVariable variable ||
                        !ValueTypeStackBufferRecovery.TryGetStackOffset(variable, out var offset))
                        continue;

                    var width = widths.GetValueOrDefault((instruction, operandIndex));
                    if (width > 0)
                        accesses.Add((offset, width));

                    // Every phi operand counts, so an offset used in several such positions
                    // exceeds the single use a region start may have.
                    if (operandIndex < sourceWindow || instruction.OpCode == OpCode.Phi)
                    {
                        taps[offset] = taps.GetValueOrDefault(offset) + 1;
                        // Only moves wider than eight bytes into a value-typed local become
                        // candidates.
                        if (operandIndex == 0 && instruction.OpCode == OpCode.Move && width > 8 &&
                            variable.Type is { IsValueType: true })
                            candidates.Add((block, index, offset, width, variable));
                    }
                    else if (width > 0 && variable.ParameterIndex < 0 && !variable.IsThis)
                    {
                        // Accesses to parameters or this are never rewritten.
                        localAccesses.Add((instruction, operandIndex, block, index, offset, width));
                    }
                }
            }
        }

        var changed = false;
        foreach (var candidate in candidates)
        {
            if (!IsWholeRegion(candidate.Offset, candidate.Width, taps, taken, accesses))
                continue;

            foreach (var (instruction, operandIndex, block, index, offset, width) in localAccesses)
            {
                // Example: a candidate at offset 16 with width 24 accepts an 8-byte access at 24,
                // giving relative 8; an access starting at 16 is skipped.
                if (offset <= candidate.Offset || offset + width > candidate.Offset + candidate.Width ||
                    !RunsBefore(candidate.Block, candidate.Index, block, index, dominance))
                    continue;

                var relative = offset - candidate.Offset;
                var path = EscapedFrameSlotAliasing.MemberPathAt(candidate.Variable.Type, relative, width, method);
                // The final member on the path must have a value type.
                if (path is not { Count: > 0 } || !EscapedFrameSlotAliasing.Spellable(path, method) || path[^1].FieldType.IsValueType != true)
                    continue;

                FieldReference? next = null;
                // Each new reference wraps the previous one, so the path's last field becomes the
                // outermost reference.
                foreach (var field in path)
                    next = new FieldReference(field, candidate.Variable, relative, next);

                next!.ResolvedAgainst = candidate.Variable.Type;
                instruction.Operands[operandIndex] = next;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// A count above one at the start slot, or above zero at any later slot, rejects the region, as
    /// does any access crossing either boundary.
    /// </summary>
    private static bool IsWholeRegion(int offset, int size, Dictionary<int, int> stores, HashSet<int> taken, List<(int Offset, int Size)> accesses)
    {
        for (var slot = offset; slot < offset + size; slot++)
            if (stores.GetValueOrDefault(slot) > (slot == offset ? 1 : 0) || slot != offset && taken.Contains(slot))
                return false;

        foreach (var access in accesses)
        {
            var end = access.Offset + access.Size;
            if (end <= offset || access.Offset >= offset + size)
                continue;
            if (access.Offset < offset || end > offset + size)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Across blocks the store's block must dominate the read's block; within one block the store
    /// must sit at a smaller index.
    /// </summary>
    private static bool RunsBefore(Block store, int storeIndex, Block read, int readIndex, DominatorInfo dominance)
        => !ReferenceEquals(store, read) ? dominance.Dominates(store, read) : storeIndex < readIndex;
}
