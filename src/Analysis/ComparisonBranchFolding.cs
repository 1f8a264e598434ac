/*
 * Scans a CIL method body from the end toward the start and merges each comparison with an
 * immediately following brtrue or brfalse into one conditional branch, dropping the comparison. A
 * pair is skipped when either instruction is a branch target or an exception-handler boundary;
 * these are collected once, on first need. Fuse handles ceq, the ldnull/cgt.un null test and the
 * brtrue forms, and FuseTyped handles the remaining brfalse cases using operand kinds from
 * CilOperandTyping. Offsets are recalculated only if something changed.
 */
using System.Collections.Generic;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rejoins CIL comparison expressions with the conditional branches that consume them:
/// <c>ceq; brtrue</c> is <c>beq</c>, and <c>ceq; brfalse</c> is <c>bne.un</c>.
/// Only adjacent instructions are changed, so active try/filter/catch boundaries cannot move.
/// </summary>
public static class ComparisonBranchFolding
{
    public static void Run(CilMethodBody body)
    {
        var instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        HashSet<CilInstruction>? branchTargets = null;
        var changed = false;
        // Walking backwards means RemoveAt(i) only shifts instructions already visited, so the
        // indices still to be checked stay valid.
        for (var i = instructions.Count - 2; i >= 0; i--)
        {
            var comparison = instructions[i].OpCode.Code;
            var branch = instructions[i + 1].OpCode.Code;
            if (!IsComparison(comparison) || !IsConditionalBranch(branch))
                continue;

            // A direct managed jump into the comparison expects the outcome to be on the stack.
            // Fusing the pair here would therefore change control flow into a stack-empty state.
            branchTargets ??= CollectBranchTargets(body);
            // The set is built from offsets before any removal but holds instruction objects, so
            // it stays valid after earlier fusions.
            if (branchTargets.Contains(instructions[i]) || branchTargets.Contains(instructions[i + 1]))
                continue;

            // A preceding `ldnull` marks a comparison against null.
            var comparedAgainstNull = i > 0 && instructions[i - 1].OpCode.Code == CilCode.Ldnull;
            var fused = Fuse(comparison, branch, comparedAgainstNull) ?? FuseTyped(body, i, branchTargets);
            if (fused is not null)
            {
                // The branch keeps its label and only changes opcode; the comparison is removed,
                // so the branch now pops both compared values itself.
                instructions[i + 1].OpCode = fused.Value;
                instructions.RemoveAt(i);
                changed = true;
            }
        }

        if (changed)
        {
            // Instruction offsets are stale after removals until they are recalculated here.
            instructions.CalculateOffsets();
        }
    }

    private static bool IsComparison(CilCode code) => code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un;

    private static bool IsConditionalBranch(CilCode code) => code is CilCode.Brtrue or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brfalse_S;

    private static CilOpCode? Fuse(CilCode comparison, CilCode branch, bool comparedAgainstNull)
    {
        var branchesOnTrue = branch is CilCode.Brtrue or CilCode.Brtrue_S;
        if (comparison == CilCode.Ceq)
            return branchesOnTrue ? CilOpCodes.Beq : CilOpCodes.Bne_Un;

        // `ldnull; cgt.un` is the spelling of `x != null`.
        if (comparison == CilCode.Cgt_Un && comparedAgainstNull)
            return branchesOnTrue ? CilOpCodes.Bne_Un : CilOpCodes.Beq;

        // Under brfalse, cgt and clt need the inverted condition, whose NaN handling depends on
        // operand types, so these cases are left to FuseTyped.
        if (!branchesOnTrue)
            return null;

        return comparison switch
        {
            CilCode.Cgt => CilOpCodes.Bgt,
            CilCode.Cgt_Un => CilOpCodes.Bgt_Un,
            CilCode.Clt => CilOpCodes.Blt,
            CilCode.Clt_Un => CilOpCodes.Blt_Un,
            _ => null
        };
    }

    /// <summary>
    /// Emit branches that preserve the comparison's own signed/unsigned and floating-point
    /// semantics.
    /// </summary>
    private static CilOpCode? FuseTyped(CilMethodBody body, int index, HashSet<CilInstruction> targets)
    {
        var comparison = body.Instructions[index].OpCode.Code;
        var branch = body.Instructions[index + 1].OpCode.Code;
        var signed = comparison == CilCode.Cgt || comparison == CilCode.Clt;
        if (!signed && comparison is not (CilCode.Cgt_Un or CilCode.Clt_Un))
            return null;

        var onFalse = branch is CilCode.Brfalse or CilCode.Brfalse_S;
        // Accepts brfalse for all four comparisons, and brtrue only for the unsigned ones.
        if (!onFalse && (signed || branch is not (CilCode.Brtrue or CilCode.Brtrue_S)))
            return null;

        var (left, right) = CilOperandTyping.ClassifyBinaryOperands(body, index, targets);
        // Both operands must classify as the same known kind, because the inverted branch differs
        // for floating-point and integer values.
        if (left != right || left is CilOperandKind.Unknown or CilOperandKind.Invalid)
            return null;

        var less = comparison == CilCode.Clt || comparison == CilCode.Clt_Un;
        if (!onFalse)
            return less ? CilOpCodes.Blt_Un : CilOpCodes.Bgt_Un;

        // Negating a comparison flips its NaN result. For floats, clt is false on NaN, so brfalse
        // needs bge.un, and clt.un is true on NaN, so its negation is bge. For integers, signed
        // clt gives bge and clt.un gives bge.un. The expression is true exactly for signed floats
        // and unsigned integers.
        var unordered = signed == (left == CilOperandKind.Floating);
        return less
            ? unordered ? CilOpCodes.Bge_Un : CilOpCodes.Bge
            : unordered ? CilOpCodes.Ble_Un : CilOpCodes.Ble;
    }

    /// <summary>
    /// Covers single-label branch operands, label lists such as switch tables, and every try,
    /// handler and filter boundary. Labels are resolved by their current offset, and any that match
    /// no instruction are ignored.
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
                    foreach (var label in labels)
                        Add(label);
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
            if (label is null)
                return;

            var target = body.Instructions.GetByOffset(label.Offset);
            if (target is not null)
                targets.Add(target);
        }
    }
}
