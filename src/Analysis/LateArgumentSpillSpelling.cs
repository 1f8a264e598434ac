using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes reference-typed spill locals that are stored once and afterwards only reloaded, by moving the
/// pushes around them in front of the stored value's producer.
///
/// Only straight-line code is rewritten: methods with exception handlers, address-taken or stored
/// arguments, or unresolved branch labels are left untouched.
/// </summary>
public static class LateArgumentSpillSpelling
{
    public static void Run(CilMethodBody body)
    {
        var rows = body.Instructions;

        if (body.ExceptionHandlers.Count != 0 ||
            rows.Any(r => r.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S or CilCode.Starg or CilCode.Starg_S ||
                          r.Operand is ICilLabel and not CilInstructionLabel ||
                          r.Operand is IEnumerable<ICilLabel> labels &&
                          labels.Any(l => l is not CilInstructionLabel)))
            return;

        for (var remaining = body.LocalVariables.Count; remaining > 0 && RewriteOne(body); remaining--)
        {
        }
    }

    private static bool RewriteOne(CilMethodBody body)
    {
        var rows = body.Instructions;
        var targets = EmptyDiscardElimination.CollectBranchTargets(body);

        foreach (var local in body.LocalVariables)
        {
            if (!IsReference(local.VariableType))
                continue;

            var stores = new List<int>();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (!row.IsLdloc() && !row.IsStloc() && row.OpCode.Code is not (CilCode.Ldloca or CilCode.Ldloca_S))
                    continue;
                if (row.Operand is not CilLocalVariable other || !body.LocalVariables.Contains(other))
                    return false;
                if (ReferenceEquals(other, local))
                    stores.Add(i);
            }

            // One initialization followed only by reloads.
            if (stores.Count < 2 || !rows[stores[0]].IsStloc() || stores.Skip(1).Any(i => !rows[i].IsLdloc()))
                continue;

            var store = stores[0];
            var last = stores[^1];
            var gap = last;

            // A store directly followed by dup and a single reload: hoist the dup in front of the producer and
            // drop the store and the reload.
            if (stores.Count == 2 && last == store + 2 && rows[store + 1].OpCode.Code == CilCode.Dup &&
                body.MaxStack < ushort.MaxValue)
            {
                var start = ProducerStart(body, store);
                // Never separate the producer from a preceding prefix, and only move across straight-line code.
                if (start >= 0 && !(start > 0 && rows[start - 1].OpCode.FlowControl == CilFlowControl.Meta) &&
                    !Enumerable.Range(start, last - start + 1).Any(i =>
                        targets.Contains(rows[i]) ||
                        rows[i].OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)
                        || rows[i].OpCode.Code == CilCode.Jmp))
                {
                    var dup = rows[store + 1];
                    var storeRow = rows[store];
                    var loadRow = rows[last];
                    rows.RemoveAt(store + 1);
                    rows.Insert(start, dup);
                    storeRow.OpCode = loadRow.OpCode = CilOpCodes.Nop;
                    storeRow.Operand = loadRow.Operand = null;
                    body.MaxStack++;
                    return true;
                }
            }

            // Pure pushes directly before the last reload are candidates for moving in front of the producer.
            for (; gap > store + 1 && IsPurePush(rows[gap - 1], body); gap--)
                ;

            if (gap == last)
                continue;

            var producerStart = ProducerStart(body, store);
            if (producerStart < 0)
                continue;

            // Never separate the producer from a preceding prefix.
            if (producerStart > 0 && rows[producerStart - 1].OpCode.FlowControl == CilFlowControl.Meta)
                continue;

            // Only straight-line code without branch targets may lie between the producer and the last reload.
            if (Enumerable.Range(producerStart, last - producerStart + 1).Any(i =>
                    targets.Contains(rows[i]) ||
                    rows[i].OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)
                    || rows[i].OpCode.Code == CilCode.Jmp))
                continue;

            // Moved local loads must not read a local whose address is taken or which is stored between the
            // producer and the moved pushes.
            if (rows.Skip(gap).Take(last - gap).Where(r => r.IsLdloc()).Any(r =>
                    rows.Any(use => use.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S &&
                                    ReferenceEquals(use.Operand, r.Operand)) ||
                    rows.Skip(producerStart).Take(gap - producerStart)
                        .Any(use => use.IsStloc() && ReferenceEquals(use.Operand, r.Operand))))
                continue;

            // The instructions between the store and the moved pushes must leave the stack balanced and must not
            // reload the local while anything is on the stack.
            var depth = 0;
            var base0 = true;
            for (var i = store + 1; i < gap; i++)
            {
                var row = rows[i];
                if (row.IsLdloc() && ReferenceEquals(row.Operand, local) && depth != 0)
                {
                    base0 = false;
                    break;
                }

                try
                {
                    var pop = row.GetStackPopCount(body);
                    if (pop < 0 || pop > depth)
                    {
                        base0 = false;
                        break;
                    }
                    depth += row.GetStackPushCount() - pop;
                }
                catch
                {
                    base0 = false;
                    break;
                }
            }
            if (!base0 || depth != 0)
                continue;

            var moved = rows.Skip(gap).Take(last - gap).ToArray();
            for (var i = last - 1; i >= gap; i--)
                rows.RemoveAt(i);
            for (var i = 0; i < moved.Length; i++)
                rows.Insert(producerStart + i, moved[i]);

            body.MaxStack = (ushort)System.Math.Min(ushort.MaxValue, body.MaxStack + moved.Length);
            ReferenceStackSpelling.Run(body);
            return true;
        }

        return false;
    }

    private static int ProducerStart(CilMethodBody body, int store)
    {
        var depth = 1;
        for (var i = store - 1; i >= 0; i--)
        {
            try
            {
                var row = body.Instructions[i];
                var pushes = row.GetStackPushCount();
                var pops = row.GetStackPopCount(body);
                if (pops < 0 || pushes > depth)
                    return -1;
                depth += pops - pushes;
                if (depth == 0)
                    return i;
            }
            catch
            {
                return -1;
            }
        }

        return -1;
    }

    private static bool IsPurePush(CilInstruction row, CilMethodBody body) => row.OpCode.Code switch
    {
        CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3 or CilCode.Ldarg_S or CilCode.Ldarg
            or CilCode.Ldnull or CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2
            or CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7
            or CilCode.Ldc_I4_8 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or CilCode.Ldc_I8
        => true,
        _ => row.IsLdloc() && row.Operand is CilLocalVariable local && body.LocalVariables.Contains(local) &&
             IsReference(local.VariableType) is var referenceType && (referenceType || local.VariableType is CorLibTypeSignature
                 {
                     ElementType: ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8
                 })
    };

    private static bool IsReference(TypeSignature type) => type is SzArrayTypeSignature or ArrayTypeSignature ||
                                                           type is CorLibTypeSignature
                                                               { ElementType: ElementType.String or ElementType.Object }
                                                           || type is TypeDefOrRefSignature { IsValueType: false }
                                                           || type is GenericInstanceTypeSignature
                                                               { IsValueType: false };
}
