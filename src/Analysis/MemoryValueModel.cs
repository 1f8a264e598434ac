/*
 * Turns each instruction of a method's control-flow graph into a list of memory effects on one
 * frame storage, then passes them to MemorySsa.Build. Stack locals named stack_ followed by hex
 * digits, and field references rooted in such locals, are mapped to signed byte offsets and
 * widths. Operand widths come from a table keyed by instruction and operand index. Plain
 * two-operand moves into a resolved slot become stores of the moved operand, other writes clobber
 * that slot, and writes or calls that cannot be placed clobber the whole storage unless a proven
 * call footprint covers them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>Builds the shared frame-memory SSA and its per-instruction effects.</summary>
public static class MemoryValueModel
{
    /// <summary>
    /// Returns null unless the Observe flag is set in mode; otherwise defers to Run.
    /// </summary>
    internal static MemorySsa? CaptureInitial(Cpp2IL.Core.Model.Contexts.MethodAnalysisContext method, ValueModelMode mode) => (mode & ValueModelMode.Observe) == 0 ? null : Run(method, mode);

    /// <summary>Runs the memory model for one pipeline mode.</summary>
    public static MemorySsa? Run(Cpp2IL.Core.Model.Contexts.MethodAnalysisContext method, ValueModelMode mode)
    {
        if (mode == ValueModelMode.None)
            return null;

        // A new MemoryStorage labelled entry-frame is created on every call, and the method's
        // recorded frame access widths size each location.
        return Build(method.ControlFlowGraph, method.FrameAccessWidths, new("entry-frame"));
    }

    /// <summary>Converts a native stack variable literal (for example <c>stack_20</c>) to a signed byte offset.</summary>
    public static bool TryGetFrameOffset(LocalVariable local, out long offset)
    {
        // Offset stays 0 whenever false is returned.
        offset = 0;
            var name = local.Register.Name;
        if (!name.StartsWith("stack_", StringComparison.Ordinal))
            return false;
        // The text after the prefix is hexadecimal with an optional leading minus, so stack_20
        // gives 32 and stack_-8 gives -8.
        var digits = name.AsSpan(6);
        bool negative = digits.Length > 0 && digits[0] == '-';
        if (negative) digits = digits[1..];
        // An empty digit string fails to parse, and magnitudes above int.MaxValue are rejected so
        // the offset stays within the signed 32-bit range.
        if (!uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var magnitude) || magnitude > int.MaxValue)
            return false;
        offset = negative ? -(long)magnitude : magnitude;
        return true;
    }
    /// <summary>
    /// Effects are captured without call footprints, so every call clobbers the whole frame
    /// storage.
    /// </summary>
    public static MemorySsa Build(ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction Instruction, int OperandIndex), int> widths, MemoryStorage frame) => MemorySsa.Build(graph, CaptureEffects(graph, widths, frame));

    /// <summary>
    /// Resolves a field access on a typed stack local to an absolute frame offset and width by
    /// matching the access chain against the flattened fields of the local's type.
    /// </summary>
    internal static bool FrameField(FieldReference reference, out long offset, out int width)
    {
        offset = 0; width = 0;
        if (reference.Local is not { } local || local.Type is not { } type || !TryGetFrameOffset(local, out var baseOffset))
            return false;
        if (AggregateValueModel.Fields(type) is not { } fields)
            return false;
        // Walking Parent yields the innermost access first, so inserting at index 0 leaves the
        // path ordered from the outermost field inward.
        var path = new List<FieldReference>();
        for (FieldReference? current = reference; current is not null; current = current.Parent)
            path.Insert(0, current);
        // A candidate matches only if every step has the same backing data and field type, is
        // rooted in the same local, and sits at the offset the flattened field records for that
        // step.
        var candidates = fields.Where(f => f.Path.Length == path.Count && f.Path.Select((a, i) => a.BackingData == path[i].Field.BackingData && a.FieldType == path[i].Field.FieldType && path[i].Local == local && path[i].Offset == f.PathOffsets[i]).All(same => same)).ToArray();
        // Ambiguous or unmatched paths fail; a NativeWidth of 0 skips the width check.
        if (candidates.Length != 1 || (reference.NativeWidth != 0 && reference.NativeWidth != candidates[0].Width)) return false;
        // For stack_10 (base 16) and a field at offset 8, the result is 24; checked arithmetic
        // throws OverflowException instead of wrapping.
        offset = checked(baseOffset + candidates[0].Offset); width = candidates[0].Width;
        return true;
    }

    /// <summary>
    /// Public entry without call footprints; the internal overload does the work.
    /// </summary>
    public static IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> CaptureEffects(ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction Instruction, int OperandIndex), int> widths, MemoryStorage frame)
        => CaptureEffects(graph, widths, frame, null);

    /// <summary>
    /// When callClobbers has an entry for a call's address, its ranges replace the whole-storage
    /// clobber for that call.
    /// </summary>
    internal static IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> CaptureEffects(ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction Instruction, int OperandIndex), int> widths, MemoryStorage frame,
        IReadOnlyDictionary<ulong, IReadOnlyList<NativeFrameCallFootprints.Range>>? callClobbers)
    {
        var result = new Dictionary<Instruction, IReadOnlyList<MemoryEffect>>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode is OpCode.Nop or OpCode.Phi) continue;
            var effects = new List<MemoryEffect>();
            // Calls keep their destination at operand 1 and other instructions at operand 0; -1
            // means no destination, and the skipped index keeps the written slot from also
            // counting as a read.
            var destinationIndex = instruction.Destination == null ? -1 : instruction.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0;
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (i == destinationIndex) continue;
                // Local operands need a recorded width above zero; a missing table entry yields 0,
                // so no read is recorded.
                if (instruction.Operands[i] is FieldReference operandReference && FrameField(operandReference, out var operandOffset, out var operandWidth))
                    effects.Add(new MemoryEffect(MemoryEffectKind.Read, new MemoryLocation(frame, operandOffset, operandWidth)));
                else if (instruction.Operands[i] is LocalVariable local && TryGetFrameOffset(local, out var offset) && widths.GetValueOrDefault((instruction, i)) is { } width and > 0)
                    effects.Add(new MemoryEffect(MemoryEffectKind.Read, new MemoryLocation(frame, offset, width)));
            }
            var fieldDestination = instruction.Destination as FieldReference;
            var hasFieldDestination = fieldDestination != null && FrameField(fieldDestination, out _, out var fieldWidth);
            if (hasFieldDestination)
            {
                // Only a Move with exactly two operands and no numeric conversion or width
                // extension stores Operands[1]; any other write clobbers the slot.
                FrameField((FieldReference)instruction.Destination!, out var fieldOffset, out var destinationWidth);
                effects.Add(instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2 && instruction.NumericConversion == null && instruction.WidthExtension == null
                    ? new MemoryEffect(MemoryEffectKind.Store, new MemoryLocation(frame, fieldOffset, destinationWidth), instruction.Operands[1])
                    : new MemoryEffect(MemoryEffectKind.Clobber, new MemoryLocation(frame, fieldOffset, destinationWidth), Reason: "unsupported-member-store"));
            }
            else if (instruction.Destination is LocalVariable destination && TryGetFrameOffset(destination, out var offset))
            {
                // Without a known width the slot cannot be bounded, so the whole storage is
                // clobbered instead.
                if (widths.GetValueOrDefault((instruction, destinationIndex)) is var width && width <= 0)
                    effects.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(frame, 0, 1), Reason: "unknown-store-width"));
                else
                    effects.Add(instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2 && instruction.NumericConversion == null && instruction.WidthExtension == null
                        ? new MemoryEffect(MemoryEffectKind.Store, new MemoryLocation(frame, offset, width), instruction.Operands[1])
                        : new MemoryEffect(MemoryEffectKind.Clobber, new MemoryLocation(frame, offset, width), Reason: "unsupported-store"));
            }
            // If a footprint entry exists but all its ranges have zero width, the call adds no
            // clobber at all.
            if (instruction.IsCall || instruction.OpCode == OpCode.IndirectCall)
            {
                // Lower only proven native stack footprints. Missing or unproven footprints
                // fall back to the deliberately imprecise unknown-write effect.
                if (callClobbers != null && callClobbers.TryGetValue(instruction.Address, out var ranges))
                    effects.AddRange(ranges.Where(r => r.Width > 0).Select(r => new MemoryEffect(MemoryEffectKind.Clobber,
                        new MemoryLocation(frame, r.Offset, r.Width), Reason: "proven-call-footprint")));
                else effects.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(frame, 0, 1), Reason: "unmodeled-alias-effect"));
            }
            else if (instruction.Destination is MemoryOperand || (instruction.Destination is FieldReference && !hasFieldDestination))
                effects.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(frame, 0, 1), Reason: "unmodeled-alias-effect"));
            // Instructions without effects are left out of the result; Add throws if the graph
            // lists the same instruction twice.
            if (effects.Count > 0)
                result.Add(instruction, effects.ToArray());
        }
        return result;
    }
}
