/*
 * Finds stack-slot phis where one input is the slot's entry value on a path that a single cleanup
 * handler dominates, and the other inputs trace back to plain stores of the slot. In that case the
 * phi takes a temporary copied after each store. Survey walks the control-flow graph and builds
 * one Plan per qualifying phi argument. Each plan holds the stores, the instructions that still
 * need proof (hazards) and the instructions of the blocks that matter. The constructor snapshots
 * every instruction's operands and opcode, and the Record methods use that snapshot to add native
 * proofs. Apply, through ProveHazard or a caller predicate, checks each plan and rewrites it, and
 * Dispose releases the retention handle taken at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds a stack slot whose phi receives the slot's entry value on a path guarded by a single cleanup
/// handler, while every throwing instruction protected by that handler is reached only by a store of
/// the slot. When the remaining hazards are proved harmless, the phi argument is rewritten to a
/// temporary that is copied right after each of those stores.
/// </summary>
internal sealed class HandlerMutableFrameRecovery : IDisposable
{
    /// <summary>
    /// Source indexes Phi.Operands, where operand 0 is the destination. Entry is the version -1
    /// local expected there. Width is the slot size in bytes. Hazards must each be proved before
    /// Apply rewrites. Relevant holds every instruction of the blocks that reach protected code or
    /// that the handler dominates.
    /// </summary>
    private sealed record Plan(
        Instruction Phi,
        int Source,
        LocalVariable Entry,
        int Width,
        HashSet<Instruction> Writes,
        IReadOnlyList<Instruction> Hazards,
        HashSet<Instruction> Relevant);

    /// <summary>
    /// The graph that was surveyed, and the one Apply later edits in place.
    /// </summary>
    private readonly Cpp2IL.Core.Graphs.ISILControlFlowGraph _graph;
    /// <summary>
    /// Plans in survey order; Apply uses each plan's list index to name its temporary.
    /// </summary>
    private readonly List<Plan> _plans;
    /// <summary>
    /// Handle returned by RetainForRecovery for every plan's writes; Dispose releases it.
    /// </summary>
    private readonly IDisposable _retention;
    /// <summary>
    /// Operand snapshot taken at construction, keyed by instruction. AddressOfOperand wrappers are
    /// rebuilt as new objects, and other operands keep their references. The map is empty when no
    /// plan was found.
    /// </summary>
    private readonly Dictionary<Instruction, object[]> _originalOperands;
    /// <summary>
    /// Opcode snapshot with the same keys as _originalOperands, so later opcode rewrites in the
    /// graph do not change the proofs.
    /// </summary>
    private readonly Dictionary<Instruction, OpCode> _originalOpcodes;
    /// <summary>
    /// Instructions that RecordNativeMemoryProof's predicate accepted. ProveHazard accepts such a
    /// hazard outright and skips operand 3 of such a four-operand call.
    /// </summary>
    private readonly HashSet<Instruction> _nativeNonClobbers = new();
    /// <summary>
    /// Parameter extents for calls whose native method info RecordNativeMethodInfoProof resolved;
    /// ProveHazard checks register arguments against them.
    /// </summary>
    private readonly Dictionary<Instruction, NativeSignature> _nativeSignatures = new();

    /// <summary>
    /// ParameterExtents holds one byte size per parameter. A size is set only for a by-ref to a
    /// non-generic, non-pointer element with a positive inline size, and is null otherwise.
    /// </summary>
    private sealed record NativeSignature(bool IsStatic, int?[] ParameterExtents);

    private HandlerMutableFrameRecovery(
        Cpp2IL.Core.Graphs.ISILControlFlowGraph graph,
        List<Plan> plans)
    {
        _graph = graph;
        _plans = plans;
        // The snapshot is taken before any later pass edits operands, so the proofs judge the
        // instructions as they were surveyed.
        _originalOperands = plans.Count == 0
            ? new()
            : graph.Instructions.ToDictionary(
                i => i,
                i => i.Operands
                    .Select(o => o is AddressOfOperand a
                        ? new AddressOfOperand(a.Value!)
                        : o)
                    .ToArray());
        _originalOpcodes = _originalOperands.Keys.ToDictionary(i => i, i => i.OpCode);
        _retention = graph.RetainForRecovery(plans.SelectMany(p => p.Writes));
    }

    /// <summary>
    /// Surveys with the method's own graph, dominator info and frame access widths.
    /// </summary>
    internal static HandlerMutableFrameRecovery Survey(MethodAnalysisContext method) =>
        Survey(method.ControlFlowGraph, method.DominatorInfo, method.FrameAccessWidths);

    /// <summary>
    /// Widths are keyed by (instruction, operand index) and give the bytes accessed at that stack
    /// operand; a missing entry reads as 0.
    /// </summary>
    internal static HandlerMutableFrameRecovery Survey(
        Cpp2IL.Core.Graphs.ISILControlFlowGraph graph,
        DominatorInfo dominators,
        IReadOnlyDictionary<(Instruction Owner, int OperandIndex), int> widths)
    {
        var plans = new List<Plan>();
        var instructions = graph.Instructions;
        // Maps each local to its one non-Nop defining instruction. A local with two or more
        // definitions is left out, and Defines then rejects it.
        var definitions = instructions
            .Where(i => i.Destination is LocalVariable && i.OpCode != OpCode.Nop)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        foreach (var block in graph.Blocks)
            foreach (var phi in block.Instructions.Where(i => i.OpCode == OpCode.Phi))
            {
                // Only phis whose destination is a local with a stack offset are considered.
                if (phi.Destination is not LocalVariable root ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(root, out int offset))
                    continue;

                // Operand n pairs with predecessor n-1 because operand 0 is the destination; the
                // bound on source stops at whichever list is shorter.
                var predecessors = phi.PhiPredecessors ?? block.Predecessors;
                for (int source = 1; source < phi.Operands.Count && source <= predecessors.Count; source++)
                {
                    // The candidate argument must be the unversioned (-1) local at the phi's own
                    // stack offset.
                    if (phi.Operands[source] is not LocalVariable entry ||
                        entry.Register.Version != -1 ||
                        !ValueTypeStackBufferRecovery.TryGetStackOffset(entry, out int entryOffset) ||
                        entryOffset != offset)
                        continue;

                    // Collects cleanup handlers that dominate the predecessor feeding this
                    // argument. Zero handlers, or two or more distinct ones, skip the argument.
                    var handlers = graph.ExceptionalEntries
                        .Where(e => e.Edge.Cleanup &&
                            dominators.Dominates(e.Handler, predecessors[source - 1]))
                        .Select(e => e.Handler)
                        .Distinct()
                        .ToList();
                    if (handlers.Count != 1)
                        continue;

                    var handler = handlers[0];
                    var seen = new HashSet<LocalVariable>();
                    var writes = new HashSet<Instruction>();
                    // Returns whether a value is a versioned local of the same slot whose
                    // definitions are all plain stores, and adds each such store to writes. seen
                    // returns true for a local already visited, so a phi cycle does not recurse
                    // forever. A phi is accepted only if all its inputs are. A store must have a
                    // nonzero address and no conversion, and be Move, AddressOf or
                    // RegisterToStackPointer. Any source local at the same offset is checked in
                    // turn.
                    bool Defines(object? value)
                    {
                        if (value is not LocalVariable l || l.Register.Version == -1 ||
                            !ValueTypeStackBufferRecovery.TryGetStackOffset(l, out int lOffset) ||
                            lOffset != offset)
                            return false;
                        if (!seen.Add(l))
                            return true;
                        if (!definitions.TryGetValue(l, out var definition))
                            return false;
                        if (definition.OpCode == OpCode.Phi)
                            return definition.Operands.Skip(1).All(Defines);
                        if (definition.Address == 0 ||
                            definition.CarriesASpellableConversion ||
                            (definition.OpCode is not OpCode.Move and not OpCode.AddressOf and not OpCode.RegisterToStackPointer))
                            return false;
                        writes.Add(definition);
                        return definition.Operands.Skip(1).OfType<LocalVariable>()
                            .Where(candidate => ValueTypeStackBufferRecovery.TryGetStackOffset(
                                candidate, out int start) && start == offset)
                            .All(Defines);
                    }

                    // Every other phi input must pass Defines. Together they must yield at least
                    // two stores, exactly one of them a Move; for example one Move plus one
                    // AddressOf passes, while two Moves fail.
                    if (!phi.Operands.Skip(1).Where((_, index) => index + 1 != source).All(Defines) ||
                        writes.Count < 2 ||
                        writes.Count(i => i.OpCode == OpCode.Move) != 1)
                        continue;

                    int width = widths.GetValueOrDefault((writes.First(), 0));
                    if (width is not (1 or 2 or 4 or 8))
                        continue;

                    bool SameWidth(Instruction i) =>
                        widths.GetValueOrDefault((i, 0)) == width;

                    // True when the instruction reads the slot's offset through any source operand
                    // whose recorded width differs from the slot width.
                    bool ReadsOtherWidth(Instruction i) => i.Operands.Select(
                        (o, n) => (o, n)).Any(p => p.n > 0 &&
                            p.o is LocalVariable l &&
                            ValueTypeStackBufferRecovery.TryGetStackOffset(l, out int start) &&
                            start == offset &&
                            widths.GetValueOrDefault((i, p.n)) != width);

                    if (!writes.All(SameWidth) || writes.Any(ReadsOtherWidth))
                        continue;

                    // Half-open overlap of [start, start+size) with [offset, offset+width),
                    // computed in long. A size of 0 or less counts as unbounded upward. With
                    // offset 16 and width 4: start 8 with size 8 gives 16 < 16, so no overlap, but
                    // start 8 with size 0 overlaps.
                    bool Overlaps(int start, int size) => size > 0
                        ? start < (long)offset + width && offset < (long)start + size
                        : start < (long)offset + width;

                    // A clobber is any non-phi instruction that writes a stack local overlapping
                    // the slot; the stores in writes are clobbers too.
                    bool OverlapsPublishedFrame(Instruction i) =>
                        i.OpCode != OpCode.Phi &&
                        i.Destination is LocalVariable l &&
                        ValueTypeStackBufferRecovery.TryGetStackOffset(l, out int start) &&
                        Overlaps(start, widths.GetValueOrDefault((i, 0)));

                    bool CoversProtectedCode(Block b) =>
                        b.Instructions.Any(IsProtectedByHandler);

                    // Protection is judged by address range alone, over every exceptional entry
                    // whose handler is this one.
                    bool IsProtectedByHandler(Instruction i) =>
                        graph.ExceptionalEntries.Any(e =>
                            e.Handler == handler && i.Address >= e.Edge.ProtectedStart &&
                            i.Address < e.Edge.ProtectedEnd);

                    bool Dominated(Block b)
                        => dominators.Dominates(handler, b);

                    // Forward fixed point over normal edges only, tracking which clobbers last
                    // reach each point. transfers holds each block's input set and outputs its
                    // output set. A null element stands for the method entry, with no clobber yet.
                    // Each clobber replaces the set with itself. A block whose input is empty is
                    // not scanned and outputs nothing. The loop repeats until no input or output
                    // set changes.
                    var clobbers = instructions.Where(OverlapsPublishedFrame).ToHashSet();
                    var transfers = graph.Blocks.ToDictionary(b => b, _ => new HashSet<Instruction>());
                    var outputs = graph.Blocks.ToDictionary(b => b, _ => new HashSet<Instruction>());
                    bool changed;
                    do
                    {
                        changed = false;
                        foreach (var current in graph.Blocks)
                        {
                            var input = new HashSet<Instruction>();
                            if (current == graph.EntryBlock) input.Add(null!);
                            foreach (var predecessor in current.Predecessors)
                                if (!graph.IsExceptionalEdge(predecessor, current))
                                    input.UnionWith(outputs[predecessor]);
                            if (!transfers[current].SetEquals(input))
                            {
                                transfers[current] = new HashSet<Instruction>(input);
                                changed = true;
                            }
                            if (input.Count > 0)
                                foreach (var instruction in current.Instructions)
                                    if (clobbers.Contains(instruction))
                                    {
                                        input.Clear();
                                        input.Add(instruction);
                                    }
                            if (!outputs[current].SetEquals(input))
                            {
                                outputs[current] = input;
                                changed = true;
                            }
                        }
                    } while (changed);

                    bool complete = true;
                    var foreignWrites = new HashSet<Instruction>();
                    // Relevant blocks are those holding protected instructions, plus every block
                    // that reaches them backward over normal edges, plus every block the handler
                    // dominates.
                    var relevant = graph.Blocks.Where(CoversProtectedCode).ToHashSet();
                    var pending = new Queue<Block>(relevant);
                    while (pending.Count > 0)
                    {
                        var b = pending.Dequeue();
                        foreach (var predecessor in b.Predecessors)
                            if (!graph.IsExceptionalEdge(predecessor, b) &&
                                relevant.Add(predecessor))
                                pending.Enqueue(predecessor);
                    }
                    var handlerBlocks = graph.Blocks.Where(Dominated).ToHashSet();
                    relevant.UnionWith(handlerBlocks);
                    // For each region this handler protects, the plan holds only if all of these
                    // are true: the entry is a cleanup; the range covers at least one instruction;
                    // and every instruction that may throw there is reached only by members of
                    // writes, not by the entry marker, another clobber or nothing. Without
                    // SynchronousCppExceptions, every instruction counts as one that may throw.
                    // Each instruction is judged before its own clobber updates reaching.
                    foreach (var protectedEntry in graph.ExceptionalEntries.Where(
                        e => e.Handler == handler))
                    {
                        var entryEdge = protectedEntry.Edge;
                        bool covered = false;
                        if (!entryEdge.Cleanup)
                            complete = false;
                        foreach (var current in graph.Blocks)
                        {
                            var reaching = new HashSet<Instruction>(transfers[current]);
                            foreach (var instruction in current.Instructions)
                            {
                                if (instruction.Address >= entryEdge.ProtectedStart &&
                                    instruction.Address < entryEdge.ProtectedEnd)
                                {
                                    covered = true;
                                    bool mayThrow = !entryEdge.SynchronousCppExceptions ||
                                        instruction.OpCode is OpCode.Invalid or OpCode.NotImplemented or
                                            OpCode.Interrupt or OpCode.Call or OpCode.CallVoid or
                                            OpCode.IndirectCall or OpCode.IndirectJump;
                                    if (mayThrow &&
                                        (reaching.Count == 0 || reaching.Any(w => w == null || !writes.Contains(w))))
                                        complete = false;
                                    if (instruction.Destination is MemoryOperand or FieldReference)
                                        foreignWrites.Add(instruction);
                                }
                                if (clobbers.Contains(instruction))
                                {
                                    reaching.Clear();
                                    reaching.Add(instruction);
                                }
                            }
                        }
                        if (!covered)
                            complete = false;
                    }

                    // In relevant blocks, taking the address of any stack local that starts below
                    // the slot's end is a hazard. With offset 16 and width 4, &local at 12 is a
                    // hazard and &local at 20 is not.
                    foreach (var instruction in instructions)
                    {
                        var owner = graph.FindBlockByInstruction(instruction);
                        if (owner == null || !relevant.Contains(owner)) continue;
                        if (instruction.Operands.Any(o => o is AddressOfOperand a &&
                            a.Value is LocalVariable full && ValueTypeStackBufferRecovery
                                .TryGetStackOffset(full, out int fullOffset) &&
                            fullOffset < (long)offset + width))
                            foreignWrites.Add(instruction);
                    }
                    // Handler-dominated code may not clobber the slot at all, and any memory or
                    // field store there is a hazard.
                    foreach (var handlerBlock in handlerBlocks)
                        foreach (var instruction in handlerBlock.Instructions)
                        {
                            if (clobbers.Contains(instruction)) complete = false;
                            if (instruction.Destination is MemoryOperand or FieldReference)
                                foreignWrites.Add(instruction);
                        }
                    // Plans whose conditions all held are kept, with hazards still unproved; Apply
                    // decides later.
                    if (complete)
                        plans.Add(new Plan(
                            phi,
                            source,
                            entry,
                            width,
                            writes,
                            foreignWrites.ToList(),
                            relevant.SelectMany(b => b.Instructions).ToHashSet()));
                }
            }

        return new HandlerMutableFrameRecovery(graph, plans);
    }

    internal int CandidateCount => _plans.Count;

    /// <summary>
    /// Runs only for 64-bit x86. It picks snapshot Call instructions with a numeric target that are
    /// not already in _nativeNonClobbers and that pass, from operand 2 on, a value reaching the
    /// address of a stack local. The value is followed through single-definition, two-operand Move
    /// copies without a conversion, and the aliases set stops cycles. Resolve then tries to recover
    /// the callee; a null result leaves the call without a signature.
    /// </summary>
    internal void RecordNativeMethodInfoProof(MethodAnalysisContext method)
    {
        if (method.AppContext.InstructionSet is not X86InstructionSet ||
            method.AppContext.Binary.is32Bit)
            return;

        // Built from the snapshot: locals that head exactly one instruction's original operand
        // list.
        var definitions = _originalOperands
            .Where(p => p.Value.Length != 0 && p.Value[0] is LocalVariable)
            .GroupBy(p => (LocalVariable)p.Value[0]!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        foreach (var i in _originalOperands.Keys.Where(i =>
            i.OpCode == OpCode.Call && i.Operands[0] is ulong &&
            !_nativeNonClobbers.Contains(i) &&
            i.Operands.Skip(2).Any(value =>
            {
                var aliases = new HashSet<LocalVariable>();
                while (value is LocalVariable local &&
                    aliases.Add(local) &&
                    definitions.TryGetValue(local, out var source) &&
                    _originalOpcodes[source.Key] == OpCode.Move &&
                    source.Value.Length == 2 &&
                    !source.Key.CarriesASpellableConversion)
                    value = source.Value[1];
                return value is AddressOfOperand { Value: LocalVariable } &&
                    ValueTypeStackBufferRecovery.TryGetStackOffset(
                        (LocalVariable)((AddressOfOperand)value).Value!, out _);
            })))
        {
            var captured = NativeMethodInfoArgumentProof.Resolve(
                _graph, i, 8, address =>
                MetadataResolver.ResolveMethodMetadataSlot(method, address),
                method.DominatorInfo,
                null,
                (pointer, candidate) => method.AppContext.MethodsByAddress.TryGetValue(
                    pointer, out var pointed) &&
                    NativeMethodInfoArgumentProof.IsRegisteredSharedTarget(
                        pointer, candidate, pointed));
            if (captured == null) continue;
            _nativeSignatures.Add(i, new NativeSignature(
                captured.IsStatic,
                captured.Parameters.Select(p => p.DefaultParameterType
                    is ByRefTypeAnalysisContext { ElementType: not GenericParameterTypeAnalysisContext
                        and not PointerTypeAnalysisContext } b &&
                    GenericFieldLayout.TryGetInlineSizeAndAlignment(
                        b.ElementType, 8,
                        0, false, out int size, out _) &&
                    size > 0 ? size : (int?)null).ToArray()));
        }
    }

    /// <summary>
    /// Marks each snapshot instruction the caller's predicate accepts; the marks take effect only
    /// for later ProveHazard and RecordNativeMethodInfoProof calls.
    /// </summary>
    internal void RecordNativeMemoryProof(Func<Instruction, bool> proof)
    {
        foreach (var i in _originalOperands.Keys)
            if (proof(i))
                _nativeNonClobbers.Add(i);
    }

    /// <summary>
    /// Rewrites plans whose every hazard ProveHazard accepts against this method's boxes and
    /// helpers.
    /// </summary>
    internal bool Apply(MethodAnalysisContext method,
        IReadOnlyList<StackBoxRecovery.Candidate> boxes,
        IReadOnlyDictionary<string, ulong> helpers)
        => Apply(null, (plan, hazard) => ProveHazard(method, boxes, helpers, plan, hazard));

    /// <summary>
    /// A hazard is proved if it is a native non-clobber. Otherwise it must originally have been
    /// receiver = &amp;frame with frame at a stack offset, and every other relevant use of frame or
    /// its aliases must be shown not to write into the slot. Any unmatched use returns false.
    /// </summary>
    private bool ProveHazard(MethodAnalysisContext method,
        IReadOnlyList<StackBoxRecovery.Candidate> boxes,
        IReadOnlyDictionary<string, ulong> helpers, Plan plan, Instruction hazard)
    {
        if (_nativeNonClobbers.Contains(hazard)) return true;
        if (!_originalOperands.TryGetValue(hazard, out var original) ||
            original == null || original.Length != 2 ||
            original[0] is not LocalVariable receiver ||
            original[1] is not AddressOfOperand { Value: LocalVariable frame } ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out int frameOffset) ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(plan.Entry, out int slotOffset))
            return false;

        // Seeds aliases with the receiver and every current Move target copied from &frame. This
        // scan reads the live graph, whereas the fixed point below reads the snapshot.
        var aliases = new HashSet<LocalVariable> { receiver };
        foreach (var move in _graph.Instructions)
            if (move is { OpCode: OpCode.Move } &&
                move.Operands is { Count: 2 } &&
                move.Operands[0] is LocalVariable target &&
                move.Operands[1] is AddressOfOperand { Value: LocalVariable source } &&
                source == frame)
                aliases.Add(target);
        // True only for a known alias or for the address of frame itself.
        bool DerivesFromFrame(object? o) =>
            o is LocalVariable local && aliases.Contains(local) ||
            o is AddressOfOperand { Value: LocalVariable stackLocal } &&
            stackLocal == frame;

        // Also finds the frame nested inside addresses, memory bases or indexes, and field owners.
        bool ReferencesFrame(object? value) => value switch
        {
            LocalVariable local => aliases.Contains(local),
            AddressOfOperand address => DerivesFromFrame(address) || ReferencesFrame(address.Value),
            MemoryOperand memory => ReferencesFrame(memory.Base) || ReferencesFrame(memory.Index),
            FieldReference field => field.Local != null && aliases.Contains(field.Local),
            _ => false
        };

        // True when [frameOffset, frameOffset+size) lies wholly before or after the slot; a size
        // of 0 or less is never disjoint. With slot 16 and width 4, frame 24 with size 8 is
        // disjoint, and frame 12 with size 8 is not.
        bool DisjointFromSlot(int size) => size > 0 &&
            (frameOffset >= (long)slotOffset + plan.Width || (long)frameOffset + size <= slotOffset);

        // Codegen may pass a compiler-generated reference rather than the define-time
        // temporary. Track local copies of the frame's address, also through phis, as aliases.
        // This recognizes `temporary = &frame` followed by calls on that temporary without
        // accepting an unrelated local.
        bool changed;
        do
        {
            changed = false;
            foreach (var pair in _originalOperands)
            {
                var (i, arguments) = pair;
                if (!plan.Relevant.Contains(i)) continue;
                if (arguments is { Length: 2 } &&
                    arguments[0] is LocalVariable additionalAlias &&
                    DerivesFromFrame(arguments[1]) &&
                    !i.CarriesASpellableConversion &&
                    _originalOpcodes[i] == OpCode.Move)
                    changed |= aliases.Add(additionalAlias);
                // A phi merging any frame-derived input makes its destination an alias too. The
                // loop only looks at relevant instructions and repeats until no alias is added.
                if (_originalOpcodes[i] == OpCode.Phi &&
                    arguments[0] is LocalVariable mergedAlias &&
                    arguments.Skip(1).Any(DerivesFromFrame))
                    changed |= aliases.Add(mergedAlias);
            }
        } while (changed);

        // Checks every operand of every other relevant instruction; the hazard itself is excluded.
        foreach (var (i, opcodeArguments) in _originalOperands)
        {
            if (!plan.Relevant.Contains(i) || i == hazard) continue;
            var arguments = opcodeArguments;
            for (int argument = 0; argument < arguments.Length; argument++)
            {
                // A destination local is written, not read.
                if (argument == 0 && arguments[argument] is LocalVariable)
                    continue;
                object value = arguments[argument];
                // A field reached through an alias, or an address built around one without being
                // the frame itself, may address the slot, so the proof fails.
                if (value is FieldReference && ReferencesFrame(value)) return false;
                if (value is AddressOfOperand && !DerivesFromFrame(value) && ReferencesFrame(value))
                    return false;
                if (value is MemoryOperand m)
                {
                    if (ReferencesFrame(m.Index)) return false;
                    if (!DerivesFromFrame(m.Base))
                    {
                        if (ReferencesFrame(m.Base)) return false;
                        continue;
                    }
                    // Only a plain, unindexed read through the frame's address is harmless;
                    // a store through it may reach the slot.
                    if (argument == 0 || m.Index != null || m.ValueSize <= 0)
                        return false;
                    continue;
                }
                if (!DerivesFromFrame(value)) continue;

                // Move sources are the only value read by such an ownership publication.
                if (_originalOpcodes[i] == OpCode.Phi && argument > 0) continue;
                // A plain copy is already covered by the alias loop above, so reading its source
                // is harmless.
                if (arguments is { Length: 2 } && arguments[0] is LocalVariable &&
                    argument == 1 && !i.CarriesASpellableConversion &&
                    _originalOpcodes[i] == OpCode.Move) continue;
                if (_nativeNonClobbers.Contains(i) &&
                    _originalOpcodes[i] == OpCode.Call && arguments.Length == 4 && argument == 3)
                    continue;
                // Accepts a register argument of a native call when NativeIncomingRegisterProof
                // succeeds for that position; the position is the operand index minus 2.
                if (_originalOpcodes[i] == OpCode.Call &&
                    arguments[0] is ulong methodInfoPointer &&
                    value is LocalVariable methodInfoReceiver &&
                    argument is >= 2 and <= 5 &&
                    NativeIncomingRegisterProof.TryProve(
                        method, i.Address, methodInfoPointer, argument - 2,
                        methodInfoReceiver.Register.Name, out _))
                    continue;
                // Operands 2 to 5 pair with rcx, rdx, r8 and r9. Instance calls drop one position
                // for the receiver. For an instance call with the alias in r8 (operand 4),
                // signatureArgument is 4-2-1 = 1, and that parameter's extent must be disjoint
                // from the slot.
                if (_nativeSignatures.TryGetValue(i, out var signature) &&
                    argument is >= 2 and <= 5 &&
                    value is LocalVariable registerArgument &&
                    registerArgument.Register.Name == (argument switch
                    {
                        2 => "rcx",
                        3 => "rdx",
                        4 => "r8",
                        _ => "r9"
                    }))
                {
                    int signatureArgument = argument - 2 - (signature.IsStatic ? 0 : 1);
                    if (signatureArgument >= 0 &&
                        signatureArgument < signature.ParameterExtents.Length &&
                        signature.ParameterExtents[signatureArgument] is int extent &&
                        DisjointFromSlot(extent))
                        continue;
                }
                // A box built on the stack takes the frame as its receiver; its object header
                // and payload must stay clear of the slot.
                var box = boxes.FirstOrDefault(b => b.Call == i && b.Slot == frame);
                // On 64-bit x86 the box footprint is two pointers plus the boxed size. For
                // example, 16 + 4 = 20 bytes from frameOffset must miss the slot.
                if (argument == 2 && box != null &&
                    _originalOpcodes[i] == OpCode.Call &&
                    method.AppContext.InstructionSet is X86InstructionSet &&
                    !method.AppContext.Binary.is32Bit &&
                    _originalOperands.TryGetValue(box.PayloadStore, out var boxArguments) &&
                    ExactStackBoxReceiver(i, arguments, boxArguments) &&
                    i.BoxedReceiverType is { } boxedType &&
                    GenericFieldLayout.TryGetInlineSizeAndAlignment(
                        boxedType, method.AppContext.Binary.PointerSizeBytes, 0, false,
                        out int boxedSize, out _) &&
                    DisjointFromSlot(2 * method.AppContext.Binary.PointerSizeBytes + boxedSize))
                    continue;
                // For a direct call to a known method, parameter index = operand index minus
                // callOffset, minus one more for instance methods. If operands changed since the
                // snapshot, the call must still be a register call (rcx..r9) to the same pointer,
                // without an oversized or generic return buffer, with its prefix up to this
                // operand unchanged. The use is then accepted only for a by-ref parameter to a
                // sized type that lies clear of the slot.
                if (i is { OpCode: OpCode.Call or OpCode.CallVoid })
                {
                    if (i.Operands[0] is MethodAnalysisContext call)
                    {
                        int callOffset = i.OpCode == OpCode.Call ? 2 : 1;
                        int index = argument - callOffset - (!call.IsStatic ? 1 : 0);
                        if (!OriginalArgumentsMatch(i, arguments) && !(_originalOpcodes[i] == OpCode.Call && i.OpCode == OpCode.Call &&
                            argument is >= 2 and <= 5 &&
                            value is LocalVariable exactReceiver &&
                            exactReceiver.Register.Name == (argument switch
                            {
                                2 => "rcx",
                                3 => "rdx",
                                4 => "r8",
                                _ => "r9"
                            }) &&
                            method.AppContext.InstructionSet is X86InstructionSet &&
                            !method.AppContext.Binary.is32Bit &&
                            arguments[0] is ulong directPointer && directPointer != 0 &&
                            directPointer == call.UnderlyingPointer &&
                            !X64CallingConventionResolver.IsReturningAnOversizedStructure(call) &&
                            !X64CallingConventionResolver.UsesGenericReturnBuffer(call) &&
                            OriginalArgumentPrefixMatches(i, arguments, argument)))
                            return false;
                        if (i.Operands.Count == callOffset + call.Parameters.Count +
                                (!call.IsStatic ? 1 : 0) &&
                            index >= 0 && index < call.Parameters.Count &&
                            call.Parameters[index].ParameterType is ByRefTypeAnalysisContext
                            {
                                ElementType:
                                    not GenericParameterTypeAnalysisContext
                                    and not PointerTypeAnalysisContext
                            } cleanupBy &&
                            GenericFieldLayout.TryGetInlineSizeAndAlignment(
                                cleanupBy.ElementType,
                                method.AppContext.Binary.PointerSizeBytes,
                                0, false, out int cleanupSize, out _) &&
                            DisjointFromSlot(cleanupSize))
                            continue;
                    }
                }
                // Any frame-derived operand that no case above accepts may write the slot.
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// For a Call, operands start at 2, otherwise at 1. Operands from there up to argument
    /// inclusive must be the same objects as the snapshot: argument 4 on a Call checks 2, 3 and 4.
    /// An argument outside either list returns false.
    /// </summary>
    internal static bool OriginalArgumentPrefixMatches(
        Instruction instruction,
        IReadOnlyList<object?> original,
        int argument)
    {
        // Every argument up to and including the given one must still be the original object.
        int callOffset = instruction.OpCode == OpCode.Call ? 2 : 1;
        if (argument < callOffset || argument >= instruction.Operands.Count ||
            argument >= original.Count)
            return false;
        return Enumerable.Range(callOffset, argument - callOffset + 1)
            .All(n => instruction.Operands[n] == original[n]);
    }

    /// <summary>
    /// Both lists come from the snapshot. The payload store's snapshot must have exactly two
    /// operands, and its operand 1 is compared by reference with the current operand 2.
    /// </summary>
    internal static bool ExactStackBoxReceiver(
        Instruction instruction,
        IReadOnlyList<object?> original,
        IReadOnlyList<object?> originalPayload)
    {
        // Matches a parameterless instance call whose method pointer and rcx receiver are unchanged
        // and whose receiver is the value that was stored into the box payload.
        if (instruction.OpCode == OpCode.Call && instruction.Operands.Count == 3 &&
            original.Count >= 3 && original[0] is ulong methodInfoPointer &&
            methodInfoPointer != 0 && original[2] is LocalVariable preParameter &&
            preParameter.Register.Name == "rcx" &&
            instruction.Operands[0] is MethodAnalysisContext receiverMethod &&
            !receiverMethod.IsStatic && receiverMethod.UnderlyingPointer == methodInfoPointer &&
            receiverMethod.Parameters.Count == 0 &&
            !X64CallingConventionResolver.IsReturningAnOversizedStructure(receiverMethod) &&
            !X64CallingConventionResolver.UsesGenericReturnBuffer(receiverMethod) &&
            originalPayload.Count == 2)
            return instruction.Operands[2] == originalPayload[1];
        return false;
    }

    /// <summary>
    /// Requires equal operand counts and unchanged objects from the first argument position on;
    /// operand 0 is never compared, and for a Call neither is operand 1.
    /// </summary>
    internal static bool OriginalArgumentsMatch(
        Instruction instruction,
        IReadOnlyList<object?> original)
    {
        if (instruction.Operands.Count != original.Count) return false;
        int offset = instruction.OpCode == OpCode.Call ? 2 : 1;
        return Enumerable.Range(offset, original.Count - offset)
            .All(n => instruction.Operands[n] == original[n]);
    }

    /// <summary>
    /// With a null predicate, a plan with any hazard is skipped, while a plan with no hazards is
    /// still rewritten.
    /// </summary>
    internal bool Apply(Func<Instruction, bool>? provenDisjoint = null)
        => Apply(provenDisjoint, null);

    /// <returns>
    /// Whether any phi argument was rewritten to a temporary.
    /// </returns>
    private bool Apply(Func<Instruction, bool>? provenDisjoint,
        Func<Plan, Instruction, bool>? proof)
    {
        var changed = false;
        // When proof is given it alone judges the hazards; otherwise provenDisjoint does, and a
        // missing predicate rejects every hazard.
        foreach (var plan in _plans)
        {
            // Skip a plan whose phi argument changed since the survey or whose hazards
            // were not proved harmless.
            if (plan.Phi.OpCode != OpCode.Phi || plan.Source >= plan.Phi.Operands.Count ||
                !ReferenceEquals(plan.Phi.Operands[plan.Source], plan.Entry) ||
                plan.Hazards.Any(i => proof != null ? !proof(plan, i) :
                    provenDisjoint == null || !provenDisjoint(i)))
                continue;

            // The entry local must carry the signed integer type matching the width; for example
            // width 4 requires System.Int32, so a plan typed any other way is skipped.
            var type = plan.Entry.Type;
            if (type?.FullName != plan.Width switch
                {
                    1 => "System.SByte",
                    2 => "System.Int16",
                    4 => "System.Int32",
                    8 => "System.Int64",
                    _ => ""
                }) continue;

            // Every write must still define a local of the slot's type without a conversion,
            // be a plain store and lie in a block of the graph.
            if (plan.Writes.Any(i => i.Destination is not LocalVariable { Type: var written }
                    || !ReferenceEquals(written, type) ||
                    i.CarriesASpellableConversion ||
                    i.OpCode is not OpCode.Move and not OpCode.AddressOf and not OpCode.RegisterToStackPointer ||
                    _graph.FindBlockByInstruction(i) == null))
                continue;

            // The temporary is named from the plan's list index and given register version -1.
            int index = _plans.IndexOf(plan);
            var temp = new LocalVariable($"handlerFrame{index}",
                new ISIL.Register(null, $"handler_frame_{index}", -1),
                type);
            foreach (var write in plan.Writes)
            {
                // Non-null because the check above skips plans with a write outside the graph.
                var block = _graph.FindBlockByInstruction(write)!;
                // Copy the written value into the temporary right after the write.
                block.Instructions.Insert(block.Instructions.IndexOf(write) + 1,
                    new ISIL.Instruction(-1, OpCode.Move, temp, write.Destination!) {
                        PreservesReadTiming = true });
            }
            // The handler-side phi input now reads the temporary, which holds the value of
            // whichever store last ran.
            plan.Phi.Operands[plan.Source] = temp;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Releases the retention taken at construction; call it once Apply is done.
    /// </summary>
    public void Dispose() => _retention.Dispose();
}
