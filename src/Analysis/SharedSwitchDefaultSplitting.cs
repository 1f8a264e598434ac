/*
 * Gives a conditional branch that shares a switch's fall-through default assignment its own copy
 * of that assignment. Run first rejects bodies that have labels not bound to instructions, or that
 * use short branches. It then matches each switch against a fixed shape: the switch, a constant
 * stored to an Int32 local, then a join instruction that every other case arm reaches after
 * storing a constant to the same local. If the shape holds and exception regions keep all the
 * sites together, the assignment is cloned before the join and one earlier conditional branch is
 * redirected to the clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

public static class SharedSwitchDefaultSplitting
{
    /// <summary>
    /// Returns the number of switches split, or 0 if the whole body is rejected; report gets one
    /// reason string for each switch that is split or skipped.
    /// </summary>
    public static int Run(CilMethodBody body, Action<string>? report = null)
    {
        CilInstructionCollection il = body.Instructions;
        foreach (CilInstruction instruction in il)
        {
            // Later matching compares label.Instruction by reference, so any label not bound to an
            // instruction aborts the pass.
            if (instruction.Operand is ICilLabel label && label is not CilInstructionLabel)
            {
                report?.Invoke("unresolved-label");
                return 0;
            }
            if (instruction.Operand is IList<ICilLabel> targets && targets.Any(l => l is not CilInstructionLabel))
            {
                report?.Invoke("unresolved-label");
                return 0;
            }
        }
        foreach (CilExceptionHandler handler in body.ExceptionHandlers)
        {
            if (new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart }
                .Any(l => l is not null && l is not CilInstructionLabel))
            {
                report?.Invoke("unresolved-clause");
                return 0;
            }
        }
        il.CalculateOffsets();
        // Inserted code can push a short branch's one-byte offset out of range, so any short
        // branch or leave.s rejects the body.
        if (il.Any(i => i.OpCode.Code is >= CilCode.Br_S and <= CilCode.Blt_Un_S or CilCode.Leave_S))
        {
            report?.Invoke("short-branch");
            return 0;
        }

        int split = 0;
        // Switches are collected first because inserts shift indices, so each switch's index is
        // looked up again.
        CilInstruction[] switches = il.Where(i => i.OpCode.Code == CilCode.Switch).ToArray();
        for (int s = 0; s < switches.Length; s++)
        {
            CilInstruction sw = switches[s];
            int swIndex = il.IndexOf(sw);
            // The three instructions after the switch are the default constant, its store and the
            // join, named old.
            if (swIndex + 3 >= il.Count || sw.Operand is not IList<ICilLabel> targets || targets.Count < 2) continue;
            CilInstruction def = il[swIndex + 1];
            CilInstruction store = il[swIndex + 2];
            CilInstruction old = il[swIndex + 3];
            if (!IsConstant(def) || store.OpCode.Code != CilCode.Stloc || store.Operand is not CilLocalVariable temp || temp.VariableType.FullName != "System.Int32")
            {
                report?.Invoke("default-not-int32-assignment");
                continue;
            }
            // The default assignment must itself be one of the table targets, e.g. table [A, def].
            CilInstruction[] targetInstructions = targets.OfType<CilInstructionLabel>().Select(l => l.Instruction).Distinct().ToArray();
            if (targetInstructions.Any(t => t is null || !il.Contains(t)) || !targetInstructions.Contains(def))
            {
                report?.Invoke("unresolved-target");
                continue;
            }
            bool shape = true;
            // Each other arm must be exactly ldc.i4*, stloc temp, br old, e.g. A: ldc.i4.1; stloc
            // t; br old.
            foreach (CilInstruction otherArm in targetInstructions.Where(t => t != def))
            {
                int arm = il.IndexOf(otherArm);
                shape &= arm + 2 < il.Count && IsConstant(il[arm]) && il[arm + 1].OpCode.Code == CilCode.Stloc
                    && il[arm + 1].Operand == temp && il[arm + 2].OpCode.Code is CilCode.Br or CilCode.Br_S
                    && il[arm + 2].Operand is CilInstructionLabel common && common.Instruction == old;
            }
            if (!shape)
            {
                report?.Invoke("arm-not-common-assignment");
                continue;
            }
            // Exactly one branch outside the table may target def; it must be conditional and come
            // before the switch.
            CilInstruction[] external = il.Where(i => i.Operand is CilInstructionLabel local && local.Instruction == def).ToArray();
            if (external.Length != 1 || external[0].OpCode.FlowControl != CilFlowControl.ConditionalBranch || il.IndexOf(external[0]) >= swIndex)
            {
                report?.Invoke("not-one-external-condition");
                continue;
            }
            CilInstruction edge = external[0];
            // Other entries into the store, or other switch tables pointing at def or store, block
            // the split.
            if (il.Any(i => (i.Operand is CilInstructionLabel local && local.Instruction == store)
                || (!ReferenceEquals(i, sw) && i.Operand is IList<ICilLabel> labels
                    && labels.OfType<CilInstructionLabel>().Any(l => l.Instruction == def || l.Instruction == store))))
            {
                report?.Invoke("assignment-interior-entry");
                continue;
            }
            if (!SameRegions(body, edge, sw, def, store, old))
            {
                report?.Invoke("exception-region-boundary");
                continue;
            }

            CilInstruction fallback = new(def.OpCode, def.Operand);
            int insert = il.IndexOf(old);
            // The layout becomes def; store; br old; copy; store copy; br old; old, and the first
            // br keeps the switch's fall-through from running the copy.
            il.Insert(insert++, new CilInstruction(CilOpCodes.Br, new CilInstructionLabel(old)));
            il.Insert(insert++, fallback);
            il.Insert(insert++, new CilInstruction(store.OpCode, store.Operand));
            il.Insert(insert, new CilInstruction(CilOpCodes.Br, new CilInstructionLabel(old)));
            // Only this edge moves to the copy; the switch table still targets def.
            edge.Operand = new CilInstructionLabel(fallback);
            il.CalculateOffsets();
            split++;
            report?.Invoke("split");
        }
        if (split > 0) il.CalculateOffsets();
        return split;
    }

    /// <summary>
    /// Covers ldc.i4.m1 through ldc.i4, including ldc.i4.s and the 0 to 8 shorthands.
    /// </summary>
    private static bool IsConstant(CilInstruction i)
        => i.OpCode.Code is >= CilCode.Ldc_I4_M1 and <= CilCode.Ldc_I4;

    /// <summary>
    /// True when no handler boundary falls on a site and each range holds all of the sites or none
    /// of them.
    /// </summary>
    private static bool SameRegions(CilMethodBody body, params CilInstruction[] sites)
    {
        CilInstructionCollection il = body.Instructions;
        foreach (CilExceptionHandler handler in body.ExceptionHandlers)
        {
            if (new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart }
                .OfType<CilInstructionLabel>().Any(l => l.Instruction is not null && sites.Contains(l.Instruction)))
                return false;
            foreach ((ICilLabel? begin, ICilLabel? finish) in new[] {
                (handler.TryStart, handler.TryEnd), (handler.HandlerStart, handler.HandlerEnd), (handler.FilterStart, handler.HandlerStart) })
            {
                if (begin is null) continue;
                int start = begin is CilInstructionLabel a && a.Instruction is not null ? il.IndexOf(a.Instruction) : -1;
                // A null end runs the range to the end of the body; a filter range ends at
                // HandlerStart.
                int end = finish is null ? il.Count : finish is CilInstructionLabel b && b.Instruction is not null ? il.IndexOf(b.Instruction) : -1;
                if (start < 0 || end < start) return false;
                // If any two sites disagree about being inside the range, the range splits them.
                if (sites.Select(s => il.IndexOf(s) >= start && il.IndexOf(s) < end).Distinct().Count() != 1)
                    return false;
            }
        }
        return true;
    }
}
