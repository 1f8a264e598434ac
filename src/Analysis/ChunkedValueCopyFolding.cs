/*
 * Collapses runs of move instructions that copy a value piece by piece between fields of locals
 * into a single move of the whole value. Each block is scanned for a chunk move whose operands are
 * field references on local bases. Later moves on the same anchors, or raw memory moves on the
 * same base local, join the run while only nops and pure writes to locals sit between them.
 * TryFold sorts the run by destination offset, grows a contiguous extent with a constant
 * source-to-destination shift, and keeps the largest extent that both ends can name as one value
 * of one type. The chunks in that extent, plus recovered lane moves right after it, become nops,
 * and the last chunk's instruction is rewritten as the whole-value move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static class ChunkedValueCopyFolding
{
    /// <summary>
    /// Returns false without changes when the method has no control flow graph; otherwise the
    /// method's parameter names are passed on so that IsStorable can refuse to overwrite a
    /// parameter local as a whole.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph is { } graph && Run(graph, method, method.Parameters.Select(parameter => parameter.ParameterName));
    }

    /// <summary>
    /// Blocks are processed independently and the result is true if any block changed; a null name
    /// list protects no local as a parameter.
    /// </summary>
    public static bool Run(ISILControlFlowGraph graph, MethodAnalysisContext method, IEnumerable<string>? parameterNames = null)
    {
        var parameters = new HashSet<string>(parameterNames ?? Array.Empty<string>());
        var changed = false;

        foreach (var block in graph.Blocks)
            changed |= RunOnBlock(block, method, parameters);

        return changed;
    }

    private static bool RunOnBlock(Block block, MethodAnalysisContext method, HashSet<string> parameters)
    {
        var instructions = block.Instructions;
        var changed = false;

        // When a fold fails, the loop simply advances, so the next chunk in the same run can still
        // start a run of its own.
        for (var first = 0; first < instructions.Count; first++)
        {
            if (!TryReadChunk(instructions[first], out var destination, out var source, out var initial))
                continue;

            var run = new List<Chunk> { new(first, instructions[first], initial.To, initial.From, initial.Width) };

            for (var index = first + 1; index < instructions.Count; index++)
            {
                var next = instructions[index];
                // Chunks join when they name the same local, type and base as the first chunk, and
                // a move using a raw memory operand on the same base joins as an unnamed chunk.
                // Nops and pure writes to locals are skipped, and any other instruction ends the
                // run.
                if (TryReadChunk(next, out var nextDestination, out var nextSource, out var chunk)
                    && SameAnchor(nextDestination, destination) && SameAnchor(nextSource, source))
                    run.Add(new Chunk(index, next, chunk.To, chunk.From, chunk.Width));
                else if (TryReadUnnamedChunk(next, destination, source, out chunk))
                    run.Add(new Chunk(index, next, chunk.To, chunk.From, chunk.Width, false));
                else if (next.OpCode == OpCode.Nop || (IsPure(next.OpCode) && next.Destination is LocalVariable))
                    continue;
                else
                    break;
            }

            // At least two chunks are needed. Setting first to the folded instruction's index
            // makes the scan resume right after the new move.
            if (run.Count >= 2 && TryFold(instructions, run, destination, source, method, parameters, out var foldedThrough))
            {
                Note(method, "folded", destination, run.Count, 0);
                changed = true;
                first = foldedThrough;
            }
        }

        return changed;
    }

    /// <summary>
    /// Records a diagnostic only when LayoutProbe is enabled; missing type or method names are
    /// written as "-".
    /// </summary>
    private static void Note(MethodAnalysisContext method, string reason, Anchor anchor, int length, int covered)
    {
        if (!LayoutProbe.Enabled) return;
        LayoutProbe.RecordNote("chunkfold", reason, anchor.Type.Name ?? "-", length.ToString(),
            covered.ToString(), method.DeclaringType?.Name ?? "-", method.Name ?? "-");
    }

    /// <summary>
    /// Types compare by full name, while locals compare by reference; the == on the object-typed
    /// Base is also a reference comparison.
    /// </summary>
    private static bool SameAnchor(Anchor a, Anchor b)
        => ReferenceEquals(a.Local, b.Local) && a.Type.FullName == b.Type.FullName && a.Base == b.Base;

    private static bool TryFold(List<Instruction> instructions, List<Chunk> run, Anchor destination, Anchor source,
        MethodAnalysisContext method, HashSet<string> parameters, out int foldedThrough)
    {
        foldedThrough = -1;
        // Sorting by destination offset lets the extent grow left to right: chunks at To 0 and To
        // 8, each 8 wide, with From 16 and 24 share shift 16 and give covered 8 and then 16.
        var ordered = run.OrderBy(chunk => chunk.To).ToList();
        var anchor = ordered[0];
        var shift = anchor.From - anchor.To;
        var covered = 0;
        var tile = -1;
        object? storable = null;
        object? loadable = null;

        for (var index = 0; index < ordered.Count; index++)
        {
            var chunk = ordered[index];
            // Every chunk must keep the anchor's shift between source and destination offsets; the
            // first mismatch ends the extent.
            if (chunk.From - chunk.To != shift) break;
            // A chunk reaching past the covered end must start exactly there, so a gap ends the
            // scan; a chunk lying wholly inside the covered range adds nothing and is accepted
            // only if it was read as named.
            if (chunk.To + chunk.Width > anchor.To + covered)
            {
                if (chunk.To != anchor.To + covered) break;
                covered += chunk.Width;
            }
            else if (!chunk.Named) break;

            // A copy within one local whose windows overlap cannot be moved as a whole value, so skip this
            // extent but keep searching larger ones instead of bailing.
            if (ReferenceEquals(destination.Local, source.Local) && shift > -covered && shift < covered) continue;
            // Both ends are resolved at the anchor chunk's offsets with the current width. When
            // they give the same type, the destination may be written and the source read, the
            // extent is remembered, so tile ends at the largest extent that passed.
            if (!TryLocate(destination, anchor.To, covered, method, assigning: true, out var destinationOperand, out var destinationType)
                || !TryLocate(source, anchor.From, covered, method, assigning: false, out var sourceOperand, out var sourceType)
                || destinationType.FullName != sourceType.FullName
                || !IsStorable(destinationOperand, parameters)
                || !IsLoadable(sourceOperand, sourceType, method))
                continue;

            tile = index;
            storable = destinationOperand;
            loadable = sourceOperand;
        }

        // A tile of 0 would cover only the lowest chunk, which is no fold, so at least two sorted
        // chunks must be consumed.
        if (tile < 1)
        {
            Note(method, "noTile", destination, run.Count, covered);
            return false;
        }

        // Chunks past tile are left as they are. first and last are instruction positions, not
        // sorted positions, and bound the region the whole move replaces.
        var consumed = ordered.Take(tile + 1).ToList();
        var first = consumed.Min(chunk => chunk.Index);
        var last = consumed.Max(chunk => chunk.Index);
        if (!IsRegionUndisturbed(instructions, first, last, consumed, destination.Local, source.Local))
            return false;

        // Recovered lane moves that directly follow and repeat part of a folded chunk at the same address are cleared too.
        for (var index = last + 1; index < instructions.Count; index++)
        {
            // Nops are skipped; the first instruction that does not repeat part of some consumed
            // chunk at the same address ends the clearing.
            var lane = instructions[index];
            if (lane.OpCode == OpCode.Nop) continue;
            if (!consumed.Any(tile => IsCoveredLane(lane, tile.Instruction))) break;
            lane.OpCode = OpCode.Nop;
            lane.Operands = new();
        }

        foreach (var chunk in consumed)
        {
            // The last chunk's instruction is kept so it can hold the folded move.
            if (chunk.Index == last) continue;
            chunk.Instruction.OpCode = OpCode.Nop;
            chunk.Instruction.Operands = new();
        }

        // The whole-value move is placed where the last chunk was, after every instruction in
        // between, none of which the region check allowed to touch the destination local.
        var fold = instructions[last];
        fold.OpCode = OpCode.Move;
        fold.Operands = new() { storable!, loadable! };
        foldedThrough = last;
        return true;
    }

    /// <summary>
    /// Operands are compared by position: the lane's first and second memory operands must sit on
    /// the same locals as the tile's first and second field references. offset is where the lane
    /// starts inside the tile: with an access at offset 8 and width 16, a lane at addend 16 of size
    /// 8 gives offset 8 and fits, since 8 &lt;= 16 - 8.
    /// </summary>
    private static bool IsCoveredLane(Instruction lane, Instruction tile)
    {
        // An address of 0 never matches, so a lane without an address is never cleared.
        if (lane.Address == 0 || lane.Address != tile.Address || lane.OpCode != OpCode.Move
            || lane.NumericConversion != null || lane.WidthExtension != null)
            return false;
        if (lane.Operands is not [MemoryOperand { IsRecoveredLane: true, Index: null, Scale: 0 } laneSource,
                MemoryOperand { IsRecoveredLane: true, Index: null, Scale: 0 } laneDestination]
            || tile.Operands is not [FieldReference tileSource, FieldReference tileDestination]
            || tileSource.Access is not { } sourceAccess || tileDestination.Access is not { } destinationAccess
            || sourceAccess.Width != destinationAccess.Width || laneSource.ValueSize <= 0 || laneSource.ValueSize != laneDestination.ValueSize
            || !ReferenceEquals(laneSource.Base, tileSource.Local) || !ReferenceEquals(laneDestination.Base, tileDestination.Local))
            return false;

        var offset = laneSource.Addend - sourceAccess.Offset;
        return offset >= 0 && offset <= sourceAccess.Width && offset == laneDestination.Addend - destinationAccess.Offset
            && laneSource.ValueSize <= sourceAccess.Width - offset;
    }

    /// <summary>
    /// Both operands must be field references on a LocalVariable base with no index or scale and a
    /// non-static root field; the chunk takes both addends and their shared positive value size.
    /// </summary>
    private static bool TryReadChunk(Instruction instruction, out Anchor destination, out Anchor source,
        out (long To, long From, int Width) chunk)
    {
        destination = default;
        source = default;
        chunk = default;
        if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2
            || !TryReadEnd(instruction.Operands[0], out destination, out var toMemory)
            || !TryReadEnd(instruction.Operands[1], out source, out var fromMemory)
            || toMemory.ValueSize <= 0 || toMemory.ValueSize != fromMemory.ValueSize)
            return false;
        chunk = (toMemory.Addend, fromMemory.Addend, toMemory.ValueSize);
        return true;
    }

    /// <summary>
    /// Both ends must belong to the given anchors, but at least one must be a raw memory operand,
    /// since a pair of matching field references is already read by TryReadChunk.
    /// </summary>
    private static bool TryReadUnnamedChunk(Instruction instruction, Anchor destination, Anchor source,
        out (long To, long From, int Width) chunk)
    {
        chunk = default;
        if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2
            || !TryReadEndOn(instruction.Operands[0], destination, out var toMemory, out var toNamed)
            || !TryReadEndOn(instruction.Operands[1], source, out var fromMemory, out var fromNamed)
            || (toNamed && fromNamed) || toMemory.ValueSize <= 0 || toMemory.ValueSize != fromMemory.ValueSize)
            return false;

        chunk = (toMemory.Addend, fromMemory.Addend, toMemory.ValueSize);
        return true;
    }

    /// <summary>
    /// A field reference counts only when its anchor matches, setting named; a field reference on
    /// another anchor fails rather than falling through. A raw memory operand counts when it has no
    /// index or scale, is not a recovered lane and its base is the anchor's base local.
    /// </summary>
    private static bool TryReadEndOn(object operand, Anchor anchor, out MemoryOperand memory, out bool named)
    {
        named = false;
        if (TryReadEnd(operand, out var read, out memory))
            return named = SameAnchor(read, anchor);
        if (operand is MemoryOperand tail && tail.Index == null && tail.Scale == 0 && !tail.IsRecoveredLane
            && tail.Base is LocalVariable local && ReferenceEquals(local, anchor.Base))
        {
            memory = tail;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The anchor's Type is the type the reference was resolved against and Base is the origin's
    /// base local.
    /// </summary>
    private static bool TryReadEnd(object operand, out Anchor anchor, out MemoryOperand memory)
    {
        anchor = default;
        memory = default;
        if (operand is not FieldReference
            {
                Origin: { Base: LocalVariable, Index: null, Scale: 0 } origin,
                ResolvedAgainst: { } baseType,
                Local: { } local,
                Root.Field.IsStatic: false,
            })
            return false;

        anchor = new(local, baseType, origin.Base);
        memory = origin;
        return true;
    }

    /// <summary>
    /// Three forms are tried in order: the local itself when the extent starts at 0 and matches the
    /// local's own value type and size; for writes only, a whole-value store through a by-ref
    /// local, which needs both size estimators to agree; otherwise a chain of field references down
    /// to the leaf field at that offset and width.
    /// </summary>
    private static bool TryLocate(Anchor anchor, long addend, int width, MethodAnalysisContext method, bool assigning,
        out object operand, out TypeAnalysisContext type)
    {
        operand = null!;
        type = null!;
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;

        if (addend == 0 && IsCopyableValueType(anchor.Type)
            && anchor.Local.Type?.FullName == anchor.Type.FullName
            && MetadataResolver.EstimateStructSize(anchor.Type, pointerSize) == width)
        {
            operand = anchor.Local;
            type = anchor.Type;
            return true;
        }

        if (assigning && addend == 0 && IsCopyableValueType(anchor.Type)
            && anchor.Local.Type is ByRefTypeAnalysisContext { ElementType: { } element }
            && element.FullName == anchor.Type.FullName
            && MetadataResolver.EstimateStructSize(anchor.Type, pointerSize) == width
            && X64CallingConventionResolver.GetValueTypeSize(anchor.Type, pointerSize) == width)
        {
            operand = new MemoryOperand(anchor.Local, null, 0, 0, width) { IsWholeValueCopy = true };
            type = anchor.Type;
            return true;
        }

        // The leaf must itself be a copyable value type of exactly width bytes, and every field on
        // the path must be nameable from this method; a write also needs the leaf to be
        // assignable.
        if (!MetadataResolver.TryFindLeafFieldPath(anchor.Type, addend, width, method, out var path)
            || path.Count == 0 || !IsCopyableValueType(path[^1].FieldType)
            || MetadataResolver.EstimateStructSize(path[^1].FieldType, pointerSize) != width
            || !CanBeNamed(path, method) || (assigning && !CanBeAssigned(path[^1], method)))
            return false;

        FieldReference? reference = null;
        // Each link is built with the previous reference passed in, and NativeWidth is set only on
        // the last one; the empty-path check above ensures reference is not null here.
        foreach (var link in path)
            reference = new(link, anchor.Local, (int)addend, reference);
        reference!.NativeWidth = width;

        operand = reference;
        type = path[^1].FieldType;
        return true;
    }

    private static bool IsCopyableValueType(TypeAnalysisContext type)
    {
        if (!type.IsValueType || type.IsEnumType) return false;
        
        // A generic instance is only copyable once its layout is computed with real widths rather than stand-ins.
        if (type is GenericInstanceTypeAnalysisContext)
        {
            var layout = GenericFieldLayout.Get(type);
            return layout is { WidthsAreStoodIn: false };
        }
        return true;
    }

    /// <summary>
    /// Every field on the path must be visible from the method, and every field but the leaf must
    /// be declared in the method's own assembly.
    /// </summary>
    internal static bool CanBeNamed(IReadOnlyList<FieldAnalysisContext> path, MethodAnalysisContext method)
    {
        for (var index = 0; index < path.Count; index++)
        {
            if (!AddressExpressionRecovery.IsVisibleFrom(path[index], method)) return false;
            if (index < path.Count - 1 && !ReferenceEquals(path[index].DeclaringType.DeclaringAssembly, method.DeclaringType?.DeclaringAssembly))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A readonly field may still be written inside a constructor or static constructor of the type
    /// that declares it.
    /// </summary>
    private static bool CanBeAssigned(FieldAnalysisContext leaf, MethodAnalysisContext method)
        => (leaf.Attributes & System.Reflection.FieldAttributes.InitOnly) == 0
           || ((method.Name is ".ctor" or ".cctor") && ReferenceEquals(method.DeclaringType, leaf.DeclaringType));

    /// <summary>
    /// A plain local is storable unless it is this or shares its name with a parameter.
    /// </summary>
    private static bool IsStorable(object operand, HashSet<string> parameters)
        => operand is FieldReference or MemoryOperand
           || (operand is LocalVariable { IsThis: false } local && !parameters.Contains(local.Name));

    /// <summary>
    /// Only this is restricted: it may be read as a whole only inside a method of the same value
    /// type, when neither that type nor any type enclosing it is generic.
    /// </summary>
    private static bool IsLoadable(object operand, TypeAnalysisContext type, MethodAnalysisContext method)
    {
        if (operand is not LocalVariable { IsThis: true }) return true;
        if (method.DeclaringType is not { IsValueType: true } declaring || declaring.FullName != type.FullName)
            return false;
        
        // Inside a generic value type, or one nested in a generic type, the layout of this may not match the specialization.
        for (TypeAnalysisContext? enclosing = declaring; enclosing != null; enclosing = enclosing.DeclaringType)
            if (enclosing.GenericParameters.Count != 0 || enclosing is GenericInstanceTypeAnalysisContext)
                return false;
        return true;
    }

    /// <summary>
    /// Named is false for chunks read with a raw memory operand; such a chunk may extend the extent
    /// but not repeat part of it.
    /// </summary>
    private sealed class Chunk
    {
        public readonly bool Named;
        public readonly int Index;
        public readonly Instruction Instruction;
        public readonly long To;
        public readonly long From;
        public readonly int Width;

        public Chunk(int index, Instruction instruction, long to, long from, int width, bool named = true)
        {
            Named = named;
            Index = index;
            Instruction = instruction;
            To = to;
            From = from;
            Width = width;
        }
    }

    /// <summary>
    /// Every other non-nop instruction between the first and last consumed chunk must be a pure
    /// write to a third local, use no non-constant memory operand, not mention the destination
    /// local and not take the address of either local; otherwise the chunks are not merged.
    /// </summary>
    private static bool IsRegionUndisturbed(List<Instruction> instructions, int start, int end, List<Chunk> folded,
        LocalVariable destination, LocalVariable source)
    {
        var consumed = new HashSet<Instruction>(folded.Select(chunk => chunk.Instruction));
        for (var index = start; index <= end; index++)
        {
            var instruction = instructions[index];
            if (consumed.Contains(instruction) || instruction.OpCode == OpCode.Nop) continue;
            if (!IsPure(instruction.OpCode)
                || instruction.Destination is not LocalVariable published || ReferenceEquals(published, destination) || ReferenceEquals(published, source))
                return false;
            if (instruction.Operands.Any(operand => operand is MemoryOperand { IsConstant: false }
                                                     || Touches(operand, destination)
                                                     || Escapes(operand, destination, source)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Searches field references, memory bases and indices, and address-of operands for the given
    /// local by reference.
    /// </summary>
    private static bool Touches(object operand, LocalVariable local)
        => operand switch { LocalVariable other => ReferenceEquals(other, local), FieldReference field => ReferenceEquals(field.Local, local), MemoryOperand
            memory => memory.Base != null && Touches(memory.Base, local) || memory.Index != null && Touches(memory.Index, local), AddressOfOperand address
            => Touches(address.Value, local), _ => false };

    private static bool Escapes(object operand, LocalVariable destination, LocalVariable source)
        => operand is AddressOfOperand { Value: LocalVariable address }
           && (ReferenceEquals(address, destination) || ReferenceEquals(address, source));

    /// <summary>
    /// Opcodes treated here as having no effect beyond writing their destination; RunOnBlock may
    /// skip them inside a run and IsRegionUndisturbed may keep them between chunks.
    /// </summary>
    private static bool IsPure(OpCode opCode)
        => opCode is OpCode.Move or OpCode.Phi or OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.Modulo
            or OpCode.SquareRoot or OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.And or OpCode.Or or OpCode.Xor
            or OpCode.Not or OpCode.Negate or OpCode.IsInstance or OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess
            or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual;

    /// <summary>
    /// One end of a chunk: the field reference's local, the type it was resolved against and its
    /// origin base; SameAnchor compares these instead of using record equality.
    /// </summary>
    private readonly record struct Anchor(LocalVariable Local, TypeAnalysisContext Type, object Base);
}
