/*
 * Removes a local that only holds a copy of this in an iterator's MoveNext, rewriting the CIL body
 * in place. Run first rejects bodies whose labels or argument use it cannot follow and gathers
 * rows entered from elsewhere. For each local of the declaring type, it checks that every store is
 * a plain ldarg.0 then stloc pair, and asks ReachableWithoutStore whether a load can be reached
 * ahead of a store. A passing local's loads become ldarg.0 and its store pairs become nops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

public static class IteratorReceiverCopyElimination {
    /// <summary>
    /// A store of <c>this</c> into a local that is only loaded back becomes one load of <c>this</c> at each use site.
    /// </summary>
    public static void Run(CilMethodBody body) {
        // Any ldarga or starg ends the pass, since ldarg.0 might then not give the object the copy
        // saved.
        if (body.Owner is not { IsStatic: false, Name.Value: "MoveNext" } method ||
            method.DeclaringType is not { IsValueType: false, Interfaces: var implemented }
            || !implemented.Any(i => i.Interface?.FullName is "System.Collections.IEnumerator")
            || body.Instructions.Any(r => r.OpCode.Code is CilCode.Ldarga_S or CilCode.Starg_S or CilCode.Ldarga or CilCode.Starg))
            return;

        var rows = body.Instructions;
        // Offsets must be current because ReachableWithoutStore finds label targets by offset.
        rows.CalculateOffsets();
        // Every branch and switch case must point at an instruction, and each handler boundary at
        // an instruction, the end label or nothing; otherwise the pass cannot trace control flow
        // and stops.
        if (rows.Any(r => r.Operand is ICilLabel and not CilInstructionLabel
                              || r.Operand is IList<ICilLabel> cases && cases.Any(l => l is not CilInstructionLabel))
            || body.ExceptionHandlers.Any(h => new[] { h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart }
                                                   .Any(l => l is not (null or CilInstructionLabel) && l != rows.EndLabel)))
            return;

        // Entries holds what the two EmptyDiscardElimination helpers return plus every handler
        // boundary instruction; a store among them could be reached without its preceding ldarg.0.
        var entries = EmptyDiscardElimination.CollectPinnedInstructions(body);
        entries.UnionWith(EmptyDiscardElimination.CollectBranchTargets(body));
        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
                if (label is CilInstructionLabel { Instruction: { } pinned }) entries.Add(pinned);

        var changed = false;
        foreach (var local in body.LocalVariables) {
            if (!SignatureComparer.Default.Equals(local.VariableType, method.DeclaringType.ToTypeSignature(false)))
                continue;

            var stores = rows.Where(r => r.IsStloc() && r.GetLocalVariable(body.LocalVariables) == local).ToHashSet();
            var loads = rows.Where(r => r.IsLdloc() && r.GetLocalVariable(body.LocalVariables) == local).ToHashSet();
            // A local is skipped unless it is both stored and loaded and never address-taken. Each
            // store must also be directly preceded by ldarg.0, must not be an entry, and must have
            // no meta instruction, such as a prefix, two rows back that applies to that ldarg.0.
            if (stores.Count is 0
                || loads.Count is 0
                || rows.Any(r => r.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && r.GetLocalVariable(body.LocalVariables) == local)
                || stores.Any(r => rows.IndexOf(r) is 0
                                   || rows[rows.IndexOf(r) - 1].OpCode.Code is not CilCode.Ldarg_0
                                   || entries.Contains(r)
                                   || rows.IndexOf(r) > 1 && rows[rows.IndexOf(r) - 2].OpCode.FlowControl is CilFlowControl.Meta))
                continue;
            if (ReachableWithoutStore(body, stores, loads)) continue;

            // Rows become nops instead of being removed, so indices of the remaining rows do not
            // shift while stores are still being looked up.
            foreach (var load in loads) {
                load.OpCode = CilOpCodes.Ldarg_0;
                load.Operand = null;
            }
            foreach (var store in stores) {
                rows[rows.IndexOf(store) - 1].ReplaceWithNop();
                store.ReplaceWithNop();
            }
            changed = true;
        }

        // Recomputed because ldarg.0 and nop can differ in size from the ldloc and stloc forms
        // they replace.
        if (changed) rows.CalculateOffsets();
    }

    /// <summary>
    /// Whether a load can be reached from the method entry or a handler start before any store.
    /// </summary>
    private static bool ReachableWithoutStore(CilMethodBody body, HashSet<CilInstruction> stores, HashSet<CilInstruction> loads) {
        var rows = body.Instructions;
        // Depth-first walk from index 0 and from every handler and filter start. A path ends at a
        // store, and the walk returns true at the first load it reaches, as with a load placed
        // before the only store on the entry path.
        var pending = new Stack<int>();
        pending.Push(0);
        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in new ICilLabel?[] { handler.HandlerStart, handler.FilterStart })
                if (label is not null) pending.Push(rows.IndexOf(rows.GetByOffset(label.Offset)));

        var visited = new HashSet<int>();
        while (pending.Count > 0) {
            var i = pending.Pop();
            // Indices outside the list, such as -1 for a label with no matching row, are dropped,
            // and each row is visited at most once.
            if (i < 0 || i >= rows.Count || !visited.Add(i)) continue;
            var instruction = rows[i];
            if (loads.Contains(instruction)) return true;
            if (stores.Contains(instruction)) continue;

            if (instruction.Operand is ICilLabel target)
                pending.Push(rows.IndexOf(rows.GetByOffset(target.Offset)));
            if (instruction.Operand is IList<ICilLabel> cases)
                foreach (var c in cases)
                    pending.Push(rows.IndexOf(rows.GetByOffset(c.Offset)));
            // Conditional branches push both their target and the next row; unconditional
            // branches, returns and throws push only their targets, if any.
            if (instruction.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                pending.Push(i + 1);
        }
        return false;
    }
}
