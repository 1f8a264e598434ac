/*
 * Reorders a body shaped `test; brtrue L; fallback; ret; L: ...; callvirt; ret` so that the call
 * arm directly follows the branch and the fallback, with its ret, moves to the end. Run returns
 * false before rewriting anything unless every shape and type guard holds.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Inverts the conditional branch of a typed result with one ordinary terminal return, so the
/// terminal call arm precedes the fallback arm.
/// </summary>
internal static class ReferenceResultArmSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        var result = body.Owner?.Signature?.ReturnType;
        if (result is null ||
            body.ExceptionHandlers.Count != 0 ||
            body.Instructions.Any(row => row.OpCode.Code == CilCode.Jmp))
            return false;

        var rows = body.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
        var at = Array.FindIndex(rows, row => row.OpCode.FlowControl == CilFlowControl.ConditionalBranch);
        // The branch must skip exactly the fallback row and its ret. The body must end in a
        // callvirt that returns the method's own type. at + 5 < Length leaves at least one
        // call-arm row before that callvirt.
        if (at < 1 ||
            at + 5 >= rows.Length ||
            rows[at].OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S) ||
            rows[at].Operand is not CilInstructionLabel { Instruction: { } target } ||
            target != rows[at + 3] ||
            rows[at + 2].OpCode.Code != CilCode.Ret ||
            rows[^1].OpCode.Code != CilCode.Ret ||
            rows[^2].OpCode.Code != CilCode.Callvirt ||
            rows[^2].Operand is not IMethodDescriptor
            {
                Signature: { } mergeSignature
            } ||
            !SignatureComparer.Default.Equals(mergeSignature.ReturnType, result))
            return false;

        // Apart from the branch and both rets, every row must be a call or fall through, so no
        // other jump can enter either arm.
        if (rows.Where((_, i) => i != at && i != at + 2 && i != rows.Length - 1)
            .Any(row => row.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)))
            return false;

        var fallback = rows[at + 1];
        var supported =
            fallback.IsLdarg() && SignatureComparer.Default.Equals(fallback.GetParameter(body.Owner.Parameters).ParameterType, result) ||
            result.ElementType == ElementType.Boolean && fallback.IsLdcI4() && fallback.GetLdcI4Constant() == 0;
        // Condition is given the branch's index in the full instruction list, because rows has no
        // nops and its indexes differ.
        if (!supported || !TerminalArmSpelling.Condition(body, Array.IndexOf(body.Instructions.ToArray(), rows[at]), 1, out var condition))
            return false;

        var terminal = condition.LastOrDefault()?.Operand;
        TypeSignature? tested = terminal switch
        {
            IFieldDescriptor { Signature: { } field } when condition[^1].OpCode.Code == CilCode.Ldfld => field.FieldType,
            IMethodDescriptor { Signature: { } method } when condition[^1].OpCode.Code is CilCode.Callvirt or CilCode.Call => method.ReturnType,
            _ => null,
        };
        // rows.Length - at - 5 counts the call-arm rows before the final callvirt and ret. The
        // condition must fit in them and match them row by row, starting at the branch target.
        if (tested is null ||
            tested.IsValueType ||
            rows.Length - at - 5 < condition.Length ||
            !condition.Zip(rows.Skip(at + 3), (a, b) => TerminalArmSpelling.SameRead(body, a, b)).All(x => x)) return false;

        // With at = 2 and nine rows, the order 0..8 becomes 0,1,2,5,6,7,8,3,4, and the branch
        // becomes brfalse to row 3. Dropped nops stay gone, because the body is refilled from
        // rows.
        rows[at].OpCode = CilOpCodes.Brfalse;
        rows[at].Operand = fallback.CreateLabel();
        body.Instructions.Clear();
        foreach (var row in rows.Take(at + 1).Concat(rows.Skip(at + 3)).Concat(rows.Skip(at + 1).Take(2)))
            body.Instructions.Add(row);
        return true;
    }
}
