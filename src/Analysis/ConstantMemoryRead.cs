using Cpp2IL.Core.ISIL;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognises constant memory operands of 1, 2, 4 or 8 bytes whose address
/// lies in the binary's read-only data.
/// </summary>
public static class ConstantMemoryRead
{
    public static bool IsNameable(object? operand, Il2CppBinary binary) =>
        operand is MemoryOperand memory && IsNameable(memory, binary);

    public static bool IsNameable(MemoryOperand memory, Il2CppBinary binary) =>
        memory is { IsConstant: true, ValueSize: 1 or 2 or 4 or 8 } &&
        binary.IsInReadOnlyData((ulong)memory.Addend, memory.ValueSize);
}
