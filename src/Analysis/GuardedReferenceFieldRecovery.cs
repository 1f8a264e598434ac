/*
 * Rewrites ISIL control flow graphs so that reads and writes through a reference that has passed
 * an IsInstance test become typed field accesses, getter calls or uses of a typed view, and flags
 * field loads whose read timing must be kept. RunReads finds a conditional branch on a single
 * IsInstance, then, in blocks dominated by the success target, replaces raw memory operands based
 * on the tested local with a CastClass into a fresh local plus a resolved FieldReference or getter
 * call. The ResolveRead family decides which field, if any, an offset and width denote. The other
 * passes each scan one graph, build their own map from locals to defining instructions, and return
 * whether they changed anything. New locals are appended to the caller's list, and its growing
 * count goes into their names.
 */
namespace Cpp2IL.Core.Analysis;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

internal static class GuardedReferenceFieldRecovery
{
    /// <summary>
    /// Applies RunReads with ResolveRead as the resolver; a method without a control flow graph
    /// returns false and is left untouched.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is { } graph)
            return RunReads(graph, method.Locals, (type, memory) => ResolveRead(method, type, memory));
        return false;
    }

    /// <summary>
    /// Looks for a CastClass or IsInstance on a plain local (not a parameter, this or return
    /// buffer) whose inferred type already equals the tested type, while its only writer loads a
    /// wider reference type from a field or a call. The writer is flagged to keep its read timing
    /// and, unless keepInferredType is set, the local is widened back to the loaded type so the
    /// test keeps its meaning. Example: a local inferred as T, written once from a field declared
    /// as object and tested against T, is retyped as object.
    /// </summary>
    internal static bool ProtectCheckedInputTypes(
        ISILControlFlowGraph graph, bool keepInferredType = false)
    {
        var defining = graph.Instructions.ToArray();

        // Groups every instruction by the local it writes; a local written more than once gets an
        // array longer than one and is skipped below.
        var definitions = defining
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var changed = false;
        foreach (var row in defining)
        {
            if (row.OpCode is not OpCode.CastClass and not OpCode.IsInstance ||
                row.Operands is not
                [
                    _,
                    LocalVariable { ParameterIndex: < 0, IsThis: false, IsReturnBuffer: false } source,
                    TypeAnalysisContext operation
                ])
                continue;

            // The inferred type must already equal the tested type; if it differs, the test is
            // informative and nothing is done.
            var snapshots = source.Type;
            if (snapshots is null || snapshots.IsValueType ||
                !ValueTypeStackBufferRecovery.SameSnapshotType(snapshots, operation) ||
                !definitions.TryGetValue(source, out var writers) || writers.Length != 1)
                continue;

            var writer = writers[0];
            // Writers that convert or extend the loaded value are left alone.
            if (writer.NumericConversion is not null || writer.WidthExtension is not null)
                continue;

            // A field load yields the declared field type and a call its computed return type; any
            // other writer gives null and is skipped.
            TypeAnalysisContext? loadedType = writer.OpCode is OpCode.Move &&
                                              writer.Operands is [_, FieldReference { Field.FieldType: var loaded }]
                ? loaded
                : writer.OpCode is OpCode.Call &&
                  writer.Operands is [MethodAnalysisContext callee, ..]
                    ? LocalVariables.GetCallReturnType(callee, writer)
                    : null;
            // Only a strictly wider reference type, one that the inferred type is assignable to,
            // justifies restoring it.
            if (loadedType is null || loadedType.IsValueType ||
                ValueTypeStackBufferRecovery.SameSnapshotType(snapshots!, loadedType) ||
                !snapshots!.IsAssignableTo(loadedType))
                continue;

            // A local whose address is taken keeps its inferred type.
            if (defining.Any(candidate => candidate.Operands.Any(operand => TakesAddress(operand, source))))
                continue;

            writer.PreservesReadTiming = true;
            // With keepInferredType set, only the writer is flagged and the local keeps its type.
            if (!keepInferredType)
                source.Type = loadedType;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Flags a field load when the loaded local is both IsInstance-tested and CastClass-ed to the
    /// very same type object; locals and types are compared by reference, so an equal but distinct
    /// type context does not match. The cast may sit anywhere in the graph, with no ordering
    /// required.
    /// </summary>
    internal static bool PreserveCheckedReceivers(ISILControlFlowGraph graph)
    {
        var defining = graph.Instructions.ToArray();
        var definitions = defining
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var changed = false;
        foreach (var row in defining)
        {
            // A single reference field load that is both type-tested
            // and cast to the same type keeps its read timing.
            if (row.OpCode != OpCode.IsInstance ||
                row.Operands is not
                [
                    _,
                    LocalVariable source,
                    TypeAnalysisContext type
                ] ||
                !definitions.TryGetValue(source, out var writers) ||
                writers.Length != 1 ||
                writers[0] is not
                {
                    // The only writer must be a plain Move from a field reference of reference
                    // type.
                    OpCode: OpCode.Move,
                    NumericConversion: null,
                    WidthExtension: null,
                    Operands: [_, FieldReference
                    {
                        Field.FieldType: { IsValueType: false }
                    }]
                } definition)
                continue;

            if (defining.Any(candidate => candidate.OpCode == OpCode.CastClass &&
                                          candidate.Operands is [_, var castSource, var castType] &&
                                          ReferenceEquals(castSource, source) &&
                                          ReferenceEquals(castType, type)))
            {
                definition.PreservesReadTiming = true;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Supplies the metadata version and bitness from the method's application context.
    /// </summary>
    internal static bool PreserveDispatchFieldReceivers(MethodAnalysisContext method)
        => PreserveDispatchFieldReceivers(
            method.ControlFlowGraph,
            method.AppContext.MetadataVersion,
            method.AppContext.Binary.is32Bit);

    /// <summary>
    /// Flags the field load that supplies the receiver of a call through the vtable: the runtime
    /// class pointer is read from offset 0 of the receiver, a method pointer is read from that
    /// class at a vtable slot offset, and the indirect call goes through it. The load is flagged
    /// only when these reads are ordered by dominance ahead of the call.
    /// </summary>
    internal static bool PreserveDispatchFieldReceivers(
        ISILControlFlowGraph graph,
        float metadataVersion,
        bool is32Bit)
    {
        // 32-bit binaries, exceptional entries and edges to blocks outside the list all stop the
        // pass before any work.
        if (is32Bit || graph.ExceptionalEntries.Count != 0 || !HasOnlyListedEdges(graph))
            return false;

        var instructions = graph.Instructions.ToArray();
        var definitions = instructions
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        // Orders two instructions by block dominance, then by their
        // position when both sit in the same block.
        DominatorInfo? dominance = null;
        bool Before(Instruction first, Instruction second)
        {
            var firstBlock = graph.FindBlockByInstruction(first);
            var secondBlock = graph.FindBlockByInstruction(second);
            // An instruction that belongs to no block makes the ordering fail, so the candidate is
            // rejected.
            return firstBlock is not null && secondBlock is not null &&
                   dominance!.Dominates(firstBlock, secondBlock) &&
                   (!ReferenceEquals(firstBlock, secondBlock) ||
                    firstBlock.Instructions.IndexOf(first) <
                    firstBlock.Instructions.IndexOf(second));
        }

        var changed = false;
        foreach (var indirect in instructions)
        {
            // Only indirect calls with at least seven operands are considered; operand 0 is the
            // call target and operand 2 the receiver local.
            if (indirect.OpCode != OpCode.IndirectCall || indirect.Operands.Count < 7)
                continue;

            // The receiver must be a single 8-byte load of a reference
            // field that is not yet marked.
            if (indirect.Operands[2] is not LocalVariable receiver ||
                !definitions.TryGetValue(receiver, out var receiverDefinitions) ||
                receiverDefinitions.Length != 1 ||
                receiverDefinitions[0] is not
                {
                    OpCode: OpCode.Move,
                    NumericConversion: null,
                    WidthExtension: null,
                    Operands:
                    [
                        _,
                        FieldReference
                        {
                            IsStaticRooted: false,
                            Field.FieldType: { IsValueType: false },
                            Access: (_, 8)
                        } loaded
                    ]
                } receiverDefinition ||
                receiverDefinition.PreservesReadTiming)
                continue;

            // The target may be a memory operand directly, or a local written once by a plain Move
            // from memory; in the second case that Move is kept so its position can be checked as
            // well.
            var target = indirect.Operands[0];
            Instruction? conversion = null;
            if (target is LocalVariable sourceLocal)
            {
                if (!definitions.TryGetValue(sourceLocal, out var sourceDefinitions) ||
                    sourceDefinitions.Length != 1 ||
                    sourceDefinitions[0] is not
                    {
                        OpCode: OpCode.Move,
                        NumericConversion: null,
                        WidthExtension: null,
                        Operands: [_, MemoryOperand]
                    } foldedConversion)
                    continue;
                conversion = foldedConversion;
                target = foldedConversion.Operands[1];
            }

            // The method pointer read must be an 8-byte load at a fixed offset from a single base
            // local, with no index.
            if (target is not MemoryOperand
                {
                    Base: LocalVariable slot,
                    Index: null,
                    Scale: 0,
                    Addend: var methodOffset,
                    ValueSize: 8
                })
                continue;

            // The call slot must be a vtable method pointer read from the
            // receiver's runtime class.
            if (!VirtualDispatchRecovery.IsVTableMethodPointer(
                    methodOffset, metadataVersion, false) ||
                slot.Type is not RuntimeClassTypeAnalysisContext slotType ||
                !ValueTypeStackBufferRecovery.SameSnapshotType(
                    slotType.RepresentedType, loaded.Field.FieldType) ||
                !definitions.TryGetValue(slot, out var offsetDefinitions) ||
                offsetDefinitions.Length != 1 ||
                offsetDefinitions[0] is not
                {
                    // The slot local must itself be written once, by an 8-byte read at offset 0 of
                    // the receiver, which is where the runtime class pointer is taken from.
                    OpCode: OpCode.Move,
                    NumericConversion: null,
                    WidthExtension: null,
                    Operands: [_, MemoryOperand
                    {
                        Base: LocalVariable runtimeClass,
                        Index: null,
                        Scale: 0,
                        Addend: 0,
                        ValueSize: 8
                    }]
                } offsetDefinition ||
                !ReferenceEquals(runtimeClass, receiver))
                continue;

            // Dominators are computed lazily, once per call, the first time a candidate passes
            // every shape check.
            dominance ??= DominatorInfo.ForDominanceQueries(graph);
            // The required order is the receiver field load, then the class pointer read, then the
            // target Move if there is one, then the call.
            if (!Before(receiverDefinition, offsetDefinition) ||
                !Before(offsetDefinition, indirect) ||
                (conversion is not null && (!Before(offsetDefinition, conversion) ||
                                            !Before(conversion, indirect))))
                continue;

            receiverDefinition.PreservesReadTiming = true;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Removes a null test that is directly followed, on its non-null path, by an IsInstance test
    /// of the same local whose failing edge leads where the null edge led. Example: if (x == null)
    /// goto A; then f = x is T; if (f) goto B; else goto A; becomes a plain jump to the IsInstance
    /// block, since a null x also reaches A through the failing type test.
    /// </summary>
    internal static bool FoldNullTypeTestGuards(ISILControlFlowGraph graph)
    {
        if (graph.ExceptionalEntries.Count != 0 || !HasOnlyListedEdges(graph))
            return false;

        var changed = false;
        foreach (var block in graph.Blocks)
        {
            // A null test of a reference local followed by a type test of
            // the same local on its non-null path: the null branch is
            // redundant because the type test already fails on null.
            if (block.Successors.Count != 2 ||
                block.Instructions is not [.., var nullTest, var branch ] ||
                branch.OpCode != OpCode.ConditionalJump ||
                branch.Operands is not [Block taken, LocalVariable condition] ||
                nullTest.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) ||
                nullTest.Operands is not [var predicateOperand, LocalVariable tested, var nullLiteral] ||
                ((nullLiteral is not int i || i != 0) && (nullLiteral is not long l || l != 0)) ||
                !ReferenceEquals(predicateOperand, condition) ||
                tested.Type is not { IsValueType: false } ||
                !block.Successors.Contains(taken))
                continue;

            // The other successor is the fall-through edge of the null test.
            var flagBlock = block.Successors.FirstOrDefault(successor => successor != taken);
            if (flagBlock is null)
                continue;

            // For CheckEqual the taken edge is the null path; for CheckNotEqual it is the non-null
            // path, which must hold the type test.
            var nullNext = nullTest.OpCode == OpCode.CheckEqual ? taken : flagBlock;
            var typeBlock = nullTest.OpCode == OpCode.CheckEqual ? flagBlock : taken;
            // The type block must hold exactly the IsInstance and its branch, its true edge must
            // avoid the null path, its other edge must reach it, and the flag may have no other
            // use; otherwise removing the null test could change an outcome.
            if (ReferenceEquals(typeBlock, block) || typeBlock.Successors.Count != 2 ||
                typeBlock.Instructions is not [var check, var typeBranch ] ||
                check.OpCode != OpCode.IsInstance ||
                check.Operands is not [LocalVariable flag, var checkedSource, TypeAnalysisContext ] ||
                typeBranch.OpCode != OpCode.ConditionalJump ||
                typeBranch.Operands is not [Block nonNull, var branchFlag ] ||
                !ReferenceEquals(checkedSource, tested) ||
                !ReferenceEquals(branchFlag, flag) ||
                !typeBlock.Successors.Contains(nonNull) ||
                ReferenceEquals(nonNull, nullNext) ||
                !typeBlock.Successors.Contains(nullNext) ||
                graph.Instructions.Any(row =>
                    !ReferenceEquals(row, check) && !ReferenceEquals(row, typeBranch) &&
                    row.Operands.Any(operand => ContainsLocal(operand, flag))))
                continue;

            // The branch becomes a jump, and the edge to the null path is dropped on both ends
            // before the block type is recomputed.
            branch.OpCode = OpCode.Jump;
            branch.Operands = [typeBlock];
            block.Successors.Remove(nullNext);
            nullNext.Predecessors.Remove(block);
            block.CalculateBlockType();
            // The comparison is cleared to a Nop only when its result local has no other use.
            if (!graph.Instructions.Any(row =>
                    !ReferenceEquals(row, nullTest) && !ReferenceEquals(row, branch) &&
                    row.Operands.Any(operand => ContainsLocal(operand, condition))))
            {
                nullTest.OpCode = OpCode.Nop;
                nullTest.Operands = [];
            }

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Turns a two-way IsInstance test into an AsInstance that writes a new typed local, then, in
    /// blocks dominated by the success target, replaces casts of the source to the same type with
    /// moves from that local, and member uses of the source with uses of it. Example: f = x is T;
    /// if (f) ... with y = (T)x and x.field later becomes v = x as T, a branch on v, y = v and
    /// v.field. A check with no such uses is left unchanged.
    /// </summary>
    internal static bool FoldCheckedViews(
        ISILControlFlowGraph graph, List<LocalVariable> locals)
    {
        if (graph.ExceptionalEntries.Count != 0 || !HasOnlyListedEdges(graph))
            return false;

        var defining = graph.Instructions.ToArray();
        var definitions = defining
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        // Only the sole successor of a two-way type check qualifies, and
        // the predicate and source must have no other uses or address
        // exposure.
        var dominance = default(DominatorInfo?);

        var changed = false;
        foreach (var check in graph.Blocks)
        {
            // The last instruction must branch on a local defined only by an IsInstance earlier in
            // the same block, with a reference target type.
            if (check.Instructions.LastOrDefault() is not
                    { OpCode: OpCode.ConditionalJump, Operands: [Block success, LocalVariable condition] } branch ||
                !definitions.TryGetValue(condition, out var predicates) ||
                predicates is not [{ OpCode: OpCode.IsInstance, Operands: [_, LocalVariable source, TypeAnalysisContext type] } isInstance] ||
                type.IsValueType ||
                !ReferenceEquals(graph.FindBlockByInstruction(isInstance), check) ||
                check.Instructions.IndexOf(isInstance) >= check.Instructions.IndexOf(branch) ||
                check.Successors.Count != 2 ||
                !check.Successors.Contains(success) ||
                success.Predecessors is not [var singlePredecessor] ||
                !ReferenceEquals(singlePredecessor, check) ||
                defining.Any(row =>
                    !ReferenceEquals(row, isInstance) && !ReferenceEquals(row, branch) &&
                    row.Operands.Any(operand => ContainsLocal(operand, condition))) ||
                defining.Any(row => row.Operands.Any(operand =>
                    TakesAddress(operand, source) || TakesAddress(operand, condition))))
                continue;

            dominance ??= DominatorInfo.ForDominanceQueries(graph);
            // A written source needs exactly one writer that dominates the check and, in the same
            // block, precedes the IsInstance; an unwritten source must be a parameter.
            if (definitions.TryGetValue(source, out var writers))
            {
                if (writers is not [var writer] || graph.FindBlockByInstruction(writer) is not { } writerBlock ||
                    !dominance.Dominates(writerBlock, check) ||
                    ReferenceEquals(writerBlock, check) &&
                    check.Instructions.IndexOf(writer) >= check.Instructions.IndexOf(isInstance))
                    continue;
            }
            else if (source.ParameterIndex < 0)
                continue;

            // Every use must be in a block dominated by the success block.
            var aliases = graph.Blocks
                .Where(block => dominance.Dominates(success, block))
                .SelectMany(block => block.Instructions)
                .ToArray();
            // Casts of the source to the identical type object, without a numeric conversion, will
            // become plain moves from the view.
            var readUses = aliases.Where(row => row.OpCode == OpCode.CastClass &&
                                                row.NumericConversion is null &&
                                                row.Operands is [LocalVariable, var viewSource, var viewType] &&
                                                ReferenceEquals(viewSource, source) &&
                                                ReferenceEquals(viewType, type))
                .ToArray();
            // Each replaceable use is kept as a (row, operand index) pair.
            var managedUses = aliases.SelectMany(row =>
                CheckedManagedUses(row, source, type).Select(index => (row, index)))
                .ToArray();
            if (readUses.Length == 0 && managedUses.Length == 0)
                continue;

            // The type check now also produces a typed view of the source
            // that replaces the dominated casts and member reads.
            var spelling = $"checked_view_{locals.Count}";
            var view = new LocalVariable(
                spelling,
                new Register(default, spelling, -1),
                type);
            locals.Add(view);
            // The IsInstance now writes the view, and the branch tests the view in place of the
            // old flag, which had no other use.
            isInstance.OpCode = OpCode.AsInstance;
            isInstance.Operands[0] = view;
            branch.Operands[1] = view;
            foreach (var read in readUses)
            {
                read.OpCode = OpCode.Move;
                read.Operands = [read.Operands[0], view];
            }

            // Field references are rebuilt on the view; any other matched operand is replaced by
            // the view itself.
            foreach (var (row, index) in managedUses)
                row.Operands[index] = row.Operands[index] is FieldReference field
                    ? RebaseCheckedField(field, view)
                    : view;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Yields the operand indices in row where the source can be swapped for the typed view:
    /// instance field references on the source whose root field's declaring type the checked type
    /// is assignable to, the receiver of an instance call whose declaring type accepts it, and the
    /// value of a Move into a local or field whose type accepts it. Rows carrying a numeric
    /// conversion or width extension yield nothing.
    /// </summary>
    private static IEnumerable<int> CheckedManagedUses(
        Instruction row, LocalVariable source, TypeAnalysisContext type)
    {
        if (row.NumericConversion is not null || row.WidthExtension is not null)
            yield break;

        for (var index = 0; index < row.Operands.Count; index++)
            if (row.Operands[index] is FieldReference
                {
                    IsStaticRooted: false,
                    Root.Field.DeclaringType: { } declaringType
                } field &&
                ReferenceEquals(field.Local, source) && type.IsAssignableTo(declaringType))
                yield return index;

        if (row.OpCode is OpCode.CallVoid or OpCode.Call &&
            row.Operands[0] is MethodAnalysisContext { IsStatic: false, DeclaringType: { } callDeclaring } &&
            type.IsAssignableTo(callDeclaring))
        {
            // An instance call whose declaring type accepts the checked
            // type can take the typed view as its receiver.
            var receiverIndex = row.OpCode == OpCode.Call ? 2 : 1;
            if (row.Operands.Count > receiverIndex && ReferenceEquals(row.Operands[receiverIndex], source))
                yield return receiverIndex;
        }

        // A Move of the source into a local or field whose type the checked type is assignable to
        // can move the view instead.
        if (row.OpCode == OpCode.Move && row.Operands is [var destination, var moved] &&
            ReferenceEquals(moved, source) &&
            destination switch
            {
                LocalVariable local => local.Type,
                FieldReference target => target.Field.FieldType,
                _ => null
            } is { } destinationType &&
            type.IsAssignableTo(destinationType))
            yield return 1;
    }

    /// <summary>
    /// Copies a field reference onto the view, rebuilding each parent in the chain the same way,
    /// and carries over origin, width, resolution, generation and provenance data unchanged.
    /// </summary>
    private static FieldReference RebaseCheckedField(FieldReference field, LocalVariable view)
        => new(
            field.Field,
            view,
            field.Offset,
            field.Parent is null ? null : RebaseCheckedField(field.Parent, view))
        {
            Origin = field.Origin,
            NativeWidth = field.NativeWidth,
            ResolvedAgainst = field.ResolvedAgainst,
            Generation = field.Generation,
            Provenance = field.Provenance
        };

    /// <summary>
    /// True when every predecessor and successor of every block is itself in the graph's block
    /// list; it does not check that each edge is recorded on both ends.
    /// </summary>
    private static bool HasOnlyListedEdges(ISILControlFlowGraph graph)
    {
        var blocks = graph.Blocks.ToHashSet();
        return graph.Blocks.All(block =>
            block.Predecessors.All(blocks.Contains) && block.Successors.All(blocks.Contains));
    }

    /// <summary>
    /// Reports whether an operand is the local, or refers to it as the value of an address-of, the
    /// base or index of a memory operand, or the local of a field reference.
    /// </summary>
    private static bool ContainsLocal(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable candidate => ReferenceEquals(candidate, local),
        AddressOfOperand address => ContainsLocal(address.Value, local),
        MemoryOperand memory => ContainsLocal(memory.Base, local) || ContainsLocal(memory.Index, local),
        FieldReference field => ReferenceEquals(field.Local, local),
        _ => false
    };

    /// <summary>
    /// A resolved read: the field, plus the getter to call when the field is reached only through
    /// one.
    /// </summary>
    internal sealed record Read(
        FieldAnalysisContext Field,
        MethodAnalysisContext? Getter = null);

    /// <summary>
    /// The getter proof first tries a direct reference getter, then a guarded scalar getter; the
    /// first non-null result is used.
    /// </summary>
    internal static Read? ResolveRead(MethodAnalysisContext method, TypeAnalysisContext type, MemoryOperand memory)
        => ResolveRead(method, type, memory, field =>
            NativeInlinePairGetterProof.TryProveDirectReferenceGetter(method, field, out var getter, out _) ? getter :
            NativeGuardedScalarGetterProof.Find(method, field));

    /// <summary>
    /// Returns null when neither a guarded field nor a proven getter applies.
    /// </summary>
    internal static Read? ResolveRead(
        MethodAnalysisContext method,
        TypeAnalysisContext type,
        MemoryOperand memory,
        Func<FieldAnalysisContext, MethodAnalysisContext?> proveGetter)
    {
        // A directly accessible guarded field wins; otherwise an
        // inaccessible scalar field is read through a proven getter.
        if (ResolveGuardedField(method, type, memory) is { } guard)
            return new Read(guard);

        // Access is not required here, because the field is then used only through the getter,
        // whose return type must match the field's type.
        var direct = ResolveField(method, type, memory, true, false);
        if (direct is null || proveGetter(direct) is not { } proof ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(direct.FieldType, proof.ReturnType))
            return null;
        return new Read(direct, proof);
    }

    /// <summary>
    /// Resolves an accessible reference-typed field read at pointer size, or a bool field read as
    /// one byte, at the operand's offset.
    /// </summary>
    internal static FieldAnalysisContext? ResolveReferenceField(
        MethodAnalysisContext method, TypeAnalysisContext type, MemoryOperand memory)
        => ResolveField(method, type, memory, false, true);

    /// <summary>
    /// Tries the generic instance layout first, then a plain field lookup in scalar mode; both
    /// require access from the method's declaring type.
    /// </summary>
    internal static FieldAnalysisContext? ResolveGuardedField(
        MethodAnalysisContext method, TypeAnalysisContext type, MemoryOperand memory)
        => ResolveGenericGuardedField(method, type, memory) ??
           ResolveField(method, type, memory, true);

    /// <summary>
    /// Resolve a complete scalar read inside an instance of a generic class
    /// deriving directly from object to its concrete field.
    /// </summary>
    internal static FieldAnalysisContext? ResolveGenericGuardedField(
        MethodAnalysisContext method, TypeAnalysisContext type, MemoryOperand memory)
    {
        // Only reference generic instances with no overrides on themselves or their definition,
        // whose definition derives directly from System.Object and whose layout can be computed,
        // are handled.
        if (type is not GenericInstanceTypeAnalysisContext
            {
                IsValueType: false,
                GenericType.Definition: not null,
                GenericType.OverrideAttributes: null,
                GenericType.OverrideBaseType: null,
                OverrideBaseType: null
            } instance ||
            !ReferenceEquals(instance.GenericType.BaseType, method.AppContext.SystemTypes.SystemObjectType) ||
            GenericFieldLayout.Get(instance) is not { } layout)
            return null;

        // Exactly one layout field must start at the read offset, and the read size, the field
        // size and its scalar width must agree. Example: an int field at offset 0x10 matches only
        // a 4-byte read with addend 0x10.
        var fields = layout.Fields.Where(field => field.Offset == memory.Addend).ToArray();
        // When layout.WidthsAreStoodIn is set, any field at or before the read whose type involves
        // generic parameters rejects it.
        if (fields is not [var definition] ||
            ScalarWidth(definition.FieldType) is not (var width and > 0) ||
            memory.ValueSize != width || definition.Size != width ||
            layout.WidthsAreStoodIn && layout.Fields.Any(other =>
                other.Offset <= definition.Offset &&
                other.FieldType.HasAnyGenericParameters()))
            return null;

        // Every field up to the read must be an unmodified instance field
        // declared on the generic definition itself.
        var parent = definition.DefinitionField;
        // Passing every check, the definition field is made concrete with the instance's generic
        // arguments.
        return layout.Fields.Any(field => field.Offset <= definition.Offset &&
                   (field.DefinitionField.BackingData is null || field.DefinitionField.IsStatic ||
                    field.DefinitionField.DeclaringType != instance.GenericType ||
                    !instance.GenericType.Fields.Contains(field.DefinitionField) ||
                    field.DefinitionField.OverrideAttributes is not null ||
                    field.DefinitionField.OverrideOffset is not null ||
                    field.DefinitionField.OverrideFieldType is not null ||
                    field.FieldType.OverrideAttributes is not null ||
                    field.FieldType.OverrideBaseType is not null ||
                    field.FieldType.OverrideEnumUnderlyingType is not null)) ||
               !HasDirectAccess(parent, method.DeclaringType)
            ? null
            : parent.MakeConcreteGenericField(instance.GenericArguments);
    }

    /// <summary>
    /// Finds the instance field at the operand's exact offset in a plain non-generic type and
    /// accepts it only if it is the type's sole own instance field there, has no overrides and fits
    /// the read width. Pointer, by-ref and generic-parameter field types are refused, and
    /// requireAccess also demands direct access and visibility from the method.
    /// </summary>
    private static FieldAnalysisContext? ResolveField(
        MethodAnalysisContext method, TypeAnalysisContext type, MemoryOperand memory,
        bool scalar, bool requireAccess = true)
    {
        var field = type.Definition is not null && type.OverrideAttributes is null &&
                    type.GenericParameters.Count == 0 && !GenericFieldLayout.NeedsComputedLayout(type) &&
                    !type.HasAnyGenericParameters()
            ? MetadataResolver.FindFieldAtOffset(type, memory.Addend, false)
            : null;
        // In scalar mode a field of known scalar width must be read at exactly that width;
        // otherwise a bool needs a one-byte read and anything else must be a reference read at
        // pointer size. Example: an Int32 field at addend 0x18 passes in scalar mode only for a
        // 4-byte read, and fails outside it because it is a value type.
        if (field?.BackingData is null || field.IsStatic || field.Offset != memory.Addend ||
            !HasUniqueOwnField(type, field, memory.Addend) ||
            field.OverrideOffset is not null || field.OverrideFieldType is not null ||
            field.OverrideAttributes is not null ||
            (scalar && ScalarWidth(field.FieldType) is var width and > 0
                ? memory.ValueSize != width
                : field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
                    ? memory.ValueSize != 1
                    : field.FieldType.IsValueType ||
                      memory.ValueSize != method.AppContext.Binary.PointerSizeBytes) ||
            field.FieldType is
                PointerTypeAnalysisContext or ByRefTypeAnalysisContext or
                GenericParameterTypeAnalysisContext ||
            field.FieldType.HasAnyGenericParameters() ||
            requireAccess &&
            (!HasDirectAccess(field, method.DeclaringType) || !AddressExpressionRecovery.IsVisibleFrom(field, method)))
            return null;

        return field;
    }

    /// <summary>
    /// Returns the byte width of a primitive scalar, or 0 for anything else, including references,
    /// structs and native-size integers. An enum is measured by its underlying type, so an enum
    /// over UInt16 gives 2, while an enum without a definition or with an overridden underlying
    /// type gives 0.
    /// </summary>
    internal static int ScalarWidth(TypeAnalysisContext type)
    {
        if (type.IsEnumType)
        {
            if (type.Definition is not null && type.OverrideEnumUnderlyingType is null &&
                type.EnumUnderlyingType is { } underlying)
                type = underlying;
            else
                return 0;
        }

        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
            _ => 0
        };
    }

    /// <summary>
    /// Adapts a plain field resolver to RunReads; reads resolved this way never go through a
    /// getter.
    /// </summary>
    internal static bool Run(
        ISILControlFlowGraph graph,
        List<LocalVariable> locals,
        Func<TypeAnalysisContext, MemoryOperand, FieldAnalysisContext?> resolve)
        => RunReads(graph, locals,
            (type, memory) => resolve(type, memory) is { } field ? new(field) : null);

    /// <summary>
    /// For every block ending in a branch on an IsInstance of a reference type, rewrites each raw
    /// memory read or write through the tested local in blocks dominated by the success target. A
    /// CastClass into a fresh local of the tested type is inserted before the instruction, the
    /// memory operand becomes a FieldReference on that local or the result of a getter call, and
    /// the instruction is flagged to keep its read timing.
    /// </summary>
    internal static bool RunReads(
        ISILControlFlowGraph graph,
        List<LocalVariable> locals,
        Func<TypeAnalysisContext, MemoryOperand, Read?> resolve)
    {
        // Rejects graphs with exceptional entries, or with any edge that leads outside the block
        // list or is missing from either end.
        if (graph.ExceptionalEntries.Count != 0 || graph.Blocks.Any(block =>
                block.Predecessors.Any(p => !graph.Blocks.Contains(p) || !p.Successors.Contains(block)) ||
                block.Successors.Any(s => !graph.Blocks.Contains(s) || !s.Predecessors.Contains(block))))
            return false;

        var definitions = graph.Instructions
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Locals with exactly one defining instruction, handed to the receiver proof.
        var writers = definitions
            .Where(pair => pair.Value.Length == 1)
            .ToDictionary(pair => pair.Key, pair => pair.Value[0]);

        DominatorInfo? dominance = null;
        var changed = false;
        foreach (var block in graph.Blocks)
        {
            // The block must end in a branch on a single IsInstance of a
            // reference type; trailing Nops are ignored.
            if (block.Instructions.LastOrDefault(row => row.OpCode != OpCode.Nop) is not
                    { OpCode: OpCode.ConditionalJump, Operands: [Block success, LocalVariable condition] } branch ||
                block.Successors.Count != 2 || !block.Successors.Contains(success) ||
                !definitions.TryGetValue(condition, out var predicates) ||
                predicates is not [
                    {
                        OpCode: OpCode.IsInstance,
                        CarriesASpellableConversion: false,
                        Operands: [_, LocalVariable source, TypeAnalysisContext type]
                    } isInstance
                ] || type.IsValueType ||
                !ReferenceEquals(graph.FindBlockByInstruction(isInstance), block) ||
                block.Instructions.IndexOf(isInstance) >= block.Instructions.IndexOf(branch) ||
                graph.Instructions.Any(row =>
                    row.Operands.Any(operand => TakesAddress(operand, source) ||
                                                TakesAddress(operand, condition))))
                continue;

            // When the success block is entered only from this block, the test alone proves the
            // type in the blocks it dominates; otherwise each instruction needs its own proof
            // below.
            var soleSuccessor = success.Predecessors is [var predecessor] &&
                                ReferenceEquals(predecessor, block);

            // A local source needs one writer that strictly precedes the
            // type check; a parameter source must never be written.
            if (definitions.TryGetValue(source, out var sourceWriters))
            {
                if (source.ParameterIndex >= 0 || sourceWriters is not [var sourceWriter])
                    continue;
                var writerBlock = graph.FindBlockByInstruction(sourceWriter);
                dominance ??= DominatorInfo.ForDominanceQueries(graph);
                if (writerBlock is null || !dominance.Dominates(writerBlock, block) ||
                    (ReferenceEquals(writerBlock, block) &&
                     block.Instructions.IndexOf(sourceWriter) >= block.Instructions.IndexOf(isInstance)))
                    continue;
            }
            else if (source.ParameterIndex < 0)
                continue;

            dominance ??= DominatorInfo.ForDominanceQueries(graph);
            // Blocks are scanned by index, because instructions inserted before a row shift the
            // ones after it.
            foreach (var dominated in graph.Blocks.Where(candidate => dominance.Dominates(success, candidate)))
            {
                for (var index = 0; index < dominated.Instructions.Count; index++)
                {
                    var row = dominated.Instructions[index];
                    var isStore = row.OpCode == OpCode.Move && row.Destination is MemoryOperand;
                    // Chooses the first operand to scan, skipping destinations and callees: 0 for
                    // a two-operand store, whose memory destination is a candidate itself, and for
                    // a one-operand Return; 2 for a Call with a local result; 1 for the listed
                    // moves, comparisons and arithmetic with a local destination, and for
                    // CallVoid. -1 marks an unhandled opcode or shape.
                    var firstOperand = row.OpCode switch
                    {
                        OpCode.Move when isStore && row.Operands.Count == 2 => 0,
                        OpCode.Move when row.Destination is LocalVariable or FieldReference => 1,
                        OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess or
                            OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual
                            when row.Destination is LocalVariable => 1,
                        OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.Modulo or
                            OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.And or OpCode.Or or OpCode.Xor
                            when row.Destination is LocalVariable && row.Operands.Count == 3 => 1,
                        OpCode.Not or OpCode.Negate
                            when row.Destination is LocalVariable && row.Operands.Count == 2 => 1,
                        OpCode.SquareRoot or OpCode.Abs
                            when row.Destination is LocalVariable && row.Operands.Count == 3 => 1,
                        OpCode.RotateLeft
                            when row.Destination is LocalVariable && row.Operands.Count == 4 => 1,
                        OpCode.Return when row.Operands.Count == 1 => 0,
                        OpCode.Call when row.Operands is [MethodAnalysisContext, LocalVariable, ..] => 2,
                        OpCode.CallVoid when row.Operands is [MethodAnalysisContext, ..] => 1,
                        _ => -1
                    };

                    // Outside the sole success block, the checked type must
                    // be proven separately for this receiver.
                    if (firstOperand < 0 || row.CarriesASpellableConversion ||
                        !soleSuccessor &&
                        !ReferenceEquals(VirtualCheckedReceiverProof.Find(graph, row, source, writers), type))
                        continue;

                    // Each matching memory operand gets its own cast and owner local.
                    for (var operandIndex = firstOperand; operandIndex < row.Operands.Count; operandIndex++)
                    {
                        // In a store, a rewrite needs a field without a getter for which
                        // ScalarStoreValueMatches accepts operand 1, the stored value.
                        if (row.Operands[operandIndex] is not MemoryOperand
                            {
                                Base: LocalVariable owner,
                                Index: null,
                                Scale: 0,
                                IsRecoveredLane: false,
                                ValueSize: > 0
                            } memory ||
                            !ReferenceEquals(owner, source) ||
                            resolve(type, memory) is not { } read ||
                            isStore && (read.Getter is not null || !ScalarStoreValueMatches(read.Field, row.Operands[1])))
                            continue;

                        var field = read.Field;
                        // A Move into a field reference also needs that field's type to match the
                        // resolved field's type.
                        if (row.OpCode == OpCode.Move && row.Destination is FieldReference stored &&
                            !ValueTypeStackBufferRecovery.SameSnapshotType(stored.Field.FieldType, field.FieldType))
                            continue;

                        // The name includes the row index and the current locals count, which
                        // grows with each added local.
                        var ownerName = $"guarded_owner_{row.Index}_{locals.Count}";
                        var guardedOwner = new LocalVariable(ownerName, new Register(default, ownerName, -1), type);
                        locals.Add(guardedOwner);
                        // Inserting before the row and advancing index keeps index on the row, so
                        // scanning resumes after it.
                        dominated.Instructions.Insert(index++,
                            new Instruction(row.Index, OpCode.CastClass, new object[] { guardedOwner, source, type })
                            {
                                Address = row.Address
                            });

                        // With a getter, the operand is replaced by a new local that receives the
                        // getter's result, called on the cast owner.
                        if (read.Getter is { } getter)
                        {
                            var valueName = $"guarded_getter_{row.Index}_{locals.Count}";
                            var value = new LocalVariable(valueName, new Register(default, valueName, -1), field.FieldType);
                            locals.Add(value);
                            dominated.Instructions.Insert(index++,
                                new Instruction(row.Index, OpCode.Call, new object[] { getter, value, guardedOwner })
                                {
                                    Address = row.Address
                                });
                            row.Operands[operandIndex] = value;
                        }
                        else
                        {
                            // The field reference keeps the memory operand, with Base set to the
                            // owner, as its origin; an addend outside the int range makes the
                            // checked cast throw OverflowException.
                            var origin = memory;
                            origin.Base = guardedOwner;
                            row.Operands[operandIndex] = new FieldReference(
                                field, guardedOwner, checked((int)memory.Addend), null)
                            {
                                Origin = origin,
                                ResolvedAgainst = type,
                                NativeWidth = memory.ValueSize
                            };
                        }

                        row.PreservesReadTiming = true;
                        changed = true;
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Accepts a store only into a field that is neither readonly nor const and has a primitive
    /// scalar type, when the value is a bool or a 0 or 1 literal for a bool field, or a local or
    /// field whose type matches the field type. Example: the int 1 stored into a bool field passes,
    /// while 2 fails.
    /// </summary>
    internal static bool ScalarStoreValueMatches(FieldAnalysisContext field, object? value)
        => (field.Attributes & (FieldAttributes.InitOnly | FieldAttributes.Literal)) == 0 &&
           ScalarWidth(field.FieldType) != 0 &&
           (field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN &&
            value switch
            {
                bool => true,
                int bit => bit is 0 or 1,
                long bit => bit is 0 or 1,
                uint bit => bit <= 1,
                ulong bit => bit <= 1,
                _ => false
            } || value switch
            {
                LocalVariable { Type: { } type } => type,
                FieldReference { Field.FieldType: { } type } => type,
                _ => null
            } is { } storedType && ValueTypeStackBufferRecovery.SameSnapshotType(storedType, field.FieldType));

    /// <summary>
    /// True when the offset fits a non-negative int, the field is declared on the type itself, and
    /// it is the only instance field of that type at that offset.
    /// </summary>
    internal static bool HasUniqueOwnField(TypeAnalysisContext type, FieldAnalysisContext field, long offset)
        => offset is >= 0 and <= int.MaxValue && ReferenceEquals(field.DeclaringType, type) &&
           type.Fields.Where(candidate => !candidate.IsStatic && candidate.Offset == offset).ToArray() is [var declared] &&
           ReferenceEquals(declared, field);

    /// <summary>
    /// A public field is accessible from any non-null scope; any other field only from its exact
    /// declaring type, not from derived or nested types.
    /// </summary>
    internal static bool HasDirectAccess(FieldAnalysisContext field, TypeAnalysisContext? scope)
        => scope is not null && (field.Visibility == FieldAttributes.Public ||
                                 ReferenceEquals(field.DeclaringType, scope));

    /// <summary>
    /// Reports whether an operand takes the address of the local, searching through address-of
    /// values, memory operand bases and indexes, and field reference parents; a bare use of the
    /// local does not count.
    /// </summary>
    private static bool TakesAddress(object? operand, LocalVariable source) => operand switch
    {
        AddressOfOperand { Value: LocalVariable local } => ReferenceEquals(local, source),
        AddressOfOperand { Value: var value } => TakesAddress(value, source),
        MemoryOperand memory => TakesAddress(memory.Base, source) || TakesAddress(memory.Index, source),
        FieldReference { Parent: var parent } => TakesAddress(parent, source),
        _ => false
    };
}
