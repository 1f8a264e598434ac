/*
 * Rewrites call operands in a method's control-flow graph so that value-type arguments read from
 * stack frame slots become recovered fill locals, or the original parameter when a frame fill only
 * copies that parameter. RunLateArgumentFills first releases pending whole-return fills, then
 * binds parameter copies, then claims buffer stores and swaps claimed locals into call operands.
 * RunLateComposedFills keeps only composed fills whose tiles are still in place and hands them to
 * ClaimComposedFills. The thread-static fields hold per-thread diagnostics, while NoteComposed and
 * NoteComposedFill build outcome counts and rows that ReportComposedFills later writes out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Thread-static, so each analysis thread has its own list; it is null on every thread until
    /// something assigns it.
    /// </summary>
    [ThreadStatic]
    internal static List<(int Offset, string TypeFullName, int CallIndex, bool IndirectCallee)>? DiscoveredBuffers;

    [ThreadStatic]
    internal static List<(int Offset, int CallIndex, bool SerializationIntrinsic)>? SurveyedFrameStores;

    [ThreadStatic]
    internal static List<(int Offset, string Reason)>? RefusedFills;

    /// <summary>
    /// Per-thread and private, unlike the diagnostic lists above, which are internal.
    /// </summary>
    [ThreadStatic]
    private static List<Instruction>? LastMixedTiles;

    /// <summary>
    /// The Last*Refusal strings are thread-static like the lists, so one thread's refusal text
    /// never overwrites another's.
    /// </summary>
    [ThreadStatic]
    internal static string? LastRefusal;

    [ThreadStatic]
    internal static string? LastComponentRefusal;

    [ThreadStatic]
    internal static string? LastComposedRefusal;

    [ThreadStatic]
    internal static string? LastOwnFieldCopyRefusal;

    /// <summary>
    /// Adds the key with a count of 1 the first time an outcome is seen, and increments it after
    /// that.
    /// </summary>
    private static void NoteComposed(string outcome)
    {
        // Route-level distribution of outcomes, counted only while the layout probe is enabled.
        if (LayoutProbe.Enabled)
            ComposedOutcomes.AddOrUpdate(outcome, 1, static (_, n) => n + 1);
    }

    private static void NoteComposedFill(MethodAnalysisContext method, ComposedFill fill, string outcome)
    {
        // One row per composed fill and outcome, collected only when a row path is configured.
        if (ComposedRowPath == null)
            return;
        // The columns follow the header written in ReportComposedFills. A null declaring type
        // gives a name of the form "::Name". Tiles[0] supplies the width column, so the fill needs
        // at least one tile.
        ComposedRows.Add(string.Join('\t', method.DeclaringType?.FullName + "::" + method.Name,
            fill.Offset, fill.Size, fill.Tiles.Count, fill.Tiles[0].Item3, fill.Reordered, outcome,
            method.UnderlyingPointer.ToString("X"), fill.Index));
    }

    /// <summary>Flush the per-fill rows written by <see cref="NoteComposedFill"/> as tab-separated text, then log
    /// the outcome counts.</summary>
    public static void ReportComposedFills()
    {
        // Each call recreates the file and writes every row collected so far.
        if (ComposedRowPath != null)
            using (var writer = new StreamWriter(ComposedRowPath))
            {
                writer.WriteLine("method\toffset\tsize\ttiles\twidth\treordered\toutcome\trva\tindex");
                foreach (var row in ComposedRows)
                    writer.WriteLine(row);
            }

        if (!LayoutProbe.Enabled)
            return;
        // Outcomes are logged from most to least frequent.
        foreach (var (outcome, count) in ComposedOutcomes.OrderByDescending(o => o.Value))
            Logger.InfoNewline($"composed frame fill: {outcome} {count}", "ComposedFills");
    }

    /// <summary>
    /// Forwards with no frame fills, no tiled regions and no set of claimed stores.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        return Run(method, Array.Empty<FrameFill>(), Array.Empty<TiledSlotRegion>(), null);
    }

    /// <summary>
    /// Returns true if any operand was rewritten or a pending fill was released. It also returns
    /// true once buffer claiming succeeds, even if no operand is then replaced.
    /// </summary>
    public static bool RunLateArgumentFills(MethodAnalysisContext method, IReadOnlyList<FrameFill> fills, ICollection<Instruction>? claimedFrameStores)
    {
        // Runs before the empty-fill check, so pending whole-return fills are handled even when
        // there are no argument fills.
        var released = PendingWholeReturnFillRecovery.BindAndRelease(method, claimedFrameStores);
        if (fills.Count == 0)
            return released;

        var graph = method.ControlFlowGraph!;
        // Calls that take a hidden return buffer shift how argument positions map to parameters,
        // so this set goes to every type lookup below.
        var carryingReturnBuffers = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(graph.Instructions.ToList());
        var definitions = BuildUniqueDefinitionMap(graph.Instructions);
        var discovered = new Dictionary<(int Offset, string TypeFullName), StackBuffer>();
        DiscoverCallBuffers(method, definitions, discovered, BuildSlotIndex(method));
        // Parameter copies are bound before claiming, so operands already replaced by a parameter
        // are not offered to the claimed fills.
        var boundParameters = BindLateParameterCopies(method, fills, definitions, carryingReturnBuffers);
        var claimed = new List<ClaimedFill>();
        if (!ClaimBufferStores(method, discovered, definitions, fills, claimedFrameStores, claimed, true))
            return boundParameters | released;

        foreach (var call in graph.Instructions)
        {
            if (!call.IsCall)
                continue;

            for (var i = 0; i < call.Operands.Count; i++)
            {
                // Accepts either a stack local or its address, such as &local.
                var local = call.Operands[i] as LocalVariable ?? (call.Operands[i] as AddressOfOperand)?.Value as LocalVariable;
                if (local == null || !TryGetStackLocation(local, definitions, out var offset) ||
                    !TryGetExpectedValueType(call, i, out var type, carryingReturnBuffers))
                    continue;

                // A null result means no claimed fill covers this offset with this type for this
                // call.
                var fillLocal = SelectFillLocal(method, claimed, offset, type, call, false);
                if (fillLocal == null)
                    continue;

                // A value-type instance receiver is passed by address, so the fill local is
                // wrapped in AddressOfOperand; other arguments take the local itself.
                call.Operands[i] = IsValueTypeInstanceReceiver(call, i, carryingReturnBuffers) ? new AddressOfOperand(fillLocal) : (object)fillLocal;
                NativeIcallInputArguments.Recovered(method, call, i, call.Operands[i]);
            }
        }

        return true;
    }

    private static bool BindLateParameterCopies(MethodAnalysisContext method, IReadOnlyList<FrameFill> fills, IReadOnlyDictionary<LocalVariable, Instruction> definitions, ISet<Instruction> carryingReturnBuffers)
    {
        var bound = false;
        foreach (var block in method.ControlFlowGraph!.Blocks)
        {
            foreach (var call in block.Instructions.Where(row => row.IsCall))
            {
                // Starts at 1 because operand 0 is the call target.
                for (var i = 1; i < call.Operands.Count; i++)
                {
                    // An indirect call whose target was loaded earlier in the block is judged against that target.
                    var resolved = call;
                    // Only applies when operand 0 is a nonzero address and the last operand is a
                    // local whose single definition is a plain move of a method context. That
                    // method must also own the native entry at this address, or match the
                    // fully-shared metadata proof.
                    if (call.Operands[0] is ulong address && address != 0 &&
                        call.Operands[^1] is LocalVariable target && definitions.TryGetValue(target, out var producer) && producer != null &&
                        producer.OpCode == OpCode.Move && producer.NumericConversion == null && producer.WidthExtension == null &&
                        producer.Operands is { Count: 2 } && producer.Operands[1] is MethodAnalysisContext callee &&
                        (HasNativeEntry(method, callee, address) || FullySharedArgumentMetadataProof.Matches(method, call, producer, callee, address)))
                    {
                        var producerIndex = block.Instructions.IndexOf(producer);
                        // The producing move must sit earlier in the same block than the call.
                        if (producerIndex >= 0 && producerIndex < block.Instructions.IndexOf(call))
                        {
                            // A copy is judged instead of the real call, so the call's target
                            // changes only if a parameter is actually bound.
                            resolved = new Instruction(call.Index, call.OpCode, call.Operands.ToArray());
                            resolved.Operands[0] = callee;
                        }
                    }

                    // Skips value-type instance receivers, parameters that are not value types,
                    // and arguments not at a known stack location.
                    if (IsValueTypeInstanceReceiver(resolved, i, carryingReturnBuffers) ||
                        !TryGetExpectedValueType(resolved, i, out var type, carryingReturnBuffers) ||
                        !TryGetStackLocation(call.Operands[i], definitions, out var offset))
                        continue;

                    foreach (var fill in fills)
                    {
                        // The fill must start at the argument's offset, span exactly the value
                        // type's size, and keep every store intact.
                        if (fill.Offset != offset || fill.Size != X64CallingConventionResolver.GetValueTypeSize(type) ||
                            !fill.Stores.TrueForAll(IsIntactStore))
                            continue;

                        var start = fill.Stores.Min(store => block.Instructions.IndexOf(store));
                        var end = block.Instructions.IndexOf(call);
                        // Every store must come before the call. Between the first store and the
                        // call, only the fill's stores, nops, or moves into locals may appear.
                        if (fill.Stores.Any(store => block.Instructions.IndexOf(store) >= end) ||
                            block.Instructions.Skip(start).Take(end - start).Any(row =>
                                !fill.Stores.Contains(row) && row.OpCode != OpCode.Nop &&
                                (row.OpCode != OpCode.Move || row.Destination is not LocalVariable)))
                            continue;

                        var claimed = new ClaimedFill(offset, type, fill.SparedStores.Max(row => row.Index), fill.Source, false, fill);
                        // Rejects the fill if a store no longer reads the parameter or the claimed
                        // buffer is rewritten before the call.
                        if (!StillCopiesParameter(method, fill, definitions) || RewrittenBeforeUse(method, claimed, call))
                            continue;

                        var parameter = InterfaceArgumentSnapshotRecovery.OriginalParameter(method, fill.Source, fill.Stores[0], type, fill.Stores);
                        if (parameter == null)
                            continue;

                        call.Operands[i] = parameter;
                        // Once bound, operand 0 holds the callee. Later operands of the same call
                        // then skip the address check and are judged against that callee directly.
                        call.Operands[0] = resolved.Operands[0];
                        NativeIcallInputArguments.Recovered(method, call, i, parameter);
                        bound = true;
                        // Stops at the first fill that binds this operand.
                        break;
                    }
                }
            }
        }

        return bound;
    }

    /// <summary>
    /// True when the target's pointer is the address itself. It is also true when the target is a
    /// concrete generic and a concrete generic registered at that address shares the very same
    /// MethodSpec instance.
    /// </summary>
    private static bool HasNativeEntry(MethodAnalysisContext method, MethodAnalysisContext target, ulong address)
        // Distinct runtime implementation ⇒ the same native entry would dispatch the wrong body.
        => target.UnderlyingPointer == address ||
            target is ConcreteGenericMethodAnalysisContext { MethodRef: not null } captured &&
            method.AppContext.MethodsByAddress.GetValueOrDefault(address, [])
                      .OfType<ConcreteGenericMethodAnalysisContext>()
                      .Any(registered => registered.UnderlyingPointer == address &&
                                         ReferenceEquals(registered.MethodRef.MethodSpec, captured.MethodRef.MethodSpec));

    private static bool StillCopiesParameter(MethodAnalysisContext method, FrameFill fill, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Every recorded store must still copy from the parameter.
        foreach (var store in fill.Stores)
        {
            // A store that converts or widens the value is no longer a plain copy.
            if (store.NumericConversion != null || store.WidthExtension != null)
                return false;

            // When the source is a local defined by a two-operand move, the move's source is
            // compared instead.
            object? address = store.Operands[1];
            if (address is LocalVariable local && definitions.TryGetValue(local, out var producer) &&
                producer.OpCode == OpCode.Move && producer.Operands.Count == 2)
                address = producer.Operands[1];

            if (!TryGetFrameStoreOffset(store, out var offset))
                return false;

            // A direct copy of the parameter into the fill's first slot passes.
            if (ReferenceEquals(address, fill.Source) && offset == fill.Offset)
                continue;

            // Otherwise the store must read the matching interior component through the parameter.
            var operand = address is FieldReference { Origin: { } origin } ? origin : address;
            // Example: for a fill at 0x20, a store to 0x28 must read [source+8] with a value size
            // equal to the store's recorded frame width.
            if (operand is not MemoryOperand memory ||
                memory.Base is not LocalVariable captured || !ReferenceEquals(captured, fill.Source) ||
                memory.Addend != offset - fill.Offset ||
                memory.ValueSize != method.FrameAccessWidths.GetValueOrDefault((store, 0)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Late variant for composed fills: only fills still intact in their original block and ending at the call that
    /// receives them as its instance receiver are claimed.
    /// </summary>
    internal static bool RunLateComposedFills(MethodAnalysisContext method, IReadOnlyList<ComposedFill> fills, ICollection<Instruction>? claimedFrameStores)
    {
        // With nothing to claim, the method reports no change.
        if (fills.Count == 0)
            return false;

        var definitions = BuildUniqueDefinitionMap(method.ControlFlowGraph!.Instructions);
        var discovered = new Dictionary<(int Offset, string TypeFullName), StackBuffer>();
        DiscoverCallBuffers(method, definitions, discovered, BuildSlotIndex(method));
        var lateFills = fills
            .Where(fill => LateReceiverFillIsIntact(method, fill))
            .ToList();
        return ClaimComposedFills(method, lateFills, discovered, definitions, claimedFrameStores);
    }

    private static bool LateReceiverFillIsIntact(MethodAnalysisContext method, ComposedFill fill)
    {
        var graph = method.ControlFlowGraph!;
        var block = graph.Blocks.SingleOrDefault(b => fill.Tiles.All(t => b.Instructions.Contains(t.Item1)));
        // The enclosing block must be the fill's original block, with a terminator and original
        // order recorded.
        if (block == null || fill.Tiles.Count == 0 || block != fill.OriginalBlock || fill.Terminator == null || fill.OriginalOrder == null ||
            !fill.Tiles.OrderBy(t => block.Instructions.IndexOf(t.Item1)).Select(t => t.Item1).SequenceEqual(fill.OriginalOrder))
            return false; // the tiles must still sit in their original block and order

        // Each tile must still be a two-operand move into the stack slot at fill offset plus tile
        // offset, with its recorded width.
        foreach (var (store, offset, width) in fill.Tiles)
        {
            if (store.OpCode != OpCode.Move || store.Operands.Count != 2 ||
                store.Destination is not LocalVariable destination ||
                !TryGetStackOffset(destination, out var storeOffset) || storeOffset != fill.Offset + offset ||
                method.FrameAccessWidths.GetValueOrDefault((store, 0)) != width)
                return false;
        }

        var contiguous = fill.Tiles.Min(tile => block.Instructions.IndexOf(tile.Item1));
        var last = fill.Tiles.Max(tile => block.Instructions.IndexOf(tile.Item1));
        // Scans from the first tile to the end of the block. Tiles and nops are passed over until
        // the first call settles the result.
        for (var i = contiguous; i < block.Instructions.Count; i++)
        {
            var row = block.Instructions[i];
            if (fill.Tiles.Any(tile => tile.Item1 == row) || row.OpCode == OpCode.Nop)
                continue;
            // The first call reached must be the recorded terminator, come after the last tile,
            // and take the buffer as its instance receiver.
            if (row.IsCall)
                return row == fill.Terminator && i > last && FillsInstanceReceiver(row, graph, fill.Offset, fill.Size, method.AppContext.Binary.PointerSizeBytes);
            // Any other row must be a plain move into a local that takes no address.
            if (row.OpCode != OpCode.Move || row.Operands.Count != 2 || row.NumericConversion != null ||
                row.Destination is not LocalVariable destination || row.Operands[1] is AddressOfOperand)
                return false;
            // A foreign store into the buffer, or one of unknown width, kills the read.
            if (!TryGetStackOffset(destination, out var offset))
                continue;
            var width = method.FrameAccessWidths.GetValueOrDefault((row, 0));
            // Offsets are widened to long before adding. Example: a fill at 0x10 of size 16 covers
            // [0x10, 0x20). A store at 0x18 of width 8 overlaps it and rejects the fill, while one
            // at 0x20 does not.
            if (width <= 0 || offset < (long)fill.Offset + fill.Size && fill.Offset < (long)offset + width)
                return false;
        }

        return false; // no terminator before end of block
    }

    /// <summary>
    /// Forwards with an empty list of composed fills.
    /// </summary>
    public static bool Run(MethodAnalysisContext method, IReadOnlyList<FrameFill> frameFills, IReadOnlyList<TiledSlotRegion> tiledRegions, ICollection<Instruction>? claimedFrameStores)
    {
        return Run(method, frameFills, tiledRegions, Array.Empty<ComposedFill>(), claimedFrameStores);
    }
}
