/*
 * Rewrites ISIL calls that write a value-type result through a hidden stack buffer so that they
 * return a typed local instead, then renames reads and writes of the buffer's stack slots as field
 * references on that local. The public Run drives three recoveries and hands delegates to the
 * internal Run. For each buffer-carrying call, the internal Run sizes the buffer and gathers the
 * rows the call dominates. It refuses the rewrite if any read escapes those rows, a copy has a
 * clashing type, or another producer's buffer would be retyped. CaptureFrameWrites must run before
 * a simplification pass and RecordDeletedFrameWrites after it, and their per-graph record lets the
 * read check count writes that simplification folded away. Stack slots are recognised only by a
 * "stack_" register name that carries a hexadecimal frame offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// All state is static. The only shared field is the per-graph table of surviving frame writes,
/// which HasUnprojectedRead reads and RecordDeletedFrameWrites replaces.
/// </summary>
public static class HiddenReturnBufferRecovery
{
    /// <summary>
    /// Frame writes captured before simplification that are still present,
    /// either unchanged or replaced by a Nop, keyed by their instruction.
    /// </summary>
    private static readonly ConditionalWeakTable<Graphs.ISILControlFlowGraph, Dictionary<Instruction, FrameWrite>>
        DeletedFrameWrites = new();

    /// <summary>
    /// Takes the control flow graph and the recorded frame access widths from the method and defers
    /// to the graph overload.
    /// </summary>
    internal static List<FrameWrite> CaptureFrameWrites(MethodAnalysisContext method)
    {
        return CaptureFrameWrites(method.ControlFlowGraph, method.FrameAccessWidths);
    }

    /// <summary>
    /// Scans every block for original stack-slot moves. Each one is recorded with its position,
    /// frame offset, width and value provenance. The list is meant to be handed to
    /// RecordDeletedFrameWrites once a later pass has changed the graph.
    /// </summary>
    internal static List<FrameWrite> CaptureFrameWrites(Graphs.ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction Row, int Operand), int> widths)
    {
        // The instruction list is taken once here. Both the definition map below and SourceRoots
        // work from it, so edits made to the graph afterwards are not reflected.
        var snapshot = graph.Instructions;
        // Unlike BuildUniqueDefinitionMap, this keeps every definition of a local, so phis and
        // reassigned locals are followed through all of their sources.
        var definitions = snapshot
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var result = new List<FrameWrite>();

        // Collects every local the source value can be traced to through definitions and operand
        // trees. Each defining Call met on the way is recorded as a SourceReturn instead of having
        // its arguments walked. A null result means the walk ran out of budget and the provenance
        // is unknown, which OverwriteMask treats as no overwrite.
        static HashSet<LocalVariable>? SourceRoots(object? source,
            List<SourceReturn> sourceReturns,
            Graphs.ISILControlFlowGraph graph,
            Dictionary<LocalVariable, Instruction[]> definitions)
        {
            var roots = new HashSet<LocalVariable>();
            // Every Walk entry spends one unit, including null and constant operands, so 512
            // bounds the whole traversal rather than its depth.
            var budget = 512;

            void Walk(object? operand)
            {
                // Once the budget is negative, every further call returns at once, and the final
                // return turns the partial set into null.
                if (--budget < 0)
                    return;

                switch (operand)
                {
                    case LocalVariable local:
                        // A local already in roots has been walked, which stops cycles through
                        // phis. A local with no definition is a root with nothing behind it.
                        if (!roots.Add(local) || !definitions.TryGetValue(local, out var defined))
                            break;

                        foreach (var definition in defined)
                        {
                            // A defining call is a boundary, because its bytes came from the
                            // callee. It is recorded with its block, index, native address and
                            // target operand for the later disjointness check. A call whose block
                            // cannot be found falls through and is walked like any other
                            // definition.
                            if (definition.OpCode == OpCode.Call
                                && graph.FindBlockByInstruction(definition) is { } defBlock)
                            {
                                sourceReturns.Add(new(definition, defBlock,
                                    defBlock.Instructions.IndexOf(definition),
                                    definition.Address, definition.Operands[0]));
                                continue;
                            }

                            // Operand 0 is included, so a call that was not recorded also walks
                            // its target operand. Walk ignores operands that are not locals or
                            // operand trees.
                            const int firstInput = 0;
                            for (var at = firstInput; at < definition.Operands.Count; at++)
                            {
                                // Skips the destination operand: index 1 for calls, which carry
                                // the target at index 0, and index 0 for every other opcode.
                                if (at != (definition.OpCode == OpCode.Call ? 1 : 0))
                                    Walk(definition.Operands[at]);
                            }
                        }
                        break;
                    // Address-of, memory and field operands are broken down to the locals they are
                    // built from, so an address computed from a slot also roots the value in that
                    // slot.
                    case AddressOfOperand address:
                        Walk(address.Value);
                        break;
                    case MemoryOperand memory:
                        Walk(memory.Base);
                        Walk(memory.Index);
                        break;
                    case FieldReference field:
                        Walk(field.Local);
                        Walk(field.Parent);
                        break;
                }
            }

            Walk(source);
            // Null is returned instead of a truncated set, which could otherwise look complete.
            return budget < 0 ? null : roots;
        }

        foreach (var block in graph.Blocks)
        {
            // The index within the block is kept so that the capture can later be matched by
            // position as well as by reference.
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];

                // Synthetic rows carry no native address; only original moves
                // are captured.
                if (instruction.Address == 0 || instruction.OpCode != OpCode.Move)
                    continue;

                // Requires exactly two operands, a stack-slot destination, and a positive recorded
                // width for operand 0. Example: a move into stack_28 recorded 8 bytes wide gives
                // offset 0x28 = 40 and width 8.
                if (instruction.Operands is not [LocalVariable destination, var source]
                    || !TryGetStackOffset(destination, out var offset)
                    || !widths.TryGetValue((instruction, 0), out var width)
                    || width <= 0)
                {
                    continue;
                }

                // A fresh list is made for each write, and SourceRoots fills it while walking that
                // write's source.
                var sourceReturns = new List<SourceReturn>();
                result.Add(new(instruction, block, index, instruction.Address, destination, source,
                    offset, width, SourceRoots(source, sourceReturns, graph, definitions), sourceReturns));
            }
        }

        // Entries follow block order, then row order, with one entry for each qualifying move.
        return result;
    }

    /// <summary>
    /// Method form of the graph overload below.
    /// </summary>
    internal static void RecordDeletedFrameWrites(MethodAnalysisContext method, List<FrameWrite> before)
    {
        RecordDeletedFrameWrites(method.ControlFlowGraph, before);
    }

    /// <summary>
    /// Keeps the captures that still sit at their original block, index and address, either
    /// unchanged or turned into an empty Nop, and stores them for HasUnprojectedRead. Any earlier
    /// record for the same graph is discarded.
    /// </summary>
    internal static void RecordDeletedFrameWrites(Graphs.ISILControlFlowGraph graph, List<FrameWrite> before)
    {
        var surviving = new Dictionary<Instruction, FrameWrite>();
        foreach (var entry in before)
        {
            // A row that moved or was removed, or whose block left the graph, no longer has a
            // reliable position, so it is dropped from the record.
            if (!WriteStillAtOriginalPosition(graph, entry))
                continue;

            // A write that was folded into a Nop is remembered as deleted; an
            // unchanged move is remembered as it was captured.
            if (entry.Row.OpCode == OpCode.Nop && entry.Row.Operands.Count == 0)
                surviving.TryAdd(entry.Row, entry with { Deleted = true });
            else if (entry.Row.OpCode == OpCode.Move
                     && entry.Row.Operands is [var destination, var source]
                     && destination == entry.Destination
                     && source == entry.Source)
                surviving.TryAdd(entry.Row, entry);
        }

        // ConditionalWeakTable.Add throws if the key is already present, so the old entry is
        // removed first. With no survivors, the graph ends up with no entry at all.
        DeletedFrameWrites.Remove(graph);
        if (surviving.Count > 0)
            DeletedFrameWrites.Add(graph, surviving);
    }

    /// <summary>
    /// Certifies that the exact row captured before backflow simplification is
    /// still the original frame write. Any deletion, replacement, or block
    /// movement leaves it out of the census.
    /// </summary>
    private static bool WriteStillAtOriginalPosition(Graphs.ISILControlFlowGraph graph, FrameWrite write)
    {
        // All four checks must hold: the block is still in the graph, the row kept its native
        // address, the index is still in range, and the object at that index is the very row
        // captured.
        return graph.Blocks.Contains(write.Block)
               && write.Row.Address == write.Address
               && write.Index < write.Block.Instructions.Count
               && ReferenceEquals(write.Block.Instructions[write.Index], write.Row);
    }

    /// <summary>
    /// Recover hidden return buffers in the method's control flow graph, after
    /// running the frame-field and frame-return copy recoveries.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        // The bindings are disposed when Run returns. Their ConsumerFor is passed below as the
        // certified-consumer source.
        using var bindings = NativeSelfReturnConsumerRecovery.Prepare(method);
        // The two copy recoveries run before the hidden-buffer rewrite, and their results are used
        // only in the combined return value.
        var frameFieldWrites = NativeFrameFieldCopyRecovery.Run(method, false);
        var frameReturnCopies = FrameReturnCopyRecovery.Run(method);
        // Native instructions are decoded at most once per Run, and only when the first qualifying
        // void call asks for them.
        Dictionary<ulong, Iced.Intel.Instruction>? native = null;
        // A callee counts as using a hidden buffer when it returns an oversized structure, uses a
        // generic return buffer, or is a normalized-output icall for this method.
        bool InspectsUnobservedNativeFrame(MethodAnalysisContext target) =>
            X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
            || X64CallingConventionResolver.UsesGenericReturnBuffer(target)
            || NativeIcallOutRefReturns.UsesNormalizedOutput(method, target);

        FieldAnalysisContext? FindField(TypeAnalysisContext type, long offset)
        {
            return MetadataResolver.FindFieldAtOffset(type, offset, false);
        }

        // ownsReturnBuffer leaves out the generic-return-buffer case. Producers that qualify only
        // that way are therefore ignored when looking for other producers whose buffers could be
        // retyped.
        var changedBySelfWrappers = Run(
            method.ControlFlowGraph,
            InspectsUnobservedNativeFrame,
            FindField,
            GetReturnSize,
            method.Locals,
            method.FrameAccessWidths,
            method,
            GetExactReturnSize,
            joinedStorageDecision: null,
            nativeInputsUnread: call =>
            {
                // Native inspection is tried only for a void call whose target operand is a raw
                // ulong address, in a 64-bit PE binary analysed with the x86 instruction set.
                // Anything else reports its inputs as read.
                if (call.OpCode != OpCode.CallVoid
                    || call.Operands.Count == 0
                    || call.Operands[0] is not ulong
                    || method.AppContext.Binary is not LibCpp2IL.PE.PE pe
                    || pe.is32Bit
                    || method.AppContext.InstructionSet is not X86InstructionSet)
                {
                    return false;
                }

                // The map is keyed by instruction pointer so that IsNativeRetOnlyObservation can
                // find the decoded instruction at the ISIL call's address.
                native ??= X86Utils.Iterate(method)
                    .ToDictionary(row => row.IP);

                // The reason string is discarded here, because only the verdict matters.
                return IsNativeRetOnlyObservation(
                    call, native,
                    target => NativeCallUtils.IsRetStub(method, target),
                    out _);
            },
            certifiedConsumer: bindings.ConsumerFor,
            unprojectedReadDecision: null,
            ownsReturnBuffer: target => X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
                || NativeIcallOutRefReturns.UsesNormalizedOutput(method, target),
            certifyOutputEpoch: null,
            certifiedScalarView: (producer, read, scalar, width) =>
                NativeIcallOutRefReturns.IsCertifiedCall(method, producer)
                && NativeIcallOutRefScalarView.Proves(
                    method.ControlFlowGraph.Instructions, read, scalar, width));
        NativeIcallOutRefReturns.RequireRecovered(method);

        // All three passes have already run at this point, so the OR cannot skip any of them. True
        // means at least one of them changed the graph.
        return changedBySelfWrappers || frameFieldWrites || frameReturnCopies;
    }

    /// <summary>
    /// The inline size of a value type whose layout comes unmodified from the
    /// original metadata, or 0 when no such layout can be certified.
    /// </summary>
    internal static int GetExactReturnSize(TypeAnalysisContext type)
    {
        // active holds the types on the current recursion path, so a type that contains itself by
        // value is refused instead of recursing forever.
        HashSet<TypeAnalysisContext> active = new();
        // 128 caps the total number of types visited across the whole check, not the depth.
        // Running out counts as not original.
        var budget = 128;

        // Overridden attributes, base types, offsets or field types mean the
        // layout is no longer the original one. Generic instances are checked
        // through their definition with the closed arguments substituted.
        bool OriginalLayout(TypeAnalysisContext value)
        {
            // Any override on the type, or a generic parameter with no fixed layout, disqualifies
            // the whole layout.
            if (--budget < 0
                || value.OverrideAttributes.HasValue
                || value.OverrideBaseType != null
                || value is GenericParameterTypeAnalysisContext)
                return false;
            // A reference-type field is stored inline as a pointer, so its own layout does not
            // matter.
            if (!value.IsValueType)
                return true;
            // Single-value types other than enums are accepted without walking their fields.
            if (!value.IsEnumType && ValueTypeStackBufferRecovery.IsSingleValueType(value))
                return true;

            // A self field cannot be a value inline. Keep the cycle explicit
            // rather than recursing through malformed metadata.
            if (!active.Add(value))
                return false;
            // The try/finally makes sure the type leaves the active path on every return,
            // including early refusals.
            try
            {
                // For a generic instance, the fields of its definition are checked, and each field
                // type is closed over the instance's arguments before recursing.
                var generic = value as GenericInstanceTypeAnalysisContext;
                var definition = generic?.GenericType ?? value;
                // The definition must come from metadata and must have no overridden attributes
                // and no overridden base type.
                if (definition.Definition == null || definition.OverrideAttributes != null
                                                  || definition.OverrideBaseType != null)
                    return false;
                foreach (var field in definition.Fields)
                {
                    // Every field, static ones included, must have metadata backing and no
                    // override. Only instance fields have their types checked recursively.
                    if (field.BackingData == null || field.OverrideAttributes != null
                                                  || field.OverrideOffset != null
                                                  || field.OverrideFieldType != null)
                        return false;
                    if (!field.IsStatic && !OriginalLayout(generic == null ? field.DefaultFieldType
                            : GenericInstantiation.Instantiate(field.DefaultFieldType, generic.GenericArguments,
                                Array.Empty<TypeAnalysisContext>())))
                        return false;
                }

                return true;
            }
            finally
            {
                // Removing the type on exit lets the same struct appear twice side by side, as in
                // a struct holding two fields of one type, without being taken for a cycle.
                active.Remove(value);
            }
        }

        try
        {
            // Besides an original layout, a type that needs a computed generic layout must have
            // one whose WidthsAreStoodIn is false, and the inline size must be obtainable. Only
            // then is that size returned.
            if (type.IsValueType && OriginalLayout(type)
                && (!GenericFieldLayout.NeedsComputedLayout(type)
                    || GenericFieldLayout.Get(type) is { WidthsAreStoodIn: false })
                && GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size,
                    out _))
                return size;
        }
        catch
        {
            // No original inline layout can be certified.
        }

        // Reached on refusal, and after any exception from the layout helpers.
        return 0;
    }

    /// <summary>
    /// Find hidden-return calls whose return buffer is not passed directly as a
    /// stack slot but as an address that resolves to one.
    /// </summary>
    public static HashSet<Instruction> FindCallsCarryingReturnBuffer(List<Instruction> instructions)
    {
        // Uses the x64 tests for oversized structures and generic return buffers.
        // Normalized-output icalls are picked up separately inside the overload.
        return FindCallsCarryingReturnBuffer(instructions, target =>
            X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
            || X64CallingConventionResolver.UsesGenericReturnBuffer(target));
    }

    /// <summary>
    /// Works in two passes. The first cheaply picks calls that have at least three operands, a
    /// method target and a hidden-buffer callee. The second keeps those whose buffer argument
    /// resolves to a stack slot and whose destination is not already one.
    /// </summary>
    internal static HashSet<Instruction> FindCallsCarryingReturnBuffer(List<Instruction> instructions,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer)
    {
        var calls = new HashSet<Instruction>();
        // Stays null until a candidate appears, so the definition map is built only when needed.
        List<Instruction>? suspicious = null;
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode != OpCode.Call
                || instruction.Operands.Count < 3
                || instruction.Operands[0] is not MethodAnalysisContext target)
            {
                continue;
            }

            // A normalized-output call qualifies even when the predicate rejects its target.
            if (usesHiddenReturnBuffer(target)
                || NativeIcallOutRefReturns.IsNormalizedOutputCall(instruction))
                (suspicious ??= []).Add(instruction);
        }

        if (suspicious == null)
            return calls;

        var definitions = BuildUniqueDefinitionMap(instructions);
        foreach (var call in suspicious)
        {
            // A call whose destination is itself a stack slot already receives its result in the
            // frame, so it is not reported.
            if (call.Operands[1] is LocalVariable { } directBuffer
                && TryGetStackOffset(directBuffer, out _))
            {
                continue;
            }

            // The buffer argument sits at index 2, or at index 3 when the native buffer trails the
            // receiver. Example: call M, dest, this, &stack_20 with a trailing buffer has the
            // buffer at index 3.
            var restored = call.NativeTrailingReturnBuffer ? 3 : 2;
            // The call must have an operand at that index, and that operand must resolve, directly
            // or through one copy, to a local that is a stack slot.
            if (call.Operands.Count <= restored
                || !TryGetAddressedLocal(call.Operands[restored], definitions, out var addressed)
                || !TryGetStackOffset(addressed, out _))
            {
                continue;
            }

            calls.Add(call);
        }

        return calls;
    }

    /// <summary>
    /// Whether the call passes the address of a stack slot as its hidden
    /// return buffer, and which slot and frame offset that is.
    /// </summary>
    private static bool CarriesReturnBuffer(Instruction call, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        out LocalVariable? addressed, out int bufferOffset)
    {
        // The outputs are reset first, so a false result never leaves stale values for the caller.
        addressed = null;
        bufferOffset = 0;
        // A trailing native return buffer is accepted only for parameterless
        // instance methods returning a value type with a known inline size.
        if (call.OpCode != OpCode.Call
            || call.Operands.Count <= (call.NativeTrailingReturnBuffer ? 3 : 2)
            || call.Operands[0] is not MethodAnalysisContext target
            || (call.NativeTrailingReturnBuffer
                && (target.IsStatic || target.Parameters.Count != 0
                    || !target.ReturnType.IsValueType
                    || !GenericFieldLayout.TryGetInlineSizeAndAlignment(
                        target.ReturnType, 8, 0, false, out _, out _)))
            || !TryGetAddressedLocal(call.Operands[call.NativeTrailingReturnBuffer ? 3 : 2],
                definitions, out addressed)
            || !TryGetStackOffset(addressed, out bufferOffset))
        {
            // Refused shapes: not a Call, too few operands, no method target, a trailing buffer on
            // an unsuitable callee, or a buffer argument that is not a stack-slot address.
            return false;
        }

        // The predicate is asked last, after the shape checks, so it only ever sees well-formed
        // calls.
        return usesHiddenReturnBuffer(target);
    }

    /// <summary>
    /// An original-frame write with the provenance needed to prove that recovery
    /// stripped its consumer rather than observing the value elsewhere.
    /// </summary>
    internal sealed record FrameWrite(Instruction Row, Graphs.Block Block, int Index, ulong Address,
        LocalVariable Destination, object? Source, int Offset, int Width, HashSet<LocalVariable>? SourceRoots,
        List<SourceReturn> SourceReturns)
    {
        /// <summary>
        /// Set when the captured write has since been replaced by a Nop.
        /// </summary>
        internal bool Deleted { get; init; }
    }

    /// <summary>
    /// A call in the value's definition chain.
    /// </summary>
    /// <param name="Target">The native method pointer carried by the
    /// ISIL call operand.</param>
    internal sealed record SourceReturn(Instruction Row, Graphs.Block Block, int Index, ulong Address,
        object Target)
    {
    }

    /// <summary>
    /// Rewrite every call that carries a hidden return buffer into one that
    /// returns the buffer as a typed result, provided no unprojected read,
    /// conflicting copy or other producer's buffer would be affected.
    /// </summary>
    internal static bool Run(Graphs.ISILControlFlowGraph graph,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> findField,
        Func<TypeAnalysisContext, int> getReturnSize,
        List<LocalVariable>? locals = null,
        IReadOnlyDictionary<(Instruction Row, int Operand), int>? frameAccessWidths = null,
        MethodAnalysisContext? censusMethod = null,
        Func<TypeAnalysisContext, int>? getExactReturnSize = null,
        Action<LocalVariable, string>? joinedStorageDecision = null,
        Func<Instruction, bool>? nativeInputsUnread = null,
        Func<Instruction, Instruction?>? certifiedConsumer = null,
        Action<Instruction, string>? unprojectedReadDecision = null,
        Func<MethodAnalysisContext, bool>? ownsReturnBuffer = null,
        Func<Instruction, LocalVariable, int, int, bool>? certifyOutputEpoch = null,
        Func<Instruction, Instruction, TypeAnalysisContext, int, bool>? certifiedScalarView = null)
    {
        // Records whether any call was rewritten, and becomes the method's result.
        var changed = false;
        // Built once before the loop. Rewrites of earlier calls in this loop do not update it, so
        // later checks see the definitions as they were on entry.
        var definitions = BuildUniqueDefinitionMap(graph.Instructions);
        // Joined slots are decided once, up front. The exact-size function, when supplied, sizes
        // the slots, and the ABI size is kept for the mismatch test.
        var joinedStorage = FindJoinedResultStorage(graph, definitions, usesHiddenReturnBuffer,
            getExactReturnSize ?? getReturnSize, getReturnSize, frameAccessWidths, joinedStorageDecision);

        // Iterates over a copy of the instruction list, so rewriting rows in place cannot disturb
        // the enumeration.
        foreach (var call in new List<Instruction>(graph.Instructions))
        {
            // Tracing only classifies each call as not a buffer user, already recovered, about to
            // be stripped, or refused. It changes nothing.
            if (RetBufTrace.Enabled && censusMethod != null && call.IsCall && call.Operands.Count > 0
                && call.Operands[0] is MethodAnalysisContext callee)
            {
                RetBufTrace.Record(censusMethod, call, usesHiddenReturnBuffer,
                    !usesHiddenReturnBuffer(callee) ? "notbuf"
                    : call.ReturnBufferRecovered ? "already"
                    : CarriesReturnBuffer(call, definitions, usesHiddenReturnBuffer, out _, out _) ? "strip"
                    : "refused");
            }

            // Calls that are already recovered are skipped, so running the pass again leaves them
            // as they are.
            if (call.ReturnBufferRecovered
                || !CarriesReturnBuffer(call, definitions, usesHiddenReturnBuffer, out var addressed, out var bufferOffset))
                continue;

            // This cast holds because CarriesReturnBuffer has already matched operand 0 as a
            // method.
            var returnType = ((MethodAnalysisContext)call.Operands[0]).ReturnType;
            // The call's existing destination, if it is a local. Later it is replaced by the typed
            // result.
            var nativeResult = call.Operands[1] as LocalVariable;
            // Example: an exact size of 0 with an ABI size of 24 gives an extent of 24. If both
            // are 0, the call is skipped.
            var exactSize = getExactReturnSize?.Invoke(returnType) ?? 0;
            var extent = exactSize > 0 ? exactSize : getReturnSize(returnType);
            if (extent <= 0)
                continue;

            if (RetBufTrace.Enabled && censusMethod != null)
                RetBufTrace.Record(censusMethod, call, usesHiddenReturnBuffer,
                    $"extent-physical:{extent}-abi:{getReturnSize(returnType)}");

            // The allowed uses are the rows dominated by the call, up to each path's next barrier.
            // Everything the rewrite renames must be in this set.
            var uses = BufferUsesBeforeNextAddressedCall(graph, call, bufferOffset, extent, definitions,
                frameAccessWidths);
            Instruction? consumer = null;
            // A certified consumer is accepted only if it is a void call that takes the native
            // result as operand 2 and is still in the graph. It joins the uses, so reading the
            // result there is allowed.
            if (nativeResult != null
                && certifiedConsumer?.Invoke(call) is { OpCode: OpCode.CallVoid } candidate
                && candidate.Operands.Count > 2
                && candidate.Operands[2] == nativeResult
                && graph.FindBlockByInstruction(candidate) != null)
            {
                consumer = candidate;
                uses.Add(candidate);
            }

            // Joined slots skip this test, because FindJoinedResultStorage has already shown that
            // each read follows a producer and that the address never escapes.
            if (!joinedStorage.Contains(addressed!))
            {
                // Without a callback from the caller, the refusal reason goes to the trace when
                // tracing is on, and is dropped otherwise.
                var refusal = unprojectedReadDecision;
                if (refusal == null && RetBufTrace.Enabled && censusMethod != null)
                    refusal = (row, reason) => RetBufTrace.Record(censusMethod, call, usesHiddenReturnBuffer,
                        $"unprojected-{reason}:{row.Address:X}:{row}");

                if (HasUnprojectedRead(graph, call, addressed!, nativeResult, bufferOffset, extent, uses, definitions,
                        frameAccessWidths, usesHiddenReturnBuffer, getExactReturnSize ?? getReturnSize,
                        nativeInputsUnread, refusal))
                    continue;
            }

            // Scalar reads are planned before the copy check, so those moves, which copy the
            // buffer into a narrower local, are not taken as conflicting.
            var scalarReads = PlanScalarRootReads(uses, addressed!, returnType, findField, frameAccessWidths,
                getExactReturnSize ?? getReturnSize,
                (read, scalar, width) => certifiedScalarView?.Invoke(call, read, scalar, width) ?? false);

            // A copy of the whole buffer into a local of another type means the value is used as
            // something else, so the call is left alone.
            if (HasConflictingCopy(uses, addressed!, nativeResult, returnType, scalarReads))
            {
                if (RetBufTrace.Enabled && censusMethod != null)
                    RetBufTrace.Record(censusMethod, call, usesHiddenReturnBuffer, "conflicting-copy");
                continue;
            }

            // The call is also left alone when the new type would flow into a different producer's
            // still-hidden buffer whose return type differs.
            if (WouldRetypeAnotherProducerBuffer(graph, call, addressed!, nativeResult, returnType, uses, scalarReads,
                    definitions, usesHiddenReturnBuffer, ownsReturnBuffer))
            {
                if (RetBufTrace.Enabled && censusMethod != null)
                    RetBufTrace.Record(censusMethod, call, usesHiddenReturnBuffer, "conflicting-producer-epoch");
                continue;
            }

            // A joined slot becomes the result itself. Otherwise a fresh register version is
            // opened, so rows before the call keep the old slot.
            var result = joinedStorage.Contains(addressed!) ? addressed! : OpenPostCallVersion(addressed!, locals);
            result.Type = returnType;
            result.IsReturnBuffer = true;
            // The call's destination becomes the typed result and the buffer argument is removed.
            // Example: call M, r, this, &stack_20 becomes call M, stack_20_ret, this.
            call.Operands[1] = result;
            call.Operands.RemoveAt(call.NativeTrailingReturnBuffer ? 3 : 2);
            // The consumer now reads the typed result instead of the old native result.
            if (consumer != null)
                consumer.Operands[2] = result;

            // Each planned scalar read now reads the leading field at offset 0 of the result. Its
            // recorded width exists, because PlanScalarRootReads returns nothing when widths are
            // null.
            foreach (var (read, scalarField) in scalarReads)
            {
                read.Operands[1] = new FieldReference(scalarField, result, 0, null)
                {
                    Origin = new MemoryOperand(result, null, 0, 0, frameAccessWidths![(read, 1)]),
                    ResolvedAgainst = returnType,
                };
            }

            // When a new version was opened, uses of the old slot within the allowed rows move to
            // it. Address-of inputs that only feed indirect calls are redirected as well.
            if (result != addressed)
            {
                ReplaceNativeResultUses(graph, call, addressed!, result, uses);
                ProjectIndirectConsumerAddresses(graph, uses, addressed!, result);
            }

            // The native result is replaced too, unless it already is the result.
            if (nativeResult != null && nativeResult != result)
                ReplaceNativeResultUses(graph, call, nativeResult, result, uses);

            // Renames stack-slot accesses inside the buffer range as field references, but only in
            // allowed rows at or after the call's index.
            foreach (var row in graph.Instructions)
            {
                if (row.Index < call.Index || !uses.Contains(row))
                    continue;

                for (var operand = 0; operand < row.Operands.Count; operand++)
                {
                    // A move whose source is the whole result but whose destination records a
                    // narrower chunk is rewritten to read the leaf field at offset 0 with that
                    // width.
                    if (operand == 1 && row.Operands[1] == result
                        && LeadingChunk(row, returnType, extent, result, censusMethod) is { } chunk)
                    {
                        row.Operands[1] = chunk;
                        continue;
                    }

                    // Only stack-slot locals are renamed, and never the result or the buffer slot
                    // itself.
                    if (row.Operands[operand] is not LocalVariable slot || slot == result || slot == addressed
                        || !TryGetStackOffset(slot, out var slotOffset))
                        continue;

                    // Example: a buffer at 0x20 with extent 24 covers offsets 32 to 55. Slot
                    // stack_28 gives field offset 8, while stack_38 gives 24 and is left alone.
                    var fieldOffset = slotOffset - bufferOffset;
                    if (fieldOffset < 0 || fieldOffset >= extent)
                        continue;

                    var field = findField(returnType, fieldOffset);
                    var chunkWidth = ChunkWidth(row, operand);
                    // A positive recorded access width wins. Otherwise the chunk width is used,
                    // which may be 0.
                    var width = frameAccessWidths?.GetValueOrDefault((row, operand)) is int recorded and > 0
                        ? recorded
                        : chunkWidth;
                    // A field found by offset is descended to its leaf. Failing that, a nested
                    // path of the access width is looked up, treated as a chunk when the width
                    // came from the chunk.
                    var reference = field != null
                        ? DescendToLeafField(new FieldReference(field, result, fieldOffset, null), findField)
                        : NameInterior(returnType, fieldOffset, width, width == chunkWidth, result, censusMethod);
                    // Renaming is skipped when no name is found, or when a stack-slot address
                    // would be stored into a scalar field.
                    if (reference == null || !StoredValueCanBeField(row, operand, field ?? reference.Field, definitions))
                        continue;

                    // With no known width, the reference carries no origin.
                    if (width > 0)
                    {
                        reference.Origin = new MemoryOperand(result, null, fieldOffset, 0, width);
                        reference.ResolvedAgainst = returnType;
                    }

                    // NativeWidth is set on destinations and on move sources when a positive width
                    // was captured for that operand.
                    if ((operand == 0 || (row.OpCode == OpCode.Move && operand == 1))
                        && frameAccessWidths != null
                        && frameAccessWidths.TryGetValue((row, operand), out var nativeWidth)
                        && nativeWidth > 0)
                        reference.NativeWidth = nativeWidth;

                    row.Operands[operand] = reference;
                }
            }

            // The call is marked even when no slot was renamed, so later passes and reruns skip
            // it.
            call.ReturnBufferRecovered = true;
            // An output epoch is remembered only when the exact size is known and the certifier
            // accepts it.
            if (exactSize > 0 && certifyOutputEpoch != null
                && certifyOutputEpoch(call, result, bufferOffset, exactSize))
                RecoveredFrameOutputEpochs.Remember(graph, call, result, bufferOffset, exactSize);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Whether a void call only reaches a native stub that returns at once, so
    /// its inputs are never read. The reason names the last check reached.
    /// </summary>
    internal static bool IsNativeRetOnlyObservation(Instruction call,
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, Func<ulong, bool> isRetStub, out string reason)
    {
        // reason names the stage that failed, or "accepted" on success. Callers that need only the
        // verdict can discard it.
        reason = "call-shape";
        if (call.OpCode != OpCode.CallVoid || call.Operands.Count == 0 || call.Operands[0] is not ulong target)
            return false;

        reason = "native-call";
        // The decoded native instruction at the call's address must be a rel32 near call whose
        // target equals the ISIL target.
        if (!native.TryGetValue(call.Address, out var instruction)
            || instruction.IP != call.Address
            || instruction.Code != Iced.Intel.Code.Call_rel32_64
            || instruction.NearBranchTarget != target)
            return false;

        reason = "native-body";
        // Last, the target itself must be a stub that simply returns.
        if (!isRetStub(target))
            return false;

        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Whether a use copies the buffer or the native result into a local typed
    /// as something other than the return type, other than a planned scalar read.
    /// </summary>
    private static bool HasConflictingCopy(HashSet<Instruction> uses, LocalVariable addressed,
        LocalVariable? nativeResult, TypeAnalysisContext returnType,
        Dictionary<Instruction, FieldAnalysisContext>? scalarReads = null)
    {
        // Only two-local moves with a typed destination count. An untyped destination, or one of
        // the same snapshot type as the return type, is not a conflict.
        return uses.Any(row => row.OpCode == OpCode.Move
                               && row.Operands is [LocalVariable { Type: { } copyType }, LocalVariable source]
                               && (source == addressed || source == nativeResult)
                               && !ValueTypeStackBufferRecovery.SameSnapshotType(copyType, returnType)
                               && scalarReads?.ContainsKey(row) != true);
    }

    /// <summary>
    /// Plan reads of the whole buffer that really read only its single leading
    /// public scalar field, for sequential-layout types whose first field ends
    /// before any other.
    /// </summary>
    private static Dictionary<Instruction, FieldAnalysisContext> PlanScalarRootReads(HashSet<Instruction> uses,
        LocalVariable addressed, TypeAnalysisContext type,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> findField,
        IReadOnlyDictionary<(Instruction Row, int Operand), int>? widths,
        Func<TypeAnalysisContext, int> exactSize,
        Func<Instruction, TypeAnalysisContext, int, bool>? certifiedScalarView = null)
    {
        // An empty plan means no move is exempted from the copy check or rewritten as a field
        // read.
        var reads = new Dictionary<Instruction, FieldAnalysisContext>();
        FieldAnalysisContext? field = null;
        // field is assigned inside this chain and used by the later conditions. The type must be a
        // non-generic metadata type without explicit layout. Its field at offset 0 must be a
        // public instance field declared by that very type, alone at its default offset, with a 4-
        // or 8-byte integer or floating-point type. Its default offset must be 0 or twice the
        // pointer size, which is 16 with 8-byte pointers.
        var unsupported = widths == null
                          || type.Definition == null
                          || type.OverrideAttributes.HasValue
                          || (type.DefaultAttributes & TypeAttributes.LayoutMask) == TypeAttributes.ExplicitLayout
                          || (field = findField(type, 0)) == null
                          || field.IsStatic
                          || type is GenericInstanceTypeAnalysisContext
                          || field.BackingData == null
                          || field.OverrideAttributes.HasValue
                          || field.OverrideOffset.HasValue
                          || field.OverrideFieldType != null
                          || (field.DefaultOffset != 0
                              && field.DefaultOffset != type.AppContext.Binary.PointerSizeBytes * 2)
                          || type.Fields.Count(f => !f.IsStatic && f.DefaultOffset == field.DefaultOffset) != 1
                          || (field.DefaultAttributes & FieldAttributes.FieldAccessMask) != FieldAttributes.Public
                          || !ValueTypeStackBufferRecovery.SameSnapshotType(field.DeclaringType, type)
                          || field.FieldType.Type is not (>= Il2CppTypeEnum.IL2CPP_TYPE_I4
                              and <= Il2CppTypeEnum.IL2CPP_TYPE_R8);
        if (unsupported)
            return reads;

        // The field must be strictly smaller than the whole type, and no other instance field may
        // start before the field ends. Example: a 4-byte field at 0 with another field at 4
        // passes, while a field at 2 refuses.
        var size = exactSize(field!.FieldType);
        if (size <= 0 || size >= exactSize(type)
                      || type.Fields.Any(f => !f.IsStatic && f != field
                                                          && f.DefaultOffset < field.DefaultOffset + size))
            return reads;

        foreach (var row in uses)
        {
            // Candidates are original moves, without conversion, from the buffer slot into a local
            // that is untyped or has the field's type.
            if (row.Address == 0 || row.OpCode != OpCode.Move
                                 || row.NumericConversion.HasValue || row.WidthExtension.HasValue
                                 || row.Operands is not [LocalVariable target, LocalVariable source]
                                 || source != addressed
                                 || (target.Type != null
                                     && !ValueTypeStackBufferRecovery.SameSnapshotType(target.Type, field.FieldType)))
                continue;

            var width = widths!.GetValueOrDefault((row, 1));
            // A read exactly the field's size is planned. A wider read, up to the whole type, is
            // planned only when the certified scalar view vouches for it.
            if (width == size
                || (width > size && width <= exactSize(type)
                                 && certifiedScalarView != null
                                 && certifiedScalarView(row, field.FieldType, size)))
                reads.Add(row, field);
        }

        return reads;
    }

    /// <summary>
    /// Whether typing this call's result would flow, through copies and stack
    /// slots sharing a frame register, into another producer's still-hidden
    /// buffer whose return type differs.
    /// </summary>
    private static bool WouldRetypeAnotherProducerBuffer(Graphs.ISILControlFlowGraph graph, Instruction call,
        LocalVariable addressed, LocalVariable? nativeResult, TypeAnalysisContext type, HashSet<Instruction> uses,
        Dictionary<Instruction, FieldAnalysisContext> scalarReads,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        Func<MethodAnalysisContext, bool>? ownsReturnBuffer)
    {
        // Maps each other unrecovered producer's buffer slot to the return types written into it.
        // Producers that the ownership test rejects are skipped.
        var owners = new Dictionary<LocalVariable, List<TypeAnalysisContext>>();
        foreach (var row in graph.Instructions)
        {
            if (row == call || row.ReturnBufferRecovered
                            || !CarriesReturnBuffer(row, definitions, usesHiddenReturnBuffer, out var buffer, out _))
                continue;

            var producer = (MethodAnalysisContext)row.Operands[0];
            if (ownsReturnBuffer != null && !ownsReturnBuffer(producer))
                continue;

            if (!owners.TryGetValue(buffer!, out var types))
                owners.Add(buffer!, types = []);
            types.Add(producer.ReturnType);
        }

        // With no other producer buffer, nothing can be retyped wrongly.
        if (owners.Count == 0)
            return false;

        // Groups address-taken stack locals by register number when several versions exist. Those
        // versions share one frame slot, so a type that reaches one reaches the others. The prefix
        // test here is "stack" without the underscore that TryGetStackOffset uses.
        var families = graph.Instructions
            .SelectMany(row => row.Operands)
            .OfType<AddressOfOperand>()
            .Select(address => address.Value)
            .OfType<LocalVariable>()
            .Where(local => local.Register.Name.StartsWith("stack", StringComparison.Ordinal))
            .Distinct()
            .GroupBy(local => local.Register.Number)
            .Where(group => group.Count() > 1)
            .Select(group => group.ToArray())
            .ToArray();
        var peers = new Dictionary<LocalVariable, LocalVariable[]>();
        foreach (var family in families)
        {
            foreach (var member in family)
                peers.Add(member, family);
        }

        // Links the sources and destinations of plain moves and phis in both directions, so a type
        // spreads along copies either way.
        var edges = new Dictionary<LocalVariable, HashSet<LocalVariable>>();

        void Edge(LocalVariable left, LocalVariable right)
        {
            if (!edges.TryGetValue(left, out var targets))
                edges.Add(left, targets = []);
            targets.Add(right);
        }

        var seeds = new HashSet<(LocalVariable Local, TypeAnalysisContext Type)>();
        foreach (var row in graph.Instructions)
        {
            if (row.OpCode is not (OpCode.Move or OpCode.Phi)
                || row.NumericConversion.HasValue || row.WidthExtension.HasValue
                || row.Destination is not LocalVariable destination)
                continue;

            foreach (var operand in row.Operands.Skip(1))
            {
                if (operand is not LocalVariable source)
                    continue;

                // A copy of the buffer or native result among the uses seeds the search at its
                // destination. The seed carries the return type, or the field type for a planned
                // scalar read. No edge is made, so the type does not spread back into the buffer.
                if (uses.Contains(row) && (source == addressed || source == nativeResult))
                {
                    seeds.Add((destination, scalarReads.TryGetValue(row, out var scalar) ? scalar.FieldType : type));
                    continue;
                }

                Edge(source, destination);
                Edge(destination, source);
            }
        }

        var seen = new HashSet<(LocalVariable Local, TypeAnalysisContext Type)>();
        var queue = new Queue<(LocalVariable Local, TypeAnalysisContext Type)>(seeds);
        // After 4096 dequeues the search gives up and reports a conflict, so a graph too large to
        // search refuses the rewrite.
        var budget = 4096;
        while (queue.TryDequeue(out var item))
        {
            if (!seen.Add(item))
                continue;
            if (--budget < 0)
                return true;

            var (current, projectedType) = item;
            // A conflict is an owner buffer, reached by the search, that is not already typed as
            // the projected type and has at least one producer type that differs.
            if (owners.TryGetValue(current, out var ownerTypes)
                && (current.Type == null || !ValueTypeStackBufferRecovery.SameSnapshotType(current.Type, projectedType))
                && ownerTypes.Any(owner => !ValueTypeStackBufferRecovery.SameSnapshotType(owner, projectedType)))
                return true;

            // A local already typed as something else stops the spread, but it is not itself a
            // conflict.
            if (current.Type != null && !ValueTypeStackBufferRecovery.SameSnapshotType(current.Type, projectedType))
                continue;

            if (edges.TryGetValue(current, out var neighbours))
            {
                foreach (var neighbour in neighbours)
                    queue.Enqueue((neighbour, projectedType));
            }

            // Slot versions are crossed only when every one of them is untyped or already has the
            // projected type's full name.
            if (peers.TryGetValue(current, out var sharing)
                && sharing.All(peer => peer.Type == null || peer.Type.FullName == projectedType.FullName))
            {
                foreach (var peer in sharing)
                    queue.Enqueue((peer, projectedType));
            }
        }

        return false;
    }

    /// <summary>
    /// Walk every control path after the call and report whether any row
    /// outside the allowed uses reads the buffer's bytes (directly, through
    /// the native result, or through a derived address) before the buffer is
    /// wholly overwritten or the same producer writes it again.
    /// </summary>
    private static bool HasUnprojectedRead(Graphs.ISILControlFlowGraph graph, Instruction call,
        LocalVariable addressed, LocalVariable? nativeResult, int start, int extent, HashSet<Instruction> allowed,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<(Instruction Row, int Operand), int>? widths,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        Func<TypeAnalysisContext, int> getExactReturnSize,
        Func<Instruction, bool>? nativeInputsUnread,
        Action<Instruction, string>? refused = null)
    {
        // The instruction list is fetched lazily and then shared by every helper below.
        List<Instruction>? snapshot = null;
        var first = graph.FindBlockByInstruction(call);
        // A call that is not found in any block cannot be walked, so it is refused.
        if (first is null)
            return true;

        // Dominance is built once and used by the provenance, overwrite and scalar-input checks.
        var dominance = Graphs.DominatorInfo.ForDominanceQueries(graph);
        var allDefinitions = Snapshot()
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // visited holds every walk state explored. active holds only those on the current path,
        // and is used to spot a loop that comes back in a different state.
        var visited = new HashSet<(Graphs.Block Block, int Index, ulong Overwritten, bool PendingAddress,
            bool KilledEpoch, Graphs.Block? Incoming)>();
        var active = new HashSet<(Graphs.Block Block, int Index, ulong Overwritten, bool PendingAddress,
            bool KilledEpoch, Graphs.Block? Incoming)>();
        // Every Walk entry costs one unit, and running out refuses the rewrite.
        var budget = 4096;
        // Null when no frame writes were recorded for this graph.
        DeletedFrameWrites.TryGetValue(graph, out var deletedWrites);
        // One bit per buffer byte when the extent is 1 to 64 bytes. Example: extent 24 gives
        // 0xFFFFFF and extent 64 gives all ones. Any other extent gives 0, which turns byte
        // tracking off.
        var fullMask = extent is > 0 and <= 64 ? extent == 64 ? ulong.MaxValue : (1UL << extent) - 1 : 0UL;
        // These two flags are rewritten for each row inside Walk and read by the nested helpers,
        // so they describe the row being examined.
        var frameKilled = false;
        var recoveredEpochKilled = false;
        // Rows in the current block that wrote a local. The set is swapped out and restored around
        // each block visit.
        var currentBlockWrites = new HashSet<Instruction>();
        // Computed lazily, the first time a pending alias meets a call.
        List<Instruction>? aliasUses = null;

        // Starts right after the call, with nothing overwritten, no pending alias, no killed epoch
        // and no incoming block.
        return Walk(first, first.Instructions.IndexOf(call) + 1, 0, false, false, null);

        List<Instruction> Snapshot() => snapshot ??= graph.Instructions;

        // A captured write whose value came from an earlier hidden-return call
        // only counts if that call wrote a buffer disjoint from this one.
        bool SourceReturnIsDisjoint(SourceReturn source, FrameWrite write)
        {
            // The source call must still be the captured row at its place. It must be a metadata
            // method with no overrides, whose pointer equals the recorded target, returning a
            // value type through a hidden buffer. It must also dominate and precede the write.
            if (source.Address == 0
                || source.Row.Address != source.Address
                || !graph.Blocks.Contains(source.Block)
                || source.Index >= source.Block.Instructions.Count
                || !ReferenceEquals(source.Block.Instructions[source.Index], source.Row)
                || source.Row.OpCode != OpCode.Call
                || source.Row.Operands[0] is not MethodAnalysisContext target
                || target.Definition == null
                || target.OverrideReturnType != null
                || target.OverrideAttributes.HasValue
                || target.OverrideImplAttributes.HasValue
                || source.Target is not ulong pointer
                || target.UnderlyingPointer != pointer
                || !target.ReturnType.IsValueType
                || !usesHiddenReturnBuffer(target)
                || !dominance.Dominates(source.Block, write.Block)
                || (source.Block == write.Block && source.Index >= write.Index))
                return false;

            // The source's buffer offset comes from its recovered destination slot, or from its
            // buffer argument if that is still hidden.
            var offset = 0;
            var recovered = source.Row.ReturnBufferRecovered
                            && source.Row.Destination is LocalVariable { IsReturnBuffer: true } returned
                            && TryGetStackOffset(returned, out offset);
            if (!recovered && !CarriesReturnBuffer(source.Row, definitions, usesHiddenReturnBuffer, out _, out offset))
                return false;

            var size = getExactReturnSize(target.ReturnType);
            // Disjoint means the two byte ranges do not overlap. Example: this buffer at 32 with
            // extent 24 spans 32 to 55. A source buffer at 56 with size 8 is disjoint, while one
            // at 48 is not.
            return size > 0 && (offset >= (long)start + extent || (long)offset + size <= start);
        }

        // The buffer bytes this row certainly overwrites, as a bit mask.
        ulong OverwriteMask(Instruction row)
        {
            // With byte tracking off, no row adds to the mask.
            if (fullMask == 0)
                return 0;

            int offset, width;
            // A recorded write still in place counts, even when it was folded into a Nop, as long
            // as the row matches the form it was recorded in.
            if (deletedWrites != null
                && deletedWrites.TryGetValue(row, out var captured)
                && WriteStillAtOriginalPosition(graph, captured)
                && (captured.Deleted
                    ? row.OpCode == OpCode.Nop && row.Operands.Count == 0
                    : row.OpCode == OpCode.Move
                      && row.Operands is [var writtenTo, var written]
                      && writtenTo == captured.Destination
                      && written == captured.Source))
            {
                // The write may just copy the buffer's own bytes, so it is not counted, when its
                // provenance is unknown, its value is rooted in the frame or the native result, or
                // a source call's buffer may overlap.
                if (captured.SourceRoots == null
                    || captured.SourceRoots.Any(IsFrameOrResult)
                    || captured.SourceReturns.Any(returned => !SourceReturnIsDisjoint(returned, captured)))
                    return 0;

                offset = captured.Offset;
                width = captured.Width;
            }
            else if (row.OpCode != OpCode.Move
                     || row.Operands is not [LocalVariable target, var value]
                     || value is not (sbyte or byte or short or ushort or int or uint or long or ulong or float
                         or double)
                     || !TryGetStackOffset(target, out offset)
                     || widths == null
                     || !widths.TryGetValue((row, 0), out width)
                     || width <= 0)
            {
                // Outside the recorded writes, only a numeric constant stored to a stack slot with
                // a positive recorded width counts.
                return 0;
            }

            // The mask covers the part of the write inside the buffer, as buffer-relative bits.
            // Example: a buffer at 32 with extent 24 and a write at 40 of width 8 gives bits 8 to
            // 15, which is 0xFF00.
            var low = Math.Max((long)start, offset);
            var high = Math.Min((long)start + extent, (long)offset + width);
            var mask = 0UL;
            for (var at = low; at < high; at++)
                mask |= 1UL << (int)(at - start);
            return mask;
        }

        // The native result, or any stack slot, may hold the buffer's bytes.
        bool IsFrameOrResult(LocalVariable local) => local == nativeResult || TryGetStackOffset(local, out _);

        // A single-definition pointer local holding the address of a byte in
        // the buffer.
        bool IsBufferAddressDefinition(Instruction row)
        {
            // The pointer must be a non-parameter, non-slot local with one definition, and that
            // definition takes the address of a slot whose offset lies inside the buffer.
            return row.OpCode == OpCode.Move
                   && !row.NumericConversion.HasValue
                   && !row.WidthExtension.HasValue
                   && row.Operands is [LocalVariable pointer, AddressOfOperand { Value: LocalVariable frame }]
                   && pointer.ParameterIndex < 0
                   && !TryGetStackOffset(pointer, out _)
                   && allDefinitions.TryGetValue(pointer, out var pointerDefinitions)
                   && pointerDefinitions.Length == 1
                   && TryGetStackOffset(frame, out var offset)
                   && offset >= start
                   && offset < (long)start + extent;
        }

        // A buffer address, or a copy of one into a local or into an 8-byte
        // stack home that nothing else addresses.
        bool IsBufferAliasCopy(Instruction row)
        {
            // A direct buffer address definition counts as an alias copy.
            if (IsBufferAddressDefinition(row))
                return true;

            // Otherwise the row must copy a pointer defined that way, without conversion, into
            // another single-definition, non-parameter local.
            if (row.OpCode != OpCode.Move
                || row.NumericConversion.HasValue
                || row.WidthExtension.HasValue
                || row.Operands is not [LocalVariable alias, LocalVariable pointer]
                || alias.ParameterIndex >= 0
                || !allDefinitions.TryGetValue(alias, out var aliasDefinitions)
                || aliasDefinitions.Length != 1
                || !allDefinitions.TryGetValue(pointer, out var pointerDefinitions)
                || pointerDefinitions.Length != 1
                || !IsBufferAddressDefinition(pointerDefinitions[0]))
                return false;

            // A non-slot alias is accepted. A slot alias must be an 8-byte write to a home whose
            // address nothing in the method takes.
            if (!TryGetStackOffset(alias, out var home))
                return true;

            if (widths == null || widths.GetValueOrDefault((row, 0)) != 8)
                return false;

            bool AddressesHome(object? operand)
            {
                return operand switch
                {
                    AddressOfOperand { Value: LocalVariable slot } => TryGetStackOffset(slot, out var offset)
                                                                      && offset == home,
                    AddressOfOperand address => AddressesHome(address.Value),
                    MemoryOperand memory => AddressesHome(memory.Base) || AddressesHome(memory.Index),
                    FieldReference field => AddressesHome(field.Parent)
                                            || (field.Local != null
                                                && TryGetStackOffset(field.Local, out var fieldOffset)
                                                && fieldOffset == home),
                    _ => false,
                };
            }

            // Any instruction that addresses the home could reach the alias through memory, so the
            // copy is not accepted as a tracked alias.
            return !Snapshot().Any(instruction => instruction.Operands.Any(AddressesHome));
        }

        // Whether any use of a buffer alias can still run from this point.
        bool AliasUsedLater(Graphs.Block block, int index)
        {
            // Built once per check: every row that reads any buffer alias through its operand
            // trees, whatever the walk position.
            if (aliasUses == null)
            {
                aliasUses = [];
                foreach (var definition in Snapshot())
                {
                    if (definition.Destination is not LocalVariable alias || !IsBufferAliasCopy(definition))
                        continue;

                    // The excluded index is the destination: 1 for calls and indirect calls with a
                    // local destination, 0 for other rows with one, and none when the destination
                    // is not a local.
                    aliasUses.AddRange(Snapshot().Where(use => use.Operands
                        .Where((_, at) => at != (use.Destination is LocalVariable
                            ? use.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0
                            : -1))
                        .Any(operand => LocalRootContains(operand, alias))));
                }
            }

            // With no alias uses at all, nothing can read through an alias later.
            if (aliasUses.Count == 0)
                return false;

            // Reachability starts from the successors, so the current block counts only if a loop
            // leads back to it. Its rows from index onward are checked separately.
            var reachable = new HashSet<Graphs.Block>();
            var queue = new Queue<Graphs.Block>(block.Successors);
            while (queue.TryDequeue(out var next))
            {
                if (!reachable.Add(next))
                    continue;
                foreach (var successor in next.Successors)
                    queue.Enqueue(successor);
            }

            return aliasUses.Any(use => graph.FindBlockByInstruction(use) is { } useBlock
                                        && (reachable.Contains(useBlock)
                                            || (useBlock == block && useBlock.Instructions.IndexOf(use) >= index)));
        }

        // A load of an exact scalar field into a local of the same type.
        bool IsScalarFieldLoad(LocalVariable local, Instruction definition, bool requireAllowed = true)
        {
            // The load must be an allowed use unless the caller waives that. It must move a field
            // reference, without conversion, into a local of the same type, and read exactly one
            // scalar of that type.
            if ((requireAllowed && !allowed.Contains(definition))
                || definition.OpCode != OpCode.Move
                || definition.NumericConversion.HasValue
                || definition.WidthExtension.HasValue
                || definition.Operands is not [LocalVariable target, FieldReference field]
                || local != target
                || target.Type == null
                || !ValueTypeStackBufferRecovery.SameSnapshotType(target.Type, field.Field.FieldType))
                return false;

            return IsExactScalarFieldRead(field, target.Type, widths?.GetValueOrDefault((definition, 1)) ?? 0);
        }

        // Scalar arithmetic whose inputs are exact scalar field reads or
        // dominating loads of them.
        bool IsScalarFieldArithmetic(LocalVariable local, Instruction definition)
        {
            // Only an allowed add or subtract with two inputs qualifies, writing a local typed as
            // a 4- or 8-byte scalar.
            if (!allowed.Contains(definition)
                || definition.OpCode is not (OpCode.Add or OpCode.Subtract)
                || definition.NumericConversion.HasValue
                || definition.WidthExtension.HasValue
                || definition.Operands.Count != 3
                || definition.Destination != local
                || local.Type == null
                || ScalarWidth(local.Type) == 0)
                return false;

            var width = widths?.GetValueOrDefault((definition, 0)) ?? 0;
            // Any recorded width, on the destination or on either input, must equal the scalar
            // width. 0 means no width was recorded.
            if (width != 0 && width != ScalarWidth(local.Type))
                return false;

            for (var at = 1; at < 3; at++)
            {
                var operandWidth = widths?.GetValueOrDefault((definition, at)) ?? 0;
                if (operandWidth != 0 && operandWidth != ScalarWidth(local.Type))
                    return false;

                if (definition.Operands[at] is FieldReference field
                    && IsExactScalarFieldRead(field, local.Type, operandWidth))
                    continue;

                // An input local must have one definition that is a scalar field load. That load
                // need not be an allowed use, but it must dominate and come before the arithmetic.
                if (definition.Operands[at] is LocalVariable input
                    && input.Type != null
                    && ValueTypeStackBufferRecovery.SameSnapshotType(input.Type, local.Type)
                    && allDefinitions.TryGetValue(input, out var inputDefinitions)
                    && inputDefinitions is [var inputDefinition]
                    && IsScalarFieldLoad(input, inputDefinition, false)
                    && graph.FindBlockByInstruction(inputDefinition) is { } inputBlock
                    && graph.FindBlockByInstruction(definition) is { } block
                    && dominance.Dominates(inputBlock, block)
                    && (inputBlock != block
                        || inputBlock.Instructions.IndexOf(inputDefinition) < block.Instructions.IndexOf(definition)))
                    continue;

                return false;
            }

            return true;
        }

        // A whole-extent copy into a frame slot that does not overlap the buffer.
        bool IsDisjointWholeCopy(Instruction definition)
        {
            // Applies only to extents above 8 bytes. A whole copy into a slot outside the buffer
            // makes that slot a separate value, so its local is not traced back to the buffer.
            return extent > 8
                   && definition.OpCode == OpCode.Move
                   && !definition.NumericConversion.HasValue
                   && !definition.WidthExtension.HasValue
                   && definition.Operands is [LocalVariable target, _]
                   && TryGetStackOffset(target, out var offset)
                   && ((long)offset + extent <= start || offset >= (long)start + extent)
                   && widths != null
                   && widths.GetValueOrDefault((definition, 0)) == extent;
        }

        // Whether any stack slot in the operand tree lies inside the buffer's byte range.
        bool InBufferFrame(object? value)
        {
            return value switch
            {
                LocalVariable local => TryGetStackOffset(local, out var offset)
                                       && offset >= start && offset < (long)start + extent,
                AddressOfOperand address => InBufferFrame(address.Value),
                FieldReference field => InBufferFrame(field.Local) || InBufferFrame(field.Parent),
                MemoryOperand memory => InBufferFrame(memory.Base) || InBufferFrame(memory.Index),
                _ => false,
            };
        }

        // Whether the operand's value is derived from the buffer or its address.
        bool ReachesBuffer(object? operand, Instruction row, int operandIndex, HashSet<LocalVariable> seen,
            bool includeNativeResult = false)
        {
            // Follows locals through their definitions, and addresses and operand trees through
            // their parts, to decide whether a value may carry buffer bytes or a pointer into the
            // buffer.
            switch (operand)
            {
                // The native result counts here only when the frame copy is dead or the caller
                // asks for it.
                case LocalVariable local when (frameKilled || includeNativeResult) && local == nativeResult:
                    return true;
                case LocalVariable local:
                    // A certified capture of the call's return is not counted as reaching the
                    // buffer.
                    if (ValueTypeStackBufferRecovery.IsCertifiedReturnCapture(graph, nativeResult, start, extent,
                            local, row))
                        return false;
                    // seen stops cycles, and a local with no definition reaches nothing.
                    if (!seen.Add(local) || !allDefinitions.TryGetValue(local, out var localDefinitions))
                        return false;
                    // A single definition that loads or adds exact scalar fields yields a plain
                    // number, not a buffer pointer.
                    if (localDefinitions is [var only]
                        && (IsScalarFieldLoad(local, only) || IsScalarFieldArithmetic(local, only)))
                        return false;
                    return localDefinitions.Any(definition => !IsDisjointWholeCopy(definition)
                        && definition.OpCode is OpCode.Move or OpCode.Phi or OpCode.Add or OpCode.Subtract
                        && definition.Operands.Skip(1).Any(value =>
                            ReachesBuffer(value, row, operandIndex, seen, includeNativeResult)));
                // Once a recovered epoch is killed, any address inside the buffer frame counts as
                // reaching it. Otherwise the addressed value is checked as a read.
                case AddressOfOperand address:
                    if (recoveredEpochKilled && InBufferFrame(address.Value))
                        return true;
                    return ReadsBuffer(address.Value, row, operandIndex, seen);
                case FieldReference field:
                    return ReachesBuffer(field.Local, row, operandIndex, seen, includeNativeResult)
                           || ReachesBuffer(field.Parent, row, operandIndex, seen, includeNativeResult);
                case MemoryOperand memory:
                    return ReachesBuffer(memory.Base, row, operandIndex, seen, includeNativeResult)
                           || ReachesBuffer(memory.Index, row, operandIndex, seen, includeNativeResult);
                default:
                    return false;
            }
        }

        // Whether a buffer slot read was rewritten after the call, wide enough,
        // on every path to the read.
        bool IsOverwrittenBeforeRead(LocalVariable local, Instruction read, int operand)
        {
            // Requires a unique definition other than the call, recorded widths for both the write
            // and the read, and a write at least as wide as the read.
            if (!definitions.TryGetValue(local, out var definition)
                || definition == call
                || widths == null
                || !widths.TryGetValue((definition, 0), out var written)
                || !widths.TryGetValue((read, operand), out var readWidth)
                || readWidth <= 0
                || written < readWidth)
                return false;

            var definitionBlock = graph.FindBlockByInstruction(definition);
            var readBlock = graph.FindBlockByInstruction(read);
            // A write earlier in the same block, on the current walk path, already covers the
            // read.
            if (definitionBlock != null && definitionBlock == readBlock && currentBlockWrites.Contains(definition))
                return true;

            // Otherwise the write must come after the call on every path, being dominated by the
            // call's block. It must also dominate the read, and come first when they share a
            // block.
            return definitionBlock != null
                   && readBlock != null
                   && dominance.Dominates(first, definitionBlock)
                   && (definitionBlock != first
                       || definitionBlock.Instructions.IndexOf(definition)
                       > definitionBlock.Instructions.IndexOf(call))
                   && dominance.Dominates(definitionBlock, readBlock)
                   && (definitionBlock != readBlock
                       || definitionBlock.Instructions.IndexOf(definition)
                       < readBlock.Instructions.IndexOf(read));
        }

        // Whether the operand reads the buffer's current bytes.
        bool ReadsBuffer(object? operand, Instruction row, int operandIndex, HashSet<LocalVariable> aliases)
        {
            switch (operand)
            {
                case LocalVariable local:
                    // Any use of the native result reads the buffer.
                    if (local == nativeResult)
                        return true;
                    // A buffer slot counts as read unless the whole frame copy is dead or the slot
                    // was rewritten after the call on the way.
                    if (TryGetStackOffset(local, out var offset) && offset >= start && offset < (long)start + extent)
                        return !frameKilled && !IsOverwrittenBeforeRead(local, row, operandIndex);
                    // Other locals are traced, with the native result counting as the buffer.
                    return ReachesBuffer(local, row, operandIndex, aliases, true);
                case AddressOfOperand address:
                    return ReadsBuffer(address.Value, row, operandIndex, aliases);
                case MemoryOperand memory:
                    return ReadsBuffer(memory.Base, row, operandIndex, aliases)
                           || ReadsBuffer(memory.Index, row, operandIndex, aliases);
                case FieldReference field:
                    return ReadsBuffer(field.Local, row, operandIndex, aliases)
                           || ReadsBuffer(field.Parent, row, operandIndex, aliases);
                default:
                    return false;
            }
        }

        // Depth-first walk over the paths after the call. It returns true as soon as a refused
        // read is met, and false when every path ends or is covered.
        bool Walk(Graphs.Block block, int index, ulong overwritten, bool pendingAddress, bool killedEpoch,
            Graphs.Block? incoming)
        {
            var state = (block, index, overwritten, pendingAddress, killedEpoch, incoming);
            // Re-entering a block that is still on the path, but in a different state, means a
            // loop changes the state, and the rewrite is refused instead of iterating. The call
            // block before the call is exempt, as are walks after an epoch kill.
            if (!(block == first && index <= first.Instructions.IndexOf(call))
                && !killedEpoch
                && active.Any(prior => prior.Block == block
                                       && (prior.Index != index
                                           || prior.Overwritten != overwritten
                                           || prior.PendingAddress != pendingAddress
                                           || prior.KilledEpoch != killedEpoch)))
            {
                refused?.Invoke(block.Instructions.FirstOrDefault() ?? call, "loop-state");
                return true;
            }

            // A state already explored, or being explored, adds nothing.
            if (!visited.Add(state))
                return false;
            if (--budget < 0)
                return true;

            active.Add(state);
            // Writes seen in an outer block do not belong to this one.
            var outerWrites = currentBlockWrites;
            currentBlockWrites = new HashSet<Instruction>();
            try
            {
                for (var at = index; at < block.Instructions.Count; at++)
                {
                    var row = block.Instructions[at];
                    // The frame copy is dead once an epoch was killed or every buffer byte has
                    // been overwritten.
                    frameKilled = killedEpoch || (fullMask != 0 && overwritten == fullMask);
                    recoveredEpochKilled = killedEpoch;

                    // Reaching the call again through a loop: its other arguments must not read
                    // the old buffer. The path then stops, because the call starts a new buffer
                    // value.
                    if (row == call)
                    {
                        for (var operand = 2; operand < row.Operands.Count; operand++)
                        {
                            // Arguments start at index 2, and the buffer argument itself is
                            // skipped.
                            if (operand != (row.NativeTrailingReturnBuffer ? 3 : 2)
                                && ReadsBuffer(row.Operands[operand], row, operand, new HashSet<LocalVariable>()))
                            {
                                refused?.Invoke(row, $"address-operand{operand}");
                                return true;
                            }
                        }

                        return false;
                    }

                    // A call whose inputs are proven unread is skipped entirely and treated as
                    // neither reading nor overwriting.
                    if (nativeInputsUnread?.Invoke(row) ?? false)
                        continue;

                    // A direct write to the buffer slot at least as wide as the buffer.
                    var wholeWrite = row.Destination == addressed
                                     && widths != null
                                     && widths.TryGetValue((row, 0), out var writeWidth)
                                     && writeWidth >= extent;
                    // Another call that writes this same slot with at least the buffer's size. A
                    // recovered call that RecoveredFrameOutputEpochs reports as participating does
                    // not count.
                    var sameProducer = (!row.ReturnBufferRecovered
                                        || !RecoveredFrameOutputEpochs.Participated(graph, row))
                                       && CarriesReturnBuffer(row, definitions, usesHiddenReturnBuffer,
                                           out var producerBuffer, out _)
                                       && producerBuffer == addressed
                                       && getExactReturnSize(((MethodAnalysisContext)row.Operands[0]).ReturnType)
                                       >= extent;
                    var coveredEpoch = RecoveredFrameOutputEpochs.Covers(graph, row, start, extent);

                    // A call made while a buffer alias is pending could reach the buffer through
                    // it. It is refused unless the frame copy is dead, the call rewrites the same
                    // buffer, an epoch covers it, or no alias use can still run.
                    if (row.IsCall && pendingAddress && !frameKilled && !sameProducer && !coveredEpoch
                        && AliasUsedLater(block, at))
                    {
                        refused?.Invoke(row, "call-before-overwrite");
                        return true;
                    }

                    // Calls and stores through memory or field references have every
                    // non-destination operand checked, even when they are allowed uses, since they
                    // could pass on a buffer pointer or write through one.
                    if (row.IsCall || row.Destination is MemoryOperand or FieldReference)
                    {
                        for (var operand = 0; operand < row.Operands.Count; operand++)
                        {
                            // The destination operand is skipped: index 1 for a call with a local
                            // destination, otherwise index 0.
                            if (row.Destination is LocalVariable && operand == (row.OpCode == OpCode.Call ? 1 : 0))
                                continue;
                            // A same-producer call's own buffer argument is not a read.
                            if (sameProducer && operand == (row.NativeTrailingReturnBuffer ? 3 : 2))
                                continue;

                            if (ReachesBuffer(row.Operands[operand], row, operand, new HashSet<LocalVariable>()))
                            {
                                refused?.Invoke(row, $"address-operand{operand}");
                                return true;
                            }
                        }
                    }

                    // A copy of a buffer address is not a read of its bytes. It only marks an
                    // alias as pending.
                    var aliasCopy = IsBufferAliasCopy(row);
                    var phiOperand = -1;
                    // For a phi whose predecessor list matches the block's predecessors one to
                    // one, only the operand from the edge just taken is checked. Example: with
                    // predecessors B1 and B2 and the walk arriving from B2, operand 2 is checked.
                    if (row.OpCode == OpCode.Phi && incoming != null
                                                 && row.PhiPredecessors is { } predecessors
                                                 && predecessors.Count == row.Operands.Count - 1
                                                 && predecessors.Count == block.Predecessors.Count
                                                 && predecessors.Distinct().Count() == predecessors.Count
                                                 && block.Predecessors.Distinct().Count() == block.Predecessors.Count
                                                 && predecessors.All(block.Predecessors.Contains)
                                                 && predecessors.Contains(incoming))
                        phiOperand = 1 + predecessors.IndexOf(incoming);

                    // A phi joining one stack slot with itself moves no bytes.
                    var framePhi = phiOperand >= 0
                                   && row.Address == 0
                                   && !row.NumericConversion.HasValue
                                   && !row.WidthExtension.HasValue
                                   && row.Destination is LocalVariable phiTarget
                                   && TryGetStackOffset(phiTarget, out var phiOffset)
                                   && row.Operands.All(value => value is LocalVariable input
                                                                && TryGetStackOffset(input, out var inputOffset)
                                                                && inputOffset == phiOffset);

                    // Rows outside the allowed uses, other than alias copies and phis joining one
                    // slot with itself, must not read the buffer.
                    if (!allowed.Contains(row) && !aliasCopy && !framePhi)
                    {
                        for (var operand = 0; operand < row.Operands.Count; operand++)
                        {
                            if (phiOperand >= 0 && operand != phiOperand)
                                continue;
                            if (row.Destination is LocalVariable && operand == (row.OpCode == OpCode.Call ? 1 : 0))
                                continue;
                            if (sameProducer && operand == (row.NativeTrailingReturnBuffer ? 3 : 2))
                                continue;

                            if (ReadsBuffer(row.Operands[operand], row, operand, new HashSet<LocalVariable>()))
                            {
                                refused?.Invoke(row, $"outside-operand{operand}");
                                return true;
                            }
                        }
                    }

                    // State is updated only after the row's own reads have been checked, so a row
                    // that reads and then overwrites is still seen as reading.
                    overwritten |= OverwriteMask(row);
                    killedEpoch |= coveredEpoch;
                    pendingAddress |= aliasCopy;
                    if (row.Destination is LocalVariable)
                        currentBlockWrites.Add(row);

                    // The path ends at a whole direct write when byte tracking is off, or at a
                    // call that rewrites the same buffer.
                    if ((wholeWrite && fullMask == 0) || sameProducer)
                        return false;
                }

                // Each successor is walked with the state at the end of this block, and with this
                // block as its incoming edge.
                return block.Successors.Any(successor =>
                    Walk(successor, 0, overwritten, pendingAddress, killedEpoch, block));
            }
            finally
            {
                // Restores the path set and the outer block's writes, however the walk left.
                active.Remove(state);
                currentBlockWrites = outerWrites;
            }
        }
    }

    /// <summary>
    /// Stack slots that several hidden-return calls of the same type write
    /// into, where every read of the slot is preceded by one of those calls
    /// and the slot's address never escapes. Such a slot is itself the result.
    /// </summary>
    private static HashSet<LocalVariable> FindJoinedResultStorage(Graphs.ISILControlFlowGraph graph,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        Func<TypeAnalysisContext, int> getReturnSize,
        Func<TypeAnalysisContext, int> getAbiReturnSize,
        IReadOnlyDictionary<(Instruction Row, int Operand), int>? widths,
        Action<LocalVariable, string>? decision)
    {
        // This one list of instructions serves every slot tested below.
        var snapshot = graph.Instructions;
        var allDefinitions = snapshot
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        // Groups hidden-buffer calls by the slot they write, skipping recovered calls and trailing
        // native buffers.
        var producersBySlot = new Dictionary<LocalVariable, List<Instruction>>();
        foreach (var row in snapshot)
        {
            if (row.ReturnBufferRecovered || row.NativeTrailingReturnBuffer
                || !CarriesReturnBuffer(row, definitions, usesHiddenReturnBuffer, out var buffer, out _))
                continue;

            if (!producersBySlot.TryGetValue(buffer!, out var list))
                producersBySlot[buffer!] = list = [];
            list.Add(row);
        }

        // True when an address-of operand can be reached, following every definition of a local
        // through copies, phis, adds and subtracts.
        bool CarriesFrameAddress(object? operand, HashSet<LocalVariable> seen)
        {
            return operand switch
            {
                AddressOfOperand => true,
                LocalVariable local => seen.Add(local)
                                       && allDefinitions.TryGetValue(local, out var localDefinitions)
                                       && localDefinitions.Any(row =>
                                           row.OpCode is OpCode.Move or OpCode.Phi or OpCode.Add or OpCode.Subtract
                                           && row.Operands.Skip(1).Any(value => CarriesFrameAddress(value, seen))),
                FieldReference field => CarriesFrameAddress(field.Local, seen) || CarriesFrameAddress(field.Parent, seen),
                MemoryOperand memory => CarriesFrameAddress(memory.Base, seen) || CarriesFrameAddress(memory.Index, seen),
                _ => false,
            };
        }

        var joined = new HashSet<LocalVariable>();
        foreach (var (slot, producers) in producersBySlot)
        {
            // A single producer gains nothing from joining.
            if (producers.Count < 2)
            {
                Refuse("producer-count");
                continue;
            }

            // An explicit write to the slot could change it between producers.
            if (snapshot.Any(row => row.Destination == slot))
            {
                Refuse("prior-definition");
                continue;
            }

            var type = ((MethodAnalysisContext)producers[0].Operands[0]).ReturnType;
            if (producers.Any(producer => !ValueTypeStackBufferRecovery.SameSnapshotType(
                    ((MethodAnalysisContext)producer.Operands[0]).ReturnType, type)))
            {
                Refuse("result-type");
                continue;
            }

            // Example: when the exact-size function is in use, a type of exact size 16 and ABI
            // size 24 is refused as an extent mismatch.
            var extent = getReturnSize(type);
            if (extent <= 0 || !TryGetStackOffset(slot, out var start))
            {
                Refuse("extent");
                continue;
            }

            if (extent != getAbiReturnSize(type))
            {
                Refuse("extent-mismatch");
                continue;
            }

            // Neither a producer's own uses nor the method as a whole may copy the slot into a
            // local of another type.
            if (producers.Any(producer => HasConflictingCopy(
                    BufferUsesBeforeNextAddressedCall(graph, producer, start, extent, definitions, widths),
                    slot, producer.Operands[1] as LocalVariable, type)))
            {
                Refuse("producer-copy");
                continue;
            }

            if (HasConflictingCopy(snapshot.ToHashSet(), slot, null, type))
            {
                Refuse("joined-copy");
                continue;
            }

            // Any write to a stack slot that overlaps this slot refuses it. Example: for a slot at
            // 32 with extent 16, a write at 24 of width 8 ends at 32 and passes, a write of width
            // 16 overlaps, and a write with no recorded width is assumed to overlap.
            if (snapshot.Any(row => row.Destination is LocalVariable written
                                    && TryGetStackOffset(written, out var offset)
                                    && offset < (long)start + extent
                                    && (offset >= start || widths == null
                                                        || !widths.TryGetValue((row, 0), out var width)
                                                        || width <= 0
                                                        || (long)offset + width > start)))
            {
                Refuse("overlapping-write");
                continue;
            }

            var producerSet = producers.ToHashSet();
            // Any other call that takes any frame address, not just this slot's, could reach the
            // slot, so the slot is refused.
            if (snapshot.Any(row => row.IsCall && !producerSet.Contains(row)
                                               && row.Operands.Any(operand =>
                                                   CarriesFrameAddress(operand, new HashSet<LocalVariable>()))))
            {
                Refuse("unbounded-call");
                continue;
            }

            // Any store through memory or through a field whose address derives from the frame is
            // refused.
            if (snapshot.Any(row => row.Destination is MemoryOperand or FieldReference
                                    && CarriesFrameAddress(row.Destination, new HashSet<LocalVariable>())))
            {
                Refuse("indirect-address-write");
                continue;
            }

            if (snapshot.Any(EscapesAddress))
            {
                Refuse("address-escape");
                continue;
            }

            // A block leaves the slot defined when one of its producers runs
            // in it or when every predecessor leaves it defined.
            var outgoing = graph.Blocks.ToDictionary(block => block, _ => false);
            // Forward fixed point: outgoing starts false everywhere. A block becomes defined only
            // from its own producer or from all of its predecessors, so the entry block never
            // inherits a definition.
            bool changed;
            do
            {
                changed = false;
                foreach (var block in graph.GetBreadthFirstOrder())
                {
                    var defined = block != graph.EntryBlock && block.Predecessors.Count > 0
                                  && block.Predecessors.All(predecessor =>
                                      outgoing.TryGetValue(predecessor, out var value) && value);
                    foreach (var row in block.Instructions)
                    {
                        if (producerSet.Contains(row))
                            defined = true;
                    }

                    if (outgoing[block] != defined)
                    {
                        outgoing[block] = defined;
                        changed = true;
                    }
                }
            } while (changed);

            // Replays each block with the settled entry state and looks for any read of the slot
            // that no producer has preceded.
            var definedOnEveryRead = true;
            foreach (var block in graph.GetBreadthFirstOrder())
            {
                var defined = block != graph.EntryBlock && block.Predecessors.Count > 0
                              && block.Predecessors.All(predecessor =>
                                  outgoing.TryGetValue(predecessor, out var value) && value);
                foreach (var row in block.Instructions)
                {
                    // The destination operand is not a read. MentionsSlot does not look inside
                    // address-of operands, so passing the slot's address is not counted here.
                    if (!defined && row.Operands.Skip(row.Destination is LocalVariable ? 1 : 0).Any(MentionsSlot))
                        definedOnEveryRead = false;
                    if (producerSet.Contains(row))
                        defined = true;
                }
            }

            if (definedOnEveryRead)
            {
                joined.Add(slot);
                decision?.Invoke(slot, "accepted");
            }
            else
            {
                Refuse("undefined-read");
            }

            void Refuse(string reason) => decision?.Invoke(slot, reason);

            bool MentionsSlot(object? operand)
            {
                return operand switch
                {
                    LocalVariable local => local == slot,
                    FieldReference field => MentionsSlot(field.Local) || MentionsSlot(field.Parent),
                    MemoryOperand memory => MentionsSlot(memory.Base) || MentionsSlot(memory.Index),
                    _ => false,
                };
            }

            // Uses the unique definition map, so a local with several definitions stops the trace.
            bool DerivesFromSlotAddress(object? operand, HashSet<LocalVariable> seen)
            {
                return operand switch
                {
                    AddressOfOperand address => MentionsSlot(address.Value)
                                                || DerivesFromSlotAddress(address.Value, seen),
                    LocalVariable local => seen.Add(local)
                                           && definitions.TryGetValue(local, out var definition)
                                           && definition.OpCode is OpCode.Move or OpCode.Phi or OpCode.Add
                                               or OpCode.Subtract
                                           && definition.Operands.Skip(1)
                                               .Any(value => DerivesFromSlotAddress(value, seen)),
                    FieldReference field => DerivesFromSlotAddress(field.Local, seen)
                                            || DerivesFromSlotAddress(field.Parent, seen),
                    MemoryOperand memory => DerivesFromSlotAddress(memory.Base, seen)
                                            || DerivesFromSlotAddress(memory.Index, seen),
                    _ => false,
                };
            }

            // The slot's address may only reach a producer's buffer operand or
            // a plain copy into a single-definition local.
            bool EscapesAddress(Instruction row)
            {
                // The slot's address is allowed only as a producer's buffer argument at index 2,
                // or as a plain copy into a local with one definition. Any other appearance counts
                // as escaping.
                for (var operand = 0; operand < row.Operands.Count; operand++)
                {
                    if (operand == 0 && row.Destination is LocalVariable)
                        continue;
                    if (!DerivesFromSlotAddress(row.Operands[operand], new HashSet<LocalVariable>()))
                        continue;
                    if (producerSet.Contains(row) && operand == 2)
                        continue;
                    if (row.OpCode == OpCode.Move && operand == 1
                                                  && row.Destination is LocalVariable target
                                                  && allDefinitions[target].Length == 1
                                                  && !row.CarriesASpellableConversion
                                                  && !row.NumericConversion.HasValue
                                                  && !row.WidthExtension.HasValue)
                        continue;

                    return true;
                }

                return false;
            }
        }

        // The internal Run uses these slots as the result local directly and skips the
        // unprojected-read check for them.
        return joined;
    }

    /// <summary>
    /// True iff <paramref name="operand"/> is, or indirectly reaches,
    /// <paramref name="local"/>.
    /// </summary>
    internal static bool LocalRootContains(object? operand, LocalVariable local)
    {
        // Looks through address-of operands, memory bases and indexes, and field locals and
        // parents.
        return operand switch
        {
            LocalVariable candidate => candidate == local,
            AddressOfOperand address => LocalRootContains(address.Value, local),
            MemoryOperand memory => LocalRootContains(memory.Base, local)
                || LocalRootContains(memory.Index, local),
            FieldReference field => LocalRootContains(field.Local, local)
                || LocalRootContains(field.Parent, local),
            _ => false,
        };
    }

    /// <summary>
    /// The byte width of a 4- or 8-byte integer or floating-point type, else 0.
    /// </summary>
    internal static int ScalarWidth(TypeAnalysisContext type)
    {
        // I4, U4 and R4 give 4 bytes, and I8, U8 and R8 give 8. Every other type, including
        // smaller integers, gives 0.
        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
            _ => 0,
        };
    }

    /// <summary>
    /// Whether a field reference reads exactly one scalar of the given type,
    /// with every recorded width agreeing with it.
    /// </summary>
    internal static bool IsExactScalarFieldRead(FieldReference field, TypeAnalysisContext type, int recorded)
    {
        var width = ScalarWidth(type);
        // A recorded width or native width of 0 means unknown and is accepted.
        if (width <= 0
            || !ValueTypeStackBufferRecovery.SameSnapshotType(type, field.Field.FieldType)
            || (recorded != 0 && recorded != width)
            || (field.NativeWidth != 0 && field.NativeWidth != width))
            return false;

        // A reference with an origin must also report an access width equal to the scalar width.
        return !field.Origin.HasValue || (field.Access is { } access && access.Item2 == width);
    }

    /// <summary>
    /// True iff <paramref name="operand"/> mentions <paramref name="local"/>
    /// anywhere in its operand tree.
    /// </summary>
    internal static bool MentionsLocal(object? operand, LocalVariable local)
    {
        return operand switch
        {
            LocalVariable candidate => candidate == local,
            AddressOfOperand address => MentionsLocal(address.Value, local),
            MemoryOperand memory => MentionsLocal(memory.Base, local) || MentionsLocal(memory.Index, local),
            FieldReference field => MentionsLocal(field.Local, local) || MentionsLocal(field.Parent, local),
            _ => false,
        };
    }

    /// <summary>
    /// Whether a store into a scalar field may name the buffer field. A value
    /// that is the address of a stack slot is not a scalar and is refused.
    /// </summary>
    private static bool StoredValueCanBeField(
        Instruction instruction,
        int operandIndex,
        FieldAnalysisContext field,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Only moves that store into a scalar field are checked, and every other case is allowed.
        if (operandIndex != 0 || instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2
            || !IsScalar(field.FieldType))
        {
            return true;
        }

        // Follow plain copies back to the stored value.
        object stored = instruction.Operands[1];
        // Follows at most 16 single-source move copies. Hitting the limit allows the store.
        for (var step = 0; step < 16; step++)
        {
            switch (stored)
            {
                case AddressOfOperand { Value: LocalVariable nativeFrame }:
                    // The address of a stack slot is refused, and the address of any other local
                    // is allowed.
                    return !TryGetStackOffset(nativeFrame, out _);

                case LocalVariable local when definitions.TryGetValue(local, out var definition)
                    && definition.OpCode == OpCode.Move && definition.Operands.Count == 2:
                    stored = definition.Operands[1];
                    continue;
            }

            // Anything other than a copy or an address ends the trace and allows the store.
            return true;
        }

        return true;
    }

    private static bool IsScalar(TypeAnalysisContext type)
    {
        // Scalar here means enums, the primitive range from Boolean to R8, and native-sized
        // integers.
        return type.IsEnumType || type.Type is >= Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
            and <= Il2CppTypeEnum.IL2CPP_TYPE_R8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U;
    }

    /// <summary>
    /// Descend from a field holding a multi-field struct to the field at
    /// offset zero inside it, so the reference names the leaf field.
    /// </summary>
    private static FieldReference? DescendToLeafField(FieldReference reference,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> findField)
    {
        // Descends at most 8 nested levels.
        for (var step = 0; step < 8; step++)
        {
            var containerType = reference.Field.FieldType;
            if (!containerType.IsValueType || ValueTypeStackBufferRecovery.IsSingleValueType(containerType))
                break; // Not a struct with fields of its own.

            var nested = findField(containerType, 0);
            if (nested == null)
                break; // nothing more to descend into.

            // Each level wraps the previous reference as its parent, keeps the outer offset and
            // has no local of its own.
            reference = new(nested, null, reference.Offset, reference);
        }

        return reference;
    }

    /// <summary>
    /// The value size of a move whose destination field reference records an
    /// origin, or 0.
    /// </summary>
    private static int ChunkWidth(Instruction instruction, int operand)
    {
        // Example: a move into a field reference whose origin holds 8 bytes gives 8 for operand 1.
        // Any other operand, opcode or destination gives 0.
        return operand == 1 && instruction.OpCode == OpCode.Move
            && instruction.Operands[0] is FieldReference { Origin: { } origin }
            && origin.ValueSize is > 0 and var width
            ? width : 0;
    }

    /// <summary>
    /// Name a chunk that starts at the beginning of the return object and is
    /// narrower than it, by its leaf field path.
    /// </summary>
    private static FieldReference? LeadingChunk(Instruction instruction, TypeAnalysisContext type, int size,
        LocalVariable buffer, MethodAnalysisContext? method)
    {
        int width;
        // Needs a method for the metadata lookup, a chunk width strictly between 0 and the whole
        // size, and a nameable, non-empty leaf path at offset 0.
        if (method is null
            || (width = ChunkWidth(instruction, 1)) <= 0 || width >= size
            || !MetadataResolver.TryFindLeafFieldPath(type, 0, width, method, out var path)
            || path.Count == 0
            || !ChunkedValueCopyFolding.CanBeNamed(path, method))
        {
            return null;
        }

        var reference = Build(path, buffer, 0);
        reference.Origin = new MemoryOperand(buffer, null, 0, 0, width);
        reference.ResolvedAgainst = type;
        return reference;
    }

    /// <summary>
    /// Name the nested field at an interior offset. Unless the access is a
    /// chunk, the field's own size must equal the access width.
    /// </summary>
    private static FieldReference? NameInterior(TypeAnalysisContext type, int offset, int width,
        bool chunk, LocalVariable buffer, MethodAnalysisContext? method)
    {
        if (method is null || width <= 0
            || !MetadataResolver.TryFindNestedFieldAtOffset(type, offset, width, method, out var path))
        {
            return null;
        }

        // For an access that is not a chunk, the leaf field's estimated size must match the access
        // width exactly.
        if (!chunk && MetadataResolver.EstimateFieldSize(
                path[^1], method.AppContext.Binary.PointerSizeBytes) != width)
            return null;
        if (!ChunkedValueCopyFolding.CanBeNamed(path, method))
            return null;

        return Build(path, buffer, offset);
    }

    private static FieldReference Build(IReadOnlyList<FieldAnalysisContext> path, LocalVariable buffer, int offset)
    {
        FieldReference? reference = null;
        // Builds from the outermost element to the innermost. Each reference has the previous one
        // as parent and carries the buffer and the same offset, and the innermost is returned.
        foreach (var element in path)
            reference = new(element, buffer, offset, reference);

        return reference!;
    }

    /// <summary>
    /// Create a new version of the slot's register, above every existing
    /// version, to hold the value returned by the call.
    /// </summary>
    private static LocalVariable OpenPostCallVersion(LocalVariable slot, List<LocalVariable>? locals)
    {
        // Example: if the slot's register number has versions 0 to 3 among the locals, the result
        // gets version 4 and the slot's name plus "_ret". Without a locals list, only the slot's
        // own version is considered.
        var maxVersion = slot.Register.Version;
        if (locals is not null)
        {
            foreach (var local in locals)
                if (local.Register.Number == slot.Register.Number && local.Register.Version > maxVersion)
                    maxVersion = local.Register.Version;
        }

        var result = new LocalVariable(slot.Name + "_ret", slot.Register.Copy(maxVersion + 1));
        locals?.Add(result);
        return result;
    }

    private static bool TryGetAddressedLocal(object operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, out LocalVariable local)
    {
        // A direct address-of operand names the slot at once.
        if (operand is AddressOfOperand { Value: LocalVariable direct })
        {
            local = direct;
            return true;
        }

        if (operand is not LocalVariable variable)
        {
            local = null!;
            return false;
        }

        // A non-slot local whose single definition copies an address resolves to the addressed
        // local. Otherwise the local itself is taken as the buffer.
        local = !TryGetStackOffset(variable, out _)
                && definitions.TryGetValue(variable, out var definition)
                && definition is { OpCode: OpCode.Move, Operands.Count: 2 }
                && definition.Operands[1] is AddressOfOperand { Value: LocalVariable originalAddress }
            ? originalAddress
            : variable;

        // A local passed directly is taken as the buffer itself, unless its
        // call-signature type proves it is a plain single value.
        return local != variable
               || !variable.TypeFromCallSignature
               || variable.Type is not { } declared
               || !ValueTypeStackBufferRecovery.IsSingleValueType(declared);
    }

    /// <summary>
    /// Map each local with exactly one definition in the supplied instruction
    /// sequence. Phi landings and reassigned temporaries intentionally have no
    /// single definition.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(
        List<Instruction> instructions)
    {
        // Example: a local defined twice is first added, then removed and marked ambiguous, so a
        // third definition does not bring it back.
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var instruction in instructions)
        {
            if (instruction.Destination is not LocalVariable local || ambiguous.Contains(local))
                continue;
            if (!definitions.TryAdd(local, instruction))
            {
                definitions.Remove(local);
                ambiguous.Add(local);
            }
        }

        return definitions;
    }

    /// <summary>
    /// Point a use that takes the buffer's address at the new result instead,
    /// when that pointer is only passed on to indirect calls among the uses.
    /// </summary>
    private static void ProjectIndirectConsumerAddresses(Graphs.ISILControlFlowGraph graph,
        HashSet<Instruction> uses, LocalVariable addressed, LocalVariable result)
    {
        // Looks at uses that set a pointer to the buffer slot's address. Each is retargeted only
        // when every other instruction mentioning the pointer is an allowed indirect call that
        // passes the pointer itself as an argument at index 2 or later.
        foreach (var row in uses)
        {
            if (row.OpCode != OpCode.Move || row.Operands is not [LocalVariable pointer,
                    AddressOfOperand { Value: LocalVariable definedAddress }]
                || definedAddress != addressed)
            {
                continue;
            }

            var indirect = graph.Instructions
                .Where(use => use != row && use.Operands.Any(o => MentionsLocal(o, pointer)))
                .ToList();
            // Every other reader must be an indirect call among the uses that
            // passes the pointer itself as an argument.
            if (indirect.Count > 0 && indirect.All(use => use.OpCode == OpCode.IndirectCall
                    && uses.Contains(use) && use.Operands.Select((o, at) => (o, at))
                        .All(p => !MentionsLocal(p.o, pointer)
                            || (p.at >= 2 && p.o == pointer))))
                row.Operands[1] = new AddressOfOperand(result);
        }
    }

    /// <summary>
    /// Replace the old local with the new one on every path after the call,
    /// until the old local is redefined or a row outside the allowed set is met.
    /// </summary>
    private static void ReplaceNativeResultUses(Graphs.ISILControlFlowGraph graph,
        Instruction call, LocalVariable nativeResult, LocalVariable returnBuffer,
        HashSet<Instruction>? allowed = null)
    {
        // Depth-first over the paths after the call. The old local is replaced until a path meets
        // a row outside the allowed set or a row that redefines the old local.
        var callBlock = graph.FindBlockByInstruction(call);
        if (callBlock is null)
            return;

        var start = callBlock.Instructions.IndexOf(call) + 1;
        // Tracking visits by block and start index keeps loops from repeating.
        var visited = new HashSet<(Graphs.Block Block, int Index)>();

        void ProcessBlock(Graphs.Block block, int index)
        {
            if (!visited.Add((block, index)))
                return;

            for (var i = index; i < block.Instructions.Count; i++)
            {
                var row = block.Instructions[i];
                // The first disallowed row ends the path without being changed.
                if (allowed is not null && !allowed.Contains(row))
                    return;
                // A redefining row is left untouched, because from here on the old local holds a
                // different value.
                if (ReferenceEquals(row.Destination, nativeResult))
                    return;

                for (var operandIndex = 0; operandIndex < row.Operands.Count; operandIndex++)
                    row.Operands[operandIndex] = ReplaceLocal(row.Operands[operandIndex], nativeResult, returnBuffer);
            }

            foreach (var successor in block.Successors)
                ProcessBlock(successor, 0);
        }

        ProcessBlock(callBlock, start);
    }

    /// <summary>
    /// Collect the rows dominated by the call that may use its buffer, up to
    /// the next barrier on each path: a recovered output epoch, a call taking
    /// a frame address, a write overlapping the buffer, or a write through
    /// memory into the frame. Rows reachable from a barrier are dropped.
    /// </summary>
    internal static HashSet<Instruction> BufferUsesBeforeNextAddressedCall(Graphs.ISILControlFlowGraph graph,
        Instruction call, int start, int extent,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<(Instruction Row, int Operand), int>? widths = null)
    {
        // The result is empty when the extent is not positive or the call is in no block.
        var found = new HashSet<Instruction>();
        if (extent <= 0)
            return found;

        var visited = new HashSet<Graphs.Block>();
        var barriers = new List<(Graphs.Block Block, int Index)>();
        var first = graph.FindBlockByInstruction(call);
        if (first is null)
            return found;

        var dominance = Graphs.DominatorInfo.ForDominanceQueries(graph);
        void Scan(Graphs.Block block, int index)
        {
            // Each block is scanned once, and only if the call's block dominates it. A block
            // reached again at another index is not rescanned.
            if (!visited.Add(block) || !dominance.Dominates(first, block))
                return;

            for (var i = index; i < block.Instructions.Count; i++)
            {
                var row = block.Instructions[i];
                // Looping back to the call ends the scan, because beyond it lies the next value.
                if (ReferenceEquals(row, call))
                    return;

                // Barriers, in the order checked: an overlapping recovered epoch, a call taking
                // any frame address, a write to a stack slot that overlaps the buffer, a store
                // through memory or through a frame-rooted field, and a non-local destination with
                // an address operand.
                if (RecoveredFrameOutputEpochs.Overlaps(graph, row, start, extent))
                {
                    barriers.Add((block, i));
                    return;
                }

                if (row.IsCall && row.Operands.Any(CarriesAddress))
                {
                    barriers.Add((block, i));
                    return;
                }

                // Example: for a buffer at 32 with extent 24, a write at 24 of width 8 does not
                // overlap and a write at 28 of width 8 does. A write below 32 with no recorded
                // width is taken as overlapping.
                if (row.Destination is LocalVariable destination
                    && TryGetStackOffset(destination, out var destinationOffset)
                    && destinationOffset < start + extent
                    && (destinationOffset >= start || widths is null
                        || !widths.TryGetValue((row, 0), out var destinationWidth)
                        || destinationWidth <= 0 || (long)destinationOffset + destinationWidth > start))
                {
                    barriers.Add((block, i));
                    return;
                }

                // A copy of a chunk of the call's own result to elsewhere in the frame is checked
                // before the memory-store barrier, so it stays a use.
                if (IsResultChunkCopy(row, block, i))
                {
                    found.Add(row);
                    continue;
                }

                if (row.Destination is MemoryOperand
                    || (row.Destination is FieldReference field && RootsInFrame(field, new HashSet<LocalVariable>())))
                {
                    barriers.Add((block, i));
                    return;
                }

                if (row.Destination is not LocalVariable && row.Operands.Any(CarriesAddress))
                {
                    barriers.Add((block, i));
                    return;
                }

                found.Add(row);
            }

            foreach (var successor in block.Successors)
                Scan(successor, 0);
        }

        // Uses the unique definition map and looks only at locals and address-of operands, not
        // inside memory or field operands.
        bool CarriesAddress(object? operand) => CarriesAddressFrom(operand, new HashSet<LocalVariable>());

        bool CarriesAddressFrom(object? operand, HashSet<LocalVariable> seen)
        {
            return operand switch
            {
                AddressOfOperand => true,
                LocalVariable local => seen.Add(local)
                                       && definitions.TryGetValue(local, out var definition)
                                       && definition.OpCode is OpCode.Move or OpCode.Phi or OpCode.Add
                                           or OpCode.Subtract
                                       && definition.Operands.Skip(1).Any(value => CarriesAddressFrom(value, seen)),
                _ => false,
            };
        }

        // True for any stack slot, and for a value traced through unique definitions, address-of,
        // memory or field parts back to one.
        bool RootsInFrame(object? operand, HashSet<LocalVariable> seen)
        {
            return operand switch
            {
                LocalVariable local => TryGetStackOffset(local, out _)
                                       || (seen.Add(local)
                                           && definitions.TryGetValue(local, out var definition)
                                           && definition.OpCode is OpCode.Move or OpCode.Phi or OpCode.Add
                                               or OpCode.Subtract
                                           && definition.Operands.Skip(1).Any(value => RootsInFrame(value, seen))),
                AddressOfOperand address => RootsInFrame(address.Value, seen),
                MemoryOperand memory => RootsInFrame(memory.Base, seen) || RootsInFrame(memory.Index, seen),
                FieldReference field => RootsInFrame(field.Local, seen) || RootsInFrame(field.Parent, seen),
                _ => false,
            };
        }

        // A copy of a chunk of the call's own result into a frame location
        // that lies entirely outside the buffer.
        bool IsResultChunkCopy(Instruction row, Graphs.Block block, int index)
        {
            // Only an unconverted move of 8 or 16 bytes into a base-only memory operand qualifies,
            // and the call must be the sole definition of its own result local.
            if (row.OpCode != OpCode.Move
                || row.NumericConversion.HasValue
                || row.WidthExtension.HasValue
                || row.Operands.Count != 2
                || call.Destination is not LocalVariable result
                || !definitions.TryGetValue(result, out var resultDefinition)
                || resultDefinition != call
                || row.Destination is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8 or 16 } target)
                return false;

            try
            {
                // Example: a destination base p defined as &stack_40 + 8, with addend 0, gives
                // offset 0x48 = 72. An 8-byte chunk of the result copied there covers 72 to 79,
                // outside a buffer at 32 with extent 24, so the row counts.
                if (!TryFrameOffset(target.Base, true, index, 0, out var destinationOffset)
                    || !TryResultChunk(row.Operands[1], index, 0, out var sourceOffset, out var width)
                    || width != target.ValueSize
                    || sourceOffset < 0
                    || sourceOffset > extent - width)
                    return false;

                // Checked arithmetic throws on overflow, and the catch below turns that into a
                // refusal.
                destinationOffset = checked(destinationOffset + target.Addend);
                return checked(destinationOffset + width) <= start || destinationOffset >= (long)start + extent;
            }
            catch (OverflowException)
            {
                return false;
            }

            bool TryDefinition(LocalVariable local, int before, out Instruction definition, out int at)
            {
                at = -1;
                if (!definitions.TryGetValue(local, out definition))
                    return false;

                // Definitions are followed only within the current block and only before the given
                // index, so the chain is straight-line code.
                at = block.Instructions.IndexOf(definition);
                return at >= 0 && at < before
                               && !definition.NumericConversion.HasValue
                               && !definition.WidthExtension.HasValue;
            }

            // The offset an address points to: a frame slot when frame is set,
            // otherwise the call's result.
            bool TryFrameOffset(object? operand, bool frame, int before, int depth, out long offset)
            {
                offset = 0;
                if (depth > 16)
                    return false;

                // The result itself is an acceptable base once the call has run: either later in
                // its block or in another block.
                if (!frame && operand == result)
                    return block != first || first.Instructions.IndexOf(call) < before;

                // For the destination, the chain must end at the address of a stack slot.
                if (frame && operand is AddressOfOperand { Value: LocalVariable slot }
                          && TryGetStackOffset(slot, out var slotOffset))
                {
                    offset = slotOffset;
                    return true;
                }

                if (operand is not LocalVariable local || !TryDefinition(local, before, out var definition, out var at))
                    return false;

                if (definition.OpCode == OpCode.Move && definition.Operands.Count == 2)
                    return TryFrameOffset(definition.Operands[1], frame, at, depth + 1, out offset);

                if (definition.OpCode is not (OpCode.Add or OpCode.Subtract)
                    || definition.Operands.Count != 3
                    || !TryFrameOffset(definition.Operands[1], frame, at, depth + 1, out offset))
                    return false;

                long delta;
                // Only integer constants are accepted as the delta, and anything else ends the
                // trace.
                switch (definition.Operands[2])
                {
                    case int value:
                        delta = value;
                        break;
                    case uint value:
                        delta = value;
                        break;
                    case long value:
                        delta = value;
                        break;
                    case ulong value:
                        delta = (long)value;
                        break;
                    default:
                        return false;
                }

                // Example: adding 8 to an address at 64 gives 72, and subtracting 8 gives 56.
                offset = definition.OpCode == OpCode.Add ? checked(offset + delta) : checked(offset - delta);
                return true;
            }

            bool TryResultChunk(object? operand, int before, int depth, out long offset, out int width)
            {
                offset = 0;
                width = 0;
                if (depth > 16)
                    return false;

                // Plain copies are followed back to the chunk's source.
                if (operand is LocalVariable local && TryDefinition(local, before, out var definition, out var at)
                                                   && definition.OpCode == OpCode.Move
                                                   && definition.Operands.Count == 2)
                    return TryResultChunk(definition.Operands[1], at, depth + 1, out offset, out width);

                // A base-only memory read on the result gives its addend as the offset and its
                // value size as the width.
                if (operand is MemoryOperand { Index: null, Scale: 0 } memory
                    && TryFrameOffset(memory.Base, false, before, 0, out offset))
                {
                    offset = checked(offset + memory.Addend);
                    width = memory.ValueSize;
                    return true;
                }

                // A field reference on the result uses its access offset and width.
                if (operand is FieldReference { Access: { } access } field
                    && TryFrameOffset(field.Local, false, before, 0, out offset))
                {
                    offset = checked(offset + access.Item1);
                    width = access.Item2;
                    return true;
                }

                return false;
            }
        }

        // Scanning starts just after the call, in its own block.
        Scan(first, first.Instructions.IndexOf(call) + 1);

        // Rows reachable from a barrier before returning to the call are not
        // uses of this buffer.
        var tainted = new HashSet<(Graphs.Block Block, int Index)>();
        // Every row reachable from a barrier, before the path returns to the call, is removed from
        // the uses, even if another path reached it without a barrier.
        void UntaintReach(Graphs.Block block, int index)
        {
            if (!tainted.Add((block, index)))
                return;

            for (var i = index; i < block.Instructions.Count; i++)
            {
                if (ReferenceEquals(block.Instructions[i], call))
                    return;
                found.Remove(block.Instructions[i]);
            }

            foreach (var successor in block.Successors)
                UntaintReach(successor, 0);
        }

        foreach (var barrier in barriers)
            UntaintReach(barrier.Block, barrier.Index);
        return found;
    }

    /// <summary>
    /// Replace a local inside an operand tree: a direct local, the local of a
    /// field reference, or the base and index of a memory operand.
    /// </summary>
    private static object ReplaceLocal(object operand, LocalVariable oldLocal, LocalVariable newLocal)
    {
        // FieldReference and MemoryOperand are changed in place. Address-of operands and field
        // parents are not descended into.
        switch (operand)
        {
            case LocalVariable local:
                return ReferenceEquals(local, oldLocal) ? newLocal : operand;
            case FieldReference reference:
                if (!ReferenceEquals(reference.Local, oldLocal))
                    return operand;

                reference.Local = newLocal;
                return reference;
            case MemoryOperand memory:
                memory.Base = memory.Base == null ? null : ReplaceLocal(memory.Base, oldLocal, newLocal);
                memory.Index = memory.Index == null ? null : ReplaceLocal(memory.Index, oldLocal, newLocal);
                return memory;
            default:
                return operand;
        }
    }

    /// <summary>
    /// The ABI size of the return type as the x64 calling convention sees it.
    /// </summary>
    private static int GetReturnSize(TypeAnalysisContext type)
    {
        // Used as the ABI-size fallback and for the joined-storage extent comparison.
        return X64CallingConventionResolver.GetValueTypeSize(type);
    }

    // A stack slot's register is named "stack_" followed by its hexadecimal
    // offset, optionally negative.
    private static bool TryGetStackOffset(LocalVariable local, out int offset)
    {
        // Example: "stack_-1c" parses to -28 and "stack_20" parses to 32.
        var name = local.Register.Name;
        if (!name.StartsWith("stack_", StringComparison.Ordinal))
        {
            offset = 0;
            return false;
        }
        var body = name["stack_".Length..];
        var negative = body.StartsWith("-", StringComparison.Ordinal);
        if (negative)
            body = body[1..];
        // On a failed parse, TryParse has set offset to 0, and the name is not treated as a stack
        // slot.
        if (!int.TryParse(body, System.Globalization.NumberStyles.HexNumber, null, out offset))
            return false;
        if (negative)
            offset = -offset;
        return true;
    }
}
