using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>Maps every local written exactly once in the graph to the row that writes it.</summary>
    private static IReadOnlyDictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var redefined = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable local || redefined.Contains(local))
                continue;
            if (!definitions.TryAdd(local, instruction))
            {
                definitions.Remove(local);
                redefined.Add(local);
            }
        }

        return definitions;
    }

    /// <summary>Adds every local an operand reads, including those in its addresses, to <paramref name="set"/>.</summary>
    private static void ReadOperand(object? operand, HashSet<LocalVariable> set)
    {
        switch (operand)
        {
            case LocalVariable local:
                set.Add(local);
                break;
            case MemoryOperand memory:
                ReadOperand(memory.Base, set);
                ReadOperand(memory.Index, set);
                break;
            case FieldReference field:
                ReadOperand(field.Local, set);
                break;
            case AddressOfOperand address:
                ReadOperand(address.Value, set);
                break;
            case ElementReference element:
                ReadOperand(element.Array, set);
                break;
        }
    }

    /// <summary>
    /// Proves that the integer a stack-passed call argument carries is an Int32 value available at
    /// <paramref name="use"/> (see <c>IsNativeInt32Source</c>); captured field reads and proven local types
    /// are collected into the shared sets.
    /// </summary>
    private static bool ProveStackInteger(object? value, Instruction use, MethodAnalysisContext method,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, List<Instruction> rows, Dictionary<Instruction, Block> blocks,
        DominatorInfo dominance, HashSet<LocalVariable> visiting, HashSet<Instruction> captures,
        Dictionary<LocalVariable, TypeAnalysisContext> stackTypes, TypeAnalysisContext? singleType,
        Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad, Func<Instruction, LocalVariable, bool>? zeroProducer)
    {
        var context = StackArgumentContext(method, definitions, rows, blocks, dominance, visiting, captures, stackTypes, singleType, constantLoad, zeroProducer);
        return IsNativeInt32Source(value, use, ref context);
    }

    /// <summary>As <see cref="ProveStackInteger"/>, for a Single argument (see <c>IsSingleSource</c>).</summary>
    private static bool ProveStackSingle(object? value, Instruction use, MethodAnalysisContext method,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, List<Instruction> rows, Dictionary<Instruction, Block> blocks,
        DominatorInfo dominance, HashSet<LocalVariable> visiting, HashSet<Instruction> captures,
        Dictionary<LocalVariable, TypeAnalysisContext> stackTypes, TypeAnalysisContext? singleType,
        Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad, Func<Instruction, LocalVariable, bool>? zeroProducer)
    {
        var context = StackArgumentContext(method, definitions, rows, blocks, dominance, visiting, captures, stackTypes, singleType, constantLoad, zeroProducer);
        return IsSingleSource(value, use, ref context);
    }

    private static FieldOwnerRecoveryContext StackArgumentContext(MethodAnalysisContext method,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, List<Instruction> rows, Dictionary<Instruction, Block> blocks,
        DominatorInfo dominance, HashSet<LocalVariable> visiting, HashSet<Instruction> captures,
        Dictionary<LocalVariable, TypeAnalysisContext> stackTypes, TypeAnalysisContext? singleType,
        Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad, Func<Instruction, LocalVariable, bool>? zeroProducer)
        => new()
        {
            method = method, definitions = definitions, rows = rows, blocks = blocks, dominance = dominance,
            visiting = visiting, captures = captures, stackTypes = stackTypes, singleType = singleType!,
            constantLoad = constantLoad!, zeroProducer = zeroProducer!,
        };

    /// <summary>Drops the dispatch markers from an indirect call that no recovery claimed.</summary>
    private static void ClearUnresolvedCandidate(Instruction instruction)
        => instruction.Operands.RemoveAll(operand => operand is "$interface-dispatch-candidate" or "$interface-vector-capture");

    /// <summary>
    /// Whether a row takes its value from runtime data rather than managed code: a call to a native
    /// helper, named or by address, or a load from a fixed global.
    /// </summary>
    private static bool IsRuntimeDataConsumer(ISILControlFlowGraph graph, Instruction row)
        => row.IsCall && row.Operands.FirstOrDefault() is ulong or string
           || row is { OpCode: OpCode.Move, Operands: [_, MemoryOperand { IsConstant: true }] };

    /// <summary>
    /// Rewrites one inlined IL2CPP interface dispatch into a direct managed call of the interface method.
    ///
    /// <para>The shape: the indirect call's target is read through the merge (a phi) of the interface-offset
    /// search's vtable entry and the result of the out-of-line fallback helper, which receives the receiver, the
    /// interface class and the slot. The search starts in a block that dominates the call with the load of the
    /// receiver's class whose interface-offsets count is read. The managed arguments are read from the call's
    /// captured registers and stack slots. Nothing is changed until every refusal check has passed; then the
    /// search block's dispatch tail is dropped and the block jumps straight to the call block, whose merge and the
    /// rows computing the call target from it are retired. The fallback and search-loop blocks become unreachable
    /// and are removed by the caller.</para>
    /// </summary>
    private static bool TryRecover(
        ISILControlFlowGraph graph,
        Instruction indirectCall,
        long interfaceOffsetsCount,
        long interfaceOffsets,
        MethodAnalysisContext? method,
        List<(Instruction IndirectCall, Block Block)> helperSinks,
        Func<ulong, bool> returnsClass,
        Func<ulong, bool>? genericLookup)
    {
        bool Refuse(string guard, string detail = "-") => method != null && ProbeInline(method, indirectCall, guard, detail);

        if (indirectCall.OpCode != OpCode.IndirectCall || indirectCall.Operands.Count < 2 ||
            graph.FindBlockByInstruction(indirectCall) is not { } callBlock)
            return false;
        var definitions = BuildUniqueDefinitionMap(graph);

        // The call target is read through the merge of the two dispatch paths.
        if (ResolveAlias(indirectCall.Operands[0], definitions) is not MemoryOperand { Base: LocalVariable entryPointer, Index: null })
            return Refuse("target-shape");
        var mergeLocal = ResolveAlias(entryPointer, definitions) as LocalVariable ?? entryPointer;
        if (!definitions.TryGetValue(mergeLocal, out var merge) || merge.OpCode != OpCode.Phi)
            return Refuse("no-merge");
        if (!ReferenceEquals(graph.FindBlockByInstruction(merge), callBlock))
            return Refuse("merge-block");

        var genericMetadata = false;
        if (!TryFindFallbackCall(merge, definitions, out var receiver, out var interfaceType, out var slot, out var fallback, true, returnsClass))
        {
            genericMetadata = genericLookup != null && merge.Operands.Skip(1).OfType<LocalVariable>().Any(input =>
                definitions.TryGetValue(ResolveAlias(input, definitions) as LocalVariable ?? input, out var producer) &&
                producer.OpCode == OpCode.Call && producer.Operands.Count > 0 && IsInteger(producer.Operands[0]) &&
                genericLookup(Convert.ToUInt64(producer.Operands[0])));
            if (!genericMetadata ||
                !TryFindFallbackCall(merge, definitions, out receiver, out interfaceType, out slot, out fallback, true, returnsClass, true))
                return Refuse("no-fallback");
        }
        if (!interfaceType.IsInterface)
            return Refuse("not-interface", interfaceType.Name);
        if (!TryFindInterfaceMethod(interfaceType, slot, out var target))
            return Refuse("no-target", interfaceType.Name + ":" + slot);
        if (!TryFindSearchStart(graph, definitions, receiver, interfaceType, callBlock, interfaceOffsetsCount, interfaceOffsets, true,
                out var searchBlock, out var firstDispatch, returnsClass, genericMetadata))
            return Refuse("no-search", target.Name);
        if (ReferenceEquals(searchBlock, callBlock) || ReferenceEquals(graph.FindBlockByInstruction(fallback), searchBlock))
            return Refuse("search-block", target.Name);

        // The managed arguments, first with exact captures only, then allowing a parameter home for a spilled one.
        if (!TryBuildManagedArguments(graph, indirectCall, target, definitions, method, false, out var result, out var arguments, out var returnBuffer) &&
            !TryBuildManagedArguments(graph, indirectCall, target, definitions, method, true, out result, out arguments, out returnBuffer))
            return Refuse("arguments", target.Name);
        if (!Equals(ResolveAlias(arguments[0], definitions), ResolveAlias(receiver, definitions)) &&
            !Equals(CapturedReceiver(indirectCall, returnBuffer != null, definitions), ResolveAlias(receiver, definitions)))
            return Refuse("receiver", target.Name);
        if (!CanBeReceiver(arguments[0]))
            return Refuse("receiver-type", target.Name);

        var returnsVoid = IsVoid(target);
        if (!returnsVoid && result == null)
            return Refuse("no-result", target.Name);
        if (HasNarrowByRefArgument(target, arguments, 8))
            return Refuse("narrow-by-ref", target.Name);
        if (method != null && HasNarrowComparedOutValue(target, arguments, graph, definitions, method))
            return Refuse("narrow-out", target.Name);
        if (HasSharedZeroByRefBuffer(target, arguments, graph, definitions) || HasSharedZeroValueArgument(target, arguments, graph))
            return Refuse("shared-zero", target.Name);
        for (var index = 0; index < target.Parameters.Count; index++)
        {
            var argument = arguments[index + 1];
            var parameterType = target.Parameters[index].ParameterType;
            if (IsUnnameableFieldRead(argument) || HasUntypedProducer(argument, graph))
                return Refuse("argument", target.Name + ":" + index);
            if (IsFloatingPoint(parameterType) && argument is MemoryOperand &&
                (method == null || !IsReadOnlyFloatingArgument(argument, parameterType, memory => ConstantMemoryRead.IsNameable(memory, method.AppContext.Binary))))
                return Refuse("float-argument", target.Name + ":" + index);
        }
        if (HasUnboundCatchInput(graph))
            return Refuse("catch-input", target.Name);

        var managed = new List<object?>();
        if (returnBuffer != null)
            managed.Add(returnBuffer);
        managed.AddRange(arguments);
        if (UnavailableArgument(graph, searchBlock, firstDispatch, callBlock, indirectCall, target, managed) is { } unavailable)
            return Refuse(unavailable, target.Name);
        var blockOf = new Dictionary<Instruction, Block>();
        foreach (var block in graph.Blocks)
            foreach (var row in block.Instructions)
                blockOf[row] = block;
        var origins = new DefinitionOriginContext
        {
            blockOf = blockOf, searchBlock = searchBlock, firstDispatch = firstDispatch, callBlock = callBlock,
            callIndex = callBlock.Instructions.IndexOf(indirectCall), graph = graph, seen = new HashSet<LocalVariable>(),
        };
        foreach (var argument in managed)
            if (Origin(argument!, ref origins) is { } origin)
                return Refuse("origin", origin);

        var tail = searchBlock.Instructions.Skip(firstDispatch).ToList();
        if (tail.Any(row => row.PreservesReadTiming && !IsIndependentEntryCapture(graph, searchBlock, firstDispatch, row)))
            return Refuse("tail-capture", target.Name);

        // The merge and every row of the call block that only computes the call target from it are retired.
        var callIndex = callBlock.Instructions.IndexOf(indirectCall);
        var retired = new HashSet<Instruction> { merge };
        var family = new HashSet<LocalVariable> { mergeLocal };
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var row in callBlock.Instructions.Take(callIndex))
                if (!retired.Contains(row) && row.Destination is LocalVariable produced && family.Any(row.Reads))
                {
                    retired.Add(row);
                    family.Add(produced);
                    changed = true;
                }
        }
        if (managed.Any(argument => family.Any(local => ReferencesLocal(argument!, local))))
            return Refuse("merge-argument", target.Name);

        // After the rewrite only the search block enters the call block; every other way in must die with it.
        var reachable = new HashSet<Block>();
        var pending = new Stack<Block>();
        pending.Push(graph.EntryBlock);
        foreach (var (_, handler) in graph.ExceptionalEntries)
            pending.Push(handler);
        while (pending.Count > 0)
        {
            var block = pending.Pop();
            if (!reachable.Add(block))
                continue;
            foreach (var successor in ReferenceEquals(block, searchBlock) ? new List<Block> { callBlock } : block.Successors)
                pending.Push(successor);
        }
        if (callBlock.Predecessors.Any(predecessor => !ReferenceEquals(predecessor, searchBlock) && reachable.Contains(predecessor)))
            return Refuse("foreign-entry", target.Name);
        var survivors = reachable.SelectMany(block => block.Instructions).ToHashSet();
        if (survivors.Any(row => !retired.Contains(row) && !ReferenceEquals(row, indirectCall) &&
                                 !(ReferenceEquals(blockOf.GetValueOrDefault(row), searchBlock) && tail.Contains(row)) &&
                                 family.Any(row.Reads)))
            return Refuse("merge-escape", target.Name);

        // Phis of the call block other than the merge must carry one value that survives the rewrite.
        var phiCopies = new List<(Instruction Phi, object Value)>();
        foreach (var phi in callBlock.Instructions.Where(row => row.OpCode == OpCode.Phi && !retired.Contains(row)))
        {
            var sources = phi.Operands.Skip(1).Distinct().ToArray();
            if (sources is not [LocalVariable value] ||
                definitions.TryGetValue(value, out var producer) &&
                (!blockOf.TryGetValue(producer, out var producerBlock) || !reachable.Contains(producerBlock) ||
                 ReferenceEquals(producerBlock, searchBlock) && tail.Contains(producer)))
                return Refuse("join-phi", target.Name);
            phiCopies.Add((phi, value));
        }

        var deadCopies = new HashSet<Instruction>();
        if (TailEscape(graph, searchBlock, firstDispatch, callBlock, indirectCall, retired, deadCopies, managed) is { } escape)
            return Refuse(escape, target.Name);

        // Commit.
        IsolateFrameZeroInitializers(managed!, graph, definitions);
        var tailCandidate = indirectCall.Operands.Contains("$tail-call-candidate");
        var operands = new List<object> { target };
        if (!returnsVoid)
        {
            result!.Type ??= target.ReturnType;
            operands.Add(result);
        }
        operands.AddRange(managed!);
        operands.Add("$recovered-dispatch");
        indirectCall.OpCode = returnsVoid ? OpCode.CallVoid : OpCode.Call;
        indirectCall.Operands = operands;
        if (returnBuffer != null)
        {
            indirectCall.NativeLeadingReturnBufferTarget = target;
            helperSinks.Add((indirectCall, callBlock));
        }

        foreach (var (phi, value) in phiCopies)
        {
            phi.OpCode = OpCode.Move;
            phi.Operands = [phi.Operands[0], value];
            phi.PhiPredecessors = null;
        }
        foreach (var row in retired.Concat(deadCopies))
        {
            row.OpCode = OpCode.Nop;
            row.Operands = [];
        }

        var kept = tail.Where(row => row is { OpCode: OpCode.Move, Operands: [LocalVariable, var source] } && IsInteger(source) || row.PreservesReadTiming).ToList();
        searchBlock.Instructions.RemoveRange(firstDispatch, searchBlock.Instructions.Count - firstDispatch);
        searchBlock.Instructions.AddRange(kept);
        searchBlock.Instructions.Add(new Instruction(-1, OpCode.Jump, callBlock) { Block = searchBlock });
        foreach (var successor in searchBlock.Successors.ToArray())
        {
            foreach (var phi in successor.Instructions.Where(row => row.OpCode == OpCode.Phi).ToArray())
                while (SsaForm.PhiSourceIndex(phi, successor, searchBlock) >= 0)
                    SsaForm.RemovePhiSource(phi, successor, searchBlock);
            successor.Predecessors.RemoveAll(predecessor => ReferenceEquals(predecessor, searchBlock));
        }
        searchBlock.Successors.Clear();
        AddEdge(searchBlock, callBlock);
        searchBlock.CalculateBlockType();

        if (tailCandidate)
            TailCallTermination.Terminate(graph, indirectCall, returnsVoid);
        return true;
    }
}
