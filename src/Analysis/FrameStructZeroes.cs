using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A struct zeroed in the frame, then one field stored, its address passed for a by-value parameter (<c>xorps xmm0,xmm0;
/// movups [rsp+20h],xmm0; mov [rsp+24h],ecx; lea rcx,[rsp+20h]; call Sum</c>, or zeroed by a zeroed register:
/// <c>xor eax,eax; mov [rsp+20h],rax; mov [rsp+28h],rax</c>). The field store lands inside a zero over several fields,
/// and the fill surveys take no store another overlaps, so the struct passed was one nothing set. Here each such zero
/// becomes one zero store per field and the zero of a field a later store covers is dropped, so the stores tile the
/// struct field by field for <see cref="FrameStructFills"/>. Where a later store covers part of a field, none is changed.
/// </summary>
public static class FrameStructZeroes
{
    public static void Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph!;
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1).ToDictionary(rows => rows.Key, rows => rows.Single());
        foreach (var (block, _, at, start, type, size) in FrameStructFills.TakenStructs(method))
            Split(method, block.Instructions, at, start, size, type, definitions);
    }

    private static void Split(MethodAnalysisContext method, List<Instruction> rows, int at, int start, int size, TypeAnalysisContext type,
        Dictionary<LocalVariable, Instruction> definitions)
    {
        // The stores into the struct on the straight line before the call, the latest first.
        var stores = new List<(Instruction Row, int Offset, int Width)>();
        for (var i = at - 1; i >= 0 && !rows[i].IsCall; i--)
            if (rows[i] is { OpCode: OpCode.Move, Operands: [LocalVariable slot, _] } row && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset)
                && offset >= start && offset < start + size)
                stores.Add((row, offset, method.FrameAccessWidths.GetValueOrDefault((row, 0))));

        // Each zero a later store overlaps: the fields it covers that no later store covers.
        var plan = new List<(Instruction Row, int Offset, List<(int Offset, int Width)> Kept)>();
        for (var k = 0; k < stores.Count; k++)
        {
            var (row, offset, width) = stores[k];
            var later = stores.Take(k).ToList();
            if (!later.Any(store => store.Offset < offset + width && offset < store.Offset + store.Width))
                continue;
            if (width <= 0 || offset + width > start + size || !IsZero(row.Operands[1], definitions) || !FrameStructFills.OnFields(type, offset - start, width, 0UL))
                return;
            var fields = new List<(int Offset, int Width)>();
            for (var next = offset; next < offset + width; next += fields[^1].Width)
                fields.Add((next, X64CallingConventionResolver.GetValueTypeSize(MetadataResolver.FindFieldAtOffset(type, next - start, false)!.FieldType)));
            if (fields.Any(field => later.Any(store => store.Offset < field.Offset + field.Width && field.Offset < store.Offset + store.Width
                    && (store.Offset != field.Offset || store.Width != field.Width)))
                || later.Any(store => store.Offset == offset)
                    && method.ControlFlowGraph!.Instructions.Any(other => other != row && other.Operands.Any(operand => operand == row.Destination
                        || operand is AddressOfOperand { Value: var addressed } && addressed == row.Destination)))
                return;
            plan.Add((row, offset, fields.Where(field => !later.Any(store => store.Offset == field.Offset)).ToList()));
        }

        // A zeroed register stored over the struct (xor eax,eax) is the number zero, as the zero of an xmm is.
        foreach (var (row, _, _) in plan.Count == 0 ? [] : stores.Where(store => IsZero(store.Row.Operands[1], definitions)))
            row.Operands[1] = 0UL;
        foreach (var (row, first, kept) in plan)
        {
            var index = rows.IndexOf(row);
            var pieces = new List<Instruction>();
            foreach (var (offset, width) in kept)
            {
                var piece = row;
                if (offset != first)
                {
                    var name = $"stack_{(offset < 0 ? "-" : "")}{System.Math.Abs(offset):X}";
                    var slot = new LocalVariable(name, new Register(null, name, 100_000 + method.Locals.Count));
                    method.Locals.Add(slot);
                    piece = new Instruction(row.Index, OpCode.Move, slot, 0UL) { Address = row.Address };
                }
                piece.Operands[1] = 0UL;
                method.FrameAccessWidths[(piece, 0)] = width;
                pieces.Add(piece);
            }
            rows.RemoveAt(index);
            rows.InsertRange(index, pieces);
        }
    }

    private static bool IsZero(object? value, Dictionary<LocalVariable, Instruction> definitions)
        => value is 0UL || value is LocalVariable local && definitions.TryGetValue(local, out var definition) && definition is { OpCode: OpCode.Move, Operands: [_, 0UL] };
}
