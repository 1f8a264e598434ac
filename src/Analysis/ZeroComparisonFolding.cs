using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Folds the preserved zero (or null) constant in <c>value == 0</c> / <c>value != 0</c>
/// constructs into a direct Brfalse / Brtrue.
/// </summary>
public static class ZeroComparisonFolding
{
    /// <summary>
    /// Run all rewrites on the given CIL method body in place.
    /// Idempotent; safe to call even when nothing matches.
    /// </summary>
    /// <param name="guardsExceptions">When true, the three-instruction <c>ceq</c> fold is skipped and only
    /// direct <c>beq</c> / <c>bne.un</c> comparisons against zero are folded.</param>
    public static void Run(CilMethodBody body, bool guardsExceptions = false)
    {
        CilInstructionCollection instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        // pre-compute branch target instructions so that folding never removes an instruction a branch lands on.
        HashSet<CilInstruction> branchTargets = CollectBranchTargets(body);

        bool modified = false;

        // walk in reverse so removals don't re-shift unprocessed indices
        for (int i = instructions.Count - 2; i >= 0; i--)
        {
            CilInstruction current = instructions[i];

            if (!IsZeroConstant(current) || branchTargets.Contains(current))
                continue;

            // zero ; ceq ; brtrue/brfalse collapses into the inverse single-operand branch
            if (!guardsExceptions && i + 2 < instructions.Count
                && instructions[i + 1].OpCode.Code == CilCode.Ceq
                && !branchTargets.Contains(instructions[i + 1])
                && !branchTargets.Contains(instructions[i + 2]))
            {
                CilInstruction branch = instructions[i + 2];

                if (branch.OpCode.Code == CilCode.Brtrue || branch.OpCode.Code == CilCode.Brtrue_S)
                    branch.OpCode = CilOpCodes.Brfalse;
                else if (branch.OpCode.Code == CilCode.Brfalse || branch.OpCode.Code == CilCode.Brfalse_S)
                    branch.OpCode = CilOpCodes.Brtrue;
                else
                    continue;

                instructions.RemoveAt(i + 1);
                instructions.RemoveAt(i);
                modified = true;
                continue;
            }

            // otherwise the next instruction must be an equality branch against the zero
            CilInstruction afterConstant = instructions[i + 1];
            if (branchTargets.Contains(afterConstant))
                continue;

            if (afterConstant.OpCode.Code == CilCode.Beq || afterConstant.OpCode.Code == CilCode.Beq_S)
                afterConstant.OpCode = CilOpCodes.Brfalse;
            else if (afterConstant.OpCode.Code == CilCode.Bne_Un || afterConstant.OpCode.Code == CilCode.Bne_Un_S)
                afterConstant.OpCode = CilOpCodes.Brtrue;
            else
                continue;

            instructions.RemoveAt(i);
            modified = true;
        }

        if (modified)
            instructions.CalculateOffsets();
    }

    private static bool IsZeroConstant(CilInstruction instruction)
    {
        if (instruction.OpCode.Code == CilCode.Ldnull || instruction.OpCode.Code == CilCode.Ldc_I4_0)
            return true;

        return instruction.OpCode.Code is CilCode.Ldc_I4 or CilCode.Ldc_I4_S
               && instruction.GetLdcI4Constant() == 0;
    }

    private static HashSet<CilInstruction> CollectBranchTargets(CilMethodBody body)
    {
        HashSet<CilInstruction> targets = [];

        foreach (CilInstruction instruction in body.Instructions)
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Mark(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (ICilLabel member in labels)
                        Mark(member);
                    break;
            }

        foreach (CilExceptionHandler handler in body.ExceptionHandlers)
        {
            Mark(handler.TryStart);
            Mark(handler.TryEnd);
            Mark(handler.HandlerStart);
            Mark(handler.HandlerEnd);
            Mark(handler.FilterStart);
        }

        return targets;

        void Mark(ICilLabel? label)
        {
            if (label is null)
                return;
            CilInstruction? resolved = body.Instructions.GetByOffset(label.Offset);
            if (resolved is not null)
                targets.Add(resolved);
        }
    }
}
