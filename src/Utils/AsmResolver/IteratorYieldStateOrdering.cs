/*
 * Scans the MoveNext methods of each iterator state machine that has an int <>1__state field and a
 * <>2__current field. The inner Run gives up on a body whose branch or switch targets are not
 * resolved rows of it. It then collects those targets and the handler boundary offsets, and it
 * matches the yield pattern with a small stack-depth count between the two stores. StoresOrdered
 * totals the moves of the latest Run.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// A yield return in <c>MoveNext</c> stores <c>&lt;&gt;1__state</c>, then <c>&lt;&gt;2__current</c>, then
/// returns true. Move the state store to just before that return. The original rows become nops, so
/// branch targets and handler boundaries stay valid.
/// </summary>
public static class IteratorYieldStateOrdering
{
    /// <summary>
    /// Reset at the start of each Run and increased by the count that each body reports.
    /// </summary>
    public static int StoresOrdered { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        StoresOrdered = 0;
        foreach (var module in modules)
        foreach (var type in module.GetAllTypes())
        foreach (var method in type.Methods)
        {
            if (!method.CustomAttributes.Any(a =>
                    a.Constructor?.DeclaringType?.FullName ==
                    typeof(System.Runtime.CompilerServices.IteratorStateMachineAttribute).FullName))
                continue;
            var machine = StateMachineDeclaration.FindStateMachine(type, method);
            if (machine == null)
                continue;
            var state = machine.Fields.FirstOrDefault(f =>
                !f.IsStatic && f.Name == "<>1__state" && f.Signature?.FieldType.FullName == "System.Int32");
            var current = machine.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>2__current");
            if (state == null || current == null)
                continue;
            foreach (var next in machine.Methods.Where(m => !m.IsStatic && m.Name == "MoveNext" && m.Parameters.Count == 0 && m.Signature?.ReturnType.FullName == "System.Boolean"))
                if (next.CilMethodBody is { } body)
                    StoresOrdered += Run(body, state, current);
        }
    }

    internal static int Run(CilMethodBody body, FieldDefinition state, FieldDefinition current)
    {
        var rows = body.Instructions;
        // After macro expansion, ldarg.0 appears as ldarg with a parameter operand, which is the
        // only form IsThis accepts.
        rows.ExpandMacros();
        rows.CalculateOffsets();
        // Every branch and switch target must be an instruction of this body; all of them are
        // collected so that no moved row can be a jump target.
        var entries = new HashSet<CilInstruction>();
        foreach (var row in rows)
        {
            if (row.OpCode.OperandType is CilOperandType.InlineBrTarget or CilOperandType.ShortInlineBrTarget)
            {
                // An unresolved branch makes it impossible to tell which rows are jump targets, so
                // nothing in this body is moved.
                if (row.Operand is not CilInstructionLabel { Instruction: not null } next) return 0;
            }
            if (row.OpCode.OperandType == CilOperandType.InlineSwitch && (row.Operand is not IList<ICilLabel> l || l.Any(t => t is not CilInstructionLabel { Instruction: not null }))) return 0;
            if (row.Operand is CilInstructionLabel one && one.Instruction is { } e) entries.Add(e);
            if (row.Operand is IList<ICilLabel> many) foreach (var o in many.OfType<CilInstructionLabel>()) if (o.Instruction is { } e2) entries.Add(e2);
        }
        if (entries.Any(e => !rows.Contains(e))) return 0;
        var boundaries = new HashSet<int>();
        // Handler boundaries are kept as offsets, the filter start only when present, and are
        // compared with the row offsets computed above.
        foreach (var h in body.ExceptionHandlers) foreach (var l in new ICilLabel?[] { h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart }) if (l != null) boundaries.Add(l.Offset);

        var moved = 0;
        // The shortest match needs eight rows from i: ldarg.0, a positive ldc.i4, stfld state,
        // ldarg.0, a value, stfld current, ldc.i4 1, ret.
        for (var i = 0; i + 7 < rows.Count; i++)
        {
            if (!IsThis(rows[i]) || !rows[i + 1].IsLdcI4() || rows[i + 1].GetLdcI4Constant() <= 0) continue;
            if (rows[i + 2].OpCode.Code != CilCode.Stfld || !SameField(rows[i + 2].Operand, state) || !IsThis(rows[i + 3])) continue;

            var j = i + 4;
            // receivers counts stack values after the this load at row i+3; the current store is
            // accepted only when exactly two remain, this and the value.
            var receivers = 1;
            var storeAt = -1;
            // Scans rows i+4 to i+32; for ldloc 1, ldc.i4 2, add after the this load, the depth
            // goes 2, 3, 2, so a following stfld of <>2__current is accepted.
            for (; j < rows.Count && j <= i + 32; j++)
            {
                var r = rows[j];
                if (r.OpCode.Code == CilCode.Stfld)
                {
                    if (receivers != 2 || !SameField(r.Operand, current)) break;
                    storeAt = j;
                    break;
                }
                if (r.IsLdcI4() || r.OpCode.Code is CilCode.Ldnull or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 || r.IsLdloc() || r.IsLdarg()) { receivers++; continue; }
                // Loading another field of the machine through this keeps the counted stack depth.
                if (r.OpCode.Code == CilCode.Ldfld && r.Operand is FieldDefinition cleared && !cleared.IsStatic && cleared.DeclaringType == state.DeclaringType && cleared != state && IsThis(rows[j - 1])) continue;
                // Binary operators need at least three counted values (this plus two operands) and
                // leave one result; unary ones need two and keep the depth.
                if (r.OpCode.Code is CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Shl or CilCode.Shr or CilCode.Shr_Un && receivers >= 3) { receivers--; continue; }
                if (r.OpCode.Code is CilCode.Neg or CilCode.Not && receivers >= 2) continue;
                break;
            }
            // The current store must be followed directly by ldc.i4 1 and ret, the return true of
            // a yield.
            if (storeAt < 0 || storeAt + 2 >= rows.Count || rows[storeAt + 1].IsLdcI4() == false || rows[storeAt + 1].GetLdcI4Constant() != 1 || rows[storeAt + 2].OpCode.Code != CilCode.Ret) continue;

            // Rows i+1 through storeAt may not be jump targets or boundaries; row i may be one,
            // because it becomes a nop that falls through into the same steps.
            if (Enumerable.Range(i + 1, storeAt - i).Any(k => entries.Contains(rows[k]) || boundaries.Contains(rows[k].Offset))) continue;
            if (boundaries.Contains(rows[storeAt + 1].Offset)) continue;
            // Copies are new instructions, so labels that pointed at row i stay on the nop left
            // behind.
            var write = rows.Skip(i).Take(3).Select(r => new CilInstruction(r.OpCode, r.Operand)).ToArray();
            foreach (var old in rows.Skip(i).Take(3)) { old.OpCode = CilOpCodes.Nop; old.Operand = null; }
            for (var k = 0; k < write.Length; k++) rows.Insert(storeAt + 1 + k, write[k]);
            moved++;
            // Resume so that the loop's increment lands on the ldc.i4 1 that now follows the three
            // inserted copies.
            i = storeAt + write.Length;
        }
        return moved;
    }

    /// <summary>
    /// Only the same FieldDefinition object matches; any other descriptor of the field does not.
    /// </summary>
    private static bool SameField(object? operand, FieldDefinition field) => ReferenceEquals(operand, field);

    private static bool IsThis(CilInstruction row) => row.IsLdarg() && row.OpCode.Code == CilCode.Ldarg && row.Operand is Parameter { MethodSignatureIndex: 0 };
}
