/*
 * Recovers calls whose result the native x64 code writes to a stack slot through a trailing
 * pointer argument and then reloads, and rewrites each one so the call yields a typed local
 * directly. Capture scans a method's ISIL graph for candidate calls. Each candidate is checked
 * against the disassembled native body (caller pattern, exceptional entries, direct entries,
 * return contract) and against a structural Plan. The survivors go into a Survey, which pins their
 * setup instructions while later passes run. Survey.Apply releases that pinning, re-plans every
 * candidate against the current graph with stricter receiver checks, and passes the survivors to
 * ApplyPlans. ApplyPlans then requires a memory SSA proof that each reload reads the call's output
 * before it rewrites the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
internal static class SharedReferenceCallRecovery
{
    /// <summary>
    /// Serializes appends to the probe file, so callers on different threads each write whole lines
    /// one at a time.
    /// </summary>
    private static readonly object ProbeLock = new();

    /// <summary>
    /// Appends the method name, the call address in hex and the reason as one line to the file
    /// named by CPP2IL_SHARED_REFERENCE_PROBE; if the variable is unset or empty, nothing is
    /// written. The variable is read again on every call.
    /// </summary>
    private static void Trace(MethodAnalysisContext method, Instruction call, string reason)
    {
        var path = Environment.GetEnvironmentVariable("CPP2IL_SHARED_REFERENCE_PROBE");
        if (!string.IsNullOrEmpty(path))
            lock (ProbeLock) File.AppendAllText(path, $"{method.FullName} {call.Address:X} {reason}\n");
    }

    /// <summary>
    /// Returns the calls in one method that pass every native proof and a first TryPlan without
    /// receiver typing, each paired with the certificate that proved it. With addressedOnly, only
    /// calls on value-type targets whose receiver traces to a stack home are considered. The native
    /// body is disassembled lazily, on the first call that survives the metadata checks, so methods
    /// without candidates never read the binary.
    /// </summary>
    private static List<(Plan Plan, NativeReferenceReturnCaller.Certificate Proof)> Scan(
        MethodAnalysisContext method,
        bool addressedOnly = false
    )
    {
        // Only 64-bit PE images analysed with the x86 instruction set and having a control flow
        // graph qualify, because the proofs decode x64 code and read PE unwind data; anything else
        // yields an empty list.
        if (
            method.AppContext.Binary is not LibCpp2IL.PE.PE pe
            || pe.is32Bit
            || method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet
            || method.ControlFlowGraph is not { } graph
        )
            return [];
        // Maps each singly defined local to its definition. Locals written more than once are
        // absent, so lookups for them fail and the candidate is dropped.
        var defs = Definitions(graph);
        Iced.Intel.Instruction[]? code = null;
        HashSet<ulong>? entries = null;
        var accepted =
            new List<(Plan Plan, NativeReferenceReturnCaller.Certificate Proof)>();
        void Note(Instruction call, string reason) => Trace(method, call, reason);
        // Five or six operands match TryPlan's shape of parameter count plus five, that is,
        // targets with zero or one parameter.
        foreach (var call in graph.Instructions.Where(r =>
            r.OpCode == OpCode.Call
            && r.Operands.Count is 5 or 6
        ))
        {
            // The last operand must be a local loaded by one plain two-operand move; that move's
            // source identifies the generic method metadata passed to the call.
            if (call.Operands[^1] is not LocalVariable pointer
                || !defs.TryGetValue(pointer, out var load)
                || load == null
                || load.OpCode != OpCode.Move
                || load.Operands is not { Count: 2 }
            )
                continue;
            ConcreteGenericMethodAnalysisContext? metadataTarget = load.Operands[1] as ConcreteGenericMethodAnalysisContext;
            // A constant 8-byte memory source is treated as a metadata slot address. Resolving it
            // replaces any direct context, and a slot that does not resolve to a concrete generic
            // method leaves the target null.
            if (
                load.Operands[1] is MemoryOperand { IsConstant: true, ValueSize: 8 } memory
            )
                metadataTarget =
                    MetadataResolver.ResolveMethodMetadataSlot(method, (ulong)memory.Addend)
                    as ConcreteGenericMethodAnalysisContext;
            // In addressedOnly mode the target's declaring type must be a value type and its
            // receiver must trace back to a stack home through ReceiverHome.
            if (
                metadataTarget is not { } target
                || !SharedReferenceReturnContract.UnchangedSignature(target)
                || (
                    addressedOnly
                    && (!target.DeclaringType.IsValueType || ReceiverHome(graph, call) is null)
                )
            )
                continue;
            // code stays null until the first candidate reaches this point, and accepted is still
            // empty then, so the early returns below discard nothing already accepted.
            if (code == null)
            {
                // The unwind-owned native function must start exactly at the method pointer, be
                // non-empty, span at most 65536 bytes and be file-backed with a raw mapping.
                // Otherwise the whole method is abandoned, not just this call.
                if (
                    !NativeUnwindFunctionOwnership.TryGetRange(
                        pe,
                        method.UnderlyingPointer,
                        out var start,
                        out var end
                    )
                    || start != method.UnderlyingPointer
                    || end <= start
                    || end - start > 65536
                    || !pe.IsFileBackedData(start, (int)(end - start))
                    || !pe.TryMapVirtualAddressToRaw(start, out var raw)
                )
                {
                    Note(call, "native-ownership");
                    return accepted;
                }
                // Collects the native addresses where control can enter through exception
                // handling; caller sequences containing one are rejected below.
                if (!NativeExceptionalEntryProof.TryRead(pe, start, end, out entries, out var why))
                {
                    Note(call, why!);
                    return accepted;
                }
                // Disassembles the whole function once from its raw bytes at its virtual start
                // address, so instruction addresses line up with call.Address.
                code = X86Utils
                    .Disassemble(pe.GetRawBinaryContent().Slice((int)raw, (int)(end - start)).ToArray(), start)
                    .ToArray();
            }
            // Matches the native instruction pattern around this call for the target's parameter
            // count. The resulting certificate carries the sequence bounds, output frame slot,
            // reload, metadata load and callee addresses.
            if (NativeReferenceReturnCaller.Match(code, call.Address, target.Parameters.Count)
                is not { } certificate
            )
            {
                Note(call, "native-caller");
                continue;
            }
            // An exceptional entry strictly inside the certificate range (the bounds themselves
            // excluded) means the sequence can be entered partway, so the call is rejected.
            if (entries!.Any(ip => ip > certificate.Start && ip < certificate.End))
            {
                Note(call, "native-exceptional-entry");
                continue;
            }
            // The sequence must also be proven to be entered only at its start, checked over End
            // minus Start bytes.
            if (
                !SharedReferenceCallerEntries.Proves(
                    method,
                    certificate.Start,
                    (int)(certificate.End - certificate.Start)
                )
            )
            {
                Note(call, $"native-direct-entry {certificate.Start:X}..{certificate.End:X}");
                continue;
            }
            // The callee at the certificate's native target must be shown to produce its output
            // normally for this target.
            if (
                !SharedReferenceReturnContract.ProvesNormalOutput(
                    method,
                    target,
                    certificate.Target
                )
            )
            {
                Note(call, "native-contract");
                continue;
            }
            // This is a first-pass plan without receiver typing; Survey.Apply re-runs TryPlan with
            // requireTypedReceiver at its default of true.
            var plan = TryPlan(graph, method.FrameAccessWidths, call, target, certificate, out var refusal, false);
            if (plan is null)
            {
                Note(call, refusal!);
                continue;
            }
            accepted.Add((plan, certificate));
        }
        return accepted;
    }

    /// <summary>
    /// Runs NativeReferenceMethodInfoAliases and NativeFrameReceiverEmission on the method first,
    /// so the scan sees the graph they leave behind. The application's value model then picks the
    /// scan: Calls scans every candidate, Aggregates alone scans only addressed value-type
    /// receivers, and neither yields an empty Survey. Calls wins when both flags are set.
    /// </summary>
    internal static Survey Capture(MethodAnalysisContext method)
    {
        NativeReferenceMethodInfoAliases.Run(method);
        NativeFrameReceiverEmission.Run(method);
        var mode = method.AppContext.ValueModel;
        return new(
            method.ControlFlowGraph,
            mode.HasFlag(ValueModelMode.Calls)
                ? Scan(method)
                : mode.HasFlag(ValueModelMode.Aggregates)
                    ? Scan(method, true)
                    : []
        );
    }

    /// <summary>
    /// Follows the receiver operand (index 2) back through singly defined plain moves without
    /// numeric conversion or width extension. Returns the stack local whose address starts the
    /// chain, or null. Example: v1 = &amp;home; v2 = v1; call(t, r, v2, ...) returns home when home
    /// has a stack offset.
    /// </summary>
    internal static LocalVariable? ReceiverHome(ISILControlFlowGraph graph, Instruction call)
    {
        if (call.Operands.Count < 3)
            return null;
        var value = call.Operands[2];
        var definitions = Definitions(graph);
        DominatorInfo? dominance = null;
        var after = call;
        HashSet<LocalVariable> seen = [];
        // seen ends the walk on a cycle of moves. A non-move or multiply defined local also ends
        // it, and the final value decides the result.
        while (
            value is LocalVariable alias
            && seen.Add(alias)
            && definitions.TryGetValue(alias, out var move)
            && move is
            {
                OpCode: OpCode.Move,
                NumericConversion: null,
                WidthExtension: null,
                Operands.Count: 2
            }
        )
        {
            // A chain that passes through a local that itself has a stack offset is refused
            // outright.
            if (ValueTypeStackBufferRecovery.TryGetStackOffset(alias, out _))
                return null;
            var definition = graph.FindBlockByInstruction(move);
            var using2 = graph.FindBlockByInstruction(after);
            // The chain is unprovable if a block is missing, or if the definition neither
            // dominates the using block nor precedes the use in the same block. Dominator info is
            // built once, on first need.
            if (
                definition == null
                || using2 == null
                || (
                    definition != using2
                        ? !(dominance ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(
                            definition,
                            using2
                        )
                        : definition.Instructions.IndexOf(move)
                        >= definition.Instructions.IndexOf(after)
                )
            )
                return null;
            // Steps to the move's source; the move becomes the use that the next definition must
            // reach.
            value = move.Operands[1];
            after = move;
        }
        // Only the address of a stack-resident local ends a successful chain; a plain local or any
        // other operand yields null.
        return value is AddressOfOperand { Value: LocalVariable home }
            && ValueTypeStackBufferRecovery.TryGetStackOffset(home, out _)
                ? home
                : null;
    }

    /// <summary>
    /// True when the target is an instance method on a value type, its receiver traces to the
    /// address of a stack home, and the home's type is a value type matching the declaring type. If
    /// the home has no type, the receiver argument's type is used instead. A type copied from a
    /// sibling slot version is not accepted on either the home or the argument.
    /// </summary>
    internal static bool AddressedReceiver(
        ISILControlFlowGraph graph,
        Instruction call,
        MethodAnalysisContext target
    ) =>
        !target.IsStatic
        && target.DeclaringType.IsValueType
        && ReceiverHome(graph, call) is { TypeFromSiblingSlotVersion: false } home
        && (
            home.Type
            ?? (call.Operands[2] is LocalVariable argument
                && argument.TypeFromSiblingSlotVersion is false
                ? argument.Type
                : null)
        )
            is { IsValueType: true } declared
        && ValueTypeStackBufferRecovery.SameSnapshotType(declared, target.DeclaringType);

    /// <summary>
    /// Rewrites accepted plans in place and returns whether any call changed. Plans sharing a frame
    /// offset are checked together, and a failed frame check rejects the whole group.
    /// </summary>
    private static bool ApplyPlans(
        MethodAnalysisContext method,
        ISILControlFlowGraph graph,
        List<Plan> plans
    )
    {
        void Note(Instruction call, string reason) => Trace(method, call, reason);
        // One memory SSA covers all plans, so each reload is checked with every planned output
        // modelled at once.
        var memory = BuildOutputs(graph, method.FrameAccessWidths, plans);
        var any = false;
        foreach (var group in plans.GroupBy(p => p.Offset))
        {
            var accepted = group.ToArray();
            // Gives a size for an access with no recorded width: no type gives 0 (unknown), a
            // managed reference 8, and anything else its inline size with 8-byte pointers, or 0 if
            // that cannot be computed.
            if (
                !AccountedFor(
                    graph,
                    method.FrameAccessWidths,
                    accepted,
                    static type =>
                        type == null
                            ? 0
                            : ReferenceValueProof.ManagedReference(type)
                                ? 8
                                : GenericFieldLayout.TryGetInlineSizeAndAlignment(
                                    type,
                                    8,
                                    0,
                                    false,
                                    out var size,
                                    out _
                                )
                                    ? size
                                    : 0,
                    out var frameReason
                )
            )
            {
                foreach (var bad in accepted)
                    Note(bad.Call, frameReason!);
                continue;
            }
            foreach (var plan in accepted)
            {
                // Plans skipped here leave their call and reload exactly as they were.
                if (!ReachesReload(memory, plan))
                {
                    Note(plan.Call, "memory-reaching-output");
                    continue;
                }
                // The call's index makes the local's name distinct for each call within the
                // method.
                var name = "shared_reference_" + plan.Call.Index.ToString();
                var result = new LocalVariable(
                    name,
                    new Register(null, name),
                    plan.Target.ReturnType
                );
                // The new operands are target, result, receiver and parameters; the stale result,
                // output pointer and metadata are dropped. Example: a two-parameter call [addr,
                // old, recv, a, b, out, meta] becomes [target, result, recv, a, b].
                var operands = new object[] { plan.Target, result }
                    .Concat(plan.Call.Operands.Skip(2).Take(1 + plan.Target.Parameters.Count))
                    .ToArray();
                // An addressed value-type receiver is replaced by the address of its stack home,
                // skipping the alias chain; a home without a type keeps the original argument.
                if (AddressedReceiver(graph, plan.Call, plan.Target))
                {
                    if (ReceiverHome(graph, plan.Call) is { Type: not null } home)
                        operands[2] = new AddressOfOperand(home);
                }
                // Mutates the existing Instruction objects, so every holder of the call or reload
                // sees the rewritten form.
                plan.Call.Operands.Clear();
                plan.Call.Operands.AddRange(operands);
                plan.Call.ReturnBufferRecovered = true;
                plan.Call.NativeTrailingReturnBuffer = false;
                // The reload now copies the call's result local instead of reading the stack slot,
                // and is marked to keep its read timing.
                plan.Reload.Operands[1] = result;
                plan.Reload.PreservesReadTiming = true;
                method.Locals.Add(result);
                Note(plan.Call, "accepted");
                any = true;
            }
        }
        return any;
    }

    /// <summary>
    /// Builds a memory SSA over the graph's captured frame effects. Each planned call's effects are
    /// replaced by its earlier reads, a may-write clobber of the frame storage, and an 8-byte call
    /// output of the target's return type at the plan's offset.
    /// </summary>
    internal static MemorySsa BuildOutputs(
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyList<Plan> plans
    )
    {
        // One storage object stands for the stack frame; every location below is an offset into
        // it.
        MemoryStorage frame = new("call-output-frame");
        var effects = MemoryValueModel
            .CaptureEffects(graph, widths, frame)
            .ToDictionary(p => p.Key, p => p.Value);
        foreach (var plan in plans)
        {
            // Only the call's existing reads are kept; any writes it had are replaced by the
            // clobber and the output.
            var reads = effects.GetValueOrDefault(plan.Call, [])
                .Where(e => e.Kind == MemoryEffectKind.Read)
                .Select(e => e.Location);
            effects[plan.Call] = CallMemoryEffects.Compose(
                plan.Call,
                reads,
                [
                    new MemoryEffect(
                        MemoryEffectKind.ClobberStorage,
                        new(frame, 0, 1),
                        null,
                        "call-may-write"
                    )
                ],
                [new CallOutput(new(frame, plan.Offset, 8), plan.Target.ReturnType)]
            );
        }
        return MemorySsa.Build(graph, effects);
    }

    /// <summary>
    /// Holds only if SSA construction succeeded and the reload's 8-byte read at the plan's offset
    /// is covered by exactly one slice. That slice must start at offset 0, be 8 bytes wide, and be
    /// defined by a store of this call's result carrying the target's return type identity. Any
    /// other writer or split coverage fails.
    /// </summary>
    internal static bool ReachesReload(MemorySsa memory, Plan plan) =>
        memory.Failure == null
        && memory.Reads.Any(p =>
            ReferenceEquals(p.Key.Item1, plan.Reload)
            && p.Value.Location.Offset == plan.Offset
            && p.Value.Location.Width == 8
            && p.Value.Slices is [
                { SourceOffset: 0,
                    Width: 8,
                    Definition: { Kind: MemoryDefinitionKind.Store, Value: CallResultValue result }
                }
            ]
            && ReferenceEquals(result.Transfer, plan.Call)
            && ReferenceEquals(result.TypeIdentity, plan.Target.ReturnType)
        );

    /// <summary>
    /// Checks a call's ISIL shape against a native certificate and returns a Plan. On failure it
    /// returns null, and reason names the stage that failed, since reason is set before each stage;
    /// on success reason reads accepted. With requireTypedReceiver false, the receiver and
    /// reload-type checks are skipped.
    /// </summary>
    internal static Plan? TryPlan(
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        Instruction call,
        MethodAnalysisContext target,
        NativeReferenceReturnCaller.Certificate proof,
        out string? reason,
        bool requireTypedReceiver = true
    )
    {
        reason = "call-shape";
        // The expected operands are call target, stale result local, receiver, one per parameter,
        // output pointer and metadata, so a two-parameter target needs 7. Calls already recovered,
        // carrying a numeric conversion or emitted as a tail jump are refused.
        if (
            call.OpCode != OpCode.Call
            || call.Operands.Count != target.Parameters.Count + 5
            || call.Operands[1] is not LocalVariable stale
            || call.ReturnBufferRecovered
            || call.NumericConversion != null
            || call.NativeDirectTailJump
        )
            return null;
        reason = "native-output-frame";
        // The output slot must be RSP-relative at offset 32 or more; the upper bound
        // 0x7ffffffffffffff7 keeps offset plus 8 within a signed 64-bit value.
        if (
            proof.Frame != Iced.Intel.Register.RSP
            || proof.Offset is < 32 or > 0x7ffffffffffffff7
        )
            return null;
        reason = "receiver-reference";
        // An addressed value-type receiver passes. Otherwise the target must be declared on a
        // non-value type and the receiver must be a local whose type is a managed reference.
        if (
            requireTypedReceiver
            && (
                !AddressedReceiver(graph, call, target)
                && (
                    target.DeclaringType.IsValueType
                    || call.Operands[2] is not LocalVariable receiver
                    || receiver.Type is not { } receiverType
                    || !ReferenceValueProof.ManagedReference(receiverType)
                )
            )
        )
            return null;
        reason = "call-target";
        // A raw address operand must equal the certificate's native target; a method context must
        // share the target's generic definition, ignoring type arguments.
        if (
            !(
                call.Operands[0] is ulong value
                    ? value == proof.Target
                    : call.Operands[0] is MethodAnalysisContext method
                    && SameDefinition(method, target)
            )
        )
            return null;
        var definitions = Definitions(graph);
        // The output pointer follows the parameters, at index 3 plus the parameter count.
        var outputIndex = 3 + target.Parameters.Count;
        reason = "output-address";
        // The output pointer must be a local defined once, by a move of a stack home's address at
        // exactly the certificate's output address.
        if (
            call.Operands[outputIndex] is not LocalVariable outputPointer
            || !definitions.TryGetValue(outputPointer, out var address)
            || address is not
            {
                OpCode: OpCode.Move,
                Operands: [_, AddressOfOperand { Value: LocalVariable home }],
                CarriesASpellableConversion: false
            }
            || address.Address != proof.OutputAddress
            || !ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var homeOffset)
        )
            return null;
        reason = "metadata";
        // The metadata argument must be loaded at the certificate's metadata load address. Its
        // source is either a closed-equivalent method context or the constant slot the certificate
        // names.
        if (
            call.Operands[^1] is not LocalVariable metadataPointer
            || !definitions.TryGetValue(metadataPointer, out var metadataLoad)
            || metadataLoad is not
            {
                OpCode: OpCode.Move,
                Operands.Count: 2,
                CarriesASpellableConversion: false
            }
            || metadataLoad.Address != proof.MetadataLoad
            || !(
                metadataLoad.Operands[1] is MethodAnalysisContext metadata
                    && SameClosedContext(metadata, target)
                || metadataLoad.Operands[1] is MemoryOperand
                {
                    IsConstant: true,
                    ValueSize: 8
                } memory
                && memory.Addend == (long)proof.MetadataSlot
            )
        )
            return null;
        var block = graph.FindBlockByInstruction(call);
        reason = "setup-block";
        // Both setup moves must be in the call's block and ahead of the call.
        if (
            block == null
            || !ReferenceEquals(graph.FindBlockByInstruction(address), block)
            || !ReferenceEquals(graph.FindBlockByInstruction(metadataLoad), block)
            || block.Instructions.IndexOf(address) >= block.Instructions.IndexOf(call)
            || block.Instructions.IndexOf(metadataLoad) >= block.Instructions.IndexOf(call)
        )
            return null;
        // Exactly one ISIL instruction must sit at the native reload address: a plain move reading
        // an 8-byte stack local at the same offset as the output home.
        var reloads = graph.Instructions.Where(r => r.Address == proof.Reload).ToArray();
        reason = "reload";
        if (
            reloads is not [
                { OpCode: OpCode.Move, Operands.Count: 2, CarriesASpellableConversion: false } reload
            ]
            || reload.Operands[0] is not LocalVariable
            || reload.Operands[1] is not LocalVariable outputModel
            || widths.GetValueOrDefault((reload, 1)) != 8
            || !ValueTypeStackBufferRecovery.TryGetStackOffset(outputModel, out var offset)
            || offset != homeOffset
        )
            return null;
        reason = "reload-type";
        // When typing is required, a typed reload destination must have the same closed type as
        // the target's return type; untyped destinations pass.
        if (
            requireTypedReceiver
            && reload.Operands[0] is LocalVariable result
            && result.Type is { } reloadType
            && !ReferenceValueProof.SameClosedType(reloadType, target.ReturnType)
        )
            return null;
        var reloadBlock = graph.FindBlockByInstruction(reload);
        // A reload in another block is accepted only if the call's block has a single
        // non-exceptional successor, that successor is the reload block, and the reload block has
        // no other predecessor. In the same block, the reload must come after the call.
        reason = "reload-edge";
        if (!ReferenceEquals(reloadBlock, block))
        {
            var successors = block.Successors.Where(b => !graph.IsExceptionalEdge(block, b)).ToArray();
            if (
                successors is not [{ } successor]
                || !ReferenceEquals(successor, reloadBlock)
                || reloadBlock!.Predecessors.Count != 1
            )
                return null;
        }
        else if (block.Instructions.IndexOf(reload) <= block.Instructions.IndexOf(call))
            return null;
        reason = "old-result";
        // The old result local and the output pointer may have no use beyond their slot in this
        // call, counting uses through plain copies that are themselves unused.
        if (!Unused(graph, stale, call, 1))
            return null;
        reason = "output-alias";
        if (!Unused(graph, outputPointer, call, outputIndex))
            return null;
        reason = "accepted";
        return new Plan(
            call,
            target,
            address,
            outputPointer,
            home,
            offset,
            reload
        );
    }

    /// <summary>
    /// Holds Scan's candidates between capture and apply. While it lives, each candidate's call,
    /// output-address move, reload and transitive move-defined inputs are pinned through
    /// RetainForRecovery. Every pinned move also has PreservesReadTiming forced on. Dispose
    /// restores the saved flags and releases the pin.
    /// </summary>
    internal sealed class Survey : IDisposable
    {
        private readonly List<(Plan Plan, NativeReferenceReturnCaller.Certificate Proof)> _candidates;
        private readonly IDisposable _retained;
        /// <summary>
        /// Original PreservesReadTiming values of the moves this survey forced on, restored by
        /// Dispose.
        /// </summary>
        private readonly Dictionary<Instruction, bool> _timing = [];

        /// <summary>
        /// Whether the given call instruction is one of the captured candidates.
        /// </summary>
        internal bool Takes(Instruction call) => _candidates.Any(candidate => candidate.Plan.Call == call);

        internal Survey(
            ISILControlFlowGraph graph,
            List<(Plan Plan, NativeReferenceReturnCaller.Certificate Proof)> candidates
        )
        {
            _candidates = candidates;
            // With no candidates nothing is pinned, but _retained still gets a handle for Dispose
            // to release.
            if (candidates.Count == 0)
            {
                _retained = graph.RetainForRecovery([]);
                return;
            }
            // Starts from the three instructions each plan names, then adds the definitions
            // reachable from the call's operands.
            HashSet<Instruction> retained = candidates
                .SelectMany(p => new[]
                {
                    p.Plan.Call,
                    p.Plan.Address,
                    p.Plan.Reload
                })
                .ToHashSet();
            var definitions = Definitions(graph);
            foreach (var candidate in candidates)
            {
                // Depth-first walk over locals, including those nested in address-of, field and
                // memory operands. Each definition found is retained, but only moves are followed
                // into their sources. visited stops cycles.
                Stack<LocalVariable> work = new();
                foreach (var value in candidate.Plan.Call.Operands)
                    foreach (var local in LocalsIn(value))
                        work.Push(local);
                HashSet<LocalVariable> visited = [];
                while (work.TryPop(out var local))
                {
                    if (!visited.Add(local) || !definitions.TryGetValue(local, out var definition))
                        continue;
                    retained.Add(definition);
                    if (definition.OpCode == OpCode.Move)
                        foreach (var value in definition.Sources)
                            foreach (var child in LocalsIn(value))
                                work.Push(child);
                }
            }
            // Saves each retained move's current flag before forcing it on, so Dispose can put
            // back the earlier value.
            foreach (var move in retained.Where(r => r.OpCode == OpCode.Move))
            {
                _timing[move] = move.PreservesReadTiming;
                move.PreservesReadTiming = true;
            }
            _retained = graph.RetainForRecovery(retained);
        }

        public void Dispose()
        {
            foreach (var setting in _timing)
                setting.Key.PreservesReadTiming = setting.Value;
            _timing.Clear();
            _retained.Dispose();
        }

        /// <summary>
        /// Releases the pins first, then re-plans each candidate against the current graph with
        /// typed-receiver checks. A receiver that is not addressed must be proved a reference value
        /// by ReferenceValueProof. The remaining plans are applied. Returns false if there were no
        /// candidates or nothing was rewritten.
        /// </summary>
        internal bool Apply(MethodAnalysisContext method)
        {
            if (_candidates.Count == 0)
                return false;
            var graph = method.ControlFlowGraph;
            List<Plan> plans = [];
            // Dispose runs before planning, so re-planning and the rewrite see the restored
            // read-timing flags with retention released.
            Dispose();
            foreach (var (plan0, proof) in _candidates)
            {
                if (
                    TryPlan(graph, method.FrameAccessWidths, plan0.Call, plan0.Target, proof, out var reason)
                    is not { } plan
                )
                {
                    Trace(method, plan0.Call, reason!);
                    continue;
                }
                // Addressed value-type receivers need no further proof; any other receiver must be
                // a local proved as a reference value at the call.
                if (
                    !AddressedReceiver(graph, plan.Call, plan.Target)
                    && (
                        plan.Call.Operands[2] is not LocalVariable receiver
                        || !ReferenceValueProof.Proves(method, receiver, plan.Call)
                    )
                )
                {
                    Trace(method, plan.Call, "receiver-source");
                    continue;
                }
                plans.Add(plan);
            }
            return ApplyPlans(method, graph, plans);
        }
    }

    /// <summary>
    /// One recoverable call: the call, its resolved target, the move taking the output home's
    /// address, the output pointer local, the home, the home's frame offset, and the single reload
    /// of that slot.
    /// </summary>
    internal sealed record Plan(
        Instruction Call,
        MethodAnalysisContext Target,
        Instruction Address,
        LocalVariable Pointer,
        LocalVariable Home,
        int Offset,
        Instruction Reload
    );

    /// <summary>
    /// Checks that no instruction touches frame memory overlapping the plans' shared output slot,
    /// apart from the expected accesses. Each stack local below top plus 8 is examined, using its
    /// recorded operand width or else the size of its type. An access is refused if its width is
    /// unknown or it reaches past top, unless it is a plan's own address-of-home move or an 8-byte
    /// reload of the slot. Example: with top 0x40, a local at 0x3C, width 8, ends at 0x44 and is
    /// refused; one at 0x38 ends at 0x40 and passes.
    /// </summary>
    internal static bool AccountedFor(
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyList<Plan> plans,
        Func<TypeAnalysisContext?, int> size,
        out string? reason
    )
    {
        reason = "frame-observer";
        // Every plan in a group shares this offset, because ApplyPlans groups plans by Offset.
        var top = plans[0].Offset;
        foreach (var row in graph.Instructions)
        for (var op = 0; op < row.Operands.Count; op++)
        foreach (var local in LocalsIn(row.Operands[op]))
        {
            if (
                !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var offset)
                || offset >= top + 8
            )
                continue;
            // Widths are recorded per instruction and operand index; locals nested inside
            // address-of or memory operands get 0 here and fall back to their type size.
            var width =
                row.Operands[op] is LocalVariable
                    ? widths.GetValueOrDefault((row, op))
                    : 0;
            if (width == 0)
                width = size(local.Type);
            if (
                (width <= 0 || offset + (long)width > top)
                && !(
                    offset == top
                    && op == 1
                    && plans.Any(p =>
                        ReferenceEquals(row, p.Address)
                        && row.Operands[1] is AddressOfOperand { Value: LocalVariable home }
                        && ReferenceEquals(home, p.Home)
                    )
                )
                && !(
                    offset == top
                    && op == 1
                    && width == 8
                    && row.Operands[1] is LocalVariable
                    && plans.Any(p => ReferenceEquals(row, p.Reload))
                )
            )
            {
                // reason gains the address, operand index, home offset and width of the first
                // offending access.
                reason += $" {row.Address:X} operand={op} home={offset:X} width={width}";
                return false;
            }
        }
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Compares generic definitions: concrete generic contexts are reduced to their base method
    /// before comparison.
    /// </summary>
    private static bool SameDefinition(
        MethodAnalysisContext first,
        MethodAnalysisContext second
    ) =>
        (first is ConcreteGenericMethodAnalysisContext a ? a.BaseMethodContext : first)
        == (second is ConcreteGenericMethodAnalysisContext b ? b.BaseMethodContext : second);

    /// <summary>
    /// True for the same instance, or for two concrete generic contexts with unchanged signatures
    /// over the same base method whose type and method arguments match pairwise as snapshot types.
    /// Counts are compared first because Zip stops at the shorter list.
    /// </summary>
    private static bool SameClosedContext(
        MethodAnalysisContext first,
        MethodAnalysisContext second
    ) =>
        ReferenceEquals(first, second)
        || first
            is ConcreteGenericMethodAnalysisContext a
            && second is ConcreteGenericMethodAnalysisContext b
            && SharedReferenceReturnContract.UnchangedSignature(a)
            && SharedReferenceReturnContract.UnchangedSignature(b)
            && ReferenceEquals(a.BaseMethodContext, b.BaseMethodContext)
            && a.TypeGenericParameters.Count == b.TypeGenericParameters.Count
            && a.MethodGenericParameters.Count == b.MethodGenericParameters.Count
            && a
                .TypeGenericParameters
                .Zip(
                    b.TypeGenericParameters,
                    ValueTypeStackBufferRecovery.SameSnapshotType
                )
                .All(v => v)
            && a.MethodGenericParameters.Zip(
                b.MethodGenericParameters,
                ValueTypeStackBufferRecovery.SameSnapshotType
            ).All(v => v);

    /// <summary>
    /// Keeps only locals written by exactly one instruction; a local with two definitions is left
    /// out rather than mapped to one of them.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> Definitions(ISILControlFlowGraph graph) =>
        graph
            .Instructions.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

    /// <summary>
    /// True when every occurrence of local in any operand is one of three things: the given call
    /// argument, a destination write at operand 0, or a plain move or conversion into another local
    /// that is itself unused by the same rule. Meeting a local already on the current path returns
    /// false, so a copy cycle counts as a use.
    /// </summary>
    internal static bool Unused(
        ISILControlFlowGraph graph,
        LocalVariable local,
        Instruction call,
        int argument
    )
    {
        HashSet<LocalVariable> visiting = [];
        return Dead(local);
        bool Dead(LocalVariable root)
        {
            if (!visiting.Add(root))
                return false;
            foreach (var row in graph.Instructions)
            {
                for (var op = 0; op < row.Operands.Count; op++)
                {
                    if (
                        !LocalsIn(row.Operands[op])
                            .Any(v => ReferenceEquals(v, root))
                    )
                        continue;
                    if (
                        !(
                            ReferenceEquals(root, local)
                            && ReferenceEquals(row, call)
                            && op == argument
                        )
                        && !(
                            op == 0
                            && ReferenceEquals(row.Destination as LocalVariable, root)
                        )
                        && !(
                            row.OpCode is OpCode.Convert or OpCode.Move
                            && !row.CarriesASpellableConversion
                            && row.Operands[op] is LocalVariable
                            && row.Destination is LocalVariable alias
                            && Dead(alias)
                        )
                    )
                        return false;
                }
            }
            // Removing the root after success lets the same alias be checked again along another
            // copy path.
            visiting.Remove(root);
            return true;
        }
    }

    /// <summary>
    /// Yields the locals an operand mentions: the local itself, the target of an address-of, the
    /// owner of a field reference, and a memory operand's base and index. Other operands yield
    /// nothing.
    /// </summary>
    private static IEnumerable<LocalVariable> LocalsIn(object? value)
    {
        switch (value)
        {
            case LocalVariable local:
                yield return local;
                break;
            case AddressOfOperand address:
                foreach (var nested in LocalsIn(address.Value))
                    yield return nested;
                break;
            case FieldReference { Local: { } owner }:
                yield return owner;
                break;
            case MemoryOperand memory:
            {
                if (memory.Base != null)
                    foreach (var nested in LocalsIn(memory.Base))
                        yield return nested;
                if (memory.Index != null)
                    foreach (var nested in LocalsIn(memory.Index))
                        yield return nested;
                break;
            }
        }
    }
}
