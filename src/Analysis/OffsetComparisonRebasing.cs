using System;
using System.Collections.Generic;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds <c>int</c> locals stored as <c>value - constant</c> and drops the
/// subtraction, so the local holds the value itself. Every read of the local
/// is rebased instead: zero tests become equality tests against the constant,
/// and equality comparisons against a literal get the constant added to the
/// literal. Copies of the local into other <c>int</c> locals are followed and
/// rebased the same way.
/// </summary>
public static class OffsetComparisonRebasing
{
    public static void Run(CilMethodBody body, bool guardsExceptions = false)
    {
        if (guardsExceptions)
            return;

        var instructions = body.Instructions;
        if (instructions.Count < 3)
            return;

        HashSet<CilInstruction>? targets = null;
        var rewrote = false;

        for (var i = instructions.Count - 1; i >= 2; i--)
        {
            if (!instructions[i].IsStloc())
                continue;

            var spill = instructions[i].GetLocalVariable(body.LocalVariables);
            if (spill is null || spill.VariableType.ElementType != ElementType.I4)
                continue;

            if (instructions[i - 1].OpCode.Code != CilCode.Sub || !TryConstant(instructions[i - 2], out var offset))
                continue;

            targets ??= CollectBranchTargets(body);
            if (targets.Contains(instructions[i - 1]) || targets.Contains(instructions[i - 2]))
                continue;

            if (!TryPlanReads(body, spill, offset, targets, out var plan))
                continue;

            var anchor = instructions[i];
            instructions.RemoveAt(i - 1);
            instructions.RemoveAt(i - 2);

            foreach (var rewrite in plan)
                rewrite.Apply(instructions);

            i = instructions.IndexOf(anchor);
            rewrote = true;
        }

        if (rewrote)
            instructions.CalculateOffsets();
    }

    private static bool TryPlanReads(
        CilMethodBody body,
        CilLocalVariable slot,
        int offset,
        HashSet<CilInstruction> targets,
        out List<Rewrite> plan
    )
    {
        plan = [];
        return Plan(body, slot, offset, targets, plan, [slot]) && plan.Count > 0;
    }

    /// <summary>
    /// Examines every use of <paramref name="slot"/>. Each one either rebases
    /// in place or, if it <c>stloc</c>s another <c>int</c> local, hands the
    /// same contract off to that local's own uses.
    /// </summary>
    private static bool Plan(
        CilMethodBody body,
        CilLocalVariable slot,
        int offset,
        HashSet<CilInstruction> targets,
        List<Rewrite> plan,
        HashSet<CilLocalVariable> seen
    )
    {
        var instructions = body.Instructions;

        var stores = 0;
        for (var i = 0; i < instructions.Count; i++)
        {
            if (instructions[i].OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S
                && instructions[i].GetLocalVariable(body.LocalVariables) == slot)
                return false;
            if (!instructions[i].IsStloc())
                continue;
            if (instructions[i].GetLocalVariable(body.LocalVariables) == slot)
                stores++;
        }

        if (stores != 1)
            return false;

        for (var i = 0; i < instructions.Count; i++)
        {
            if (!instructions[i].IsLdloc())
                continue;
            if (instructions[i].GetLocalVariable(body.LocalVariables) != slot)
                continue;

            if (i + 1 >= instructions.Count)
                return false;

            var use = instructions[i + 1];

            if (use.OpCode.Code is CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brtrue)
            {
                if (targets.Contains(use))
                    return false;

                var whenZero = use.OpCode.Code is CilCode.Brfalse_S or CilCode.Brfalse;
                plan.Add(new(use, offset, whenZero ? CilOpCodes.Beq : CilOpCodes.Bne_Un));
            }
            else if (i + 2 < instructions.Count && TryConstant(use, out var candidate)
                     && instructions[i + 2].OpCode.Code is CilCode.Beq_S or CilCode.Bne_Un_S or CilCode.Beq or CilCode.Bne_Un or CilCode.Ceq)
            {
                plan.Add(new(use, candidate + offset, null));
            }
            else if (use.IsStloc())
            {
                var stored = use.GetLocalVariable(body.LocalVariables);
                if (stored is null || stored.VariableType.ElementType != ElementType.I4 || !seen.Add(stored))
                    return false;

                if (!Plan(body, stored, offset, targets, plan, seen))
                    return false;
            }
            else
                return false;
        }

        return true;
    }

    /// <summary>
    /// Reads an <c>int</c> literal pushed by any of the <c>ldc.i4</c> forms.
    /// </summary>
    private static bool TryConstant(CilInstruction instruction, out int value)
    {
        value = 0;

        switch (instruction.OpCode.Code)
        {
            case CilCode.Ldc_I4_M1:
                value = -1;
                return true;
            case >= CilCode.Ldc_I4_0 and <= CilCode.Ldc_I4_8:
                value = instruction.OpCode.Code - CilCode.Ldc_I4_0;
                return true;
            case CilCode.Ldc_I4_S:
                value = (sbyte)instruction.Operand!;
                return true;
            case CilCode.Ldc_I4:
                value = (int)instruction.Operand!;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Which instructions are the target of some branch or the boundary of an
    /// exception handler.
    /// </summary>
    private static HashSet<CilInstruction> CollectBranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<CilInstruction>();
        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Add(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var item in labels)
                        Add(item);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Add(handler.TryStart);
            Add(handler.TryEnd);
            Add(handler.HandlerStart);
            Add(handler.HandlerEnd);
            Add(handler.FilterStart);
        }

        return targets;

        void Add(ICilLabel? label)
        {
            if (label == null)
                return;
            var target = body.Instructions.GetByOffset(label.Offset);
            if (target != null)
                targets.Add(target);
        }
    }

    /// <summary>
    /// Rewrites the instruction that follows a read of the local. The anchor is
    /// reused rather than deleted so that nothing else in the method needs
    /// re-targeting.
    /// </summary>
    private readonly record struct Rewrite(CilInstruction Anchor, int Value, CilOpCode? Branch)
    {
        public void Apply(CilInstructionCollection instructions)
        {
            if (Branch is { } branch)
            {
                Anchor.OpCode = branch;
                instructions.Insert(
                    instructions.IndexOf(Anchor),
                    new CilInstruction(CilOpCodes.Ldc_I4, Value)
                );
                return;
            }

            Anchor.OpCode = CilOpCodes.Ldc_I4;
            Anchor.Operand = Value;
        }
    }
}
