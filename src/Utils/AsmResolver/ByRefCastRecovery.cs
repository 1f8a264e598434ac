using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class ByRefCastRecovery
{
    /// <summary>
    /// The indirect load for a pointer read of <paramref name="valueSize"/> bytes whose type nothing else decided:
    /// a native integer for pointer-wide reads, and the unsigned (or, for 4 and 8 bytes, signed) integer of that width
    /// otherwise. Null for other widths, which no single indirect load reads.
    /// </summary>
    public static CilOpCode? PointerFallbackUnpack(ref int valueSize, int pointerSize)
    {
        if (valueSize == pointerSize)
            return CilOpCodes.Ldind_I;

        return valueSize switch
        {
            1 => CilOpCodes.Ldind_U1,
            2 => CilOpCodes.Ldind_U2,
            4 => CilOpCodes.Ldind_I4,
            8 => CilOpCodes.Ldind_I8,
            _ => null
        };
    }
}
