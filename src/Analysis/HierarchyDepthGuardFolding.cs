using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// The depth guard an inlined instance test leaves in front of its boolean result once TypeHierarchyCheckRecovery
/// has made the hierarchy compare an instance check (the sete form: <c>if (obj->klass->typeHierarchyDepth &lt; depth(T))
/// return false; return (obj isinst T) != null;</c>): the guard is implied by the check, so its failure edge is dropped.
/// Only the shape whose failure arm returns false and whose success arm returns the check against null is folded.
/// </summary>
public static class HierarchyDepthGuardFolding
{
    public static void Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph!;
        var depthOffset = Il2CppClassUsefulOffsets.GetTypeHierarchyDepthOffset(method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
        if (depthOffset == null)
            return;

        var definitions = new Dictionary<LocalVariable, Instruction>();
        foreach (var row in graph.Instructions)
            if (row.Destination is LocalVariable local)
                definitions[local] = definitions.ContainsKey(local) ? null! : row;

        var changed = false;
        foreach (var guardBlock in graph.Blocks.ToList())
        {
            if (guardBlock.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block failure, LocalVariable condition] } guard
                || definitions.GetValueOrDefault(condition) is not { OpCode: OpCode.CheckLess, Operands: [_, MemoryOperand { Base: LocalVariable klass, Index: null, ValueSize: 1 } depth, var bound] } compare
                || depth.Addend != depthOffset.Value
                || definitions.GetValueOrDefault(klass) is not { OpCode: OpCode.Move, Operands: [_, MemoryOperand { Base: LocalVariable instance, Index: null, Addend: 0 }] }
                || guardBlock.Successors.FirstOrDefault(successor => successor != failure) is not { Predecessors.Count: 1 } success
                || !OnlyMoves(success, OpCode.IsInstance, OpCode.CheckNotEqual) || !OnlyMoves(failure)
                || success.Instructions[^1] is not { OpCode: OpCode.Return, Operands: [LocalVariable returned] }
                || Source(returned, definitions) is not { OpCode: OpCode.CheckNotEqual, Operands: [_, LocalVariable tested, var zero] } || Constant(zero, definitions) != 0
                || definitions.GetValueOrDefault(tested) is not { OpCode: OpCode.IsInstance, Operands: [_, var checkedInstance, TypeAnalysisContext target] }
                || !ReferenceEquals(checkedInstance, instance)
                || failure.Instructions[^1] is not { OpCode: OpCode.Return, Operands: [var failed] } || Constant(failed, definitions) != 0
                || Constant(bound, definitions) != IlGenerator.GetTypeHierarchyDepth(target))
                continue;

            guardBlock.Instructions.Remove(guard);
            guardBlock.Instructions.Remove(compare);
            guardBlock.Successors.Remove(failure);
            failure.Predecessors.Remove(guardBlock);
            guardBlock.CalculateBlockType();
            changed = true;
        }

        if (changed)
            graph.RemoveUnreachableBlocks();
    }

    /// <summary>Whether the block holds only copies, nops, the given operations and its final return.</summary>
    private static bool OnlyMoves(Block block, params OpCode[] allowed)
        => block.Instructions.Count > 0 && block.Instructions[^1].OpCode == OpCode.Return
           && block.Instructions.Take(block.Instructions.Count - 1).All(row => row.OpCode is OpCode.Move or OpCode.Nop || allowed.Contains(row.OpCode));

    /// <summary>The row producing a local's value, through copies.</summary>
    private static Instruction? Source(LocalVariable local, Dictionary<LocalVariable, Instruction> definitions)
        => definitions.GetValueOrDefault(local) is { OpCode: OpCode.Move, Operands: [_, LocalVariable copied] } ? Source(copied, definitions) : definitions.GetValueOrDefault(local);

    private static long? Constant(object operand, Dictionary<LocalVariable, Instruction> definitions) => operand switch
    {
        int value => value,
        long value => value,
        ulong value => (long)value,
        LocalVariable local when definitions.GetValueOrDefault(local) is { OpCode: OpCode.Move, Operands: [_, var source] } => Constant(source, definitions),
        _ => null,
    };
}
