/*
 * Recovers a 16-byte value that a call returns through a hidden stack buffer on 64-bit x86 PE
 * binaries, and rewrites the reads of its two 8-byte halves as reads of the returned struct's
 * fields. Each candidate is a movq that copies the low lane of an XMM register into a general
 * register. Run traces that XMM value back through wide moves, phis and frame spills to seed loads
 * that read a call's buffer slot. It then checks the frame bias, field layout, reaching stores,
 * reloads and every consumer before it changes anything. Only a candidate that passes every check
 * has its calls retargeted to new return-buffer locals, its traced values cloned and its lane
 * reads replaced. HasExactMethodInfoLink and FreshNativeRegister check a call's argument setup
 * against the decoded native instructions.
 */
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Each check either proves a fact from the ISIL rows and their decoded native instructions, or
/// sets a reason string and drops the candidate. The graph is changed only on the accept path.
/// </summary>
internal static class NativeAggregateLaneRecovery
{
    /// <summary>
    /// One traced return buffer. It holds the call that writes the buffer, the wide load that reads
    /// it back, and the row that defines the pointer passed in RCX. It also holds the frame slot,
    /// the call's pointer and result locals, and the call's declared return type.
    /// </summary>
    private sealed record Seed(
        ISIL.Instruction Call,
        ISIL.Instruction Load,
        ISIL.Instruction Address,
        LocalVariable Slot,
        LocalVariable Pointer,
        LocalVariable NativeResult,
        TypeAnalysisContext Type);

    /// <summary>
    /// A 64-bit lane of a traced 16-byte value. Offset is 0 for the low half and 8 for the half
    /// that psrldq by 8 moves down.
    /// </summary>
    private sealed record View(LocalVariable Whole, int Offset);

    /// <summary>
    /// Only 64-bit PE x86 methods with a built control flow graph are tried; any other method
    /// returns false without being touched.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is not PE { is32Bit: false } ||
            method.AppContext.InstructionSet is not X86InstructionSet ||
            method.ControlFlowGraph is not { } graph)
            return false;

        // Keying native instructions by address lets each ISIL row be matched to the decoded
        // instruction at its Address.
        var native = X86Utils.Iterate(method).ToDictionary(i => i.IP);
        // The size callback gives a type's inline size, or 0 when the layout query fails.
        // targetLink demands the exact method-info argument pattern for each seed call. outputOnly
        // marks calls whose native return-write summary is 16.
        return Run(graph, method.FrameAccessWidths, native,
            X64CallingConventionResolver.IsReturningAnOversizedStructure,
            type => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) ? size : 0,
            FrameReturnCopyRecovery.FindExactInlineField,
            method.Locals, out _, (call, target, _) => HasExactMethodInfoLink(graph, call, native,
                slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot),
                (address, definition) => definition.UnderlyingPointer == address &&
                    definition.Definition is not null &&
                    method.AppContext.Binary.ConcreteGenericImplementationsByAddress.TryGetValue(
                        address, out var values) &&
                    values.Any(v => ReferenceEquals(v.BaseMethod, definition.Definition)),
                c => NativeReturnWriteSummary.Read(method.AppContext, c),
                out string _),
            call => native.TryGetValue(call.Address, out var direct) &&
                NativeReturnWriteSummary.Read(method.AppContext, direct.NearBranchTarget) == 16,
            method.ClaimedReturnCopyStores);
    }

    /// <summary>
    /// Returns true after rewriting the first movq candidate that passes every check. Otherwise it
    /// returns false, and reason names the failure of the last candidate tried, or no-extraction if
    /// none was tried. widths gives the byte width recorded for each ISIL operand, keyed by
    /// instruction and operand index.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(ISIL.Instruction Instruction, int OperandIndex), int> widths,
        IReadOnlyDictionary<ulong, Instruction> native,
        Func<MethodAnalysisContext, bool> hiddenBuffer,
        Func<TypeAnalysisContext, int> exactSize,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> fieldAt,
        List<LocalVariable> locals, out string reason,
        Func<ISIL.Instruction, MethodAnalysisContext, ulong, bool>? targetLink = null,
        Func<ISIL.Instruction, bool>? outputOnly = null, List<ISIL.Instruction>? claimedStores = null,
        bool sharedFrameVersions = false)
    {
        reason = "no-extraction";
        var rows = graph.Instructions;
        // Only locals with exactly one defining row are kept here. A local defined twice has no
        // entry, so any trace through it fails as definition.
        var definitions = rows.Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // Dominance settles cross-block order for Precedes, for phi source checks and for the flow
        // reachability queries.
        var dominators = new DominatorInfo(graph);

        // Candidates are movq r64, xmm copies. All per-candidate state below is rebuilt on each
        // pass, so a rejected candidate leaves nothing behind.
        foreach (var move in rows.Where(Copy))
        {
            // whole maps each local proven to hold the full 16-byte value to its single defining
            // row.
            var whole = new Dictionary<LocalVariable, ISIL.Instruction>();
            // directViews maps each local that holds the high half after psrldq 8 to a view of its
            // unshifted source.
            var directViews = new Dictionary<LocalVariable, View>();
            var seeds = new List<Seed>();
            var visiting = new HashSet<LocalVariable>();
            TypeAnalysisContext? type = null;
            // failure starts as transport and is overwritten by whichever step rejects the trace.
            string failure = "transport";

            if (move.Operands[1] is not LocalVariable source) continue;
            // If the copied register was produced by psrldq 8, the movq reads the original high
            // lane. The trace then starts at the unshifted register and records the view at offset
            // 8.
            if (definitions.TryGetValue(source, out var read) && Extract(read) &&
                read.Operands[1] is LocalVariable wholeReceiver)
            {
                if (!Transport(wholeReceiver))
                {
                    reason = failure;
                    continue;
                }
                directViews[source] = new(wholeReceiver, 8);
            }
            else if (!Transport(source))
            {
                reason = failure;
                continue;
            }
            // type is set by the first seed found. With no seed, the value never came from a
            // hidden return buffer.
            if (type is null || seeds.Count == 0)
            {
                reason = "return-extent";
                continue;
            }

            // The bias is the native rsp displacement minus the ISIL slot offset. For example, a
            // slot at 0x20 loaded via [rsp+0x60] gives 0x40. Every seed must give the same bias so
            // that later frame checks can convert between the two with one constant.
            var biases = seeds.Select(seed =>
                {
                    ValueTypeStackBufferRecovery.TryGetStackOffset(seed.Slot, out var slot);
                    return (long)native[seed.Load.Address].MemoryDisplacement64 - slot;
                })
                .Distinct().ToArray();
            if (biases.Length != 1)
            {
                reason = "frame-bias";
                continue;
            }

            // The struct must have an 8-byte field at offset 0 and another at offset 8, so that
            // each XMM lane maps to exactly one field.
            var lowField = fieldAt(type, 0);
            var highField = fieldAt(type, 8);
            if (lowField is null || highField is null || exactSize(lowField.FieldType) != 8 ||
                exactSize(highField.FieldType) != 8)
            {
                reason = "field-layout";
                continue;
            }
            // Both fields must be signed or unsigned 64-bit integers. Other 8-byte types, such as
            // pointers or doubles, are rejected as lane-domain.
            if (lowField.FieldType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8) ||
                highField.FieldType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8))
            {
                reason = "lane-domain";
                continue;
            }

            // Forward fixpoint that repeats passes until one adds nothing. Each pass pulls in phis
            // with any traced input and wide moves of traced values, and records psrldq 8 rows as
            // high views. Outputs already traced or viewed are skipped, so each is added once.
            bool changed = true;
            bool invalid = false;
            while (changed && !invalid)
            {
                changed = false;
                foreach (var row in rows)
                {
                    // Rows without a local destination, or with fewer than two operands, cannot
                    // carry a traced value forward.
                    if (row.OpCode == OpCode.Nop || row.Destination is not LocalVariable output ||
                        row.Operands.Count < 2) continue;
                    if (row.OpCode == OpCode.Phi)
                    {
                        // A phi joins once any incoming value is traced, but Transport then
                        // requires all of its sources to trace back to seeds.
                        if (!row.Operands.Skip(1).OfType<LocalVariable>().Any(whole.ContainsKey) ||
                            whole.ContainsKey(output)) continue;
                        if (!Transport(output))
                        {
                            invalid = true;
                            break;
                        }
                        changed = true;
                        continue;
                    }

                    if (row.Operands[1] is not LocalVariable input || !whole.ContainsKey(input) ||
                        whole.ContainsKey(output) || directViews.ContainsKey(output)) continue;
                    if (WideMove(row))
                    {
                        if (!Transport(output))
                        {
                            invalid = true;
                            break;
                        }
                        changed = true;
                    }
                    else if (Extract(row))
                    {
                        directViews[output] = new(input, 8);
                        changed = true;
                    }
                }
            }
            if (invalid)
            {
                reason = failure;
                continue;
            }

            // The bias is recomputed because phis transported in the fixpoint can reach further
            // seeds through their other sources.
            biases = seeds.Select(seed =>
                {
                    ValueTypeStackBufferRecovery.TryGetStackOffset(seed.Slot, out var slot);
                    return (long)native[seed.Load.Address].MemoryDisplacement64 - slot;
                })
                .Distinct().ToArray();
            if (biases.Length != 1)
            {
                reason = "frame-bias";
                continue;
            }

            // Each traced value held in a frame slot, other than a phi, must come from a native
            // 16-byte store to [rsp+disp] with no index register, at the common bias, with an ISIL
            // width of 16. stores maps that row to its slot offset.
            var stores = new Dictionary<ISIL.Instruction, int>();
            foreach (var (value, row) in whole)
            {
                if (row.OpCode == OpCode.Phi ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(value, out var at)) continue;
                if (!TryNative(row, out var store) || store.Op0Kind != OpKind.Memory ||
                    store.MemoryBase != Register.RSP || store.MemoryIndex != Register.None ||
                    (long)store.MemoryDisplacement64 - at != biases[0] ||
                    store.MemorySize.GetSize() != 16 || widths.GetValueOrDefault((row, 0)) != 16)
                {
                    invalid = true;
                    failure = "frame-location";
                    break;
                }
                stores[row] = at;
            }
            if (invalid)
            {
                reason = failure;
                continue;
            }

            // Slot offset of each seed call's hidden buffer, keyed by the call.
            var physicalCalls = seeds.ToDictionary(seed => seed.Call, seed =>
            {
                ValueTypeStackBufferRecovery.TryGetStackOffset(seed.Slot, out var slot);
                return slot;
            });
            // A spill is accepted only into a slot that is itself one of the seed buffers.
            if (stores.Values.Any(at => !physicalCalls.Values.Contains(at)))
            {
                reason = "frame-region";
                continue;
            }
            // One NativeFrameValueFlow per stored slot, built from the bias, all accepted stores
            // and the seed calls. It answers whether a given store reaches a later use of that
            // slot.
            var flows = stores.Values.Distinct().ToDictionary(at => at,
                at => new NativeFrameValueFlow(graph, native, at,
                    biases[0], stores, physicalCalls, outputOnly ?? (_ => false), sharedFrameVersions));

            foreach (var pair in whole)
            {
                var (row, value) = pair;
                // A frame-slot value needs a valid flow. When its producer is a phi, the flow must
                // also prove that phi over the slot.
                if (ValueTypeStackBufferRecovery.TryGetStackOffset(row, out var slot) &&
                    (!flows.TryGetValue(slot, out var flow) || !flow.IsValid ||
                    (value.OpCode == OpCode.Phi && !flow.ProvesFramePhi(value, definitions, slot))))
                {
                    invalid = true;
                    failure = "frame-reaching";
                    break;
                }
            }
            if (invalid)
            {
                reason = failure;
                continue;
            }

            // A traced move whose input is a frame-slot value is a reload. It must be a 16-byte
            // rsp load at the common bias, and the store that produced its input must reach it.
            foreach (var load in whole.Values.Where(i => i.OpCode == OpCode.Move))
            {
                if (load.Operands[1] is not LocalVariable loaded ||
                    !whole.TryGetValue(loaded, out var stored) ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(loaded, out var storedAt))
                    continue;
                if (!TryNative(load, out var direct) ||
                    direct.Op1Kind != OpKind.Memory || direct.MemoryBase != Register.RSP ||
                    direct.MemoryIndex != Register.None ||
                    (long)direct.MemoryDisplacement64 - storedAt != biases[0] ||
                    direct.MemorySize.GetSize() != 16 || widths.GetValueOrDefault((load, 1)) != 16 ||
                    !flows[storedAt].Reaches(stored, load, dominators))
                {
                    invalid = true;
                    failure = "frame-reload";
                    break;
                }
            }
            if (invalid)
            {
                reason = failure;
                continue;
            }

            // extracted maps each row to be rewritten to the lane it reads.
            var extracted = new Dictionary<ISIL.Instruction, View>();
            foreach (var row in rows)
            {
                // An 8-byte mov r64, [rsp+disp] whose displacement matches the bias is a lane read
                // of the slot it names. Reading at a spill's offset gives the low lane, and
                // reading 8 past it gives the high lane. For example, a spill at 0x30 read at 0x38
                // gives View(spill, 8).
                if (PlainMove(row) &&
                    TryNative(row, out var sse) &&
                    sse.Mnemonic == Mnemonic.Mov && sse.OpCount == 2 &&
                    sse.Op0Kind == OpKind.Register && sse.Op0Register.GetSize() == 8 &&
                    IsRegister(row.Operands[0], sse.Op0Register) &&
                    sse.Op1Kind == OpKind.Memory && sse.MemoryBase == Register.RSP &&
                    sse.MemoryIndex == Register.None && sse.MemorySize.GetSize() == 8)
                {
                    var slot = row.Operands[1] as LocalVariable;
                    if (slot is not null && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var readOffset) &&
                        widths.GetValueOrDefault((row, 1)) == 8 &&
                        (long)sse.MemoryDisplacement64 - readOffset == biases[0])
                    {
                        var extractions = whole
                            .Where(pair => (ValueTypeStackBufferRecovery.TryGetStackOffset(
                                pair.Key, out var at) && (readOffset - at == 0 || readOffset - at == 8)) &&
                                flows.TryGetValue(at, out var flow) && flow.Reaches(pair.Value, row, dominators))
                            .Select(pair =>
                            {
                                ValueTypeStackBufferRecovery.TryGetStackOffset(pair.Key, out var at);
                                return new View(pair.Key, readOffset - at);
                            }).ToArray();
                        // A read at a spilled slot that no reaching store explains rejects the
                        // candidate. So does a read reached by two spills, because its lane cannot
                        // be chosen.
                        if (extractions.Length == 0 && flows.Keys.Any(at => readOffset - at is 0 or 8))
                        {
                            invalid = true;
                            failure = "frame-read";
                            break;
                        }
                        if (extractions.Length > 1)
                        {
                            invalid = true;
                            failure = "frame-ambiguous";
                            break;
                        }
                        if (extractions.Length == 1) extracted[row] = extractions[0];
                    }
                }
            }
            if (invalid)
            {
                reason = failure;
                continue;
            }

            // Each row that reads a traced value or view must be one of the following: an accepted
            // frame lane read, the value's own producer, a psrldq 8 that feeds a view, or a movq
            // of exactly that value. Any other reader rejects the candidate as consumer.
            foreach (var row in rows.Where(i => i.OpCode != OpCode.Nop))
            {
                foreach (var value in whole.Keys.Concat(directViews.Keys))
                    if (FrameReturnCopyRecovery.ReadsValue(row, value))
                    {
                        if (extracted.ContainsKey(row) &&
                            row.Operands[1] is LocalVariable directSlot &&
                            ValueTypeStackBufferRecovery.TryGetStackOffset(directSlot, out _))
                            continue;
                        if (row.Destination is LocalVariable directOutput &&
                            whole.TryGetValue(directOutput, out var producer) && ReferenceEquals(producer, row))
                            continue;
                        if (row.Destination is LocalVariable viewOutput && directViews.ContainsKey(viewOutput) &&
                            Extract(row))
                            continue;
                        if (!Copy(row) || row.Operands[1] != value)
                        {
                            failure = "consumer";
                            invalid = true;
                            break;
                        }
                        // A movq of a view takes the high lane of its source. A movq of a whole
                        // value takes the low lane.
                        var lane = directViews.TryGetValue(value, out var directLane)
                            ? directLane : new(value, 0);
                        // The movq must come after the producer of the whole value, by block order
                        // or by dominance.
                        if (!Precedes(whole[lane.Whole], row))
                        {
                            failure = "consumer-dominance";
                            invalid = true;
                            break;
                        }
                        extracted[row] = lane;
                    }
                if (invalid) break;
            }
            // When no row reads a lane, there is nothing to rewrite, so the candidate is skipped.
            if (invalid || extracted.Count == 0)
            {
                reason = invalid ? failure : "no-extraction";
                continue;
            }

            // Outside the rows already accounted for, nothing may read a seed's buffer pointer or
            // raw call result, or touch any byte of its 16-byte slot. Otherwise moving the buffer
            // into a new local would change what that row sees.
            foreach (var seed in seeds)
            {
                ValueTypeStackBufferRecovery.TryGetStackOffset(seed.Slot, out var offset);
                foreach (var row in graph.Instructions.Where(i => i.OpCode != OpCode.Nop))
                {
                    // Another seed's address row is skipped only when its slot does not overlap
                    // this one. An AddressOfOperand has no width, so Wide would otherwise count
                    // any lower slot as touching.
                    if (row == seed.Address || row == seed.Load || row == seed.Call ||
                        whole.Values.Contains(row) || extracted.ContainsKey(row) ||
                        seeds.Any(other => ReferenceEquals(row, other.Address) &&
                            ValueTypeStackBufferRecovery.TryGetStackOffset(other.Slot, out var at) &&
                            (at + 16 <= offset || offset + 16 <= at))) continue;
                    if (FrameReturnCopyRecovery.ReadsValue(row, seed.Pointer) ||
                        FrameReturnCopyRecovery.ReadsValue(row, seed.NativeResult) ||
                        row.Operands.Select((operand, index) => (operand, index))
                            .Any(p => Wide(row, p.operand, p.index, offset)))
                    {
                        invalid = true;
                        failure = "scratch-consumer";
                        break;
                    }
                }
                if (invalid) break;
            }
            if (invalid)
            {
                reason = failure;
                continue;
            }
            // From here on the candidate is accepted and the graph is mutated.
            claimedStores?.AddRange(stores.Keys);

            // Each traced value gets a new local of the struct type, named from its defining row's
            // index and the current local count.
            var clone = whole.Keys.ToDictionary(v => v,
                v => Slot($"aggregate_lane_{whole[v].Index}_{locals.Count}", type));
            // Each seed call now returns into a new return-buffer local. Its result operand is
            // replaced, its RCX pointer operand is removed, and the seed load reads the new local
            // instead of the frame slot.
            foreach (var seed in seeds)
            {
                var alternate = Slot($"aggregate_return_{seed.Call.Index}_{locals.Count}", type);
                alternate.IsReturnBuffer = true;
                seed.Call.Operands[1] = alternate;
                seed.Call.Operands.RemoveAt(2);
                seed.Call.ReturnBufferRecovered = true;
                seed.Load.Operands[1] = alternate;
                seed.Load.PreservesReadTiming = true;
            }
            // Operand 0 is the destination. Rewriting it together with every traced input keeps
            // the clones linked through moves, reloads and phis.
            foreach (var (value, row) in whole)
            {
                row.Operands[0] = clone[value];
                for (int i = 1; i < row.Operands.Count; i++)
                    if (row.Operands[i] is LocalVariable original && clone.TryGetValue(original, out var copy))
                        row.Operands[i] = copy;
            }
            // Each lane read becomes an 8-byte read of a clone's field: offset 0 selects the low
            // field and 8 the high field.
            foreach (var (row, lane) in extracted)
                row.Operands[1] = new FieldReference(lane.Offset == 0 ? lowField : highField, clone[lane.Whole], lane.Offset)
                {
                    NativeWidth = 8
                };
            // The psrldq rows that only produced views become Nop, because their readers now read
            // the high field directly.
            foreach (var value in directViews.Keys)
                definitions[value].OpCode = OpCode.Nop;
            reason = "accepted";
            return true;

            // Proves that value carries the full 16 bytes back to one or more seeds, adding it and
            // its sources to whole. A cycle back to a value still being visited fails as
            // definition.
            bool Transport(LocalVariable value)
            {
                if (whole.ContainsKey(value)) return true;
                if (!visiting.Add(value) || !definitions.TryGetValue(value, out var row))
                {
                    failure = "definition";
                    return false;
                }
                // A phi needs one local operand per predecessor and at least two predecessors.
                // Each pinned source must trace to a seed, be defined in a block that dominates
                // its predecessor, and arrive over a non-exceptional edge.
                if (row.OpCode is OpCode.Phi)
                {
                    var block = graph.FindBlockByInstruction(row);
                    if (row.Operands.Count != block!.Predecessors.Count + 1 ||
                        block.Predecessors.Count < 2 ||
                        row.Operands.Skip(1).Any(o => o is not LocalVariable))
                    {
                        failure = "phi-coverage";
                        return false;
                    }
                    if (!EarlyCapturedReturnRecovery.TryGetPinnedSources(row, block,
                        out var pinned))
                    {
                        failure = "phi-coverage";
                        return false;
                    }
                    foreach (var (predecessor, index) in pinned)
                    {
                        if (index < 1 || row.Operands[index] is not LocalVariable source ||
                            !Transport(source) || !definitions.TryGetValue(source, out var def))
                            return false;
                        var origin = graph.FindBlockByInstruction(def)!;
                        if (graph.IsExceptionalEdge(predecessor, block) ||
                            !dominators.Dominates(origin, predecessor))
                        {
                            failure = "phi-coverage";
                            return false;
                        }
                    }
                    whole[value] = row;
                }
                else if (WideMove(row) && row.Operands[1] is LocalVariable source)
                {
                    if (definitions.ContainsKey(source))
                    {
                        if (!Precedes(definitions[source], row) || !Transport(source)) return false;
                        whole[value] = row;
                    }
                    else
                    {
                        if (!TryFindReturnWriteSeed(
                                source, row, native, ref seeds, ref type, out var seed, out failure))
                            return false;
                        seeds.Add(seed);
                        whole[value] = row;
                    }
                }
                else
                {
                    // Any other defining row cannot be shown to carry all 16 bytes.
                    failure = "native-width";
                    return false;
                }
                visiting.Remove(value);
                return true;
            }
        }
        return false;

        // Within one block, order is decided by position. Across blocks, dominance is required, so
        // a row in a sibling branch never precedes.
        bool Precedes(ISIL.Instruction first, ISIL.Instruction last)
        {
            var early = graph.FindBlockByInstruction(first);
            var late = graph.FindBlockByInstruction(last);
            if (early is null || late is null) return false;
            return !ReferenceEquals(early, late)
                ? dominators.Dominates(early, late)
                : early.Instructions.IndexOf(first) < early.Instructions.IndexOf(last);
        }

        // A row with no address, or whose native instruction is missing or has a prefix, never
        // matches.
        bool TryNative(ISIL.Instruction i, out Instruction n)
        {
            n = default;
            return i.Address != 0 && native.TryGetValue(i.Address, out n) && PlainNative(n);
        }

        // A wide move is a movaps, movdqa, movdqu or movups with two operands. Its register
        // operands must name the same registers in ISIL and its memory operands must be recorded
        // as 16 bytes wide. At least one operand must be a 16-byte register, which rules out a
        // memory-to-memory form.
        bool WideMove(ISIL.Instruction i)
        {
            if (!PlainMove(i) || !TryNative(i, out var n) || n.OpCount != 2 ||
                n.Mnemonic is not (Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movups))
                return false;
            return (n.Op0Kind == OpKind.Register
                    ? IsRegister(i.Operands[0], n.Op0Register)
                    : widths.GetValueOrDefault((i, 0)) == 16) &&
                (n.Op1Kind == OpKind.Register
                    ? IsRegister(i.Operands[1], n.Op1Register)
                    : widths.GetValueOrDefault((i, 1)) == 16) &&
                (n.Op0Kind == OpKind.Register && n.Op0Register.GetSize() == 16 ||
                    n.Op1Kind == OpKind.Register && n.Op1Register.GetSize() == 16);
        }

        // movq r64, xmm copies the low 8 bytes of the XMM register, and both ISIL operands must
        // name the same registers as the native ones.
        bool Copy(ISIL.Instruction i) => PlainMove(i) && TryNative(i, out var n) &&
            n.Mnemonic == Mnemonic.Movq && n.OpCount == 2 &&
            n.Op0Kind == OpKind.Register && n.Op0Register.GetSize() == 8 &&
            n.Op1Kind == OpKind.Register && n.Op1Register.GetSize() == 16 &&
            IsRegister(i.Operands[0], n.Op0Register) && IsRegister(i.Operands[1], n.Op1Register);

        // psrldq xmm, 8 in place shifts the high 8 bytes into the low lane. The ISIL source and
        // destination must both be that same register.
        bool Extract(ISIL.Instruction i) => PlainMove(i) && TryNative(i, out var n) &&
            n.Mnemonic == Mnemonic.Psrldq && n.OpCount == 2 &&
            n.Op0Kind == OpKind.Register && n.Op0Register.GetSize() == 16 &&
            n.Op1Kind == OpKind.Immediate8 && n.Immediate8 == 8 &&
            IsRegister(i.Operands[0], n.Op0Register) && IsRegister(i.Operands[1], n.Op0Register);

        // Tells whether an operand touches the 16 bytes starting at offset. With a known width it
        // tests interval overlap: for offset 0x40, an 8-byte access at 0x38 ends at 0x40 and
        // misses, while a 16-byte one hits. With no width, memory, field and address operands and
        // native-backed move destinations may extend upward, so any start below the end counts.
        // Other operands count only if they start inside.
        bool Wide(ISIL.Instruction row, object? operand, int index, int offset)
        {
            if (!Physical(operand, out var at)) return false;
            var width = operand switch
            {
                MemoryOperand memory => memory.ValueSize,
                FieldReference field => field.NativeWidth,
                _ => widths.GetValueOrDefault((row, index)),
            };
            var unbounded = operand is MemoryOperand or FieldReference or AddressOfOperand ||
                index == 0 && row.OpCode == OpCode.Move && row.Address != 0;
            if (width <= 0)
                return unbounded ? at < offset + 16L : at >= offset && at < offset + 16L;
            return at < offset + 16L && offset < at + width;
        }

        // New locals get a register named after the local itself and are appended to locals, which
        // also raises the count used in later names.
        LocalVariable Slot(string name, TypeAnalysisContext type)
        {
            var local = new LocalVariable(name, new ISIL.Register(null, name, -1), null) { Type = type };
            locals.Add(local);
            return local;
        }

        // A wide load from a frame slot nothing in the graph defines reads the hidden return buffer of the one
        // earlier 16-byte-returning call whose RCX points at that slot.
        bool TryFindReturnWriteSeed(LocalVariable source, ISIL.Instruction row,
            IReadOnlyDictionary<ulong, Instruction> native, ref List<Seed> seeds, ref TypeAnalysisContext? type,
            out Seed seed, out string failure)
        {
            seed = null!;
            failure = "return-seed";
            // The load must address [rsp+disp] with no index register. Its bias ties the ISIL slot
            // to the native displacement that the call's lea must repeat.
            if (!ValueTypeStackBufferRecovery.TryGetStackOffset(source, out var offset) ||
                !native.TryGetValue(row.Address, out var load) || !PlainNative(load) || load.Op1Kind != OpKind.Memory ||
                load.MemoryBase != Register.RSP || load.MemoryIndex != Register.None)
                return false;
            var bias = (long)load.MemoryDisplacement64 - offset;
            Seed? found = null;
            // Candidate calls are unrecovered six-operand calls that precede the load. Their
            // pointer operand must be a plain move of the address of a slot at the same offset.
            // After the first candidate, failure becomes return-seed-call, and a second candidate
            // or any failed check rejects the trace instead of trying another call.
            foreach (var call in rows)
            {
                if (call is not { OpCode: OpCode.Call, ReturnBufferRecovered: false } || call.Operands.Count != 6 ||
                    call.Operands[0] is not MethodAnalysisContext target ||
                    call.Operands[1] is not LocalVariable result || call.Operands[2] is not LocalVariable pointer ||
                    !definitions.TryGetValue(pointer, out var address) || !PlainMove(address) ||
                    address.Operands[1] is not AddressOfOperand { Value: LocalVariable slot } ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var at) || at != offset ||
                    !Precedes(call, row))
                    continue;
                failure = "return-seed-call";
                // The target must return a type of exactly 16 bytes through a hidden buffer and be
                // reached by a direct near call. RCX must come from lea [rsp+disp] at the load's
                // bias. targetLink, when given, can still veto the call.
                if (found != null || seeds.Any(s => ReferenceEquals(s.Call, call)) || !hiddenBuffer(target) ||
                    exactSize(target.ReturnType) != 16 ||
                    !native.TryGetValue(call.Address, out var direct) || !PlainNative(direct) ||
                    direct.Mnemonic != Mnemonic.Call || direct.Op0Kind != OpKind.NearBranch64 ||
                    !native.TryGetValue(address.Address, out var lea) || !PlainNative(lea) ||
                    lea.Code != Code.Lea_r64_m || lea.Op0Register != Register.RCX || lea.MemoryBase != Register.RSP ||
                    lea.MemoryIndex != Register.None || (long)lea.MemoryDisplacement64 - at != bias ||
                    targetLink?.Invoke(call, target, direct.NearBranchTarget) == false)
                    return false;
                found = new Seed(call, row, address, source, pointer, result, target.ReturnType);
            }

            if (found == null)
                return false;
            // All seeds of one candidate must agree on the struct type, because one pair of fields
            // is used for every lane.
            if (type != null && !ValueTypeStackBufferRecovery.SameSnapshotType(type, found.Type))
            {
                failure = "return-seed-type";
                return false;
            }

            type ??= found.Type;
            seed = found;
            return true;
        }
    }

    /// <summary>
    /// Accepts a call only when the native code passes a generic method's own metadata pointer. The
    /// target must be a closed, non-static concrete generic method with one int parameter, whose
    /// ISIL operands are rax, rcx, rdx, r8 and r9. refusal names the stage that failed.
    /// </summary>
    internal static bool HasExactMethodInfoLink(ISILControlFlowGraph graph, ISIL.Instruction call,
        IReadOnlyDictionary<ulong, Instruction> native, Func<ulong, MethodAnalysisContext> metadataAt,
        Func<ulong, MethodAnalysisContext, bool> registeredBase,
        Func<ulong, int?> nativeExtent, out string refusal)
    {
        refusal = "signature";
        if (call.OpCode != OpCode.Call || call.Operands.Count != 6 ||
            call.Operands[0] is not ConcreteGenericMethodAnalysisContext target ||
            target.IsStatic || target.Parameters.Count != 1 ||
            target.Parameters[0].ParameterType.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4 ||
            target.IsPartialInstantiation || !Closed(target.ReturnType) ||
            target.TypeGenericParameters.Any(t => !Closed(t)) ||
            target.MethodGenericParameters.Any(t => !Closed(t)) ||
            call.Operands.Skip(1).Any(o => o is not LocalVariable) ||
            ((LocalVariable)call.Operands[1]).Register.Name != "rax" ||
            ((LocalVariable)call.Operands[2]).Register.Name != "rcx" ||
            ((LocalVariable)call.Operands[3]).Register.Name != "rdx" ||
            ((LocalVariable)call.Operands[4]).Register.Name != "r8" ||
            ((LocalVariable)call.Operands[5]).Register.Name != "r9")
            return false;

        refusal = "registration";
        // The call must be a direct near call to a nonzero target that registeredBase confirms as
        // an implementation of the same base method.
        if (!native.TryGetValue(call.Address, out var direct) || !OrdinaryNative(direct) ||
            direct.Mnemonic != Mnemonic.Call || direct.OpCount != 1 ||
            direct.Op0Kind != OpKind.NearBranch64 || direct.NearBranchTarget == 0 ||
            !registeredBase(direct.NearBranchTarget, target.BaseMethodContext)) return false;

        refusal = "native-extent";
        // nativeExtent must report exactly 0x10 for the call target.
        if (nativeExtent(direct.NearBranchTarget) != 0x10) return false;

        var whole = graph.Instructions.Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // r9 must be defined once, by an 8-byte mov r9, [rip+x]. metadataAt(x) must be the same
        // instantiation, and the ISIL operand must either name that method or be a constant 8-byte
        // memory operand at x.
        refusal = "metadata";
        if (!whole.TryGetValue((LocalVariable)call.Operands[5], out var code) ||
            code.OpCode != OpCode.Move || code.Operands.Count != 2 ||
            code.NumericConversion is not null || code.WidthExtension is not null ||
            !native.TryGetValue(code.Address, out var load) || !OrdinaryNative(load) ||
            load.Mnemonic != Mnemonic.Mov || load.OpCount != 2 ||
            load.Op0Kind != OpKind.Register || load.Op0Register != Register.R9 ||
            load.Op1Kind != OpKind.Memory || !load.IsIPRelativeMemoryOperand ||
            load.MemorySize.GetSize() != 8)
            return false;
        if (metadataAt(load.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext metadata ||
            !SameMethod(target, metadata)) return false;
        if (!(code.Operands[1] is ConcreteGenericMethodAnalysisContext named && SameMethod(named, metadata)) &&
            !(code.Operands[1] is MemoryOperand { IsConstant: true, ValueSize: 8 } descriptor &&
                descriptor.Addend == (long)load.IPRelativeMemoryAddress))
            return false;

        refusal = "metadata-freshness";
        // No native path back from the call may rewrite r9 after that load.
        if (!FreshNativeRegister(native, code.Address, call.Address, Register.R9)) return false;

        // rdx must be copied from a 64-bit register. r8d may also be a 32-bit immediate or be
        // zeroed by xor with itself, and the ISIL operand must carry the same integer; mov r8d, 5,
        // for example, needs an ISIL 5.
        foreach (var (operand, register, width) in new[]
        {
            (3, Register.RDX, 8), (4, Register.R8, 4),
        })
        {
            refusal = "argument-setup";
            if (!whole.TryGetValue((LocalVariable)call.Operands[operand], out var row) ||
                row.OpCode != OpCode.Move || row.Operands.Count != 2 ||
                row.NumericConversion is not null || row.WidthExtension is not null ||
                !native.TryGetValue(row.Address, out var setup) || !OrdinaryNative(setup) ||
                setup.OpCount != 2 || setup.Op0Kind != OpKind.Register ||
                setup.Op0Register.GetFullRegister() != register || setup.Op0Register.GetSize() != width)
                return false;
            bool sourceOk = setup.Mnemonic == Mnemonic.Mov && setup.Op1Kind == OpKind.Register &&
                    setup.Op1Register.GetSize() == width && row.Operands[1] is LocalVariable source &&
                    source.Register.Name == X86Utils.GetRegisterName(setup.Op1Register) ||
                width == 4 && setup.Mnemonic == Mnemonic.Mov && setup.Op1Kind == OpKind.Immediate32 &&
                    Integer(row.Operands[1], out var immediate) &&
                    unchecked((uint)immediate) == setup.Immediate32 ||
                width == 4 && setup.Mnemonic == Mnemonic.Xor && setup.Op1Kind == OpKind.Register &&
                    setup.Op1Register == setup.Op0Register && Integer(row.Operands[1], out var zero) && zero == 0;
            if (!sourceOk) return false;
            refusal = "argument-freshness";
            if (!FreshNativeRegister(native, row.Address, call.Address, register)) return false;
        }

        refusal = "accepted";
        return true;
    }

    /// <summary>
    /// Accepts only int, uint, long and ulong. A ulong is cast rather than passed to
    /// Convert.ToInt64, which throws for values above long.MaxValue.
    /// </summary>
    private static bool Integer(object? value, out long integer)
    {
        integer = 0;
        if (value is not (int or uint or long or ulong)) return false;
        integer = value is ulong text ? (long)text : Convert.ToInt64(value);
        return true;
    }

    /// <summary>
    /// A type is closed when it is neither a generic parameter nor wrapped. A generic instance must
    /// have only closed arguments, and any other type must have no generic parameters.
    /// </summary>
    private static bool Closed(TypeAnalysisContext type) =>
        type is not (GenericParameterTypeAnalysisContext or WrappedTypeAnalysisContext) &&
        (type is GenericInstanceTypeAnalysisContext instance
            ? instance.GenericArguments.All(Closed)
            : type.GenericParameters.Count == 0);

    /// <summary>
    /// Two instantiations match when they share a base method, are both fully instantiated, and
    /// agree pairwise on type arguments, method arguments and return type.
    /// </summary>
    private static bool SameMethod(ConcreteGenericMethodAnalysisContext a,
        ConcreteGenericMethodAnalysisContext b) => ReferenceEquals(a.BaseMethodContext, b.BaseMethodContext) &&
        !a.IsPartialInstantiation && !b.IsPartialInstantiation &&
        a.TypeGenericParameters.Count == b.TypeGenericParameters.Count &&
        a.MethodGenericParameters.Count == b.MethodGenericParameters.Count &&
        a.TypeGenericParameters.Zip(b.TypeGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(equal => equal) &&
        a.MethodGenericParameters.Zip(b.MethodGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(equal => equal) &&
        ValueTypeStackBufferRecovery.SameSnapshotType(a.ReturnType, b.ReturnType);

    /// <summary>
    /// Rejects invalid decodes and instructions with lock, rep, repne or segment prefixes.
    /// </summary>
    private static bool OrdinaryNative(Instruction n) => !n.IsInvalid && !n.HasLockPrefix &&
        !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;

    // Prove that `register` is not overwritten between its definition and the call.
    internal static bool FreshNativeRegister(IReadOnlyDictionary<ulong, Instruction> native,
        ulong definition, ulong call, Register register,
        IReadOnlyCollection<ulong>? exceptionalEntries = null, bool allowAbiPreservedCalls = false)
    {
        // Both addresses must be decoded instructions of this method, or there is nothing to
        // prove.
        if (!native.ContainsKey(definition) || !native.ContainsKey(call)) return false;

        // The lowest address is treated as the entry. Reaching it while walking backward means
        // some path skips the definition.
        var entry = native.Keys.Min();
        // Predecessor edges come from fall-through, the return point after calls, and direct
        // branch targets. An indirect branch, or a branch without a NearBranch64 target, makes the
        // edges unknown, so the proof fails.
        var predecessors = new Dictionary<ulong, List<ulong>>();

        foreach (var n in native.Values)
        {
            void Edge(ulong target)
            {
                if (!native.ContainsKey(target)) return;
                if (!predecessors.TryGetValue(target, out var values))
                    predecessors[target] = values = [];
                values.Add(n.IP);
            }

            if (n.FlowControl == FlowControl.IndirectBranch) return false;
            if (n.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or
                FlowControl.Call or FlowControl.IndirectCall) Edge(n.NextIP);
            if (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                if (n.Op0Kind != OpKind.NearBranch64) return false;
                Edge(n.NearBranchTarget);
            }
        }

        // A write of any size counts, because registers are compared as full registers; writing
        // r9d, for example, clobbers r9.
        bool Redefines(UsedRegister r)
        {
            var full = r.Register.GetFullRegister();
            return full == register && r.Access is OpAccess.Write or OpAccess.CondWrite or
                OpAccess.ReadWrite or OpAccess.ReadCondWrite;
        }

        var visiting = new HashSet<ulong>();
        var accepted = new HashSet<ulong>();
        var info = new InstructionInfoFactory();
        // With allowAbiPreservedCalls, calls are not treated as clobbering the Windows x64
        // nonvolatile registers.
        bool nonvolatile = allowAbiPreservedCalls && register is
            Register.RBX or Register.RBP or Register.RSI or Register.RDI or
            Register.R12 or Register.R13 or Register.R14 or Register.R15;

        // Holds when every backward path from point reaches the definition with no redefinition or
        // call in between. The call itself is exempt. Revisiting a point on the current path
        // fails, so a loop between definition and call rejects. Points already proven are memoized
        // in accepted.
        bool Safe(ulong point)
        {
            if (accepted.Contains(point)) return true;
            if (!visiting.Add(point) || !native.TryGetValue(point, out var n) || !OrdinaryNative(n))
                return false;
            bool safe;
            if (point == definition)
                safe = true;
            else if (point != call && (info.GetInfo(n).GetUsedRegisters().Any(Redefines) ||
                    n.FlowControl is FlowControl.Call or FlowControl.IndirectCall && !nonvolatile))
                safe = false;
            else if (point == entry || exceptionalEntries?.Contains(point) == true)
                safe = false;
            else
                safe = predecessors.TryGetValue(point, out var incoming) && !incoming.Any(p => !Safe(p));
            visiting.Remove(point);
            if (safe) accepted.Add(point);
            return safe;
        }

        return Safe(call);
    }

    /// <summary>
    /// Resolves an operand to a stack offset: a local's own slot, the target of an address-of, an
    /// unindexed memory base plus its addend, or a field's local plus the field offset.
    /// </summary>
    private static bool Physical(object? operand, out long offset)
    {
        offset = 0;
        if (operand is LocalVariable local && ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var at))
        { offset = at; return true; }
        if (operand is AddressOfOperand address) return Physical(address.Value, out offset);
        if (operand is MemoryOperand { Index: null, Base: { } baseOperand } memory &&
            Physical(baseOperand, out var fromBase)) { offset = fromBase + memory.Addend; return true; }
        if (operand is FieldReference { Local: { } member } field && Physical(member, out var fromMember))
        { offset = fromMember + field.Offset; return true; }
        return false;
    }

    internal static bool PlainNative(Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix &&
        !n.HasRepnePrefix && n.SegmentPrefix == Register.None;

    /// <summary>
    /// A plain move has exactly a destination and a source, with no numeric conversion or width
    /// extension.
    /// </summary>
    internal static bool PlainMove(ISIL.Instruction i) => i.OpCode == OpCode.Move && i.Operands.Count == 2 &&
        i.NumericConversion is null && i.WidthExtension is null;

    /// <summary>
    /// Registers are matched by name, so the ISIL local must carry exactly that sized register's
    /// name.
    /// </summary>
    internal static bool IsRegister(object? operand, Register register) => operand is LocalVariable l &&
        l.Register.Name == X86Utils.GetRegisterName(register);
}
