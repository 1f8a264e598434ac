using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static class NoReturnCallRecovery
{
    /// <summary>
    /// Cleans up after known noreturn native calls: the call becomes the ISIL
    /// block's terminator, everything following it in the block is dropped, the
    /// block is linked directly to the exit block and blocks left unreachable are
    /// removed from the graph.
    /// 
    /// If the call raises its first argument and that argument is produced earlier
    /// in the same block, the argument is kept as a second operand of the call.
    /// </summary>
    public static void Run(MethodAnalysisContext method)
    {
        Run(method.ControlFlowGraph,
            target => NativeCallUtils.IsNoReturnCallInt3Stub(method, target),
            target => (NativeThrowHelpers.RaisesFirstArgument(method.AppContext, target)
                          && (!NativeThrowHelpers.RequiresCallerValidation(method.AppContext, target)
                              || NativeThrowArgumentReplay.CanRetain(method))),
            call => NativeThrowArgumentReplay.Retained(method, call),
            call => NativeThrowArgumentReplay.Observed(method, call),
            call =>
            {
                return call.Operands[0] is ulong target
                       && (!NativeThrowHelpers.RequiresCallerValidation(method.AppContext, target)
                           || NativeThrowArgumentReplay.AllowsSite(method, call.Address));
            });
    }

    internal static void Run(
        ISILControlFlowGraph graph,
        Func<ulong, bool> isNoReturn,
        Func<ulong, bool>? raisesFirstArgument = null,
        Action<Instruction>? retained = null,
        Action<Instruction>? observed = null,
        Func<Instruction, bool>? allowCapture = null)
    {
        foreach (var block in graph.Blocks.ToList())
        {
            var call = FindNoReturnCall(block, isNoReturn);
            if (call is null || call.Operands.FirstOrDefault() is not ulong target)
                continue;

            var index = block.Instructions.IndexOf(call);
            if (index < 0)
                continue;
            observed?.Invoke(call);
            var capturedArgument = raisesFirstArgument is not null
                                   && raisesFirstArgument(target)
                                   && allowCapture?.Invoke(call) != false
                ? NativeThrowHelpers.GetFirstArgumentOperand(call)
                : null;
            call.OpCode = OpCode.CallVoid;
            call.Operands = capturedArgument is null || !ProducedEarlierInBlock(block, index, capturedArgument)
                ? [target]
                : [target, capturedArgument];
            if (call.Operands.Count == 2)
                retained?.Invoke(call);
            block.Instructions.RemoveRange(index + 1, block.Instructions.Count - index - 1);

            foreach (var oldSuccessor in block.Successors)
                oldSuccessor.Predecessors.Remove(block);

            block.Successors.Clear();
            block.Successors.Add(graph.ExitBlock);
            if (!graph.ExitBlock.Predecessors.Contains(block))
                graph.ExitBlock.Predecessors.Add(block);

            block.CalculateBlockType();
        }

        graph.RemoveUnreachableBlocks();
    }

    private static bool ProducedEarlierInBlock(Block block, int callIndex, object value)
    {
        for (var i = 0; i < callIndex; i++)
        {
            var destination = block.Instructions[i].Destination;
            if (destination is not null && Equals(destination, value))
                return true;
        }

        return false;
    }

    private static Instruction? FindNoReturnCall(Block block, Func<ulong, bool> isNoReturn)
    {
        // The call must be the last instruction of its block, apart from trailing
        // nops and returns.
        for (var i = block.Instructions.Count - 1; i >= 0; i--)
        {
            var instruction = block.Instructions[i];
            if (instruction.OpCode is OpCode.Nop or OpCode.Return)
                continue;

            if (instruction is { IsCall: true } call
                && call.Operands.FirstOrDefault() is ulong target
                && isNoReturn(target))
            {
                return call;
            }

            return null;
        }

        return null;
    }
}
