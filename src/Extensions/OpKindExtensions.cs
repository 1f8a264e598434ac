/*
 * Adds an immediate-operand test on Iced's OpKind: true for every immediate kind, sign-extended or not.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Extensions;

internal static class OpKindExtensions
{
    public static bool IsImmediate(this OpKind kind)
        => kind is OpKind.Immediate8 or OpKind.Immediate8_2nd or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64
            or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64;
}
