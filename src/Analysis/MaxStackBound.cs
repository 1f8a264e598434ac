/*
 * Works out an upper bound on evaluation-stack depth for a CIL method body by following its
 * control flow from the entry point and each exception handler. A worklist carries pairs of
 * instruction index and entry depth. Each instruction is visited once, and its depth before and
 * after its pushes raises the running maximum. Branches, switches, leave and fall-through push
 * their successors with the resulting depth.
 */
using System;
using System.Collections.Generic;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

internal static class MaxStackBound
{
    public static int Compute(CilMethodBody body)
    {
        var instructions = body.Instructions;
        var count = instructions.Count;
        if (count == 0)
            return 0;

        var seen = new bool[count];
        var agenda = new Stack<(int index, int depth)>();
        agenda.Push((0, 0));
        // Filter and catch handlers start with the exception object on the stack, so they begin at
        // depth 1. Finally and fault handlers begin at 0. A null FilterStart is ignored by Enter.
        foreach (var handler in body.ExceptionHandlers)
        {
            Enter(handler.FilterStart, 1);
            Enter(handler.HandlerStart,
                handler.HandlerType is CilExceptionHandlerType.Exception or CilExceptionHandlerType.Filter ? 1 : 0);
        }

        var maximum = 0;
        while (agenda.Count > 0)
        {
            var (index, entryDepth) = agenda.Pop();
            // The first depth popped for an index is the one kept, and later arrivals at that
            // index are dropped.
            if (index < 0 || index >= count || seen[index])
                continue;

            seen[index] = true;
            var instruction = instructions[index];
            var popCount = instruction.GetStackPopCount(body);
            // A negative pop count is treated as clearing the stack. Depth is clamped at zero so
            // it cannot underflow.
            var afterPops = popCount < 0 ? 0 : Math.Max(0, entryDepth - popCount);
            var afterPushes = afterPops + instruction.GetStackPushCount();
            // Example: ldc.i4, ldc.i4, add gives depths 1, then 2, then 2 - 2 + 1 = 1, so the
            // maximum is 2.
            maximum = Math.Max(maximum, Math.Max(entryDepth, afterPushes));

            if (instruction.OpCode.Code == CilCode.Ret)
                continue;

            switch (instruction.OpCode.FlowControl)
            {
                case CilFlowControl.Branch:
                    // leave empties the stack, so its target starts at 0.
                    Enter(instruction.Operand as ICilLabel,
                        instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S ? 0 : afterPushes);
                    break;
                // A switch operand is a list of labels, and each one is entered. Every conditional
                // branch also falls through to the next instruction.
                case CilFlowControl.ConditionalBranch:
                    if (instruction.Operand is IList<ICilLabel> cases)
                        foreach (var target in cases)
                            Enter(target, afterPushes);
                    else
                        Enter(instruction.Operand as ICilLabel, afterPushes);

                    Fall(index, afterPushes);
                    break;
                case CilFlowControl.Throw:
                case CilFlowControl.Return:
                    break;
                default:
                    // Handles leave here too, for when its flow control is not reported as Branch.
                    if (instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S)
                        Enter(instruction.Operand as ICilLabel, 0);
                    else
                        Fall(index, afterPushes);
                    break;
            }
        }

        return maximum;

        void Enter(ICilLabel? label, int depth)
        {
            if (label == null)
                return;

            // Labels whose offset maps to no instruction give a negative index and are skipped.
            var index = CilInstructionCollectionExtensions.GetIndexByOffset(instructions, label.Offset);
            if (index >= 0)
                agenda.Push((index, depth));
        }

        void Fall(int index, int depth)
        {
            // Falling past the last instruction adds nothing.
            if (index + 1 < instructions.Count)
                agenda.Push((index + 1, depth));
        }
    }
}
