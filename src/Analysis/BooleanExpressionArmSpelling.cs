/*
 * Reorders a bool-returning CIL body shaped as branch to L, ldc.i4 0 or 1, ret, then L with
 * operands, a compare and ret, so that the compare arm falls through and the constant arm comes
 * last behind an inverted branch. Run drops nops, rejects bodies with exception handlers, finds
 * the first conditional branch and checks the shape. It then requires every other row to be a call
 * or straight-line instruction.
 */
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class BooleanExpressionArmSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        if (body.Owner?.Signature?.ReturnType.ElementType != ElementType.Boolean) return false;
        if (body.ExceptionHandlers.Count != 0) return false;

        var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var init = rows.Select((r, i) => (r, i))
            .Where(p => p.r.OpCode.FlowControl == CilFlowControl.ConditionalBranch)
            .ToArray();
        if (init.Length == 0) return false;
        var (c, at) = init.First();

        if (c.Operand is not CilInstructionLabel { Instruction: { } entry }) return false;
        var d = System.Array.FindIndex(rows, r => ReferenceEquals(r, entry));

        // Example: rows ld a, brtrue L (at 1), ldc.i4.0, ret, L: ld b, ld c, ceq, ret give d 4,
        // which is at + 3; an unfound target gives d -1 and fails.
        var doubleFork = at >= 1 && d == at + 3 && d + 2 < rows.Length &&
                         rows[at + 1].IsLdcI4() && rows[at + 1].GetLdcI4Constant() is 0 or 1 &&
                         rows[at + 2].OpCode.Code == CilCode.Ret && rows[^1].OpCode.Code == CilCode.Ret &&
                         rows[^2].OpCode.Code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt
                             or CilCode.Clt_Un;
        if (!doubleFork) return false;

        // Every other row is an operand of the expression: the fork is the whole value.
        if (rows.Where((r, i) => i != at && i != at + 2 && i != rows.Length - 1)
            .Any(r => r.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)))
            return false;

        // When no complement can be formed for this prefix and branch, the body is left unchanged.
        if (!TerminalReturnGuardSpelling.TryComplement(body, rows.Take(at).ToArray(), c.OpCode.Code, out var inverted))
            return false;

        c.OpCode = inverted;
        c.Operand = rows[at + 1].CreateLabel();

        body.Instructions.Clear();
        // Rows are written as the prefix through the branch, then the compare arm from d, then the
        // constant and its ret; nops are not restored. The example becomes ld a, inverted branch,
        // ld b, ld c, ceq, ret, ldc.i4.0, ret.
        foreach (var row in rows.Take(at + 1).Concat(rows.Skip(d)).Concat(rows.Skip(at + 1).Take(2)))
            body.Instructions.Add(row);

        return true;
    }

    /// <summary>
    /// True for a row the compiler made a boolean value and nothing else: a relational/equality
    /// compare, or a call whose return type is bool.
    /// </summary>
    internal static bool BooleanResult(CilInstruction row)
    {
        // Because && binds tighter than ||, a call counts only when its signature returns bool.
        return row.OpCode.Code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un
               || row.OpCode.Code is CilCode.Call or CilCode.Callvirt &&
               row.Operand is AsmResolver.DotNet.IMethodDescriptor { Signature: { } sig }
               && sig.ReturnType.ElementType == ElementType.Boolean;
    }
}
