#nullable enable
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>Restores the C# spelling of a nested object initializer. When a
/// reference object constructed right after its owner is stored to a local and
/// later written into the owner through `dup; ldloc; stfld`, the owner is
/// duplicated at construction instead and the later dup is dropped.</summary>
public static class NestedReferenceInitializerSpelling
{
    public static void Run(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count != 0)
            return;

        var rows = body.Instructions;
        if (rows.Any(i => i.Operand is ICilLabel label and not CilInstructionLabel
                          || i.Operand is IEnumerable<ICilLabel> labels && labels.Any(static l => l is not CilInstructionLabel)
                          || (i.IsLdloc() || i.IsStloc() || i.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca)
                             && (i.Operand is not CilLocalVariable local || !body.LocalVariables.Contains(local))))
            return;

        var targets = EmptyDiscardElimination.CollectBranchTargets(body);
        bool changed = false;
        for (var stloc = 2; stloc < rows.Count; stloc++)
        {
            var load = PreviousMeaningful(rows, stloc - 1);
            var call = PreviousMeaningful(rows, load - 1);
            // Both constructions must be reference types, the inner one taking
            // no arguments, and nothing between them and the final write may
            // branch, be a branch target, or leave straight-line flow.
            if (rows[stloc].IsStloc() && rows[stloc].Operand is CilLocalVariable slot && load >= 0 && call >= 0
                && rows[load].OpCode.Code == CilCode.Newobj && rows[load].Operand is IMethodDescriptor { DeclaringType: TypeDefinition referenceOwner } reader && !referenceOwner.IsValueType
                && reader.Signature is { HasThis: true, ParameterTypes.Count: 0, SentinelParameterTypes.Count: 0 }
                && SignatureComparer.Default.Equals(slot.VariableType, referenceOwner.ToTypeSignature())
                && rows[call].OpCode.Code == CilCode.Newobj && rows[call].Operand is IMethodDescriptor { DeclaringType: TypeDefinition ownerType } && !ownerType.IsValueType
                && Enumerable.Range(0, rows.Count).Where(index => ReferenceEquals(rows[index].Operand, slot)).ToArray() is { Length: >= 3 } reads
                && reads.Skip(1).All(index => rows[index].IsLdloc())
                && reads[^1] is var temp && temp - 1 is var store && store > stloc
                && rows[store].OpCode.Code == CilCode.Dup && temp + 1 < rows.Count
                && rows[temp + 1].OpCode.Code == CilCode.Stfld && rows[temp + 1].Operand is IFieldDescriptor { DeclaringType: { } rootOwner }
                && SignatureComparer.Default.Equals(rootOwner, ownerType) && !Enumerable.Range(load, temp - load + 1).Any(i => targets.Contains(rows[i]) || rows[i].OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next) || rows[i].OpCode.Code == CilCode.Jmp)
                && ReferenceStackSpelling.BalancedBetweenReads(body, slot, stloc, temp, store))
            {
                rows[store].OpCode = CilOpCodes.Nop;
                rows.Insert(load, new CilInstruction(CilOpCodes.Dup));
                body.MaxStack++;
                changed = true;
                stloc++;
            }
        }

        if (changed)
            ReferenceStackSpelling.Run(body);
    }

    private static int PreviousMeaningful(CilInstructionCollection rows, int index)
    {
        while (index >= 0 && rows[index].OpCode.Code == CilCode.Nop)
            index--;

        return index;
    }
}
