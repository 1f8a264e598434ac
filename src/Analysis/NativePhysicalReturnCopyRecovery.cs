/*
 * Finds stack copies of a value returned by a direct native call and rewrites the call to return
 * into one synthesized return-buffer local, so that the copy disappears. Survey runs first: it
 * checks each candidate call against its native instruction and a write summary of the callee,
 * gathers copy plans through Collect, and stores them per graph in Pending. Run later takes those
 * plans back and passes them to Apply. Apply checks everything again, and only if every check
 * passes does it rewrite the calls, the consumers and the copy rows in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static class NativePhysicalReturnCopyRecovery
{
    /// <summary>
    /// Plans are kept per graph between Survey and Run. The weak table does not keep a graph alive,
    /// and Run finds nothing for a graph that Survey never handled.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ISILControlFlowGraph, List<Plan>> Pending = new();

    /// <summary>
    /// One 8- or 16-byte copy: Load reads a piece of the returned value into Staged, and Store
    /// writes Staged to a frame slot. Source is the frame slot read from, or, for the
    /// returned-pointer form, the pointer local itself.
    /// </summary>
    internal sealed record Tile(Instruction Load, Instruction Store, LocalVariable Source, LocalVariable Staged, LocalVariable Destination, int SourceOffset, int DestinationOffset, int Width)
    {
        /// <summary>
        /// Holds the memory operand captured for the returned-pointer form and is null for a direct
        /// frame copy. Collect only chains tiles of the same form, and Apply uses this value to
        /// pick which source check to run.
        /// </summary>
        internal object? ReturnedPointerRead { get; init; }
    }

    /// <summary>
    /// Snapshots the call at survey time: its address, a copy of its operands, the byte extent the
    /// callee writes, and two closures. Apply uses the closures to confirm that the native code and
    /// the resolved target still agree.
    /// </summary>
    internal sealed record CallProof(Instruction Call, LocalVariable Output, int Offset, int Extent, ulong Address, object?[] Operands, Func<bool> NativeStillMatches, Func<MethodAnalysisContext, bool> TargetMatches)
    {
        /// <summary>
        /// Each plain move in the chain that feeds the output-address argument, with its address
        /// and a copy of its operands. Apply rejects the plan if any of them has changed.
        /// </summary>
        internal List<(Instruction Row, ulong Address, object?[] Operands)> AddressProducers { get; init; } = new();
    }

    /// <summary>
    /// One producer call plus the ordered tiles that copy its output. Tile i begins exactly where
    /// tile i-1 ended, on both the source side and the destination side.
    /// </summary>
    internal sealed record Plan(CallProof Producer, List<Tile> Tiles)
    {
        /// <summary>
        /// The first tile is the lowest destination offset because Collect builds tiles in order of
        /// increasing coverage.
        /// </summary>
        internal int DestinationOffset => Tiles[0].DestinationOffset;
        internal ulong FirstLoad => Tiles.Min(t => t.Load.Address);
        internal ulong LastLoad => Tiles.Max(t => t.Load.Address);
        /// <summary>
        /// Used by Apply to bind a consumer to the most recent plan whose copy finished before it.
        /// </summary>
        internal ulong LastStore => Tiles.Max(t => t.Store.Address);
    }

    /// <summary>
    /// Builds the plans for one method, stores them for Run, and reports every tile store through
    /// spared.
    /// </summary>
    internal static void Survey(MethodAnalysisContext method, ICollection<Instruction> spared)
    {
        var graph = method.ControlFlowGraph; if (graph == null) return;
        var definitions = Definitions(graph);
        // The native disassembly is built lazily, and only once a call has passed Collect's cheap
        // adjacency pre-filter.
        Dictionary<ulong, Iced.Intel.Instruction>? native = null;
        var examined = new HashSet<ulong>();
        var summaries = new HashSet<ulong>();
        var plans = Collect(graph, method.FrameAccessWidths, (call, output, offset) =>
        {
            native ??= X86Utils.Iterate(method).ToDictionary(a => a.IP);
            // Only a direct near call at exactly the ISIL call's address qualifies; indirect calls
            // and addresses with no native row give no proof.
            if (!native.TryGetValue(call.Address, out var row) || row.Mnemonic != Iced.Intel.Mnemonic.Call || row.Op0Kind != Iced.Intel.OpKind.NearBranch64) return null;
            var target = row.NearBranchTarget;
            // If ISIL still has a raw target address, it must agree with the decoded branch
            // target.
            if (call.Operands[0] is ulong operandTarget && operandTarget != target) return null;
            examined.Add(target);
            // Without a summary that has a positive byte extent there is nothing to size the copy
            // against, so the call is skipped.
            var proof = NativeReturnWriteSummary.GetProof(method.AppContext, target);
            if (proof is not { Extent: > 0 }) return null;
            summaries.Add(target);
            // The raw call bytes are captured here so that NativeStillMatches can later compare
            // them byte for byte. A partial mapping comes back empty and is refused.
            var bytes = NativeBytes(method, call.Address, row.Length); if (bytes.Length != row.Length || bytes.Length == 0) return null;
            var operands = call.Operands.ToArray();
            var producers = new List<(Instruction, ulong, object?[])>();
            // Walks the plain-move chain behind the output-address argument until it reaches a
            // value that is not a local, normally the address-of. A repeated local, a local with
            // several definitions, or a non-plain move gives up.
            object? value = call.Operands[2]; var visited = new HashSet<LocalVariable>();
            while (value is LocalVariable local)
            {
                if (!visited.Add(local) || !definitions.TryGetValue(local, out var row2) || !Plain(row2)) return null;
                producers.Add((row2, row2.Address, row2.Operands.ToArray())); value = row2.Operands[1];
            }
            // NativeStillMatches checks the summary and re-reads the same bytes. TargetMatches
            // strips concrete-generic wrappers down to the base context before comparing it.
            return new CallProof(call, output, offset, proof.Extent, call.Address, operands, () => proof.Matches(method.AppContext) && NativeBytes(method, call.Address, row.Length).SequenceEqual(bytes), resolved =>
            {
                while (resolved is ConcreteGenericMethodAnalysisContext generic) resolved = generic.BaseMethodContext;
                // The target matches when the definition's method pointer and underlying pointer
                // both equal the branch target and there are no overrides, or when the binary
                // lists a concrete generic implementation at that address whose base method is
                // this definition.
                return resolved.Definition != null && (resolved.Definition.MethodPointer == target && resolved.UnderlyingPointer == target && resolved.OverrideReturnType == null && !resolved.OverrideAttributes.HasValue && !resolved.OverrideImplAttributes.HasValue ||
                    method.AppContext.Binary.ConcreteGenericImplementationsByAddress.TryGetValue(target, out var wrappers) && wrappers.Any(v => v.BaseMethod == resolved.Definition));
            }) { AddressProducers = producers };
        });
        // Remove runs first because ConditionalWeakTable.Add throws when the key already exists,
        // which happens when Survey runs again on the same graph.
        Pending.Remove(graph); Pending.Add(graph, plans);
        // Tile stores are reported so that earlier passes leave them in place and Apply can still
        // find them.
        foreach (var plan in plans) foreach (var tile in plan.Tiles) spared.Add(tile.Store);
        if (Environment.GetEnvironmentVariable("CPP2IL_NATIVE_RETURN_COPY_PROBE") == "1")
            Console.Error.WriteLine($"NATIVE-RETURN-COPY survey {method.FullName} {method.UnderlyingPointer:X} targets={examined.Count} summaries={summaries.Count} plans={plans.Count}");
    }

    /// <summary>
    /// Reads length bytes of the image at a virtual address. If any byte fails to map or lies
    /// outside the raw image, the result is an empty array, and callers detect this by comparing
    /// lengths.
    /// </summary>
    private static byte[] NativeBytes(MethodAnalysisContext method, ulong address, int length)
    {
        var output = new byte[length];
        for (var index = 0; index < length; index++)
        {
            // The mapping is checked byte by byte because a call instruction may straddle a
            // boundary between mapped regions.
            if (!method.AppContext.Binary.TryMapVirtualAddressToRaw(address + (ulong)index, out var raw) || raw < 0 || raw >= method.AppContext.Binary.RawLength) return Array.Empty<byte>();
            output[index] = method.AppContext.Binary.GetByteAtRawAddress((ulong)raw);
        }
        return output;
    }

    /// <summary>
    /// Matches calls whose output-address argument points at a frame slot with chains of tiles that
    /// copy exactly proof.Extent bytes out of that slot. The proof callback is invoked only for
    /// calls that pass the cheap checks.
    /// </summary>
    internal static List<Plan> Collect(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        Func<Instruction, LocalVariable, int, CallProof?> proof)
    {
        var definitions = Definitions(graph);
        var temporaries = new List<Tile>();
        foreach (var store in graph.Instructions)
        {
            int destination, value, loaded;
            // A direct tile is a single-definition plain load from a frame slot into a temporary,
            // followed later by a plain store of that temporary into another frame slot. Both
            // sides must have the same recorded width of 8 or 16.
            if (Plain(store) && store.Operands is [LocalVariable target, LocalVariable staged] &&
                Offset(target, out destination) && definitions.TryGetValue(staged, out var load) && Plain(load) &&
                load.Operands is [_, LocalVariable source] && Offset(source, out value) &&
                (widths.TryGetValue((load, 1), out loaded) && loaded is 8 or 16) && widths.TryGetValue((store, 0), out var stored) && stored == loaded &&
                load.Address != 0 && store.Address > load.Address)
                temporaries.Add(new(load, store, source, staged, target, value, destination, loaded));
        }

        var plans = new List<Plan>();
        foreach (var call in graph.Instructions)
        {
            // Operand 1 must be the returned local and operand 2 must resolve to the address of a
            // frame slot, whose offset becomes start. Calls that were already recovered, or that
            // have no address, are left alone.
            if (call.OpCode != OpCode.Call || call.ReturnBufferRecovered || call.Address == 0 || call.Operands.Count < 3 ||
                call.Operands[1] is not LocalVariable || !Address(call.Operands[2], definitions, out var output) || !Offset(output, out var start)) continue;
            // Pointer tiles are built per call because they depend on that call's returned local.
            var pointerTiles = ReturnedPointerTiles(graph, call, start, widths, definitions);
            var available = temporaries.Concat(pointerTiles).ToArray();
            // These are candidate first tiles: they read at offset start and load after the call.
            var ordered = available.Where(t => t.SourceOffset == start && t.Load.Address > call.Address).ToArray();
            // A cheap pre-filter: at least one candidate must have a follow-on tile adjacent on
            // both the source and the destination side before the costly proof runs. For example,
            // a 16-byte tile 0x20 to 0x60 needs a tile 0x30 to 0x70.
            if (!ordered.Any(first => available.Any(t => t.SourceOffset == start + first.Width && t.DestinationOffset == first.DestinationOffset + first.Width && t.Load.Address > call.Address)))
                continue;
            // A null proof means the native side could not be confirmed, so this call is dropped.
            if (proof(call, output, start) is not { } producer) continue;
            foreach (var first in ordered.OrderBy(t => t.Load.Address))
            {
                var tiles = new List<Tile>(); var covered = 0;
                // Greedy extension from this first tile. With an extent of 24, a 16-byte tile
                // moves covered to 16, then an 8-byte tile at source start+16 moves it to 24 and
                // the chain stops.
                while (covered < producer.Extent)
                {
                    // Take(2) is enough to tell a unique match from an ambiguous one.
                    var matching = available.Where(t =>
                        (t.ReturnedPointerRead != null) == (first.ReturnedPointerRead != null) &&
                        t.SourceOffset == start + covered &&
                        t.DestinationOffset == first.DestinationOffset + covered &&
                        t.Load.Address >= first.Load.Address && t.Load.Address > call.Address).Take(2).ToArray();
                    // Two equally placed tiles, or a tile wider than the bytes left, end the chain
                    // without a plan.
                    if (matching.Length != 1 || matching[0].Width > producer.Extent - covered) break;
                    tiles.Add(matching[0]); covered += matching[0].Width;
                }
                // The first starting tile that covers the extent exactly, with at least two tiles,
                // wins; the other starting tiles for this call are not tried.
                if (covered == producer.Extent && tiles.Count >= 2) { plans.Add(new(producer, tiles)); break; }
            }
        }
        return plans;
    }

    /// <summary>
    /// Builds tiles whose load reads through the pointer the call returned, at a constant offset,
    /// straight into a temporary that is then stored to a frame slot.
    /// </summary>
    private static List<Tile> ReturnedPointerTiles(ISILControlFlowGraph graph, Instruction call, int start,
        IReadOnlyDictionary<(Instruction, int), int> widths, Dictionary<LocalVariable, Instruction> definitions)
    {
        // This form must retain the exact returned temporary identity; never
        // infer a source from merely seeing two adjacent loads and stores.
        var tiles = new List<Tile>();
        // The returned local must be defined by this call and nothing else, or no tiles come back.
        if (call.Operands[1] is not LocalVariable returned || !definitions.TryGetValue(returned, out var returnOrigin) || returnOrigin != call) return tiles;
        foreach (var staging in graph.Instructions)
        {
            // Only plain reads of [returned + addend] with no index, an addend from 0 to 128 and a
            // size of 8 or 16 bytes qualify. The staged store must have the same width and come
            // after the load, which comes after the call, by address.
            if (!Plain(staging) || staging.Operands is not [LocalVariable destination, LocalVariable temporary] || !Offset(destination, out var destinationOffset) ||
                !definitions.TryGetValue(temporary, out var source) || !Plain(source) ||
                source.Operands[1] is not MemoryOperand { Base: LocalVariable sourceBase, Index: null, Scale: 0, ValueSize: 8 or 16 } memory ||
                sourceBase != returned || memory.Addend is < 0 or > 128 ||
                !widths.TryGetValue((staging, 0), out var width) || width != memory.ValueSize || source.Address <= call.Address || staging.Address <= source.Address) continue;
            // The source offset is expressed in the call's output-slot coordinates, for example
            // start 0x20 with addend 8 gives 0x28, so these tiles chain exactly like direct ones.
            // Checked arithmetic throws on overflow.
            tiles.Add(new(source, staging, returned, temporary, destination, checked(start + (int)memory.Addend), destinationOffset, memory.ValueSize) { ReturnedPointerRead = source.Operands[1] });
        }
        return tiles;
    }

    /// <summary>
    /// Applies the plans that Survey stored for this method's graph and returns whether the graph
    /// changed. Without stored plans it does nothing.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        if (graph == null || !Pending.TryGetValue(graph, out var plans)) return false;
        // Exact size is the inline size of the return type at the binary's pointer size, or null
        // when the layout cannot be computed, in which case the size check in Apply is skipped.
        var changed = Apply(graph, plans, method.FrameAccessWidths, method.Locals, method.ClaimedReturnCopyStores, out var reason,
            method.ReturnScratchNativeWrites, type => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, method.AppContext.Binary.PointerSizeBytes, 0, false, out var size, out _) ? size : null);
        if (Environment.GetEnvironmentVariable("CPP2IL_NATIVE_RETURN_COPY_PROBE") == "1")
            Console.Error.WriteLine($"NATIVE-RETURN-COPY apply {method.FullName} {method.UnderlyingPointer:X} plans={plans.Count} changed={changed} reason={reason}");
        return changed;
    }

    /// <summary>
    /// Every check runs before any mutation, so a false result leaves the graph, locals and claimed
    /// untouched. The reason string names the last stage reached and is only for diagnostics.
    /// </summary>
    internal static bool Apply(ISILControlFlowGraph graph, List<Plan> plans,
        IReadOnlyDictionary<(Instruction, int), int> widths, List<LocalVariable> locals,
        ICollection<Instruction> claimed, out string reason, IReadOnlyDictionary<Instruction, (int Offset, int Width)>? nativeWrites = null,
        Func<TypeAnalysisContext, int?>? exactSize = null)
    {
        reason = "group";
        // A single plan, or two plans sharing a call, is rejected here under the reason "group".
        if (plans.Count < 2 || plans.Select(p => p.Producer.Call).Distinct().Count() != plans.Count) return false;
        var definitions = Definitions(graph);
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        var rows = graph.Instructions;
        var producers = plans.Select(p => p.Producer.Call).ToHashSet();
        var setups = new HashSet<Instruction>();
        var returnTypes = new Dictionary<Plan, TypeAnalysisContext>();
        // True only when a's block dominates b's block, and, within one block, a comes earlier;
        // instructions without a block give false.
        bool StrictlyBefore(Instruction a, Instruction b)
        {
            if (graph.FindBlockByInstruction(a) is not { } blockA || graph.FindBlockByInstruction(b) is not { } blockB ||
                !dominance.Dominates(blockA, blockB)) return false;
            return blockA != blockB || blockA.Instructions.IndexOf(a) < blockA.Instructions.IndexOf(b);
        }
        foreach (var plan in plans)
        {
            reason = "call-provenance";
            var proof = plan.Producer;
            // Call provenance: the call row must be unchanged apart from operand 0. Operand 0 must
            // now be a method context that satisfies TargetMatches, the native bytes must be the
            // same, and so must the output slot and every address-producing move.
            if (proof.Call.OpCode != OpCode.Call || proof.Call.ReturnBufferRecovered || proof.Call.Address != proof.Address ||
                proof.Call.Operands.Count != proof.Operands.Length || !proof.Call.Operands.Skip(1).SequenceEqual(proof.Operands.Skip(1)) ||
                proof.Call.Operands[0] is not MethodAnalysisContext call || !proof.TargetMatches(call) || !proof.NativeStillMatches() ||
                !Address(proof.Call.Operands[2], definitions, out var output) || output != proof.Output || !Offset(output, out var output0) ||
                output0 != proof.Offset || proof.Extent <= 0 ||
                proof.AddressProducers.Any(p => !Plain(p.Row) || p.Row.Address != p.Address || !p.Row.Operands.SequenceEqual(p.Operands))) return false;
            returnTypes[plan] = call.ReturnType;
            reason = "return-layout";
            // When the return type has a known inline size, it must equal the byte extent the
            // callee was proven to write.
            if (exactSize?.Invoke(call.ReturnType) is { } exact && exact != proof.Extent) return false;
            reason = "native-result-reader";
            object? result = proof.Operands[1];
            // The call's returned local may only be read by this plan's returned-pointer tile
            // loads, because that value stops existing once the call returns into a buffer.
            if (result is not LocalVariable resultLocal || !definitions.TryGetValue(resultLocal, out var resultRow) ||
                resultRow != proof.Call || rows.Any(row => row != proof.Call && row.OpCode != OpCode.Nop &&
                    !plan.Tiles.Any(t => t.ReturnedPointerRead != null && t.Load == row) && ReadOperands(row).Any(o => Contains(o, resultLocal)))) return false;
            reason = "output-producer";
            // Address setup rows must dominate the call; they are collected so that
            // UnobservedTransfers may remove them later.
            object? value = proof.Call.Operands[2]; var address = new HashSet<LocalVariable>();
            while (value is LocalVariable addressLocal)
            {
                if (!address.Add(addressLocal) || !definitions.TryGetValue(addressLocal, out var addressRow) ||
                    !Plain(addressRow) || !StrictlyBefore(addressRow, proof.Call)) return false;
                setups.Add(addressRow);
                value = addressRow.Operands[1];
            }

            reason = "tiles";
            var covered = 0;
            foreach (var tile in plan.Tiles)
            {
                // Each tile is checked again against the live rows, in order, with covered
                // tracking its expected offset.
                if (!Plain(tile.Load) || !Plain(tile.Store) || tile.Load.Operands[0] is not LocalVariable staged || staged != tile.Staged) return false;
                // Direct tiles must still read the recorded frame slot at proof.Offset + covered.
                // Pointer tiles must read through the returned local at addend covered with the
                // tile's width.
                var sourceMatches = tile.ReturnedPointerRead == null
                    ? tile.Load.Operands[1] == tile.Source && Offset(tile.Source, out var sourceOffset) && sourceOffset == tile.SourceOffset && sourceOffset == proof.Offset + covered
                    : PointerReadStillMatches(tile.Load.Operands[1], tile.ReturnedPointerRead) &&
                      tile.ReturnedPointerRead is MemoryOperand
                      {
                          Base: LocalVariable baseLocal, Index: null, Scale: 0
                      } memory && baseLocal == proof.Operands[1] && memory.Addend == covered &&
                      memory.ValueSize == tile.Width;
                // The store must write the staged local to the expected contiguous destination.
                // Widths must still agree, the call must dominate the load and the load the store,
                // and direct tiles must not be typed differently from the return type.
                if (!sourceMatches ||
                    tile.Store.Operands is not [LocalVariable destination, LocalVariable stored] || destination != tile.Destination || stored != staged || !Offset(destination, out var destinationOffset) ||
                    destinationOffset != tile.DestinationOffset || destinationOffset != plan.DestinationOffset + covered || tile.Width <= 0 || tile.Width > proof.Extent - covered ||
                    (tile.ReturnedPointerRead == null && (!widths.TryGetValue((tile.Load, 1), out var loadWidth) || loadWidth != tile.Width)) ||
                    !widths.TryGetValue((tile.Store, 0), out var writeWidth) || writeWidth != tile.Width ||
                    !StrictlyBefore(proof.Call, tile.Load) || !StrictlyBefore(tile.Load, tile.Store) ||
                    (tile.ReturnedPointerRead == null && (staged.Type != null && !ValueTypeStackBufferRecovery.SameSnapshotType(staged.Type, call.ReturnType) ||
                     destination.Type != null && !ValueTypeStackBufferRecovery.SameSnapshotType(destination.Type, call.ReturnType)))) return false;
                covered += tile.Width;
            }
            if (covered != proof.Extent) return false;
        }

        var bindings = new List<(Instruction Row, int Index, Plan Plan)>();
        // Consumers are the other calls that pass the address of a frame slot. Every such argument
        // must bind to a plan, so an unmatched stack address rejects the whole group.
        foreach (var row in rows.Where(r => r.IsCall && !producers.Contains(r)))
        {
            // For OpCode.Call, operand 0 is the target and operand 1 the result, so arguments
            // start at 2; other calls start at 1.
            for (var index = row.OpCode == OpCode.Call ? 2 : 1; index < row.Operands.Count; index++)
            {
                if (!Address(row.Operands[index], definitions, out var value) || !Offset(value, out var offset)) continue;
                // Candidate plans are those whose copy lands at this offset and whose every store
                // dominates the consumer. The one whose last store is latest wins.
                var ordered = plans.Where(p => p.DestinationOffset == offset && p.LastStore < row.Address &&
                        p.Tiles.All(t => StrictlyBefore(t.Store, row))).OrderByDescending(p => p.LastStore).ToArray();
                reason = "address-consumer";
                if (ordered.Length == 0 || row.Operands[0] is not MethodAnalysisContext callee) return false;
                // Maps the operand to a declared parameter. For an instance OpCode.Call, operand 3
                // gives 3 - 2 - 1 = parameter 0.
                var logical = index - (row.OpCode == OpCode.Call ? 2 : 1) - (callee.IsStatic ? 0 : 1);
                if (logical < 0 || logical >= callee.Parameters.Count ||
                    !ValueTypeStackBufferRecovery.SameSnapshotType(callee.Parameters[logical].ParameterType, returnTypes[ordered[0]])) return false;

                reason = "consumer-address-producer";
                object? argument = row.Operands[index]; var seen = new HashSet<LocalVariable>();
                while (argument is LocalVariable local)
                {
                    if (!seen.Add(local) || !definitions.TryGetValue(local, out var defining) || !Plain(defining) ||
                        !StrictlyBefore(defining, row)) return false;
                    setups.Add(defining);
                    argument = defining.Operands[1];
                }

                bindings.Add((row, index, ordered[0]));
            }
        }
        reason = "missing-consumer";
        // A plan with no consumer would lose its copy with nothing to replace it, so the group is
        // refused.
        if (plans.Any(plan => !bindings.Any(b => b.Plan == plan))) return false;

        foreach (var plan in plans)
        {
            // Two ranges must stay undisturbed: the output slot from the call to the last tile
            // load, and the destination slot from the first tile store to the last bound consumer.
            var intervals = new[]
            {
                (plan.Producer.Offset, plan.Producer.Call, plan.Tiles.OrderBy(t => t.Load.Address).Last().Load, true),
                (plan.DestinationOffset, plan.Tiles.OrderBy(t => t.Store.Address).First().Store, bindings.Where(b => b.Plan == plan).OrderBy(b => b.Row.Address).Last().Row, false)
            };
            foreach (var interval in intervals)
            {
                reason = "epoch-control-flow";
                if (EpochInterval(graph, interval.Item2, interval.Item3) is not { } epoch) return false;
                var start = interval.Item1;
                // The producer call itself is left out of the source interval because it is what
                // fills that range.
                foreach (var row in epoch.OrderBy(r => r.Address).ThenBy(r => r.Index).Where(row => !interval.Item4 || row != interval.Item2))
                {
                    if (interval.Item4 && plan.Tiles.Any(t => t.Load == row)) continue;
                    if (!interval.Item4 && plan.Tiles.Any(t => t.Store == row)) continue;
                    // Native writes are checked before Nop rows are skipped, and a write of
                    // unknown width counts as overlapping.
                    if (nativeWrites != null && nativeWrites.TryGetValue(row, out var native) && (native.Width <= 0 || Overlap(start, plan.Producer.Extent, native.Offset, native.Width))) { reason = "native-write"; return false; }
                    if (row.OpCode == OpCode.Nop) continue;
                    // Another producer writing an overlapping output slot inside the interval
                    // would clobber this copy.
                    if (producers.Contains(row)) { if (Overlap(start, plan.Producer.Extent, plans.Single(p => p.Producer.Call == row).Producer.Offset, plans.Single(p => p.Producer.Call == row).Producer.Extent)) { reason = "producer-overwrite"; return false; } continue; }
                    // A direct frame write with an unrecorded or non-positive width is treated as
                    // overlapping, as it is in the reader check below.
                    if (row.Destination is LocalVariable written && Offset(written, out var writtenOffset) &&
                        (!widths.TryGetValue((row, 0), out var writtenWidth) || writtenWidth <= 0 || Overlap(start, plan.Producer.Extent, writtenOffset, writtenWidth))) { reason = "physical-write"; return false; }
                    if (row.Destination is MemoryOperand or FieldReference) { reason = "indirect-write"; return false; }
                    foreach (var value in ReadOperands(row))
                    {
                        // Frame reads inside the interval are refused for the same reason: once
                        // the rewrite happens, they would observe stale bytes.
                        if (value is LocalVariable local && Offset(local, out var localOffset) && (!widths.TryGetValue((row, row.Operands.IndexOf(value)), out var localWidth) || localWidth <= 0 || Overlap(start, plan.Producer.Extent, localOffset, localWidth))) { reason = "physical-reader"; return false; }
                    }
                }
            }
        }

        var tileRows = plans.SelectMany(p => p.Tiles).SelectMany(t => new[] { t.Load, t.Store }).ToHashSet();
        // Operands that will be replaced by the new local; the producer's address argument, at
        // index 2, is among them.
        var replaced = bindings.Select(b => (b.Row, b.Index)).Concat(plans.Select(p => (p.Producer.Call, 2))).ToHashSet();
        // Claimed stores and native-write rows act as roots that must survive. Everything else
        // that is only a pure transfer feeding a removed or replaced operand can be turned into a
        // Nop.
        var deadTransfers = UnobservedTransfers(rows, [.. claimed, .. nativeWrites?.Keys ?? Array.Empty<Instruction>()], tileRows, replaced, setups);
        foreach (var plan in plans) foreach (var tile in plan.Tiles)
        {
            // A staged fragment read anywhere other than its own store would lose its value once
            // the load becomes a Nop.
            if (rows.Any(r => r != tile.Store && r.OpCode != OpCode.Nop && !deadTransfers.Contains(r) &&
                ReadOperands(r).Any(o => Contains(o, tile.Staged)))) { reason = "fragment-reader"; return false; }
        }
        // Any surviving row that still reads a frame local touching an output range or a
        // destination range blocks the rewrite, because that memory will no longer be written.
        foreach (var def in rows.Where(r => r.OpCode != OpCode.Nop && !tileRows.Contains(r) && !deadTransfers.Contains(r)))
            foreach (var operand in ReadOperands(def))
                foreach (var frame in FrameValues(operand))
                {
                    if (!Offset(frame, out var frameOffset)) continue;
                    var known = widths.TryGetValue((def, def.Operands.IndexOf(operand)), out var width) && width > 0;
                    // When the width is unknown, the read is assumed to run to the end of the
                    // frame, so any range ending above its start counts.
                    bool Touches(int rangeStart, int rangeExtent) => known
                        ? Overlap(frameOffset, width, rangeStart, rangeExtent)
                        : frameOffset < (long)rangeStart + rangeExtent;
                    if (!plans.Any(p => Touches(p.Producer.Offset, p.Producer.Extent) || Touches(p.DestinationOffset, p.Producer.Extent))) continue;
                    if (Environment.GetEnvironmentVariable("CPP2IL_NATIVE_RETURN_COPY_PROBE") == "1")
                        Console.Error.WriteLine($"NATIVE-RETURN-COPY remaining-reader @{def.Address:X} {def} frame={frame.Register.Name}");
                    reason = "remaining-physical-reader"; return false;
                }
        foreach (var row in rows.Where(r => r.OpCode != OpCode.Nop && !deadTransfers.Contains(r)))
        {
            foreach (var operand in ReadOperands(row))
            {
                // Operands that derive from an address-of are frame addresses. A plain move into a
                // single-definition local only passes the address along and is not an escape by
                // itself.
                if (!FrameAddress(operand, definitions, new(), replaced) ||
                    (Plain(row) && row.Destination is LocalVariable defined && definitions.ContainsKey(defined))) continue;
                // The only frame addresses allowed to stay are the producer's output argument and
                // the bound consumer arguments, both of which are about to be replaced.
                if ((!producers.Contains(row) || operand != row.Operands[2]) &&
                    !bindings.Any(b => b.Row == row && operand == row.Operands[b.Index])) { reason = "address-escape"; return false; }
            }
        }

        foreach (var plan in plans)
        {
            // The call's instruction index makes the synthesized local's name unique per producer.
            var key = $"native_return_copy_{plan.Producer.Call.Index}";
            var local = new LocalVariable(key, new Register(null, key, -1)) { Type = returnTypes[plan], IsReturnBuffer = true };
            locals.Add(local);
            // The buffer local replaces the result operand and the address argument is removed.
            // Later operands shift down by one, which is why Survey refuses calls that are already
            // recovered.
            plan.Producer.Call.Operands[1] = local;
            plan.Producer.Call.Operands.RemoveAt(2);
            plan.Producer.Call.ReturnBufferRecovered = true;
            foreach (var binding in bindings.Where(b => b.Plan == plan))
            {
                binding.Row.Operands[binding.Index] = local;
            }
            foreach (var tile in plan.Tiles)
            {
                claimed.Add(tile.Store);
                tile.Load.OpCode = OpCode.Nop; tile.Load.Operands.Clear();
                tile.Store.OpCode = OpCode.Nop; tile.Store.Operands.Clear();
            }
        }
        // Dead transfers are cleared after the plan rewrites, when their last readers are already
        // gone.
        foreach (var row in deadTransfers)
        {
            row.OpCode = OpCode.Nop;
            row.Operands.Clear();
        }
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Half-open byte ranges, computed in long to avoid int overflow. (0,16) and (16,8) do not
    /// overlap; (0x20,24) and (0x30,8) do.
    /// </summary>
    private static bool Overlap(int a, int aw, int b, int bw) => a < (long)b + bw && b < (long)a + aw;

    /// <summary>
    /// True when the live operand still reads the same memory as the captured one. An equal memory
    /// operand qualifies, and so does a field reference over the same base local whose origin,
    /// offset and size equal the captured read.
    /// </summary>
    private static bool PointerReadStillMatches(object? current, object? captured)
    {
        if (current == captured) return true;
        if (current is MemoryOperand a && captured is MemoryOperand b)
            return a.Base == b.Base && a.Index == b.Index && a.Scale == b.Scale &&
                a.Addend == b.Addend && a.ValueSize == b.ValueSize &&
                a.IsRecoveredLane == b.IsRecoveredLane;
        return captured is MemoryOperand { Base: LocalVariable frameBase, Index: null, Scale: 0 } memory &&
            current is FieldReference { Local: { } local, Origin: { } origin, Offset: var offset, Access: { Item2: var size } } &&
            ReferenceEquals(local, frameBase) && origin.Base == frameBase && origin.Index == null && origin.Scale == 0 &&
            origin.Addend == memory.Addend && origin.ValueSize == memory.ValueSize && offset == memory.Addend && size == memory.ValueSize;
    }

    /// <summary>
    /// Collects every instruction that can run from begin to end by walking predecessors backward
    /// from end. It returns null on a cycle, on reaching an entry block without passing begin, or
    /// past 128 blocks or 4096 rows.
    /// </summary>
    private static List<Instruction>? EpochInterval(ISILControlFlowGraph graph, Instruction begin, Instruction end)
    {
        var begins = graph.FindBlockByInstruction(begin); var ends = graph.FindBlockByInstruction(end);
        if (begins == null || ends == null) return null;
        var active = new HashSet<Block>(); var completed = new HashSet<Block>(); var result = new HashSet<Instruction>();
        var scoped = graph.Blocks.ToHashSet();
        bool Visit(Block block, int through)
        {
            // A block that is still active means a loop between the two points, and that is
            // refused.
            if (active.Contains(block) || completed.Count + active.Count >= 128 || result.Count > 4096) return false;
            if (completed.Contains(block)) return true;
            if (!scoped.Contains(block)) return false;
            active.Add(block);
            // In begin's block only the rows from begin onward count; if begin comes after end in
            // the same block, the interval is empty and refused.
            var start = block == begins ? block.Instructions.IndexOf(begin) : 0;
            if (start > through) return false;
            foreach (var row in block.Instructions.Skip(start).Take(through - start + 1)) result.Add(row);
            // The walk stops at begin's block. Every other block needs consistent predecessor
            // links and is taken through its last row.
            if (block != begins)
            {
                if (block.Predecessors.Count == 0) return false;
                foreach (var predecessor in block.Predecessors)
                    if (!predecessor.Successors.Contains(block) || !Visit(predecessor, predecessor.Instructions.Count - 1)) return false;
            }
            active.Remove(block); completed.Add(block); return true;
        }
        return Visit(ends, ends.Instructions.IndexOf(end)) ? result.ToList() : null;
    }

    /// <summary>
    /// Frame locals an operand touches directly or as a base, array or index. Address-of operands
    /// are left out because they take an address rather than read memory.
    /// </summary>
    private static IEnumerable<LocalVariable> FrameValues(object? operand)
    {
        if (operand is LocalVariable local) yield return local;
        if (operand is FieldReference { Local: { } fieldLocal }) yield return fieldLocal;
        if (operand is ElementReference element)
            foreach (var value in FrameValues(element.Array)) yield return value;
        if (operand is MemoryOperand memory)
        {
            foreach (var value in FrameValues(memory.Base)) yield return value;
            foreach (var value in FrameValues(memory.Index)) yield return value;
        }
    }

    /// <summary>
    /// Finds single-definition copies and phis whose results no surviving row reads, directly or
    /// through other such copies. Address setups count only when they move an address-of.
    /// </summary>
    private static HashSet<Instruction> UnobservedTransfers(IReadOnlyList<Instruction> rows, IEnumerable<Instruction> required, HashSet<Instruction> removed, HashSet<(Instruction, int)> replaced, HashSet<Instruction> addressSetups)
    {
        var roots = required.ToHashSet();
        // Only locals with exactly one definition are candidates, so removing the defining row
        // cannot hide a second write.
        var unique = rows.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).Select(g => g.Single()).ToHashSet();
        var pure = rows.Where(row => !removed.Contains(row) && !roots.Contains(row) && unique.Contains(row) && !row.CarriesASpellableConversion &&
            row.NumericConversion == null && row.WidthExtension == null &&
            (row.OpCode == OpCode.Phi && row.Operands.Count >= 2 && row.Operands.Skip(1).All(o => o is LocalVariable) ||
                Plain(row) && row.Operands[0] is LocalVariable copy && !Offset(copy, out _) && (row.Operands[1] is LocalVariable ||
                    addressSetups.Contains(row) && row.Operands[1] is AddressOfOperand { Value: LocalVariable })))
            .ToHashSet();
        // Operands about to be replaced, and the destination slot, do not count as reads.
        IEnumerable<object?> Reads(Instruction row) => row.Operands.Where((_, index) => !replaced.Contains((row, index)) &&
            (row.Destination is not LocalVariable || index != (row.OpCode == OpCode.Call ? 1 : 0)));
        // Locals read by the rows that will remain.
        var observable = rows.Where(r => r.OpCode != OpCode.Nop && !removed.Contains(r) && !pure.Contains(r))
            .SelectMany(Reads).SelectMany(LocalsRead).ToHashSet();
        bool grew;
        // Propagates observation backward through pure rows until nothing new is added. For r2 =
        // r1 with r2 observed, r1 becomes observed as well.
        do
        {
            grew = false;
            foreach (var candidate in pure)
                if (observable.Contains((LocalVariable)candidate.Destination!)) foreach (var read in Reads(candidate).SelectMany(LocalsRead))
                        grew |= observable.Add(read);
        } while (grew);
        return pure.Where(row => !observable.Contains((LocalVariable)row.Destination!)).ToHashSet();
    }

    /// <summary>
    /// Like FrameValues, but also looks inside address-of operands, since taking an address keeps
    /// the local alive.
    /// </summary>
    private static IEnumerable<LocalVariable> LocalsRead(object? operand)
    {
        if (operand is LocalVariable local) yield return local;
        if (operand is FieldReference { Local: { } fieldLocal }) yield return fieldLocal;
        if (operand is ElementReference element)
            foreach (var value in LocalsRead(element.Array)) yield return value;
        if (operand is AddressOfOperand address)
            foreach (var value in LocalsRead(address.Value)) yield return value;
        if (operand is MemoryOperand memory)
        {
            foreach (var value in LocalsRead(memory.Base)) yield return value;
            foreach (var value in LocalsRead(memory.Index)) yield return value;
        }
    }

    /// <summary>
    /// A move counts only with exactly two operands and no conversion or width change, so copying
    /// it preserves the bits exactly.
    /// </summary>
    private static bool Plain(Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
        !row.CarriesASpellableConversion && row.NumericConversion == null && row.WidthExtension == null;

    private static bool Offset(LocalVariable local, out int offset) => ValueTypeStackBufferRecovery.TryGetStackOffset(local, out offset);

    /// <summary>
    /// Locals assigned more than once are left out, so every lookup for them fails.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> Definitions(ISILControlFlowGraph graph)
        => graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

    /// <summary>
    /// Follows plain single-definition moves until it reaches an address-of a local, then returns
    /// that local. The seen set stops a move cycle.
    /// </summary>
    private static bool Address(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out LocalVariable slot)
    {
        var seen = new HashSet<LocalVariable>();
        while (operand is LocalVariable register && seen.Add(register) && definitions.TryGetValue(register, out var row) && Plain(row)) operand = row.Operands[1];
        slot = null!;
        if (operand is not AddressOfOperand { Value: LocalVariable local }) return false;
        slot = local;
        return true;
    }

    /// <summary>
    /// When the destination is a local, that operand slot (index 1 for calls, 0 otherwise) is a
    /// write and is skipped; otherwise every operand counts as a read.
    /// </summary>
    private static IEnumerable<object?> ReadOperands(Instruction row)
        => row.Operands.Where((_, i) => row.Destination is not LocalVariable || i != (row.OpCode == OpCode.Call ? 1 : 0));

    /// <summary>
    /// Reference identity through every operand form that can nest a local.
    /// </summary>
    private static bool Contains(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable value => ReferenceEquals(value, local),
        AddressOfOperand address => Contains(address.Value, local),
        MemoryOperand memory => Contains(memory.Base, local) || Contains(memory.Index, local),
        FieldReference field => Contains(field.Local, local),
        ElementReference element => Contains(element.Array, local),
        _ => false
    };

    /// <summary>
    /// True when an operand comes from an address-of through single-definition rows, ignoring
    /// replaced operands. A local already visited gives false, which stops cycles.
    /// </summary>
    private static bool FrameAddress(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> seen,
        HashSet<(Instruction, int)>? replaced = null) => operand switch
    {
        AddressOfOperand => true,
        LocalVariable value => seen.Add(value) && definitions.TryGetValue(value, out var row) &&
            row.Operands.Where((_, index) => (row.Destination is not LocalVariable || index != (row.OpCode == OpCode.Call ? 1 : 0)) &&
                    !(replaced?.Contains((row, index)) ?? false))
                .Any(a => FrameAddress(a, definitions, seen, replaced)),
        MemoryOperand memory => FrameAddress(memory.Base, definitions, seen, replaced) || FrameAddress(memory.Index, definitions, seen, replaced),
        FieldReference field => FrameAddress(field.Local, definitions, seen, replaced),
        ElementReference element => FrameAddress(element.Array, definitions, seen, replaced),
        _ => false
    };
}
