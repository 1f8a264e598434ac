/*
 * Rewrites comparison instructions of a control flow graph in place and reports whether any
 * instruction changed. Each instruction is tested once, in graph order, against two rewrites that
 * never both apply: an unsigned greater-than against zero becomes not-equal, otherwise a literal
 * on the left of a floating comparison is swapped to the right with the opcode mirrored.
 */
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Canonicalises relational comparisons
/// An unsigned greater-than test of a 32 or 64 bit integer against zero becomes a not-equal test
/// A literal compared against a floating value is moved to the right with the comparison mirrored
/// </summary>
public static class RelationalConstantCanonicalisation
{
    public static bool Run(MethodAnalysisContext method) => Run(method.ControlFlowGraph);

    public static bool Run(ISILControlFlowGraph graph)
    {
        var changed = false;
        foreach (var instruction in graph.Instructions)
        {
            // For an unsigned value, x > 0 holds exactly when x != 0: x = 0 is false under both
            // and every other x is true under both. The constant must be a boxed int, uint, long
            // or ulong zero, so a zero of another boxed type does not match.
            if (instruction is { OpCode: OpCode.CheckGreater, Unsigned: true, Operands: [_, LocalVariable { Type: { Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 } }, var zeroConstant] }
                && zeroConstant is 0 or 0u or 0L or 0UL)
            {
                instruction.OpCode = OpCode.CheckNotEqual;
                instruction.Unsigned = false;
                changed = true;
            }
            else if (instruction.Operands.Count == 3
                && Mirror(instruction.OpCode) is { } swapped
                && IsLiteral(instruction.Operands[1]) && IsFloatingValue(instruction.Operands[2]))
            {
                (instruction.Operands[1], instruction.Operands[2]) = (instruction.Operands[2], instruction.Operands[1]);
                // The mirror keeps the meaning: 1.5 < f becomes f > 1.5, whereas swapping alone
                // would invert the test.
                instruction.OpCode = swapped;
                changed = true;
            }
        }
        return changed;
    }

    private static OpCode? Mirror(OpCode opcode) => opcode switch
    {
        OpCode.CheckGreater => OpCode.CheckLess,
        OpCode.CheckLess => OpCode.CheckGreater,
        OpCode.CheckGreaterOrEqual => OpCode.CheckLessOrEqual,
        OpCode.CheckLessOrEqual => OpCode.CheckGreaterOrEqual,
        _ => null
    };

    /// <summary>
    /// Integer literals are not counted, so an integer constant on the left stays where it is.
    /// </summary>
    private static bool IsLiteral(object? operand) => operand is float or double or MemoryOperand { IsConstant: true };

    private static bool IsFloatingValue(object? operand) =>
        operand is LocalVariable { Type: { Type: Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8 } };
}
