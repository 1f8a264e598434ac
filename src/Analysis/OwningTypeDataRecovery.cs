using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognises rows that copy an object's owning type data: the class pointer stored in the first
/// pointer-sized cell of every managed object.
/// </summary>
internal static class OwningTypeDataRecovery
{
    /// <summary>
    /// Whether <paramref name="definition"/> loads the class pointer of an object: a plain pointer-sized read of
    /// offset 0 from a local, with no index and no conversion.
    /// </summary>
    internal static bool IsCopyOfOwningTypeData(Instruction definition)
        => definition is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } &&
           definition.Operands is [LocalVariable, MemoryOperand { Base: LocalVariable, Index: null, Addend: 0, ValueSize: 0 or 8 } memory] &&
           !memory.IsRecoveredLane && !memory.IsWholeValueCopy && !memory.IsExactWidthView;
}
