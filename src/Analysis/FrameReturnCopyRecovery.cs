/*
 * Recovers value-type returns on 64-bit PE binaries where a call writes its result through a
 * hidden buffer that points at a stack scratch slot, and the code after it copies that slot tile
 * by tile into another frame location. Calls are grouped by the frame offset their buffer pointer
 * resolves to. TryPlan matches the load/store tile pairs after each call, and
 * ScratchReadsAccountedFor runs a byte-level liveness walk proving that no other instruction
 * observes the scratch bytes. Only then does Run rewrite the call to write a fresh return_copy
 * local and redirect the tile loads to it. HasRepeatedCopyCandidate performs the same grouping
 * with a lighter early filter and fills the method's capture tables. Run later re-verifies those
 * captures through their Matches methods, so calls made before Run decide which native and static
 * calls it accepts.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class FrameReturnCopyRecovery
{
    /// <summary>
    /// Read once when the type initialises. Tracing is on only when the variable is exactly "1",
    /// and changing it later in the process has no effect.
    /// </summary>
    private static readonly bool TraceEnabled =
        Environment.GetEnvironmentVariable("CPP2IL_FRAME_RETURN_TRACE") == "1";

    /// <summary>
    /// Writes the call's address in hex and a reason tag to standard error. Several callers test
    /// TraceEnabled first, so the interpolated message is not built when tracing is off.
    /// </summary>
    private static void Trace(Instruction call, string reason)
    {
        if (TraceEnabled)
            Console.Error.WriteLine($"FRAME-RETURN {call.Address:X} {reason}");
    }

    /// <summary>
    /// Index of the operand that holds the hidden return buffer pointer. Calls flagged as passing
    /// it as a trailing argument carry it at 3, others at 2, right after the destination at 1.
    /// Every rewrite and liveness check uses this index to skip or remove the buffer argument.
    /// </summary>
    private static int OutputOperand(Instruction call) =>
        call.NativeTrailingReturnBuffer ? 3 : 2;

    /// <summary>
    /// The shape a trailing-buffer target must have: an instance method with no parameters that
    /// returns a value type, with no override of attributes, implementation attributes or return
    /// type.
    /// </summary>
    private static bool IsOriginalTrailingTarget(MethodAnalysisContext target) => !target.IsStatic &&
        target.Parameters.Count == 0 && target.ReturnType.IsValueType &&
        !target.OverrideAttributes.HasValue && target.OverrideReturnType == null &&
        !target.OverrideImplAttributes.HasValue;

    /// <summary>
    /// Proves that a trailing-buffer call really reaches target. The underlying original definition
    /// must also be parameterless, the target must have a native pointer, and the call site must
    /// resolve directly to that pointer. The address registry must list a method sharing the
    /// original definition, and the target must pass NativeTrailingReturnBuffer's match. Each
    /// refusal emits its own trace reason.
    /// </summary>
    private static bool ProveTrailingCall(MethodAnalysisContext method, Instruction call,
        MethodAnalysisContext target)
    {
        var original = UnderlyingOriginal(target);
        if (!IsOriginalTrailingTarget(target) || original.Definition == null ||
            original.Definition.parameterCount != 0 || original.Parameters.Count != 0 ||
            original.OverrideReturnType != null || target.UnderlyingPointer == 0)
        {
            if (TraceEnabled)
                Trace(call,
                    $"native-signature target={target} pointer={target.UnderlyingPointer:X}");

            return false;
        }

        // A separate Call instruction with the same index and address, but with target as its
        // operand, is built so TryGetDirectCallTarget can inspect the call site without being
        // handed the real instruction.
        var proof = new Instruction(call.Index, OpCode.Call, target) { Address = call.Address };
        if (!WriteBarrierRecovery.TryGetDirectCallTarget(method, proof,
                out var nativeTarget))
        {
            Trace(call, "native-not-direct");
            return false;
        }

        // The direct target found at the call site must equal the target's native pointer exactly;
        // any other address refuses the proof.
        if (nativeTarget != target.UnderlyingPointer)
        {
            Trace(call, $"native-target {nativeTarget:X}!={target.UnderlyingPointer:X}");
            return false;
        }

        // Registrations are compared by underlying original definition, so a concrete generic
        // instance and its base method count as the same registration.
        if (!method.AppContext.MethodsByAddress.TryGetValue(nativeTarget,
                out var registered) || !registered.Any(candidate =>
                ReferenceEquals(UnderlyingOriginal(candidate).Definition,
                    original.Definition)))
        {
            Trace(call, "native-registration");
            return false;
        }

        var accepted = NativeTrailingReturnBuffer.Matches(target);
        Trace(call, accepted ? "native-accepted" : "native-abi");
        return accepted;
    }

    /// <summary>
    /// Strips one level of concrete generic instantiation and returns any other context as it is.
    /// </summary>
    internal static MethodAnalysisContext UnderlyingOriginal(MethodAnalysisContext value) =>
        value is ConcreteGenericMethodAnalysisContext concrete
            ? concrete.BaseMethodContext
            : value;

    /// <summary>
    /// Exact inline size computed with an 8-byte pointer size, or 0 when the layout can't be
    /// computed. A size of 0 makes TryPlan refuse the call.
    /// </summary>
    private static int InlineSize(TypeAnalysisContext type) =>
        GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size,
            out _) ? size : 0;

    /// <summary>
    /// Resolves which method a trailing-buffer call invokes, using its fifth operand, the metadata
    /// local. That local must be assigned exactly once by a plain Move with no conversion or width
    /// extension, and the interval up to the call must be fresh. The moved value is either the
    /// method context itself or a constant memory slot that metadataAt resolves. Calls that are not
    /// flagged trailing, or that lack exactly five operands, yield null.
    /// </summary>
    private static MethodAnalysisContext? TrailingTarget(
        ISILControlFlowGraph graph, Instruction call,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<ulong, MethodAnalysisContext?>? metadataAt)
    {
        if (!call.NativeTrailingReturnBuffer ||
            call.Operands.Count != 5 ||
            call.Operands[4] is not LocalVariable metadataValue ||
            !definitions.TryGetValue(metadataValue, out var metadataDefinition) ||
            metadataDefinition.OpCode != OpCode.Move ||
            metadataDefinition.Operands is not [_, var moved] ||
            metadataDefinition.NumericConversion != null ||
            metadataDefinition.WidthExtension != null ||
            !NativeStaticReturnCapture.MetadataIntervalIsFresh(graph, metadataDefinition,
                call, metadataValue))
            return null;

        var slot = moved;
        // A constant memory operand is treated as a metadata slot address only when it is 8 bytes
        // wide; anything else yields no target.
        MethodAnalysisContext? target = slot is MethodAnalysisContext context
            ? context
            : slot is MemoryOperand { IsConstant: true, ValueSize: 8 } memory
                ? metadataAt?.Invoke((ulong)memory.Addend)
                : null;
        if (target == null || !IsOriginalTrailingTarget(target))
            return null;

        // If the call already names a method, it must be the same context. Otherwise both must be
        // concrete generic contexts sharing a non-null MethodRef and the same base method, or the
        // call is dropped.
        if (call.Operands[0] is MethodAnalysisContext declaredConcrete &&
            !ReferenceEquals(declaredConcrete, target) &&
            !(declaredConcrete is ConcreteGenericMethodAnalysisContext
                  { MethodRef: not null } concrete &&
              target is ConcreteGenericMethodAnalysisContext
                  { MethodRef: var reference } derived &&
              ReferenceEquals(concrete.MethodRef, reference) &&
              ReferenceEquals(concrete.BaseMethodContext, derived.BaseMethodContext)))
            return null;

        return target;
    }

    /// <summary>
    /// Method-level entry for the early check, which examines only 64-bit PE binaries that have a
    /// control-flow graph. It wires the graph overload to this method's frame widths and metadata
    /// resolver and caches native zero-argument resolutions, recording a NativeZeroArgumentCapture
    /// for each one proven. When includeStaticCopies is set, it also captures static returns.
    /// Captures for static calls in accepted groups are then published on the method for Run to
    /// re-verify.
    /// </summary>
    internal static bool HasRepeatedCopyCandidate(MethodAnalysisContext method,
        IDictionary<LocalVariable, TypeAnalysisContext>? destinations = null,
        ICollection<Instruction>? stores = null, bool includeStaticCopies = false)
    {
        if (method.AppContext.Binary is not PE { is32Bit: false } ||
            method.ControlFlowGraph is not { } graph) return false;
        // Memoises the zero-argument resolution per instruction, because the liveness walk can ask
        // about the same instruction many times across groups and paths.
        var nativeCalls = new Dictionary<Instruction, bool>();
        var staticCaptures = new Dictionary<Instruction, NativeStaticReturnCapture>();
        var admitted = new List<Instruction>();
        // A static call counts only when its capture resolves and X64CallingConventionResolver
        // treats the target's return as oversized. The capture is kept so it can be published if
        // its group is admitted.
        Func<Instruction, MethodAnalysisContext?>? provenStaticReturn = includeStaticCopies
            ? call =>
            {
                var capture = NativeStaticReturnCapture.TryCreate(graph, call,
                    slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot),
                    pointer => NativeCallUtils.ExactZeroReturnExtent(method, pointer),
                    InlineSize);
                if (capture == null ||
                    !X64CallingConventionResolver.IsReturningAnOversizedStructure(capture.Target))
                    return null;
                staticCaptures[call] = capture;
                return capture.Target;
            }
            : null;
        // Field sizes use the inline size for value types and 8 bytes for anything else, the
        // 64-bit pointer width.
        var decided = HasRepeatedCopyCandidate(graph, method.FrameAccessWidths, InlineSize,
            FindExactInlineField, type => type.IsValueType ? InlineSize(type) : 8,
            slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot), destinations,
            stores, instruction =>
            {
                if (!nativeCalls.TryGetValue(instruction, out var known))
                {
                    nativeCalls[instruction] = known =
                        EarlyValueReceiverArity.TryResolveNativeZeroArgumentCall(
                            method, instruction, out _);
                    if (known && NativeZeroArgumentCapture.TryCreate(instruction) is { } capture)
                        method.NativeZeroArgumentCaptures[instruction] = capture;
                }

                return known;
            },
            (instruction, operand) => NativeCallFrameReadWidth(instruction, operand,
                method.NativeCallFrameReads),
            provenStaticReturn, admitted,
            instruction => staticCaptures.TryGetValue(instruction, out var capture) &&
                capture.IsNativeZero,
            (call, target) => ProveTrailingCall(method, call, target));
        // A call enters admitted only when it is in staticCalls, and a call joins staticCalls only
        // after its capture was stored, so this lookup always finds an entry.
        foreach (var intrinsic in admitted)
            method.NativeStaticReturnCaptures[intrinsic] = staticCaptures[intrinsic];

        return decided;
    }

    /// <summary>
    /// Graph-level early check. It plans candidates keyed by scratch offset without TryPlan's
    /// graph-wide reader checks and discards any offset where some call failed to plan. It keeps
    /// groups that are either all proven static returns or hold at least two calls whose return
    /// types differ, and each plan must then pass ScratchReadsAccountedFor against its group.
    /// Returns whether any group survived and optionally reports first-tile destinations with their
    /// types, every tile store, and admitted static calls.
    /// </summary>
    internal static bool HasRepeatedCopyCandidate(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths,
        Func<TypeAnalysisContext, int> exactSize,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> fieldAt,
        Func<TypeAnalysisContext, int> fieldSize,
        Func<ulong, MethodAnalysisContext?>? metadataAt = null,
        IDictionary<LocalVariable, TypeAnalysisContext>? destinations = null,
        ICollection<Instruction>? stores = null,
        Func<Instruction, bool>? provenZeroArgumentCall = null,
        Func<Instruction, int, int>? nativeCallReadWidth = null,
        Func<Instruction, MethodAnalysisContext?>? provenStaticReturn = null,
        ICollection<Instruction>? admittedStatics = null,
        Func<Instruction, bool>? nativeZeroReturn = null,
        Func<Instruction, MethodAnalysisContext, bool>? provenTrailingReturn = null)
    {
        var instructions = graph.Instructions;
        // Maps each local to its defining instruction, keeping only locals written exactly once. A
        // local assigned twice has no entry, so every chain that follows definitions stops there.
        var definitions = instructions.Where(instruction =>
                instruction.Destination is LocalVariable).GroupBy(instruction =>
                (LocalVariable)instruction.Destination!)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key,
                group => group.Single());

        var candidates = new Dictionary<int, List<Plan>>();
        // Offsets where at least one call's tiles could not be planned. A single failure removes
        // that whole offset from the result, whatever its other calls look like.
        var incompleteScratch = new HashSet<int>();
        var staticCalls = new HashSet<Instruction>();
        foreach (var instruction in instructions)
        {
            // Requires a call with at least three operands whose destination, operand 1, is a
            // local. That local's type is one of the fallbacks for the return type below.
            if (instruction is not { OpCode: OpCode.Call, Operands: [_, LocalVariable sourceHome, _, ..] })
                continue;
            var native = TrailingTarget(graph, instruction, definitions, metadataAt);
            // Trailing-buffer calls are considered only when the metadata yields a target and the
            // supplied proof accepts it. Without a proof delegate, all of them are skipped.
            if (instruction.NativeTrailingReturnBuffer)
            {
                if (native == null) { Trace(instruction, "early-metadata-target"); continue; }
                if (provenTrailingReturn is not { } provenTrail ||
                    !provenTrail(instruction, native))
                {
                    Trace(instruction, "early-native-proof");
                    continue;
                }
            }
            var capture = provenStaticReturn?.Invoke(instruction);
            if (capture != null)
                staticCalls.Add(instruction);
            // Return type preference: the proven trailing target, then the proven static capture,
            // then the destination local's type, then an instance parameterless method resolved
            // from a constant metadata slot in operand 4.
            var type = native?.ReturnType ?? capture?.ReturnType ?? sourceHome.Type;
            if (type == null && instruction.Operands.Count == 5 &&
                instruction.Operands[4] is LocalVariable metadataHome &&
                definitions.TryGetValue(metadataHome, out var metadataDefinition) &&
                metadataDefinition.OpCode == OpCode.Move &&
                metadataDefinition.Operands is [_, MemoryOperand metadataSlot] &&
                metadataSlot.IsConstant &&
                metadataAt?.Invoke((ulong)metadataSlot.Addend) is { IsStatic: false, Parameters.Count: 0 }
                    resolved)
                type = resolved.ReturnType;
            // Follows single-definition, conversion-free two-operand Moves back from the buffer
            // argument until it reaches the address of a frame local. The visited set stops a
            // cycle of copies.
            var home = instruction.Operands[OutputOperand(instruction)];
            var visited = new HashSet<LocalVariable>();
            while (home is LocalVariable source && visited.Add(source) &&
                   definitions.TryGetValue(source, out var move) &&
                   move.OpCode == OpCode.Move && move.Operands.Count == 2 &&
                   !move.CarriesASpellableConversion)
                home = move.Operands[1];
            // Calls whose buffer does not end at a frame local's address are skipped without
            // marking any offset incomplete.
            if (home is not AddressOfOperand { Value: LocalVariable frame } ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var offset))
                continue;

            // Only value-type results are planned. Here planning passes earlyFilter, so the
            // graph-wide checks that the native destination and the staged values have no other
            // readers are skipped.
            if (type == null || !type.IsValueType ||
                !TryPlan(graph, instruction, frame, offset, type, exactSize(type), widths,
                    definitions, fieldAt, fieldSize, out var plan, earlyFilter: true))
            {
                if (TraceEnabled)
                    Trace(instruction, $"early-tiles home={offset:X} type={type}");
                incompleteScratch.Add(offset);
                continue;
            }
            if (!candidates.TryGetValue(offset, out var group))
                candidates[offset] = group = [];
            group.Add(plan);
        }
        foreach (var (offset, group) in candidates)
            Trace(group[0].Call,
                $"early-group home={offset:X} members={group.Count} incomplete={incompleteScratch.Contains(offset)}");

        // Early acceptance has no native write table and assumes 8-byte pointers. Strict
        // zero-storage checks apply only to calls whose static capture is a native zero return.
        bool Accepted(Plan plan, List<Plan> group)
        {
            var accepted = ScratchReadsAccountedFor(graph, plan, group, exactSize, widths,
                definitions, null, 8, provenZeroArgumentCall, nativeCallReadWidth,
                nativeZeroReturn?.Invoke(plan.Call) == true);
            Trace(plan.Call, accepted ? "early-scratch-accepted" : "early-scratch-refused");
            return accepted;
        }

        // A group is kept when its offset never failed to plan, when it is either all static calls
        // or has several calls not all of the first call's type, and when every plan's scratch
        // reads are accounted for.
        var collected = candidates.Where(pair => !incompleteScratch.Contains(pair.Key))
            .Select(pair => pair.Value).Where(group =>
                (group.All(plan => staticCalls.Contains(plan.Call)) ||
                 group.Count > 1 && group.Any(plan =>
                     !ValueTypeStackBufferRecovery.SameSnapshotType(group[0].Type, plan.Type))) &&
                group.All(plan => Accepted(plan, group)))
            .ToList();
        // Outputs are filled only from groups that passed every check.
        if (admittedStatics != null)
            foreach (var group in collected)
            foreach (var plan in group)
                if (staticCalls.Contains(plan.Call)) admittedStatics.Add(plan.Call);
        // Only the first tile's store destination is reported, typed with the whole return type,
        // which is how Run retypes that store.
        if (destinations != null)
            foreach (var group in collected)
                foreach (var plan in group)
                    if (plan.Tiles[0].Store.Destination is LocalVariable destination)
                        destinations[destination] = plan.Type;
        if (stores != null)
            foreach (var group in collected)
                foreach (var plan in group)
                foreach (var tile in plan.Tiles)
                    stores.Add(tile.Store);
        return collected.Count != 0;
    }

    /// <summary>
    /// Records every addressed Move into a frame local that has a known positive width, keyed by
    /// instruction, as a pair of frame offset and width. The liveness walk consults this table only
    /// for instructions whose opcode is Nop when it reaches them, treating each entry as a write
    /// that kills those scratch bytes.
    /// </summary>
    internal static void SurveyNativeWrites(MethodAnalysisContext method)
    {
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
            if (instruction is { OpCode: OpCode.Move, Address: not 0 } &&
                instruction.Destination is LocalVariable destination &&
                ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset) &&
                method.FrameAccessWidths.TryGetValue((instruction, 0), out var width) &&
                width > 0)
                method.ReturnScratchNativeWrites[instruction] = (offset, width);
    }

    /// <summary>
    /// Width of a call argument, taken from the method's native frame-read table. An entry is used
    /// only when its recorded arity still equals the operand count and the operand lies at least
    /// four positions past the first argument (2 for Call, 1 for IndirectCall). The operand must
    /// also still be a frame local at the recorded offset; otherwise 0, meaning unknown. Example:
    /// for a Call, operand 6 is the first eligible one.
    /// </summary>
    internal static int NativeCallFrameReadWidth(Instruction instruction, int operand,
        IReadOnlyDictionary<(Instruction Call, int Operand), (int Arity, int Offset, int Width)> reads)
    {
        if (instruction.OpCode is OpCode.Call or OpCode.IndirectCall &&
            reads.TryGetValue((instruction, operand), out var read) &&
            read.Arity == instruction.Operands.Count && operand >= (instruction.OpCode == OpCode.Call ? 2 : 1) + 4 &&
            instruction.Operands[operand] is LocalVariable var &&
            ValueTypeStackBufferRecovery.TryGetStackOffset(var, out var offset) && offset == read.Offset)
            return read.Width;
        return 0;
    }

    /// <summary>
    /// Applies the rewrite on 64-bit PE binaries only, using the binary's pointer size for inline
    /// layouts and the capture tables filled earlier. Any other binary returns false unchanged.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is PE { is32Bit: false })
            return Run(method.ControlFlowGraph!, method.FrameAccessWidths,
                X64CallingConventionResolver.IsReturningAnOversizedStructure,
                type => GenericFieldLayout.TryGetInlineSizeAndAlignment(type,
                    method.AppContext.Binary.PointerSizeBytes, 0, false, out var size,
                    out _) ? size : 0, FindExactInlineField,
                type => type.IsValueType
                    ? (GenericFieldLayout.TryGetInlineSizeAndAlignment(type,
                        method.AppContext.Binary.PointerSizeBytes, 0, false,
                        out var valueSize, out _) ? valueSize : 0)
                    : method.AppContext.Binary.PointerSizeBytes,
                method.Locals, method.ReturnScratchNativeWrites,
                method.AppContext.Binary.PointerSizeBytes, method.ClaimedReturnCopyStores,
                (instruction, operand) =>
                    NativeCallFrameReadWidth(instruction, operand, method.NativeCallFrameReads),
                instruction => method.NativeZeroArgumentCaptures.TryGetValue(instruction,
                    out var capture) && capture.Matches(instruction),
                instruction => method.NativeStaticReturnCaptures.TryGetValue(instruction,
                    out var capture) && capture.Matches(instruction),
                instruction => method.NativeStaticReturnCaptures.TryGetValue(instruction,
                    out var capture) && capture.IsNativeZero && capture.Matches(instruction),
                (call, target) => ProveTrailingCall(method, call, target),
                slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot));

        return false;
    }

    /// <summary>
    /// Rewrites hidden-buffer calls whose scratch slot is only copied out. Candidates are Calls not
    /// yet recovered that target a method with a value-type return for which hiddenBuffer is true.
    /// Their buffer pointer must trace back to a frame local's address, and they are grouped by
    /// that offset. A group is rewritten only if every call plans and every plan's scratch bytes
    /// are accounted for; returns whether anything changed.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths,
        Func<MethodAnalysisContext, bool> hiddenBuffer,
        Func<TypeAnalysisContext, int> exactSize,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> fieldAt,
        Func<TypeAnalysisContext, int> fieldSize,
        List<LocalVariable>? locals = null,
        IReadOnlyDictionary<Instruction, (int Offset, int Width)>? nativeWrites = null,
        int pointerSize = 0, ICollection<Instruction>? claimedStores = null,
        Func<Instruction, int, int>? nativeCallReadWidth = null,
        Func<Instruction, bool>? provenZeroArgumentCall = null,
        Func<Instruction, bool>? provenStaticReturn = null,
        Func<Instruction, bool>? provenNativeZeroReturn = null,
        Func<Instruction, MethodAnalysisContext, bool>? provenTrailingReturn = null,
        Func<ulong, MethodAnalysisContext?>? metadataAt = null)
    {
        var instructions = graph.Instructions;
        var definitions = instructions.Where(instruction =>
                instruction.Destination is LocalVariable).GroupBy(instruction =>
                (LocalVariable)instruction.Destination!)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key,
                group => group.Single());
        var candidates = new Dictionary<int,
            List<(Instruction Call, LocalVariable Home)>>();
        foreach (var instruction in instructions)
        {
            if (instruction is { OpCode: OpCode.Call, ReturnBufferRecovered: false } &&
                instruction.Operands is [MethodAnalysisContext method, _, _, ..] &&
                method.ReturnType.IsValueType && hiddenBuffer(method))
            {
                // Trailing calls need both resolved metadata and a proof. The proof is asked about
                // the declared method rather than the one the metadata resolved.
                if (instruction.NativeTrailingReturnBuffer)
                {
                    if (TrailingTarget(graph, instruction, definitions, metadataAt) == null)
                        continue;
                    if (provenTrailingReturn is not { } provenTrail ||
                        !provenTrail(instruction, method))
                        continue;
                }
                // The buffer pointer is traced through single-definition, conversion-free Moves
                // until it is the address of a frame local; the seen set ends cycles.
                var home = instruction.Operands[OutputOperand(instruction)];
                var seen = new HashSet<LocalVariable>();
                while (home is LocalVariable source && seen.Add(source) &&
                       definitions.TryGetValue(source, out var definition) &&
                       definition.OpCode == OpCode.Move && definition.Operands.Count == 2 &&
                       !definition.CarriesASpellableConversion)
                    home = definition.Operands[1];
                if (home is AddressOfOperand address && address.Value is LocalVariable frame &&
                    ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var offset))
                {
                    if (!candidates.TryGetValue(offset, out var group))
                        candidates[offset] = group = [];
                    group.Add((instruction, frame));
                }
            }
        }

        var changed = false;
        foreach (var (offset, calls) in candidates)
        {
            // Skips the group unless all its calls are proven static returns, or it has at least
            // two calls and not all share the first call's return type. Example: two calls at one
            // offset returning two different struct types qualify, while a lone call qualifies
            // only as a proven static return.
            if (!calls.All(pair => provenStaticReturn?.Invoke(pair.Call) == true) &&
                (calls.Count < 2 || calls.All(pair => ValueTypeStackBufferRecovery.SameSnapshotType(
                    ((MethodAnalysisContext)pair.Call.Operands[0]).ReturnType,
                    ((MethodAnalysisContext)calls[0].Call.Operands[0]).ReturnType))))
                continue;
            var plans = new List<Plan>();
            foreach (var (call, home) in calls)
            {
                var type = ((MethodAnalysisContext)call.Operands[0]).ReturnType;
                // Breaking leaves plans shorter than calls, so the count check below rejects the
                // whole group when any single call fails.
                if (!TryPlan(graph, call, home, offset, type, exactSize(type), widths,
                        definitions, fieldAt, fieldSize, out var plan)) break;
                plans.Add(plan);
            }

            // Each plan is checked against the full group, so the other calls reusing the slot are
            // treated as claimed writes rather than as reads of it.
            if (plans.Count != calls.Count ||
                plans.Any(plan => !ScratchReadsAccountedFor(graph, plan, plans, exactSize,
                    widths, definitions, nativeWrites, pointerSize, provenZeroArgumentCall,
                    nativeCallReadWidth,
                    provenNativeZeroReturn?.Invoke(plan.Call) == true)))
                continue;
            foreach (var plan in plans)
            {
                // A new local, named after the call's index and typed with the return type, is
                // flagged IsReturnBuffer and replaces the scratch. It is added to locals when a
                // list is given.
                var name = $"return_copy_{plan.Call.Index}";
                var replacement = new LocalVariable(name, new Register(null, name, -1), null)
                    { Type = plan.Type, IsReturnBuffer = true };
                locals?.Add(replacement);
                // A proven native-zero return becomes a plain Move of 0 into the replacement,
                // dropping the native target and all arguments.
                if (provenNativeZeroReturn?.Invoke(plan.Call) == true)
                {
                    plan.Call.OpCode = OpCode.Move;
                    plan.Call.Operands.Clear();
                    plan.Call.Operands.Add(replacement);
                    plan.Call.Operands.Add(0L);
                }
                else
                {
                    // Otherwise the call writes directly into the replacement and loses its buffer
                    // argument, so any operands after it shift down by one.
                    plan.Call.Operands[1] = replacement;
                    plan.Call.Operands.RemoveAt(OutputOperand(plan.Call));
                }
                // Marks the call so that later candidate selection skips it.
                plan.Call.ReturnBufferRecovered = true;
                foreach (var tile in plan.Tiles)
                {
                    claimedStores?.Add(tile.Store);
                    // The first tile reads the whole replacement, its staged and destination
                    // locals take the full struct type, and its store is flagged
                    // PreservesReadTiming. Later tiles become field reads at their offset and keep
                    // the native tile width.
                    if (tile.Offset == 0)
                    {
                        tile.Load.Operands[1] = replacement;
                        ((LocalVariable)tile.Load.Destination!).Type = plan.Type;
                        ((LocalVariable)tile.Store.Destination!).Type = plan.Type;
                        tile.Store.PreservesReadTiming = true;
                    }
                    else
                    {
                        tile.Load.Operands[1] = new FieldReference(tile.Field!, replacement, tile.Offset)
                            { NativeWidth = tile.Width };
                    }
                }
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// One copied piece: the load from the scratch, the store to the destination, its byte offset
    /// within the struct, its width, and the field at that offset, which is null for offset 0.
    /// </summary>
    private sealed record Tile(Instruction Load, Instruction Store, int Offset, int Width,
        FieldAnalysisContext? Field);

    /// <summary>
    /// A call's planned copy. Source is the scratch frame local, Offset is its frame offset, and
    /// Tiles cover the return type's exact size in order.
    /// </summary>
    private sealed record Plan(Instruction Call, LocalVariable Source, TypeAnalysisContext Type,
        int Offset, List<Tile> Tiles);

    /// <summary>
    /// Matches the instructions after call to a contiguous copy of size bytes from the scratch at
    /// sourceOffset into another frame area. Instructions are taken in pairs: a Move into a
    /// once-defined staged local from the scratch tile, then a Move of that staged local into a
    /// once-defined frame destination. Both widths must be equal, positive and within the remaining
    /// size. Tiles advance by their width, and non-zero offsets must land on exactly one field of
    /// matching size.
    /// </summary>
    private static bool TryPlan(ISILControlFlowGraph graph, Instruction call,
        LocalVariable slot, int sourceOffset, TypeAnalysisContext type, int size,
        IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<TypeAnalysisContext, long, FieldAnalysisContext?> fieldAt,
        Func<TypeAnalysisContext, int> fieldSize, out Plan plan,
        bool earlyFilter = false)
    {
        plan = null!;
        // Operand 1 is the call's native destination. Unless earlyFilter is set, nothing else in
        // the graph may read it, because the rewrite replaces it.
        if (size <= 0 || call.Operands[1] is not LocalVariable native)
            return false;
        var block = graph.FindBlockByInstruction(call);
        if (block == null) return false;
        if (!earlyFilter && graph.Instructions.Any(instruction => !ReferenceEquals(instruction, call) &&
            instruction.OpCode != OpCode.Nop &&
            ReadsValue(instruction, native)))
            return false;

        var index = block.Instructions.IndexOf(call) + 1;
        var visited = new HashSet<Block> { block };
        // Yields the next non-Nop instruction. It crosses a block end only into a single successor
        // that has no other predecessor, is reached by a normal edge and was not visited, so any
        // branch or join ends the sequence.
        Instruction? Next()
        {
            while (true)
            {
                while (index < block.Instructions.Count)
                {
                    var instruction = block.Instructions[index++];
                    if (instruction.OpCode != OpCode.Nop) return instruction;
                }

                // Continue only through a unique private fallthrough.
                if (block.Successors.Count != 1) return null;
                var successor = block.Successors[0];
                if (successor.Predecessors.Count != 1 ||
                    graph.IsExceptionalEdge(block, successor) || !visited.Add(successor))
                    return null;
                block = successor;
                index = 0;
            }
        }

        var tiles = new List<Tile>();
        var tiled = 0;
        int? firstDestination = null;
        while (tiled < size)
        {
            var load = Next();
            var store = Next();
            // The first tile must read the very slot the buffer points to, and each later tile
            // must sit at sourceOffset plus the bytes already tiled.
            if (load is not { OpCode: OpCode.Move } ||
                load.Operands is not [LocalVariable staged, LocalVariable sourceTile] ||
                store is not { OpCode: OpCode.Move } ||
                store.Operands is not [LocalVariable destination, LocalVariable value] ||
                load.CarriesASpellableConversion || store.CarriesASpellableConversion ||
                !ReferenceEquals(staged, value) ||
                !definitions.TryGetValue(staged, out var stagedDefinition) ||
                !ReferenceEquals(stagedDefinition, load) ||
                !definitions.TryGetValue(destination, out var storeDefinition) ||
                !ReferenceEquals(storeDefinition, store) ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(sourceTile, out var sourceTileOffset) ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var destinationOffset) ||
                sourceTileOffset != (long)sourceOffset + tiled ||
                (tiled == 0 && !ReferenceEquals(sourceTile, slot)) ||
                !widths.TryGetValue((load, 1), out var tileWidth) || tileWidth <= 0 ||
                tileWidth > size - tiled ||
                widths.GetValueOrDefault((store, 0)) != tileWidth)
                return false;

            // Destinations must run contiguously from the first store's offset, and the
            // destination range must not overlap the scratch range. Example: size 16 at source
            // 0x20 with a first destination of 0x40 passes because 0x40 is not below 0x30, while a
            // destination of 0x28 overlaps and fails.
            var expectedDestination = firstDestination ??= destinationOffset;
            if (destinationOffset != (long)expectedDestination + tiled ||
                (expectedDestination < (long)sourceOffset + size &&
                 sourceOffset < (long)expectedDestination + size))
                return false;

            // Outside the early filter, the staged value may be read only by its own store, so
            // retargeting the load cannot change any other use.
            if (!earlyFilter && graph.Instructions.Any(use => !ReferenceEquals(use, store) &&
                use.OpCode != OpCode.Nop && ReadsValue(use, staged)))
                return false;

            // Example: a 16-byte struct copied as two 8-byte tiles gives a tile at 0 with no field
            // and a tile at 8, where fieldAt must find exactly one field at offset 8 whose size is
            // 8.
            var field = tiled == 0 ? null : fieldAt(type, tiled);
            if (tiled > 0)
            {
                if (field == null || fieldSize(field.FieldType) != tileWidth)
                    return false;
            }
            // A first destination that already has a type must match the return type.
            if (tiled == 0 && destination.Type != null &&
                !ValueTypeStackBufferRecovery.SameSnapshotType(destination.Type, type)) return false;
            tiles.Add(new Tile(load, store, tiled, tileWidth, field));
            tiled += tileWidth;
        }

        // Plans with fewer than two tiles are refused, even when one tile covers the whole size.
        if (tiles.Count < 2) return false;
        plan = new(call, slot, type, sourceOffset, tiles);
        return true;
    }

    // The instruction's own destination operand is a write, not a read.
    internal static bool ReadsValue(Instruction instruction, LocalVariable value)
    {
        // The operand at the destination position (1 for calls, 0 otherwise) is skipped only when
        // that destination is value itself. Every other operand is searched, including through
        // addresses, field references and memory bases and indices.
        return instruction.Operands.Where((_, index) =>
            !ReferenceEquals(instruction.Destination, value) ||
            index != (instruction.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0))
            .Any(operand => Reads(operand, value));
    }

    /// <summary>
    /// True when the operand is local itself, or an address-of, field reference or memory operand
    /// whose inner value, base or index names it. Any other operand kind never counts.
    /// </summary>
    private static bool Reads(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable candidate => ReferenceEquals(candidate, local),
        AddressOfOperand addressOf => Reads(addressOf.Value, local),
        FieldReference reference => ReferenceEquals(reference.Local, local),
        MemoryOperand memory => memory.Base != null && Reads(memory.Base, local) ||
            memory.Index != null && Reads(memory.Index, local),
        _ => false
    };

    /// <summary>
    /// Returns the single instance field that starts exactly at offset in a value type, or null if
    /// there is none or more than one. Generic layouts come from GenericFieldLayout and are refused
    /// when their widths are stood in. A match on a generic instance is turned into its concrete
    /// field.
    /// </summary>
    internal static FieldAnalysisContext? FindExactInlineField(TypeAnalysisContext owner, long offset)
    {
        if (!owner.IsValueType)
            return null;
        if (GenericFieldLayout.NeedsComputedLayout(owner))
        {
            if (GenericFieldLayout.Get(owner) is not { WidthsAreStoodIn: false } layout)
                return null;

            // Taking two is enough to tell one match from several.
            var matches = layout.Fields.Where(placement => placement.Offset == offset).Take(2).ToArray();
            if (matches.Length != 1)
                return null;
            var definition = matches[0].DefinitionField;
            return owner is GenericInstanceTypeAnalysisContext concrete
                ? definition.MakeConcreteGenericField(concrete.GenericArguments)
                : definition;
        }

        FieldAnalysisContext? match = null;
        foreach (var candidate in owner.Fields.Where(field => !field.IsStatic))
        {
            // Any instance field without backing data, with an offset that throws, or with a
            // negative offset makes the whole lookup return null.
            if (candidate.BackingData == null)
                return null;
            int candidateOffset;
            try { candidateOffset = candidate.Offset; }
            catch { return null; }
            if (candidateOffset < 0)
                return null;
            if (candidateOffset == offset)
            {
                if (match != null) return null;
                match = candidate;
            }
        }

        return match;
    }

    /// <summary>
    /// Reports whether operand is, or is built from, an address-of. Field references and memory
    /// operands recurse into their parts. A local is followed through its single definition when
    /// that is a Move, LoadAddress, Add or Subtract, with seen stopping cycles. Any address-of
    /// reached counts, whichever frame slot it names.
    /// </summary>
    private static bool HasZeroScratchAddress(object? operand, int offset, int size,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        HashSet<LocalVariable> seen, bool arithmetic = false)
    {
        switch (operand)
        {
            case AddressOfOperand:
                return true;
            case FieldReference reference:
                return reference.Local != null && HasZeroScratchAddress(reference.Local, offset,
                           size, definitions, seen, arithmetic) ||
                       reference.Parent != null && HasZeroScratchAddress(reference.Parent, offset,
                           size, definitions, seen, arithmetic);
            case MemoryOperand memory:
                return memory.Base != null &&
                       HasZeroScratchAddress(memory.Base, offset, size, definitions, seen, true) ||
                       memory.Index != null && HasZeroScratchAddress(memory.Index, offset, size,
                           definitions, seen, true);
        }

        if (operand is not LocalVariable temporary || !seen.Add(temporary) ||
            !definitions.TryGetValue(temporary, out var definition) ||
            definition.OpCode is not (OpCode.Move or OpCode.LoadAddress or OpCode.Add or
                OpCode.Subtract))
            return false;

        return definition.Operands.Skip(1).Any(source =>
            HasZeroScratchAddress(source, offset, size, definitions, seen,
                arithmetic || definition.OpCode is OpCode.Add or OpCode.Subtract));
    }

    /// <summary>
    /// Looks for any instruction that can run before call with an operand built from an address-of.
    /// It searches earlier instructions in the call's block and every block reachable backwards
    /// through predecessors, ignoring the call itself and the instruction that produces its buffer
    /// pointer.
    /// </summary>
    private static bool HasPriorZeroScratchAddress(ISILControlFlowGraph graph, Instruction call,
        int offset, int size, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var block = graph.FindBlockByInstruction(call)!;
        var home = call.Operands[OutputOperand(call)] as LocalVariable;
        var producer = home != null && definitions.TryGetValue(home, out var definition) ? definition : null;
        var preceding = new Queue<Block>(block.Predecessors);
        // If the call's block lies in a loop, it re-enters the queue through its predecessors and
        // is then scanned in full.
        var blocks = block.Instructions.Take(block.Instructions.IndexOf(call)).ToList();
        var seenBlocks = new HashSet<Block>();
        while (preceding.TryDequeue(out var pending))
        {
            if (!seenBlocks.Add(pending)) continue;
            blocks.AddRange(pending.Instructions);
            foreach (var predecessor in pending.Predecessors) preceding.Enqueue(predecessor);
        }

        return blocks.Any(row => !ReferenceEquals(row, producer) && !ReferenceEquals(row, call) &&
            row.OpCode != OpCode.Nop &&
            row.Operands.Any(operand => HasZeroScratchAddress(operand, offset, size, definitions, new(), false)));
    }

    /// <summary>
    /// Proves that the scratch bytes the call wrote are observed only by the plan's tile loads.
    /// Live offsets 0..size-1, relative to plan.Offset, mark bytes still holding the result, and
    /// the walk follows normal successors and exception handlers from the call onwards. A read
    /// overlapping live bytes, a frame address carried through a conversion, or a write of unknown
    /// width onto live bytes rejects the plan. Known-width writes, native writes on Nops and the
    /// group's other calls kill bytes.
    /// </summary>
    private static bool ScratchReadsAccountedFor(ISILControlFlowGraph graph, Plan plan,
        List<Plan> plans, Func<TypeAnalysisContext, int> exactSize,
        IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<Instruction, (int Offset, int Width)>? nativeWrites,
        int pointerSize, Func<Instruction, bool>? provenZeroArgumentCall = null,
        Func<Instruction, int, int>? nativeCallReadWidth = null,
        bool strictZeroStorage = false)
    {
        var size = exactSize(plan.Type);
        // In strict mode, any earlier address-taking instruction anywhere before the call
        // disqualifies it outright.
        if (strictZeroStorage && HasPriorZeroScratchAddress(graph, plan.Call, plan.Offset, size, definitions))
            return false;

        var loads = plan.Tiles.Select(tile => tile.Load).ToHashSet();
        var block = graph.FindBlockByInstruction(plan.Call)!;
        var queue =
            new Queue<(Block Block, int Index, HashSet<int> Live)>();
        queue.Enqueue((block, block.Instructions.IndexOf(plan.Call) + 1,
            Enumerable.Range(0, size).ToHashSet()));
        // Live sets already walked from each (block, index). A revisit whose set is a subset adds
        // nothing and is dropped; otherwise the sets merge and the walk repeats. The sets only
        // grow within a bounded range, so the loop ends.
        var decided = new Dictionary<(Block, int), HashSet<int>>();

        // Resolves an operand to a frame offset. Temporaries are followed back through plain
        // Moves. A field reference on a frame local not reached through Moves yields the local's
        // offset plus the field offset, refused outside int range. A plain frame local counts only
        // if no Move was followed or an address-of was crossed, and address reports that crossing.
        bool TryGetFrameOffset(object? operand, out int offset, out bool address)
        {
            address = false;
            var followed = false;
            var seen = new HashSet<LocalVariable>();
            while (operand is LocalVariable local &&
                   !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _) &&
                   seen.Add(local) && definitions.TryGetValue(local, out var definition) &&
                   definition is { OpCode: OpCode.Move, Operands.Count: 2 } &&
                   !definition.CarriesASpellableConversion)
            {
                operand = definition.Operands[1];
                followed = true;
            }

            if (operand is AddressOfOperand addressOf)
            {
                operand = addressOf.Value;
                address = true;
            }

            offset = 0;
            if (!followed && operand is FieldReference { Local: { } fieldLocal } reference &&
                TryGetFrameOffset(fieldLocal, out var fieldOffset, out _))
            {
                var combined = (long)fieldOffset + reference.Offset;
                if (combined is < int.MinValue or > int.MaxValue)
                    return false;
                offset = (int)combined;
                return true;
            }

            if ((!followed || address) && operand is LocalVariable frame)
                return ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out offset);
            return false;
        }

        // True when a frame address reaches operand only through a chain of Moves that includes at
        // least one spellable conversion. Callers reject the plan for any such operand.
        bool IsConvertedFrameAddress(object? operand)
        {
            if (operand is FieldReference { Local: { } fieldLocal })
                return IsConvertedFrameAddress(fieldLocal);
            if (operand is MemoryOperand memory)
                return memory.Base != null && IsConvertedFrameAddress(memory.Base) ||
                       memory.Index != null && IsConvertedFrameAddress(memory.Index);

            var converted = false;
            var seen = new HashSet<LocalVariable>();
            while (operand is LocalVariable local && seen.Add(local) &&
                   definitions.TryGetValue(local, out var definition) &&
                   definition is { OpCode: OpCode.Move, Operands.Count: 2 })
            {
                converted |= definition.CarriesASpellableConversion;
                operand = definition.Operands[1];
            }

            return converted && operand is AddressOfOperand { Value: LocalVariable frame } &&
                   ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out _);
        }

        // Tests whether an access starting at offset and width bytes long covers any live byte; a
        // width of 0 or less is unbounded above. Example: with plan.Offset 0x20 and byte 4 live,
        // an 8-byte read at 0x20 hits it but one at 0x28 does not.
        bool OverlapsLive(HashSet<int> live, int offset, int width) =>
            live.Any(b => offset <= (long)plan.Offset + b &&
                          (width <= 0 || (long)plan.Offset + b < (long)offset + width));

        // Bytes read through an operand: the frame width table first, then the native-call table,
        // then the callee signature. Arguments start at 2 for Call or 1 for IndirectCall, plus one
        // for an instance receiver. A void callee with exactly one extra trailing operand reads a
        // pointer there, and otherwise the operand count must match the parameters exactly.
        // Value-type parameters read their exact size, others a pointer, and 0 means unknown.
        int ReadWidth(Instruction call, int operand)
        {
            if (widths.TryGetValue((call, operand), out var known) && known > 0)
                return known;
            if (nativeCallReadWidth?.Invoke(call, operand) is int nativeWidth && nativeWidth > 0)
                return nativeWidth;
            if (call.OpCode is not (OpCode.Call or OpCode.IndirectCall) ||
                call.Operands[0] is not MethodAnalysisContext callee)
                return 0;

            var first = (call.OpCode == OpCode.Call ? 2 : 1) + (callee.IsStatic ? 0 : 1);
            var end = first + callee.Parameters.Count;
            if (callee.IsVoid && call.Operands.Count == end + 1 && operand == end)
                return pointerSize;
            if (call.Operands.Count != end || operand < first)
                return 0;
            var parameterType = callee.Parameters[operand - first].ParameterType;
            return parameterType.IsValueType ? exactSize(parameterType) : pointerSize;
        }

        while (queue.Count > 0)
        {
            var (current, index, live) = queue.Dequeue();
            var key = (current, index);
            if (decided.TryGetValue(key, out var previous))
            {
                if (live.IsSubsetOf(previous)) continue;
                previous.UnionWith(live);
                live = new HashSet<int>(previous);
            }
            else
            {
                decided[key] = new HashSet<int>(live);
            }

            for (; index < current.Instructions.Count && live.Count != 0; index++)
            {
                var instruction = current.Instructions[index];
                // A native write recorded for an instruction that is now a Nop kills the scratch
                // bytes it covers.
                if (instruction.OpCode == OpCode.Nop && nativeWrites != null &&
                    nativeWrites.TryGetValue(instruction, out var nativeWrite))
                    live.RemoveWhere(b => nativeWrite.Offset <= (long)plan.Offset + b &&
                        (long)plan.Offset + b < (long)nativeWrite.Offset + nativeWrite.Width);

                if (instruction.OpCode == OpCode.Nop)
                    continue;

                // Phis are not treated as scratch reads, but in strict mode any incoming value
                // built from an address-of rejects the plan.
                if (instruction.OpCode == OpCode.Phi)
                {
                    if (strictZeroStorage &&
                        instruction.Operands.Skip(1).Any(source => HasZeroScratchAddress(source,
                            plan.Offset, size, definitions, new(), false)))
                        return false;
                    continue;
                }

                // An instruction inside a protected region may transfer to its handler, so that
                // handler is walked from its start with a copy of the current live set.
                foreach (var (region, handler) in graph.ExceptionalEntries)
                    if (instruction.Address >= region.ProtectedStart &&
                        instruction.Address < region.ProtectedEnd)
                        queue.Enqueue((handler, 0, new HashSet<int>(live)));

                // Another call of the same group reusing this slot. Its arguments, other than its
                // own buffer, must not point into live scratch, and its result then overwrites the
                // slot's first extent bytes. Example: if this plan is 24 bytes and the other call
                // returns 16, bytes 0..15 die and bytes 16..23 stay live.
                var claimed = plans.FirstOrDefault(other =>
                    ReferenceEquals(other.Call, instruction));
                if (claimed != null)
                {
                    foreach (var argument in instruction.Operands.Skip(2).Where((_, position) =>
                                 position + 2 != OutputOperand(instruction)))
                        if (IsConvertedFrameAddress(argument) ||
                            TryGetFrameOffset(argument, out var argumentOffset, out _) &&
                            OverlapsLive(live, argumentOffset, 0))
                            return false;

                    var extent = exactSize(claimed.Type);
                    live.RemoveWhere(b => b < extent);
                    continue;
                }

                if (strictZeroStorage &&
                    instruction.Operands.Any(operand => HasZeroScratchAddress(operand,
                        plan.Offset, size, definitions, new(), false)))
                    return false;

                // Read operands start after the destination: 2 for Call, 1 for instructions with a
                // destination, otherwise 0. For a proven native zero-argument call, only operands
                // before index 3 are read.
                var firstRead = instruction.OpCode == OpCode.Call ? 2
                    : instruction.Destination != null ? 1 : 0;
                var readCount = provenZeroArgumentCall?.Invoke(instruction) == true
                    ? 3
                    : instruction.Operands.Count;
                // The plan's own tile loads are the intended readers and are not checked.
                if (!loads.Contains(instruction))
                {
                    for (var readIndex = firstRead; readIndex < readCount; readIndex++)
                    {
                        var read = instruction.Operands[readIndex];
                        if (IsConvertedFrameAddress(read))
                            return false;
                        // Taking a frame address into a non-frame temporary is not itself a read.
                        // Later uses of the temporary resolve back to the frame through
                        // TryGetFrameOffset.
                        if (instruction.OpCode == OpCode.Move && read is AddressOfOperand &&
                            instruction.Destination is LocalVariable moveDestination &&
                            !ValueTypeStackBufferRecovery.TryGetStackOffset(moveDestination, out _))
                            continue;
                        // Address operands are checked as unbounded, so any live byte at or after
                        // the address rejects; direct reads use ReadWidth.
                        if (TryGetFrameOffset(read, out var readOffset, out var isAddress) &&
                            OverlapsLive(live, readOffset,
                                isAddress ? 0 : ReadWidth(instruction, readIndex)))
                            return false;
                        // A memory operand based on a frame address may reach live bytes at any
                        // displacement.
                        if (read is MemoryOperand { Base: { } readBase } &&
                            TryGetFrameOffset(readBase, out var baseOffset, out _) &&
                            OverlapsLive(live, baseOffset, 0))
                            return false;
                    }
                }

                // A frame store of known width kills the live bytes it covers. A store that
                // overlaps live bytes with no recorded width rejects, because its extent can't be
                // bounded.
                if (instruction.Destination is LocalVariable destination &&
                    ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var written))
                {
                    var width = widths.GetValueOrDefault((instruction, 0));
                    if (OverlapsLive(live, written, width))
                    {
                        if (width <= 0)
                            return false;
                        live.RemoveWhere(b => written <= (long)plan.Offset + b &&
                            (long)plan.Offset + b < (long)written + width);
                    }
                }
            }

            // Live bytes left at the block end flow into every normal successor; exceptional edges
            // are covered by the handler entries queued earlier.
            if (live.Count != 0)
                foreach (var exit in current.Successors)
                    if (!graph.IsExceptionalEdge(current, exit))
                        queue.Enqueue((exit, 0, new HashSet<int>(live)));
        }

        // Every path ended with no live bytes or reached an exit without an offending read.
        return true;
    }

    /// <summary>
    /// Snapshot of a static native call with a hidden buffer, taken while the call still names a
    /// raw native address. Operand 1 is the destination, operand 2 the buffer pointer and operand 3
    /// the metadata local. It records both loads and their addresses so Matches can confirm at
    /// rewrite time that neither the call nor those loads has changed.
    /// </summary>
    internal sealed class NativeStaticReturnCapture
    {
        private readonly Instruction call;
        private readonly ulong address;
        private readonly ulong nativeTarget;
        private readonly object[] operands;
        private readonly Instruction metadataLoad;
        private readonly Instruction outputLoad;
        private readonly ulong outputAddress;
        private readonly LocalVariable outputSlot;
        private readonly ISILControlFlowGraph graph;
        private readonly ulong metadataAddress;
        private readonly ulong metadataSlot;
        private readonly int? zeroExtent;
        private readonly Func<ulong, int?>? nativeZeroExtent;
        private readonly Func<TypeAnalysisContext, int>? exactSize;

        internal MethodAnalysisContext Target { get; }

        /// <summary>
        /// Set when the call reaches native code other than the target's own, code known to zero
        /// exactly the return type's size.
        /// </summary>
        internal bool IsNativeZero => zeroExtent.HasValue;

        private NativeStaticReturnCapture(ISILControlFlowGraph graph, Instruction call,
            MethodAnalysisContext target, Instruction load, ulong slot, Instruction outputLoad,
            LocalVariable outputSlot, int? zeroExtent, Func<ulong, int?>? nativeZeroExtent,
            Func<TypeAnalysisContext, int>? exactSize)
        {
            this.graph = graph;
            this.call = call;
            address = call.Address;
            // Operand 0 is a raw native address at creation; the remaining operands are kept as
            // references for later identity checks.
            nativeTarget = (ulong)call.Operands[0];
            operands = call.Operands.Skip(1).ToArray();
            Target = target;
            metadataLoad = load;
            metadataAddress = load.Address;
            metadataSlot = slot;
            this.outputLoad = outputLoad;
            outputAddress = outputLoad.Address;
            this.outputSlot = outputSlot;
            this.zeroExtent = zeroExtent;
            this.nativeZeroExtent = nativeZeroExtent;
            this.exactSize = exactSize;
        }

        /// <summary>
        /// Accepts a four-operand Call with a nonzero address, a nonzero native target and only
        /// local operands after it. The metadata local must be written once, by a plain Move
        /// earlier in the same block from an 8-byte constant slot. That slot must resolve to a
        /// static, non-void, parameterless method returning a value type. The buffer local must be
        /// written once by a Move of a frame local's address, and both loads must stay fresh up to
        /// the call.
        /// </summary>
        internal static NativeStaticReturnCapture? TryCreate(ISILControlFlowGraph graph,
            Instruction call, Func<ulong, MethodAnalysisContext?> metadataAt,
            Func<ulong, int?>? nativeZeroExtent = null,
            Func<TypeAnalysisContext, int>? exactSize = null)
        {
            if (call is not { OpCode: OpCode.Call, Address: not 0, Operands.Count: 4 } ||
                call.Operands[0] is not ulong nativeTarget || nativeTarget == 0 ||
                call.Operands.Skip(1).Any(operand => operand is not LocalVariable) ||
                call.Operands[3] is not LocalVariable metadata ||
                graph.FindBlockByInstruction(call) is not { } block)
                return null;

            var metadataLoads = graph.Instructions
                .Where(row => ReferenceEquals(row.Destination, metadata)).ToArray();
            // Exactly one instruction may write the metadata local; no writer or several writers
            // reject.
            if (metadataLoads is not [{ OpCode: OpCode.Move, Address: not 0 } load] ||
                load.Operands is not [_, MemoryOperand { IsConstant: true, ValueSize: 8 } slot] ||
                load.CarriesASpellableConversion || load.NumericConversion != null ||
                load.WidthExtension != null || block.Instructions.IndexOf(load) < 0 ||
                block.Instructions.IndexOf(load) >= block.Instructions.IndexOf(call))
                return null;

            var target = metadataAt((ulong)slot.Addend);
            if (target is not { IsStatic: true, IsVoid: false, Parameters.Count: 0 } ||
                !target.ReturnType.IsValueType)
                return null;

            int? zeroExtent = null;
            // When the native address is not the target's own code, the capture is still allowed
            // if that address has a known zero-return extent equal to the target's exact size and
            // the return type is fully closed. Such a capture is a native-zero capture.
            if (target.UnderlyingPointer != nativeTarget)
            {
                zeroExtent = nativeZeroExtent?.Invoke(nativeTarget);
                if (zeroExtent is not > 0 || !IsClosedResult(target.ReturnType, 0) ||
                    exactSize == null || exactSize(target.ReturnType) != zeroExtent)
                    return null;
            }

            var output = (LocalVariable)call.Operands[2];
            var outputLoads = graph.Instructions
                .Where(row => ReferenceEquals(row.Destination, output)).ToArray();
            if (outputLoads is not [{ OpCode: OpCode.Move, Address: not 0 } outputLoad] ||
                outputLoad.Operands is not [_, AddressOfOperand { Value: LocalVariable outputSlot }] ||
                outputLoad.NumericConversion != null || outputLoad.WidthExtension != null ||
                outputLoad.CarriesASpellableConversion ||
                !MetadataIntervalIsFresh(graph, outputLoad, call, output))
                return null;

            if (!MetadataIntervalIsFresh(graph, load, call, metadata))
                return null;

            return new NativeStaticReturnCapture(graph, call, target, load, (ulong)slot.Addend,
                outputLoad, outputSlot, zeroExtent, nativeZeroExtent, exactSize);
        }

        /// <summary>
        /// Re-verifies the snapshot. Operand 0 must now be Target itself, so a capture matches only
        /// after its raw address has been replaced by the method context. The native target is
        /// rechecked, and the other operands must be the same objects. Both loads must still be
        /// plain Moves at their recorded addresses and still fresh up to the call.
        /// </summary>
        internal bool Matches(Instruction current)
        {
            if (!ReferenceEquals(current, call) || current.OpCode != OpCode.Call ||
                current.Address != address || current.Operands.Count != 4 ||
                !ReferenceEquals(current.Operands[0], Target))
                return false;

            // Native-zero captures recheck the zero extent and closed type; other captures require
            // the target's pointer to still equal the recorded native address.
            var nativeMatches = zeroExtent is { } extent
                ? IsClosedResult(Target.ReturnType, 0) &&
                  nativeZeroExtent?.Invoke(nativeTarget) == extent &&
                  exactSize != null && exactSize(Target.ReturnType) == extent
                : Target.UnderlyingPointer == nativeTarget;
            if (!nativeMatches ||
                !operands.Select((operand, index) =>
                    ReferenceEquals(operand, current.Operands[index + 1])).All(equal => equal))
                return false;

            if (outputLoad.OpCode != OpCode.Move || outputLoad.Address != outputAddress ||
                outputLoad.Operands.Count != 2 ||
                !ReferenceEquals(outputLoad.Operands[0], operands[1]) ||
                outputLoad.Operands[1] is not AddressOfOperand outputAddressOf ||
                !ReferenceEquals(outputAddressOf.Value, outputSlot) ||
                outputLoad.NumericConversion != null || outputLoad.WidthExtension != null ||
                outputLoad.CarriesASpellableConversion ||
                !MetadataIntervalIsFresh(graph, outputLoad, current, (LocalVariable)operands[1]) ||
                metadataLoad.OpCode != OpCode.Move || metadataLoad.Address != metadataAddress ||
                metadataLoad.Operands.Count != 2 ||
                !ReferenceEquals(metadataLoad.Operands[0], operands[2]) ||
                metadataLoad.NumericConversion != null || metadataLoad.WidthExtension != null ||
                metadataLoad.CarriesASpellableConversion ||
                !MetadataIntervalIsFresh(graph, metadataLoad, current, (LocalVariable)operands[2]))
                return false;

            // The metadata source may be either Target itself or the original constant slot.
            return ReferenceEquals(metadataLoad.Operands[1], Target) ||
                   metadataLoad.Operands[1] is MemoryOperand { IsConstant: true, ValueSize: 8 } memory &&
                   memory.Addend == (long)metadataSlot;
        }

        /// <summary>
        /// Closed when no generic parameter appears anywhere in the type. Past 16 nesting levels
        /// the answer is false.
        /// </summary>
        private static bool IsClosedResult(TypeAnalysisContext type, int depth) =>
            depth < 16 && type is not GenericParameterTypeAnalysisContext && type switch
            {
                WrappedTypeAnalysisContext wrapped => IsClosedResult(wrapped.ElementType, depth + 1),
                GenericInstanceTypeAnalysisContext generic =>
                    generic.GenericArguments.All(argument => IsClosedResult(argument, depth + 1)),
                _ => type.GenericParameters.Count == 0
            };

        /// <summary>
        /// Requires load and call in the same block with load first. Between them only Nops and
        /// plain Moves into locals whose register number differs from metadata's are allowed; any
        /// other instruction counts as disturbing the value.
        /// </summary>
        internal static bool MetadataIntervalIsFresh(ISILControlFlowGraph graph, Instruction load,
            Instruction call, LocalVariable metadata)
        {
            var block = graph.FindBlockByInstruction(call);
            if (block == null)
                return false;
            var start = block.Instructions.IndexOf(load);
            var end = block.Instructions.IndexOf(call);
            if (start < 0 || end <= start)
                return false;
            for (var index = start + 1; index < end; index++)
            {
                var instruction = block.Instructions[index];
                if (instruction.OpCode == OpCode.Nop)
                    continue;
                if (instruction.OpCode == OpCode.Move &&
                    instruction.Destination is LocalVariable destination &&
                    destination.Register.Number != metadata.Register.Number &&
                    instruction.NumericConversion == null && instruction.WidthExtension == null &&
                    !instruction.CarriesASpellableConversion)
                    continue;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Snapshot of a void native call: a raw address in operand 0, only locals after it, and at
    /// least three operands in all. Matches re-checks the call by identity, opcode, address, target
    /// and operand references.
    /// </summary>
    internal sealed class NativeZeroArgumentCapture
    {
        private readonly Instruction call;
        private readonly ulong address;
        private readonly ulong target;
        private readonly LocalVariable[] operands;

        private NativeZeroArgumentCapture(Instruction instruction)
        {
            call = instruction;
            address = instruction.Address;
            target = (ulong)instruction.Operands[0];
            // The cast relies on TryCreate having checked that every operand after the first is a
            // local.
            operands = instruction.Operands.Skip(1).Cast<LocalVariable>().ToArray();
        }

        internal static NativeZeroArgumentCapture? TryCreate(Instruction call) =>
            call is { OpCode: OpCode.CallVoid, Address: not 0, Operands.Count: >= 3 } &&
            call.Operands[0] is ulong &&
            call.Operands.Skip(1).All(operand => operand is LocalVariable)
                ? new NativeZeroArgumentCapture(call)
                : null;

        /// <summary>
        /// The operand count must be exactly one more than the stored locals, so any added or
        /// removed argument fails the match.
        /// </summary>
        internal bool Matches(Instruction instruction) =>
            ReferenceEquals(call, instruction) && instruction.OpCode == OpCode.CallVoid &&
            instruction.Address == address && instruction.Operands.Count == operands.Length + 1 &&
            instruction.Operands[0] is ulong value && value == target &&
            operands.Select((operand, index) =>
                ReferenceEquals(operand, instruction.Operands[index + 1])).All(equal => equal);
    }
}
