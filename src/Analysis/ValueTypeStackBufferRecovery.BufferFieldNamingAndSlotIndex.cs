/*
 * Names stack-buffer accesses after fields of value types and gathers per-slot facts for
 * recovering value types held in the frame. An access at a frame position is matched against known
 * buffers and named through a generic-observed, direct or nested field lookup. The other side of
 * the move decides whether a nested field narrower than the access may still claim it. A slot
 * index records unambiguous stack locals, address-taken counts, move widths and scalar uses. Uses
 * of a slot are certified against recorded return-capture proofs only while the graph, rows and
 * lane loads still match them.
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

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Field references pass through unchanged, and a memory operand is named only when its base
    /// traces to a frame address with a stack position. Buffers at or below that position are tried
    /// with a relative offset, so position -0x30 against a buffer at -0x40 gives 0x10, and the
    /// first name found wins.
    /// </summary>
    private static bool TryResolveFieldReference(MethodAnalysisContext method, object operand, object counterpart, System.Collections.Generic.IReadOnlyDictionary<LocalVariable, Instruction> definitions, System.Collections.Generic.Dictionary<(int BlockIndex, string FieldGroupKey), StackBuffer> buffers, out FieldReference fieldReference)
    {
        if (operand is FieldReference references)
        {
            fieldReference = references;
            return true;
        }

        if (operand is not MemoryOperand memory || !HasFrameAddressOrigin(memory.Base, definitions, new()) || !TryGetStackLocation(memory, definitions, out var position))
        {
            fieldReference = null;
            return false;
        }

        foreach (var buffer in buffers.Values)
        {
            var blockRelative = position - buffer.Offset;
            if (blockRelative < 0) continue;

            var resolved = NameInBuffer(method, buffer.Type, buffer.Local, blockRelative, memory,
                () => ChunkEndIsFrame(method, memory, counterpart, definitions));

            if (resolved != null)
            {
                fieldReference = resolved;
                return true;
            }
        }

        fieldReference = null;
        return false;
    }

    /// <summary>
    /// Follows up to four two-operand moves back from the pointer and is true only at a call whose
    /// second operand is this variable and whose callee returns through an oversized-structure or
    /// generic return buffer; any other definition, or running out of steps, gives false.
    /// </summary>
    private static bool ReturnedBuffer(object pointer, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        for (var step = 0; step < 4 && pointer is LocalVariable variable && definitions.TryGetValue(variable, out var definition); ++step)
        {
            if (definition.OpCode == OpCode.Call && definition.Operands.Count > 1 && definition.Operands[1] == variable)
                return definition.Operands[0] is MethodAnalysisContext callee && (X64CallingConventionResolver.IsReturningAnOversizedStructure(callee) || X64CallingConventionResolver.UsesGenericReturnBuffer(callee));
            if (definition.OpCode != OpCode.Move || definition.Operands.Count != 2) return false;

            pointer = definition.Operands[1];
        }

        return false;
    }

    /// <summary>
    /// Judges the value on the other side of the move. A staged local with no unique definition, or
    /// one not defined by a two-operand move, gives true. If it was loaded from this same access,
    /// its single store elsewhere becomes the counterpart, and zero or several such stores give
    /// false.
    /// </summary>
    private static bool ChunkEndIsFrame(MethodAnalysisContext method, MemoryOperand access, object counterpart, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (counterpart is LocalVariable staged)
        {
            if (!definitions.TryGetValue(staged, out var producer)) return true;
            if (producer.OpCode != OpCode.Move || producer.Operands.Count != 2) return true;
            if (!access.Equals(producer.Operands[1]))
                counterpart = producer.Operands[1];
            else
            {
                var visible = method.ControlFlowGraph.Instructions.Where(row => row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.Operands[1] == staged).Take(2).ToList();
                if (visible.Count != 1) return false;
                counterpart = visible[0].Operands[0];
            }
        }

        // A memory counterpart must be a stack location or returned buffer; a field counterpart
        // must sit on this, a parameter, a value-typed, stack or returned-buffer local; other
        // operands give true.
        return counterpart switch
        {
            MemoryOperand memory => TryGetStackLocation(memory, definitions, out _) || ReturnedBuffer(memory.Base, definitions),
            FieldReference { Local: { } local } => local.IsThis ||
                                                   local.ParameterIndex >= 0 ||
                                                   local.Type is { IsValueType: true } || TryGetStackLocation(local, definitions, out _) || ReturnedBuffer(local, definitions),
            _ => true,
        };
    }

    /// <summary>
    /// Prefers a field observed on a generic instantiation, then a metadata field at the offset,
    /// then a nested chain in which each element wraps the reference built before it, so the last
    /// element ends outermost. The result's origin is the access rebased onto the buffer local at
    /// the field offset, and null means no field fits.
    /// </summary>
    internal static FieldReference NameInBuffer(MethodAnalysisContext method, TypeAnalysisContext type, LocalVariable local, int fieldOffset, MemoryOperand memory, Func<bool> wide = null)
    {
        FieldReference origin = null;
        var field = MetadataResolver.FindObservedGenericFieldAtOffset(method, type, fieldOffset)
                    ?? MetadataResolver.FindFieldAtOffset(type, fieldOffset);

        if (field != null)
        {
            origin = new FieldReference(field, local, fieldOffset);
        }
        else if (MetadataResolver.TryFindNestedFieldAtOffset(type, fieldOffset, memory.ValueSize, method, out var chain))
        {
            // Without a callback, or when it reports true, the chain is accepted whatever the
            // final field's width.
            if (wide != null && !wide())
            {
                // A chain whose final field is narrower than the access cannot own the read.
                var final = chain[^1];
                if (MetadataResolver.EstimateFieldSize(final, method.AppContext.Binary.PointerSizeBytes) < memory.ValueSize) return null;
            }

            foreach (var resolvedAccessor in chain)
                origin = new(resolvedAccessor, local, fieldOffset, origin);
        }

        if (origin == null) return null;
        origin.Origin = memory with
        {
            Base = local,
            Addend = fieldOffset,
        };

        origin.ResolvedAgainst = type;
        return origin;
    }

    /// <summary>
    /// True for enums, 1-, 2-, 4- and 8-byte integers, native integers, char, bool and both float
    /// widths; any other type kind gives false.
    /// </summary>
    internal static bool IsSingleValueType(TypeAnalysisContext type)
    {
        return type.IsEnumType || type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4
            or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R8;
    }

    /// <summary>
    /// Only slot locals that do not share an offset are tracked, and with none the empty index is
    /// returned before any instruction is scanned.
    /// </summary>
    private static SlotIndex BuildSlotIndex(MethodAnalysisContext method)
    {
        var index = new SlotIndex();
        // Two locals at one stack offset make that slot ambiguous; it is
        // recorded as null.
        foreach (var local in method.Locals)
        {
            if (!IsPlainStackSlotName(local.Register.Name) || !TryGetStackOffset(local, out var offset)) continue;

            // A third local at the same offset leaves the entry null as well.
            index.Locals[offset] = index.Locals.ContainsKey(offset) ? null : local;
        }

        if (index.Locals.Count == 0) return index;

        var legitimate = new HashSet<LocalVariable>();
        foreach (var local in index.Locals.Values)
            if (local != null) legitimate.Add(local);
        foreach (var current in method.ControlFlowGraph.Instructions)
        {
            // An address-of that repeats the one just counted in this instruction is not counted
            // again.
            LocalVariable textual = null;
            foreach (var operand in current.Operands)
                if (operand is AddressOfOperand { Value: LocalVariable address } && !ReferenceEquals(address, textual) && legitimate.Contains(address))
                {
                    textual = address;
                    index.AddressTaken[address] = index.AddressTaken.GetValueOrDefault(address) + 1;
                }

            if (current.OpCode == OpCode.Move && current.Operands.Count >= 2)
            {
                // Both directions are observed, so a slot gains the width of whatever it is loaded
                // from or stored to.
                ObserveWidth(index, legitimate, current.Operands[0], current.Operands[1]);
                ObserveWidth(index, legitimate, current.Operands[1], current.Operands[0]);
            }
            // Arithmetic and comparison operands are scalar uses of the slot.
            // `add $8, %base` is pointer advance and not a scalar promotion.
            else if (current.OpCode is OpCode.Subtract or OpCode.Divide or OpCode.Multiply or OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Equal or OpCode.NotEqual or OpCode.LessThan or OpCode.LessThanOrEqual or OpCode.GreaterThan or OpCode.GreaterThanOrEqual)
            {
                foreach (var operand in current.Operands)
                    if (operand is LocalVariable promoted && legitimate.Contains(promoted)) index.ScalarUses.Add(promoted);
            }
        }

        return index;
    }

    /// <summary>
    /// Widths come from a memory operand's size or a typed local's or field's value-type size;
    /// untyped locals and other operands give zero, which is not recorded.
    /// </summary>
    private static void ObserveWidth(SlotIndex index, HashSet<LocalVariable> slotLocals, object subject, object counterpart)
    {
        if (subject is not LocalVariable local || !slotLocals.Contains(local)) return;

        var width = counterpart switch
        {
            MemoryOperand memory => memory.ValueSize,
            LocalVariable otherLocal => otherLocal.Type == null ? 0 : X64CallingConventionResolver.GetValueTypeSize(otherLocal.Type),
            FieldReference fieldReference => X64CallingConventionResolver.GetValueTypeSize(fieldReference.Field.FieldType),
            _ => 0,
        };

        if (width > 0)
            (index.ObservedWidths.TryGetValue(local, out var widths) ? widths : index.ObservedWidths[local] = new HashSet<int>()).Add(width);
    }

    /// <summary>
    /// Each proof recorded for the graph is retried: the fill must copy the whole value produced by
    /// the single call defining the source, the saved layout and rows must be unchanged, and each
    /// store must write a lane loaded from the source at matching offset and width through private
    /// transports.
    /// </summary>
    internal static bool IsCertifiedReturnCapture(ISILControlFlowGraph graph, LocalVariable source, int sourceOffset, int size, LocalVariable local, Instruction use)
    {
        if (source == null || !ReturnCaptures.TryGetValue(graph, out var proofs)) return false;

        // Only a single call producing the source can own the returned value.
        var producers = graph.Instructions.Where(row => row.OpCode == OpCode.Call && row.Destination == source).ToArray();
        if (producers is not [{ } producer] || producer.Operands[0] is not MethodAnalysisContext callee) return false;
        foreach (var proof in proofs)
        {
            // The fill must copy the whole returned value into a range that
            // does not overlap the source range.
            var fill = proof.Fill;
            // A fill at 0x20 and a source at 0x28, both 16 bytes, overlap since 0x30 > 0x28 and
            // 0x38 > 0x20, so that proof is skipped.
            if (!ReferenceEquals(fill.Source, source) || fill.SourceOffset != 0 || fill.Size != size || fill.Offset + size > sourceOffset && sourceOffset + size > fill.Offset) continue;

            // The recorded block layout and instruction rows must still match
            // the graph exactly.
            if (proof.Layout.Length != graph.Blocks.Count || proof.Layout.Any(item => !graph.Blocks.Contains(item.Block) || (!item.Instructions.SequenceEqual(item.Block.Instructions)) ||
                                                                                      !item.Block.Instructions.Select(row => row.Index).SequenceEqual(item.Indices) ||
                                                                                      !item.Block.Predecessors.SequenceEqual(item.Predecessors) || !item.Block.Successors.SequenceEqual(item.Successors)) ||
                proof.Rows.Any(item => !graph.Instructions.Contains(item.Instruction) || item.Instruction.OpCode != item.OpCode ||
                                                                                          !item.Instruction.Operands.SequenceEqual(item.Operands) ||
                                                                                          item.Instruction.Address != item.Address ||
                                                                                          item.Instruction.Index != item.SourceIndex ||
                                                                                          item.Instruction.NumericConversion != null ||
                                                                                          item.Instruction.WidthExtension != null ||
                                                                                          item.Instruction.CarriesASpellableConversion ||
                                                                                          proof.Method.FrameAccessWidths.GetValueOrDefault((item.Instruction, 0)) != item.AccessWidth ||
                                                                                          proof.Method.FrameAccessWidths.GetValueOrDefault((item.Instruction, 1)) != item.ValueWidth)
               )
                continue;

            var definitions = BuildUniqueDefinitionMap(graph.Instructions);
            // A copy of the definition map in which each lane is rebound to its lane load, used
            // when proving the copy.
            var writerDefinitions = new Dictionary<LocalVariable, Instruction>(definitions);

            // Each store must write a lane that was loaded from the returned
            // value at the matching offset and with the store's width.
            var capture = new FrameFill(fill.Offset, fill.Size, fill.Source, fill.SourceOffset, fill.Stores, fill.SlotReused) { CaptureTransport = new(), NativeWrites = fill.NativeWrites?.ToList() ?? new() };
            var complete = true;
            foreach (var store in fill.Stores)
            {
                var width = proof.Method.FrameAccessWidths.GetValueOrDefault((store, 0));
                var lane = store.Operands[1] as LocalVariable;

                // A store at 0x28 in a fill starting at 0x20 must take a lane loaded from source
                // offset 8 with the store's width.
                if (lane == null || !TryGetFrameStoreOffset(store, out var target) ||
                    !TryResolveCapturedLane(proof.Method, lane, store, width, definitions, out var counterpartProducer, out var transports) ||
                    counterpartProducer.Operands[1] is not MemoryOperand { Base: LocalVariable { } captureSource, Index: null, Scale: 0, ValueSize: var sourceWidth, Addend: var sourceAddend } ||
                    !ReferenceEquals(captureSource, source) || sourceWidth != width || sourceAddend != target - fill.Offset)
                {
                    complete = false;
                    break;
                }

                writerDefinitions[lane] = counterpartProducer;
                capture.CaptureTransport.UnionWith(transports);
            }
            // Transports rebuilt from the stores must equal the recorded set exactly.
            if (!complete || !capture.CaptureTransport.SetEquals(fill.CaptureTransport) || !CapturedTransportIsPrivate(graph, capture)) continue;

            // All stores must sit in one block whose copy of the returned
            // value is proven.
            var storeBlock = graph.FindBlockByInstruction(fill.Stores[0]);
            if (storeBlock == null || fill.Stores.Any(store => graph.FindBlockByInstruction(store) != storeBlock) || !ProveCapturedReturnCopy(proof.Method, storeBlock, capture, writerDefinitions)) continue;

            // Every frame store in the graph becomes a native write with its access width and row
            // index.
            foreach (var instruction in graph.Instructions)
                if (TryGetFrameStoreOffset(instruction, out var destinationOffset))
                    capture.NativeWrites.Add(new(destinationOffset, proof.Method.FrameAccessWidths.GetValueOrDefault((instruction, 0)), instruction.Index, instruction));

            if (proof.Rows.Any(row => ReferenceEquals(row.Instruction, use)))
            {
                // A use recorded in the proof is certified when the proof also
                // writes the local.
                if (proof.Rows.Any(row => ReferenceEquals(row.Instruction.Destination, local))) return true;
            }

            // A call that uses the slot is certified when the captured value
            // still reaches it.
            if (ReferenceEquals(fill.Stores[0].Destination, local) && use.IsCall)
            {
                // The claimed fill is typed as the callee's return type and placed at the latest
                // spared store.
                var claimed = new ClaimedFill(fill.Offset, callee.ReturnType, fill.SparedStores.Max(row => row.Index), local, true, capture);
                if (SnapshotReachesUse(proof.Method, claimed, use)) return true;
            }
        }

        return false;
    }
}
