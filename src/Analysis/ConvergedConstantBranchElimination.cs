/*
 * Two in-place rewrites of CIL method bodies. The first targets a void instance constructor that
 * tests a parameter with isinst and stores either the parameter or the cast local into a field of
 * its own type, and it swaps the two store arms behind an inverted branch. The second scans
 * backward for conditional branches fed only by constant loads whose two outcomes run identical
 * code, and deletes the constants, the branch and the fallthrough copy. It takes its
 * protected-instruction and branch-target sets from EmptyDiscardElimination, and recomputes
 * offsets only when something was removed.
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

internal static class ConstructorTypeTestSpelling
{
    /// <summary>
    /// Every check comes before the first mutation, so a false result leaves the body exactly as it
    /// was.
    /// </summary>
    internal static bool Run(CilMethodBody body)
    {
        var method = body.Owner;
        // Only handler-free, jmp-free void instance constructors qualify, so the body can be
        // rebuilt as one flat sequence.
        if (method is not { IsConstructor: true }
            || method.Signature is not { HasThis: true } signature
            || signature.ReturnType.ElementType != ElementType.Void
            || body.ExceptionHandlers.Count != 0
            || body.Instructions.Any(instruction => instruction.OpCode.Code == CilCode.Jmp))
        {
            return false;
        }

        // Nops are filtered out and never put back, so a successful rewrite also drops them from
        // the body.
        var rows = body.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        int branch = Array.FindIndex(rows, instruction => instruction.OpCode.FlowControl == CilFlowControl.ConditionalBranch);
        // With the conditional branch at index b, the body is b-4 prefix rows, a four-row type
        // test, the branch and two four-row arms, so its length must be b+9. For example, b=4
        // gives 13 rows and no prefix.
        if (branch < 4 || rows.Length != branch + 9) return false;

        // The brtrue must skip the first arm and land on row b+5, the first row of the second arm.
        if (rows[branch].OpCode.Code is not CilCode.Brtrue and not CilCode.Brtrue_S
            || rows[branch].Operand is not CilInstructionLabel { Instruction: { } spellingTarget }
            || spellingTarget != rows[branch + 5])
        {
            return false;
        }

        // Prefix rows may only call or fall through, and the test must read ldarg p; isinst T;
        // stloc v; ldloc v.
        if (rows.Take(branch - 4).Any(instruction => instruction.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next))
            || !rows[branch - 4].IsLdarg()
            || rows[branch - 3].OpCode.Code != CilCode.Isinst
            || rows[branch - 3].Operand is not ITypeDefOrRef testedType
            || !rows[branch - 2].IsStloc()
            || !rows[branch - 1].IsLdloc())
        {
            return false;
        }

        var parameter = rows[branch - 4].GetParameter(method.Parameters);
        var local = rows[branch - 2].GetLocalVariable(body.LocalVariables);
        // The same local must be stored and reloaded, and its declared type must match the isinst
        // operand.
        if (local != rows[branch - 1].GetLocalVariable(body.LocalVariables)
            || !SignatureComparer.Default.Equals(local.VariableType.ToTypeDefOrRef(), testedType))
        {
            return false;
        }

        // storeMarker runs when the isinst result is null and stores the parameter. activeMarker
        // is the branch target and stores the cast local.
        var storeMarker = rows.Skip(branch + 1).Take(4).ToArray();
        var activeMarker = rows.Skip(branch + 5).ToArray();
        if (!Assignment(body, storeMarker, parameter.ParameterType) ||
            !Assignment(body, activeMarker, local.VariableType) ||
            !storeMarker[1].IsLdarg() ||
            storeMarker[1].GetParameter(method.Parameters).Index != parameter.Index ||
            !activeMarker[1].IsLdloc() ||
            activeMarker[1].GetLocalVariable(body.LocalVariables) != local)
        {
            return false;
        }

        // Inverting to brfalse aimed at the parameter store keeps the behaviour while letting the
        // cast-local store fall through. The new order is prefix and test, activeMarker, then
        // storeMarker.
        rows[branch].OpCode = CilOpCodes.Brfalse;
        rows[branch].Operand = storeMarker[0].CreateLabel();
        body.Instructions.Clear();
        foreach (var instruction in rows.Take(branch + 1).Concat(activeMarker).Concat(storeMarker))
            body.Instructions.Add(instruction);
        return true;
    }

    /// <summary>
    /// Matches ldarg this; any value row; stfld; ret. The field type must equal the given type, and
    /// the field's owner must equal the constructor's type after a generic instance is unwrapped to
    /// its generic type. Callers check rows[1] separately.
    /// </summary>
    private static bool Assignment(CilMethodBody body, CilInstruction[] rows, TypeSignature type)
    {
        return rows[0].IsLdarg()
            && rows[0].GetParameter(body.Owner!.Parameters) == body.Owner.Parameters.ThisParameter
            && rows[2].OpCode.Code == CilCode.Stfld
            && rows[2].Operand is IFieldDescriptor { Signature: { } fieldSignature } field
            && rows[3].OpCode.Code == CilCode.Ret
            && SignatureComparer.Default.Equals(fieldSignature.FieldType, type)
            && SignatureComparer.Default.Equals(
                field.DeclaringType is TypeSpecification { Signature: GenericInstanceTypeSignature generic } ? generic.GenericType : field.DeclaringType,
                body.Owner!.DeclaringType);
    }
}

public static class ConvergedConstantBranchElimination
{
    /// <summary>
    /// An arm's terminator must be among the first 64 instructions from its start, or the arm is
    /// rejected.
    /// </summary>
    private const int MaxArmLength = 64;

    public static void Run(CilMethodBody body)
    {
        var instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        instructions.CalculateOffsets();
        var pinned = EmptyDiscardElimination.CollectPinnedInstructions(body);
        var branchTargets = EmptyDiscardElimination.CollectBranchTargets(body);
        var changed = false;
        // After a removal, index is set to firstConstant, so the loop's decrement resumes at the
        // instruction just before the deleted constants.
        for (int index = instructions.Count - 1; index >= 0; index--)
        {
            int arity = BranchArity(instructions[index].OpCode.Code);
            if (arity == 0 || index - arity < 0)
                continue;
            int firstConstant = index - arity;
            bool constants = true;
            // Operand k looks k rows back from the branch, so a two-operand compare needs both
            // preceding instructions to be constant loads.
            for (int operand = 1; operand <= arity; operand++)
                constants &= IsConstant(instructions[index - operand].OpCode.Code);
            if (!constants || !TryRemovalEnd(body, index, branchTargets, out int end))
                continue;

            bool protectedInstruction = false;
            // Nothing is removed if any instruction from the first constant through end is in the
            // pinned or branch-target set.
            for (int removed = firstConstant; removed <= end && !protectedInstruction; removed++)
                protectedInstruction = pinned.Contains(instructions[removed]) || branchTargets.Contains(instructions[removed]);
            if (protectedInstruction)
                continue;
            // Deleting from the highest index down keeps the lower indexes valid during the loop.
            for (int removed = end; removed >= firstConstant; removed--)
                instructions.RemoveAt(removed);
            changed = true;
            index = firstConstant;
        }

        if (changed)
            instructions.CalculateOffsets();
    }

    /// <summary>
    /// Example: ldc.i4.1; ldc.i4.2; beq L at i, then ldnull; ret, then L: ldnull; ret. Both arms
    /// have length 2 and targetIndex is i+3, so end is i+2 and the five rows from i-2 to i+2 go. A
    /// branch to the very next instruction gives end = branchIndex.
    /// </summary>
    private static bool TryRemovalEnd(
        CilMethodBody body,
        int branchIndex,
        HashSet<CilInstruction> branchTargets,
        out int end)
    {
        end = branchIndex;
        var instructions = body.Instructions;
        if (instructions[branchIndex].Operand is not CilInstructionLabel { Instruction: { } target })
            return false;

        int targetIndex = instructions.IndexOf(target);
        int fallthroughStart = branchIndex + 1;
        if (targetIndex == fallthroughStart)
            return true;
        // The fallthrough arm must end exactly where the target arm begins, and both arms must
        // have equal length.
        if (!TryArmLength(instructions, fallthroughStart, branchTargets, out int armLength)
            || targetIndex != fallthroughStart + armLength
            || !TryArmLength(instructions, targetIndex, branchTargets, out int targetArmLength)
            || targetArmLength != armLength)
        {
            return false;
        }

        for (int offset = 0; offset < armLength; offset++)
        {
            if (!SameInstruction(instructions[fallthroughStart + offset], instructions[targetIndex + offset]))
                return false;
        }

        end = fallthroughStart + armLength - 1;
        return true;
    }

    private static bool TryArmLength(
        CilInstructionCollection instructions,
        int start,
        HashSet<CilInstruction> branchTargets,
        out int length)
    {
        length = 0;
        for (int index = start; index < instructions.Count && index - start < MaxArmLength; index++)
        {
            var code = instructions[index].OpCode.Code;
            // The check skips the arm's first row, because the target arm's first instruction is
            // always a branch target.
            if (index > start && branchTargets.Contains(instructions[index]))
                return false;
            if (IsTerminator(code))
            {
                length = index - start + 1;
                return true;
            }
            // A conditional branch or switch inside an arm could reach other code, so the arm is
            // rejected.
            if (BranchArity(code) != 0 || code == CilCode.Switch)
                return false;
        }

        return false;
    }

    private static bool SameInstruction(CilInstruction left, CilInstruction right)
    {
        if (left.OpCode != right.OpCode)
            return false;

        // Labels match by target identity, so two br instructions to the same label compare equal.
        // Members match by FullName, and other operands by object.Equals, which treats two nulls
        // or equal boxed numbers as equal.
        return (left.Operand, right.Operand) switch
        {
            (CilInstructionLabel leftLabel, CilInstructionLabel rightLabel) => ReferenceEquals(leftLabel.Instruction, rightLabel.Instruction),
            (IMemberDescriptor leftMember, IMemberDescriptor rightMember) => leftMember.FullName == rightMember.FullName,
            var pair => Equals(left.Operand, right.Operand)
        };
    }

    /// <summary>
    /// These are the unconditional exits that can close an arm.
    /// </summary>
    private static bool IsTerminator(CilCode code) => code is CilCode.Ret or CilCode.Br_S or CilCode.Br or CilCode.Throw
        or CilCode.Endfinally or CilCode.Leave or CilCode.Leave_S or CilCode.Endfilter or CilCode.Rethrow;

    private static int BranchArity(CilCode code) => code switch
    {
        CilCode.Brfalse or CilCode.Brtrue or CilCode.Brfalse_S or CilCode.Brtrue_S => 1,
        CilCode.Beq or CilCode.Bge or CilCode.Bgt or CilCode.Ble or CilCode.Blt or CilCode.Bne_Un
            or CilCode.Bge_Un or CilCode.Bgt_Un or CilCode.Ble_Un or CilCode.Blt_Un
            or CilCode.Beq_S or CilCode.Bge_S or CilCode.Bgt_S or CilCode.Ble_S or CilCode.Blt_S
            or CilCode.Bne_Un_S or CilCode.Bge_Un_S or CilCode.Bgt_Un_S or CilCode.Ble_Un_S or CilCode.Blt_Un_S => 2,
        _ => 0
    };

    /// <summary>
    /// Relies on the CilCode ordering, where ldc.i4.m1 through ldc.r8 spans every ldc.i4 short form
    /// plus ldc.i4.s, ldc.i4, ldc.i8, ldc.r4 and ldc.r8.
    /// </summary>
    private static bool IsConstant(CilCode code) => code is >= CilCode.Ldc_I4_M1 and <= CilCode.Ldc_R8;
}
