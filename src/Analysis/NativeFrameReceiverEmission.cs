/*
 * Rewrites a by-value struct receiver that a 64-bit PE x86 method copies through its native stack
 * frame before a call, turning the copied stack slots into one typed aggregate local. Run picks
 * Call rows whose metadata and receiver operands have single plain definitions. It disassembles
 * the method's own unwind-bounded native range and asks NativeFrameReceiverSetupProof and
 * NativeFrameReceiverCopyProof to prove the setup and the tiled copy. For each proven copy it
 * retains the rows involved and runs WriteBarrierRecovery, then hands off to Rewrite. Rewrite
 * returns false before touching the graph unless every field, alias and address use is proven;
 * otherwise it inserts binds or a factory call, turns the copy rows into Nops and rebuilds use-def
 * lists.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Stateless; all state lives in the MethodAnalysisContext and its control flow graph, which Run
/// and Rewrite mutate in place.
/// </summary>
internal static class NativeFrameReceiverEmission
{
    /// <summary>
    /// Returns true when any call in the method was rewritten, or when WriteBarrierRecovery
    /// reported a change while a proven copy was being processed.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // The pass only applies when aggregate value modelling is on, a graph exists, and the
        // binary is a 64-bit PE disassembled as x86; anything else returns false with nothing
        // changed.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) ||
            method.ControlFlowGraph is not { } graph ||
            method.AppContext.Binary is not PE { is32Bit: false } ||
            method.AppContext.InstructionSet is not X86InstructionSet)
        {
            return false;
        }

        // Only locals with exactly one defining row are kept, so a TryGetValue on a multiply
        // defined local fails and its call is skipped rather than traced through an ambiguous
        // definition.
        Dictionary<LocalVariable, Instruction> definitions = graph.Instructions
            .Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // A candidate call needs at least four operands. Operand 2 must be a local defined by a
        // move of the address of a local. Operand 3 must be a local defined by a move of either a
        // concrete generic method context or an 8-byte constant memory operand.
        Instruction[] calls = graph.Instructions.Where(r =>
            r.OpCode == OpCode.Call &&
            r.Operands.Count > 3 &&
            r.Operands[2] is LocalVariable metadataAddress &&
            definitions.TryGetValue(metadataAddress, out Instruction? metadataAssignment) &&
            metadataAssignment.OpCode == OpCode.Move &&
            metadataAssignment.Operands[1] is AddressOfOperand { Value: LocalVariable } &&
            r.Operands[3] is LocalVariable receiverAddress &&
            definitions.TryGetValue(receiverAddress, out Instruction? receiverAssignment) &&
            receiverAssignment.OpCode == OpCode.Move &&
            (receiverAssignment.Operands[1] is ConcreteGenericMethodAnalysisContext ||
            (receiverAssignment.Operands[1] is MemoryOperand { IsConstant: true } receiver &&
             receiver.ValueSize == 8))).ToArray();
        // The unwind range must start exactly at the method pointer, be non-empty, fit in an int
        // for slicing, be backed by file data and map to a raw file offset; otherwise the native
        // bytes cannot be read and the method is left alone.
        if (calls.Length == 0 ||
            !Cpp2IL.Core.Utils.NativeUnwindFunctionOwnership.TryGetRange(
                method.AppContext.Binary, method.UnderlyingPointer, out ulong functionStart, out ulong functionEnd) ||
            functionStart != method.UnderlyingPointer ||
            functionEnd <= functionStart ||
            functionEnd - functionStart > int.MaxValue ||
            !method.AppContext.Binary.IsFileBackedData(functionStart, (int)(functionEnd - functionStart)) ||
            !method.AppContext.Binary.TryMapVirtualAddressToRaw(functionStart, out long functionRaw))
        {
            return false;
        }

        ReadOnlySpan<byte> rawBinary = method.AppContext.Binary.GetRawBinaryContent();
        // Disassembly runs over only this function's bytes, with functionStart as the base
        // address, so instruction IPs line up with the Address values of the graph's rows.
        Iced.Intel.Instruction[] native = X86Utils.Disassemble(
            rawBinary.Slice((int)functionRaw, (int)(functionEnd - functionStart)).ToArray(),
            functionStart,
            false).ToArray();
        bool changed = false;
        foreach (Instruction call in calls)
        {
            // The target must be an instance method with no parameters on a fully instantiated
            // value type. A concrete implementation registered at the setup's call target must be
            // a variant of that same base definition, and the type's inline size becomes the copy
            // extent.
            if (NativeFrameReceiverSetupProof.Match(native, call.Address) is { } setup &&
                MetadataResolver.ResolveMethodMetadataSlot(method, setup.MetadataSlot) is
                    ConcreteGenericMethodAnalysisContext
                    {
                        IsStatic: false,
                        Parameters.Count: 0,
                        IsPartialInstantiation: false,
                        DeclaringType.IsValueType: true
                    } target &&
                method.AppContext.Binary.ConcreteGenericImplementationsByAddress.TryGetValue(
                    setup.Target, out var implementations) &&
                implementations.Any(i => i.GenericVariantPtr == setup.Target &&
                                         ReferenceEquals(i.BaseMethod, target.BaseMethodContext.Definition)) &&
                GenericFieldLayout.Get(target.DeclaringType) is { WidthsAreStoodIn: false } layout &&
                GenericFieldLayout.TryGetInlineSizeAndAlignment(
                    target.DeclaringType, 8, 0, false, out int extent, out _))
            {
                // Native instructions before the call are walked nearest-first, so the copy proven
                // closest to the call is the one used.
                foreach (Iced.Intel.Instruction candidate in native.TakeWhile(n => n.IP < call.Address).Reverse())
                {
                    if (NativeFrameReceiverCopyProof.Match(
                            native, candidate.IP, setup.Frame, setup.Offset, extent) is { } copy)
                    {
                        // Every load and store IP of the proven tiles, used below to keep those
                        // rows alive during write barrier recovery.
                        HashSet<ulong> copyAddresses = copy.Tiles
                            .SelectMany(t => new[] { t.Load.IP, t.Store.IP })
                            .ToHashSet();
                        // Finds the graph row at the first tile's native load whose source operand
                        // was accessed with the tile's width, and takes that source local as the
                        // copy's stack base.
                        LocalVariable? sourceBase = graph.Instructions.FirstOrDefault(r =>
                            r.Address == copy.Tiles[0].Load.IP &&
                            r.Operands is [LocalVariable, LocalVariable] &&
                            method.FrameAccessWidths.GetValueOrDefault((r, 1)) == copy.Tiles[0].Width)
                            ?.Operands[1] as LocalVariable;
                        // Without a stack-resident source the copy cannot be tied to frame slots,
                        // so this call is abandoned without trying further candidates.
                        if (sourceBase is null ||
                            !ValueTypeStackBufferRecovery.TryGetStackOffset(sourceBase, out int raw))
                        {
                            break;
                        }

                        // Rebases to the start of the copy: a first tile at offset 8 read from
                        // stack offset 0x48 gives raw 0x40.
                        raw -= copy.Tiles[0].Offset;
                        // Keeps the copy rows and every row defining a stack local in [raw,
                        // raw+extent) while recovery runs; the long cast stops raw+extent from
                        // overflowing, and the retention ends with this block.
                        using var retain = graph.RetainForRecovery(graph.Instructions
                            .Where(r => copyAddresses.Contains(r.Address) ||
                                        r.Destination is LocalVariable entryLocal &&
                                        ValueTypeStackBufferRecovery.TryGetStackOffset(entryLocal, out int offset) &&
                                        offset >= raw &&
                                        offset < (long)raw + extent)
                            .ToHashSet());
                        changed |= WriteBarrierRecovery.Run(method);
                        NativeAggregateFactoryContract.Proof? aggregateFactory =
                            NativeAggregateFactoryContract.Get(method, target.DeclaringType, layout.Fields);
                        if (Rewrite(method, target.DeclaringType, layout.Fields, copy, setup.ReceiverAddress,
                                aggregateFactory))
                            changed = true;
                        // Only the nearest proven copy is used for a call, whether or not Rewrite
                        // succeeded.
                        break;
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Every check runs before any mutation, so a false result leaves the graph and the method's
    /// locals unchanged.
    /// </summary>
    internal static bool Rewrite(MethodAnalysisContext method, TypeAnalysisContext type,
        IReadOnlyList<GenericFieldLayout.FieldPlacement> fields, NativeFrameReceiverCopyProof.Certificate copy,
        ulong address, NativeAggregateFactoryContract.Proof? factory = null)
    {
        // Always returns false. When the CPP2IL_FRAME_RECEIVER_PROBE variable is set, it appends
        // the method, receiver address and the calling line to the file that variable names, under
        // a lock so concurrent appends do not interleave.
        bool Refuse([CallerLineNumber] int line = 0)
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CPP2IL_FRAME_RECEIVER_PROBE")))
            {
                lock (typeof(NativeFrameReceiverEmission))
                    File.AppendAllText(
                        Environment.GetEnvironmentVariable("CPP2IL_FRAME_RECEIVER_PROBE")!,
                        $"{method.FullName} {address:X} refusal={line}\n");
            }

            return false;
        }
        ISILControlFlowGraph graph = method.ControlFlowGraph!;
        // Snapshot of the rows taken before any insertion, so the later scans see the pre-rewrite
        // graph.
        Instruction[] rows = [.. graph.Instructions];
        Dictionary<(Instruction, int), int> widths = method.FrameAccessWidths;
        DominatorInfo dominators = DominatorInfo.ForDominanceQueries(graph);

        // Ordering test: true when from's block dominates to's block, or both share a block and
        // from comes strictly earlier; a row is never feasible after itself.
        bool Feasible(Instruction from, Instruction to)
        {
            Block? fromBlock = graph.FindBlockByInstruction(from);
            Block? toBlock = graph.FindBlockByInstruction(to);
            if (fromBlock is null || toBlock is null)
                return false;
            if (!ReferenceEquals(fromBlock, toBlock))
                return dominators.Dominates(fromBlock, toBlock);
            return fromBlock.Instructions.IndexOf(from) < fromBlock.Instructions.IndexOf(to);
        }

        // A row is non-escaping only if it is a move into a local whose value, followed through
        // plain Move or Convert copies to a fixed point, is never read in any other way; any other
        // read counts as an escape.
        bool Escapes(Instruction take)
        {
            if (take.OpCode != OpCode.Move || take.Destination is not LocalVariable loaded)
                return true;

            HashSet<LocalVariable> aliases = [loaded];
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (Instruction use in rows.Where(r => r.OpCode != OpCode.Nop && !ReferenceEquals(r, take)))
                {
                    if (!aliases.Any(v => FrameReturnCopyRecovery.ReadsValue(use, v)))
                        continue;
                    if (use.OpCode is OpCode.Move or OpCode.Convert &&
                        use.NumericConversion is null && use.WidthExtension is null &&
                        use.Destination is LocalVariable alias)
                        grew |= aliases.Add(alias);
                    else
                        return true;
                }
            }

            return false;
        }

        List<(Instruction Load, Instruction Store, NativeFrameReceiverCopyProof.Tile Tile)> tileRows = [];
        foreach (NativeFrameReceiverCopyProof.Tile tile in copy.Tiles)
        {
            // Each tile must match exactly one plain Move load and one plain Move store at its
            // native IPs with the tile's width. The load's destination must be the store's source,
            // and both must sit in the same block.
            Instruction[] loads = rows.Where(r =>
                r.Address == tile.Load.IP &&
                r.OpCode == OpCode.Move &&
                r.NumericConversion is null &&
                r.WidthExtension is null &&
                r.Operands is [LocalVariable, LocalVariable] &&
                widths.GetValueOrDefault((r, 1)) == tile.Width).ToArray();
            Instruction[] stores = rows.Where(r =>
                r.Address == tile.Store.IP &&
                r.OpCode == OpCode.Move &&
                r.NumericConversion is null &&
                r.WidthExtension is null &&
                r.Operands is [LocalVariable, LocalVariable] &&
                widths.GetValueOrDefault((r, 0)) == tile.Width).ToArray();
            if (loads is not [{ } load] || stores is not [{ } store] ||
                load.Destination != store.Operands[1] ||
                graph.FindBlockByInstruction(load) != graph.FindBlockByInstruction(store))
            {
                return Refuse();
            }
            tileRows.Add((load, store, tile));
        }
        // Because the field sizes sum to the extent and no fields overlap, the fields exactly
        // cover the copy; for example, a 16-byte extent with 8-byte fields at 0 and 8 passes, and
        // each field must lie wholly inside one tile.
        if (tileRows.Count == 0 || fields.Count == 0 ||
            fields.Sum(f => (long)f.Size) != copy.Extent ||
            fields.Any(f => f.Size <= 0 || f.Offset < 0 || f.Offset > copy.Extent - f.Size) ||
            fields.Any(f => fields.Any(other => !Equals(f, other) && f.Offset < other.Offset + other.Size && other.Offset < f.Offset + f.Size)) ||
            fields.Any(f => copy.Tiles.Count(t => f.Offset >= t.Offset &&
                                                 f.Offset + f.Size <= t.Offset + t.Width) != 1))
        {
            return Refuse();
        }

        Instruction first = tileRows[0].Load, last = tileRows[^1].Store;
        // Both ends of the first tile must be stack locals so their offsets can anchor the source
        // and destination buffers.
        if (!ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)first.Operands[1], out int source) ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)tileRows[0].Store.Destination!,
                out int destination))
        {
            return Refuse();
        }
        source -= tileRows[0].Tile.Offset;
        destination -= tileRows[0].Tile.Offset; // restore copy base (mirror source)
        // Every tile must read source+offset and write destination+offset, proving one contiguous
        // copy rather than scattered moves.
        if (tileRows.Any(t => {
                if (!ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)t.Load.Operands[1], out int s) ||
                    s != source + t.Tile.Offset ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)t.Store.Destination!, out int d) ||
                    d != destination + t.Tile.Offset)
                    return true;
                return false;
            })) return Refuse();
        // Exactly one row at the receiver address must take the address of a local, and it must
        // run after the last store of the copy.
        Instruction? taken = rows.Where(r =>
            r.Address == address &&
            r.OpCode == OpCode.Move &&
            r.Operands is [LocalVariable, AddressOfOperand { Value: LocalVariable }]).ToArray() is [{ } candidate] ? candidate : null;
        if (taken is null || !Feasible(last, taken)) return Refuse();

        // The loaded temporaries of the copy; after the phi closure they include every phi result
        // fed by them.
        HashSet<LocalVariable> captured = tileRows.Select(t => (LocalVariable)t.Load.Destination!).ToHashSet();
        HashSet<Instruction> copying = tileRows.SelectMany(t => new[] { t.Load, t.Store }).ToHashSet();

        // Canonical SSA forms a phi in the successor where its raw values meet;
        // the materialized receiver must therefore carry a same-typed result.
        // Close over phi copies after the raw copy closure is established.
        bool phiGrew = true;
        while (phiGrew)
        {
            phiGrew = false;
            foreach (Instruction phi in rows.Where(r => r.OpCode == OpCode.Phi && r.Destination is LocalVariable))
            {
                if (captured.Any(v => phi.Sources.Any(o => ReferenceEquals(o, v))))
                    phiGrew |= captured.Add((LocalVariable)phi.Destination!);
            }
        }

        // The copied raw values may only flow into their own stores or phis; any other reader
        // means removing the copy would lose a value.
        if (rows.Where(r => !copying.Contains(r) && r.OpCode != OpCode.Phi)
                .Any(r => captured.Any(v => FrameReturnCopyRecovery.ReadsValue(r, v))))
        {
            return Refuse();
        }

        // Each getter consumes one independently proved copy tile. Recover
        // that value in its consuming block and store it into the corresponding
        // aggregate field. Do not follow values through MOVE or numeric
        // conversion: object reference loads and float/double reinterpretation
        // are real producers, not aliases of the raw widened slot.
        List<(GenericFieldLayout.FieldPlacement Field, LocalVariable Value, Instruction Load, Instruction Store)> bindings = [];
        // A single named storage shared by all read requests, so FrameHomeVersions treats the
        // source buffer as one memory home.
        MemoryStorage frame = new("entry-frame");
        (GenericFieldLayout.FieldPlacement Field, (Instruction Load, Instruction Store, NativeFrameReceiverCopyProof.Tile Tile) Owner, FrameHomeReadRequest Request)[] reads = fields.Select(field =>
        {
            // Single is safe here because the field checks above proved each field lies in exactly
            // one tile.
            var owner = tileRows.Single(t =>
                field.Offset >= t.Tile.Offset &&
                field.Offset + field.Size <= t.Tile.Offset + t.Tile.Width);
            // Asks for the value held at the field's source slot just before the owning tile's
            // load runs.
            return (field, owner, new FrameHomeReadRequest(
                owner.Load,
                new MemoryLocation(frame, source + field.Offset, field.Size),
                FrameHomeReadPosition.Before));
        }).ToArray();
        FrameHomeVersions versions = FrameHomeVersions.Build(
            graph, frame, widths, reads.Select(r => r.Request));
        foreach (var read in reads)
        {
            // The field's value must come from one unique store that writes exactly the field's
            // width starting at the store's own source offset 0.
            if (!versions.TryGetUniqueStore(read.Request, out FrameHomeStore store, 250000) ||
                store.SourceOffset != 0 ||
                store.Width != read.Field.Size ||
                store.Definition.Location.Width != read.Field.Size)
            {
                return Refuse();
            }

            // Only a plain, unconverted move into a local counts as the value producer, so that
            // local can be bound to the field directly.
            Instruction? definition = store.Definition.Producer;
            if (definition is null ||
                definition.OpCode != OpCode.Move ||
                definition.NumericConversion is not null ||
                definition.WidthExtension is not null ||
                definition.Destination is not LocalVariable value)
            {
                return Refuse();
            }
            // Refuses if some row between the producer and the load takes an address inside the
            // source buffer and that address escapes, since the slot could then be changed behind
            // the proven store.
            if (rows.Any(r => Feasible(definition, r) && Feasible(r, read.Owner.Load) &&
                    r.Operands.Any(o => o is AddressOfOperand { Value: LocalVariable addressed } &&
                                        ValueTypeStackBufferRecovery.TryGetStackOffset(addressed, out int at) &&
                                        at >= source && at < source + copy.Extent) &&
                    Escapes(r)))
                return Refuse();
            bindings.Add((read.Field, value, read.Owner.Load, read.Owner.Store));
        }

        // Runtime pointer seeding now owns reads of the scalar stack slots that
        // these proven copy tiles otherwise represent. Redirect all address
        // definitions to the temporary aggregate itself before binding it, and
        // prove that no surviving numeric use can observe a frame address.
        List<(Instruction Row, int Index, GenericFieldLayout.FieldPlacement? Field)> redirects = [];
        // Scans every surviving row for operands that name the destination buffer, either directly
        // or through an address-of.
        foreach (Instruction row in rows.Where(r => !copying.Contains(r) && r.OpCode != OpCode.Phi))
        {
            for (int i = 0; i < row.Operands.Count; i++)
            {
                object operand = row.Operands[i];
                LocalVariable? local = operand is AddressOfOperand { Value: LocalVariable addressed }
                    ? addressed
                    : operand as LocalVariable;
                if (local is null ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out int at) ||
                    at < destination || at >= destination + copy.Extent)
                    continue;

                // Any use of the destination that is not ordered after the whole copy could see a
                // partially written buffer.
                if (!Feasible(last, row)) return Refuse();
                if (operand is AddressOfOperand)
                {
                    // Only the buffer's base address can be redirected to the aggregate; an
                    // interior address has no matching operand.
                    if (at != destination) return Refuse();
                    redirects.Add((row, i, null));
                }
                else
                {
                    // A direct slot use must match exactly one field by offset and access width,
                    // and becomes a field reference.
                    if (fields.Where(f => f.Offset == at - destination &&
                                          f.Size == widths.GetValueOrDefault((row, i))).ToArray() is not [var field])
                        return Refuse();
                    redirects.Add((row, i, field));
                }
            }
        }

        // Unlike the single-definition map in Run, this keeps every definition, so aliasing is
        // checked across all of them.
        Dictionary<LocalVariable, Instruction[]> addressDefinitions = rows.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // True for the address of an untyped local outside the destination buffer, or for a local
        // any of whose definitions, via plain Move or Convert chains, reaches such an address;
        // visited stops cycles through phi-like loops.
        bool LocalOrEntryAlias(object? operand, HashSet<LocalVariable>? visited = null)
        {
            if (operand is AddressOfOperand { Value: LocalVariable local })
            {
                return local.Type is null && (
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out int offset) ||
                    offset < destination || offset >= destination + copy.Extent);
            }

            if (operand is not LocalVariable local2 || !(visited ??= []).Add(local2) ||
                !addressDefinitions.TryGetValue(local2, out var defs)) return false;

            return defs.Any(definition =>
                definition.OpCode is OpCode.Move or OpCode.Convert &&
                definition.NumericConversion is null && definition.WidthExtension is null &&
                definition.Operands.Skip(1).Any(value => LocalOrEntryAlias(value, visited)));
        }

        // Address arithmetic has produced non-SSA carriers such as
        // `rdx = visible_pointer; rdx += constant`, so every numeric operand
        // family is inspected.
        if (rows.Where(r => NumericOperands(r.OpCode))
                .Any(row => row.Operands.Skip(1).Any(o => LocalOrEntryAlias(o))))
        {
            return Refuse();
        }

        // Without a factory proof there is no match. Otherwise the bindings give the per-field
        // values that NativeAggregateFactoryEmission must find built by a factory call reached
        // from the first load.
        NativeAggregateFactoryEmission.MatchResult? factoryResult =
            factory is null ? null : NativeAggregateFactoryEmission.Match(graph, factory,
                [.. bindings.Select(v => (v.Field.Offset, v.Field.Size, v.Value))],
                first,
                producer =>
                {
                    // An accepted producer must be an unconverted direct call whose resolved
                    // target equals its first operand and has at least one known method at that
                    // address.
                    if (producer.NumericConversion is not null || producer.WidthExtension is not null ||
                        producer.Operands[0] is not ulong target ||
                        !WriteBarrierRecovery.TryGetDirectCallTarget(method, producer, out ulong actual) ||
                        actual != target || !method.AppContext.MethodsByAddress.TryGetValue(target, out var candidates) ||
                        candidates.Count == 0)
                        return false;
                    // All methods at that address must be non-generic, declared on non-generic
                    // types, have no overrides, and return the factory's declaring type.
                    return candidates.All(original => original.Definition is not null &&
                        original.GenericParameters.Count == 0 &&
                        original.DeclaringType?.GenericParameters.Count == 0 &&
                        original.OverrideReturnType is null && original.OverrideAttributes is null &&
                        ReferenceValueProof.SameClosedType(
                            original.DefaultReturnType, factory!.Factory.DeclaringType));
                });
        // Without a factory the fields are written one by one, so each must be public and not
        // init-only.
        if (factoryResult is null)
        {
            const FieldAttributes visibilityMask = FieldAttributes.FieldAccessMask;
            if (fields.Any(f =>
                    (f.DefinitionField.Attributes & visibilityMask) != FieldAttributes.Public ||
                    (f.DefinitionField.Attributes & FieldAttributes.InitOnly) != 0))
                return Refuse();
        }

        // Refuses when the version data built earlier no longer reports itself current.
        if (!versions.IsCurrent) return Refuse();

        // The nominal local is named from the first load's address in hex, so each rewritten copy
        // in a method gets its own name.
        string nominalName = "frame_receiver_" + first.Address.ToString("X");
        LocalVariable nominal = new(nominalName, new Register(null, nominalName, -1), type)
        {
            TypeFromCallSignature = true
        };

        // For a generic instance type, the field is made concrete over that instance's arguments
        // so the reference carries the closed field type.
        FieldReference FieldOperand(GenericFieldLayout.FieldPlacement field) =>
            new(type is GenericInstanceTypeAnalysisContext generic
                    ? field.DefinitionField.MakeConcreteGenericField(generic.GenericArguments)
                    : field.DefinitionField,
                nominal, field.Offset)
            {
                NativeWidth = field.Size
            };

        method.Locals.Add(nominal);
        if (factoryResult is { } factoryMatch)
        {
            // The factory input local takes the factory's declaring type only when it has no type
            // yet.
            if (factoryMatch.Input is { Type: null } input) input.Type = factory!.Factory.DeclaringType;
            // The factory call writing into the nominal local is placed directly after the matched
            // site.
            Instruction materialized = new(factoryMatch.Site.Index, OpCode.Call,
                factory!.Factory, nominal, factoryMatch.Input)
            {
                Address = factoryMatch.Site.Address,
                ReturnBufferRecovered = true,
            };
            Block aggregateBlock = graph.FindBlockByInstruction(factoryMatch.Site)!;
            aggregateBlock.Instructions.Insert(
                aggregateBlock.Instructions.IndexOf(factoryMatch.Site) + 1, materialized);
        }
        else
        {
            // Each field gets its own local, bound at its load and stored into the aggregate field
            // at its store.
            foreach ((GenericFieldLayout.FieldPlacement field, LocalVariable value, Instruction load, Instruction store) in bindings)
            {
                LocalVariable recovered = new(nominalName + "_" + field.Offset, new Register(null, nominalName + "_" + field.Offset, -1), field.FieldType)
                {
                    TypeFromCallSignature = true
                };
                method.Locals.Add(recovered);
                Instruction bind = new(load.Index, OpCode.Move, recovered, value) { Address = load.Address, PreservesReadTiming = true };
                Instruction bindStore = new(store.Index, OpCode.Move, FieldOperand(field), recovered) { Address = store.Address };
                Block block = graph.FindBlockByInstruction(load)!;
                // Inserting before the load makes the bind read the value at the same point in
                // time the raw load did.
                block.Instructions.Insert(block.Instructions.IndexOf(load), bind);
                block = graph.FindBlockByInstruction(store)!;
                block.Instructions.Insert(block.Instructions.IndexOf(store), bindStore);
            }
        }
        // Both the loads and the stores of the copy become empty Nops, leaving the inserted binds
        // or factory call as the only writers.
        foreach (Instruction store in copying)
        {
            store.OpCode = OpCode.Nop;
            store.Operands.Clear();
        }

        foreach ((Instruction row, int index, GenericFieldLayout.FieldPlacement? field) in redirects)
        {
            // A field use becomes a typed field reference on the nominal local; a base address
            // becomes the nominal local's address.
            row.Operands[index] = field is { } placement ? FieldOperand(placement) : new AddressOfOperand(nominal);
            // A Move that now reads a field keeps its original read timing.
            if (index == 1 && field.HasValue && row.OpCode == OpCode.Move)
                row.PreservesReadTiming = true;
        }

        // Operands were replaced in place, so use-def lists are rebuilt for later passes.
        graph.BuildUseDefLists();
        return true;
    }

    /// <summary>
    /// Comparisons and arithmetic opcodes, whose operands are checked for frame addresses before
    /// the rewrite is allowed.
    /// </summary>
    private static bool NumericOperands(OpCode code) =>
        ComparisonBranchFusion.IsComparison(code) || code is OpCode.Add or OpCode.Subtract or OpCode.Multiply or
            OpCode.Divide or OpCode.Negate or OpCode.GetRemainder or OpCode.GetQuotient;
}
