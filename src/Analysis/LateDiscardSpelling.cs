/*
 * Turns each pop into a nop when its value comes straight from a constant, ldnull, dup or a local
 * load, along with that load, working in place on the instruction list. Run collects label targets
 * exactly as the arithmetic pass does and aborts on any label that does not point into the body.
 * For each pop it then skips back over nops to the producing instruction and checks it with
 * CopyOrLoad.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes a constant load, local load or <c>dup</c> that is immediately discarded by <c>pop</c>.
/// Both instructions become <c>nop</c> unless a branch or exception handler label targets the
/// pair, or an instruction prefix precedes the load.
/// </summary>
internal static class LateDiscardSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        var rows = body.Instructions;
        var entries = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);
        var labels = new HashSet<CilInstruction>(rows, ExceptionHandlerEmission.ByReference.Instance);

        bool TargetOnly(ICilLabel? label, bool optional)
        {
            // Only exception handler labels may be null; a null branch label aborts Run.
            if (label == null) return optional;
            if (label is not CilInstructionLabel { Instruction: { } instruction }
                || !labels.Contains(instruction)) return false;
            entries.Add(instruction);
            return true;
        }

        foreach (var row in rows)
            foreach (var label in TerminalArmSpelling.Labels(row))
                if (!TargetOnly(label, false)) return false;
        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in new ICilLabel?[] { handler.TryStart, handler.TryEnd, handler.HandlerStart,
                         handler.HandlerEnd, handler.FilterStart })
                if (!TargetOnly(label, true)) return false;

        bool changed = false, stackComputed = false;
        for (var pop = 1; pop < rows.Count; pop++)
        {
            if (rows[pop].OpCode.Code != CilCode.Pop) continue;
            // Nops between the load and the pop are skipped, so ldloc.0; nop; pop still matches.
            var start = pop - 1;
            while (start >= 0 && rows[start].OpCode.Code == CilCode.Nop) start--;
            if (start < 0 || !CopyOrLoad(rows[start], body)) continue;

            var previous = start - 1;
            while (previous >= 0 && rows[previous].OpCode.Code == CilCode.Nop) previous--;
            var edgeOpen = previous < 0 || rows[previous].OpCode.OpCodeType != CilOpCodeType.Prefix;

            if (!edgeOpen) continue;
            // The range covers the pop and any nops before it but not the load, so a jump to the
            // load itself is allowed.
            if (Enumerable.Range(start + 1, pop - start).Any(index => entries.Contains(rows[index])))
                continue;

            if (!stackComputed)
            {
                // Computed once, before the first edit, so a failure returns false with nothing
                // changed.
                try { body.ComputeMaxStack(); }
                catch { return false; }
                stackComputed = true;
            }

            // Only the load and the pop are rewritten; nops between them stay as they are.
            var copy = rows[start]; (copy.OpCode, copy.Operand) = (CilOpCodes.Nop, null);
            var discard = rows[pop]; (discard.OpCode, discard.Operand) = (CilOpCodes.Nop, null);
            changed = true;
        }

        return changed;
    }

    private static bool CopyOrLoad(CilInstruction row, CilMethodBody body)
    {
        bool constant = row.IsLdcI4() || row.OpCode.Code is CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8
            or CilCode.Ldnull or CilCode.Dup;
        if (constant) return true;

        // A local load counts only if its operand resolves against the body's locals; a failing
        // lookup returns false.
        if (row.IsLdloc())
        {
            try
            {
                row.GetLocalVariable(body.LocalVariables);
                return true;
            }
            catch { return false; }
        }

        return false;
    }
}
