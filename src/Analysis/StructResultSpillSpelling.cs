/*
 * Removes a spill of a call's struct result through a local that is used only to return it. For
 * example, call Foo; stloc V; ldloc V; ret becomes call Foo; nop; nop; ret. It gives up on the
 * whole method if there are exception handlers, label kinds it cannot match to instructions, or
 * local operands that do not belong to the body.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes a struct result spill: when a call returning the method's struct return type
/// is stored to a local that is only reloaded right before `ret`, the store and reload
/// are turned into nops so the call result flows straight into the return.
/// </summary>
public static class StructResultSpillSpelling
{
    public static void Run(CilMethodBody body)
    {
        var returnType = body.ExceptionHandlers.Count != 0 ? null : body.Owner?.Signature?.ReturnType;
        if (returnType is null || returnType is not (TypeDefOrRefSignature { IsValueType: true }
                or GenericInstanceTypeSignature { IsValueType: true }))
            return;

        var rows = body.Instructions;
        // Branch targets are matched by instruction later, so any other kind of label makes it
        // unsafe to tell which rows are jumped to.
        if (rows.Any(i => i.Operand is ICilLabel and not CilInstructionLabel
                          || i.Operand is IEnumerable<ICilLabel> labels && labels.Any(l => l is not CilInstructionLabel)))
            return;

        var spills = new Dictionary<CilLocalVariable, List<int>>();
        foreach (var v in body.LocalVariables)
            if (SignatureComparer.Default.Equals(v.VariableType, returnType))
                spills[v] = [];
        // Loads taken by address count as uses too, so a local whose address is taken never has
        // exactly two uses.
        for (int i = 0; i < rows.Count; i++)
        {
            var c = rows[i];
            if (!c.IsLdloc() && !c.IsStloc() && c.OpCode.Code is not (CilCode.Ldloca_S or CilCode.Ldloca))
                continue;
            if (c.Operand is not CilLocalVariable v || !body.LocalVariables.Contains(v))
                return;
            if (spills.TryGetValue(v, out var uses))
                uses.Add(i);
        }

        var targets = EmptyDiscardElimination.CollectBranchTargets(body);
        foreach (var uses in spills.Values)
        {
            // Uses are gathered in instruction order, so the first is the store and the second the
            // reload. store == 0 is rejected because index store - 1 must name the producing call.
            if (uses.Count != 2) continue;
            int store = uses[0], read = uses[1];
            if (store == 0 || !rows[store].IsStloc() || !rows[read].IsLdloc()
                || read + 1 >= rows.Count || rows[read + 1].OpCode.Code is not CilCode.Ret)
                continue;

            var producer = rows[store - 1].OpCode.Code;
            if (producer is not (CilCode.Call or CilCode.Callvirt)
                || rows[store - 1].Operand is not IMethodDescriptor
                {
                    Signature: MethodSignature { ReturnType: { } srt }
                } || !SignatureComparer.Default.Equals(srt, returnType))
                continue;
            // Every row from the store to the reload has to fall through in order, with no jump
            // into it and no jmp. The helper must also accept the stack between the two, since the
            // value will now stay on the stack across those rows.
            if (Enumerable.Range(store, read - store + 1).Any(i
                    => targets.Contains(rows[i]) || rows[i].OpCode.FlowControl is not (CilFlowControl.Call
                        or CilFlowControl.Next) || rows[i].OpCode.Code == CilCode.Jmp)
                || !ReferenceStackSpelling.BalancedBetweenReads(
                    body, (CilLocalVariable)rows[store].Operand!, store, read, -1))
                continue;

            var sink = rows[store];
            // Clearing the operands as well stops the nops from still referring to the local.
            rows[read].OpCode = CilOpCodes.Nop;
            sink.OpCode = CilOpCodes.Nop;
            (sink.Operand, rows[read].Operand) = (null, null);
            body.MaxStack++; // the producer feeds the ret's struct result
        }
    }
}
