/*
 * Supports interface and virtual dispatch recovery in four ways: it rebuilds a virtual-invoker
 * helper call as a managed call, checks whether captured arguments fit and are available at the
 * call, records why a dispatch was declined, and tests whether removing the native dispatch
 * sequence would strand a value that other code still reads. Refusal reasons are stored in
 * Declines by Probe and read back through DeclineReason; probe notes are written only when
 * LayoutProbe or FabricationCensus is enabled. TryRecoverVirtualHelperCall changes the call's
 * opcode and operands only after the target, the return local and every argument pass. TailEscape
 * can also hand back copies that become dead, through deadCopies. ResolveInitializedInterface
 * follows definitions to the class a constructor path builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Collects the complete local copy family of a dispatch value seed.
    /// </summary>
    private static HashSet<LocalVariable> CopyClosure(
        LocalVariable seed,
        Dictionary<LocalVariable, List<LocalVariable>> copies)
    {
        // Breadth-first walk over the copy map; closed.Add also stops cycles. Example: with copies
        // {a: [b], b: [c, a]}, seed a gives {a, b, c}.
        HashSet<LocalVariable> closed = new();
        Queue<LocalVariable> pending = new();
        pending.Enqueue(seed);
        while (pending.Count > 0)
        {
            LocalVariable local = pending.Dequeue();
            if (closed.Add(local) && copies.TryGetValue(local, out List<LocalVariable>? aliases))
                foreach (LocalVariable alias in aliases)
                    pending.Enqueue(alias);
        }
        return closed;
    }

    private static bool TryFillArguments(
        MethodAnalysisContext targetMethod,
        List<object?> resolved,
        int receiverIndex,
        List<object> operands)
    {
        // The value for parameter i is read from resolved[receiverIndex + 1 + i]. A missing value,
        // a floating-point parameter, a type mismatch or an untyped local fails the whole fill,
        // and the entries already appended stay in operands.
        for (int parameterIndex = 0; parameterIndex < targetMethod.Parameters.Count; parameterIndex++)
        {
            int valueIndex = receiverIndex + 1 + parameterIndex;
            if (valueIndex >= resolved.Count || IsFloatingPoint(targetMethod.Parameters[parameterIndex].ParameterType) ||
                !FitsParameter(resolved[valueIndex], targetMethod.Parameters[parameterIndex].ParameterType) ||
                (resolved[valueIndex] is LocalVariable { Type: null }))
                return false;
            operands.Add(resolved[valueIndex]!);
        }
        return true;
    }

    private static bool TryRecoverVirtualHelperCall(
        MethodAnalysisContext currentMethod,
        Instruction call,
        List<object?> captured,
        List<object> operands)
    {
        // The target must be a numeric address that NativeCallUtils recognizes as a virtual
        // invoker; its layout gives the operand positions of the slot argument and of the
        // receiver.
        if (!call.Operands[0].IsNumeric() ||
            !NativeCallUtils.TryGetVirtualInvokerLayout(currentMethod.AppContext, Convert.ToUInt64(call.Operands[0]),
                out int slotArgumentIndex, out int receiverIndex) ||
            slotArgumentIndex >= operands.Count || receiverIndex >= operands.Count ||
            !TryGetSlot(operands[slotArgumentIndex], out int slot))
            return false;

        // A memory-operand receiver is replaced by the value captured at the same index.
        object? receiver = operands[receiverIndex] is MemoryOperand ? captured[receiverIndex] : operands[receiverIndex];
        TypeAnalysisContext? implementing = receiver switch
        {
            LocalVariable { IsMethodInfo: false, Type: { } localType } => localType,
            FieldReference field => field.Field.FieldType,
            _ => null,
        };
        // A null type makes the null-conditional compare true, so unknown receivers are refused
        // along with interfaces, value types and primitives.
        if (implementing?.IsInterface != false || implementing.IsValueType || IsPrimitive(implementing))
            return false;
        MethodAnalysisContext? effective = VirtualDispatchRecovery.ResolveVTableMethod(
            currentMethod, implementing, slot, null);
        if (effective == null)
            return false;

        // Rebuilt operand order: resolved method, return local if non-void, receiver, parameters,
        // then the marker string.
        List<object> managed = new() { effective };
        if (!IsVoid(effective))
        {
            // A non-void target needs a local at operand 1 to receive the result.
            if (call.Operands[1] is not LocalVariable returnLocal)
                return false;
            if (returnLocal.Type == null)
                returnLocal.Type = effective.ReturnType;
            managed.Add(returnLocal);
        }
        managed.Add(receiver!);
        if (!TryFillArguments(effective, operands, receiverIndex, managed))
            return false;
        managed.Add("$recovered-dispatch");
        // The call is rewritten in place only here, after every check has passed.
        call.OpCode = IsVoid(effective) ? OpCode.CallVoid : OpCode.Call;
        call.Operands = managed;
        return true;
    }

    /// <summary>
    /// Returns the last recorded refusal for the call, or null if none was recorded.
    /// </summary>
    public static string? DeclineReason(Instruction call) => Declines.TryGetValue(call, out string? value) ? value : null;

    /// <summary>
    /// Always returns false, so a refusal site can return it directly. Notes are written only for
    /// calls that carry the interface-candidate marker.
    /// </summary>
    private static bool ProbeInline(MethodAnalysisContext method, Instruction indirectCall,
        string guard, string detail = "-")
    {
        if (indirectCall.Operands.Contains("$interface-dispatch-candidate"))
            UnresolvedIndirectCallCensus.Observe(method, indirectCall, "interface-offset-lookup-candidate",
                $"{guard}: {detail}");
        if (LayoutProbe.Enabled && method != null &&
            indirectCall.Operands.Contains("$interface-dispatch-candidate"))
            LayoutProbe.RecordNote("inline-dispatch",
                guard, detail, method.DeclaringType?.Name ?? "-", method.Name);
        return false;
    }

    /// <summary>
    /// Records a refusal reason only for calls whose first operand is a dispatch-invoker address,
    /// and only while a probe or census is enabled.
    /// </summary>
    private static void Probe(MethodAnalysisContext method, Instruction call, string guard, string detail)
    {
        if (!LayoutProbe.Enabled && !FabricationCensus.Enabled)
            return;
        if (call.Operands.Count == 0 || !call.Operands[0].IsNumeric())
            return;
        ulong address = Convert.ToUInt64(call.Operands[0]);
        if (!NativeCallUtils.IsDispatchInvoker(method.AppContext, address))
            return;
        // Removing first lets a later refusal replace an earlier one without a duplicate-key
        // failure. Example: guard "float" with detail "-" is stored as "float".
        Declines.Remove(call);
        Declines.Add(call, detail == "-" ? guard : $"{guard}:{detail}");
        if (LayoutProbe.Enabled)
            LayoutProbe.RecordNote("dispatch",
                guard, detail, method.DeclaringType?.Name ?? "-", method.Name);
    }

    /// <summary>
    /// Gives the first reason that TryFillArguments would fail on, checking untyped locals before
    /// type fit. Example: a string local given for an Int32 parameter yields
    /// "mismatch:Int32&lt;-String". It returns "-" when all arguments pass.
    /// </summary>
    private static string ArgumentRefusal(
        MethodAnalysisContext target,
        List<object?> resolved,
        int receiverIndex)
    {
        for (int i = 0; i < target.Parameters.Count; i++)
        {
            int valueIndex = receiverIndex + 1 + i;
            TypeAnalysisContext parameterType = target.Parameters[i].ParameterType;
            if (valueIndex >= resolved.Count)
                return "uncaptured";
            if (IsFloatingPoint(parameterType))
                return "float";
            if (resolved[valueIndex] is LocalVariable { Type: null })
                return "untyped";
            if (!FitsParameter(resolved[valueIndex], parameterType))
                return $"mismatch:{parameterType.Name}<-{(resolved[valueIndex] as LocalVariable)?.Type?.Name}";
        }
        return "-";
    }

    /// <summary>Whether an operand describes a value assignable to a recovered ABI parameter type.</summary>
    private static bool FitsParameter(object? operand, TypeAnalysisContext parameterType)
    {
        // A runtime type operand fits only System.Type or System.RuntimeTypeHandle parameters.
        if (operand is TypeAnalysisContext runtimeType)
            return parameterType.FullName is "System.Type" or "System.RuntimeTypeHandle";
        // Integers fit reference, enum and primitive parameters, but not other structs.
        if (IsInteger(operand))
            return !parameterType.IsValueType || parameterType.IsEnumType || IsPrimitive(parameterType);
        if (operand is LocalVariable { Type: { } operandType })
        {
            // A typed local must agree with the parameter on whether it is a value type; an
            // exception while resolving either type counts as a mismatch.
            try { return parameterType.IsValueType == operandType.IsValueType; }
            catch { return false; }
        }

        return true;
    }

    /// <summary>
    /// Whether any argument of the fill-in call reads a value without a dominating SSA assignment.
    /// Nothing of the wrapper committed yet, so a refusal leaves the graph untouched.
    /// </summary>
    private static string? UnavailableArgument(
        ISILControlFlowGraph graph,
        Block searchBlock,
        int firstDispatch,
        Block callBlock,
        Instruction indirectCall,
        MethodAnalysisContext targetMethod,
        List<object?> arguments)
    {
        // Maps each instruction to its block so that writer positions can be checked against
        // dominance.
        Dictionary<Instruction, Block> blockOf = new();
        foreach (Block block in graph.Blocks)
            foreach (Instruction row in block.Instructions)
                blockOf[row] = block;
        int callIndex = callBlock.Instructions.IndexOf(indirectCall);
        HashSet<LocalVariable> seen = new();
        for (int i = 0; i < arguments.Count; i++)
        {
            // Index 0 is the receiver, so a frame-buffer address there is always refused;
            // elsewhere it is allowed only for an out parameter.
            if (arguments[i] is AddressOfOperand { Value: LocalVariable frameBuffer } &&
                ValueTypeStackBufferRecovery.TryGetStackOffset(frameBuffer, out _) &&
                (i == 0 || !IsOutParameter(targetMethod.Parameters[i - 1])))
                return "frame-buffer";
            // The seen set is shared across arguments, so a local reached from two arguments is
            // judged only once.
            string? refusal = ReadRefusal(arguments[i]);
            if (refusal != null)
                return refusal;
        }
        return null;

        string? ReadRefusal(object? value)
        {
            if (value is not LocalVariable local || !seen.Add(local))
                return null;
            if (graph.IsCatchBindingFallback(local) || (graph.ConstructorInputSlot(local) != null &&
                    graph.Instructions.Any(row => row.Destination == local && ConstructorCells.IsSee(row))))
                return "ingested";
            // Parameter slots are available on entry and need no writer.
            if (graph.ParameterSlot(local) is { })
                return null;
            if (graph.Instructions.Any(row => row.Destination == local && IsRuntimeDataConsumer(graph, row)))
                return "ingested";

            List<Instruction> writers = graph.Instructions.Where(row => row.Destination == local).ToList();
            if (writers.Count == 0)
                return "ingested";
            // Inside the search block, a writer must come before the first dispatch row. In any
            // other block it must not be the block's last row or a call, and its block must
            // dominate the call block without being that block.
            bool writersDominate = writers.All(writer =>
            {
                Block block = blockOf[writer];
                if (block == searchBlock)
                    return searchBlock.Instructions.IndexOf(writer) < firstDispatch;
                return block.Instructions.IndexOf(writer) < block.Instructions.Count - 1 &&
                       writer.OpCode is not (OpCode.Call or OpCode.IndirectCall or OpCode.CallVoid) &&
                       graph.Dominates(block, callBlock) && block != callBlock;
            });
            bool refuse = !writersDominate;
            if (refuse && LayoutProbe.Enabled)
                LayoutProbe.RecordNote("interface-arg", local.ToString(),
                    graph.HasForm ? "reached" : "-", graph.ParameterSlot(local)?.ToString() ?? "-");
            return refuse ? "ingested" : null;
        }
    }

    /// <summary>
    /// An out parameter must be by-ref and carry the Out flag; a failure reading its attributes
    /// counts as not out.
    /// </summary>
    private static bool IsOutParameter(ParameterAnalysisContext parameter)
    {
        try
        {
            return parameter.ParameterType is ByRefTypeAnalysisContext && parameter.Attributes.HasFlag(ParameterAttributes.Out);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True if an instruction in the entry block of a non-cleanup exceptional region reads a local
    /// that no row in the graph writes.
    /// </summary>
    private static bool HasUnboundCatchInput(ISILControlFlowGraph graph)
    {
        HashSet<LocalVariable> defined =
            graph.Instructions.Select(row => row.Destination).OfType<LocalVariable>().ToHashSet();
        foreach ((ExceptionalEdge region, Block entry) in graph.ExceptionalEntries)
        {
            if (region.Cleanup)
                continue;
            foreach (Instruction row in entry.Instructions)
                if (row.Operands.Any(value => value is LocalVariable local && !defined.Contains(local)))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Whether any instruction outside the dispatch sequence, CFG, and exception edges consumes a
    /// value copied from that sequence.
    /// </summary>
    internal static string? TailEscape(
        ISILControlFlowGraph graph,
        Block searchBlock,
        int firstDispatch,
        Block callBlock,
        Instruction indirectCall,
        ISet<Instruction>? retiredRuntime = null,
        ISet<Instruction>? deadCopies = null,
        IReadOnlyList<object?>? managedArguments = null)
    {
        // The rows that would be removed run from the first dispatch row to the end of the search
        // block, excluding literal Moves and read-timing-preserving rows.
        HashSet<Instruction> removed = searchBlock.Instructions.Skip(firstDispatch)
            .Where(row => !(row is { OpCode: OpCode.Move, Operands: [LocalVariable, var source] } && source.IsNumeric()) &&
                          !row.PreservesReadTiming)
            .ToHashSet();
        // Reachability starts at the entry and at every exceptional entry. The search block leads
        // only to the call block, as if the dispatch were already collapsed.
        HashSet<Block> reachable = new();
        Stack<Block> pending = new();
        pending.Push(graph.EntryBlock);
        foreach ((_, Block entry) in graph.ExceptionalEntries)
            pending.Push(entry);
        while (pending.Count > 0)
        {
            Block block = pending.Pop();
            if (!reachable.Add(block))
                continue;
            foreach (Block successor in ReferenceEquals(block, searchBlock)
                         ? new List<Block> { callBlock }
                         : block.Successors)
                pending.Push(successor);
        }
        Instruction[] escaping = reachable.SelectMany(block => block.Instructions).Where(row =>
            !removed.Contains(row) && !ReferenceEquals(row, indirectCall) &&
            retiredRuntime?.Contains(row) != true).ToArray();
        // The destination operand (index 1 for calls, 0 otherwise) is not counted as a read. An
        // indirect call also ignores every operand from index 2 on.
        static HashSet<LocalVariable> ReadSet(Instruction row)
        {
            HashSet<LocalVariable> set = new();
            int destinationIndex = row.Destination is LocalVariable
                ? row.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0
                : -1;
            for (int i = 0; i < row.Operands.Count; i++)
                if (i != destinationIndex && (row.OpCode != OpCode.IndirectCall || i < 2))
                    ReadOperand(row.Operands[i], set);
            return set;
        }
        Dictionary<Instruction, HashSet<LocalVariable>> readSets =
            escaping.ToDictionary(row => row, ReadSet);
        // Plain copies (address-0 local-to-local Moves, or phis of locals and integers) are
        // indexed by each local they read, so copies of removed values can be followed forward.
        ILookup<LocalVariable, Instruction> writersByLocal = escaping
            .Where(row => row.Destination is LocalVariable && !graph.IsRecoveryRoot(row) &&
                !row.PreservesReadTiming && row.NumericConversion == null &&
                (row is { Address: 0, OpCode: OpCode.Move,
                    Operands: [LocalVariable, LocalVariable] } ||
                 row.OpCode == OpCode.Phi && row.Operands.Skip(1)
                    .All(value => value is LocalVariable || IsInteger(value))))
            .SelectMany(row => readSets[row].Select(local => (local, row))).ToLookup(pair => pair.local, pair => pair.row);
        // Every copy that carries a removed value, directly or through other copies, becomes a
        // candidate for deletion together with the sequence.
        Queue<LocalVariable> pendingDestinations =
            new(removed.Select(row => row.Destination).OfType<LocalVariable>());
        HashSet<LocalVariable> closedDestinations = new();
        HashSet<Instruction> candidates = new();
        while (pendingDestinations.Count > 0)
        {
            LocalVariable destination = pendingDestinations.Dequeue();
            if (!closedDestinations.Add(destination))
                continue;
            foreach (Instruction row in writersByLocal[destination])
            {
                candidates.Add(row);
                pendingDestinations.Enqueue((LocalVariable)row.Destination!);
            }
        }
        ILookup<LocalVariable, Instruction> destinationByLocal = escaping
            .Where(row => row.Destination is LocalVariable).ToLookup(row => (LocalVariable)row.Destination!);
        // Reads by non-candidate rows are the roots; candidates that feed them are kept alive.
        Queue<LocalVariable> reads =
            new(escaping.Where(row => !candidates.Contains(row)).SelectMany(row => readSets[row]));
        // The caller's arguments are managed value reads the compiled dispatch call
        // would execute: treat them as roots, so the slice below keeps every non-candidate
        // definition a keeper argument depends on.
        if (managedArguments != null)
        {
            HashSet<LocalVariable> argumentLocals = new();
            foreach (object? argument in managedArguments)
                ReadOperand(argument, argumentLocals);
            foreach (LocalVariable argumentLocal in argumentLocals)
                reads.Enqueue(argumentLocal);
        }
        // Backward slice: a candidate that defines a live read is live, and its own reads are
        // followed in turn.
        HashSet<Instruction> live = new();
        while (reads.Count > 0)
        {
            foreach (Instruction row in destinationByLocal[reads.Dequeue()])
            {
                if (!candidates.Contains(row) || !live.Add(row))
                    continue;
                foreach (LocalVariable read in readSets[row])
                    reads.Enqueue(read);
            }
        }

        HashSet<Instruction> dead =
            candidates.Where(row => !live.Contains(row)).ToHashSet();
        // Example: removed row r sets t; candidate c is u = t. If nothing else reads u, c is dead
        // and the result is null. If a return reads u, c stays live and reads t, so the result is
        // "tail-escape:" followed by r's opcode.
        foreach (Instruction row in removed)
        {
            object? destination = row.Destination;
            if (destination is not LocalVariable local)
                continue;
            if (managedArguments != null &&
                managedArguments.Any(argument => ReferencesLocal(argument, local)))
                return "tail-escape:managed-argument";
            foreach (Block block in reachable)
                foreach (Instruction consumer in block.Instructions)
                {
                    // Only rows that are in escaping have read sets, so other consumers are
                    // skipped.
                    if (removed.Contains(consumer) || dead.Contains(consumer) ||
                        ReferenceEquals(consumer, indirectCall) ||
                        retiredRuntime?.Contains(consumer) == true ||
                        !readSets.TryGetValue(consumer, out HashSet<LocalVariable>? consumerReads) || !consumerReads.Contains(local))
                        continue;
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("interface-tail-escape",
                            row.Address.ToString("X"), local.ToString(),
                            consumer.Address.ToString("X"), consumer.OpCode.ToString());
                    return $"tail-escape:{row.OpCode}";
                }
        }
        // On success, the dead copies are passed back to the caller for removal.
        deadCopies?.UnionWith(dead);
        return null;
    }

    /// <summary>
    /// Resolves an operand fed to an ABI type-metadata path back to its manifested class type.
    /// </summary>
    internal static TypeAnalysisContext? ResolveInitializedInterface(
        object? operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<ulong, bool>? returnsClass)
    {
        // Without a class-returning address test, no constructor path can be recognized.
        if (returnsClass == null)
            return null;
        HashSet<LocalVariable> visiting = new();
        return Follow(operand);

        TypeAnalysisContext? Follow(object? value)
        {
            if (value is TypeAnalysisContext type)
                return type;
            if (value is not LocalVariable local || !visiting.Add(local))
                return null;
            if (!definitions.TryGetValue(local, out Instruction? definition))
                return null;
            switch (definition.OpCode)
            {
                case OpCode.Move:
                    return Follow(definition.Operands[1]);
                case OpCode.Phi:
                {
                    // Several constructor edges reach one argument join: the provable type is
                    // the single class every edge constructs, and any non-resolving edge (an
                    // uninit invoker or a merge with a different type) leaves the join unresolved.
                    TypeAnalysisContext? merged = null;
                    foreach (object product in definition.Operands.Skip(1))
                    {
                        // An integer edge, such as a null or uninitialized invoker, makes the
                        // whole join unresolved.
                        TypeAnalysisContext? edge = product is int or uint or long or ulong ? null : Follow(product);
                        if (edge == null || merged is { } agreed && agreed.Definition != edge.Definition)
                            return null;
                        merged = edge;
                    }
                    return merged;
                }
                case OpCode.Call or OpCode.CallVoid
                    when definition.Operands.Count == 3 && returnsClass(Convert.ToUInt64(definition.Operands[0])):
                {
                    // A direct constructor call keeps its type only if that type is a concrete
                    // class and ConstructorCells.TryInitialize accepts it.
                    TypeAnalysisContext? built = Follow(definition.Operands[2]);
                    return built is { IsInterface: false, IsValueType: false } &&
                           ConstructorCells.TryInitialize(built) ? built : null;
                }
                // The five-operand indirect form follows operand 2 without the initialization
                // check.
                case OpCode.IndirectCall when definition.Operands.Count == 5 &&
                                              returnsClass(Convert.ToUInt64(definition.Operands[0])):
                    return Follow(definition.Operands[2]);
                default:
                    // Other rows resolve only as copies of owning-type data, which also have to
                    // pass initialization.
                    TypeAnalysisContext? copied = OwningTypeDataRecovery.IsCopyOfOwningTypeData(definition)
                        ? Follow(definition.Operands[0])
                        : null;
                    return copied != null && ConstructorCells.TryInitialize(copied)
                        ? copied
                        : null;
            }
        }
    }
}
