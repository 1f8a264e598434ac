using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Which local variables in a method hold a reference read from a field and are then used more than once.
/// </summary>
internal static class SharedFieldReadTiming
{
    /// <summary>
    /// Find every local that is moved from a reference-typed field, is either the base of a pointer or by-ref
    /// computation or is null-checked and then dereferenced, and is read more than once afterwards.
    /// </summary>
    internal static HashSet<LocalVariable>? Find(List<Instruction> instructions)
    {
        // References that feed a pointer or by-ref local.
        HashSet<LocalVariable>? candidates = null;
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode is OpCode.Add or OpCode.Subtract
                && instruction.Destination is LocalVariable { Type: ByRefTypeAnalysisContext or PointerTypeAnalysisContext })
            {
                for (var i = 1; i < instruction.Operands.Count; i++)
                    if (instruction.Operands[i] is LocalVariable operand && Reference(operand.Type))
                        (candidates ??= new()).Add(operand);
            }
        }

        // Every reference that was tested against null.
        HashSet<LocalVariable>? nullCompared = null;
        foreach (var instruction in instructions)
        {
            int first;
            if (instruction.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual)
                first = 1;
            else
                first = instruction.OpCode == OpCode.CompareAndJump && instruction.Operands.Count == 4
                        && instruction.Operands[1] is OpCode compareWith && compareWith is OpCode.CheckEqual or OpCode.CheckNotEqual
                    ? 2
                    : -1;

            if (first < 0 || instruction.Operands.Count != first + 2)
                continue;

            if (instruction.Operands[first] is LocalVariable left && Reference(left.Type) && Zero(instruction.Operands[first + 1]))
                (nullCompared ??= new()).Add(left);
            if (instruction.Operands[first + 1] is LocalVariable right && Reference(right.Type) && Zero(instruction.Operands[first]))
                (nullCompared ??= new()).Add(right);
        }

        // A null-checked reference counts once one of its fields is accessed.
        if (nullCompared != null)
            foreach (var instruction in instructions)
                foreach (var operand in instruction.Operands)
                    if (operand is FieldReference { Local: { } local } && nullCompared.Contains(local))
                        (candidates ??= new()).Add(local);

        if (candidates == null)
            return null;

        Dictionary<LocalVariable, int>? counts = null;
        foreach (var instruction in instructions)
        {
            if (instruction is not { OpCode: OpCode.Move, Operands: { Count: 2 } operands })
                continue;

            if (operands[0] is LocalVariable target && candidates.Contains(target)
                && operands[1] is FieldReference fromField
                && Reference(fromField.Field.FieldType)
                && !fromField.Field.DeclaringType.IsValueType)
                (counts ??= new())[target] = 0;
        }

        if (counts == null)
            return null;

        HashSet<LocalVariable>? shared = null;
        foreach (var instruction in instructions)
        {
            var destination = instruction.Destination;
            var destinationIndex = instruction.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0;
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                var operand = instruction.Operands[i];
                if (i != destinationIndex || operand is not LocalVariable || operand != destination)
                    CountUse(operand);
            }
        }

        return shared;

        // Records one read of each counted local the operand names.
        void CountUse(object? operand)
        {
            switch (operand)
            {
                case LocalVariable local:
                    if (!counts!.TryGetValue(local, out var count))
                        break;
                    if (count == 0)
                        counts[local] = 1;
                    else
                        (shared ??= new()).Add(local);
                    break;
                case FieldReference field:
                    CountUse(field.Local);
                    break;
                case MemoryOperand memory:
                    CountUse(memory.Base);
                    CountUse(memory.Index);
                    break;
                case AddressOfOperand address:
                    CountUse(address.Value);
                    break;
            }
        }
    }

    private static bool Zero(object? value) => value is null or 0 or 0L or 0UL;

    /// <summary>Whether a type is a reference type: a string, class, array, generic instance or object.</summary>
    private static bool Reference(TypeAnalysisContext? type)
    {
        return type is not null && !type.IsValueType && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_STRING
            or Il2CppTypeEnum.IL2CPP_TYPE_CLASS
            or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
            or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
            or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
            or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY;
    }
}
