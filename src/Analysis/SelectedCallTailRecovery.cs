/*
 * Rewrites CIL method bodies that pick one of two string literals under an integer condition and
 * then end with the same call-and-return tail on both paths. Run matches one fixed shape among the
 * non-nop instructions and checks the condition loads and the duplicated tails with Condition,
 * Tail and SameOperand. It then replaces the whole body with a compact branch that leaves the
 * chosen literal on the stack for a single shared call. RunSharedTail instead unifies equal call
 * targets for a while so SharedCallTailSpelling can look for a shareable tail, and puts the
 * original targets back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

internal static class SelectedCallTailRecovery
{
    /// <summary>
    /// Returns true once one candidate has been shared; bodies with exception handlers or fewer
    /// than two ret instructions are left untouched.
    /// </summary>
    internal static bool RunSharedTail(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count != 0 || body.Instructions.Count(row => row.OpCode.Code == CilCode.Ret) < 2)
            return false;

        // Keyed by signature equality, so every call whose target equals an earlier one by
        // SignatureComparer gets that earlier descriptor object as its operand during the search,
        // while calls keeps each original pair for restoring.
        var canonical = new Dictionary<AsmResolver.DotNet.IMethodDescriptor, AsmResolver.DotNet.IMethodDescriptor>(SignatureComparer.Default);
        var calls = new List<(CilInstruction Row, AsmResolver.DotNet.IMethodDescriptor Method)>();
        foreach (var row in body.Instructions)
        {
            if (row.OpCode.Code is not (CilCode.Call or CilCode.Callvirt) || row.Operand is not AsmResolver.DotNet.IMethodDescriptor method)
                continue;
            calls.Add((row, method));
            if (canonical.TryGetValue(method, out var existing))
                row.Operand = existing;
            else
                canonical.Add(method, method);
        }

        try
        {
            foreach (var candidate in SharedCallTailSpelling.FindCandidates(body))
            {
                // Only a candidate whose first instruction loads a local is accepted; the first
                // such one is shared and the search stops.
                if (!body.Instructions[candidate.First].IsLdloc())
                    continue;
                candidate.Share();
                return true;
            }

            return false;
        }
        finally
        {
            // Puts each original target back on every row that is still a call, whether a
            // candidate was shared, none was, or the search threw; rows whose opcode changed
            // meanwhile are skipped.
            foreach (var (row, method) in calls)
                if (row.OpCode.Code is CilCode.Call or CilCode.Callvirt)
                    row.Operand = method;
        }
    }

    /// <summary>
    /// Matches this shape over the non-nop rows: literal, stloc s, integer condition loads,
    /// conditional branch to L, literal, stloc s, then a tail (ldloc s; call; optional stloc r;
    /// ldloc r; ret) repeated identically at L, running to the last row. For example, with one
    /// condition load and a 3-row tail, rows 0 to 5 are the prologue, right is 6 and left is 9, so
    /// the tails cover rows 6 to 8 and 9 to 11.
    /// </summary>
    internal static bool Run(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count != 0 || body.Owner is null)
            return false;
        var rows = body.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
        if (rows.Length < 11 || !Literal(rows[0]) || !rows[1].IsStloc())
            return false;
        // The local must be string-typed, because Tail only accepts a call target that consumes
        // exactly one string.
        var selected = rows[1].GetLocalVariable(body.LocalVariables);
        if (selected.VariableType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.String)
            return false;

        var branch = 2;
        // The first conditional branch after the initial store ends the condition; Condition then
        // checks that every row before it is an integer load feeding exactly that branch.
        while (branch < rows.Length && rows[branch].OpCode.FlowControl != CilFlowControl.ConditionalBranch)
            branch++;
        if (branch >= rows.Length || !Inverse(rows[branch].OpCode.Code, out var inverse) ||
            rows[branch].Operand is not CilInstructionLabel { Instruction: { } alternate } ||
            !Condition(body, rows.Skip(2).Take(branch - 2), rows[branch]) || branch + 2 >= rows.Length || !Literal(rows[branch + 1]) || !rows[branch + 2].IsStloc() || selected != rows[branch + 2].GetLocalVariable(body.LocalVariables))
            return false;
        // left is where the taken branch lands and right is the row after the second store; the
        // fall-through tail is rows right to left-1, and the branch-target tail, which must have
        // the same length, runs from left to the end.
        var left = Array.FindIndex(rows, row => ReferenceEquals(row, alternate));
        var right = branch + 3;
        if (left <= right || rows.Length - left != left - right || !Tail(body, rows, right, left, selected))
            return false;
        // Both tails must match opcode by opcode, with method operands compared by signature and
        // any other operand by reference.
        for (var index = 0; index < left - right; index++)
            if (rows[right + index].OpCode != rows[left + index].OpCode || !SameOperand(rows[right + index].Operand, rows[left + index].Operand))
                return false;
        // The rebuild keeps no labels, so any other branch or switch anywhere in the body, nops
        // included, rejects the rewrite.
        if (body.Instructions.Any(row => !ReferenceEquals(row, rows[branch]) && (row.Operand is ICilLabel || row.Operand is IEnumerable<ICilLabel>)))
            return false;

        // The new body replays the condition loads and jumps on the inverted test to the second
        // literal; otherwise it loads the first literal and jumps past the second, so when the
        // original branch would be taken the first literal stays chosen, and either way one
        // literal sits on the stack right before a single copy of the call.
        var result = new List<CilInstruction>();
        foreach (var row in rows.Skip(2).Take(branch - 2))
        {
            result.Add(Copy(row));
        }

        var compare = new CilInstruction(inverse);
        result.Add(compare);
        result.Add(Copy(rows[0]));
        var branchAlternateLeft = new CilInstruction(CilOpCodes.Br);
        result.Add(branchAlternateLeft);
        var selectedRight = Copy(rows[branch + 1]);
        result.Add(selectedRight);
        var branchAlternateRight = Copy(rows[right + 1]);
        result.Add(branchAlternateRight);
        result.Add(new CilInstruction(CilOpCodes.Ret));
        // Labels are attached only once their targets exist: the inverted test points at the
        // second literal and the unconditional jump points at the shared call.
        compare.Operand = selectedRight.CreateLabel();
        branchAlternateLeft.Operand = branchAlternateRight.CreateLabel();
        body.Instructions.Clear();
        foreach (var row in result)
            body.Instructions.Add(row);
        // Neither the selected local nor the optional result local is referenced any more, since
        // the literal and the call result now travel on the stack.
        body.LocalVariables.Clear();
        return true;
    }

    /// <summary>
    /// Checks that rows start to end-1 form a 3-row tail (ldloc selected; call; ret) or a 5-row
    /// tail with a stloc/ldloc round trip through a second local of the return type. The call must
    /// be non-generic, return the owner's return type and take the string as its only input, either
    /// as an instance method without parameters declared on the local's type or as a static method
    /// with one string parameter.
    /// </summary>
    private static bool Tail(CilMethodBody body, CilInstruction[] rows, int start, int end, CilLocalVariable selected)
    {
        var length = end - start;
        var prefix = length is 3 or 5 && rows[start].IsLdloc() && selected == rows[start].GetLocalVariable(body.LocalVariables) && rows[start + 1].OpCode.Code is CilCode.Call or CilCode.Callvirt;
        if (!prefix || rows[start + 1].Operand is not AsmResolver.DotNet.IMethodDescriptor { Signature: { GenericParameterCount: 0 } signature } || !SignatureComparer.Default.Equals(signature.ReturnType, body.Owner!.Signature!.ReturnType) || rows[end - 1].OpCode.Code != CilCode.Ret)
            return false;
        if (signature.HasThis)
        {
            if (signature.ParameterTypes.Count != 0 || rows[start + 1].Operand is not AsmResolver.DotNet.IMethodDescriptor { DeclaringType: { } declaring } || !SignatureComparer.Default.Equals(declaring, selected.VariableType.ToTypeDefOrRef()))
                return false;
        }
        else if (signature.ParameterTypes.Count != 1 || signature.ParameterTypes[0].ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.String)
        {
            return false;
        }
        if (length == 3)
            return body.LocalVariables.Count == 1;
        return rows[start + 2].IsStloc() && rows[start + 3].IsLdloc() && body.LocalVariables.Count == 2 && rows[start + 2].GetLocalVariable(body.LocalVariables) is { } result && result != selected && result == rows[start + 3].GetLocalVariable(body.LocalVariables) && SignatureComparer.Default.Equals(result.VariableType, signature.ReturnType);
    }

    /// <summary>
    /// Accepts only ldc.i4 loads and ldarg loads of int32 parameters, and requires their number to
    /// equal what the branch pops, for example two for blt and one for brtrue.
    /// </summary>
    private static bool Condition(CilMethodBody body, IEnumerable<CilInstruction> rows, CilInstruction branch)
    {
        var count = 0;
        foreach (var row in rows)
        {
            if (row.IsLdcI4())
                count++;
            else if (row.IsLdarg() && row.GetParameter(body.Owner!.Parameters).ParameterType.ElementType == AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4)
                count++;
            else return false;
        }
        return count == CilInstructionExtensions.GetStackPopCount(branch, body);
    }

    private static bool Literal(CilInstruction row) => row.OpCode.Code is CilCode.Ldnull or CilCode.Ldstr;

    private static bool SameOperand(object? first, object? second) => ReferenceEquals(first, second) ||
                                                                      (first is AsmResolver.DotNet.IMethodDescriptor left && second is AsmResolver.DotNet.IMethodDescriptor right && SignatureComparer.Default.Equals(left, right));

    /// <summary>
    /// Builds a fresh instruction with the same opcode and operand, so the rebuilt body shares no
    /// instruction objects with the old one.
    /// </summary>
    private static CilInstruction Copy(CilInstruction row) => new(row.OpCode, row.Operand);

    /// <summary>
    /// Maps each conditional branch, short or long form, to the long-form branch with the opposite
    /// outcome; any other opcode yields the default value and false, which makes Run reject the
    /// body.
    /// </summary>
    private static bool Inverse(CilCode code, out CilOpCode inverse)
    {
        inverse = code switch
        {
            CilCode.Bge or CilCode.Bge_S => CilOpCodes.Blt,
            CilCode.Blt or CilCode.Blt_S => CilOpCodes.Bge,
            CilCode.Bgt or CilCode.Bgt_S => CilOpCodes.Ble,
            CilCode.Ble or CilCode.Ble_S => CilOpCodes.Bgt,
            CilCode.Bge_Un or CilCode.Bge_Un_S => CilOpCodes.Blt_Un,
            CilCode.Blt_Un or CilCode.Blt_Un_S => CilOpCodes.Bge_Un,
            CilCode.Bgt_Un or CilCode.Bgt_Un_S => CilOpCodes.Ble_Un,
            CilCode.Ble_Un or CilCode.Ble_Un_S => CilOpCodes.Bgt_Un,
            CilCode.Beq or CilCode.Beq_S => CilOpCodes.Bne_Un,
            CilCode.Bne_Un or CilCode.Bne_Un_S => CilOpCodes.Beq,
            CilCode.Brtrue or CilCode.Brtrue_S => CilOpCodes.Brfalse,
            CilCode.Brfalse or CilCode.Brfalse_S => CilOpCodes.Brtrue,
            _ => default
        };
        return inverse != default;
    }
}
