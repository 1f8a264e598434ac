using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A struct parameter (passed by address) or an object's struct field copied whole into the frame (<c>movups xmm0, [rcx];
/// movups [rsp], xmm0</c>) and a field then read back from the copy (<c>mov rax, [rsp+8]</c>). <see cref="FrameRegionMemberAliasing"/>
/// reads such a read as the field of the copy's local where the wide store has the struct's type and the read its width;
/// here the load of the whole value becomes the parameter itself (so the copy has its type), a read that the propagation
/// moved off its recorded width gets it back, a narrower read at the copy's start becomes its leading field, and the store
/// is returned to be spared from liveness until the aliasing claims it.
/// </summary>
public static class FrameStructCopies
{
    public static List<Instruction> Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph!;
        var widths = method.FrameAccessWidths;
        var rows = graph.Blocks.SelectMany(block => block.Instructions).ToList();
        var definitions = rows.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
        var stores = new List<Instruction>();
        foreach (var store in rows)
        {
            if (store is not { OpCode: OpCode.Move, Operands: [LocalVariable copy, LocalVariable loaded] }
                || !ValueTypeStackBufferRecovery.TryGetStackOffset(copy, out var start)
                || widths.GetValueOrDefault((store, 0)) is var size && size <= 8
                || !definitions.TryGetValue(loaded, out var load)
                || load switch
                {
                    { OpCode: OpCode.Move, Operands: [_, MemoryOperand { Base: LocalVariable { ParameterIndex: >= 0 } parameter, Index: null, Addend: 0 } memory] }
                        when memory.ValueSize == size && parameter.ParameterIndex < method.Parameters.Count => method.Parameters[parameter.ParameterIndex].ParameterType,
                    { OpCode: OpCode.Move, Operands: [_, FieldReference { Field.FieldType: var fieldType }] } => fieldType,
                    _ => null,
                } is not { IsValueType: true } type
                || X64CallingConventionResolver.GetValueTypeSize(type) != size)
                continue;

            // The reads strictly inside the copy, each by the one width its slot is read with.
            var inside = rows.SelectMany(row => row.Operands.Select((operand, index) => (row, index, operand)))
                .Where(read => read.index != read.row.DestinationIndex && read.row.OpCode != OpCode.Phi
                    && read.operand is LocalVariable slot && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset)
                    && offset > start && offset < start + size)
                .ToList();
            var restored = false;
            foreach (var group in inside.GroupBy(read => (LocalVariable)read.operand))
            {
                var known = group.Select(read => widths.GetValueOrDefault((read.row, read.index))).Where(width => width > 0).Distinct().ToList();
                if (known is not [var width])
                    continue;
                foreach (var read in group)
                    widths[(read.row, read.index)] = width;
                restored = true;
            }

            // A read at the copy's start narrower than it (which the propagation moved onto the loaded value) is its leading field.
            var leading = rows.SelectMany(row => row.Operands.Select((operand, index) => (row, index, operand)))
                .Where(read => read.index != read.row.DestinationIndex && read.row.OpCode != OpCode.Phi && (read.operand == copy || read.operand == loaded)
                    && widths.GetValueOrDefault((read.row, read.index)) is > 0 and var width && width < size)
                .Select(read => (read.row, read.index, path: EscapedFrameSlotAliasing.MemberPathAt(type, 0, widths[(read.row, read.index)], method)))
                .Where(read => read.path is { Count: > 0 } path && EscapedFrameSlotAliasing.Spellable(path, method))
                .ToList();
            if (!restored && leading.Count == 0)
                continue;
            foreach (var (row, index, path) in leading)
            {
                FieldReference? field = null;
                foreach (var step in path!)
                    field = new FieldReference(step, copy, 0, field);
                field!.ResolvedAgainst = type;
                row.Operands[index] = field;
            }
            if (load.Operands[1] is MemoryOperand { Base: LocalVariable byAddress })
                load.Operands[1] = byAddress;
            loaded.Type = copy.Type = type;
            stores.Add(store);
        }

        return stores;
    }
}
