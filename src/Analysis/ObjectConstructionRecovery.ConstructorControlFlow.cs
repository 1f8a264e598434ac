/*
 * Works out, from a constructor's control-flow graph, which instructions load array classes,
 * static fields or metadata. It then uses those tables to collapse an inlined allocation and its
 * field initialisation back into one constructor call. ReadConstructorArrayOrigins and
 * ReadConstructorMetadataOrigins build instruction-keyed tables that a TraceReader consults.
 * BuildConstructorControlFlow turns a parameterless constructor into a control profile, and
 * RecoverConstructorControlFlow replays that profile from a call site's allocation. Each tracer
 * starts from a step budget of 8192. The graph is changed only after every check has passed:
 * consumed rows are removed, the allocation becomes a Call, and the start block is rewired to one
 * continuation.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers ordinary C# constructor calls that IL2CPP has retained only as raw
/// header initialisation, array storage or runtime class initialisation.
/// </summary>
public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Reads the array classes of constructor allocations and the static fields
    /// that constructor loads can be proven to read from.
    /// </summary>
    internal static ConstructorArrayOrigins ReadConstructorArrayOrigins(
        ISILControlFlowGraph graph,
        ConcreteGenericMethodAnalysisContext constructor)
    {
        // Both collections are handed to the outcome by reference and filled afterwards. classes
        // maps each allocation call to its array type, and rows gathers every instruction used as
        // proof for a retained classes or StaticReads entry.
        var classes = new Dictionary<Instruction, SzArrayTypeAnalysisContext>();
        var rows = new HashSet<Instruction>();
        var outcome = new ConstructorArrayOrigins(classes, rows);

        // A 32-bit binary, or a metadata version with no known klass offset, yields an outcome
        // with no entries at all.
        var app = constructor.AppContext;
        if (app.Binary.is32Bit)
            return outcome;
        if (Il2CppMethodInfoUsefulOffsets.GetKlassOffset(app.MetadataVersion) is not { } klassOffset)
            return outcome;

        // Only locals written exactly once are kept, each mapped to its single defining row. A
        // local assigned at two different rows is absent, so a trace back through it fails instead
        // of picking one of the two writes.
        var definitions = graph.Instructions
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());

        // Built once and shared by every class and static-location trace below.
        var dominance = new DominatorInfo(graph);

        foreach (var allocation in graph.Instructions)
        {
            // Rows that carry a spellable conversion are never treated as allocations or static
            // reads.
            if (allocation.CarriesASpellableConversion)
                continue;

            // Fresh sets for each candidate row, so rows consumed by a failed trace never reach
            // rows.
            var seen = new HashSet<LocalVariable>();
            var consumed = new HashSet<Instruction>();
            // Array case: a call to either array-new helper with four operands whose second is a
            // local. Its third operand is traced with TryReadClass, and the row is kept only when
            // the result is an SzArrayTypeAnalysisContext.
            if (allocation.OpCode == OpCode.Call &&
                allocation.Operands is
                [
                    "il2cpp_array_new_specific" or "il2cpp_vm_array_new_specific",
                    LocalVariable _,
                    var rank,
                    _
                ] &&
                TryReadClass(
                    rank, allocation, constructor, klassOffset, definitions, dominance, consumed, seen) is
                    SzArrayTypeAnalysisContext retained)
            {
                // Each row is visited once, so Dictionary.Add never sees a duplicate key here.
                classes.Add(allocation, retained);
                rows.UnionWith(consumed);
                continue;
            }

            // Static-read case: an 8-byte load from base plus a non-negative addend, with no index
            // or lane view. The base must trace to a second plain 8-byte cell whose addend fits a
            // uint (needed for the cast) and is the static-fields pointer offset. That cell's base
            // must trace to a generic instance class that has a static layout.
            if (allocation.OpCode == OpCode.Move &&
                allocation.Operands is [LocalVariable _, MemoryOperand dataCell] &&
                dataCell.Index == null &&
                dataCell.Scale == 0 &&
                dataCell.ValueSize == 8 &&
                dataCell.Addend >= 0 &&
                !dataCell.IsRecoveredLane &&
                !dataCell.IsWholeValueCopy &&
                !dataCell.IsExactWidthView &&
                TryTraceStaticLocation(
                    dataCell.Base, allocation, constructor, klassOffset, definitions, dominance, consumed, seen,
                    out var parentValue, out var parent) &&
                parentValue is MemoryOperand parentCell &&
                parentCell.Index == null &&
                parentCell.Scale == 0 &&
                parentCell.ValueSize == 8 &&
                parentCell.Addend >= 0 &&
                parentCell.Addend <= uint.MaxValue &&
                !parentCell.IsRecoveredLane &&
                !parentCell.IsWholeValueCopy &&
                !parentCell.IsExactWidthView &&
                Il2CppClassUsefulOffsets.IsStaticFieldsPtr(
                    (uint)parentCell.Addend, app.MetadataVersion) &&
                TryReadClass(
                    parentCell.Base, parent, constructor, klassOffset, definitions, dominance, consumed, seen) is
                    GenericInstanceTypeAnalysisContext classContext &&
                GenericFieldLayout.StaticLayoutOf(classContext) is { } layout)
            {
                // The load's addend must select exactly one 8-byte reference-type field whose
                // register result is full and whose definition has no overridden offset,
                // attributes or type.
                var placements = layout
                    .Where(p => p.Offset == dataCell.Addend &&
                        p.Size == 8 &&
                        !p.FieldType.IsValueType &&
                        NativeBoundConstructorRecovery.FullRegisterResult(p.FieldType) &&
                        p.DefinitionField.OverrideOffset is null &&
                        p.DefinitionField.OverrideAttributes is null &&
                        p.DefinitionField.OverrideFieldType == null)
                    .ToArray();
                // Zero or several matching fields, for example two fields sharing one offset,
                // leave the row unrecorded and its proof rows unconsumed.
                if (placements.Length == 1)
                {
                    // The recorded field is the definition field closed over the traced generic
                    // class.
                    outcome.StaticReads.Add(
                        allocation,
                        new ConcreteGenericFieldAnalysisContext(placements[0].DefinitionField, classContext));
                    rows.UnionWith(consumed);
                }
            }
        }

        return outcome;
    }

    internal static ConstructorControlProfile? BuildConstructorControlFlow(
        MethodAnalysisContext constructor,
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<ulong, MethodAnalysisContext> calls)
    {
        // Only parameterless constructors with no exceptional entries get a profile.
        if (graph.ExceptionalEntries.Count != 0 || constructor.Parameters.Count != 0)
            return null;

        // Passed by ref, so every recursive ReadControlNode call draws from the same 8192-step
        // allowance.
        var budget = 8192;
        // Metadata origins are read only for closed constructor profiles and are null otherwise.
        IReadOnlyDictionary<Instruction, NativeConstructorStaticCallProof.Origin>? metadata =
            constructor is NativeClosedConstructorProfileContext closed
                ? ReadConstructorMetadataOrigins(graph, closed.Origin)
                : null;
        var root = ReadControlNode(
            graph.EntryBlock,
            new TraceReader(true, true, null, null, calls, metadata),
            [],
            graph,
            ref budget);
        // A null root means the body could not be classified, and no profile is produced.
        return root is null ? null : new(constructor, root);
    }

    private static bool ReadControlComparison(
        TraceReader reader,
        Instruction row)
    {
        // Only signed equality or inequality checks with no numeric conversion, width extension or
        // narrow arithmetic can become path conditions.
        if (row.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) ||
            row.Unsigned ||
            row.NumericConversion is not null ||
            row.WidthExtension is not null ||
            row.NarrowArithmeticBytes is not null)
            return false;
        if (row.Operands is not [LocalVariable destination, var leftValue, var rightValue])
            return false;

        var left = reader.ReadValue(leftValue);
        // The right operand is read only once the left has resolved. Metadata values on either
        // side are rejected, and a false result leaves reader.Values untouched.
        var right = left is null ? null : reader.ReadValue(rightValue);
        if (left is null || right is null ||
            left is TraceMetadata || right is TraceMetadata)
            return false;
        // The destination local now holds a condition object, which later decision nodes read
        // instead of a number.
        reader.Values[destination] = new ConstructorPathCondition(
            row.OpCode, left, right, false, true);
        return true;
    }

    /// <summary>
    /// Upgrades a value-only constructor trace into an ordinary C# call only
    /// after every transfer has been classified and every consumed instruction
    /// is dominated by the allocated local.
    /// </summary>
    internal static bool RecoverConstructorControlFlow(
        ISILControlFlowGraph graph,
        Instruction allocation,
        LocalVariable destination,
        TypeAnalysisContext allocated,
        ConstructorControlProfile profile,
        IReadOnlyDictionary<ulong, MethodAnalysisContext> calls,
        out bool typed,
        ConstructorArrayOrigins? origins = null)
    {
        typed = false;
        // Fails without changing the graph if there are exceptional entries, if the allocation is
        // a recovery root or in no block, or if the constructor's declaring type is missing or
        // does not match the allocated type.
        if (graph.ExceptionalEntries.Count != 0 ||
            graph.IsRecoveryRoot(allocation) ||
            graph.FindBlockByInstruction(allocation) is not { } start ||
            profile.Constructor.DeclaringType is not { } owner ||
            !SameConstructorTraceType(owner, allocated))
            return false;
        var metadata = profile.Constructor is ConcreteGenericMethodAnalysisContext concrete
            ? ReadConstructorMetadataOrigins(graph, concrete)
            : null;
        // Mapping the allocated local to TraceThis makes reads of it resolve as the object under
        // construction.
        var reader = new TraceReader(
            false, true, origins?.Classes, origins?.StaticReads, calls, metadata)
            { Values = { [destination] = TraceThis } };
        // Shared with TraceControlNode. consumed holds rows to delete, traversed the rows the
        // trace read, and region the blocks covered. branches holds blocks on dominator chains
        // between an entry and an exit, while endpoints, outcomes and readers hold one entry per
        // exit.
        var consumed = new HashSet<Instruction>();
        var traversed = new HashSet<Instruction>();
        var region = new HashSet<Block> { start };
        var branches = new HashSet<Block>();
        var endpoints = new List<ControlCursor>();
        var outcomes = new List<object?[]>();
        var readers = new List<TraceReader>();
        var budget = 8192;
        // Tracing starts on the row right after the allocation. The bindings array has one null
        // slot per constructor parameter until a successor operation fills one.
        if (!TraceControlNode(
                profile.Root,
                new(start, start.Instructions.IndexOf(allocation) + 1),
                reader,
                new object?[profile.Constructor.Parameters.Count],
                []))
            return false;
        // Fails if the trace found no exit, recorded no branch block, or has an exit back in the
        // start block. The result of Trace is returned, carrying the continuation list only when
        // Probe is set.
        if (endpoints.Count == 0 || branches.Count == 0 ||
            endpoints.Any(p => p.Block == start))
            return Trace(Probe
                ? "continuations=" + string.Join(";", endpoints.Select(
                    p => $"{p.Block.ID}:{p.Index}"))
                : "");
        // A pure nested allocation has several exits, but every one has the
        // same ordinary object result. Only exits whose concrete result or
        // C# evaluation boundary differs make the routine ineligible.
        var continuation = endpoints[0];
        // Nothing before the continuation point in its block may throw.
        if (continuation.Block == start ||
            endpoints.Any(p => p.Block != continuation.Block || p.Index != continuation.Index) ||
            continuation.Block.Instructions.Take(continuation.Index).Any(row => row.OpCode == OpCode.Throw))
            return false;
        var bindings = outcomes[0];
        // Every exit must bind every parameter, and all exits must bind identically. Exits bound
        // as [a] and [b] fail, while two exits both bound as [a] pass.
        if (bindings.Any(value => value is null) ||
            outcomes.Any(value => !value.SequenceEqual(bindings)))
            return false;
        // The region must have a single entry. Only start may have predecessors outside it, and
        // inside it every block other than the graph entry may be reached only from start or from
        // a recorded branch block.
        if (region.Any(block =>
                (block != start &&
                    block.Predecessors.Any(predecessor => !region.Contains(predecessor))) ||
                (block != graph.EntryBlock &&
                    block.Predecessors.Any(predecessor => region.Contains(predecessor) &&
                        predecessor != start && !branches.Contains(predecessor)))))
            return false;

        var all = graph.Instructions;
        // Internal copies made by every exit's reader are scheduled for removal as well.
        foreach (var currentReader in readers)
            consumed.UnionWith(currentReader.InternalCopies);

        // Remove temporaries that were created specifically to populate fields,
        // but only when their sole consumers are the fields already proven by
        // the constructor's own virtual trace.
        foreach (var proofRow in traversed.Where(row => row.Destination is LocalVariable))
        {
            // Every local written during the trace must die inside it. It must not be the
            // allocated local and must have no reader outside the consumed rows at a later instruction index, or the whole
            // recovery fails. Those written by a Move are deleted.
            var proofLocal = (LocalVariable)proofRow.Destination!;
            if (proofLocal == destination || all.Any(
                    user => user.InstructionIndex > proofRow.InstructionIndex &&
                        !consumed.Contains(user) &&
                        RowReads(user, proofLocal)))
                return false;
            if (proofRow.OpCode == OpCode.Move)
                consumed.Add(proofRow);
        }
        // With origins supplied, consumed rows may not be recorded static reads. Calls other than
        // runtime class init are rejected, and a Move survives only when its second operand equals
        // its own destination.
        if (origins is not null && consumed.Any(row =>
                origins.StaticReads.ContainsKey(row) ||
                (row.OpCode == OpCode.Call &&
                    row.Operands is not ["il2cpp_codegen_runtime_class_init", _]) ||
                (row.OpCode == OpCode.Move &&
                    ((row.Operands is not [MemoryOperand _, var storedArray] ||
                      !storedArray.Equals(row.Destination)) &&
                     (row.Operands is not [_, { } firstInitialization] ||
                      !row.Destination!.Equals(firstInitialization))))))
            return false;
        if (consumed.Any(graph.IsRecoveryRoot))
            return false;
        // Unlike the single-definition map above, this keeps every write of each local for the
        // availability check.
        var assignments = all.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var dominance = new DominatorInfo(graph);
        var converted = new List<object?>();
        for (var index = 0; index < bindings.Length; index++)
        {
            // A TraceInput is unwrapped to its local, and other bound values are used as they are.
            // Each must be available at the allocation and match the corresponding parameter's
            // type.
            var binding = bindings[index] as TraceInput;
            var value = binding is null ? bindings[index] : binding.Local;
            if (!TraceArgumentIsAvailable(
                    value, allocation, start, graph, assignments, dominance) ||
                !TraceArgumentMatches(
                    value, profile.Constructor.Parameters[index]))
                return false;
            converted.Add(value);
        }

        // Trial ran against copies of headers, fields or arrays. Remove the
        // originals only after the completed path has classified every
        // relevant state effect.
        foreach (var store in consumed)
            RemoveInstruction(store);

        // The allocation row becomes the constructor call itself. Its operands are the
        // constructor, the destination local, the converted arguments and a trailing marker
        // string.
        allocation.OpCode = OpCode.Call;
        allocation.Operands =
        [
            profile.Constructor,
            destination,
            ..converted,
            "$object-construction",
        ];
        // typed reports whether the destination local's type had to change to the allocated type.
        typed = destination.Type != allocated;
        destination.Type = allocated;
        // Start's old successors lose start as a predecessor, and start gets a single edge to the
        // continuation. The predecessor add is guarded so the edge is never listed twice.
        foreach (var successor in start.Successors.ToArray())
            successor.Predecessors.Remove(start);
        start.Successors.Clear();
        start.Successors.Add(continuation.Block);
        if (!continuation.Block.Predecessors.Contains(start))
            continuation.Block.Predecessors.Add(start);
        return true;

        // Walks one profile node from a cursor, appending to the shared region, branch, endpoint,
        // outcome and reader collections. A false result from any nested call fails the whole
        // recovery.
        bool TraceControlNode(
            ConstructorControlNode node,
            ControlCursor entry,
            TraceReader reader,
            object?[] bindings,
            HashSet<Block> path)
        {
            switch (node)
            {
                case ConstructorControlSequence sequence:
                    var rows = entry.Block.Instructions;
                    // An index equal to the row count is allowed and means the block has nothing
                    // left to trace.
                    if (entry.Index < 0 || entry.Index > rows.Count)
                        return false;
                    for (var index = entry.Index; index < rows.Count; index++)
                    {
                        var row = rows[index];
                        // The shared budget drops by one per row, and reaching zero fails the
                        // trace.
                        if (budget == 0) return false;
                        budget--;
                        // Arguments are written to concrete stack slots before the
                        // call. Consume those ABI writes explicitly; they have a
                        // symbolic local destination instead of being normal
                        // value copies.
                        if ((row.OpCode == OpCode.Store &&
                                row.Operands is [MemoryOperand { BaseKind: MemoryBaseKind.Stack } stack,
                                LocalVariable slotValue, var width] &&
                                width is (1 or 2 or 4 or 8 or 16) &&
                                slotValue == sequence.Target.StackAllocationDestination &&
                                stack.Stack == sequence.Target.StackAllocationOffset &&
                                stack.ValueSize.Equals(width)) ||
                            // Reference conversion here is an identity move, but
                            // an Int64-to-NUInt move is a concrete narrowing that
                            // must remain distinguishable from the ordinal index.
                            (row.OpCode == OpCode.Move &&
                                row.Operands is [LocalVariable, { } identitySource] &&
                                identitySource == sequence.Target.StackAllocationDestination &&
                                !row.Unsigned && row.NumericConversion is null && row.WidthExtension is null))
                            continue;
                        // Rows skipped above are never marked as traversed or consumed.
                        traversed.Add(row);
                        // A row the reader cannot process is still accepted when it is a call read
                        // as a field set or as a nested constructor call. A nested constructor
                        // call gets its own 8192 budget.
                        if (!reader.Process(row) &&
                            (row.OpCode != OpCode.Call ||
                                !TryReadInstructionFieldSet(reader, row) &&
                                !TryReadConstructorCall(reader, row, calls, 8192)))
                            return false;
                        // Every traced Move is scheduled for deletion, whichever branch accepted
                        // it.
                        if (row.OpCode == OpCode.Move)
                            consumed.Add(row);
                    }
                    // The sequence must leave through the same edge index its successor expects to
                    // be entered by.
                    if (sequence.SuccessorEdgeIndex != sequence.Successor!.IncomingEdgeIndex)
                        return false;
                    // When the sequence reaches the constructor's end, its successor block becomes
                    // an exit. Blocks on the dominator chain from the sequence's block up to, but
                    // not including, the entry block become branches, and the walk also stops at a
                    // null dominator.
                    if (sequence.ReachesConstructorEnd)
                    {
                        region.Add(sequence.Successor);
                        for (var parent = sequence.Block;
                             parent != entry.Block && parent != null;
                             parent = parent.Dominator)
                            branches.Add(parent);
                        endpoints.Add(new(sequence.Successor, 0));
                        outcomes.Add(bindings);
                        readers.Add(reader);
                        return true;
                    }
                    // Otherwise tracing continues at the start of the successor node with the same
                    // reader and bindings.
                    return TraceControlNode(
                        sequence.Successor!, new(sequence.Successor!, 0),
                        reader, bindings, path);
                case ConstructorControlReturn returns:
                    // The returned value must resolve to a TraceObject other than TraceThis. The
                    // exit point is the row just after the return.
                    var returned = returns.Result == null
                        ? null : reader.ReadValue(returns.Result);
                    if (returned is not TraceNode || returned.Equals(TraceThis))
                        return false;
                    region.Add(returns.Block);
                    // The dominator walk begins at the return block's dominator and stops before
                    // the entry block.
                    if (entry.Block != returns.Block)
                        for (var parent = returns.Block.Dominator; parent != entry.Block; parent = parent!.Dominator)
                            branches.Add(parent!);
                    endpoints.Add(new(returns.Block, returns.Index + 1));
                    outcomes.Add(bindings);
                    readers.Add(reader);
                    return true;
                case ConstructorControlDecision decision:
                    region.Add(decision.Block);
                    if (entry.Block != decision.Block)
                        for (var parent = decision.Block.Dominator; parent != entry.Block; parent = parent!.Dominator)
                            branches.Add(parent!);
                    // A snapshot of the reader before branching is kept. The first successor is
                    // traced under the condition and the second under its inverse, and && skips
                    // the second once the first fails.
                    var condition = decision.NormalCondition!;
                    readers.Add(reader.Clone());
                    return TraceSuccessor(decision.Successors[0], reader.CreateEdge(condition)) &&
                        TraceSuccessor(decision.Successors[1], reader.CreateEdge(condition.Invert()));
                default:
                    return false;
            }

            // Traces an optional subtree, then records the successor block itself as an exit.
            bool TraceSuccessor(
                ConstructorControlSuccessor successor,
                TraceReader edgeReader)
            {
                if (successor.Root is { } successorRoot &&
                    !TraceControlNode(
                        successorRoot,
                        new(successor.Block!, 0),
                        edgeReader,
                        bindings,
                        path))
                    return false;
                var boundReader = edgeReader;
                var boundBindings = bindings;
                // A successor operation binds one parameter. The reader is cloned and the bindings
                // array copied so sibling exits keep separate values, then the parameter's local
                // gets the evaluated value and its argument slot a TraceInput for that local.
                if (successor.Operation != null)
                {
                    boundReader = edgeReader.Clone();
                    boundReader.Values[successor.Operation.Parameter.Destination] =
                        boundReader.ReadValue(successor.Operation.Value);
                    boundBindings = bindings.ToArray();
                    boundBindings[successor.Operation.Argument] =
                        new TraceInput(successor.Operation.Parameter.Destination);
                }
                region.Add(successor.Block!);
                for (var parent = successor.Block; parent != entry.Block && parent != null; parent = parent.Dominator)
                    branches.Add(parent);
                endpoints.Add(new(successor.Block!, 0));
                outcomes.Add(boundBindings);
                readers.Add(boundReader);
                return true;
            }
        }
    }

    /// <summary>
    /// Maps each plain move into a local to the metadata origin its source traces to, using the
    /// same single-definition map and dominator data as the array origins.
    /// </summary>
    internal static IReadOnlyDictionary<Instruction, NativeConstructorStaticCallProof.Origin> ReadConstructorMetadataOrigins(
        ISILControlFlowGraph graph,
        ConcreteGenericMethodAnalysisContext constructor)
    {
        var origins = new Dictionary<Instruction, NativeConstructorStaticCallProof.Origin>();

        var definitions = graph.Instructions
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());

        var dominance = new DominatorInfo(graph);

        foreach (var row in graph.Instructions)
        {
            if (row.OpCode != OpCode.Move ||
                row.Operands is not [LocalVariable _, var source] ||
                row.NumericConversion is not null ||
                row.WidthExtension is not null ||
                row.NarrowArithmeticBytes is not null)
                continue;
            // Each row starts with an empty visited set, and rows whose source has no origin are
            // left out.
            if (ReadMetadataOrigin(
                    source, row, new HashSet<LocalVariable>(), constructor, definitions, dominance) is { } origin)
                origins.Add(row, origin);
        }

        return origins;

        NativeConstructorStaticCallProof.Origin? ReadMetadataOrigin(object? value, Instruction use, HashSet<LocalVariable> visited, ConcreteGenericMethodAnalysisContext root,
            IReadOnlyDictionary<LocalVariable, Instruction> rows, DominatorInfo dominators)
        {
            var state = new StaticCallOriginScope(root, rows, graph, dominators);
            return TraceStaticCallOrigin(value, use, visited, ref state);
        }
    }
}
