using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class UnsafeRefAliasing
{
    /// <summary>
    /// The local that <paramref name="instruction"/> writes as a whole through its address: a destination
    /// <c>[&amp;local + 0]</c> with no index. Null when the destination is not such an exact alias.
    /// </summary>
    public static LocalVariable? ExtractExactLocalAlias(Instruction instruction)
        => instruction.Operands.Count > 0 && instruction.Operands[0] is MemoryOperand
        {
            Base: AddressOfOperand { Value: LocalVariable local },
            Index: null,
            Scale: 0,
            Addend: 0
        }
            ? local
            : null;
}
