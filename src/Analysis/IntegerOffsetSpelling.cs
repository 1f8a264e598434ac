/*
 * Rewrites an addition of a negative integer constant into a subtraction of its positive
 * counterpart, inside a comparison that TerminalArmSpelling.Condition and
 * TerminalReturnGuardSpelling.ComparisonKind both accept. Run scans every add, uses
 * NominalIntegerRead to refuse comparisons whose prefix reads a struct-typed value, and reports
 * whether any instruction changed.
 */
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class IntegerOffsetSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        // Bodies with no owner, any exception handler or any prefix opcode are left untouched.
        if (body.Owner == null || body.ExceptionHandlers.Count != 0 || body.Instructions.Any(r => r.OpCode.OpCodeType == CilOpCodeType.Prefix))
            return false;

        var rewritten = false;
        var rows = body.Instructions;
        for (var at = 1; at < rows.Count; at++)
        {
            if (rows[at].OpCode.Code == CilCode.Add &&
                TerminalArmSpelling.Condition(body, at, 2, out var prefix) &&
                TerminalReturnGuardSpelling.ComparisonKind(body, prefix, out _) &&
                !prefix.Any(r => NominalIntegerRead(body, r)) &&
                rows[at - 1].IsLdcI4())
            {
                var negated = rows[at - 1].GetLdcI4Constant();
                // For example ldc.i4 -5; add becomes ldc.i4 5; sub. int.MinValue is excluded
                // because negating it overflows back to itself. The pattern is also skipped when
                // any label is not an instruction label or targets the add or a prefix instruction
                // after the first.
                if (negated < 0 && negated != int.MinValue &&
                    !rows.Any(r => TerminalArmSpelling.Labels(r).Any(l =>
                        l is not CilInstructionLabel il || prefix.Skip(1).Any(p => il.Instruction == p) || il.Instruction == rows[at])))
                {
                    rows[at - 1].OpCode = CilOpCodes.Ldc_I4;
                    rows[at - 1].Operand = -negated;
                    rows[at].OpCode = CilOpCodes.Sub;
                    rewritten = true;
                }
            }
        }

        return rewritten;
    }

    private static bool NominalIntegerRead(CilMethodBody body, CilInstruction row)
    {
        TypeSignature? type = row.IsLdarg() ? row.GetParameter(body.Owner!.Parameters).ParameterType :
            row.IsLdloc() ? row.GetLocalVariable(body.LocalVariables).VariableType :
            row.OpCode.Code is CilCode.Ldfld or CilCode.Ldsfld ? (row.Operand as AsmResolver.DotNet.IFieldDescriptor)?.Signature?.FieldType :
            row.OpCode.Code is CilCode.Call or CilCode.Callvirt ? (row.Operand as AsmResolver.DotNet.IMethodDescriptor)?.Signature?.ReturnType :
            null;
        return type is not null && type.ElementType == ElementType.ValueType;
    }
}
