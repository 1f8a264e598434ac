/*
 * Moves the block that a forward conditional branch jumps to, when that block ends in ret or
 * throw, so it sits directly after the branch, and inverts the branch so it jumps to the old
 * fall-through code instead. Run scans a snapshot of the instructions and checks each candidate's
 * shape, labels and operand-producing prefix (via Condition). Arms ending in ret must also match a
 * pattern: ReferenceArm, gated by a length limit or CallDispatch, or else BaseFallback. The body
 * is edited in place, so positions are looked up again with Index for every candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class TerminalArmSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        if (body.Owner is null || body.ExceptionHandlers.Count > 0 ||
            body.Instructions.Any(r => r.OpCode.OpCodeType == CilOpCodeType.Prefix || r.OpCode.Code == CilCode.Jmp))
            return false;

        var changed = false;
        // A snapshot is iterated because the loop inserts and removes body instructions; each
        // original instruction is still visited once, even after it has moved.
        var instructions = body.Instructions.ToArray();
        for (var branchIndex = 0; branchIndex < instructions.Length; branchIndex++)
        {
            var branch = instructions[branchIndex];
            if (branch.OpCode.FlowControl != CilFlowControl.ConditionalBranch ||
                branch.Operand is not CilInstructionLabel { Instruction: { } target })
                continue;

            // Positions are recomputed because earlier rewrites shift instructions; the target
            // must lie after the branch with at least one fall-through instruction between them.
            var start = Index(body, branch);
            var go = Index(body, target);
            if (start < 0 || go <= start + 1) continue;

            // The fall-through block must end unconditionally, otherwise it would fall into the
            // target block and moving that block would change its path.
            var last = body.Instructions[go - 1].OpCode.FlowControl;
            if (last is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                continue;

            // Extends the arm over straight-line instructions; it must end in ret or throw so
            // that, once moved, it never falls into the code that follows it.
            var end = go;
            while (end < body.Instructions.Count && body.Instructions[end].OpCode.FlowControl is CilFlowControl.Next or CilFlowControl.Call)
                end++;
            if (end == body.Instructions.Count) continue;

            var tail = body.Instructions[end].OpCode.Code;
            if (tail is not (CilCode.Ret or CilCode.Throw))
                continue;

            // Finds the first instruction of the fall-through block that is not straight-line;
            // candidates whose fall-through path throws there are left unchanged.
            var dispatch = start + 1;
            while (dispatch < go && body.Instructions[dispatch].OpCode.FlowControl is CilFlowControl.Next or CilFlowControl.Call)
                dispatch++;
            if (dispatch < go && body.Instructions[dispatch].OpCode.Code == CilCode.Throw) continue;

            // Keep the whole return continuation, inclusive of the block-ending terminator.
            var arm = body.Instructions.Skip(go).Take(end - go + 1).ToArray();
            // Moving the arm is allowed only if every label is a plain instruction label and no
            // jump other than this branch targets an instruction in the arm.
            var referencedLabels = body.Instructions
                .SelectMany(r => Labels(r).Select(l => (r, l)))
                .ToArray();
            if (!referencedLabels.Any(p => p.l is not CilInstructionLabel) &&
                !referencedLabels.Any(p =>
                    p.l is CilInstructionLabel l &&
                    arm.Any(r => r == l.Instruction) &&
                    (p.r != branch || l.Instruction != target)))
            {
                // One value for brtrue/brfalse, two for comparing branches such as beq; Condition
                // must find the instructions that produce exactly these.
                var needed = branch.GetStackPopCount(body);
                // A ret arm also needs either ReferenceArm, with the arm no longer than the
                // fall-through block or CallDispatch matching, or BaseFallback with that same
                // length limit.
                if (!Condition(body, start, needed, out var prefix) ||
                    (tail == CilCode.Ret &&
                     !(((arm.Length <= go - start - 1 || CallDispatch(body, start, dispatch, arm)) && ReferenceArm(body, branch, prefix, arm)) ||
                       (arm.Length <= go - start - 1 && BaseFallback(body, branch, prefix, arm))))
                    || !TerminalReturnGuardSpelling.TryComplement(body, prefix, branch.OpCode.Code, out var opposite)) continue;

                // Taken before the move, this is the inverted branch's new target.
                var fallthrough = body.Instructions[start + 1];
                // Each RemoveAt(go) shifts the next arm instruction into go. With the branch at 3,
                // target at 6 and an arm of 2, this removes index 6 twice, then inserts at 4 and
                // 5.
                for (var i = 0; i < arm.Length; i++) body.Instructions.RemoveAt(go);
                for (var i = 0; i < arm.Length; i++) body.Instructions.Insert(start + 1 + i, arm[i]);
                branch.OpCode = opposite;
                branch.Operand = fallthrough.CreateLabel();
                changed = true;
            }
        }

        return changed;
    }

    private static bool CallDispatch(CilMethodBody body, int at, int end, CilInstruction[] arm)
    {
        var result = body.Owner?.Signature?.ReturnType;
        if (result is null || end <= at + 1 || end >= body.Instructions.Count ||
            body.Instructions[end].OpCode.Code != CilCode.Ret) return false;

        // Take(end - at) from at + 1 includes the ret at end; with at=3 and end=6 it holds indices
        // 4 to 6.
        var fallback = body.Instructions.Skip(at + 1).Take(end - at).Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var selected = arm.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // Both blocks must end with a call returning the method's own return type, followed by
        // ret.
        return fallback.Length > 1 && selected.Length > 1 &&
            CallReturns(fallback[^2], result) && CallReturns(selected[^2], result);
    }

    private static bool CallReturns(CilInstruction row, TypeSignature result) =>
        row.OpCode.Code is CilCode.Call or CilCode.Callvirt &&
        row.Operand is IMethodDescriptor { Signature: not null } callee &&
        SignatureComparer.Default.Equals(callee.Signature.ReturnType, result);

    /// <summary>
    /// Searches by reference identity and returns -1 if the instruction is no longer in the body.
    /// </summary>
    private static int Index(CilMethodBody body, CilInstruction instruction)
    {
        for (var index = 0; index < body.Instructions.Count; index++)
            if (ReferenceEquals(body.Instructions[index], instruction)) return index;
        return -1;
    }

    /// <summary>
    /// Yields a single branch label, the label list of a switch-style operand, or nothing.
    /// </summary>
    internal static IEnumerable<ICilLabel> Labels(CilInstruction row) =>
        row.Operand is ICilLabel label ? [label] : row.Operand as IEnumerable<ICilLabel> ?? [];

    /// <summary>
    /// Walks backward from the branch, tracking how many stack values are still owed. For ldarg.0;
    /// ldfld f; brfalse: needed 1, ldfld pops 1 and pushes 1 leaving 1, ldarg.0 pushes 1 leaving 0,
    /// so the prefix is those two reads.
    /// </summary>
    internal static bool Condition(CilMethodBody body, int at, int needed, out CilInstruction[] prefix)
    {
        prefix = [];
        if (needed is not 1 and not 2) return false;
        var end = at;
        var start = at;
        while (needed > 0 && start > 0)
        {
            var row = body.Instructions[--start];
            if (row.OpCode.FlowControl is not (CilFlowControl.Next or CilFlowControl.Call) ||
                row.OpCode.OpCodeType == CilOpCodeType.Prefix)
                return false;

            int pops;
            int pushes;
            try
            {
                pops = row.GetStackPopCount(body);
                pushes = row.GetStackPushCount();
            }
            catch
            {
                return false;
            }
            // Pushing more than is still owed would leave values the branch never consumes, so the
            // prefix would not be a single clean expression.
            if (pops < 0 || pushes < 0 || pushes > needed) return false;
            needed = needed - pushes + pops;
        }
        // Reaching index 0 while values are still owed means the operands come from outside a
        // straight-line run.
        if (needed != 0) return false;

        // Nops are counted in the walk, since they move nothing on the stack, but are dropped from
        // the prefix used for comparisons.
        prefix = body.Instructions.Skip(start).Take(end - start).Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        return true;
    }

    private static bool ReferenceArm(CilMethodBody body, CilInstruction branch, CilInstruction[] prefix, CilInstruction[] arm)
    {
        // Only brtrue qualifies, where a reference operand makes the branch a non-null test.
        if (branch.OpCode is not { Code: CilCode.Brtrue_S or CilCode.Brtrue } || prefix.Length == 0) return false;
        var read = prefix[^1];
        // Finds the static type of the tested value from its final read: parameter, local, field
        // or call return; any other instruction gives null.
        var type = read.IsLdarg()
            ? read.GetParameter(body.Owner!.Parameters).ParameterType
            : read.IsLdloc()
                ? read.GetLocalVariable(body.LocalVariables).VariableType
                : (read.Operand is IFieldDescriptor { Signature: { FieldType: var stored } } &&
                   read.OpCode.Code is CilCode.Ldfld or CilCode.Ldsfld
                    ? stored
                    : read.Operand is IMethodDescriptor { Signature.ReturnType: var produced } && read.OpCode.Code is CilCode.Call or CilCode.Callvirt
                        ? produced
                        : null);
        if (type is null || type.IsValueType || type.ElementType is not (ElementType.Object or ElementType.Class or ElementType.String or ElementType.Array or ElementType.SzArray or ElementType.GenericInst))
            return false;

        var selected = arm.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // The arm must first re-read the same value as the prefix and then do further work.
        if (selected.Length <= prefix.Length) return false;
        for (var i = 0; i < prefix.Length; i++)
            if (!SameRead(body, prefix[i], selected[i])) return false;
        return true;
    }

    internal static bool SameRead(CilMethodBody body, CilInstruction left, CilInstruction right)
    {
        // Preserve different debug locals even when their metadata spelling is equal.
        if (left.IsLdarg() && right.IsLdarg())
            return left.GetParameter(body.Owner!.Parameters).Index == right.GetParameter(body.Owner.Parameters).Index;
        // Locals match only when they are the same variable object.
        if (left.IsLdloc() && right.IsLdloc())
            return ReferenceEquals(left.GetLocalVariable(body.LocalVariables), right.GetLocalVariable(body.LocalVariables));
        // In the remaining cases, differing opcodes never match; field and method operands are
        // compared by signature, anything else by Equals.
        if (left.OpCode != right.OpCode) return false;
        if (left.OpCode.Code is CilCode.Ldfld or CilCode.Ldsfld &&
            left.Operand is IFieldDescriptor leftField && right.Operand is IFieldDescriptor rightField)
            return SignatureComparer.Default.Equals(leftField, rightField);
        if (left.OpCode.Code is CilCode.Call or CilCode.Callvirt &&
            left.Operand is IMethodDescriptor leftMethod && right.Operand is IMethodDescriptor rightMethod)
            return SignatureComparer.Default.Equals(leftMethod, rightMethod) &&
                   SignatureComparer.Default.Equals(leftMethod.Signature, rightMethod.Signature) &&
                   SignatureComparer.Default.Equals(
                       leftMethod.Signature?.ReturnType, rightMethod.Signature?.ReturnType);
        return Equals(left.Operand, right.Operand);
    }

    /// <summary>
    /// Matches a virtual method whose branch is brfalse on a bool field loaded from an argument,
    /// and whose arm forwards arguments to the same-named method on the base type.
    /// </summary>
    private static bool BaseFallback(
        CilMethodBody body,
        CilInstruction branch,
        CilInstruction[] prefix,
        CilInstruction[] arm)
    {
        var owner = body.Owner!;
        if (!owner.IsVirtual ||
            branch.OpCode.Code is not (CilCode.Brfalse or CilCode.Brfalse_S) ||
            prefix.Length != 2 || !prefix[0].IsLdarg() ||
            prefix[1].OpCode.Code != CilCode.Ldfld ||
            prefix[1].Operand is not IFieldDescriptor
            field ||
            field.Signature is not { FieldType.ElementType: ElementType.Boolean })
            return false;

        var selected = arm.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // For ldarg.0; ldarg.1; call Base::M(int32); ret, there are four instructions, the call is
        // second to last, two ldargs precede it and the call pops 2, so it matches.
        return selected.Length >= 3 &&
               selected[^2].OpCode.Code == CilCode.Call &&
               selected[^2].Operand is IMethodDescriptor callee &&
               callee.Name == owner.Name &&
               SignatureComparer.Default.Equals(callee.Signature, owner.Signature) &&
               SignatureComparer.Default.Equals(
                   callee.DeclaringType,
                   owner.DeclaringType?.BaseType) &&
               selected.Take(selected.Length - 2).All(r => r.IsLdarg()) &&
               selected.Length - 2 == selected[^2].GetStackPopCount(body);
    }
}
