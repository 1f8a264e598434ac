using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Repairs of the control-flow graph around managed calls in tail position.
///
/// An unconditional tail call never falls through, so everything textually after it in the
/// block is unreachable: it is replaced by a return and the block's only successor becomes
/// the exit block.
/// </summary>
internal static class TailCallTermination
{
    internal static void Terminate(ISILControlFlowGraph graph, Instruction managedCall, bool isVoid)
    {
        var block = graph.FindBlockByInstruction(managedCall);
        if (block is null)
            return;

        var index = block.Instructions.IndexOf(managedCall);
        block.Instructions.RemoveRange(index + 1, block.Instructions.Count - index - 1);
        block.Instructions.Add(isVoid
            ? new Instruction(managedCall.Index + 1, OpCode.Return)
            // Operand 0 is the callee context, operand 1 the local taking its result.
            : new Instruction(managedCall.Index + 1, OpCode.Return, managedCall.Operands[1]));

        foreach (var successor in block.Successors)
            successor.Predecessors.Remove(block);
        block.Successors.Clear();
        block.Successors.Add(graph.ExitBlock);
        if (!graph.ExitBlock.Predecessors.Contains(block))
            graph.ExitBlock.Predecessors.Add(block);
        block.CalculateBlockType();
    }

    /// <summary>
    /// True when the caller's return type is known and the target returns the same type,
    /// compared by full name.
    /// </summary>
    internal static bool ReturnsWhatTheCallerReturns(MethodAnalysisContext? caller, MethodAnalysisContext target)
        => caller?.ReturnType is { } callerReturn && target.ReturnType?.FullName == callerReturn.FullName;

    /// <summary>
    /// A return naming a local that no instruction in the method writes is retargeted at the
    /// result local of the call just before it, but only where that callee returns the caller's
    /// type.
    /// </summary>
    internal static bool JoinUndefinedReturn(ISILControlFlowGraph graph, MethodAnalysisContext method)
    {
        var defined = new HashSet<LocalVariable>();
        foreach (var insn in graph.Instructions)
            if (insn.Destination is LocalVariable local)
                defined.Add(local);

        var any = false;
        foreach (var block in graph.Blocks)
        {
            if (block.Instructions.Count == 0
                || block.Instructions[^1] is not { OpCode: OpCode.Return } ret
                || ret.Operands is not [LocalVariable returned])
                continue;

            if (defined.Contains(returned))
                continue;

            if (PrecedingCall(block) is not { OpCode: OpCode.Call, Operands: [MethodAnalysisContext callee, LocalVariable result, ..] }
                || !ReturnsWhatTheCallerReturns(method, callee))
                continue;

            ret.Operands[0] = result;
            any = true;
        }

        return any;
    }

    // The call just before the block's terminator, or the last instruction of its only predecessor.
    private static Instruction? PrecedingCall(Block block)
        => (block.Instructions.Count > 1 ? block.Instructions[^2]
                     : block.Predecessors is { Count: 1 } predecessors
                         && predecessors[0] is { } predecessor
                         && predecessor.Instructions is { Count: >= 1 } instructions
                             ? instructions[^1]
                             : null) is { OpCode: OpCode.Call } call
            ? call
            : null;

    /// <summary>
    /// The floating-point sibling of <see cref="JoinUndefinedReturn"/>: in every block, a return of an
    /// undefined float local that directly follows a native tail jump at the same address is
    /// retargeted at the callee's result. True when any return was retargeted.
    /// </summary>
    internal static bool JoinResolvedFloatingTailReturns(ISILControlFlowGraph graph, MethodAnalysisContext method)
    {
        var any = false;
        foreach (var block in graph.Blocks)
        {
            if (TryJoinResolvedFloatingTailReturn(graph, block, method) is FloatingTailRefusal.None)
                any = true;
        }
        return any;
    }

    /// <summary>
    /// Why <see cref="TryJoinResolvedFloatingTailReturn"/> left a block unchanged.
    /// </summary>
    internal enum FloatingTailRefusal
    {
        /// <summary>Every premise holds: the return was retargeted at the callee's result local.</summary>
        None,
        /// <summary>No return terminator, or it does not return exactly one <see cref="LocalVariable"/>.</summary>
        ReturnShape,
        /// <summary>The method's return type is not <see cref="Il2CppTypeEnum.R4"/> or <see cref="Il2CppTypeEnum.R8"/>.</summary>
        NotFloating,
        /// <summary>No preceding call, or that call is not a native direct tail jump.</summary>
        NoDirectJump,
        /// <summary>The call has no address, or its address differs from the return's.</summary>
        DifferentAddress,
        /// <summary>The call's operands are not a callee and a result local whose types agree with the method's return type.</summary>
        SignatureMismatch,
        /// <summary>The result is not held in rax or the returned local not in xmm0.</summary>
        RegisterMismatch,
        /// <summary>Either local is this, the method info, a parameter or the return buffer.</summary>
        IncomingValue,
        /// <summary>The return local already has a definition somewhere in the method.</summary>
        DefinedReturn,
        /// <summary>The result local has zero or multiple definitions.</summary>
        ResultDefinition,
        /// <summary>The return local appears as an operand outside this return (including inside <see cref="AddressOfOperand"/>).</summary>
        OtherReturnUse,
    }

    internal static TailCallTermination.FloatingTailRefusal TryJoinResolvedFloatingTailReturn(
        ISILControlFlowGraph graph, Block block, MethodAnalysisContext method)
    {
        if (block.Instructions.Count == 0
            || block.Instructions[^1] is not { OpCode: OpCode.Return } ret
            || ret.Operands is not [LocalVariable returned])
            return TailCallTermination.FloatingTailRefusal.ReturnShape;

        // The method must return a float or a double.
        var fr = method.ReturnType;
        if (fr.Type is not (Il2CppTypeEnum.R4 or Il2CppTypeEnum.R8))
            return TailCallTermination.FloatingTailRefusal.NotFloating;

        // The block's preceding call must be a native direct tail jump.
        var call = PrecedingCall(block);
        if (call is null || !call.NativeDirectTailJump)
            return TailCallTermination.FloatingTailRefusal.NoDirectJump;

        // The call and the return must sit at the same address.
        if (call.Address == 0 || call.Address != ret.Address)
            return TailCallTermination.FloatingTailRefusal.DifferentAddress;

        // The callee, its result and the returned local must all carry the method's return type.
        if (call.Operands is not [MethodAnalysisContext callee, LocalVariable result, ..]
            || callee.ReturnType.Type != fr.Type
            || !ReturnsWhatTheCallerReturns(method, callee)
            || result.Type?.FullName != fr.FullName
            || returned.Type?.FullName != fr.FullName)
            return TailCallTermination.FloatingTailRefusal.SignatureMismatch;

        if (result.Register.Name != "rax" || returned.Register.Name != "xmm0")
            return TailCallTermination.FloatingTailRefusal.RegisterMismatch;
        if (returned.IsThis || returned.IsMethodInfo || returned.ParameterIndex >= 0 || returned.IsReturnBuffer
            || result.IsThis || result.IsMethodInfo || result.ParameterIndex >= 0 || result.IsReturnBuffer)
            return TailCallTermination.FloatingTailRefusal.IncomingValue;

        var instructions = graph.Instructions;
        if (instructions.Any(i => i.Destination == returned))
            return TailCallTermination.FloatingTailRefusal.DefinedReturn;
        if (instructions.Count(i => i.Destination == result) != 1)
            return TailCallTermination.FloatingTailRefusal.ResultDefinition;
        // The return must be the returned local's only consumer, including uses wrapped in an address-of.
        if (instructions.Any(i => i != ret && i.Operands.Any(o => RefersTo(o, returned))))
            return TailCallTermination.FloatingTailRefusal.OtherReturnUse;

        ret.Operands[0] = result;
        return TailCallTermination.FloatingTailRefusal.None;
    }

    /// <summary>
    /// Whether an operand names the local, directly or inside an address-of, a field reference
    /// or a memory operand's base or index.
    /// </summary>
    private static bool RefersTo(object? operand, LocalVariable local)
        => operand switch
        {
            LocalVariable l => ReferenceEquals(l, local),
            AddressOfOperand a => RefersTo(a.Value, local),
            FieldReference f => ReferenceEquals(f.Local, local),
            MemoryOperand m => RefersTo(m.Base, local) || RefersTo(m.Index, local),
            _ => false,
        };
}
