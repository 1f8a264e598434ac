/*
 * Recognizes, in a 64-bit PE method, a value-type array element copied into a stack buffer as
 * several 4-, 8- or 16-byte tiles, passed by address to proven getter calls and then copied tile
 * by tile into a by-ref parameter that was zeroed first. It then rewrites that pattern as
 * whole-value moves. Run finds a candidate tile store and asks TryPlan to prove the whole pattern.
 * TryPlan builds a Plan only if every check passes. Apply then mutates the instructions in place:
 * the tile loads collapse into one element read, getters receive the address of a new local, and
 * the output copies and zeroing each fold into one move.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.PE;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Every helper works on a table of locals that have exactly one defining instruction, so only
/// single-assignment chains are followed.
/// </summary>
internal static class IndexedFrameCopyRecovery
{
    internal static void Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries are handled, and a method without a control-flow graph is
        // skipped.
        if (method.ControlFlowGraph is not { } graph || method.AppContext.Binary is not PE { is32Bit: false })
            return;
        var definitions = Definitions(graph);

        // Infers a static type for an operand, or returns null. The depth cap of 12 stops it from
        // chasing long or cyclic definition chains.
        TypeAnalysisContext? TypeOf(object value, int depth = 0)
        {
            if (depth > 12)
                return null;
            if (value is LocalVariable local)
            {
                if (local.IsThis)
                    return method.DeclaringType;
                if (local.ParameterIndex >= 0 && local.ParameterIndex < method.Parameters.Count)
                    return method.Parameters[local.ParameterIndex].ParameterType;
                if (local.Type != null)
                    return local.Type;
                // A local with no parameter slot and no declared type takes the type of its single
                // plain move's source.
                return definitions.TryGetValue(local, out var def) && Plain(def) ? TypeOf(def.Operands[1], depth + 1) : null;
            }

            if (value is FieldReference { Field: { OverrideFieldType: null, OverrideOffset: null } field })
                return field.DefaultFieldType;

            // An 8-byte read at a fixed addend from a reference-type base resolves to a field only
            // when exactly one instance field sits at that offset. Take(2) is enough to tell
            // whether there is one field or several.
            if (value is MemoryOperand { Base: { } baseValue, Index: null, ValueSize: 8 } memory &&
                TypeOf(baseValue, depth + 1) is { IsValueType: false } owner)
            {
                var fields = owner.Fields.Where(f => !f.IsStatic && f.Offset == memory.Addend).Take(2).ToArray();
                if (fields.Length == 1 && fields[0].OverrideOffset == null && fields[0].OverrideFieldType == null)
                    return fields[0].DefaultFieldType;
            }

            return null;
        }

        // Byte offset of element zero inside an array object. Sources must have this addend, so
        // they address the first byte of an element.
        var firstItem = (int)Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary);
        // Iterates over a snapshot because Apply rewrites instruction operands. After the first
        // successful rewrite the method returns, so at most one pattern is rewritten per run.
        foreach (var store in graph.Instructions.ToArray())
        {
            // A cheap prefilter: the store must write a frame slot, and its value, or the slot
            // itself when the value is not a local, must come from a memory read that has a local
            // index. TryPlan then does the full proof.
            if (!Plain(store) || store.Destination is not LocalVariable slot ||
                !Offset(slot, out _) || !definitions.TryGetValue(store.Operands[1] as LocalVariable ?? slot, out var load) || !Plain(load) ||
                load.Operands[1] is not MemoryOperand { Index: LocalVariable } ||
                !TryPlan(graph, store, method.FrameAccessWidths, TypeOf,
                    type => ObjectFieldZeroRecovery.ExactSize(type, method) ?? 0,
                    (call, type, extent) => ProveGetter(method, call, type, extent), firstItem,
                    out var plan, out _))
                continue;

            Apply(plan!, method);
            return;
        }
    }

    /// <summary>
    /// Proves the whole pattern that starts at firstStore and fills plan. reason names the last
    /// check reached, so a failure can be traced to a stage. Type inference, exact size and getter
    /// proof come in as delegates.
    /// </summary>
    internal static bool TryPlan(ISILControlFlowGraph graph, Instruction firstStore,
        IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths,
        Func<object, int, TypeAnalysisContext?> typeOf, Func<TypeAnalysisContext, int> exactSize,
        Func<Instruction, TypeAnalysisContext, int, MethodAnalysisContext?> getter, int firstItem,
        out Plan? plan, out string reason)
    {
        plan = null;
        reason = "candidate";
        var definitions = Definitions(graph);
        // The first store fixes the buffer start offset. Its value must trace back to an array
        // element read, and Canonical makes the array its base.
        if (!Plain(firstStore) || firstStore.Destination is not LocalVariable firstSlot ||
            !Offset(firstSlot, out var start) || !Read(firstStore.Operands[1], definitions, out var firstLoad, out var firstInput) ||
            !Canonical(firstInput, typeOf, out var source, out var arrayType))
            return false;

        var elementType = arrayType!.ElementType;
        var size = exactSize(elementType);
        reason = "layout";
        // Only non-generic, non-enum value types larger than 16 bytes and at most 1024 bytes
        // qualify, and the first read must start at the element's first byte.
        if (!elementType.IsValueType || elementType.IsEnumType || elementType is WrappedTypeAnalysisContext
            || elementType is GenericParameterTypeAnalysisContext || elementType.GenericParameters.Count != 0
            || size is <= 16 or > 1024 || source.Addend != firstItem)
            return false;

        if (graph.FindBlockByInstruction(firstStore) is not { } block ||
            graph.FindBlockByInstruction(firstLoad!) != block)
            return false;

        // tiles collects the buffer writes in block order. extent is the count of contiguous bytes
        // covered so far from the buffer start.
        var tiles = new List<Tile>();
        var extent = 0;
        // Scans the rest of the block for stores into the buffer range. Stores to other frame
        // slots are skipped.
        foreach (var row in block.Instructions.Skip(block.Instructions.IndexOf(firstStore)))
        {
            if (!Plain(row) || row.Destination is not LocalVariable slotLocal || !Offset(slotLocal, out var tileOffset) ||
                tileOffset < start || tileOffset >= start + size)
                continue;

            reason = $"tile-{row.Address:X}-{tileOffset - start}";
            // Each tile must read the same array element through the same base, index and scale.
            // Its byte offset in the element must equal its offset in the buffer, and its width
            // must be 4, 8 or 16 and match the store width. Its load must appear earlier in the
            // same block.
            if (!Read(row.Operands[1], definitions, out var load, out var input) || !Canonical(input, typeOf, out var tileSource, out var tileArray) || !ReferenceEquals(tileArray?.ElementType, elementType) ||
                !Equals(tileSource.Base, source.Base) || !Equals(tileSource.Index, source.Index) || tileSource.Scale != source.Scale ||
                tileSource.Addend - firstItem != tileOffset - start || widths.GetValueOrDefault((row, 0)) != tileSource.ValueSize ||
                tileSource.ValueSize is not (4 or 8 or 16) || graph.FindBlockByInstruction(load!) != block ||
                block.Instructions.IndexOf(load!) >= block.Instructions.IndexOf(row))
                return false;

            var tile = new Tile(row, load!, slotLocal, tileSource, tileOffset - start, tileSource.ValueSize);
            // A tile that starts inside bytes already covered is allowed only as a recovered lane
            // of an earlier tile that contains it and comes from the same native store and load
            // addresses. Otherwise tiles must follow each other without a gap. For example, with
            // size 24: 16 at 0, then 8 at 16.
            if (tile.Offset < extent)
            {
                if (!input.IsRecoveredLane ||
                    !tiles.Any(t => t.Offset <= tile.Offset && t.Offset + t.Width >= tile.Offset + tile.Width &&
                        t.Store.Address == row.Address && t.Load.Address == load!.Address))
                    return false;
            }
            else if (tile.Offset != extent || extent + tile.Width > size)
                return false;
            else extent += tile.Width;
            tiles.Add(tile);
            // Stops at full coverage, so stores after the buffer is complete are not treated as
            // tiles.
            if (extent == size) break;
        }

        reason = "extent";
        if (extent != size || tiles.Count < 2)
            return false;

        // The capture window runs from the earliest tile load to the last tile store. Inside it
        // only nops and plain moves to locals may appear, and nothing may overwrite the source
        // base or index, so one element read can stand in for all tiles.
        var firstIndex = tiles.Min(t => block.Instructions.IndexOf(t.Load));
        var lastIndex = block.Instructions.IndexOf(tiles[^1].Store);
        reason = "capture-interference";
        if (firstIndex < 0 || firstIndex >= lastIndex ||
            block.Instructions.Skip(firstIndex).Take(lastIndex - firstIndex + 1)
                .Any(row => row.OpCode != OpCode.Nop && (!Plain(row) || row.Destination is not LocalVariable)))
            return false;
        if (block.Instructions.Skip(firstIndex).Take(lastIndex - firstIndex + 1)
                .Any(row => Equals(row.Destination, source.Base) || Equals(row.Destination, source.Index)))
            return false;
        reason = "index";
        if (source.Index is not LocalVariable index)
            return false;

        var index_normalized = source;
        // When the scale is not the element size, the index is rewritten to element units by
        // ArrayPointerRecovery. The result must then have scale equal to size and the first-item
        // addend.
        if (source.Scale != size && (!ArrayPointerRecovery.TryNormalizeIndex(source, index, size,
                Math.Max(1, source.Scale), definitions, graph, out index_normalized)))
            return false;

        if (index_normalized.Addend != firstItem ||
            index_normalized.Scale != size ||
            block.Instructions.Skip(firstIndex).Take(lastIndex - firstIndex + 1).Any(row => Equals(row.Destination, index_normalized.Index)))
            return false;

        reason = "closed-graph";
        // Dominance is only computed when no block links to a block outside the graph.
        if (graph.Blocks.Any(b => ((b.Successors.Any(s => !graph.Blocks.Contains(s))) || (b.Predecessors.Any(p => !graph.Blocks.Contains(p))))))
            return false;
        var dominators = DominatorInfo.ForDominanceQueries(graph);

        // Orders two instructions by dominance across blocks and by position within one block. It
        // returns false when either instruction has no block.
        bool Precedes(Instruction left, Instruction right)
        {
            if (graph.FindBlockByInstruction(left) is not { } leftBlock || graph.FindBlockByInstruction(right) is not { } rightBlock)
                return false;
            return leftBlock != rightBlock
                ? dominators.Dominates(leftBlock, rightBlock)
                : leftBlock.Instructions.IndexOf(left) < leftBlock.Instructions.IndexOf(right);
        }

        // The element index must be a parameter, or be defined once before the first load, so its
        // value is fixed when the single read happens.
        if (index_normalized.Index is not LocalVariable normalizedIndex || (normalizedIndex.ParameterIndex < 0 && !(definitions.TryGetValue(normalizedIndex, out var indexDef) && Precedes(indexDef, firstLoad!))))
            return false;

        var getters = new List<Getter>();
        // A getter is any call whose third operand is the address of the buffer start. Each one
        // must follow the last tile store and pass the getter proof, and at least one is required.
        foreach (var row in graph.Instructions.Where(i => i.OpCode == OpCode.Call && i.Operands.Count >= 3))
        {
            if (Resolve(row.Operands[2], definitions) is not AddressOfOperand { Value: LocalVariable local } ||
                !Offset(local, out var localOffset) || localOffset != start)
                continue;
            reason = "getter";
            if (!Precedes(tiles[^1].Store, row) ||
                getter(row, elementType, size) is not { } target)
                return false;

            getters.Add(new Getter(row, target));
        }

        reason = "no-getter";
        if (getters.Count == 0)
            return false;

        var copies = new List<(Instruction Store, LocalVariable Pointer, int Offset, int Width)>();
        foreach (var row in graph.Instructions)
        {
            // Output copies are plain memory stores whose value resolves, stopping at frame slots,
            // to a buffer slot.
            if (!Plain(row) || row.Operands[0] is not MemoryOperand { Base: { } outputBase, Index: null } outputMemory ||
                Resolve(row.Operands[1], definitions, true) is not LocalVariable slotValue ||
                !Offset(slotValue, out var outputOffset) || outputOffset < start || outputOffset >= start + size)
                continue;
            reason = "output";

            // The destination must be a by-ref parameter of the element type. Its addend must
            // mirror the slot's offset in the buffer, and the store must come after the last tile
            // store.
            if (Resolve(outputBase, definitions) is not LocalVariable pointer ||
                pointer.ParameterIndex < 0 || typeOf(pointer, 0) is not ByRefTypeAnalysisContext { ElementType: var pointed } ||
                !ReferenceEquals(pointed, elementType) ||
                outputMemory.Addend != outputOffset - start ||
                outputMemory.ValueSize is not (4 or 8 or 16) ||
                !Precedes(tiles[^1].Store, row))
                return false;

            var all = row.Operands[1];
            var seen = new HashSet<LocalVariable>();
            var width = 0;
            // Walks back through intermediate non-frame locals. width ends as the width recorded
            // for the last move's source. A store that names the slot directly leaves width at 0
            // and is rejected.
            while (all is LocalVariable local && !Offset(local, out _) && seen.Add(local) && definitions.TryGetValue(local, out var def) && Plain(def))
            {
                width = widths.GetValueOrDefault((def, 1));
                all = def.Operands[1];
            }

            if (!ReferenceEquals(all, slotValue) || width != outputMemory.ValueSize)
                return false;

            copies.Add((row, pointer, (int)outputMemory.Addend, outputMemory.ValueSize));
        }

        reason = "output-extent";
        // At least two copies through one pointer must cover the element exactly once.
        if (copies.Count < 2 || copies.Any(c => !ReferenceEquals(c.Pointer, copies[0].Pointer)) ||
            !ExactCover(copies.Select(c => (c.Store, c.Offset, c.Width)).ToList(), size))
            return false;

        // The pointer must never be reassigned, and all copies must sit in one block. In the span
        // between them only nops or plain moves of transport values to locals may appear.
        if (graph.Instructions.Any(row => row.Destination == copies[0].Pointer))
            return false;
        var outputBlock = graph.FindBlockByInstruction(copies[0].Store);
        if (copies.Any(c => graph.FindBlockByInstruction(c.Store) != outputBlock))
            return false;

        var firstCopy = outputBlock!.Instructions.IndexOf(copies[0].Store);
        var lastCopy = outputBlock.Instructions.IndexOf(copies[^1].Store);
        reason = "output-observer";
        if (lastCopy <= firstCopy ||
            outputBlock.Instructions.Skip(firstCopy).Take(lastCopy - firstCopy + 1)
                .Any(row => !copies.Any(c => c.Store == row) && row.OpCode != OpCode.Nop && (!Plain(row) || row.Destination is not LocalVariable || !TransportValue(row.Operands[1]))))
            return false;

        // Collects every block from which a getter call or output copy can be reached going
        // backwards, stopping at the tile block. These are the blocks where the buffer must stay
        // intact.
        var transport = getters.Select(g => g.Call).Concat(copies.Select(c => c.Store)).ToHashSet();
        var liveBlocks = new HashSet<Block>();
        foreach (var store in transport)
        {
            var pending = new Stack<Block>();
            pending.Push(graph.FindBlockByInstruction(store)!);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!liveBlocks.Add(current) || current == block)
                    continue;

                foreach (var predecessor in current.Predecessors)
                    pending.Push(predecessor);
            }
        }

        reason = "lifetime";
        // The tile block must dominate every such block. In those blocks after the capture window,
        // any other call, any write overlapping the buffer bytes, or any other memory store
        // rejects the plan.
        if (liveBlocks.Any(b => b != block && !dominators.Dominates(block, b)))
            return false;

        foreach (var live in liveBlocks)
            foreach (var row in live.Instructions)
                if ((live != block || live.Instructions.IndexOf(row) > lastIndex) && ((row.IsCall && getters.All(g => g.Call != row)) ||
                    (Plain(row) && row.Destination is LocalVariable dead && Offset(dead, out var deadOffset) &&
                     deadOffset < start + size && deadOffset + widths.GetValueOrDefault((row, 0)) > start) || (row.Destination is MemoryOperand && copies.All(c => c.Store != row))))
                    return false;

        // slotValues starts with every local at a buffer offset, plus the tile load destinations.
        var slotValues = graph.Instructions.SelectMany(row =>
            row.Operands.SelectMany(Locals))
            .Where(l => Offset(l, out var offset) && offset >= start && offset < start + size).ToHashSet();
        foreach (var tile in tiles)
            if (tile.Load.Destination is LocalVariable destination)
                slotValues.Add(destination);
        var stores = tiles.Select(t => t.Store).ToHashSet();
        var changed = true;
        reason = "scratch-consumer";
        // Repeats until no new local is added. Any remaining reader of a buffer value must be a
        // plain move of a local or address to a local, or a phi. Its destination joins slotValues
        // and the instruction joins stores, which Apply turns into nops.
        while (changed)
        {
            changed = false;
            foreach (var row in graph.Instructions)
            {
                if (row.OpCode == OpCode.Nop || transport.Contains(row) || stores.Contains(row) ||
                    !row.Operands.Skip((row.IsAssignment || row.OpCode == OpCode.Phi) && row.Destination is LocalVariable ? 1 : 0).SelectMany(Locals).Any(slotValues.Contains))
                    continue;

                if ((!Plain(row) && row.OpCode != OpCode.Phi) || row.Destination is not LocalVariable destination ||
                    (Plain(row) && row.Operands[1] is not (LocalVariable or AddressOfOperand)))
                    return false;

                stores.Add(row);
                changed |= slotValues.Add(destination);
            }
        }

        // The output must have been zeroed before the first tile load. Every other plain store
        // through the same pointer must write integer zero at a non-negative offset.
        var zeros = new List<(Instruction Instruction, int Offset, int Width)>();
        var zeroPointer = copies[0].Pointer;
        foreach (var row in graph.Instructions)
        {
            if (!Plain(row) || row.Operands[0] is not MemoryOperand { Base: { } zeroBase, Index: null } zeroMemory || Resolve(zeroBase, definitions) != zeroPointer || copies.Any(c => c.Store == row))
                continue;
            reason = "output-initializer";
            if (!IsZero(Resolve(row.Operands[1], definitions)) || !Precedes(row, firstLoad!)
                || zeroMemory.Addend is < 0 or > int.MaxValue)
                return false;
            zeros.Add((row, (int)zeroMemory.Addend, zeroMemory.ValueSize));
        }

        reason = "zero-extent";
        // The zero stores must cover the element exactly and all sit in one block.
        if (!ExactCover(zeros, size) || zeros.Select(z => graph.FindBlockByInstruction(z.Instruction)).Distinct().Count() != 1)
            return false;

        var zeroBlock = graph.FindBlockByInstruction(zeros[0].Instruction)!;
        var firstZero = zeroBlock.Instructions.IndexOf(zeros[0].Instruction);
        var lastZero = zeroBlock.Instructions.IndexOf(zeros[^1].Instruction);
        reason = "zero-observer";
        // Between zero stores only nops and plain moves to locals may appear. A memory source
        // there must read through a value-type parameter; any other source must be a transport
        // value.
        foreach (var row in zeroBlock.Instructions.Skip(firstZero).Take(lastZero - firstZero + 1))
            if (!zeros.Any(z => z.Instruction == row) && row.OpCode != OpCode.Nop &&
                (!Plain(row) || row.Destination is not LocalVariable ||
                 (row.Operands[1] is MemoryOperand zeroSource
                     ? zeroSource.Base is not { } target || Resolve(target, definitions) is not LocalVariable output ||
                       output.ParameterIndex < 0 || typeOf(output, 0) is not { IsValueType: true }
                     : !TransportValue(row.Operands[1]))))
                return false;

        // Transport receives stores, meaning the tile stores plus the scratch moves, not the
        // getter calls or copies.
        plan = new Plan(elementType, arrayType, index_normalized, tiles, getters,
            new Output(zeroPointer, copies.Select(c => c.Store).ToList(), zeros.Select(z => z.Instruction).ToList()), stores, size);
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Checks that tiles cover [0, size) exactly. Sorting by offset and then by descending width
    /// puts a containing tile before the lanes nested in it. A nested tile must have a wider parent
    /// at the same nonzero address. For example, 16 at 0 with 8 at 0 and 8 at 8 from one address
    /// covers 16.
    /// </summary>
    internal static bool ExactCover(List<(Instruction Instruction, int Offset, int Width)> tiles, int size)
    {
        var extent = 0;
        foreach (var tile in tiles.OrderBy(t => t.Offset).ThenByDescending(t => t.Width))
        {
            if (tile.Width is not (4 or 8 or 16) || tile.Offset < 0 || tile.Offset + tile.Width > size)
                return false;
            if (tile.Offset < extent)
            {
                if (!tiles.Any(parent => parent.Width > tile.Width && parent.Offset <= tile.Offset &&
                        parent.Offset + parent.Width >= tile.Offset + tile.Width && parent.Instruction.Address != 0 &&
                        parent.Instruction.Address == tile.Instruction.Address))
                    return false;
                continue;
            }
            // A gap or an overlap without a parent fails. The final extent must equal size.
            if (tile.Offset != extent)
                return false;
            extent += tile.Width;
        }

        return extent == size;
    }

    /// <summary>
    /// Accepts only a direct call to a fixed address whose result goes in xmm0. The proof is left
    /// to NativeReadOnlyFloatGetterProof.
    /// </summary>
    internal static MethodAnalysisContext? ProveGetter(MethodAnalysisContext site, Instruction call,
        TypeAnalysisContext type, int size)
    {
        if (call.Operands[0] is not ulong target ||
            call.Operands[1] is not LocalVariable { Register.Name: "xmm0" })
            return null;

        return NativeReadOnlyFloatGetterProof.Find(site, target, type, size);
    }

    private static void Apply(Plan plan, MethodAnalysisContext method)
    {
        // The new local holds the whole element. Its name uses the current local count to stay
        // distinct.
        var slot = new LocalVariable($"element_copy_{method.Locals.Count}",
            new Register(null, $"element_copy_{method.Locals.Count}", -1), plan.Type);
        method.Locals.Add(slot);
        // Turns every row in the list into a nop. The first row, in graph order, becomes a single
        // whole-value move of value through the output pointer, sized to the full element.
        void Fold(List<Instruction> rows, object value)
        {
            foreach (var row in rows)
            {
                row.OpCode = OpCode.Nop;
                row.Operands = [];
            }
            rows[0].OpCode = OpCode.Move;
            rows[0].Operands = [new MemoryOperand(plan.Output.Pointer, null, 0, 0, plan.Extent)
            { IsWholeValueCopy = true }, value];
        }
        // Tile stores, scratch moves and tile loads all become nops before the first tile load is
        // reused.
        foreach (var row in plan.Transport.Concat(plan.Tiles.Select(t => t.Load)).Distinct())
        {
            row.OpCode = OpCode.Nop;
            row.Operands = [];
        }

        // The first tile's load becomes the single read of the whole element into the new local.
        // The array base and the Int32 index get their types. PreservesReadTiming keeps the read
        // at that position.
        var load = plan.Tiles[0].Load;
        var source = plan.Source;
        source.ValueSize = plan.Extent;
        source.IsWholeValueCopy = true;
        ((LocalVariable)source.Base!).Type = plan.ArrayType;
        ((LocalVariable)source.Index!).Type = method.AppContext.SystemTypes.SystemInt32Type;
        load.OpCode = OpCode.Move;
        load.Operands = [slot, source];
        load.PreservesReadTiming = true;

        // Each getter now receives the new local's address. Its result register takes the proven
        // method's return type.
        foreach (var getter in plan.Getters)
        {
            var destination = (LocalVariable)getter.Call.Operands[1];
            destination.Type = getter.Target.ReturnType;
            getter.Call.Operands = [getter.Target, destination, new AddressOfOperand(slot)];
        }

        plan.Output.Pointer.Type = method.Parameters[plan.Output.Pointer.ParameterIndex].ParameterType;
        Fold(plan.Output.Copies, slot);
        // The zero stores collapse into one zero write of the element's full size.
        Fold(plan.Output.Zeros, 0ul);
    }

    /// <summary>
    /// Puts the array in the base position. An array-typed base needs a local index. An array-typed
    /// index with scale at most 1 swaps with a local base: [i + a*1] becomes [a + i*1].
    /// </summary>
    private static bool Canonical(MemoryOperand memory, Func<object, int, TypeAnalysisContext?> typeOf,
        out MemoryOperand canonical, out SzArrayTypeAnalysisContext? array)
    {
        canonical = memory;
        array = null;
        if (memory.Base is LocalVariable baseLocal && typeOf(baseLocal, 0) is SzArrayTypeAnalysisContext baseArray)
        {
            array = baseArray;
            return memory.Index is LocalVariable;
        }

        if (memory.Index is LocalVariable indexLocal &&
            typeOf(indexLocal, 0) is SzArrayTypeAnalysisContext indexArray &&
            memory.Scale <= 1 && memory.Base is LocalVariable)
        {
            canonical.Base = indexLocal;
            canonical.Index = memory.Base;
            canonical.Scale = 1;
            array = indexArray;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Follows single plain moves through locals to the first memory read. seen guards against
    /// cycles, and a non-local value stops the walk with false.
    /// </summary>
    private static bool Read(object value, Dictionary<LocalVariable, Instruction> defs,
        out Instruction? load, out MemoryOperand memory)
    {
        load = null;
        memory = default;
        var seen = new HashSet<LocalVariable>();
        while (value is LocalVariable local && seen.Add(local) && defs.TryGetValue(local, out var def) && Plain(def))
        {
            if (def.Operands[1] is MemoryOperand source)
            {
                load = def;
                memory = source;
                return true;
            }

            value = def.Operands[1];
        }

        return false;
    }

    /// <summary>
    /// A local assigned more than once is left out, so chains never pick one of several
    /// definitions.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> Definitions(ISILControlFlowGraph graph) =>
        graph.Instructions.Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

    /// <summary>
    /// Follows single plain moves to the underlying value. With stopFrame it halts at a frame-slot
    /// local, so buffer slots stay visible.
    /// </summary>
    private static object? Resolve(object? value, Dictionary<LocalVariable, Instruction> definitions, bool stopFrame = false)
    {
        var seen = new HashSet<LocalVariable>();
        while (value is LocalVariable local && (!stopFrame || !Offset(local, out _)) && seen.Add(local) &&
               definitions.TryGetValue(local, out var def) && Plain(def))
            value = def.Operands[1];
        return value;
    }

    /// <summary>
    /// A plain move is a two-operand Move with no conversion that would need to be spelled out.
    /// </summary>
    private static bool Plain(Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 && !row.CarriesASpellableConversion;

    /// <summary>
    /// Values that may move between locals without observing the buffer: locals, integer constants
    /// and addresses of locals.
    /// </summary>
    private static bool TransportValue(object? value) => value is LocalVariable or ulong or long or int || value is AddressOfOperand { Value: LocalVariable };
    private static bool Offset(LocalVariable local, out int offset) => ValueTypeStackBufferRecovery.TryGetStackOffset(local, out offset);

    private static bool IsZero(object? value) => value is ulong and 0 or long and 0 or int and 0;

    /// <summary>
    /// Yields every local nested in an operand, through address-of, memory base and index, and a
    /// field's parent or local. The identity set skips an object already seen.
    /// </summary>
    private static IEnumerable<LocalVariable> Locals(object? operand)
    {
        var pending = new Stack<object?>();
        pending.Push(operand);
        var seen = new HashSet<object?>(Identity.Instance);
        while (pending.Count > 0)
        {
            var value = pending.Pop();
            if (!seen.Add(value))
                continue;
            switch (value)
            {
                case LocalVariable local: yield return local; break;
                case AddressOfOperand address: pending.Push(address.Value); break;
                case MemoryOperand memory:
                    if (memory.Base != null) pending.Push(memory.Base); if (memory.Index != null) pending.Push(memory.Index); break;
                case FieldReference field:
                    if (field.Parent != null) pending.Push(field.Parent); else if (field.Local != null) pending.Push(field.Local); break;
            }
        }
    }

    /// <summary>
    /// Compares by reference and hashes by object identity, so operands that override equality
    /// still count as distinct objects.
    /// </summary>
    private sealed class Identity : IEqualityComparer<object?>
    {
        public static readonly Identity Instance = new();
        bool IEqualityComparer<object?>.Equals(object? left, object? right) => left == right;
        int IEqualityComparer<object?>.GetHashCode(object? value) => RuntimeHelpers.GetHashCode(value);
    }

    /// <summary>
    /// One buffer write: its store, the load that fed it, the frame slot, the element read, its
    /// offset from the buffer start and its width.
    /// </summary>
    internal sealed record Tile(Instruction Store, Instruction Load, LocalVariable Frame,
        MemoryOperand Source, int Offset, int Width);

    internal sealed record Getter(Instruction Call, MethodAnalysisContext Target);

    internal sealed record Output(LocalVariable Pointer, List<Instruction> Copies, List<Instruction> Zeros);

    /// <summary>
    /// Everything Apply needs. Extent is the element size in bytes, and Transport holds the
    /// instructions Apply turns into nops.
    /// </summary>
    internal sealed record Plan(TypeAnalysisContext Type, SzArrayTypeAnalysisContext ArrayType,
        MemoryOperand Source, List<Tile> Tiles, List<Getter> Getters, Output Output,
        HashSet<Instruction> Transport, int Extent);
}
