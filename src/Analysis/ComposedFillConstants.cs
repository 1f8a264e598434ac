using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A number stored into a field of a struct built in the frame (<c>mov qword [rsp+28h], 5</c>) carries no type, and the
/// composed-fill claim (<c>ValueTypeStackBufferRecovery.ClaimComposedFills</c>) takes only a stored local or field of the
/// field's type. The struct is the one the fill's call takes; each constant tile gets a local of the type of the field it
/// lands in, defined by a move of the number just before the tile. A zero over several fields (the 8-byte half of a
/// zeroed xmm over two int fields) or two ints packed into one long are first split into one store per field, and a
/// register stored by its low bytes (<c>mov [rsp+20h], ecx</c> with a long in rcx) gets a local of the field's type
/// converted from it.
/// </summary>
public static class ComposedFillConstants
{
    public static void Type(MethodAnalysisContext method, IEnumerable<ValueTypeStackBufferRecovery.ComposedFill> fills)
    {
        foreach (var fill in fills)
        {
            if (TakenStruct(method, fill) is not { } type)
                continue;

            Split(method, fill, type);
            foreach (var (store, offset, width) in fill.Tiles)
            {
                if (store is { OpCode: OpCode.Move, Operands: [LocalVariable, LocalVariable { Type: { } wide } value] }
                    && MetadataResolver.FindFieldAtOffset(type, offset, false) is { } narrow && IsIntegral(narrow.FieldType) && IsIntegral(wide)
                    && X64CallingConventionResolver.GetValueTypeSize(narrow.FieldType) == width && X64CallingConventionResolver.GetValueTypeSize(wide) > width
                    && method.ControlFlowGraph!.Blocks.FirstOrDefault(block => block.Instructions.Contains(store)) is { } owner)
                {
                    var narrowed = new LocalVariable("narrowed", new Register(null, $"narrowed_{store.Address:X}_{offset}", -1), narrow.FieldType);
                    method.Locals.Add(narrowed);
                    owner.Instructions.Insert(owner.Instructions.IndexOf(store), new Instruction(store.Index, OpCode.Move, narrowed, value)
                        { Address = store.Address, NumericConversion = (narrow.FieldType, wide) });
                    store.Operands[1] = narrowed;
                    continue;
                }

                if (store is not { OpCode: OpCode.Move, Operands: [LocalVariable, var constant] } || !constant.IsNumeric()
                    || MetadataResolver.FindFieldAtOffset(type, offset, false) is not { } field || !IsIntegral(field.FieldType)
                    || X64CallingConventionResolver.GetValueTypeSize(field.FieldType) != width
                    || method.ControlFlowGraph!.Blocks.FirstOrDefault(block => block.Instructions.Contains(store)) is not { } block)
                    continue;

                var typed = new LocalVariable("constant", new Register(null, $"constant_{store.Address:X}_{offset}", -1), field.FieldType);
                method.Locals.Add(typed);
                block.Instructions.Insert(block.Instructions.IndexOf(store), new Instruction(store.Index, OpCode.Move, typed, constant) { Address = store.Address });
                store.Operands[1] = typed;
            }
        }
    }

    /// <summary>
    /// Each tile over several fields of <paramref name="type"/> becomes one store per field, into the frame slot the field
    /// is at: a zero, or two ints packed into one long (<c>mov eax,ecx; shl rdx,32; or rax,rdx; mov [rsp+30h],rax</c>,
    /// or a number, <c>mov rax,200000001h; mov [rsp+20h],rax</c>).
    /// </summary>
    private static void Split(MethodAnalysisContext method, ValueTypeStackBufferRecovery.ComposedFill fill, TypeAnalysisContext type)
    {
        var definitions = method.ControlFlowGraph!.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1).ToDictionary(rows => rows.Key, rows => rows.Single());
        var tiles = new List<(Instruction Move, int Offset, int Width)>();
        foreach (var (store, offset, width) in fill.Tiles)
        {
            if (Pieces(store, offset, width) is not [var (firstValue, firstWidth), .. var rest]
                || method.ControlFlowGraph!.Blocks.FirstOrDefault(block => block.Instructions.Contains(store)) is not { } block)
            {
                tiles.Add((store, offset, width));
                continue;
            }

            store.Operands[1] = firstValue;
            method.FrameAccessWidths[(store, 0)] = firstWidth;
            tiles.Add((store, offset, firstWidth));
            var at = block.Instructions.IndexOf(store);
            var ordered = fill.OriginalOrder?.IndexOf(store) ?? -1;
            var next = offset + firstWidth;
            foreach (var (value, pieceWidth) in rest)
            {
                var frame = fill.Offset + next;
                var name = $"stack_{(frame < 0 ? "-" : "")}{System.Math.Abs(frame):X}";
                var slot = new LocalVariable(name, new Register(null, name, 100_000 + method.Locals.Count));
                method.Locals.Add(slot);
                var piece = new Instruction(store.Index, OpCode.Move, slot, value) { Address = store.Address };
                block.Instructions.Insert(++at, piece);
                method.FrameAccessWidths[(piece, 0)] = pieceWidth;
                tiles.Add((piece, next, pieceWidth));
                if (ordered >= 0)
                    fill.OriginalOrder!.Insert(++ordered, piece);
                next += pieceWidth;
            }
        }

        fill.Tiles.Clear();
        fill.Tiles.AddRange(tiles);

        // The value each field the tile covers gets, with the field's width; null where the tile is one field or is not split.
        List<(object Value, int Width)>? Pieces(Instruction store, int offset, int width)
        {
            if (store is not { OpCode: OpCode.Move, Operands: [LocalVariable, var stored] } || MetadataResolver.FindFieldAtOffset(type, offset, false) is not { } first
                || X64CallingConventionResolver.GetValueTypeSize(first.FieldType) is var firstWidth && firstWidth >= width)
                return null;
            if (stored is 0UL && FrameStructFills.OnFields(type, offset, width, 0UL))
            {
                var zeros = new List<(object, int)>();
                for (var next = offset; next < offset + width; next += zeros[^1].Item2)
                    zeros.Add((0UL, X64CallingConventionResolver.GetValueTypeSize(MetadataResolver.FindFieldAtOffset(type, next, false)!.FieldType)));
                return zeros;
            }

            // low | high << 32 over two int fields: the low half is low (or the int it was widened from), the high half is high.
            if (width != 8 || firstWidth != 4 || MetadataResolver.FindFieldAtOffset(type, offset + 4, false) is not { } second
                || !IsInt(first.FieldType) || !IsInt(second.FieldType) || stored is not LocalVariable packed || !definitions.TryGetValue(packed, out var or))
                return null;
            // A number moved in whole (mov rax,200000001h): its low 32 bits are the first int, its high 32 bits the second.
            if (or is { OpCode: OpCode.Move, Operands: [_, ulong number] })
                return [(number & 0xFFFFFFFFUL, 4), (number >> 32, 4)];
            if (or is not { OpCode: OpCode.Or, Operands: [_, LocalVariable left, LocalVariable right] })
                return null;
            foreach (var (shifted, other) in new[] { (left, right), (right, left) })
                if (definitions.TryGetValue(shifted, out var shift) && shift is { OpCode: OpCode.ShiftLeft, Operands: [_, LocalVariable { Type: { } highType } high, var amount] }
                    && amount is 32UL && IsInt(highType) && Low(other) is { } low)
                    return [(low, 4), (high, 4)];
            return null;
        }

        LocalVariable? Low(LocalVariable value)
            => value.Type is { } own && IsInt(own) ? value
                : definitions.TryGetValue(value, out var widened) && widened is { OpCode: OpCode.Move, Operands: [_, LocalVariable { Type: { } from } source] } && IsInt(from) ? source : null;

        static bool IsInt(TypeAnalysisContext candidate) => candidate.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4;
    }

    /// <summary>The one value type of the fill's size that the call ending the fill takes (a parameter or its receiver).</summary>
    private static TypeAnalysisContext? TakenStruct(MethodAnalysisContext method, ValueTypeStackBufferRecovery.ComposedFill fill)
    {
        List<MethodAnalysisContext>? callees = null;
        if (fill.Terminator?.Operands is [MethodAnalysisContext single, ..])
            callees = [single];
        else if (fill.Terminator?.Operands is [ulong target, ..])
            method.AppContext.MethodsByAddress.TryGetValue(target, out callees);
        var types = (callees ?? [])
            .SelectMany(callee => callee.Parameters.Select(parameter => parameter.ParameterType)
                .Append(callee is { IsStatic: false, DeclaringType.IsValueType: true } ? callee.DeclaringType : null))
            .OfType<TypeAnalysisContext>()
            .Where(type => type.IsValueType && X64CallingConventionResolver.GetValueTypeSize(type) == fill.Size)
            .DistinctBy(type => type.FullName).ToList();
        return types is [var only] ? only : null;
    }

    private static bool IsIntegral(TypeAnalysisContext type)
        => type.IsEnumType || type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
            or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2
            or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8;
}
