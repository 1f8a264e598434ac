using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Types the frame slots whose addresses an inlined import call (an icall or P/Invoke wrapper lowered to a call of
/// the managed method) passes for its by-ref parameters: an untyped slot takes the parameter's element type, so the
/// emitted call addresses a slot of the right type.
/// </summary>
internal static class ImportByRefSlotTyping
{
    internal static void Run(List<Instruction> instructions, Dictionary<(Instruction Instruction, int Slot), int> frameAccessWidths, MethodAnalysisContext method)
    {
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;

        foreach (var instruction in instructions)
        {
            if (!instruction.InlinedImport || instruction.OpCode is not (OpCode.Call or OpCode.CallVoid) ||
                instruction.Operands.Count == 0 || instruction.Operands[0] is not MethodAnalysisContext target)
                continue;

            var first = (instruction.OpCode == OpCode.Call ? 2 : 1) + (target.IsStatic ? 0 : 1);
            for (var parameter = 0; parameter < target.Parameters.Count; parameter++)
            {
                var operandIndex = first + parameter;
                if (operandIndex >= instruction.Operands.Count)
                    break;

                if (target.Parameters[parameter].ParameterType is not ByRefTypeAnalysisContext { ElementType: { } element } ||
                    instruction.Operands[operandIndex] is not AddressOfOperand { Value: LocalVariable { Type: null } slot } ||
                    !slot.Register.Name.StartsWith("stack_", StringComparison.Ordinal))
                    continue;

                // A width recorded for the argument must be the element's.
                if (frameAccessWidths.TryGetValue((instruction, operandIndex), out var width) && width > 0 &&
                    width != MetadataResolver.EstimateStructSize(element, pointerSize))
                    continue;

                slot.Type = element;
            }
        }
    }
}
