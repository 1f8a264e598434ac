/*
 * Cleans an ISIL control-flow graph by removing three things: native helper calls whose effect is
 * never observed, the pure local arithmetic that only fed them, and write-barrier calls that
 * repeat the store just before them. The public entry picks helper calls by target address. For
 * calls whose first operand is not an address, it decodes the E8/E9 rel32 bytes at the call site
 * instead, and then calls Run on the method. Removed rows become Nop rows with empty operands and
 * stay in their blocks, so scans by index stay valid. Barrier matching resolves the barrier's
 * destination through a map of local definitions and compares it with the earlier store. A
 * separate backward walk checks whether every path to a use still meets a surviving definition of
 * a local.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
    /// <summary>
    /// Returns true only when every backward path from the use reaches a definition of the local
    /// that is not in the removed set. A removed definition listed in restoredEdgeCopies is stepped
    /// over, so the scan keeps looking further back. The whole check fails if the use's block
    /// cannot be found, or if a path reaches a block with no predecessors or an exceptional entry
    /// without meeting a definition.
    /// </summary>
    private static bool ReachingDefinitionsSurvive(
        ISILControlFlowGraph graph,
        Instruction use,
        LocalVariable local,
        HashSet<Instruction> removed,
        HashSet<Instruction>? restoredEdgeCopies = null)
    {
        var useBlock = graph.FindBlockByInstruction(use);
        if (useBlock is null)
            return false;

        var worklist = new Stack<(Block Block, int Before)>();
        // The first point starts just before the use itself. Predecessors are pushed later with
        // their full instruction count, so their whole body is scanned.
        worklist.Push((useBlock, useBlock.Instructions.IndexOf(use)));
        // Points are keyed by block and starting index. A loop back into the use's block therefore
        // rescans that block in full once and then stops, and a loop with no definition ends that
        // path without failing it.
        var seen = new HashSet<(Block Block, int Before)>();
        var defined = false;

        while (worklist.Count != 0)
        {
            var point = worklist.Pop();
            if (!seen.Add(point))
                continue;

            var localDefined = false;
            for (var index = point.Before - 1; index >= 0; index--)
            {
                var instruction = point.Block.Instructions[index];
                if (instruction.Destination != local)
                    continue;

                if (removed.Contains(instruction))
                {
                    if (restoredEdgeCopies?.Contains(instruction) == true)
                        continue;

                    // A removed definition that is not restored would leave this use reading a
                    // value that no longer exists, so the check fails at once.
                    return false;
                }

                // Only the nearest definition on a path counts, because earlier ones in the block
                // are shadowed by it.
                defined = localDefined = true;
                break;
            }

            if (localDefined)
                continue;

            if (point.Block.Predecessors.Count == 0 || graph.ExceptionalEntries.Any(e => e.Block == point.Block))
                return false;

            foreach (var predecessor in point.Block.Predecessors)
                worklist.Push((predecessor, predecessor.Instructions.Count));
        }

        // No path failed by this point. The result is still false if no path found any definition,
        // for example a self-looping block with no definition, where the walk ends at an
        // already-seen point.
        return defined;
    }

    /// <summary>
    /// Removes calls to native helpers whose effect cannot be observed, together with the local
    /// setup that only fed those calls, then removes write barriers that repeat the preceding store.
    /// <para/>
    /// When deferred setup is supplied, it also receives the setup rows collected for the removed calls.
    /// </summary>
    public static bool RemoveUnobservableHelperCalls(
        MethodAnalysisContext method,
        HashSet<Instruction>? deferredSetup = null)
    {
        // Address targets count when the helper is unobservable or returns only a result. A call
        // whose first operand is not an address is removed only if the bytes at its site decode to
        // a direct target that is an unobservable helper, so result-only helpers are never matched
        // by that second route.
        var exactHelperCalls = RemoveUnobservableHelperCalls(method.ControlFlowGraph,
            target => NativeCallUtils.IsUnobservableNativeHelper(method, target) ||
                      NativeCallUtils.IsResultOnlyNativeHelper(method, target),
            call => TryGetDirectCallTarget(method, call, out var target) &&
                    NativeCallUtils.IsUnobservableNativeHelper(method, target),
            deferredSetup);

        // Helper removal has already run before Run is called, and the result is true if either
        // pass changed the graph.
        return Run(method) | exactHelperCalls;
    }

    /// <summary>
    /// Confirms that a call naming a runtime function by string really targets the address the
    /// resolver gives for that name. A missing or zero address fails; on success, target holds that
    /// address.
    /// </summary>
    internal static bool TryGetNamedRuntimeTarget(Instruction call, Func<string, ulong?> resolve,
        Func<ulong, byte?> read, out ulong target)
    {
        target = 0;
        if (call.Operands.FirstOrDefault() is not string name || resolve(name) is not { } expected || expected is 0ul)
            return false;

        // Check the resolved address against a copy of the call so the real instruction is not
        // changed; the bytes at the call must encode that same target.
        var bytes = new Instruction(call.Index, call.OpCode, call.Operands.ToArray())
        {
            Address = call.Address,
            NativeDirectTailJump = call.NativeDirectTailJump,
            Operands = { [0] = expected }
        };

        // The copy's first operand is the resolved ulong, so it passes the decoder's operand
        // check. The decoded target must then equal it exactly.
        return TryGetDirectCallTarget(bytes, read, out target) && target == expected;
    }

    internal static bool TryGetDirectCallTarget(MethodAnalysisContext method, Instruction call,
        out ulong target) => TryGetDirectCallTarget(call, address =>
            TryGetRawByte(method, address, out var value) ? value : null, out target);

    /// <summary>
    /// Decodes a direct x86 near call (opcode E8) with a 32-bit relative displacement at the call's
    /// address. A near jump (E9) is accepted only when the call is flagged as a native tail jump.
    /// </summary>
    internal static bool TryGetDirectCallTarget(Instruction call, Func<ulong, byte?> read, out ulong target)
    {
        target = 0;

        // Some sources carry a synthetic byte-less provenance address (for example `.fastcall`) whose
        // operand-zero constant is a method/shape constant rather than an encoded call target. An
        // all-zero address gives `start + 5` the same value; never read its four body bytes as one.
        if (call.Address == 0 || call.Operands.FirstOrDefault() is not (ulong or MethodAnalysisContext) ||
            read(call.Address) is not ({ } opcode and (0xE8 or 0xE9)) || (opcode == 0xE9 && !call.NativeDirectTailJump))
            return false;

        // Read the four displacement bytes one at a time; a byte that cannot be read means there is
        // no encoded call target.
        uint displacement = 0;
        for (var i = 0; i < 4; i++)
        {
            if (read(call.Address + 1 + (uint)i) is not { } displacementByte)
                return false;

            // Bytes are little-endian, so the first one read is the lowest.
            displacement |= (uint)displacementByte << (8 * i);
        }

        // The displacement is signed and counts from the end of the five-byte instruction. For
        // example, bytes E8 FB FF FF FF at 0x1000 give displacement -5 and target 0x1000 + 5 - 5 =
        // 0x1000.
        target = call.Address + 5 + (ulong)(int)displacement;
        return true;
    }

    /// <summary>
    /// Reads one byte of the loaded binary at a virtual address. It fails when the address does not
    /// map to a raw offset inside the file. value is assigned inside the condition, so it stays
    /// zero whenever the mapping or bounds check fails.
    /// </summary>
    private static bool TryGetRawByte(MethodAnalysisContext method, ulong virtualAddress, out byte value)
    {
        value = 0;
        var binary = method.AppContext.Binary;
        return binary.TryMapVirtualAddressToRaw(virtualAddress, out var rawSigned) && rawSigned >= 0 &&
               rawSigned < binary.RawLength && (value = binary.GetByteAtRawAddress((ulong)rawSigned)) >= 0;
    }

    /// <summary>
    /// Turns a call into a Nop when its third and fourth operands give a destination and value, and
    /// the nearest earlier store in the same block is a Move of that same value into storage
    /// matching the destination. Calls with fewer than four operands are skipped.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph)
    {
        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);
        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var call = block.Instructions[index];
                if (call.OpCode != OpCode.Call)
                    continue;

                var arguments = call.Operands.Skip(2).Take(2).ToArray();
                if (arguments is not [var destination, var value])
                    continue;

                var store = FindPreviousStore(block, index, destination, value, definitions);
                // The store must write memory, a field reference or a field context. A Move into a
                // local, such as a redefinition of an address local returned by FindPreviousStore,
                // fails here and keeps the call.
                if (store is not { OpCode: OpCode.Move, Operands.Count: >= 2 } ||
                    store.Operands[0] is not (MemoryOperand or FieldReference or FieldAnalysisContext) ||
                    !StorageMatches(store.Operands[0], destination, definitions) ||
                    !Equals(store.Operands[1], value))
                    continue;

                // The call is blanked in place rather than removed, so row indices in this block
                // stay valid for the rest of the loop.
                call.OpCode = OpCode.Nop;
                call.Operands = new List<object>();
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Picks helper calls by predicate and keeps any whose result local is still read. The rest are
    /// blanked after the pure setup rows that fed them are collected. Only call removal sets the
    /// returned flag.
    /// </summary>
    internal static bool RemoveUnobservableHelperCalls(ISILControlFlowGraph graph,
        Func<ulong, bool> isUnobservableHelper, Func<Instruction, bool>? isMisnamedHelper = null,
        HashSet<Instruction>? deferredSetup = null)
    {
        // A ulong first operand is tested as a target address. Any other first operand is left to
        // isMisnamedHelper, and without that predicate such calls are never chosen.
        var helperCalls = graph.Instructions.Where(instruction => instruction.IsCall && instruction.Operands.FirstOrDefault() is var target && (target is ulong address ? isUnobservableHelper(address) : isMisnamedHelper?.Invoke(instruction) == true)).ToList();
        if (helperCalls.Count == 0)
            return false;

        // Keep a helper call whose result another instruction still reads.
        var observableLocals = new HashSet<LocalVariable>();
        // Reads made by other chosen helper calls are skipped here, so a result passed only from
        // one helper to another does not keep the producer.
        foreach (var instruction in graph.Instructions)
        {
            if (helperCalls.Contains(instruction))
                continue;

            foreach (var operand in instruction.SourcesAndConstants)
                AddReadLocals(operand, observableLocals);
        }

        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);
        var deadSetup = new HashSet<Instruction>();
        foreach (var call in helperCalls)
        {
            if (call.Destination is LocalVariable callDestination && observableLocals.Contains(callDestination))
                continue;

            // Setup is collected before the call is blanked, because collection starts from the
            // call's own operands.
            CollectPureHelperSetup(graph, call, definitions, deadSetup);

            call.OpCode = OpCode.Nop;
            call.Operands = new List<object>();
            changed = true;
        }

        // The deferred set receives every collected row before RemoveDeadHelperSetup filters and
        // drains its own set.
        deferredSetup?.UnionWith(deadSetup);
        RemoveDeadHelperSetup(graph, deadSetup);
        return changed;
    }

    /// <summary>
    /// Blanks setup rows whose destination local ends up unread, together with plain local-to-local
    /// copies of them. It repeats until a pass blanks nothing, and rows still read elsewhere stay
    /// in place.
    /// </summary>
    internal static bool RemoveDeadHelperSetup(ISILControlFlowGraph graph, HashSet<Instruction> deadSetup)
    {
        // Keep only pure local setup rows whose other operands are locals or integral constants.
        deadSetup.RemoveWhere(row => row.Destination is not LocalVariable ||
            graph.IsRecoveryRoot(row) || row.PreservesReadTiming || row.CarriesASpellableConversion ||
            row.OpCode is not (OpCode.Move or OpCode.Add or OpCode.Multiply or OpCode.And) ||
            row.Operands.Skip(1).Any(value => value is not LocalVariable &&
                !TryGetIntegralConstant(value, out _)));

        var changed = false;
        // Plain copies from one local to another, grouped by source local, let the search below
        // follow a dead value through chains of copies.
        var uses = graph.Instructions.Where(row => row is
                { OpCode: OpCode.Move, Operands: [LocalVariable, LocalVariable] } &&
                !graph.IsRecoveryRoot(row) && !row.PreservesReadTiming &&
                !row.CarriesASpellableConversion)
            .ToLookup(row => (LocalVariable)row.Operands[1]);

        // Each destination local is expanded once, and a copy is enqueued only when first added,
        // so cycles of copies end.
        var worklist = new Queue<LocalVariable>(deadSetup.Select(row => (LocalVariable)row.Destination!));
        var expanded = new HashSet<LocalVariable>();
        while (worklist.TryDequeue(out var local))
        {
            if (!expanded.Add(local))
                continue;

            foreach (var use in uses[local])
            {
                if (!deadSetup.Add(use))
                    continue;

                worklist.Enqueue((LocalVariable)use.Destination);
            }
        }

        // Blanking a row removes its reads, so the loop peels chains one step per pass. For
        // example, with t1 = 4, t2 = t1 * x and a blanked helper that read t2, the first pass
        // blanks t2 and the second blanks t1.
        while (true)
        {
            var reads = new HashSet<LocalVariable>();
            foreach (var instruction in graph.Instructions)
            {
                foreach (var operand in instruction.SourcesAndConstants)
                    AddReadLocals(operand, reads);

                if (instruction.Destination is not LocalVariable)
                    // A non-local destination reads the locals its address is built from.
                    AddReadLocals(instruction.Destination, reads);
            }

            // Reads are matched by local only, so any remaining read of a destination anywhere in
            // the graph keeps its row.
            var deadStores = deadSetup.Where(row => row.Destination is LocalVariable local && !reads.Contains(local)).ToArray();
            if (deadStores.Length == 0)
                break;

            foreach (var store in deadStores)
            {
                store.OpCode = OpCode.Nop;
                store.Operands = new List<object>();
                deadSetup.Remove(store);
                changed = true;
            }
        }

        // Regions registered for this graph in DeferredBitmapRegions get a further pass once the
        // setup is gone, and any change there is reported too.
        if (DeferredBitmapRegions.TryGetValue(graph, out var regions)) changed |= RemoveBitmapRegionsAfterDeadCaptures(graph, regions, null);
        return changed;
    }

    /// <summary>
    /// Walks back from the locals the call reads through the definition map. It adds pure Move,
    /// Add, Multiply or And rows that lie in the call's block after the last earlier call or
    /// indirect call. A row in another block has index -1, which is never above priorBarrier (at
    /// least -1), so it is skipped. Locals absent from the map are not followed.
    /// </summary>
    private static void CollectPureHelperSetup(ISILControlFlowGraph graph, Instruction call, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<Instruction> setup)
    {
        var block = graph.FindBlockByInstruction(call);
        if (block is null) return;
        var callIndex = block.Instructions.IndexOf(call);
        var priorBarrier = block.Instructions.Take(callIndex).ToList().FindLastIndex(row =>
            row.IsCall || row.OpCode == OpCode.IndirectCall);
        var stack = new Queue<LocalVariable>();
        var seen = new HashSet<LocalVariable>();
        var reads = new HashSet<LocalVariable>();
        foreach (var value in call.SourcesAndConstants) AddReadLocals(value, reads);
        foreach (var local in reads) stack.Enqueue(local);
        while (stack.TryDequeue(out var local))
        {
            if (!seen.Add(local) || !definitions.TryGetValue(local, out var row) || graph.IsRecoveryRoot(row) || row.PreservesReadTiming || row.CarriesASpellableConversion) continue;
            if (row.OpCode is not (OpCode.Move or OpCode.Add or OpCode.Multiply or OpCode.And) || row.Operands.Skip(1).Any(value => value is not LocalVariable && !TryGetIntegralConstant(value, out _))) continue;
            var index = block.Instructions.IndexOf(row);
            if (index <= priorBarrier || index >= callIndex) continue;
            setup.Add(row);
            // Follow every local source operand; constants are not traversed.
            foreach (var source in row.Operands.Skip(1).OfType<LocalVariable>()) stack.Enqueue(source);
        }
    }
    /// <summary>
    /// Collects the locals an operand reads, including those that build a memory address, own a
    /// field reference or sit under an address-of. Other operand kinds add nothing.
    /// </summary>
    private static void AddReadLocals(object? operand, HashSet<LocalVariable> locals)
    {
        if (operand is LocalVariable local)
            locals.Add(local);
        else if (operand is MemoryOperand addressing)
        {
            AddReadLocals(addressing.Base, locals);
            AddReadLocals(addressing.Index, locals);
        }
        else if (operand is FieldReference field)
            AddReadLocals(field.Local, locals);
        else if (operand is AddressOfOperand method)
            AddReadLocals(method.Value, locals);
    }

    /// <summary>
    /// Scans back from the call within its block, skipping Nop rows. It returns the first row that
    /// could be the matching store or that ends the search; null means the block start was reached.
    /// </summary>
    private static Instruction? FindPreviousStore(Block block, int beforeIndex, object? callDestination,
        object? callValue, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // The locals that build the destination address, found transitively through their
        // definitions, are computed once before scanning.
        var addressDependencies = GetAddressDependencyLocals(callDestination, definitions);

        for (var index = beforeIndex - 1; index >= 0; index--)
        {
            var instruction = block.Instructions[index];
            if (instruction.OpCode == OpCode.Nop)
                continue;

            // Stop at a redefinition of any local the helper's destination address depends on.
            if (instruction.Destination is LocalVariable definedLocal &&
                addressDependencies.Contains(definedLocal))
                return instruction;

            // Look through only a Move of the stored value into a uniquely defined local; any other
            // instruction ends the search.
            if (instruction.OpCode != OpCode.Move)
                return instruction;

            if (instruction.Operands is not [LocalVariable movedLocal, var movedFrom] ||
                !Equals(movedFrom, callValue) || !definitions.TryGetValue(movedLocal, out var definition) ||
                !ReferenceEquals(definition, instruction))
                return instruction;
        }

        return null;
    }

    /// <summary>
    /// Returns every local the operand's address depends on, following each local's recorded
    /// definition back through its sources.
    /// </summary>
    private static HashSet<LocalVariable> GetAddressDependencyLocals(object? operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var dependencies = new HashSet<LocalVariable>();
        AddAddressDependencyLocals(operand, definitions, dependencies);
        return dependencies;
    }

    private static void AddAddressDependencyLocals(object? operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> locals)
    {
        if (operand is LocalVariable local)
        {
            // A local already in the set is not expanded again, which stops cycles between
            // definitions.
            if (locals.Add(local) && definitions.TryGetValue(local, out var definition))
                foreach (var source in definition.Sources)
                    AddAddressDependencyLocals(source, definitions, locals);

            return;
        }

        // Only locals and memory operands are traversed; field references and constants contribute
        // nothing.
        if (operand is not MemoryOperand addressing)
            return;

        AddAddressDependencyLocals(addressing.Base, definitions, locals);
        AddAddressDependencyLocals(addressing.Index, definitions, locals);
    }

    /// <summary>
    /// Decides whether a store destination and a barrier destination name the same location. A
    /// memory store needs identical base, index, addend and scale after the barrier's destination
    /// is resolved.
    /// </summary>
    private static bool StorageMatches(object? storeDestination, object? callDestination,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // A memory store matches the resolved address of the helper's destination.
        if (storeDestination is MemoryOperand storeAddress &&
            TryResolveAddress(callDestination, definitions) is MemoryOperand callAddress)
            return Equals(storeAddress.Base, callAddress.Base) && Equals(storeAddress.Index, callAddress.Index) &&
                   storeAddress.Addend == callAddress.Addend && storeAddress.Scale == callAddress.Scale;

        if (storeDestination is FieldAnalysisContext storeField)
            return StaticFieldStorageMatches(storeField, callDestination, definitions);

        if (storeDestination is not FieldReference storeLocation)
            return false;

        // Two field references match only when they share the same field and local objects and the
        // same offset.
        if (callDestination is FieldReference callLocation)
            return ReferenceEquals(storeLocation.Field, callLocation.Field) &&
                   ReferenceEquals(storeLocation.Local, callLocation.Local) &&
                   storeLocation.Offset == callLocation.Offset;

        // Otherwise the barrier's address must be a plain base plus addend. For example, a store
        // to a field reference of local obj at offset 0x18 matches a resolved address of obj +
        // 0x18 with no index.
        if (TryResolveAddress(callDestination, definitions) is not MemoryOperand callPointer ||
            !Equals(callPointer.Base, storeLocation.Local) || callPointer.Index is not null || callPointer.Scale != 0)
            return false;

        return callPointer.Addend == storeLocation.Offset;
    }

    /// <summary>
    /// Recognizes the same static field either as the field context itself or as an address
    /// offset from the declaring type's static fields pointer.
    /// </summary>
    private static bool StaticFieldStorageMatches(FieldAnalysisContext storeField, object? callDestination,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (!storeField.IsStatic)
            return false;

        if (callDestination is FieldAnalysisContext callField)
            return ReferenceEquals(storeField, callField);

        // The address base must be a Move of the field's own declaring type.
        if (TryResolveAddress(callDestination, definitions) is MemoryOperand { Index: null, Scale: 0 } address &&
            address.Base is LocalVariable baseLocal && definitions.TryGetValue(baseLocal, out var baseDefinition) &&
            baseDefinition is { OpCode: OpCode.Move, Operands.Count: >= 2 } &&
            baseDefinition.Operands[1] is TypeAnalysisContext type && ReferenceEquals(type,
                storeField.DeclaringType))
        {
            // For example, a field at offset 0x10 and an address addend of 0x10 + k leave k. That
            // k must be recognised as the static fields pointer offset for this metadata version
            // and pointer size.
            var adjustment = address.Addend - storeField.Offset;
            // A negative difference is rejected before the cast to uint, so it cannot wrap into a
            // large offset.
            return adjustment >= 0 && Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)adjustment,
                storeField.DeclaringType.AppContext.MetadataVersion,
                storeField.DeclaringType.AppContext.Binary.is32Bit);
        }

        return false;
    }

}
