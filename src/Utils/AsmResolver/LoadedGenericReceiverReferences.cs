/*
 * Rewrites the method operand of instance calls by walking backward over straight-line code to the
 * instruction that pushes each call's receiver. It then hands that operand and instruction to
 * ContextToMethodDescriptor.OnLoadedFieldReceiver. Branch targets are collected first so the walk
 * never crosses a point that another path can jump into. Bodies with exception handlers are left
 * unchanged.
 */
using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static class LoadedGenericReceiverReferences
{
    internal static void Run(CilMethodBody body)
    {
        var retargetProtected = OutArgumentPreInitElimination.NewAddressLoadSet();
        foreach (var instruction in body.Instructions)
        {
            if (instruction.Operand is CilInstructionLabel { Instruction: { } target })
                retargetProtected.Add(target);
            if (instruction.Operand is not IList<ICilLabel> labels)
                continue;
            foreach (var label in labels)
                if (label is CilInstructionLabel { Instruction: { } labelTarget })
                    retargetProtected.Add(labelTarget);
        }

        if (body.ExceptionHandlers.Count != 0)
        {
            return;
        }

        for (var i = 1; i < body.Instructions.Count; i++)
        {
            var call = body.Instructions[i];
            if (call.OpCode.Code is not (CilCode.Call or CilCode.Callvirt)
                || call.Operand is not IMethodDescriptor { Signature: { } signature }
                || !signature.HasThis
                || retargetProtected.Contains(call))
                continue;

            var slots = signature.ParameterTypes.Count;
            var cursor = i - 1;
            // The walk starts with one slot per parameter, and each earlier instruction changes
            // the count by popped minus pushed; an instruction that pops one and pushes one, such
            // as a field load, leaves it unchanged.
            while (slots > 0 && cursor >= 0)
            {
                var producer = body.Instructions[cursor];
                if (retargetProtected.Contains(producer)
                    || producer.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next))
                    break;
                var popped = producer.GetStackPopCount(body);
                var pushed = producer.GetStackPushCount();
                // A negative pop count, which the walk cannot account for, or a push larger than
                // the remaining slots ends the walk without a match.
                if (popped < 0 || pushed > slots)
                    break;
                slots += popped - pushed;
                cursor--;
            }

            // For a two-parameter call preceded by ldloc and ldc.i4, slots goes 2, 1, 0 and cursor
            // rests on the instruction before them, which is the receiver push.
            if (slots == 0 && cursor >= 0)
                call.Operand = ContextToMethodDescriptor.OnLoadedFieldReceiver(
                    (IMethodDescriptor)call.Operand, body.Instructions[cursor]);
        }
    }
}
