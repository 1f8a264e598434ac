using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A struct built in the frame whose address a call takes (<c>lea rcx, [rsp+20h]; call Length</c>), one of its fields read
/// back after the call (<c>add rax, [rsp+20h]</c>). The read is of the struct the call may have changed, not of the value
/// stored before it; read as that value, the store counts as value-read and the composed-fill survey takes no tile there.
/// Here the read becomes the field of the frame struct's local (the buffer local the fill claim names after the slot and
/// type), so the stores stay tiles and the claim builds the struct the read then reads. Where the survey then finds no
/// fill of the struct, <see cref="KeepSurveyed"/> puts the reads back.
/// </summary>
public static class FrameStructRereads
{
    public static List<(Instruction Row, int Index, object Read, int Start, int Size)> Run(MethodAnalysisContext method)
    {
        var rewritten = new List<(Instruction, int, object, int, int)>();
        var graph = method.ControlFlowGraph!;
        var widths = method.FrameAccessWidths;
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1).ToDictionary(rows => rows.Key, rows => rows.Single());
        foreach (var block in graph.Blocks)
            for (var at = 0; at < block.Instructions.Count; at++)
            {
                var call = block.Instructions[at];
                if (call.OpCode is not (OpCode.Call or OpCode.CallVoid))
                    continue;
                OutputRereads(method, block, at, definitions);
                at = block.Instructions.IndexOf(call);
                foreach (var argument in call.Operands.OfType<LocalVariable>().ToList())
                {
                    if (!definitions.TryGetValue(argument, out var address)
                        || address is not { OpCode: OpCode.Move, Operands: [_, AddressOfOperand { Value: LocalVariable slot }] }
                        || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var start)
                        || argument.Type is not { IsValueType: true, IsEnumType: false } type
                        || X64CallingConventionResolver.GetValueTypeSize(type) is var size && size <= 8)
                        continue;

                    LocalVariable? buffer = null;
                    foreach (var (row, index, read, offset) in ReadsAfter(block, at, start, size))
                    {
                        if (!definitions.TryGetValue(read, out var store) || block.Instructions.IndexOf(store) is var stored && (stored < 0 || stored > at)
                            || MetadataResolver.FindFieldAtOffset(type, offset - start, false) is not { } field
                            || X64CallingConventionResolver.GetValueTypeSize(field.FieldType) != widths.GetValueOrDefault((row, index)))
                            continue;

                        var name = $"stack_{(start < 0 ? "-" : "")}{System.Math.Abs(start):X}_{new string(type.Name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray())}";
                        buffer ??= method.Locals.Find(local => local.Register.Name == name) ?? AddLocal(method, name, type);
                        rewritten.Add((row, index, read, start, size));
                        row.Operands[index] = new FieldReference(field, buffer, offset - start, null) { ResolvedAgainst = type };
                    }
                }
            }
        return rewritten;
    }

    /// <summary>
    /// A struct in the frame whose address a call takes for a by-ref parameter (<c>Make(out Size s)</c>: <c>lea rcx,
    /// [rsp+20h]; call Make</c>) is that slot's local (the typing gives it the parameter's element type); a field read back
    /// after the call from a slot inside it that nothing writes (<c>imul eax, [rsp+24h]</c>: the caller zeroed the struct in
    /// one wider store) is that field of the slot's local, not a local never assigned, and so is a field stored before the
    /// call (<c>mov [rsp+20h], ecx</c> after the struct was zeroed: <see cref="InputStores"/>), not the whole local.
    /// </summary>
    private static void OutputRereads(MethodAnalysisContext method, Graphs.Block block, int at, Dictionary<LocalVariable, Instruction> definitions)
    {
        var call = block.Instructions[at];
        if (call.Operands.FirstOrDefault() is not MethodAnalysisContext target)
            return;
        var graph = method.ControlFlowGraph!;
        var first = ManagedCallOperandRecovery.FirstArgumentIndex(call, target);
        for (var i = first; i < call.Operands.Count && i - first < target.Parameters.Count; i++)
        {
            var pointer = call.Operands[i] is LocalVariable copy && definitions.TryGetValue(copy, out var address)
                ? address is { OpCode: OpCode.Move, Operands: [_, AddressOfOperand { Value: LocalVariable copied }] } ? copied : null
                : (call.Operands[i] as AddressOfOperand)?.Value as LocalVariable;
            if (pointer is null || !ValueTypeStackBufferRecovery.TryGetStackOffset(pointer, out var start)
                || target.Parameters[i - first].ParameterType is not ByRefTypeAnalysisContext { ElementType: { IsValueType: true, IsEnumType: false } type }
                || !ValueTypeStackBufferRecovery.SameSnapshotType(pointer.Type, type))
                continue;

            var size = X64CallingConventionResolver.GetValueTypeSize(type);
            if (!ValueTypeStackBufferRecovery.IsStateMachineType(type))
                InputStores(method, block, at, pointer, start, size, type);
            at = block.Instructions.IndexOf(call);
            foreach (var (row, index, read, offset, width) in ReadsAfter(block, at, start, size).Select(read => (read.Row, read.Index, read.Read, read.Offset, ReadWidth(method, read.Row, read.Index, read.Read))).ToList())
            {
                if (offset == start || graph.Instructions.Any(r => ReferenceEquals(r.Destination, read))
                    || MetadataResolver.FindFieldAtOffset(type, offset - start, false) is not { } field
                    || X64CallingConventionResolver.GetValueTypeSize(field.FieldType) != width)
                    continue;

                row.Operands[index] = new FieldReference(field, pointer, offset - start, null) { ResolvedAgainst = type };
            }
        }
    }

    /// <summary>
    /// The stores narrower than the struct into its frame range on the straight line before the call at <paramref name="at"/>
    /// become stores of the fields of <paramref name="pointer"/>, the struct's local: each lands on a field at its width
    /// or zeroes whole fields (one zero store per field). Where one does neither, or a store's own slot is read, none is changed;
    /// an async state machine's stores before its builder's Start are left to the kickoff passes, which read them.
    /// </summary>
    private static void InputStores(MethodAnalysisContext method, Graphs.Block block, int at, LocalVariable pointer, int start, int size, TypeAnalysisContext type)
    {
        var stores = new List<(Instruction Row, List<(FieldAnalysisContext Field, int Offset)> Fields)>();
        for (var i = at - 1; i >= 0 && !block.Instructions[i].IsCall; i--)
        {
            if (block.Instructions[i] is not { OpCode: OpCode.Move, Operands: [LocalVariable slot, var value] } row
                || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset) || offset < start || offset >= start + size)
                continue;
            var width = method.FrameAccessWidths.GetValueOrDefault((row, 0));
            if (width == size && offset == start)
                continue;
            if (width <= 0 || offset + width > start + size || !FrameStructFills.OnFields(type, offset - start, width, value)
                || slot != pointer && method.ControlFlowGraph!.Instructions.Any(other => other.Operands.Where((_, index) => index != other.DestinationIndex)
                    .Any(operand => operand == slot || operand is AddressOfOperand { Value: var addressed } && addressed == slot)))
                return;
            var fields = new List<(FieldAnalysisContext, int)>();
            for (var next = offset - start; next < offset - start + width; next += X64CallingConventionResolver.GetValueTypeSize(fields[^1].Item1.FieldType))
                fields.Add((MetadataResolver.FindFieldAtOffset(type, next, false)!, next));
            stores.Add((row, fields));
        }

        foreach (var (row, fields) in stores)
        {
            var rows = fields.Select(field => new Instruction(row.Index, OpCode.Move,
                new FieldReference(field.Field, pointer, field.Offset, null) { ResolvedAgainst = type }, row.Operands[1]) { Address = row.Address });
            block.Instructions.InsertRange(block.Instructions.IndexOf(row), rows);
            block.Instructions.Remove(row);
        }
    }

    /// <summary>The width a frame read is recorded with, or else the one width its slot is read with elsewhere (a read the propagation moved).</summary>
    private static int ReadWidth(MethodAnalysisContext method, Instruction row, int index, LocalVariable read)
        => method.FrameAccessWidths.GetValueOrDefault((row, index)) is > 0 and var width ? width
            : method.FrameAccessWidths.Where(pair => pair.Value > 0 && pair.Key.Slot < pair.Key.Instruction.Operands.Count && pair.Key.Slot != pair.Key.Instruction.DestinationIndex
                && ReferenceEquals(pair.Key.Instruction.Operands[pair.Key.Slot], read)).Select(pair => pair.Value).Distinct().ToList() is [var only] ? only : 0;

    /// <summary>
    /// The reads of frame slots inside [start, start + size) on the straight line after the call at <paramref name="at"/>,
    /// up to the next call or write into that range.
    /// </summary>
    private static IEnumerable<(Instruction Row, int Index, LocalVariable Read, int Offset)> ReadsAfter(Graphs.Block block, int at, int start, int size)
    {
        for (var next = at + 1; next < block.Instructions.Count; next++)
        {
            var row = block.Instructions[next];
            if (row.IsCall || row.Destination is LocalVariable written && ValueTypeStackBufferRecovery.TryGetStackOffset(written, out var wrote)
                && wrote >= start && wrote < start + size)
                yield break;
            for (var index = 0; index < row.Operands.Count; index++)
                if (index != row.DestinationIndex && row.Operands[index] is LocalVariable read
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(read, out var offset) && offset >= start && offset < start + size)
                    yield return (row, index, read, offset);
        }
    }

    /// <summary>Puts back the reads of a struct that no surveyed fill (plain or composed) builds.</summary>
    public static void KeepSurveyed(List<(Instruction Row, int Index, object Read, int Start, int Size)> rewritten,
        IEnumerable<ValueTypeStackBufferRecovery.FrameFill> fills, IEnumerable<ValueTypeStackBufferRecovery.ComposedFill> composed)
    {
        var built = fills.Select(fill => (fill.Offset, fill.Size)).Concat(composed.Select(fill => (fill.Offset, fill.Size))).ToHashSet();
        foreach (var (row, index, read, start, size) in rewritten)
            if (!built.Contains((start, size)))
                row.Operands[index] = read;
    }

    private static LocalVariable AddLocal(MethodAnalysisContext method, string name, TypeAnalysisContext type)
    {
        var local = new LocalVariable(name, new Register(null, name), type);
        method.Locals.Add(local);
        return local;
    }
}
