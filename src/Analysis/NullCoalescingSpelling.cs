/*
 * Rewrites a method tail that stores a reference value in a local, returns it when it is non-null
 * and otherwise stores and returns a fallback, so that the value stays on the stack through dup,
 * brtrue and pop instead of going through the local. Run looks for the brtrue that tests the
 * stored copy and checks three things: that both arms end by reloading the same local for the
 * final ret, that the local has no other use, and that no jump lands inside the matched span. It
 * then turns the local traffic into nops and retargets the branch straight to the final ret. It
 * makes at most one rewrite per call.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class NullCoalescingSpelling
{
    public static void Run(CilMethodBody body)
    {
        // Exception tables are offsets over the whole body; replacing a shared
        // assignment would quietly retarget a finally branch.
        if (body.ExceptionHandlers.Count != 0)
            return;

        var list = body.Instructions;
        // Starting at 2 leaves room for the stloc and ldloc before the branch. The upper bound
        // keeps the null arm's stloc (nonNullIndex - 3) after the branch once nonNullIndex is
        // pinned at Count - 2. For example, Count 12 allows i up to 6 and puts that stloc at 7.
        for (var i = 2; i < list.Count - 5; i++)
        {
            if (list[i].OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S))
                continue;

            if (list[i].Operand is not CilInstructionLabel { Instruction: { } nonNull })
                continue;

            // stloc dst; ldloc dst; brtrue nonNull
            if (!list[i - 2].IsStloc() || !list[i - 1].IsLdloc())
                continue;

            var destination = list[i - 1].GetLocalVariable(body.LocalVariables);
            if (!IsReference(destination.VariableType)
                || destination != list[i - 2].GetLocalVariable(body.LocalVariables))
                continue;

            var nonNullIndex = IndexOf(body, nonNull);
            // The non-null target must be the ldloc of the same local at Count - 2, so the branch
            // skips the whole null arm.
            if (nonNullIndex != list.Count - 2
                || !nonNull.IsLdloc()
                || destination != nonNull.GetLocalVariable(body.LocalVariables))
                continue;

            if (list[nonNullIndex + 1].OpCode.Code is not CilCode.Ret)
                continue;

            // stloc dst; ldloc dst; ret ends the null arm.
            if (list[nonNullIndex - 1].OpCode.Code is not CilCode.Ret
                || !list[nonNullIndex - 3].IsStloc()
                || !list[nonNullIndex - 2].IsLdloc()
                || destination != list[nonNullIndex - 3].GetLocalVariable(body.LocalVariables)
                || destination != list[nonNullIndex - 2].GetLocalVariable(body.LocalVariables))
                continue;

            var uses = new[] { list[i - 2], list[i - 1], list[nonNullIndex - 3], list[nonNullIndex - 2], nonNull };

            // The local must not be touched anywhere else.
            if (list.Where(row => !uses.Any(use => use == row))
                .Any(row => (row.IsLdloc() || row.IsStloc()
                        || row.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca)
                    && destination == row.GetLocalVariable(body.LocalVariables)))
                continue;

            // The other direct edge must enter only at its start; otherwise Dup would see
            // either two producer values or the wrong cardinality.
            if (list.Skip(i + 1).Take(nonNullIndex - i - 2).Any(row
                    => row.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.ConditionalBranch
                        or CilFlowControl.Return or CilFlowControl.Throw)
                || !SafeEntries(body, i, nonNullIndex))
                continue;

            // These instructions become nops rather than being removed, so any label objects that
            // point at them stay valid. The ldloc becomes dup, which leaves the value plus a copy
            // for brtrue to consume.
            Nop(list[i - 2]);
            list[i - 1].OpCode = CilOpCodes.Dup;
            list[i - 1].Operand = null;
            // The non-null path now jumps straight to the final ret with the original value still
            // on the stack.
            list[i].Operand = new CilInstructionLabel(list[nonNullIndex + 1]);
            Nop(list[nonNullIndex - 3]);
            Nop(list[nonNullIndex - 2]);
            Nop(list[nonNullIndex - 1]);
            Nop(nonNull);

            // Drop the duplicated null value on the fall-through path.
            list.Insert(i + 1, new CilInstruction(CilOpCodes.Pop));
            // dup raises the stack depth by one, and the sum is clamped to fit the ushort.
            body.MaxStack = (ushort)System.Math.Min(ushort.MaxValue, body.MaxStack + 1);
            // Expands short and macro opcodes to their general forms, because the inserted pop
            // shifts every later offset.
            list.ExpandMacros();
            return;
        }
    }

    private static bool IsReference(TypeSignature type)
        => type is CorLibTypeSignature { ElementType: ElementType.String or ElementType.Object }
            || type is TypeDefOrRefSignature { IsValueType: false }
            || type is GenericInstanceTypeSignature { IsValueType: false }
            || type is SzArrayTypeSignature or ArrayTypeSignature;

    /// <summary>
    /// Returns false if any branch or switch label does not resolve to an instruction in the body.
    /// It also returns false if any instruction other than the matched brtrue targets the span from
    /// the stloc before it through the non-null ldloc. For example, with branch 6 and nonnull 10, a
    /// jump to any index from 4 to 10 coming from elsewhere fails.
    /// </summary>
    private static bool SafeEntries(CilMethodBody body, int branch, int nonnull)
    {
        var list = body.Instructions;
        foreach (var instruction in list)
        {
            var labels = instruction.Operand as ICilLabel is { } label ? (IList<ICilLabel>)new[] { label }
                : instruction.Operand as IList<ICilLabel> ?? System.Array.Empty<ICilLabel>();
            foreach (var target in labels)
            {
                if (target is not CilInstructionLabel { Instruction: { } resolved })
                    return false;

                int index = IndexOf(body, resolved);
                if (index < 0 || index >= branch - 2 && index <= nonnull && instruction != list[branch])
                    return false;
            }
        }

        return true;
    }

    private static void Nop(CilInstruction row)
    {
        row.OpCode = CilOpCodes.Nop;
        row.Operand = null;
    }

    private static int IndexOf(CilMethodBody body, CilInstruction target)
    {
        for (var i = 0; i < body.Instructions.Count; i++)
            if (body.Instructions[i] == target)
                return i;

        return -1;
    }
}
