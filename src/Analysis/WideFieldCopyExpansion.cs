/*
 * Rewrites ISIL move instructions that copy multi-byte value-type data through field references in
 * a method's control-flow graph. Run first calls ObjectFieldZeroRecovery and maps each local to
 * the instruction that last writes it. It then scans every block's two-operand moves: where a
 * field reference really stands for a whole struct, one side is renamed to the whole value;
 * otherwise a wide field-to-field copy may be split into one move per leaf field, and each split
 * is recorded as an Expansion. RevertUnfolded takes that plan later and puts back the original
 * move for NeedsFold expansions whose leaf moves still write their first destination or name
 * unreachable or read-only members. NameWholeValues applies the same renaming without splitting
 * and also breaks a wide value-type return into named leaf moves, and RemoveSelfCopies deletes
 * moves whose two sides are one location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

#nullable disable
namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Keeps no state between calls; the Expansion list returned by Run is the only link between the
/// splitting pass and RevertUnfolded, so a caller must hold on to it until the revert.
/// </summary>
public static class WideFieldCopyExpansion
{
    /// <summary>
    /// A method without a control-flow graph yields an empty plan and nothing is rewritten.
    /// </summary>
    public static List<Expansion> Run(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph is { } graph
            ? Run(graph, method)
            : [];
    }

    /// <summary>
    /// Unlike Run, this pass never plans leaf splits and does not run ObjectFieldZeroRecovery, but
    /// it does rewrite returns of value types read through a field window.
    /// </summary>
    public static void NameWholeValues(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } graph)
            return;

        // Later writers overwrite earlier ones in graph order, so when a local is written several
        // times only its last writer is checked for arithmetic.
        var producedBy = new Dictionary<LocalVariable, Instruction>();
        foreach (var instruction in graph.Instructions)
            if (instruction.Destination is LocalVariable produced)
                producedBy[produced] = instruction;

        foreach (var block in graph.Blocks)
        {
            for (var at = 0; at < block.Instructions.Count; at++)
            {
                var instruction = block.Instructions[at];
                // The leaf moves go in front of the return; adding their count leaves the index on
                // the return, so the loop increment steps past it and the new moves are not
                // rescanned.
                if (instruction.OpCode == OpCode.Return && TryExpandReturn(instruction, method, out var splitMoves))
                {
                    block.Instructions.InsertRange(at, splitMoves);
                    at += splitMoves.Count;
                    continue;
                }

                if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
                    continue;

                // The first rule that matches wins: a whole-value destination, then a whole-value
                // source, then a leading-member source; only the destination rule also removes the
                // component copies that follow.
                if (TryWholeValueDestination(instruction, producedBy, out var whole, out var covered))
                {
                    instruction.Operands[0] = whole;
                    DropSubsumedComponents(block, at, covered, method);
                }
                else if (TryWholeValueSource(instruction) is { } wholeSource)
                    instruction.Operands[1] = wholeSource;
                else if (TryLeadingMemberSource(instruction, producedBy) is { } sourceField)
                    instruction.Operands[1] = sourceField;
            }
        }
    }

    /// <summary>
    /// Handles a return whose single operand reads a value-type local through a byte window. For
    /// example, with a returned struct of two 4-byte leaves (length 8) read at start 4 from a local
    /// whose leaves sit at 4 and 8 with the same widths and types, it emits wide_return_N.first =
    /// read@4 and wide_return_N.second = read@8 and returns wide_return_N instead.
    /// </summary>
    private static bool TryExpandReturn(Instruction instruction, MethodAnalysisContext method, out List<Instruction> moves)
    {
        moves = [];
        // Access must give a known, non-negative start and a positive length; any other shape
        // leaves the return untouched.
        if (instruction.Operands is not [FieldReference { Local: { Type: { IsValueType: true } } read } access]
            || access.Access is not ({ } start, > 0 and var length) || start < 0)
            return false;

        // The field's resolved type and the root field's declaring type must both match the
        // local's type, and reading this inside a value-type method is refused.
        if (method.ReturnType is not { IsValueType: true } returned
            || access.ResolvedAgainst is { } holder && !ValueTypeStackBufferRecovery.SameSnapshotType(holder, read.Type)
            || !ValueTypeStackBufferRecovery.SameSnapshotType(access.Root.Field.DeclaringType, read.Type)
            || read.IsThis && (method.DeclaringType?.IsValueType ?? false))
            return false;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        // The returned type must flatten to exactly the window length, and the window must fit
        // inside the read local: start may be at most readSize - returnedSize.
        if (!TryReturnLeaves(returned, pointerSize, 0, out var returnedSize, out var returnedLeaves)
            || returnedSize != length || !TryReturnLeaves(read.Type, pointerSize, 0, out var readSize, out var readLeaves)
            || start > readSize - returnedSize)
            return false;

        var pairs = new List<(IReadOnlyList<FieldAnalysisContext>, IReadOnlyList<FieldAnalysisContext>, int, int)>();
        var coveredBytes = 0;
        foreach (var leaf in returnedLeaves)
        {
            // Leaves from TryReturnLeaves have distinct offsets because overlaps are rejected, so
            // at most one source leaf can start at the matching byte.
            var match = readLeaves.SingleOrDefault(candidate => candidate.At == start + coveredBytes);
            // Each returned leaf must start exactly where the previous one ended, so padding gaps
            // reject the return, and the paired source leaf must have the same width and leaf
            // type.
            if (leaf.At != coveredBytes || match == null || match.Width != leaf.Width
                || !ValueTypeStackBufferRecovery.SameSnapshotType(leaf.Path[^1].FieldType, match.Path[^1].FieldType)
                || !CanBeNamed(leaf.Path, method) || !CanBeNamed(match.Path, method) || !CanBeAssigned(leaf.Path, method))
                return false;

            pairs.Add((leaf.Path, match.Path, coveredBytes, leaf.Width));
            coveredBytes += leaf.Width;
        }

        // A trailing gap after the last returned leaf leaves coveredBytes short of the window and
        // rejects the return.
        if (coveredBytes != length)
            return false;

        // A single-leaf return is already named by the store it comes from.
        if (pairs.Count < 2)
            return false;

        // The suffix is the local count taken before either new local is added, and the new local
        // is backed by a register bearing the same name.
        var whole = $"wide_return_{method.Locals.Count}";
        var source = new LocalVariable(whole, new Register(null, whole, -1), returned);
        LocalVariable proof = null;

        // When every source leaf shares a leading value-type prefix at offset 0, read that prefix once into
        // its own local and copy the leaves from it.
        var prefix = pairs[0].Item2.Take(pairs[0].Item2.Count - 1).ToArray();
        // The prefix is every field above the first source leaf; it qualifies only if each of its
        // fields sits at offset 0, is a value type with a fixed layout, and every source path is
        // that prefix plus exactly one leaf.
        if (start == 0 && prefix.Length > 0 && prefix.All(field => field.Offset == 0 && field.FieldType.IsValueType && !GenericFieldLayout.NeedsComputedLayout(field.DeclaringType))
            && !GenericFieldLayout.NeedsComputedLayout(prefix[^1].FieldType)
            && pairs.All(pair => pair.Item2.Count == prefix.Length + 1 && pair.Item2.Take(prefix.Length).SequenceEqual(prefix)))
        {
            // The prefix's innermost type becomes the type of the intermediate local, so each leaf
            // can then be read from it at that leaf's own field offset.
            proof = new LocalVariable($"{whole}_source", new Register(null, $"{whole}_source", -1), prefix[^1].FieldType);
            // This read of the prefix goes first in moves, ahead of all leaf copies that depend on
            // it.
            moves.Add(new Instruction(instruction.Index, OpCode.Move, [proof, Build(prefix, read, start)]));
            method.Locals.Add(proof);
        }

        // Destination leaves are built on the new local at their offset in the returned value;
        // source leaves sit at start plus that same offset in the read local.
        foreach (var (to, from, at, width) in pairs)
        {
            var destination = Build(to, source, at);
            destination.NativeWidth = width;
            var source2 = proof is null
                ? Build(from, read, start + at)
                : new FieldReference(from[^1], proof, from[^1].Offset);
            // Both sides carry the leaf width so later stages copy exactly that many bytes.
            source2.NativeWidth = width;
            moves.Add(new Instruction(instruction.Index, OpCode.Move, [destination, source2]));
        }

        // The return now yields the new local, which the inserted moves fill leaf by leaf before
        // it.
        method.Locals.Add(source);
        instruction.Operands[0] = source;
        return true;
    }

    // Flattens a value type into its primitive leaves in offset order — fails on anything it cannot prove
    // (a reference field, a field it cannot size, or an overlap).
    private static bool TryReturnLeaves(TypeAnalysisContext type, int pointerSize, int depth, out int size, out List<ReturnLeaf> leaves)
    {
        // Depth beyond 12 fails, which bounds the recursion through nested structs; enums and
        // types whose inline size cannot be computed fail as well.
        leaves = [];
        size = 0;
        if (depth > 12 || !type.IsValueType || type.IsEnumType
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointerSize, 0, false, out size, out _))
            return false;

        var fields = new List<(FieldAnalysisContext Field, int Offset, int Size)>();
        // Generic instances whose layout must be computed take offsets and sizes from the computed
        // placements, with each definition field made concrete for the instance's arguments; a
        // computed layout with WidthsAreStoodIn set is refused.
        if (GenericFieldLayout.NeedsComputedLayout(type))
        {
            if (type is not GenericInstanceTypeAnalysisContext instance
                || GenericFieldLayout.Get(type) is not { WidthsAreStoodIn: false } computed)
                return false;

            foreach (var placement in computed.Fields)
                fields.Add((placement.DefinitionField.MakeConcreteGenericField(instance.GenericArguments), placement.Offset, placement.Size));
        }
        else
        {
            // Only instance fields count, and any field whose inline size is unknown fails the
            // whole type.
            foreach (var field in type.Fields.Where(field => !field.IsStatic))
            {
                if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, pointerSize, 0, false, out var fieldSize, out _))
                    return false;

                fields.Add((field, field.Offset, fieldSize));
            }
        }

        var covered = 0;
        foreach (var (field, offset, fieldSize) in fields.OrderBy(field => field.Offset))
        {
            // In offset order, a field starting before the bytes already covered is an overlap;
            // zero-size fields, fields running past the type's size and reference-type fields also
            // fail.
            if (offset < covered || fieldSize <= 0 || offset > size - fieldSize || !field.FieldType.IsValueType)
                return false;

            covered = offset + fieldSize;
            // Boolean through R8 in the IL2CPP type enum are the primitive leaves; any other
            // value-type field is flattened recursively.
            if (field.FieldType.Type is >= Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN and <= Il2CppTypeEnum.IL2CPP_TYPE_R8)
            {
                leaves.Add(new ReturnLeaf([field], offset, fieldSize));
                continue;
            }

            // A nested struct must flatten to exactly the size its field occupies, and its leaves
            // get the field prepended to their path and its offset added to their position.
            if (!TryReturnLeaves(field.FieldType, pointerSize, depth + 1, out var nestedSize, out var nested) || nestedSize != fieldSize)
                return false;

            foreach (var leaf in nested)
                leaves.Add(leaf with { Path = [field, .. leaf.Path], At = offset + leaf.At });
        }

        // A value type with no instance fields has no leaves and is treated as a failure.
        return leaves.Count > 0;
    }

    /// <summary>
    /// Matches a move of a value-type local into a field reference that in fact addresses the whole
    /// destination value, returning the whole operand to write and the byte range it covers.
    /// </summary>
    private static bool TryWholeValueDestination(Instruction instruction, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out object whole, out Covered covered)
    {
        whole = null;
        covered = default;

        if (instruction.Operands[0] is not FieldReference destination
            || instruction.Operands[1] is not LocalVariable source || source.Type is not { IsValueType: true } sourceType)
            return false;

        // A local produced by arithmetic is left alone, so computed scalars are never promoted to
        // whole-struct writes.
        if (definitions.TryGetValue(source, out var sourceWrite) && IsArithmetic(sourceWrite.OpCode))
            return false;

        // A root reference at offset 0 on a local whose type has the source's full name is a write
        // of that entire local.
        if (destination is { Parent: null, Offset: 0 } root && root.Local is { Type: { } rootType } && rootType.FullName == sourceType.FullName)
        {
            whole = root.Local;
            covered = new Covered(root.Local, source, 0, sourceType);
            return true;
        }

        // The leading field of a parent whose type is the source's: the write covers the whole parent.
        if (destination.Parent is { Field.FieldType: { } holder } && holder.FullName == sourceType.FullName
            && IsLeadingFieldOf(destination.Field, holder) && destination.Local is { } parent)
        {
            // The parent reference replaces the leading-field reference; Covered starts at the
            // field's offset in the parent's local.
            whole = destination.Parent;
            covered = new Covered(parent, source, destination.Offset, sourceType);
            return true;
        }

        return false;
    }

    private static bool IsLeadingFieldOf(FieldAnalysisContext field, TypeAnalysisContext type)
    {
        // The match is by field name against whichever field MetadataResolver places at offset 0
        // of the type.
        var leading = MetadataResolver.FindFieldAtOffset(type, 0);
        return leading is not null && leading.Name == field.Name;
    }

    /// <summary>
    /// Matches a move into a non-enum value-type local whose source is the leading field of a value
    /// of that same type, and returns the whole local or parent reference to read instead.
    /// </summary>
    private static object TryWholeValueSource(Instruction instruction)
    {
        if (instruction.Operands[0] is not LocalVariable { Type: { IsValueType: true, IsEnumType: false } returnType }
            || instruction.Operands[1] is not FieldReference source)
            return null;

        if (source is { Parent: null, Local: { Type: { } local } } && local.FullName == returnType.FullName
            && IsLeadingFieldOf(source.Field, local))
            return source.Local;

        return source.Parent is { Field.FieldType: { } holder } && holder.FullName == returnType.FullName
               && IsLeadingFieldOf(source.Field, holder)
            ? source.Parent
            : null;
    }

    /// <summary>
    /// For a store of a struct local into a field whose type equals the type of that struct's field
    /// at offset 0, it returns an explicit read of that leading field, e.g. an int-typed field
    /// receiving a local whose first instance field is an int.
    /// </summary>
    private static FieldReference TryLeadingMemberSource(Instruction instruction, IReadOnlyDictionary<LocalVariable,Instruction> definitions)
    {
        if (instruction.Operands[0] is not FieldReference { Field.FieldType: { } expectedType }
            || instruction.Operands[1] is not LocalVariable source
            || source.Type is not { IsValueType: true, IsEnumType: false } sourceType
            || sourceType.FullName == expectedType.FullName
            || MetadataResolver.FindFieldAtOffset(sourceType, 0) is not { IsStatic: false } leading || leading.FieldType.FullName != expectedType.FullName)
            return null;

        // Values produced by arithmetic are excluded here as in the destination rule.
        if (definitions.TryGetValue(source, out var expression) && IsArithmetic(expression.OpCode))
            return null;

        // The new reference reads the leading field of the source local at offset 0.
        return new FieldReference(leading, source, 0);
    }

    // Removes the component copies that directly follow a whole-value write and only repeat bytes it already wrote.
    private static void DropSubsumedComponents(Block block, int index, Covered covered, MethodAnalysisContext method)
    {
        // Only the moves directly after the whole-value write are examined, and the scan stops at
        // the first one that does not match.
        if (covered.Base is null)
            return;

        // The estimated struct size bounds which store offsets count as already written.
        var valueSize = MetadataResolver.EstimateStructSize(covered.Type, method.AppContext.Binary.PointerSizeBytes);
        while (index + 1 < block.Instructions.Count)
        {
            var next = block.Instructions[index + 1];
            // A following copy is dropped only if it stores into Base and loads from Source at the
            // same relative position: with Start 16 and a size of 8, a store at 20 loading from 4
            // is removed, while a store at 24 ends the scan.
            if (next.OpCode == OpCode.Move && next.Operands.Count == 2
                && next.Operands[0] is FieldReference { Origin: { } at } storeField
                && next.Operands[1] is FieldReference { Origin: { } from } loadField
                && ReferenceEquals(storeField.Local, covered.Base) && ReferenceEquals(loadField.Local, covered.Source)
                && at.Addend >= covered.Start && (at.Addend - covered.Start) < valueSize
                && at.Addend - covered.Start == from.Addend)
            {
                block.Instructions.RemoveAt(index + 1);
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Instructions with these opcodes produce computed values rather than copies of a struct, so
    /// their destinations never count as whole values.
    /// </summary>
    private static bool IsArithmetic(OpCode opCode) => opCode is (OpCode.Add or OpCode.Sub or OpCode.Mul or OpCode.Div
        or OpCode.Mod or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Neg or OpCode.Not or OpCode.Shl or OpCode.Shr);

    public static List<Expansion> Run(ISILControlFlowGraph graph, MethodAnalysisContext method)
    {
        // Object field zero recovery runs on the graph before any copies here are renamed or
        // split.
        ObjectFieldZeroRecovery.Run(graph, method);

        var plan = new List<Expansion>();

        var producedBy = new Dictionary<LocalVariable, Instruction>();
        foreach (var instruction in graph.Instructions)
            if (instruction.Destination is LocalVariable produced)
                producedBy[produced] = instruction;

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];
                if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
                    continue;

                if (TryWholeValueDestination(instruction, producedBy, out var whole, out var covered))
                {
                    instruction.Operands[0] = whole;
                    DropSubsumedComponents(block, index, covered, method);
                    continue;
                }

                if (TryWholeValueSource(instruction) is { } wholeSource)
                {
                    instruction.Operands[1] = wholeSource;
                    continue;
                }

                if (TryLeadingMemberSource(instruction, producedBy) is { } sourceField)
                    instruction.Operands[1] = sourceField;
                else if (instruction.Operands[0] is FieldReference destination
                    && instruction.Operands[1] is FieldReference source
                    && TryPlan(destination, source, method, out var pairs, out var needsFold))
                {
                    var created = new List<Instruction>(pairs.Count);
                    var destinations = new List<object>(pairs.Count);
                    foreach (var (to, from) in pairs)
                    {
                        // The leaf moves reuse the original's index and address, so they map to
                        // the same native location.
                        var move = new Instruction(instruction.Index, OpCode.Move, [to, from]) { Address = instruction.Address };
                        created.Add(move);
                        destinations.Add(to);
                    }

                    // The original is taken out of the block but kept in the Expansion, so
                    // RevertUnfolded can insert it again.
                    block.Instructions.RemoveAt(index);
                    block.Instructions.InsertRange(index, created);
                    // Moving the index to the last new move means the following iteration starts
                    // after the expansion and does not scan it.
                    index += created.Count - 1;
                    plan.Add(new(block, instruction, created, destinations, method, needsFold));
                }
            }
        }

        return plan;
    }

    /// <summary>
    /// Records one split copy; Destinations[i] is the destination object Created[i] had when built,
    /// which lets RevertUnfolded tell whether a later pass replaced it.
    /// </summary>
    public sealed class Expansion
    {
        public readonly Block Block;
        public readonly Instruction Original;
        public readonly List<Instruction> Created;
        public readonly List<object> Destinations;
        public readonly MethodAnalysisContext Method;
        public readonly bool NeedsFold;

        public Expansion(Block block, Instruction original, List<Instruction> created, List<object> destinations, MethodAnalysisContext method, bool needsFold)
        {
            Block = block;
            Original = original;
            Created = created;
            Destinations = destinations;
            Method = method;
            NeedsFold = needsFold;
        }
    }

    /// <summary>
    /// Path runs from the outermost field down to the primitive leaf; At is the leaf's byte offset
    /// in the flattened type and Width its size in bytes.
    /// </summary>
    private sealed record ReturnLeaf(IReadOnlyList<FieldAnalysisContext> Path, int At, int Width);

    /// <summary>
    /// Base is the local that received the whole-value write, Source the local copied from, Start
    /// the write's byte offset within Base, and Type the value type written.
    /// </summary>
    private readonly record struct Covered(LocalVariable Base, LocalVariable Source, int Start, TypeAnalysisContext Type);

    /// <summary>
    /// A method without a control-flow graph is left unchanged.
    /// </summary>
    public static void RemoveSelfCopies(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is { } graph)
            RemoveSelfCopies(graph);
    }

    /// <summary>
    /// Turns every move between identical locations into a nop and removes the nops.
    /// </summary>
    internal static void RemoveSelfCopies(ISILControlFlowGraph graph)
    {
        // Two field references count as the same location when they share a non-null local object
        // and an offset, whatever fields they name; locals must be the same object.
        var modified = false;
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2
                && instruction.Operands is [var destination, var source]
                && destination switch
                {
                    FieldReference holder when source is FieldReference read => holder.Local != null && ReferenceEquals(holder.Local, read.Local) && holder.Offset == read.Offset,
                    LocalVariable local when source is LocalVariable read => ReferenceEquals(local, read),
                    _ => false
                })
            {
                instruction.OpCode = OpCode.Nop;
                instruction.Operands = [];
                modified = true;
            }
        }

        // Nops are removed only when at least one move was cleared.
        if (modified)
            graph.RemoveNops();
    }

    /// <summary>
    /// Returns true when at least one expansion was folded back into its original move.
    /// </summary>
    public static bool RevertUnfolded(List<Expansion> plan)
    {
        var any = false;
        foreach (var expansion in plan)
        {
            if (!expansion.NeedsFold)
                continue;

            var block = expansion.Block.Instructions;
            var at = -1;
            var readBack = 0;
            for (var i = 0; i < expansion.Created.Count; i++)
            {
                var move = expansion.Created[i];
                // Moves that other passes already removed from the block are ignored.
                if (block.IndexOf(move) < 0)
                    continue;

                // A move counts as unfolded when its destination is still the object it was
                // created with, or when it names a member that cannot be reached or assigned here;
                // the earliest such index is kept as the spot for reinsertion.
                if ((move.Operands.Count > 0 ? move.Operands[0] : null) == expansion.Destinations[i] || NamesSomethingIllegal(move, expansion.Method))
                {
                    readBack++;
                    at = at < 0 || block.IndexOf(move) < at ? block.IndexOf(move) : at;
                }
            }

            if (readBack == 0)
                continue;

            // Moves whose destination was replaced by a legal one, and that are still moves, stay
            // in the block; all others created by the expansion are removed.
            for (var i = 0; i < expansion.Created.Count; i++)
            {
                var move = expansion.Created[i];
                if (move.OpCode != OpCode.Move || move.Operands.Count == 0 || move.Operands[0] == expansion.Destinations[i] || NamesSomethingIllegal(move, expansion.Method))
                    block.Remove(move);
            }

            // The index is clamped because the removals above can shorten the block below it.
            block.Insert(Math.Min(at, block.Count), expansion.Original);
            any = true;

            if (LayoutProbe.Enabled && expansion.Original.Operands[0] is FieldReference { Origin: { } origin } missing)
                Reject(expansion.Method, missing, origin, "revertedUnfolded");
        }

        return any;
    }

    /// <summary>
    /// Produces one (destination, source) pair per leaf when both sides of a copy break into leaves
    /// of matching offset and width; needsFold marks splits that RevertUnfolded may undo.
    /// </summary>
    private static bool TryPlan(FieldReference destination, FieldReference source, MethodAnalysisContext method, out List<(object, object)> pairs, out bool needsFold)
    {
        pairs = null;
        needsFold = false;
        // Both sides need a memory origin and a resolved type, since leaf search works from the
        // origin's addend and value size.
        if (destination is not { Origin: { } toOrigin } || source is not { Origin: { } fromOrigin }
            || destination.ResolvedAgainst is not { } toType || source.ResolvedAgainst is not { } fromType)
            return false;

        if (toOrigin.ValueSize <= 0 || toOrigin.ValueSize != fromOrigin.ValueSize)
            return false;

        // A copy reading this inside a value-type method is never split.
        if (source.Local is { IsThis: true } && (method.DeclaringType?.IsValueType ?? false))
            return false;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        // If the named destination field alone is at least as wide as the copy, there is nothing
        // to split.
        if (MetadataResolver.EstimateFieldSize(destination.Field, pointerSize) >= toOrigin.ValueSize)
            return false;

        var hasTo = TryCover(toType, toOrigin, method, out var toLeaves);
        var hasFrom = TryCover(fromType, fromOrigin, method, out var fromLeaves);

        // Fold is needed when the destination is covered and either side is a value type at addend
        // 0, i.e. the copy spans a value from its start.
        var needsFoldFluff = hasTo
            && (IsWholeValue(toType, toOrigin, toLeaves, pointerSize) || IsWholeValue(fromType, fromOrigin, fromLeaves, pointerSize));

        // Unequal leaf counts can still succeed when one side is a single leaf of the other side's
        // whole type, giving a single move.
        if (hasTo && hasFrom && toLeaves.Count != fromLeaves.Count
            && TryPairWholeValue(destination, source, toType, fromType, toOrigin, fromOrigin, toLeaves, fromLeaves, pointerSize, out var pair))
        {
            pairs = [pair];
            return true;
        }

        if (!hasTo || !hasFrom || toLeaves.Count < 2 || toLeaves.Count != fromLeaves.Count)
        {
            // The reason string is only recorded when LayoutProbe is enabled.
            Reject(method, destination, toOrigin, !hasTo ? "noDestinationCover" : !hasFrom ? "noSourceCover" : toLeaves.Count < 2 ? "singleLeaf" : "leafCountDiffers");
            return false;
        }

        needsFold = needsFoldFluff;
        // When the destination leaves' sizes add up exactly to the copy size, every destination
        // leaf gets its field size as native width.
        var window = toLeaves.Sum(leaf => MetadataResolver.EstimateFieldSize(leaf.Path[^1], pointerSize)) == toOrigin.ValueSize;
        pairs = new(toLeaves.Count);
        for (var index = 0; index < toLeaves.Count; index++)
        {
            var (toAt, toPath) = toLeaves[index];
            var (fromAt, fromPath) = fromLeaves[index];

            // A leaf that cannot be named or assigned here does not stop the split; it only marks
            // the expansion for possible revert.
            if (!CanBeNamed(toPath, method) || !CanBeNamed(fromPath, method) || !CanBeAssigned(toPath, method))
            {
                needsFold = true;
            }

            // Any pair with differing offsets or leaf sizes rejects the whole split, not just that
            // leaf.
            if (toAt != fromAt || MetadataResolver.EstimateFieldSize(toPath[^1], pointerSize) != MetadataResolver.EstimateFieldSize(fromPath[^1], pointerSize))
            {
                Reject(method, destination, toOrigin, "shapeDiffers");
                return false;
            }

            var leaf = Build(toPath, destination.Local, toOrigin.Addend + toAt);
            if (window)
                leaf.NativeWidth = MetadataResolver.EstimateFieldSize(toPath[^1], pointerSize);

            pairs.Add((leaf, Build(fromPath, source.Local, fromOrigin.Addend + fromAt)));
        }

        return true;
    }

    /// <summary>
    /// Walks the copied bytes from position 0, taking a leaf path where one starts at Addend plus
    /// position and fits the remaining bytes, and stepping a byte at a time over gaps. With
    /// ValueSize 12 and 4-byte fields found at Addend and Addend+8, leaves land at 0 and 8 and
    /// positions 4 to 7 are stepped over.
    /// </summary>
    private static bool TryCover(TypeAnalysisContext type, MemoryOperand memory, MethodAnalysisContext method, out List<(int At, IReadOnlyList<FieldAnalysisContext> Path)> leaves)
    {
        leaves = [];
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var position = 0;
        while (position < memory.ValueSize)
        {
            if (MetadataResolver.TryFindLeafFieldPath(type, memory.Addend + position, memory.ValueSize - position, method, out var path) && path.Count != 0
                && MetadataResolver.EstimateFieldSize(path[^1], pointerSize) is var size and > 0)
            {
                // A leaf found inside the window but running past its end fails the cover instead
                // of being truncated.
                if (position + size > memory.ValueSize)
                    return false;

                leaves.Add((position, path));
                position += size;
                continue;
            }

            position++;
        }

        // A cover must have a leaf at position 0; a window that starts in padding fails.
        return leaves.Count > 0 && leaves[0].At == 0;
    }

    // One side is a single leaf whose type is the whole value of the other side: copy the value whole.
    private static bool TryPairWholeValue(
        FieldReference destination,
        FieldReference source,
        TypeAnalysisContext toType,
        TypeAnalysisContext fromType,
        MemoryOperand toOrigin,
        MemoryOperand fromOrigin,
        List<(int At, IReadOnlyList<FieldAnalysisContext> Path)> toLeaves,
        List<(int At, IReadOnlyList<FieldAnalysisContext> Path)> fromLeaves,
        int pointerSize,
        out (object, object) pair)
    {
        // The first branch copies a single source leaf into the whole destination local; the
        // second copies the whole source local into a single destination leaf.
        pair = default;

        if (fromLeaves is [var (at, path)] && toLeaves.Count > 1 && WholeOf(path, toType, toOrigin, pointerSize) && destination.Local is { } wide)
        {
            pair = (wide, Build(path, source.Local, fromOrigin.Addend + at));
            return true;
        }

        if (toLeaves is [var (leafAt, leafPath)] && fromLeaves.Count > 1 && WholeOf(leafPath, fromType, fromOrigin, pointerSize) && source.Local is { } read)
        {
            pair = (Build(leafPath, destination.Local, toOrigin.Addend + leafAt), read);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The other side must start at addend 0, be a non-enum value type of the leaf's field type,
    /// and its estimated struct size must fit inside that side's window.
    /// </summary>
    private static bool WholeOf(IReadOnlyList<FieldAnalysisContext> path, TypeAnalysisContext other, MemoryOperand otherSide, int pointerSize)
        => otherSide is { Addend: 0 } && other.IsValueType && !other.IsEnumType && SameType(path[^1].FieldType, other)
           && MetadataResolver.EstimateStructSize(other, pointerSize) <= otherSide.ValueSize;

    /// <summary>
    /// Types match by identity or, failing that, by full name.
    /// </summary>
    private static bool SameType(TypeAnalysisContext left, TypeAnalysisContext right)
        => ReferenceEquals(left, right) || left.FullName == right.FullName;

    /// <summary>
    /// Holds for a value type read from addend 0 that produced at least one leaf.
    /// </summary>
    private static bool IsWholeValue(TypeAnalysisContext type, MemoryOperand memory, List<(int At, IReadOnlyList<FieldAnalysisContext> Path)> leaves, int pointerSize)
        => type.IsValueType && memory is { Addend: 0 } && leaves.Count > 0;

    private static void Reject(MethodAnalysisContext method, FieldReference destination, MemoryOperand origin, string reason)
    {
        // Diagnostic notes are recorded only when LayoutProbe is enabled; missing names are
        // written as a dash.
        if (!LayoutProbe.Enabled)
            return;

        LayoutProbe.RecordNote("wfce", reason, destination.ResolvedAgainst?.Name ?? "-", destination.Field.Name ?? "-", origin.ValueSize.ToString(), origin.Addend.ToString(), method.DeclaringType?.Name ?? "-", method.Name ?? "-");
    }

    // True when any field reference in the instruction names a member that cannot be reached from here,
    // or assigns a read-only field outside its own constructor.
    private static bool NamesSomethingIllegal(Instruction instruction, MethodAnalysisContext method)
    {
        // Every operand's chain is walked from the leaf reference up through each parent; a parent
        // field declared outside the method's assembly counts as unreachable.
        foreach (var operand in instruction.Operands)
        {
            if (operand is not FieldReference head)
                continue;

            for (var field = head; field != null; field = field.Parent)
            {
                if (!AddressExpressionRecovery.IsVisibleFrom(field.Field, method)
                    || field.Parent is { } holder && holder.Field.DeclaringType.DeclaringAssembly != method.DeclaringType?.DeclaringAssembly)
                    return true;
            }

            // Only the destination operand is checked for read-only fields; a constructor or
            // static constructor of the field's own declaring type may still assign it.
            if (ReferenceEquals(operand, instruction.Operands[0]) && head.Field.Attributes.HasFlag(FieldAttributes.InitOnly)
                && !(method.Name is ".ctor" or ".cctor" && method.DeclaringType == head.Field.DeclaringType))
                return true;
        }

        return false;
    }

    private static bool CanBeNamed(IReadOnlyList<FieldAnalysisContext> path, MethodAnalysisContext method)
    {
        // Each field must be visible from the method, and every field above the leaf must be
        // declared in the method's own assembly.
        for (var index = 0; index < path.Count; index++)
        {
            if (!AddressExpressionRecovery.IsVisibleFrom(path[index], method))
                return false;

            if (index < path.Count - 1 && path[index].DeclaringType.DeclaringAssembly != method.DeclaringType?.DeclaringAssembly)
                return false;
        }

        return true;
    }

    private static bool CanBeAssigned(IReadOnlyList<FieldAnalysisContext> path, MethodAnalysisContext method)
    {
        // A read-only leaf field can only be assigned from a constructor or static constructor of
        // its declaring type.
        var leaf = path[^1];
        if (!leaf.Attributes.HasFlag(FieldAttributes.InitOnly))
            return true;

        return method.Name is ".ctor" or ".cctor" && method.DeclaringType == leaf.DeclaringType;
    }

    private static FieldReference Build(IReadOnlyList<FieldAnalysisContext> path, LocalVariable local, long offset)
    {
        // Each segment wraps the previous one as its parent, so the returned reference is the leaf
        // and its parent chain leads back to the outermost field; every link shares the same local
        // and offset, cast to int.
        FieldReference parent = null;
        foreach (var segment in path)
            parent = new FieldReference(segment, local, (int)offset, parent);

        return parent;
    }

}
