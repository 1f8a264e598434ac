using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;
using Cpp2IL.Core.Exceptions;
using ISILOpcodes = Cpp2IL.Core.ISIL.OpCode;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    internal static MethodAnalysisContext RefineGenericInstanceCallTargetFromReceiver(MethodAnalysisContext targetMethod, ISIL.Instruction instruction)
    {
        //Instance calls keep their receiver among the operands. When that receiver is a generic instance of the
        //target's declaring type, instantiate the target with the receiver's generic arguments.
        if (instruction.Operands.Contains("$object-construction") || targetMethod.IsStatic || targetMethod.DeclaringType == null)
            return targetMethod;

        var receiverOperandIndex = instruction.OpCode == ISILOpcodes.Call ? 2 : 1;
        if (instruction.Operands.Count <= receiverOperandIndex)
            return targetMethod;

        if (instruction.Operands[receiverOperandIndex] is ISIL.AddressOfOperand { Value: ISIL.FieldReference field })
            return !instruction.NativeGenericVirtualDispatch && instruction.Operands.Count == receiverOperandIndex + 1 + targetMethod.Parameters.Count
                ? ContextToMethodDescriptor.OnAddressedFieldType(targetMethod, field.Field.FieldType)
                : targetMethod;

        if (GetOperandType(instruction.Operands[receiverOperandIndex]) is not GenericInstanceTypeAnalysisContext receiverType)
            return targetMethod;

        var declaringType = targetMethod.DeclaringType;
        var declaringGenericType = declaringType is GenericInstanceTypeAnalysisContext concrete ? concrete.GenericType : declaringType;
        if (declaringGenericType != receiverType.GenericType
            && (declaringGenericType.Definition == null || declaringGenericType.Definition != receiverType.GenericType.Definition))
            return targetMethod;

        if (targetMethod is ConcreteGenericMethodAnalysisContext concreteMethod)
            return new ConcreteGenericMethodAnalysisContext(concreteMethod.BaseMethodContext, receiverType.GenericArguments, concreteMethod.MethodGenericParameters);

        //Only take this on an unambiguous match whose declaring type takes as many generic parameters as the
        //receiver supplies; otherwise keep the original target.
        var origin = FindMatchingMethodOnGenericDefinition(receiverType.GenericType, targetMethod);
        return origin?.DeclaringType?.GenericParameters.Count == receiverType.GenericArguments.Count
            ? new ConcreteGenericMethodAnalysisContext(origin, receiverType.GenericArguments, Array.Empty<TypeAnalysisContext>())
            : targetMethod;
    }

    private static MethodAnalysisContext? FindMatchingMethodOnGenericDefinition(TypeAnalysisContext genericType, MethodAnalysisContext targetMethod)
    {
        var matches = genericType.Methods.Where(method => method == targetMethod || (targetMethod.Definition != null && method.Definition == targetMethod.Definition)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    private static bool IsSystemObject(TypeAnalysisContext type) => type == type.AppContext.SystemTypes.SystemObjectType;

    /// <summary>
    /// Depth-first order from the entry, then from each handler entry, then any block still unvisited.
    /// </summary>
    private static List<Block> GetEmissionOrder(ISILControlFlowGraph graph, MethodAnalysisContext context)
    {
        //Split first: a block that both covers a protected instruction and exits mustn't sit wholly inside a .try.
        graph.SplitAtProtectedBoundaries();
        ProtectedRegionLayout.SplitExitPreparation(graph, context.DeclaringType, context.AppContext.ValueModel);

        var result = new List<Block>();
        var visited = new HashSet<Block>();
        var stack = new Stack<Block>();

        void Visit(Block block)
        {
            if (!visited.Add(block))
                return;
            stack.Push(block);
            result.Add(block);

            for (var i = 0; i < block.Successors.Count; i++)
            {
                var successor = block.Successors[i];
                //Exception edges mirror the normal edges, so following both would sweep every handler into the
                //normal region, each handler again per protected block.
                if (!graph.IsExceptionalEdge(block, successor))
                    Visit(successor);
            }

            stack.Pop();
        }

        Visit(graph.EntryBlock);

        var normalCount = result.Count;
        //Hardening probe only: snapshot reachability before the exceptional sweep so its delta can be measured.
        var normalReachable = ExceptionRegionProbe.Enabled ? new HashSet<Block>(visited) : null;

        foreach (var (_, handlerEntry) in graph.ExceptionalEntries)
            Visit(handlerEntry);

        //Belt-and-braces for blocks reachable by neither normal nor exceptional edges.
        if (visited.Count < graph.Blocks.Count)
        {
            foreach (var block in graph.Blocks)
                if (!visited.Contains(block))
                    Visit(block);
        }

        SinkBlocksBreakingProtectedRanges(result, graph, normalCount, context);

        Block? NormalCollapse(Block block) => GetFallThroughSuccessor(block, graph);
        if (normalReachable != null)
            ExceptionRegionProbe.RecordLayout(result, graph, normalReachable, NormalCollapse);

        return result;
    }

    /// <summary>
    /// Moves addressed blocks that lie inside a protected range without being covered by it behind the normal region.
    /// </summary>
    private static void SinkBlocksBreakingProtectedRanges(List<Block> order, ISILControlFlowGraph graph, int normalCount, MethodAnalysisContext context)
    {
        if (graph.ExceptionalEntries.Count == 0)
            return;

        /*Group protected ranges by handler entry and treat the union of each group as the protected set.*/
        var handlerSpans = new Dictionary<ulong, List<(ulong Start, ulong End)>>();
        foreach (var (region, _) in graph.ExceptionalEntries)
        {
            if (!handlerSpans.TryGetValue(region.HandlerStart, out var spans))
                handlerSpans[region.HandlerStart] = spans = new();
            spans.Add((region.ProtectedStart, region.ProtectedEnd));
        }

        foreach (var entry in handlerSpans.Keys.ToArray())
            handlerSpans[entry] = ProtectedRegionLayout.ExpandBridges(graph, context.DeclaringType, handlerSpans[entry], context.AppContext.ValueModel);
        if (ProtectedRegionLayout.MakeGroupsConvex(order, normalCount, handlerSpans.Values, context.AppContext.ValueModel, context.DeclaringType))
            return;

        var addressed = new bool[normalCount];
        var covered = new bool[normalCount];
        var inRange = new List<bool[]>(handlerSpans.Count);
        var orderIndex = new Dictionary<Block, int>(order.Count);
        for (var i = 0; i < order.Count; i++)
            orderIndex[order[i]] = i;

        for (var i = 0; i < normalCount; i++)
            addressed[i] = Addressed(order[i]);

        foreach (var spans in handlerSpans.Values)
        {
            var shared = new bool[normalCount];
            for (var i = 0; i < normalCount; i++)
            {
                shared[i] = Covers(spans, order[i]);
                covered[i] |= shared[i];
            }
            inRange.Add(shared);
        }

        var movers = new HashSet<int>();
        for (var range = 0; range < inRange.Count; range++)
        {
            var shared = inRange[range];
            var first = Array.IndexOf(shared, true);
            if (first < 0)
                continue;
            var last = Array.LastIndexOf(shared, true);
            List<int> candidates = [];
            for (var i = first + 1; i < last; i++)
                if (!shared[i] && addressed[i])
                    candidates.Add(i);
            if (candidates.Count == 0)
                continue;
            if (candidates.Any(position => covered[position] || position == 0))
            {
                Interlocked.Increment(ref ExceptionHandlerEmission.SinkSkipCovered);
                ExceptionRegionProbe.RecordRefusal(context, "sink-skip-covered");
                continue;
            }

            //The blocks set aside take their normal successors with them; if any of those is the entry, lies past
            //the normal region or is covered, nothing of this range is moved.
            var setAside = new HashSet<int>(candidates);
            var pending = new Stack<int>(candidates);
            var escapes = false;
            while (pending.Count > 0 && !escapes)
            {
                var block = order[pending.Pop()];
                foreach (var successor in block.Successors)
                {
                    if (graph.IsExceptionalEdge(block, successor) || !orderIndex.TryGetValue(successor, out var position))
                        continue;
                    if (position == 0 || position >= normalCount || covered[position])
                    {
                        escapes = true;
                        break;
                    }
                    if (setAside.Add(position))
                        pending.Push(position);
                }
            }

            if (escapes)
            {
                Interlocked.Increment(ref ExceptionHandlerEmission.SinkSkipEscapes);
                ExceptionRegionProbe.RecordRefusal(context, "sink-skip-escapes");
                continue;
            }

            movers.UnionWith(setAside);
        }

        if (movers.Count == 0)
            return;

        //Keep cut blocks in their original relative order.
        var ordered = new List<Block>(movers.Count);
        var presentation = new List<Block>(order.Count);
        for (var i = 0; i < normalCount; i++)
        {
            if (movers.Contains(i))
                ordered.Add(order[i]);
            else
                presentation.Add(order[i]);
        }
        presentation.AddRange(ordered);
        for (var i = normalCount; i < order.Count; i++)
            presentation.Add(order[i]);
        if (UnbrokenRanges(presentation, handlerSpans.Values, normalCount) <= UnbrokenRanges(order, handlerSpans.Values, normalCount))
        {
            Interlocked.Increment(ref ExceptionHandlerEmission.SinkSkipNoGain);
            ExceptionRegionProbe.RecordRefusal(context, "sink-skip-nogain");
            return;
        }
        order.Clear();
        order.AddRange(presentation);

        Interlocked.Increment(ref ExceptionHandlerEmission.LayoutSinks);
        Interlocked.Add(ref ExceptionHandlerEmission.LayoutSunkBlocks, ordered.Count);
    }

    //Whether the block holds any instruction with a native address.
    private static bool Addressed(Block block)
    {
        foreach (var instruction in block.Instructions)
            if (instruction.Address != 0)
                return true;
        return false;
    }

    //Whether any instruction of the block lies in one of the spans.
    private static bool Covers(List<(ulong Start, ulong End)> spans, Block block)
    {
        foreach (var instruction in block.Instructions)
            foreach (var (start, end) in spans)
                if (instruction.Address >= start && instruction.Address < end)
                    return true;
        return false;
    }

    /// <summary>
    /// Count of handler groups whose covered blocks occupy one unbroken run in the presentation, i.e. are not
    /// separated by an addressed block that the group does not cover.
    /// </summary>
    private static int UnbrokenRanges(List<Block> order, IEnumerable<List<(ulong Start, ulong End)>> groups, int normalCount)
    {
        var unbroken = 0;
        foreach (var spans in groups)
        {
            var first = -1;
            var last = -1;
            for (var i = 0; i < normalCount; i++)
                if (Covers(spans, order[i]))
                {
                    if (first < 0)
                        first = i;
                    last = i;
                }

            if (first < 0)
                continue;

            var broken = false;
            for (var i = first + 1; i < last && !broken; i++)
                broken = !Covers(spans, order[i]) && Addressed(order[i]);
            if (!broken)
                unbroken++;
        }

        return unbroken;
    }

    private static List<Block> Reachable(ISILControlFlowGraph graph)
    {
        var visited = new HashSet<Block>();
        var order = new List<Block>();
        var stack = new Stack<Block>();
        stack.Push(graph.EntryBlock);

        while (stack.Count > 0)
        {
            var block = stack.Pop();
            if (!visited.Add(block))
                continue;

            order.Add(block);
            foreach (var successor in block.Successors)
                stack.Push(successor);
        }

        return order;
    }

    /// <summary>
    /// Block that control reaches by falling off the end of <paramref name="block"/>, if any.
    /// </summary>
    private static Block? GetFallThroughSuccessor(Block block, ISILControlFlowGraph graph)
    {
        if (block.Instructions.Count == 0 || block.Successors.Count == 0)
            return null;

        var terminator = block.Instructions[^1];
        Block? target = terminator.OpCode switch
        {
            ISILOpcodes.Jump => ResolveTargetBlock(block, graph),
            //The non-taken successor is the fall-through (conditional jump) or the false arm (compare and jump).
            ISILOpcodes.ConditionalJump or ISILOpcodes.CompareAndJump when ResolveTargetBlock(block, graph) is { } taken
                => block.Successors.FirstOrDefault(candidate => candidate != taken) ?? taken,
            ISILOpcodes.Return or ISILOpcodes.IndirectJump or ISILOpcodes.Switch => null,
            _ => block.Successors.Distinct().Count() == 1 ? block.Successors[0] : null,
        };

        return target != graph.ExitBlock ? target : null;
    }

    /// <summary>
    /// If emitting <paramref name="block"/> alone leaves control without a CIL terminator
    /// (conditional jump falling through, plain fall-through), appends an explicit Br so its target can be
    /// patched once the whole graph has been emitted.
    /// </summary>
    private static void AddExplicitSuccessorBranch(Block block, ISILControlFlowGraph graph, CilMethodBody body, List<(CilInstruction branch, Block target)> syntheticBranches)
    {
        if (block.Instructions.Count == 0 || block.Successors.Count == 0)
            return;

        var terminator = block.Instructions[^1];
        Block? target = null;

        if (terminator.OpCode == ISILOpcodes.Switch)
            throw Unsupported($"Switch dispatch lost its default arm: {terminator}");

        if (terminator.OpCode is ISILOpcodes.ConditionalJump or ISILOpcodes.CompareAndJump)
        {
            var taken = terminator.Operands[0] switch
            {
                Block b => b,
                Cpp2IL.Core.ISIL.Instruction i => graph.FindBlockByInstruction(i),
                _ => null
            };

            if (taken == null)
                throw Unsupported($"Conditional jump has no target block: {terminator}");

            //emit the not-taken successor as this block's fall-through; the taken edge is the Br itself
            target = block.Successors.FirstOrDefault(candidate => candidate != taken) ?? taken;
        }
        else if (terminator.OpCode is not (ISILOpcodes.Return or ISILOpcodes.IndirectJump))
        {
            //plain fall-through to a single successor
            if (block.Successors.Distinct().Count() == 1)
                target = block.Successors[0];
        }

        if (target == null || target == graph.ExitBlock)
            return;

        var branch = new CilInstruction(CilOpCodes.Br, new CilInstructionLabel());
        body.Instructions.Add(branch);
        syntheticBranches.Add((branch, target));
    }

    /// <summary>
    /// Replaces a branch that is never taken by pops of its operands, so control falls through.
    /// </summary>
    private static void DiscardUntakenBranch(CilMethodBody body, CilInstruction branch)
    {
        var popCount = branch.GetStackPopCount(body);

        branch.OpCode = popCount == 0 ? CilOpCodes.Nop : CilOpCodes.Pop;
        branch.Operand = null;

        for (var i = 1; i < popCount; i++)
            body.Instructions.Insert(body.Instructions.IndexOf(branch), new CilInstruction(CilOpCodes.Pop));
    }

    private static CilInstruction? FindFirstEmittedInstruction(Block target, Dictionary<Block, CilInstruction> blockFirstInstruction)
    {
        var visited = new HashSet<Block>();
        var queue = new Queue<Block>();
        queue.Enqueue(target);

        while (queue.Count > 0)
        {
            var block = queue.Dequeue();
            if (!visited.Add(block))
                continue;

            if (blockFirstInstruction.TryGetValue(block, out var instruction))
                return instruction;

            //Target block emitted nothing - try its successors (some blocks like exit emit nothing)
            foreach (var successor in block.Successors)
                queue.Enqueue(successor);
        }

        return null;
    }

    /// <summary>
    /// First CIL instruction emitted for <paramref name="target"/>, or else for the nearest following instruction
    /// of the graph that emitted anything.
    /// </summary>
    private static CilInstruction? FindFirstEmittedInstructionAtOrAfter(ISIL.Instruction target, ISILControlFlowGraph graph, Dictionary<ISIL.Instruction, List<CilInstruction>> instructionMap)
    {
        if (instructionMap.TryGetValue(target, out var direct) && direct.Count > 0)
            return direct[0];

        var instructions = graph.Instructions;
        var position = instructions.IndexOf(target);
        if (position >= 0)
            for (var i = position + 1; i < instructions.Count; i++)
                if (instructionMap.TryGetValue(instructions[i], out var emitted) && emitted.Count > 0)
                    return emitted[0];

        return null;
    }

    /// <summary>
    /// A move, or an instruction that names a recovered lane, that cannot be lowered is skipped rather than failing
    /// the whole method: whatever it emitted is removed, and a dropped move is warned about and recorded.
    /// </summary>
    private static List<CilInstruction> GenerateInstructionsAllowingLostLanes(ISIL.Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<ISIL.LocalVariable, CilLocalVariable> locals)
    {
        using var lossFrame = ValueLossCensus.Enter(instruction);
        var laneMove = instruction.Operands.Any(operand => operand is ISIL.MemoryOperand { IsRecoveredLane: true });

        if (!laneMove && instruction.OpCode != ISILOpcodes.Move)
            return GenerateInstructions(instruction, context, method, locals);

        var instructions = method.CilMethodBody!.Instructions;
        var mark = instructions.Count;

        try
        {
            return GenerateInstructions(instruction, context, method, locals);
        }
        catch (DecompilerException e) when (e is not ScheduledBitmapEmissionProof.RefusedException)
        {
            while (instructions.Count > mark)
                instructions.RemoveAt(instructions.Count - 1);

            if (!laneMove)
            {
                context.AddWarning("Assignment dropped, could not be lowered: " + e.Message);
                ValueLossCensus.Record("assignment-dropped", context, instruction.Destination, method, -1, instruction);
            }

            return [];
        }
    }
}
