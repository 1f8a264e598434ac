using System;
using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class SuccessfulDereferenceProof
{
    /// <summary>
    /// Is the instruction at `target` unreachable from entry once a field load, field-address load
    /// or array length read directly on a value just loaded from `local` is taken to end the path?
    /// Refuses when the local's address is taken, because it could then be written through a pointer.
    /// </summary>
    internal static bool Before(CilMethodBody body, CilLocalVariable local, int target)
        => Before(body, local.VariableType, target, row => row.IsLdloc() && row.GetLocalVariable(body.LocalVariables) == local,
            row => row.IsStloc() && row.GetLocalVariable(body.LocalVariables) == local,
            row => row.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && row.Operand == local);

    /// <summary>
    /// As <see cref="Before(CilMethodBody, CilLocalVariable, int)"/> for a receiver loaded either from a
    /// local or from a parameter; for a parameter the write is a starg and the escape a ldarga.
    /// </summary>
    internal static bool Before(CilMethodBody body, CilInstruction receiver, int target)
    {
        if (receiver.IsLdloc())
            return Before(body, receiver.GetLocalVariable(body.LocalVariables), target);
        if (!receiver.IsLdarg() || body.Owner == null)
            return false;
        var parameter = receiver.GetParameter(body.Owner!.Parameters);
        if (parameter == null)
            return false;
        return Before(body, parameter.ParameterType, target,
            row => row.IsLdarg() && row.GetParameter(body.Owner!.Parameters) == parameter,
            row => row.OpCode.Code is CilCode.Starg or CilCode.Starg_S && row.GetParameter(body.Owner!.Parameters) == parameter,
            row => row.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S && row.GetParameter(body.Owner!.Parameters) == parameter);
    }

    private static bool Before(CilMethodBody body, TypeSignature type, int target,
        Func<CilInstruction, bool> read, Func<CilInstruction, bool> write, Func<CilInstruction, bool> escape)
    {
        // Only reference types can be null.
        if (type.ElementType is not (ElementType.Class or ElementType.String or ElementType.Object or ElementType.SzArray or ElementType.Array)
            && type is not GenericInstanceTypeSignature { IsValueType: false })
            return false;
        if (body.ExceptionHandlers.Count != 0 || target < 0 || target >= body.Instructions.Count)
            return false;

        var instructions = body.Instructions;
        var positions = new Dictionary<CilInstruction, int>(ExceptionHandlerEmission.ByReference.Instance);
        for (var position = 0; position < instructions.Count; position++)
            positions.Add(instructions[position], position);

        // Every branch target must resolve, and every instruction must have a flow shape the
        // search below can follow; anything else refuses.
        var entered = new HashSet<int>();
        var frontier = new Queue<int>();
        frontier.Enqueue(0);
        for (var position = 0; position < instructions.Count; position++)
        {
            var row = instructions[position];
            if (escape(row))
                return false;
            if (write(row) && position + 1 < instructions.Count)
                frontier.Enqueue(position + 1);
            if (row.Operand is ICilLabel single)
            {
                if (!enter(single))
                    return false;
            }
            else if (row.Operand is IList<ICilLabel> many)
            {
                foreach (var label in many)
                    if (!enter(label))
                        return false;
            }

            if (row.OpCode.FlowControl is not (CilFlowControl.Return or CilFlowControl.Throw or CilFlowControl.Branch or CilFlowControl.Meta or CilFlowControl.Call
                or CilFlowControl.Break or CilFlowControl.ConditionalBranch or CilFlowControl.Next))
                return false;
        }

        var expanded = new HashSet<int>();
        while (frontier.Count != 0)
        {
            var position = frontier.Dequeue();
            if (!expanded.Add(position))
                continue; // revisiting cannot add states and must not be refused as a cycle
            if (position == target)
                return false; // the target is reachable
            // A dereference of the value the read just loaded, where no branch lands, either throws
            // or proves the value non-null, so the path ends here.
            if (position > 0 && !entered.Contains(position) && read(instructions[position - 1])
                && instructions[position].OpCode.Code is CilCode.Ldfld or CilCode.Ldflda or CilCode.Ldlen)
                continue;

            var row = instructions[position];
            if (row.Operand is CilInstructionLabel single && single.Instruction is { } at)
                frontier.Enqueue(positions[at]);
            else if (row.Operand is IList<ICilLabel> many)
                foreach (CilInstructionLabel label in many)
                    frontier.Enqueue(positions[label.Instruction]);
            if (row.OpCode.FlowControl is CilFlowControl.Next or CilFlowControl.ConditionalBranch or CilFlowControl.Call or CilFlowControl.Meta or CilFlowControl.Break && position + 1 < instructions.Count)
                frontier.Enqueue(position + 1);
        }

        return true;

        bool enter(ICilLabel label)
        {
            if (label is not CilInstructionLabel { Instruction: { } dest } || !positions.TryGetValue(dest, out var at))
                return false;
            entered.Add(at);
            return true;
        }
    }
}
