/*
 * Rewrites an int32-returning method body that chooses between two pure int32 expressions through
 * two locals and one conditional branch into a version with one inverted branch, a direct return
 * on each arm, and no locals. Run matches the instruction shape by the positions of exactly three
 * local stores. It uses Pure to check that each expression uses only int32 arguments, constants
 * and simple arithmetic, and Inverse to flip the comparison. Append copies each expression into
 * the new instruction list, writing an argument added to itself as a multiply by two.
 */
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

/// Rewrites an int-returning body that picks one of two pure values through
/// locals and a single conditional branch into an inverted branch with a
/// direct return on each arm, dropping the locals.
internal static class PureReturnChoiceSpelling
{
    /// <summary>
    /// Returns true only after rewriting the body; every false return happens before the
    /// instructions or locals are touched.
    /// </summary>
    internal static bool Run(CilMethodBody body)
    {
        // The rewrite replaces the whole instruction list, so bodies with handlers, whose ranges
        // point at those instructions, are left alone.
        if (body.Owner?.Signature?.ReturnType.ElementType != ElementType.I4 ||
            body.ExceptionHandlers.Count != 0)
        {
            return false;
        }

        // Nops are ignored while matching and are dropped from the rewritten body.
        var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var stores = rows.Select((r, i) => (r, i)).Where(p => p.r.IsStloc()).Select(p => p.i).ToArray();
        // The three stores are slot = A, base_ = B, and base_ = slot on the fall-through arm.
        if (stores.Length != 3)
        {
            return false;
        }

        var firstStore = stores[0];
        var secondStore = stores[1];
        // The conditional branch sits two rows before the third store, just ahead of the ldloc
        // slot feeding that store.
        var branch = stores[2] - 2;
        // Example with one-row A and B and two-row C: 0 A, 1 stloc slot, 2 B, 3 stloc base_, 4-5
        // C, 6 branch, 7 ldloc slot, 8 stloc base_, 9 ldloc base_, 10 ret, 11 ldloc base_, 12 ret;
        // stores are 1, 3, 8, so branch is 6, the length 13 is 8 + 5, and the branch must target
        // row 11.
        if (rows.Length != stores[2] + 5 || !rows[stores[2] - 1].IsLdloc() || !rows[stores[2] + 1].IsLdloc() ||
            !rows[stores[2] + 3].IsLdloc() || rows[stores[2] + 2].OpCode.Code != CilCode.Ret ||
            rows[stores[2] + 4].OpCode.Code != CilCode.Ret ||
            rows[branch].Operand is not CilInstructionLabel { Instruction: { } } label ||
            label.Instruction != rows[stores[2] + 3] ||
            !Inverse(rows[branch].OpCode.Code, out var inverse))
        {
            return false;
        }

        var slot = rows[firstStore].GetLocalVariable(body.LocalVariables);
        var base_ = rows[secondStore].GetLocalVariable(body.LocalVariables);
        // A and B must each leave one value and C two for the comparison, and the loads and third
        // store must use the expected local, so the method returns B when the comparison holds and
        // A otherwise.
        if (slot == base_ || slot.VariableType.ElementType != ElementType.I4 ||
            base_.VariableType.ElementType != ElementType.I4 ||
            slot != rows[stores[2] - 1].GetLocalVariable(body.LocalVariables) ||
            new[] { stores[2], stores[2] + 1, stores[2] + 3 }.Any(i => base_ != rows[i].GetLocalVariable(body.LocalVariables)) ||
            !Pure(body, rows.Take(firstStore), 1) || !Pure(body, rows.Skip(firstStore + 1).Take(secondStore - firstStore - 1), 1) ||
            !Pure(body, rows.Skip(secondStore + 1).Take(branch - secondStore - 1), 2))
        {
            return false;
        }
        // Any other branch or switch target, including on the unfiltered nops, would be lost when
        // the list is rebuilt.
        if (body.Instructions.Any(r => r != rows[branch] && (r.Operand is ICilLabel ||
                r.Operand is IEnumerable<ICilLabel>)))
        {
            return false;
        }

        var spelled = new List<CilInstruction>();
        Append(spelled, rows.Skip(secondStore + 1).Take(branch - secondStore - 1));
        // The inverted branch jumps to the A arm when the comparison fails; otherwise execution
        // falls through to return B, matching the original, where the taken branch returned base_
        // still holding B.
        var exit = new CilInstruction(inverse);
        spelled.Add(exit);
        Append(spelled, rows.Skip(firstStore + 1).Take(secondStore - firstStore - 1));
        spelled.Add(new CilInstruction(CilOpCodes.Ret));
        var secondStart = spelled.Count;
        Append(spelled, rows.Take(firstStore));
        spelled.Add(new CilInstruction(CilOpCodes.Ret));
        // A left one value in Pure, so it has at least one row and spelled[secondStart] exists.
        exit.Operand = spelled[secondStart].CreateLabel();
        body.Instructions.Clear();
        foreach (var row in spelled)
        {
            body.Instructions.Add(row);
        }

        // The rewritten body has no local loads or stores, so the locals can go.
        body.LocalVariables.Clear();
        return true;
    }

    /// Accept stack expressions containing loads of int32 arguments, integer
    /// literals, and add, sub, mul, and, or and xor; every other operation is
    /// rejected.  The expression must leave exactly `wanted` values.
    private static bool Pure(CilMethodBody body,
        IEnumerable<CilInstruction> expression, int wanted)
    {
        // Counts values on the evaluation stack as the expression runs.
        var depth = 0;
        foreach (var row in expression)
        {
            if (row.IsLdarg())
            {
                if (row.GetParameter(body.Owner.Parameters).ParameterType.ElementType !=
                    ElementType.I4)
                {
                    return false;
                }
                ++depth;
                continue;
            }

            if (row.IsLdcI4())
            {
                ++depth;
                continue;
            }

            var code = row.OpCode.Code;
            // These ranges cover add, sub, mul and and, or, xor, each popping two values and
            // pushing one.
            if (code is >= CilCode.Add and <= CilCode.Mul or
                    >= CilCode.And and <= CilCode.Xor)
            {
                // A binary operation with fewer than two values on the stack is rejected.
                if (depth < 2)
                {
                    return false;
                }
                --depth;
            }
            else
            {
                return false;
            }
        }
        return depth == wanted;
    }

    /// Copies an expression, spelling `x + x` on one argument as `x * 2`.
    private static void Append(List<CilInstruction> output,
        IEnumerable<CilInstruction> expression)
    {
        // Example: ldarg.1, ldarg.1, add becomes ldarg.1, ldc.i4.2, mul, which gives the same
        // int32 result, overflow wrap included. Every row is copied into a new instruction.
        var rows = expression.ToArray();
        for (var i = 0; i < rows.Length; ++i)
        {
            if (i + 2 < rows.Length && rows[i].IsLdarg() && rows[i + 1].IsLdarg() &&
                rows[i + 2].OpCode.Code == CilCode.Add &&
                SameArgument(rows[i], rows[i + 1]))
            {
                output.Add(new CilInstruction(rows[i].OpCode, rows[i].Operand));
                output.Add(new CilInstruction(CilOpCodes.Ldc_I4_2));
                output.Add(new CilInstruction(CilOpCodes.Mul));
                i += 2;
                continue;
            }
            output.Add(new CilInstruction(rows[i].OpCode, rows[i].Operand));
        }
    }

    /// <summary>
    /// Compares opcode and operand, so two spellings that load the same parameter with different
    /// opcodes do not match.
    /// </summary>
    private static bool SameArgument(CilInstruction a, CilInstruction b)
    {
        return a.OpCode == b.OpCode && Equals(a.Operand, b.Operand);
    }

    /// <summary>
    /// Short and long forms map to the long inverse, which holds any branch distance. The operands
    /// are int32, so each pair is an exact negation, and unsigned compares stay unsigned.
    /// </summary>
    private static bool Inverse(CilCode code, out CilOpCode inverse)
    {
        inverse = code switch
        {
            CilCode.Bgt or CilCode.Bgt_S => CilOpCodes.Ble,
            CilCode.Bge or CilCode.Bge_S => CilOpCodes.Blt,
            CilCode.Ble or CilCode.Ble_S => CilOpCodes.Bgt,
            CilCode.Blt or CilCode.Blt_S => CilOpCodes.Bge,
            CilCode.Bgt_Un or CilCode.Bgt_Un_S => CilOpCodes.Ble_Un,
            CilCode.Bge_Un or CilCode.Bge_Un_S => CilOpCodes.Blt_Un,
            CilCode.Ble_Un or CilCode.Ble_Un_S => CilOpCodes.Bgt_Un,
            CilCode.Blt_Un or CilCode.Blt_Un_S => CilOpCodes.Bge_Un,
            CilCode.Beq or CilCode.Beq_S => CilOpCodes.Bne_Un,
            CilCode.Bne_Un or CilCode.Bne_Un_S => CilOpCodes.Beq,
            _ => default,
        };
        // Unlisted opcodes map to default and return false, so Run rejects them.
        return inverse != default;
    }
}
