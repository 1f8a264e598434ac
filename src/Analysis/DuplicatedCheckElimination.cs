using System.Collections.Generic;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using static Cpp2IL.Core.Analysis.EmptyDiscardElimination;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes an evaluation whose result is discarded with <c>pop</c> when the very same instruction sequence
/// follows the <c>pop</c> and evaluates the value again. Only short runs (at most <see cref="MaxRunLength"/>
/// instructions) made of loads, conversions, type tests and arithmetic or comparison operators are considered.
/// Neither the <c>pop</c> nor any instruction of the removed run may be a branch target or an instruction
/// pinned by <see cref="EmptyDiscardElimination"/>.
/// </summary>
public static class DuplicatedCheckElimination
{
    private const int MaxRunLength = 8;

    public static void Run(CilMethodBody body)
    {
        var instructions = body.Instructions;

        if (instructions.Count < 3)
            return;

        instructions.CalculateOffsets();

        var pinned = CollectPinnedInstructions(body);
        var branchTargets = CollectBranchTargets(body);

        bool removed = false;

        //A pop needs at least one instruction before it and one after it to be part of a duplicated run.
        for (int i = instructions.Count - 2; i >= 1; i--)
        {
            if (instructions[i].OpCode.Code != CilCode.Pop)
                continue;

            int runLength = MatchedRunLength(body, i, branchTargets, pinned);

            if (runLength == 0)
                continue;

            //Remove the discarded run together with its pop.
            for (int j = 0; j <= runLength; j++)
                instructions.RemoveAt(i - runLength);

            removed = true;

            //Continue scanning before the removed run.
            i -= runLength;
        }

        if (removed)
            instructions.CalculateOffsets();
    }

    //Returns the length of the run directly before the pop that produces exactly the popped value and is repeated
    //verbatim directly after the pop, or 0 if there is no such run.
    private static int MatchedRunLength(CilMethodBody body, int popIndex, HashSet<CilInstruction> branchTargets,
        HashSet<CilInstruction> pinned)
    {
        var instructions = body.Instructions;
        var popped = instructions[popIndex];

        if (branchTargets.Contains(popped) || pinned.Contains(popped))
            return 0;

        //`depth` is the number of values the run still has to produce for the pop; the run ends where it reaches zero.
        int depth = 1;

        for (int k = 1; k <= MaxRunLength; k++)
        {
            int instructionIndex = popIndex - k;
            if (instructionIndex < 0)
                return 0;

            var candidate = instructions[instructionIndex];

            if (!RaisesAtMostAnException(candidate))
                return 0;

            if (branchTargets.Contains(candidate) || pinned.Contains(candidate))
                return 0;

            int pushes = candidate.GetStackPushCount();
            int pops = candidate.GetStackPopCount(body);

            if (pushes < 0 || pops < 0)
                return 0;

            depth += pops - pushes;

            //The run would leave more values on the stack than the pop consumes.
            if (depth < 0)
                return 0;

            if (depth == 0)
            {
                //The run must be repeated instruction for instruction right after the pop.
                if (popIndex + k >= instructions.Count)
                    return 0;

                for (int j = 0; j < k; j++)
                    if (!SameInstruction(instructions[instructionIndex + j], instructions[popIndex + 1 + j]))
                        return 0;

                return k;
            }
        }

        return 0;
    }

    private static bool SameInstruction(CilInstruction left, CilInstruction right) =>
        left.OpCode == right.OpCode && Equals(left.Operand, right.Operand);

    /// <summary>
    /// True only for instructions that compute a value from their operands and have no other side effect, so
    /// any exception they can raise is raised again by the identical copy that follows the pop.
    /// </summary>
    private static bool RaisesAtMostAnException(CilInstruction instruction) => instruction.OpCode.Code switch
    {
        //Argument, local, constant, string and token loads.
        CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3 or
            CilCode.Ldarg_S or CilCode.Ldarga_S or CilCode.Ldarg or CilCode.Ldarga or
            CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3 or
            CilCode.Ldloc_S or CilCode.Ldloca_S or CilCode.Ldloc or CilCode.Ldloca or CilCode.Ldnull or
            CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or
            CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or
            CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or
            CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or CilCode.Ldstr or
            CilCode.Ldtoken or CilCode.Sizeof => true,

        //Indirect, object, field and array element loads.
        CilCode.Ldind_I1 or CilCode.Ldind_U1 or CilCode.Ldind_I2 or CilCode.Ldind_U2 or
            CilCode.Ldind_I4 or CilCode.Ldind_U4 or CilCode.Ldind_I8 or CilCode.Ldind_I or
            CilCode.Ldind_R4 or CilCode.Ldind_R8 or CilCode.Ldind_Ref or CilCode.Ldobj or
            CilCode.Ldfld or CilCode.Ldflda or CilCode.Ldsfld or CilCode.Ldsflda or
            CilCode.Ldlen or CilCode.Ldelema or
            CilCode.Ldelem_I1 or CilCode.Ldelem_U1 or CilCode.Ldelem_I2 or CilCode.Ldelem_U2 or
            CilCode.Ldelem_I4 or CilCode.Ldelem_U4 or CilCode.Ldelem_I8 or CilCode.Ldelem_I or
            CilCode.Ldelem_R4 or CilCode.Ldelem_R8 or CilCode.Ldelem_Ref or CilCode.Ldelem => true,

        //Arithmetic, bitwise and comparison operators.
        CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Div_Un or
            CilCode.Rem or CilCode.Rem_Un or CilCode.And or CilCode.Or or CilCode.Xor or
            CilCode.Shl or CilCode.Shr or CilCode.Shr_Un or CilCode.Neg or CilCode.Not or
            CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un => true,

        //Conversions and type tests.
        CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_I8 or
            CilCode.Conv_U1 or CilCode.Conv_U2 or CilCode.Conv_U4 or CilCode.Conv_U8 or
            CilCode.Conv_I or CilCode.Conv_U or CilCode.Conv_R4 or CilCode.Conv_R8 or CilCode.Conv_R_Un or
            CilCode.Castclass or CilCode.Isinst or CilCode.Unbox or CilCode.Unbox_Any => true,

        _ => false
    };
}
