using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers only the reference payload of a single-field value type from one comparison against zero.
/// </summary>
internal static class SingleReferenceComparisonRecovery
{
    internal static bool Run(List<Instruction> instructions, int pointerSize)
    {
        var changed = false;
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || instruction.Operands.Count != 3)
                continue;

            for (var operand = 1; operand <= 2; operand++)
            {
                if (!IsZero(instruction.Operands[3 - operand]) || instruction.Operands[operand] is not FieldReference { Access: { Item2: var width } access } field || width != pointerSize || FindPayload(field.Field.FieldType, pointerSize) is not { } payload)
                    continue;

                // Value types cannot have base types. The pointer-width read at offset zero is therefore the
                // payload; keeping the original parent preserves the native address and comparison operator.
                instruction.Operands[operand] = new FieldReference(payload, field.Local, field.Offset, field)
                {
                    // Reading a pointer-sized payload keeps the same reference semantics; keep its provenance so
                    // offset mapping still sees it as the outer instance field, and the generation so later
                    // tightening still applies.
                    Origin = field.Origin,
                    NativeWidth = field.NativeWidth,
                    ResolvedAgainst = field.ResolvedAgainst,
                    Generation = field.Generation
                };
                changed = true;
            }
        }
        return changed;
    }

    internal static FieldAnalysisContext? FindPayload(TypeAnalysisContext owner, int pointerSize)
    {
        if (pointerSize is not (4 or 8) || !owner.IsValueType || owner is GenericInstanceTypeAnalysisContext || owner.GenericParameters.Count != 0 || !GenericFieldLayout.TryGetInlineSizeAndAlignment(owner, pointerSize, 0, false, out var size, out _) || size != pointerSize)
            return null;

        if (owner.Fields.Where(static f => !f.IsStatic).ToArray() is not { Length: 1 } instanceFields || instanceFields[0] is not { BackingData: { } } payload || payload.Offset != 0)
            return null;
        var type = payload.FieldType;
        return type.IsValueType || type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext || type.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR ? null : payload;
    }

    private static bool IsZero(object value) => value switch
    {
        int i => i == 0,
        long l => l == 0,
        uint u => u == 0,
        ulong u => u == 0,
        _ => false
    };
}
