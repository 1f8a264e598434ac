using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers source-level comparisons from sign-bit extraction when every use is a predicate. <c>(uint)value &gt;&gt; 31</c>
/// is exactly <c>value &lt; 0</c> when such bit is used only as a Boolean condition; non-predicate users retain the shift.
/// </summary>
public static class SignBitComparisonRecovery
{
    /// <summary>Run over one method's control flow graph.</summary>
    public static void Run(MethodAnalysisContext method)
        => Run(method.ControlFlowGraph);

    /// <summary>Run over an already-formed graph.</summary>
    public static void Run(ISILControlFlowGraph graph)
    {
        var instructions = graph.Instructions;
        var uses = new Dictionary<global::Cpp2IL.Core.ISIL.LocalVariable, List<Instruction>>();
        foreach (var instruction in instructions)
        {
            foreach (var source in instruction.Sources)
                if (source is global::Cpp2IL.Core.ISIL.LocalVariable local)
                    (uses.TryGetValue(local, out var existing) ? existing : uses[local] = []).Add(instruction);
        }

        foreach (var producer in instructions)
        {
            if (producer.OpCode != OpCode.ShiftRight || !producer.Unsigned || producer.Operands.Count != 3)
                continue;
            if (producer.Operands[0] is not global::Cpp2IL.Core.ISIL.LocalVariable bit || !IsConstant(producer.Operands[2], 31) ||
                !IsSignedInt32(producer.Operands[1]) || IsFloatingPoint(bit.Type) ||
                !uses.TryGetValue(bit, out var bitUses) || bitUses.Count == 0)
                continue;

            var predicatesOnly = true;
            foreach (var use in bitUses)
                predicatesOnly &= ReadsAsTruthValue(use, bit);
            if (!predicatesOnly)
                continue;

            var source = producer.Operands[1];
            producer.OpCode = OpCode.CheckLess;
            producer.Operands = [bit, source, 0];
            producer.Unsigned = false;

            // Each use that compares the bit against a constant becomes a direct sign test of the source.
            foreach (var use in bitUses)
                if (Negation(use, bit) is { } negated)
                {
                    use.OpCode = negated ? OpCode.CheckGreaterOrEqual : OpCode.CheckLess;
                    use.Operands = [use.Operands[0], source, 0];
                    use.Unsigned = false;
                }
        }
    }

    /// <summary>Whether this instruction consumes the bit as a condition, independent of value materialization.</summary>
    private static bool ReadsAsTruthValue(Instruction use, global::Cpp2IL.Core.ISIL.LocalVariable bit)
        => use.OpCode is OpCode.Return or OpCode.ConditionalJump or OpCode.CheckEqual or OpCode.CheckGreater
            or OpCode.CheckLess or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual ||
           use.OpCode == OpCode.Xor && Negation(use, bit) != null;

    /// <summary>
    /// Whether <paramref name="use"/> tests the bit against a constant: true when it is true for a clear bit,
    /// false when it is true for a set bit, null otherwise.
    /// </summary>
    private static bool? Negation(Instruction use, global::Cpp2IL.Core.ISIL.LocalVariable bit)
    {
        if (use.Operands.Count != 3 || use.Operands[0] is not global::Cpp2IL.Core.ISIL.LocalVariable)
            return null;
        var other = use.Operands[1] == bit ? use.Operands[2] : use.Operands[2] == bit ? use.Operands[1] : null;
        if (other == null || !Simplifier.TryGetComparableConstant(other, out var constant))
            return null;
        return use.OpCode switch
        {
            OpCode.Xor when constant == 1 => true,
            OpCode.CheckEqual when constant == 1 => false,
            OpCode.CheckEqual when constant == 0 => true,
            OpCode.CheckNotEqual when constant == 1 => true,
            OpCode.CheckNotEqual when constant == 0 => false,
            _ => null
        };
    }

    private static bool IsFloatingPoint(TypeAnalysisContext? type)
        => type?.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;

    private static bool IsConstant(object? operand, int expected)
        => Simplifier.TryGetComparableConstant(operand, out var value) && value == expected;

    /// <summary>Signed 32-bit integer source: an int32 typed local or field, or an enum whose underlying type is int32.</summary>
    private static bool IsSignedInt32(object? operand)
    {
        var type = operand switch
        {
            global::Cpp2IL.Core.ISIL.LocalVariable local => local.Type,
            global::Cpp2IL.Core.ISIL.FieldReference field => field.Field.FieldType,
            _ => null,
        };
        if (type == null)
            return false;
        if (type.Type == Il2CppTypeEnum.IL2CPP_TYPE_ENUM)
        {
            try { type = type.EnumUnderlyingType; }
            catch { return false; }
        }
        return type?.Type == Il2CppTypeEnum.IL2CPP_TYPE_I4;
    }
}
