using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A struct boxed from the frame (<c>il2cpp_value_box(klass, &amp;buffer)</c>) whose fields were stored one by one into the
/// buffer just before the box. <see cref="BoxedValueRecovery"/> pins the store that last wrote the boxed slot and takes it
/// only as a whole value of the boxed class; here the field stores become stores into one local of that class, which is
/// then what the slot holds, so the pinned store is the whole struct.
/// </summary>
public static class FrameStructBoxes
{
    private static readonly HashSet<string> BoxHelpers = ["il2cpp_value_box", "il2cpp_vm_object_box"];

    public static void Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph!;
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1).ToDictionary(rows => rows.Key, rows => rows.Single());
        foreach (var block in graph.Blocks)
            for (var at = 0; at < block.Instructions.Count; at++)
            {
                if (block.Instructions[at] is not { OpCode: OpCode.Call, Operands: [string helper, LocalVariable, var klass, var address] } call
                    || !BoxHelpers.Contains(helper)
                    || Follow(klass, definitions) is not TypeAnalysisContext type
                    || Follow(address, definitions) is not AddressOfOperand { Value: LocalVariable slot }
                    || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var start))
                    continue;
                if (type is RuntimeClassTypeAnalysisContext runtimeClass)
                    type = runtimeClass.RepresentedType;
                var fields = type.Fields.Where(field => !field.IsStatic).ToList();
                if (!type.IsValueType || type.IsEnumType || type is GenericInstanceTypeAnalysisContext || type.GenericParameters.Count != 0
                    || fields.Count < 2 || Stores(method, block.Instructions, at, start, X64CallingConventionResolver.GetValueTypeSize(type)) is not { } stores
                    || stores.Count != fields.Count
                    || !fields.All(field => stores.TryGetValue(start + field.Offset, out var store)
                        && method.FrameAccessWidths.GetValueOrDefault((store, 0)) == X64CallingConventionResolver.GetValueTypeSize(field.FieldType)
                        && store.Operands[1] is LocalVariable { Type: { } stored } && stored.FullName == field.FieldType.FullName))
                    continue;

                var boxed = new LocalVariable("boxed", new Register(null, $"boxed_{call.Address:X}", -1), type);
                method.Locals.Add(boxed);
                foreach (var field in fields)
                    stores[start + field.Offset].Operands[0] = new FieldReference(field, boxed, field.Offset, null) { ResolvedAgainst = type };
                slot.Type = type;
                block.Instructions.Insert(at, new Instruction(call.Index, OpCode.Move, slot, boxed) { Address = call.Address });
                at++;
            }
    }

    /// <summary>
    /// The stores into the frame range [start, start + size) in the straight line before the call, by offset; null where
    /// the range is read or written otherwise in between, or a store overlaps another.
    /// </summary>
    internal static Dictionary<int, Instruction>? Stores(MethodAnalysisContext method, List<Instruction> rows, int call, int start, int size)
    {
        var stores = new Dictionary<int, Instruction>();
        for (var i = call - 1; i >= 0; i--)
        {
            var row = rows[i];
            if (row.IsCall)
                break;
            if (row is { OpCode: OpCode.Move, Destination: LocalVariable destination } && ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset)
                && offset >= start && offset < start + size)
            {
                var width = method.FrameAccessWidths.GetValueOrDefault((row, 0));
                if (width <= 0 || offset + width > start + size || stores.Any(other => other.Key < offset + width && offset < other.Key + method.FrameAccessWidths.GetValueOrDefault((other.Value, 0))))
                    return null;
                stores[offset] = row;
            }
        }

        return stores;
    }

    private static object? Follow(object? operand, Dictionary<LocalVariable, Instruction> definitions)
    {
        for (var seen = new HashSet<LocalVariable>(); operand is LocalVariable local && seen.Add(local)
             && definitions.TryGetValue(local, out var definition) && definition is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null };)
            operand = definition.Operands[1];
        return operand;
    }
}
