using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A struct filled field by field in the frame just before the call that takes it (<c>mov [rsp+20h],ecx;
/// mov dword [rsp+24h],2; mov qword [rsp+28h],3; lea rcx,[rsp+20h]; call Sum</c>). The composed-fill survey takes only
/// tiles of one width (the lanes of a record), so it refuses fields of different widths and the stores were lost; a
/// byte field before an int leaves padding the stores skip (<c>mov [rsp+20h],cl; mov dword [rsp+24h],-1</c>).
/// Here the stores become a composed fill of the struct the call takes where each one lands on a field of that
/// struct (or zeroes whole fields), which the composed-fill claim then checks tile by tile against its field.
/// </summary>
public static class FrameStructFills
{
    public static void Survey(MethodAnalysisContext method, List<ValueTypeStackBufferRecovery.ComposedFill> composed)
    {
        foreach (var (block, call, at, start, type, size) in TakenStructs(method))
        {
            if (composed.Any(fill => fill.Offset < start + size && start < fill.Offset + fill.Size)
                || FrameStructBoxes.Stores(method, block.Instructions, at, start, size) is not { Count: >= 2 } stores)
                continue;

            // The stores cover the struct's fields exactly (the padding between them left), each on a field at its width or zeroing whole fields.
            var tiles = new List<(Instruction Move, int Offset, int Width)>();
            var end = 0;
            foreach (var (offset, store) in stores.OrderBy(pair => pair.Key))
            {
                var width = method.FrameAccessWidths.GetValueOrDefault((store, 0));
                if (!Padding(type, end, offset - start) || !OnFields(type, offset - start, width, store.Operands[1]))
                    break;
                tiles.Add((store, offset - start, width));
                end = offset - start + width;
            }
            if (!Padding(type, end, size) || tiles.Count != stores.Count)
                continue;

            var order = tiles.Select(tile => tile.Move).OrderBy(block.Instructions.IndexOf).ToList();
            composed.Add(new ValueTypeStackBufferRecovery.ComposedFill(start, size, tiles, !order.SequenceEqual(tiles.Select(tile => tile.Move)))
            {
                Index = composed.Count,
                Terminator = call,
                OriginalBlock = block,
                OriginalOrder = order
            });
        }
    }

    /// <summary>
    /// Each struct of more than 8 bytes a call takes by value from the frame (its address, or a copy of it, the call's
    /// operand): the block, the call, the call's index, the struct's frame offset, type and size. The call's index is found
    /// again after each one, so the rows before it may change.
    /// </summary>
    internal static IEnumerable<(Block Block, Instruction Call, int At, int Start, TypeAnalysisContext Type, int Size)> TakenStructs(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph!;
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1).ToDictionary(rows => rows.Key, rows => rows.Single());
        foreach (var block in graph.Blocks)
            for (var at = 0; at < block.Instructions.Count; at++)
            {
                var call = block.Instructions[at];
                if (!call.IsCall)
                    continue;
                for (var i = 1; i < call.Operands.Count; i++)
                {
                    var address = call.Operands[i] is LocalVariable pointer && definitions.TryGetValue(pointer, out var definition)
                        ? definition is { OpCode: OpCode.Move, Operands: [_, AddressOfOperand copied] } ? copied : null
                        : call.Operands[i] as AddressOfOperand;
                    if (address?.Value is LocalVariable slot && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var start)
                        && ValueTypeStackBufferRecovery.TryGetExpectedValueType(call, i, out var type) && !type.IsEnumType
                        && X64CallingConventionResolver.GetValueTypeSize(type) is var size and > 8)
                        yield return (block, call, at, start, type, size);
                    at = block.Instructions.IndexOf(call);
                }
            }
    }

    /// <summary>Whether the bytes from <paramref name="from"/> up to <paramref name="to"/> are padding: no field starts there.</summary>
    private static bool Padding(TypeAnalysisContext type, int from, int to)
        => from <= to && Enumerable.Range(from, to - from).All(offset => MetadataResolver.FindFieldAtOffset(type, offset, false) == null);

    /// <summary>Whether the <paramref name="width"/> bytes at <paramref name="offset"/> are one field of that width, or whole fields a zero is stored into.</summary>
    internal static bool OnFields(TypeAnalysisContext type, int offset, int width, object? stored)
    {
        if (MetadataResolver.FindFieldAtOffset(type, offset, false) is not { } field)
            return false;
        var fieldWidth = X64CallingConventionResolver.GetValueTypeSize(field.FieldType);
        return fieldWidth == width || fieldWidth < width && stored is 0UL && OnFields(type, offset + fieldWidth, width - fieldWidth, stored);
    }
}
