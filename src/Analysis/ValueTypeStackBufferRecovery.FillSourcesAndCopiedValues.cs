/*
 * Supports recovery of value-type stack buffers: matches a frame fill to a recorded buffer,
 * describes why a fill found no buffer, and finds the value a fill copies in. Each routine takes
 * the fill's source from its capture or first store, then follows one two-operand Move in the
 * definitions map to reach the copied operand. FindCopiedValue tries several source shapes in
 * turn, and some of them change the method: they add locals, insert a CastClass instruction or
 * rewrite the capture's operands. The routines that walk instructions expect the method's
 * ControlFlowGraph to be built.
 */
using System.Diagnostics.CodeAnalysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Builds a short tag for the fill's source, such as "field@8+nested" for a field at offset 8
    /// reached through a parent reference.
    /// </summary>
    private static string DescribeFillSource(FrameFill fill, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // The capture's operand 1 is used only when both a transport and a capture exist;
        // otherwise the first store's operand 1 is used, so Stores must not be empty.
        var source = fill.CaptureTransport != null && fill.Capture is { } storeBytesCapture ? storeBytesCapture.Operands[1] : fill.Stores[0].Operands[1];
        // Goes back one step: a register loaded by a plain two-operand Move is described by what
        // it was loaded from.
        if (source is LocalVariable sourceLocal && definitions.TryGetValue(sourceLocal, out var definition)
            && definition.OpCode == OpCode.Move && definition.Operands.Count == 2)
            source = definition.Operands[1];

        return source switch
        {
            FieldReference field => "field@" + field.Offset + (field.Parent == null ? "" : "+nested"),
            LocalVariable local => IsPlainStackSlotName(local.Register.Name) ? "slot" : local.Type == null ? "untyped-register" : "register",
            MemoryOperand memory => "memory@" + memory.Addend + "/" + fill.SourceOffset,
            null => "null",
            _ => source.GetType().Name,
        };
    }

    /// <summary>
    /// Reports why no buffer matched the fill, as a tag: wrong size, inside another buffer, or the
    /// calls that read the slot.
    /// </summary>
    private static string DescribeMissingBuffer(MethodAnalysisContext method, Dictionary<(int Offset, string Type), StackBuffer> buffers, IReadOnlyDictionary<LocalVariable, Instruction> definitions, FrameFill fill)
    {
        // A buffer at the same offset means FindBuffer rejected it only for size, so that buffer's
        // size is reported.
        foreach (var buffer in buffers.Values)
            if (buffer.Offset == fill.Offset)
                return "wrong-size:" + X64CallingConventionResolver.GetValueTypeSize(buffer.Type);
        foreach (var buffer in buffers.Values)
        {
            var size = X64CallingConventionResolver.GetValueTypeSize(buffer.Type);
            // The bounds exclude both ends: a buffer at 0x20 of size 16 gives "inside-buffer" for
            // 0x21 to 0x2F, while 0x20 is caught above and 0x30 lies past the end.
            if (size > 0 && fill.Offset > buffer.Offset && fill.Offset < buffer.Offset + size)
                return "inside-buffer";
        }

        // An ordinal sorted set merges duplicate reader tags and keeps the joined order the same
        // on every run.
        var readers = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            if (!instruction.IsCall)
                continue;
            // Starts at 1 because operand 0 of a call is its target.
            for (var index = 1; index < instruction.Operands.Count; index++)
            {
                // Only operands that resolve to the fill's own frame offset count as readers.
                if (!TryGetStackLocation(instruction.Operands[index], definitions, out var address) || address != fill.Offset)
                    continue;
                readers.Add(DescribeSlotReader(instruction, index));
            }
        }

        return readers.Count == 0 ? "no-reader" : "reader:" + string.Join(",", readers);
    }

    private static string DescribeSlotReader(Instruction instruction, int operandIndex)
    {
        // If the target is not a resolved method, only its kind is reported; helper calls with
        // exactly five operands are tagged pinned.
        if (instruction.Operands[0] is not MethodAnalysisContext method)
            return "unresolved:" + (instruction.Operands[0] switch
            {
                string helper => "helper:" + helper + (instruction.Operands.Count == 5 ? ":pinned" : ":unpinned"),
                FieldReference => "field",
                ulong => "address",
                var operand => operand?.GetType().Name ?? "null",
            });

        // Stays null when the operand is neither the value-type receiver nor a declared parameter.
        TypeAnalysisContext? expected = null;
        if (IsValueTypeInstanceReceiver(instruction, operandIndex, null))
            expected = method.DeclaringType;
        else
        {
            // Operand slots before the parameters: the target, one more for an instance receiver,
            // and one more under OpCode.Call. A static callee under OpCode.Call gives 2, so
            // operand 2 maps to parameter 0; under another call opcode it gives 1, so operand 1
            // maps to parameter 0.
            var implicitArgumentSlots = (method.IsStatic ? 1 : 2) + (instruction.OpCode == OpCode.Call ? 1 : 0);
            var parameterIndex = operandIndex - implicitArgumentSlots;
            if (parameterIndex >= 0 && parameterIndex < method.Parameters.Count)
                expected = method.Parameters[parameterIndex].ParameterType;
        }

        // Byref, pointer and generic-parameter types are tested before IsValueType, and
        // single-value types before the struct case, so "struct" is followed by the size of a
        // multi-field value type.
        return expected switch
        {
            null => "not-a-parameter",
            ByRefTypeAnalysisContext => "byref",
            PointerTypeAnalysisContext => "pointer",
            GenericParameterTypeAnalysisContext => "genericParam",
            { IsValueType: false } => "reference",
            _ when IsSingleValueType(expected) => "primitive",
            _ => "struct" + X64CallingConventionResolver.GetValueTypeSize(expected),
        };
    }

    /// <summary>
    /// Needs both the offset and the full value size to match; the first match in dictionary order
    /// wins.
    /// </summary>
    private static StackBuffer? FindBuffer(Dictionary<(int Offset, string Type), StackBuffer> buffers, FrameFill fill)
    {
        foreach (var buffer in buffers.Values)
            if (buffer.Offset == fill.Offset && X64CallingConventionResolver.GetValueTypeSize(buffer.Type) == fill.Size)
                return buffer;
        return null;
    }

    /// <summary>
    /// Finds a fill that writes a whole value of the given type at the offset, with intact lanes
    /// and stores, and all spared stores placed before useIndex in the block. It returns a field
    /// reference of that type or a whole local that was copied.
    /// </summary>
    internal static object? FindWholeValueFill(IReadOnlyList<FrameFill> fills, int offset, TypeAnalysisContext type, IReadOnlyDictionary<LocalVariable, Instruction> definitions, List<Instruction> block, int useIndex)
    {
        var size = X64CallingConventionResolver.GetValueTypeSize(type);
        // A type with no known size, or a negative use position, cannot be matched.
        if (size <= 0 || useIndex < 0)
            return null;

        foreach (var fill in fills)
        {
            // A spared store missing from the block has IndexOf -1 and so also rules the fill out.
            if (fill.Offset != offset || fill.Size != size || fill.ContainedLanes is { } lanes && lanes.Any(lane => !lane.IsIntact) || !fill.Stores.TrueForAll(IsIntactStore) || fill.Stores[0].Operands.Count != 2 || !fill.SparedStores.All(store => { var index = block.IndexOf(store); return index >= 0 && index < useIndex; }))
                continue;
            var source = fill.CaptureTransport != null && fill.Capture is { } storeBytesCapture ? storeBytesCapture.Operands[1] : fill.Stores[0].Operands[1];
            if (source is LocalVariable sourceLocal && definitions.TryGetValue(sourceLocal, out var definition) && definition.OpCode == OpCode.Move && definition.Operands.Count == 2)
                source = definition.Operands[1];
            // Nested field references can share an offset, for example a struct field at 0 whose
            // first member is also at 0. The walk climbs parents at that offset and returns the
            // first level whose field type name matches.
            if (source is FieldReference field && field.Offset == fill.SourceOffset)
                for (var candidate = field; candidate != null && candidate.Offset == field.Offset; candidate = candidate.Parent)
                    if (candidate.Field.FieldType?.FullName == type.FullName)
                        return candidate;
            // Otherwise only a copy of a whole local from source offset 0 is accepted, with the
            // same type name and not a byref or pointer type.
            if (fill.SourceOffset != 0 || WholeStorageCopied(source) is not { } copiedStorage || copiedStorage.Type is not { } copiedType || copiedType.FullName != type.FullName || copiedType is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
                continue;
            return copiedStorage;
        }

        return null;
    }

    /// <summary>
    /// A whole-storage copy is a top-level field reference at offset 0 on a local that is not this.
    /// </summary>
    private static LocalVariable? WholeStorageCopied(object? value) => value is FieldReference { Parent: null, Offset: 0, Local: { IsThis: false } local } ? local : null;

    /// <summary>
    /// Finds what a recorded buffer holds after the fill. It tries in turn: a member of a
    /// constructed buffer, a guarded read of the method's own field, a whole local, a field read at
    /// the source offset, and a field read that has an origin.
    /// </summary>
    private static object? FindCopiedValue(MethodAnalysisContext method, StackBuffer buffer, FrameFill fill, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Dictionary<(int Offset, string Type), StackBuffer> buffers)
    {
        var source = fill.CaptureTransport != null && fill.Capture is { } storeBytesCapture ? storeBytesCapture.Operands[1] : fill.Stores[0].Operands[1];
        Instruction? sourceDefinition = null;
        if (source is LocalVariable sourceLocal && definitions.TryGetValue(sourceLocal, out var definition) && definition.OpCode == OpCode.Move && definition.Operands.Count == 2)
        {
            source = definition.Operands[1];
            sourceDefinition = definition;
        }

        // Only tried when the source came through a Move, because the Move is the read that the
        // constructor must dominate.
        if (source is LocalVariable readSlot && sourceDefinition != null
            && FindConstructedMember(method, readSlot, sourceDefinition, fill.Size, buffer.Type, definitions, buffers.Values.Select(b => b.Local)) is { } constructedMember)
            return constructedMember;

        if (fill.GuardedReceiverType is { } receiverType && fill.OwnField is { } ownField && fill.Capture is { } fieldCapture)
        {
            // A receiver of another type ends the search here, and the later strategies are not
            // tried.
            if (!SameSnapshotType(receiverType, method.DeclaringType))
                return null;
            var field = MetadataResolver.FindFieldAtOffset(receiverType, fill.SourceOffset, false);
            if (field == null || !ReferenceEquals(field, ownField) || !SameSnapshotType(field.FieldType, buffer.Type)
                || !GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, method.AppContext.Binary.PointerSizeBytes, 0, false, out var inlineSize, out _) || inlineSize != fill.Size)
                return null;

            // The receiver must be addressed as plain [Source + SourceOffset], with no index or
            // scale.
            object receiverOrigin = source is FieldReference { Origin: { } capturedOrigin } ? capturedOrigin : source;
            if (receiverOrigin is not MemoryOperand { Base: LocalVariable receiverBase, Index: null, Scale: 0 } receiverMemory
                || !ReferenceEquals(receiverBase, fill.Source) || receiverMemory.Addend != fill.SourceOffset)
                return null;

            // Null when the capture instruction is in none of the graph's blocks.
            var captureBlock = method.ControlFlowGraph!.Blocks.FirstOrDefault(block => block.Instructions.Contains(fieldCapture));
            if (captureBlock == null)
                return null;

            var receiver = AddLocal(method, "copy_receiver_" + method.Locals.Count, receiverType);
            // The cast goes just before the capture and takes its index and address, so the
            // receiver is typed before the field is read.
            captureBlock.Instructions.Insert(captureBlock.Instructions.IndexOf(fieldCapture), new Instruction(fieldCapture.Index, OpCode.CastClass, new object[] { receiver, fill.Source, receiverType }) { Address = fieldCapture.Address });
            var copied = AddLocal(method, "copy_field_" + method.Locals.Count, buffer.Type);
            // The capture now reads the field from the cast receiver into the new local, and the
            // rewritten read is marked PreservesReadTiming.
            fieldCapture.Operands = [copied, new FieldReference(field, receiver, (int)fill.SourceOffset, null)];
            fieldCapture.PreservesReadTiming = true;
            return copied;
        }

        // Source shapes that can name a single local: a plain stack slot, a typed local, [base +
        // SourceOffset] with no index, or a top-level field reference at offset 0.
        var copiedLocal = source switch
        {
            LocalVariable plainSlot when IsPlainStackSlotName(plainSlot.Register.Name) => plainSlot,
            LocalVariable { Type: not null } typedLocal => typedLocal,
            MemoryOperand { Base: LocalVariable memoryBase, Index: null } memory when memory.Addend == fill.SourceOffset => memoryBase,
            FieldReference { Parent: null, Offset: 0, Local: { } wholeLocal } => wholeLocal,
            _ => null,
        };

        // Only a copy from source offset 0 can stand for the whole local.
        if (copiedLocal != null && fill.SourceOffset == 0)
        {
            // Rejected: an untyped, byref, pointer or differently named type, a captured fill
            // whose snapshot type differs, and this inside a value-type method.
            if (copiedLocal.Type is not { } copiedType || copiedType is ByRefTypeAnalysisContext or PointerTypeAnalysisContext || copiedType.FullName != buffer.Type.FullName
                || fill.Capture != null && !SameSnapshotType(copiedType, buffer.Type) || copiedLocal.IsThis && (method.DeclaringType?.IsValueType ?? false))
                return null;

            // For a return-buffer copy, the capture becomes a move from the copied local into a
            // new local named after the buffer.
            if (fill.ReturnBufferCopy && fill.Capture is { } returnCapture)
            {
                var returnCopy = AddLocal(method, "copy_" + buffer.Local.Register.Name + "_return", buffer.Type);
                returnCapture.Operands[0] = returnCopy;
                returnCapture.Operands[1] = copiedLocal;
                returnCapture.PreservesReadTiming = true;
                return returnCopy;
            }

            return copiedLocal;
        }

        if (fill.OwnField is { } copiedField && fill.Capture is { } memberCapture && source is FieldReference memberRead
            && memberRead.Offset == fill.SourceOffset && X64CallingConventionResolver.GetValueTypeSize(buffer.Type) == fill.Size)
        {
            // Uses the same parent walk as FindWholeValueFill, but needs the very field recorded
            // as OwnField.
            for (var candidate = memberRead; candidate != null && candidate.Offset == memberRead.Offset; candidate = candidate.Parent)
            {
                if (!ReferenceEquals(candidate.Field, copiedField) || !SameSnapshotType(candidate.Field.FieldType, buffer.Type))
                    continue;

                var copy = AddLocal(method, "copy_" + buffer.Local.Register.Name, buffer.Type);
                memberCapture.Operands[0] = copy;
                // With a known receiver, a one-level reference is rebuilt on it, resolved against
                // the declaring type; otherwise the matched chain element is reused.
                memberCapture.Operands[1] = fill.OwnFieldReceiver is { } ownReceiver
                    ? new FieldReference(copiedField, ownReceiver, copiedField.Offset, null) { ResolvedAgainst = method.DeclaringType }
                    : candidate;
                memberCapture.PreservesReadTiming = true;
                return copy;
            }
        }

        // Last case: a single two-operand store of a field read whose origin has the fill's size,
        // where both the field type and its declaring type are value types.
        if (fill.Stores.Count == 1 && fill.Stores[0].Operands.Count == 2 && source is FieldReference { Origin: { } fieldOrigin } originRead
            && fieldOrigin.ValueSize == fill.Size && originRead.Field.FieldType is { IsValueType: true } fieldType
            && fieldType.FullName == buffer.Type.FullName && originRead.Field.DeclaringType?.IsValueType == true)
            return originRead;

        return null;
    }

    /// <summary>
    /// Maps a stack slot that lies strictly inside another buffer to a member path in that buffer.
    /// The buffer must be built by exactly one constructor call that dominates the read.
    /// </summary>
    internal static FieldReference? FindConstructedMember(MethodAnalysisContext method, LocalVariable slot, Instruction read, int width, TypeAnalysisContext expected, IReadOnlyDictionary<LocalVariable, Instruction> definitions, IEnumerable<LocalVariable> buffers)
    {
        if (!TryGetStackOffset(slot, out var address))
            return null;

        var graph = method.ControlFlowGraph!;
        // Dominance is computed on first need and shared across buffers through the ref argument.
        DominanceAnalysis? dominance = null;
        foreach (var buffer in buffers)
        {
            // Example: a buffer at 0x40 of size 24 accepts an 8-byte slot at 0x48 (0x50 ≤ 0x58); a
            // slot at 0x40 itself is excluded.
            if (buffer.Type is not { } bufferType || !TryGetStackOffset(buffer, out var bufferStart) || address <= bufferStart || address + width > bufferStart + X64CallingConventionResolver.GetValueTypeSize(bufferType))
                continue;

            var members = EscapedFrameSlotAliasing.MemberPathAt(bufferType, address - bufferStart, width, method);
            if (members == null || members.Count == 0 || !SameSnapshotType(members[^1].FieldType, expected))
                continue;

            // Searches the whole graph; two constructors on that buffer type, or any instruction
            // that references the slot, rule the buffer out.
            var constructor = graph.Instructions.Where(instruction => instruction.IsCall && instruction.Operands.Count >= 2 && instruction.Operands[0] is MethodAnalysisContext { Name: ".ctor" } && instruction.Operands[1] is LocalVariable receiver && SameSnapshotType(receiver.Type, bufferType)).ToArray();
            if (constructor.Length != 1 || !ControlFlowGraphExtensions.Dominates(graph, constructor[0], read, ref dominance) || graph.Instructions.Any(instruction => ReferencesLocal(instruction, slot)))
                continue;

            FieldReference? chain = null;
            // Builds the chain outer to inner: each new reference has the previous one as its
            // parent, and all share the offset inside the buffer.
            foreach (var member in members)
                chain = new FieldReference(member, buffer, address - bufferStart, chain);
            // Members is non-empty here, so chain is set.
            chain!.ResolvedAgainst = bufferType;
            return chain;
        }

        return null;
    }

    /// <summary>
    /// True when expected appears as the operand itself, as a memory base or index, as the target
    /// of an address-of, or as the local that holds a field.
    /// </summary>
    private static bool OperandReadsLocal(object? operand, LocalVariable expected)
    {
        return operand switch
        {
            LocalVariable local => EqualityComparer<LocalVariable>.Default.Equals(local, expected),
            MemoryOperand memory => EqualityComparer<LocalVariable>.Default.Equals(memory.Base as LocalVariable, expected) || EqualityComparer<LocalVariable>.Default.Equals(memory.Index as LocalVariable, expected),
            AddressOfOperand { Value: LocalVariable addressed } => EqualityComparer<LocalVariable>.Default.Equals(addressed, expected),
            FieldReference { Local: { } local } => EqualityComparer<LocalVariable>.Default.Equals(local, expected),
            _ => false,
        };
    }

    /// <summary>
    /// Yields the locals in the same operand shapes that OperandReadsLocal checks; a memory operand
    /// can yield two, and any other operand yields none.
    /// </summary>
    private static IEnumerable<LocalVariable> ReadLocals(object? operand)
    {
        switch (operand)
        {
            case LocalVariable local:
                yield return local;
                yield break;
            case MemoryOperand memory:
                if (memory.Base is LocalVariable baseLocal)
                    yield return baseLocal;
                if (memory.Index is LocalVariable indexLocal)
                    yield return indexLocal;
                yield break;
            case AddressOfOperand { Value: LocalVariable addressed }:
                yield return addressed;
                yield break;
            case FieldReference { Local: { } containing }:
                yield return containing;
                yield break;
        }
    }

    // stack_N: a frame local named "stack_<offset>" with no further underscore-separated
    // suffix. Names such as "stack_async_normal" stay out.
    private static bool IsPlainStackSlotName(string name) => name != null && name.StartsWith("stack_", StringComparison.Ordinal) && name.IndexOf('_', 6) < 0;

    /// <summary>
    /// Applies the plain-slot name test to a local's register name, for use elsewhere in the
    /// assembly.
    /// </summary>
    internal static bool IsPlainStackSlotNameFor(LocalVariable local) => IsPlainStackSlotName(local.Register.Name);
}
