/*
 * Captures, checks and holds a native alias proof against an ISIL control flow graph, and works
 * out the byte size of a constant-length SzArrayNew allocation. TryCapture finds the one call that
 * matches the certificate. It then pairs each certificate write with a single plain move into the
 * frame before that call, in the same block, and keeps those moves alive through
 * graph.RetainForRecovery until Dispose. Validate and ValidateFinal check receiver, stores, value
 * order and frame use again against the current graph. NativeArrayAllocationExtent follows the
 * class and length operands back through dominating single-definition moves, then adds the element
 * size times the length to the array header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Retains the frame writes that build the receiver of a proven struct callee, so
/// the proof can be replayed against the source graph while the frame is alive.
/// </summary>
internal sealed class NativeAliasReplayFrame : IDisposable
{
    private readonly ISILControlFlowGraph _graph;
    private readonly NativeAliasReceiverProof.Certificate _certificate;
    private readonly Instruction _call;
    /// <summary>
    /// One pair per certificate write, in the order of certificate.Writes, joining the matched ISIL
    /// store to the write it proves.
    /// </summary>
    private readonly List<(Instruction Store, NativeAliasReceiverProof.ScalarWrite Proof)> _writes;
    /// <summary>
    /// Holds the stores retained by the graph; it is released only by Dispose.
    /// </summary>
    private readonly IDisposable _retention;

    /// <summary>
    /// Private, so frames come only from TryCapture; the stores are retained as soon as the frame
    /// is built.
    /// </summary>
    private NativeAliasReplayFrame(ISILControlFlowGraph graph, NativeAliasReceiverProof.Certificate certificate, Instruction call, List<(Instruction, NativeAliasReceiverProof.ScalarWrite)> writes)
    {
        _graph = graph;
        _certificate = certificate;
        _call = call;
        _writes = writes;
        _retention = graph.RetainForRecovery(writes.Select(w => w.Item1));
    }

    /// <summary>
    /// reason names the last stage reached, so a false result reports which check failed, for
    /// example "replay-physical-write" when a certificate write has zero or several matching
    /// stores; frame is non-null only when the result is true.
    /// </summary>
    internal static bool TryCapture(ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction, int), int> widths, NativeAliasReceiverProof.Certificate certificate, out NativeAliasReplayFrame? frame, out string reason)
    {
        frame = null;
        reason = "replay-call";
        // Exactly one call must match address, opcode and candidate method, and it needs at least
        // three operands because Operands[2] is read next as the receiver argument.
        var calls = graph.Instructions.Where(i => i.Address == certificate.CallAddress && i.OpCode == OpCode.Call && i.Operands.Count >= 3 && i.Operands[0] == certificate.CandidateMethod).ToList();
        if (calls.Count != 1)
            return false;
        var call = calls[0];
        var definitions = NativeAliasReceiverProof.Definitions(graph);
        reason = "replay-frame-address";
        // The argument is followed back through moves and must be the address of a stack local
        // whose offset equals the certificate's FrameOffset.
        if (NativeAliasReceiverProof.ResolveMoves(call.Operands[2], definitions) is not AddressOfOperand { Value: LocalVariable frameLocal } || !ValueTypeStackBufferRecovery.TryGetStackOffset(frameLocal, out var offset) || offset != certificate.FrameOffset)
            return false;
        var block = graph.Blocks.SingleOrDefault(b => b.Instructions.Contains(call));
        if (block is null)
            return false;
        var writes = new List<(Instruction, NativeAliasReceiverProof.ScalarWrite)>();
        foreach (var proof in certificate.Writes)
        {
            reason = "replay-physical-write";
            // Only instructions before the call in its block are searched. For example,
            // FrameOffset 0x20 and proof.Offset 4 need an unconverted move into the local at 0x24
            // whose recorded width for operand 0 equals proof.Width. A missing width entry reads
            // as 0.
            var stores = block.Instructions.Take(block.Instructions.IndexOf(call))
                .Where(i => i.Address == proof.Store.Address && i.OpCode == OpCode.Move && i.Operands.Count == 2 && !i.NumericConversion.HasValue && i.Destination is LocalVariable stored && ValueTypeStackBufferRecovery.TryGetStackOffset(stored, out var storedOffset) && storedOffset == certificate.FrameOffset + proof.Offset && widths.GetValueOrDefault((i, 0)) == proof.Width)
                .ToList();
            if (stores.Count != 1)
                return false;
            writes.Add((stores[0], proof));
        }
        frame = new NativeAliasReplayFrame(graph, certificate, call, writes);
        reason = "retained";
        return true;
    }

    /// <summary>
    /// Definitions are rebuilt from the graph as it is now, so edits made after capture are judged
    /// afresh.
    /// </summary>
    internal bool Validate(out string reason)
    {
        reason = "replay-receiver";
        var definitions = NativeAliasReceiverProof.Definitions(_graph);
        // Unlike capture, this also requires the receiver local's type to equal the certificate's
        // ReceiverType.
        if (_call.OpCode != OpCode.Call || _call.Operands.Count < 3 || _call.Operands[0] != _certificate.CandidateMethod || NativeAliasReceiverProof.ResolveMoves(_call.Operands[2], definitions) is not AddressOfOperand { Value: LocalVariable receiver } || receiver.Type != _certificate.ReceiverType || !ValueTypeStackBufferRecovery.TryGetStackOffset(receiver, out var receiverOffset) || receiverOffset != _certificate.FrameOffset)
            return false;
        var block = _graph.Blocks.SingleOrDefault(b => b.Instructions.Contains(_call));
        if (block is null)
            return false;
        var dominators = DominatorInfo.ForDominanceQueries(_graph);
        // Within one block, the definition must sit strictly before the use; across blocks, block
        // dominance decides; an instruction found in no block fails.
        bool Dominates(Instruction definition, Instruction use)
        {
            var a = _graph.Blocks.SingleOrDefault(b => b.Instructions.Contains(definition));
            var b = _graph.Blocks.SingleOrDefault(b => b.Instructions.Contains(use));
            return a is not null && b is not null && (ReferenceEquals(a, b) ? a.Instructions.IndexOf(definition) < a.Instructions.IndexOf(use) : dominators.Dominates(a, b));
        }
        // Accepts a value only if it traces, through dominating definitions, to calls: moves are
        // followed, add and sub must have both operands pure, and fields are judged by their
        // Local. Constants and other operands fail. Each add/sub branch gets a copy of seen, so an
        // operand shared by both sides is still accepted, while 64 visited definitions stop the
        // walk.
        bool Pure(object? value, Instruction use, HashSet<Instruction> seen)
        {
            if (value is FieldReference field)
                return field.Local is not null && Pure(field.Local, use, seen);
            if (value is not LocalVariable local || !definitions.TryGetValue(local, out var definition) || !Dominates(definition, use) || seen.Count >= 64 || !seen.Add(definition))
                return false;
            if (definition.OpCode == OpCode.Call)
                return true;
            if (definition.OpCode == OpCode.Move && definition.Operands.Count == 2 && !definition.NumericConversion.HasValue)
                return Pure(definition.Operands[1], definition, seen);
            return definition.OpCode is OpCode.Add or OpCode.Sub && definition.Operands.Count == 3 && Pure(definition.Operands[1], definition, [.. seen]) && Pure(definition.Operands[2], definition, [.. seen]);
        }

        // Every write must share the left source, right source and operation of the first write.
        LocalVariable? expectedLeft = null;
        LocalVariable? expectedRight = null;
        OpCode? expectedOperation = null;
        foreach (var (store, proof) in _writes)
        {
            reason = $"replay-field-write:{proof.Offset}";
            // The store must still come before the call in the block and write a parentless field
            // of the receiver local, with the proven field and offset. Component must split its
            // value into left, operation and right that match the certificate's sources, operation
            // and known return types.
            if (!block.Instructions.Contains(store) || block.Instructions.IndexOf(store) >= block.Instructions.IndexOf(_call) || store.Destination is not FieldReference { Parent: null } writeField || writeField.Local is not LocalVariable localReceiver || localReceiver != receiver || writeField.Field != proof.Field || writeField.Offset != proof.Offset || !NativeAliasReceiverProof.Component(store, definitions, out var declaringField, out var left, out var right, out var operation) || declaringField.Field != proof.Field || operation != _certificate.Operation || NativeAliasReceiverProof.SourceAddress(left, definitions) != _certificate.LeftSourceAddress || NativeAliasReceiverProof.SourceAddress(right, definitions) != _certificate.RightSourceAddress || !NativeAliasReceiverProof.KnownReturn(left, _certificate.ReceiverType, definitions) || !NativeAliasReceiverProof.KnownReturn(right, _certificate.ReceiverType, definitions))
                return false;
            reason = $"replay-value-order:{proof.Offset}";
            if (!Pure(store.Operands[1], store, []))
                return false;
            if (expectedLeft is not null && (expectedLeft != left || expectedRight != right || expectedOperation != operation))
                return false;
            expectedLeft = left;
            expectedRight = right;
            expectedOperation = operation;
        }

        // From the earliest retained store up to, but not including, the call, nothing else may
        // touch the proven frame.
        reason = "replay-frame-lifetime";
        var firstWrite = _writes.Min(w => block.Instructions.IndexOf(w.Store));
        foreach (var row in block.Instructions.Skip(firstWrite).Take(block.Instructions.IndexOf(_call) - firstWrite))
        {
            if (_writes.Any(w => w.Store == row) || row.OpCode == OpCode.Nop)
                continue;
            if (row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.Destination is LocalVariable destination)
            {
                // Non-store rows pass only as moves into a local that is neither the receiver nor
                // a stack slot in [FrameOffset, FrameOffset + 4 × write count), with no numeric
                // conversion and no address-of source. With FrameOffset 0x10 and three writes,
                // slots 0x10 to 0x1B are barred; every other opcode fails.
                if (destination != receiver && !(ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var frameOffset) && frameOffset >= _certificate.FrameOffset && frameOffset < _certificate.FrameOffset + _certificate.Writes.Count * 4) && !row.NumericConversion.HasValue && row.Operands[1] is not AddressOfOperand)
                    continue;
            }
            return false;
        }
        reason = "accepted";
        return true;
    }
    /// <summary>
    /// Repeats the same checks, against the graph as it is when called.
    /// </summary>
    internal bool ValidateFinal(out string reason) => Validate(out reason);
    /// <summary>
    /// Ends the retention taken at construction.
    /// </summary>
    public void Dispose() => _retention.Dispose();
}

internal static class NativeArrayAllocationExtent
{
    /// <summary>
    /// Takes the graph, pointer size and dominators from the method, and resolves metadata slots
    /// through MetadataResolver.
    /// </summary>
    internal static bool TryGetByteLength(MethodAnalysisContext method, Instruction allocation, out long bytes, out string reason, IReadOnlyDictionary<string, ulong>? knownHelpers = null) => TryGetByteLength(method.ControlFlowGraph, allocation, method.AppContext.Binary.PointerSizeBytes, out bytes, out reason, knownHelpers, method.DominatorInfo, address => MetadataResolver.ResolveTypeMetadataSlot(method, address));

    internal static bool TryGetByteLength(ISILControlFlowGraph graph, Instruction allocation, int pointerSize, out long bytes, out string reason, IReadOnlyDictionary<string, ulong>? knownHelpers = null, DominatorInfo? dominators = null, Func<ulong, TypeAnalysisContext?>? resolveMetadataSlot = null)
    {
        bytes = 0;
        reason = "allocation-call";
        // The call needs exactly four operands, with class in Operands[2] and length in
        // Operands[3]. The helper must be named "SzArrayNew", or be the nonzero address
        // knownHelpers gives for that name.
        if (pointerSize is not (4 or 8) || allocation.Address == 0 || allocation.OpCode != OpCode.Call || allocation.Operands.Count != 4 || allocation.Destination is not LocalVariable || graph.FindBlockByInstruction(allocation) is null || !(allocation.Operands[0] is "SzArrayNew" || allocation.Operands[0] is ulong helperAddress && helperAddress != 0 && knownHelpers is not null && knownHelpers.GetValueOrDefault("SzArrayNew") == helperAddress))
            return false;
        // Only locals with exactly one non-nop defining instruction are kept, so ResolveMoves
        // rejects any local written twice.
        var definitions = graph.Instructions.Where(i => i.OpCode != OpCode.Nop && i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        dominators ??= DominatorInfo.ForDominanceQueries(graph);

        reason = "array-class-provenance";
        if (!ResolveMoves(allocation.Operands[2], out var typeValue))
            return false;
        // An absolute, pointer-sized memory operand at a positive, pointer-aligned address, such
        // as Addend 0x1000 with 8-byte pointers, is read as a metadata slot; without a resolver it
        // becomes null and fails below.
        if (typeValue is MemoryOperand { Base: null, Index: null, Scale: 0, Addend: > 0, IsRecoveredLane: false, ValueSize: var typeSize } typeSlot && typeSize == pointerSize && typeSlot.Addend % pointerSize == 0)
            typeValue = resolveMetadataSlot?.Invoke((ulong)typeSlot.Addend);
        if (typeValue is RuntimeClassTypeAnalysisContext runtime)
            typeValue = runtime.RepresentedType;
        if (typeValue is not SzArrayTypeAnalysisContext szArray)
            return false;

        reason = "constant-length";
        // TryLength rejects negative values and any ulong above long.MaxValue by mapping them to
        // -1.
        if (!ResolveMoves(allocation.Operands[3], out var lengthValue) || !TryLength(lengthValue, out var length))
            return false;
        reason = "element-layout";
        var element = szArray.ElementType;
        if (!SupportedElement(element, []) || !GenericFieldLayout.TryGetInlineSizeAndAlignment(element, pointerSize, 0, false, out var size, out _) || size <= 0)
            return false;
        reason = "allocation-overflow";
        try
        {
            // For example, length 10 with 4-byte elements gives the header offset plus 40;
            // overflow throws and is turned into a false result.
            var payload = checked(Il2CppRuntimeLayout.ArrayFirstItemOffset(pointerSize == 4) + length * size);
            if (pointerSize == 4 && payload > uint.MaxValue)
                return false;
            bytes = payload;
        }
        catch (OverflowException)
        {
            return false;
        }
        reason = "accepted";
        return true;

        // Walks a local back through plain moves without conversion or width extension, advancing
        // the use to each definition. Each definition must dominate its use and, in the same
        // block, come earlier. A repeated local stops the walk with false, and a non-local value
        // is returned as it is.
        bool ResolveMoves(object? operand, out object? value)
        {
            value = operand;
            var seen = new HashSet<LocalVariable>();
            var use = allocation;
            while (value is LocalVariable local)
            {
                if (!seen.Add(local) || !definitions.TryGetValue(local, out var def) || def.Address == 0 || def.OpCode != OpCode.Move || def.Operands.Count != 2 || def.NumericConversion.HasValue || def.WidthExtension.HasValue)
                    return false;
                var defBlock = graph.FindBlockByInstruction(def);
                var useBlock = graph.FindBlockByInstruction(use);
                if (defBlock is null || useBlock is null || !dominators.Dominates(defBlock, useBlock) || ReferenceEquals(defBlock, useBlock) && defBlock.Instructions.IndexOf(def) >= defBlock.Instructions.IndexOf(use))
                    return false;
                value = def.Operands[1];
                use = def;
            }
            return true;
        }

        // Rejects generic instances, open generics, void, pointers, type variables and function
        // pointers, and recurses into array elements. It accepts primitives, reference types and
        // enums; structs qualify only if every instance field has backing data and a supported
        // type, and visiting rejects a struct that contains itself.
        static bool SupportedElement(TypeAnalysisContext type, HashSet<TypeAnalysisContext> visiting)
        {
            if (type is GenericInstanceTypeAnalysisContext || type.GenericParameters.Count != 0 || type.Type is Il2CppTypeEnum.IL2CPP_TYPE_VOID or Il2CppTypeEnum.IL2CPP_TYPE_PTR or Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_FNPTR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
                return false;
            if (type is SzArrayTypeAnalysisContext elementArray)
                return SupportedElement(elementArray.ElementType, visiting);
            if (type is ArrayTypeAnalysisContext array)
                return SupportedElement(array.ElementType, visiting);
            if (type is WrappedTypeAnalysisContext or RuntimeClassTypeAnalysisContext || type.Definition is null)
                return false;
            if (type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U || !type.IsValueType || type.IsEnumType)
                return true;
            if (!visiting.Add(type))
                return false;
            var result = type.Fields.Where(f => !f.IsStatic).All(f => f.BackingData is not null && SupportedElement(f.FieldType, visiting));
            visiting.Remove(type);
            return result;
        }

        static bool TryLength(object? value, out long length) => (length = value switch
        {
            byte v => v,
            sbyte v => v,
            short v => v,
            ushort v => v,
            int v => v,
            uint v => v,
            long v => v,
            ulong v when v <= long.MaxValue => (long)v,
            _ => -1
        }) >= 0;
    }
}
