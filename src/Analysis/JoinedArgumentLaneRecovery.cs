/*
 * Splits eight-byte stack stores that fill two adjacent float fields of a by-value struct
 * argument, so each field is written as its own four-byte value. Run walks every call, resolves
 * the callee, follows each qualifying struct argument back through plain copies to the address of
 * a stack buffer, and checks that the stores since the previous call in the same block tile that
 * buffer exactly. For each eight-byte store over two exactly placed float fields it first tries
 * IsolateJoined, then Split for a phi-merged source, then SplitSpilled for a reload found by
 * TryResolveCapturedLane. All of these share the method's FrameAccessWidths map, keyed by
 * instruction and operand index, and its Locals list. They also insert new instructions into the
 * graph's blocks in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Splits eight-byte stores that join two adjacent single-precision fields of a
/// value-type argument built in the caller's frame.
///
/// The argument must be passed by the address of a stack buffer whose bytes are
/// covered exactly once by assignment-only stores since the previous call. Each
/// eight-byte store over two float fields is either isolated into a dedicated
/// local whose address replaces the passed one, or split into a low and a high
/// four-byte lane through its phi-merged or spilled reload.
/// </summary>
internal static class JoinedArgumentLaneRecovery
{
    /// <summary>
    /// Returns true when at least one store, argument or instruction list was rewritten; the graph
    /// is changed in place.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        // Nothing can be split unless the method has a phi or some instruction whose operand 1 is
        // recorded as eight bytes wide, so such methods are skipped without building any tables.
        if (!graph.Instructions.Any(r => r.OpCode == OpCode.Phi || method.FrameAccessWidths.GetValueOrDefault((r, 1)) == 8))
            return false;

        // Only locals assigned exactly once are kept, so every chain walked through this map stops
        // at a local with several definitions.
        var definitions = graph.Instructions
            .Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        var changed = false;
        foreach (var block in graph.Blocks)
        {
            // The call list is copied because Split and SplitSpilled may insert instructions into
            // this same block while it is being walked.
            foreach (var call in block.Instructions.Where(r => r.IsCall).ToArray())
            {
                var callee = call.Operands[0] as MethodAnalysisContext;
                // A raw call target is resolved only when exactly one method lives at that
                // address; ambiguous or unknown targets skip the call.
                if (callee is null
                    && call.Operands[0] is ulong target
                    && method.AppContext.MethodsByAddress.TryGetValue(target, out var overloads)
                    && overloads.Count == 1)
                    callee = overloads[0];
                if (callee is null || X64CallingConventionResolver.UsesGenericReturnBuffer(callee))
                    continue;

                // Operand 0 is the target, and Call has one more leading operand than the other
                // call forms. One slot is added for the instance, and one for a hidden return
                // buffer that is neither recovered nor trailing. For example, an instance Call
                // returning an oversized struct without a recovered buffer puts its first
                // parameter at operand 2+1+1 = 4.
                var firstArgument = (call.OpCode == OpCode.Call ? 2 : 1) + (callee.IsStatic ? 0 : 1)
                    + (X64CallingConventionResolver.IsReturningAnOversizedStructure(callee)
                       && !call.ReturnBufferRecovered && !call.NativeTrailingReturnBuffer ? 1 : 0);

                // The second bound stops at the call's last operand when it has fewer arguments
                // than the callee declares.
                for (var parameterIndex = 0; parameterIndex < callee.Parameters.Count && firstArgument + parameterIndex < call.Operands.Count; parameterIndex++)
                {
                    var type = callee.Parameters[parameterIndex].ParameterType;
                    // Only by-value structs whose inline size is more than 8 and at most 64 bytes
                    // are considered.
                    if (!type.IsValueType || type is ByRefTypeAnalysisContext
                        || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, method.AppContext.Binary.PointerSizeBytes, 0, false, out var extent, out _)
                        || extent is <= 8 or > 64)
                        continue;

                    object? argument = call.Operands[firstArgument + parameterIndex];
                    var providers = new HashSet<LocalVariable>();
                    // Walks back through plain single-definition copies; the providers set ends
                    // the walk if a copy chain loops back on itself.
                    while (argument is LocalVariable provider && providers.Add(provider)
                                                             && definitions.TryGetValue(provider, out var copy) && Plain(copy))
                        argument = copy.Operands[1];

                    // The argument must be the address of a stack local; start is that buffer's
                    // frame offset.
                    if (argument is not AddressOfOperand { Value: LocalVariable address }
                        || !ValueTypeStackBufferRecovery.TryGetStackOffset(address, out var start))
                        continue;

                    // The window is the part of this block after the last earlier call, or the
                    // whole prefix when lastCall is -1. Any store to memory or a field in that
                    // window abandons the argument.
                    var prior = block.Instructions.Take(block.Instructions.IndexOf(call)).ToArray();
                    var lastCall = Array.FindLastIndex(prior, r => r.IsCall);
                    if (prior.Skip(lastCall + 1).Any(r => r.Destination is MemoryOperand or FieldReference))
                        continue;

                    // Candidate stores are plain moves into stack slots whose offset lies inside
                    // [start, start + extent).
                    var stores = prior.Skip(lastCall + 1).Where(r => Plain(r)
                                                                      && r.Destination is LocalVariable destination
                                                                      && ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset)
                                                                      && offset >= start && offset < start + extent)
                        .ToArray();

                    // Marks every byte each store writes. An unknown width, a write past the end
                    // or any overlap fails, and the count check then rejects gaps. For a 12-byte
                    // struct, an eight-byte store at start plus a four-byte store at start+8 fill
                    // exactly 12 bytes.
                    var occupied = new HashSet<int>();
                    var disjoint = true;
                    foreach (var store in stores)
                    {
                        ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)store.Destination!, out var offset);
                        var width = method.FrameAccessWidths.GetValueOrDefault((store, 0));
                        if (width <= 0 || offset + width > start + extent)
                        {
                            disjoint = false;
                            break;
                        }
                        for (var slot = offset; slot < offset + width; slot++)
                            if (!occupied.Add(slot))
                                disjoint = false;
                    }
                    if (!disjoint || occupied.Count != extent)
                        continue;

                    foreach (var wide in stores)
                    {
                        if (method.FrameAccessWidths.GetValueOrDefault((wide, 0)) != 8)
                            continue;
                        ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)wide.Destination!, out var offset);
                        // A field found at an offset may begin earlier, so both field offsets are
                        // also compared to require floats starting exactly at the store's offset
                        // and four bytes after it.
                        var writableLow = MetadataResolver.FindFieldAtOffset(type, offset - start, false);
                        var writableHigh = MetadataResolver.FindFieldAtOffset(type, offset - start + 4, false);
                        if (writableLow?.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4
                            || writableHigh?.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4
                            || writableLow.Offset != offset - start || writableHigh.Offset != offset - start + 4)
                            continue;

                        // A successful isolation replaces the argument operand, so no more stores
                        // of this argument are handled. Otherwise SplitSpilled runs only when
                        // Split declines.
                        if (IsolateJoined(method, call, firstArgument + parameterIndex, type, start, extent, wide, stores, definitions))
                        {
                            changed = true;
                            break;
                        }
                        else
                            changed |= Split(graph, wide, method.FrameAccessWidths, method.Locals)
                                       || SplitSpilled(method, wide, definitions, start, extent);
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Gives the argument a new struct-typed local whose three float fields are written through
    /// field references, and passes that local's address instead. The original stores are left in
    /// place.
    /// </summary>
    private static bool IsolateJoined(MethodAnalysisContext method, Instruction call, int argument,
                                      TypeAnalysisContext type, int start, int extent,
                                      Instruction wide, Instruction[] stores,
                                      IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var graph = method.ControlFlowGraph;
        var widths = method.FrameAccessWidths;
        var seen = new HashSet<LocalVariable>();
        // True when the value reaches, through memory bases, plain moves or phi inputs, a call
        // whose target does not resolve to a single method; seen guards against cycles.
        bool Opaque(object? value)
        {
            if (value is MemoryOperand memory)
                return Opaque(memory.Base);

            if (value is not LocalVariable local || !seen.Add(local) || !definitions.TryGetValue(local, out var definition))
                return false;

            if (definition.IsCall)
                return definition.Operands[0] is not MethodAnalysisContext
                       && (definition.Operands[0] is not ulong target
                           || !method.AppContext.MethodsByAddress.TryGetValue(target, out var overloads)
                           || overloads.Count != 1);

            return (Plain(definition) || definition.OpCode == OpCode.Phi) && definition.Operands.Skip(1).Any(input => Opaque(input));
        }

        if (Opaque(wide.Operands[1]))
            return false;

        // Applies only to 12-byte buffers with a four-byte store. Some instruction outside these
        // stores must also write more than four bytes overlapping the buffer, not counting a copy
        // of a phi result; without one, isolation is declined.
        var narrow = extent == 12 ? stores.FirstOrDefault(s => widths.GetValueOrDefault((s, 0)) == 4) : null;
        if (narrow is null || !graph.Instructions.Any(r => !stores.Contains(r)
                                                          && r.Destination is LocalVariable copied
                                                          && ValueTypeStackBufferRecovery.TryGetStackOffset(copied, out var copiedStart)
                                                          && widths.GetValueOrDefault((r, 0)) is > 4 and var copiedWidth
                                                          && !(r.Operands is [_, LocalVariable copiedSource]
                                                               && definitions.TryGetValue(copiedSource, out var copiedDefinition)
                                                               && copiedDefinition.OpCode == OpCode.Phi)
                                                          && copiedStart < (long)start + extent && (long)copiedStart + copiedWidth > start))
            return false;

        // Fields at 0, 4 and 8 become write targets, so each must be an exactly placed float that
        // this method can see and that is not init-only.
        var samples = Enumerable.Range(0, 3).Select(i => MetadataResolver.FindFieldAtOffset(type, i * 4, false)).ToArray();
        if (samples.Where((f, i) => f is null || f.Offset != i * 4 || f.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4
                                    || !IlGenerator.IsFieldVisibleFrom(f, method)
                                    || f.Attributes.HasFlag(System.Reflection.FieldAttributes.InitOnly))
            .Any())
            return false;

        // The wide store is duplicated right after itself and the copy is split, leaving the
        // original intact. If Split declines, the copy and its width entry are removed again.
        var source = graph.FindBlockByInstruction(wide)!;
        var copy = new Instruction(wide.Index, OpCode.Move, wide.Operands.ToArray()) { Address = wide.Address };
        source.Instructions.Insert(source.Instructions.IndexOf(wide) + 1, copy);
        widths[(copy, 0)] = 8;

        if (!Split(graph, copy, widths, method.Locals))
        {
            source.Instructions.Remove(copy);
            widths.Remove((copy, 0));
            return false;
        }

        // Split inserts the high-lane move directly after the store it rewrites, so that move sits
        // just after the copy.
        var reload = source.Instructions[source.Instructions.IndexOf(copy) + 1];
        var sample = new Instruction(narrow.Index, OpCode.Move, narrow.Operands.ToArray()) { Address = narrow.Address };
        source.Instructions.Insert(source.Instructions.IndexOf(narrow) + 1, sample);

        // Each replacement's destination slot is remapped to the matching field of the new local;
        // for a slot at start+4, (4)/4 picks field index 1. Their frame widths are dropped because
        // they no longer write the stack.
        var address = new LocalVariable($"joined_argument_{method.Locals.Count}", new Register(null, $"joined_argument_{method.Locals.Count}", -1), type);
        method.Locals.Add(address);
        foreach (var replacement in new[] { copy, reload, sample })
        {
            ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)replacement.Destination!, out var offset);
            replacement.Operands[0] = new FieldReference(samples[(offset - start) / 4], address, offset - start);
            widths.Remove((replacement, 0));
        }

        call.Operands[argument] = new AddressOfOperand(address);
        return true;
    }

    /// <summary>
    /// Needs a plain eight-byte move into a stack slot whose source is a two-input phi fed by
    /// eight-byte memory loads in its two predecessors. Each load gets two four-byte reads, each
    /// lane gets its own phi, and the store becomes the low lane plus a new high-lane move.
    /// </summary>
    internal static bool Split(ISILControlFlowGraph graph, Instruction store,
                               Dictionary<(Instruction Instruction, int OperandIndex), int> widths,
                               List<LocalVariable> locals)
    {
        // Only plain locations and a plain argument reload. Valued operation
        // instructions carry their own conversion identity and are not
        // sign/zero transparent.
        if (!Plain(store)
            || widths.GetValueOrDefault((store, 0)) is var width
            && width != 8
            || store.Operands is not [LocalVariable destination, LocalVariable source]
            || !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var start)
            || start > int.MaxValue - 4)
            return false;

        // Rebuilt here because earlier rewrites in this pass may have added definitions since Run
        // built its own table.
        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        // Names append 100000 plus the local count; with 7 locals, "joined_sample" becomes
        // "joined_sample_v100007". Only "stack_" prefixes get a register numbered with that value.
        LocalVariable New(string prefix)
        {
            var name = prefix + "_v" + (100_000 + locals.Count);
            var local = new LocalVariable(name, prefix.StartsWith("stack_", StringComparison.Ordinal)
                ? new Register(null, prefix, 100_000 + locals.Count) : new Register(null, name, -1));
            locals.Add(local);
            return local;
        }

        if (!definitions.TryGetValue(source, out var phi) || phi.OpCode != OpCode.Phi)
            return false;

        // PhiPredecessors order matches Operands[1..]; one incoming definition
        // per predeclared edge keeps the path-local sample proof local.
        var block = graph.FindBlockByInstruction(phi);
        var storeBlock = graph.FindBlockByInstruction(store);
        var predecessors = phi.PhiPredecessors;
        // The phi must have exactly two inputs whose recorded predecessors match the block's
        // predecessors. Its block must also dominate the store, so the merged lanes are defined
        // wherever the store runs.
        if (block is null || storeBlock is null || predecessors is null || predecessors.Count != 2
            || predecessors.ToHashSet().SetEquals(block.Predecessors) is not true || phi.Operands.Count != 3
            || !DominatorInfo.ForDominanceQueries(graph).Dominates(block, storeBlock))
            return false;

        var arms = new List<Instruction>();
        for (var i = 1; i < phi.Operands.Count; i++)
        {
            // Each input must be defined once by a plain move in its own predecessor. That move
            // must load eight bytes from a local base with no index and leave room to add 4 to the
            // addend.
            if (phi.Operands[i] is not LocalVariable input
                || !definitions.TryGetValue(input, out var arm)
                || !Plain(arm)
                || graph.FindBlockByInstruction(arm) != predecessors[i - 1]
                || arm.Operands[1] is not MemoryOperand { ValueSize: 8, Base: LocalVariable,
                    Index: null, Scale: 0, Addend: <= long.MaxValue - 4 } _)
                return false;
            arms.Add(arm);
        }

        // reads[lane] gets one sample per arm in arm order, which is predecessor order, so each
        // new phi lines its inputs up with the copied PhiPredecessors.
        var reads = new[] { new List<LocalVariable>(), new List<LocalVariable>() };
        foreach (var arm in arms)
        {
            var predecessor = graph.FindBlockByInstruction(arm)!;
            var load = (MemoryOperand)arm.Operands[1];
            for (var lane = 0; lane < 2; lane++)
            {
                var sample = New("joined_sample");
                reads[lane].Add(sample);
                // The lane reads go before the original load in the same predecessor, reading the
                // same memory at the same point; lane 1 reads four bytes higher.
                predecessor.Instructions.Insert(predecessor.Instructions.IndexOf(arm), new(arm.Index, OpCode.Move, sample,
                    load with { Addend = load.Addend + lane * 4, ValueSize = 4, IsWholeValueCopy = false, IsRecoveredLane = true, IsExactWidthView = true })
                { Address = arm.Address, PreservesReadTiming = true });
            }
        }

        for (var lane = 0; lane < 2; lane++)
        {
            var merged = New("joined_lane");
            // Each lane phi is placed before the original phi and keeps its predecessor list.
            block.Instructions.Insert(block.Instructions.IndexOf(phi),
                new Instruction(phi.Index, OpCode.Phi, merged, reads[lane][0], reads[lane][1])
                { PhiPredecessors = [.. predecessors] });

            if (lane == 0)
            {
                store.Operands[1] = merged;
                widths[(store, 0)] = 4;
            }
            else
            {
                // The high lane is named from start+4 in signed hex; a store at -16 gives -12,
                // named "stack_-C".
                var spill = start + 4;
                var copy = new Instruction(store.Index, OpCode.Move, New("stack_" + (spill < 0 ? "-" : "") + Math.Abs(spill).ToString("X")), merged) { Address = store.Address };
                storeBlock.Instructions.Insert(storeBlock.Instructions.IndexOf(store) + 1, copy);
                widths[(copy, 0)] = 4;
            }
        }

        return true;
    }

    /// <summary>
    /// Used when no phi feeds the store. The source must be traced to a single eight-byte load,
    /// which then gets two four-byte reads inserted just before it.
    /// </summary>
    private static bool SplitSpilled(MethodAnalysisContext method, Instruction store,
                                     IReadOnlyDictionary<LocalVariable, Instruction> definitions, int start, int extent)
    {
        // Declines when any other instruction writes more than four bytes overlapping the buffer,
        // so this store is the only wide write there.
        if (method.ControlFlowGraph.Instructions.Any(r => r != store && r.Destination is LocalVariable spilledDestination
                                                         && ValueTypeStackBufferRecovery.TryGetStackOffset(spilledDestination, out var spilledStart)
                                                         && method.FrameAccessWidths.GetValueOrDefault((r, 0)) is > 4 and var spilledWidth
                                                         && spilledStart < (long)start + extent && (long)spilledStart + spilledWidth > start))
            return false;
        // Every instruction that carries the value to the store must be a plain move, and at least
        // one must read eight bytes.
        if (store.Operands[1] is not LocalVariable source
            || !ValueTypeStackBufferRecovery.TryResolveCapturedLane(method, source, store, 8, definitions, out var load, out var providers)
            || (!providers.All(Plain) || !providers.Any(r => method.FrameAccessWidths.GetValueOrDefault((r, 1)) == 8)))
            return false;

        var address = (MemoryOperand)load!.Operands[1];
        // Keeps the lane-1 addend of address.Addend + 4 from overflowing.
        if (address.Addend > long.MaxValue - 4)
            return false;

        // This is the store's own slot, not the buffer start, and it is where the high lane is
        // written four bytes above.
        ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)store.Destination!, out var destinationStart);
        var graph = method.ControlFlowGraph;
        var block = graph.FindBlockByInstruction(load)!;
        var storeBlock = graph.FindBlockByInstruction(store)!;
        for (var lane = 0; lane < 2; lane++)
        {
            var sample = new LocalVariable($"spill_sample_{method.Locals.Count}", new Register(null, $"spill_sample_{method.Locals.Count}", -1));
            method.Locals.Add(sample);
            block.Instructions.Insert(block.Instructions.IndexOf(load), new(load.Index, OpCode.Move, sample,
                address with { Addend = address.Addend + lane * 4, ValueSize = 4, IsWholeValueCopy = false, IsRecoveredLane = true, IsExactWidthView = true })
            { Address = load.Address, PreservesReadTiming = true });

            if (lane == 0)
            {
                store.Operands[1] = sample;
                method.FrameAccessWidths[(store, 0)] = 4;
            }
            else
            {
                var spill = destinationStart + 4;
                // The spill name adds a suffix with the local count, while the register keeps the
                // plain stack name and is numbered 100000 plus the count.
                var spilled = new LocalVariable("stack_" + (spill < 0 ? "-" : "") + Math.Abs(spill).ToString("X") + "_spill_" + method.Locals.Count,
                    new Register(null, "stack_" + (spill < 0 ? "-" : "") + Math.Abs(spill).ToString("X"), 100_000 + method.Locals.Count));
                method.Locals.Add(spilled);
                var copy = new Instruction(store.Index, OpCode.Move, spilled, sample) { Address = store.Address };
                storeBlock.Instructions.Insert(storeBlock.Instructions.IndexOf(store) + 1, copy);
                method.FrameAccessWidths[(copy, 0)] = 4;
            }
        }

        return true;
    }

    /// <summary>
    /// A plain row is a two-operand move with no numeric conversion, no width extension and no
    /// spellable conversion, so its value passes through unchanged.
    /// </summary>
    private static bool Plain(Instruction row) => row is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null, CarriesASpellableConversion: false };
}
