using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static partial class TerminalReturnGuardSpelling
{
    /// <summary>
    /// The stack kind both compared values share, given the rows that push them: I4 for integers,
    /// R8 for floating values, Object for references. False when either side's kind is unknown or the
    /// two differ.
    /// </summary>
    internal static bool ComparisonKind(CilMethodBody body, CilInstruction[] prefix, out ElementType kind)
    {
        kind = ElementType.None;
        if (prefix.Length == 0)
            return false;

        var at = body.Instructions.IndexOf(prefix[^1]) + 1;
        if (at <= 0)
            return false;

        var (left, right) = CilOperandTyping.ClassifyBinaryOperands(body, at, new HashSet<CilInstruction>());
        if (left != right)
            return false;

        kind = left switch
        {
            CilOperandKind.Integer => ElementType.I4,
            CilOperandKind.Floating => ElementType.R8,
            CilOperandKind.Reference => ElementType.Object,
            _ => ElementType.None
        };
        return kind != ElementType.None;
    }
}
