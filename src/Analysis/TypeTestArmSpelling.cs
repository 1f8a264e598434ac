/*
 * Rewrites a bool-returning method body whose first conditional branch is a brtrue on an isinst
 * result, where that brtrue skips an early "ldc.i4 0; ret" pair. If every shape check passes, the
 * branch is flipped to brfalse and that pair is moved after the rest of the code, so the matching
 * path falls through. Otherwise the body is left untouched.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis
{
    internal static class TypeTestArmSpelling
    {
        internal static bool Run(CilMethodBody body)
        {
            var m = body.Owner;
            if (m is null || m.Signature?.ReturnType.ElementType != ElementType.Boolean)
                return false;
            // The reordering below adjusts no handler ranges, so bodies with handlers are refused.
            if (body.ExceptionHandlers.Count != 0
                || body.Instructions.Any(r => r.OpCode.OpCodeType == CilOpCodeType.Prefix || r.OpCode.Code == CilCode.Jmp))
                return false;
            // The list is rebuilt from rows at the end, so a rewrite also removes any nops from
            // the body.
            var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
            var branchIndex = Array.FindIndex(rows, r => r.OpCode.FlowControl == CilFlowControl.ConditionalBranch);
            // The branch at index b must be brtrue to b+3, with ldc.i4 0 at b+1 and ret at b+2.
            if (branchIndex < 3 || branchIndex + 5 >= rows.Length
                || rows[branchIndex].OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S)
                || rows[branchIndex].Operand is not CilInstructionLabel {
                       Instruction: { } target } || target != rows[branchIndex + 3] || !rows[branchIndex + 1].IsLdcI4() || rows[branchIndex + 1].GetLdcI4Constant() != 0
                || rows[branchIndex + 2].OpCode.Code != CilCode.Ret || rows[^1].OpCode.Code != CilCode.Ret
                || !BooleanExpressionArmSpelling.BooleanResult(rows[^2]))
                return false;
            // The three rows before the branch must be isinst T, stloc x, ldloc x, and the local x
            // must be declared as T.
            if (rows[branchIndex - 3].OpCode.Code != CilCode.Isinst
                || rows[branchIndex - 3].Operand is not ITypeDefOrRef source || !rows[branchIndex - 2].IsStloc() || !rows[branchIndex - 1].IsLdloc())
                return false;
            var sourceLocal = rows[branchIndex - 2].GetLocalVariable(body.LocalVariables);
            if (sourceLocal != rows[branchIndex - 1].GetLocalVariable(body.LocalVariables)
                || !SignatureComparer.Default.Equals(sourceLocal.VariableType.ToTypeDefOrRef(), source)
                || rows.Take(branchIndex - 3).Any(r => r.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)))
                return false;
            var tail = rows.Skip(branchIndex + 3).ToArray();
            if (!tail.Any(r => r.OpCode.FlowControl == CilFlowControl.ConditionalBranch) || tail.Count(r => r.OpCode.Code == CilCode.Ret) < 2)
                return false;
            var labels = rows.SelectMany(r => TerminalArmSpelling.Labels(r).Select(l => (r, l))).ToArray();
            // Every label found must be an instruction label pointing to a later row than its
            // source.
            if (labels.Any(p => p.l is not CilInstructionLabel) || labels.Any(p => p.l is CilInstructionLabel l
                    && Array.FindIndex(rows, r => r == l.Instruction) <= Array.FindIndex(rows, r => r == p.r)))
                return false;
            rows[branchIndex].OpCode = CilOpCodes.Brfalse;
            rows[branchIndex].Operand = rows[branchIndex + 1].CreateLabel();
            body.Instructions.Clear();
            // [ldarg.0, isinst T, stloc.0, ldloc.0, brtrue L, ldc.i4.0, ret, L: …, ret] becomes
            // [ldarg.0, isinst T, stloc.0, ldloc.0, brfalse F, L: …, ret, F: ldc.i4.0, ret].
            foreach (var row in rows.Take(branchIndex + 1).Concat(tail).Concat(rows.Skip(branchIndex + 1).Take(2)))
                body.Instructions.Add(row);
            return true;
        }
    }
}
