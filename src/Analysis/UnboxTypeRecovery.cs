/*
 * Assigns a value type to the untyped result local of an il2cpp unbox helper call when an equality
 * check nearby compares element-class reads and one side is a value-type metadata type. Run walks
 * every block, picks untyped unbox calls, asks FindGuardType for one consistent type within three
 * predecessor levels, and writes it into the result local. FindAliasedCandidates uses the stricter
 * FindAliasedGuardType and only reports its results. FindAliasedGuardType follows a
 * single-predecessor path and traces operands through single-definition moves with
 * ResolveProducer. It also requires every use of the unboxed pointer to be a read of the payload's
 * scalar width.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the pointee type of untyped il2cpp_object_unbox results from a preceding
/// CheckEqual/CheckNotEqual guard that compares Il2CppClass::element_class reads.
/// </summary>
public static class UnboxTypeRecovery
{
    /// <summary>
    /// Bounds both searches: FindAliasedGuardType climbs at most three single-predecessor steps,
    /// and FindGuardType stops queuing predecessors once a block is three levels above the unbox's
    /// block.
    /// </summary>
    private const int MaxPredecessorDepth = 3;

    /// <summary>
    /// Returns false when the method has no control-flow graph. The metadata version and pointer
    /// width are passed on because they decide which Il2CppClass offset counts as the element-class
    /// read.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        return graph is not null && Run(graph, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
    }

    /// <summary>
    /// Mutates the graph in place and returns true if at least one result local got a type. A typed
    /// local no longer counts as untyped, so a second run leaves it alone.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit)
    {
        var changed = false;

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                if (!IsUntypedUnbox(block.Instructions[index], out var result))
                    continue;

                // Searches only the instructions before index in this block, then predecessors.
                // Null means no matching comparison was found or the matches named conflicting
                // types.
                var type = FindGuardType(block, index, metadataVersion, is32Bit);
                if (type is null)
                    continue;

                result!.Type = type;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Collects each untyped unbox whose type FindAliasedGuardType proves, without changing the
    /// graph; the rejection reason is discarded here.
    /// </summary>
    internal static List<(Instruction Instruction, TypeAnalysisContext ProvenType)> FindAliasedCandidates(
        MethodAnalysisContext method)
    {
        var candidates = new List<(Instruction, TypeAnalysisContext)>();
        var graph = method.ControlFlowGraph;
        if (graph is null)
            return candidates;

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                if (!IsUntypedUnbox(block.Instructions[index], out _))
                    continue;

                var type = FindAliasedGuardType(graph, block, index, method.AppContext.MetadataVersion,
                    method.AppContext.Binary.is32Bit, out var reason);
                if (type is not null)
                    candidates.Add((block.Instructions[index], type));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Proves the unboxed type from a guard on the single path into the unbox. The reason out value
    /// names the check that stopped the search, or proven on success.
    /// </summary>
    internal static TypeAnalysisContext? FindAliasedGuardType(ISILControlFlowGraph graph, Block block, int index,
        float metadataVersion, bool is32Bit, out string reason)
    {
        reason = "guard-path";
        var unbox = block.Instructions[index];
        // Operand 2 is read later as the unboxed object, so only the three-operand call form is
        // handled.
        if (unbox.Operands.Count != 3)
        {
            reason = "helper-shape";
            return null;
        }

        // Maps each local written exactly once anywhere in the graph to its only defining
        // position. Locals written more than once go into ambiguous instead, and ResolveProducer
        // never traces through them.
        var definitions = graph.Blocks
            .SelectMany(b => b.Instructions.Select((i, n) => (Block: b, Index: n, Instruction: i)))
            .Where(x => x.Instruction.Destination is LocalVariable)
            .GroupBy(x => (LocalVariable)x.Instruction.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        var ambiguous = graph.Blocks
            .SelectMany(b => b.Instructions)
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        // Both flags accumulate across every ResolveProducer call for one guard and are checked
        // only after all six resolutions.
        var ambiguousProducer = false;
        var unprovenOrder = false;

        var cursor = block;
        var visited = new HashSet<Block>();
        // Climbs only while the current block has exactly one predecessor, so a guard found above
        // it lies on every path to the unbox; visited stops a cycle of such blocks.
        for (var pred = 0; pred < MaxPredecessorDepth && visited.Add(cursor) && cursor.Predecessors.Count == 1; pred++)
        {
            var candidate = cursor.Predecessors[0];
            // Trailing Nops are skipped so that the block's real terminator is examined.
            var jump = candidate.Instructions.LastOrDefault(i => i.OpCode != OpCode.Nop);
            if (jump is not null && jump.OpCode == OpCode.ConditionalJump
                && jump.Operands is [Block equalTarget, _])
            {
                if (candidate.Successors.Count != 2 || !candidate.Successors.Contains(cursor))
                {
                    reason = "guard-path";
                    return null;
                }

                // The jump's second operand is the condition, and the last instruction that writes
                // it is taken as the comparison.
                var guard = candidate.Instructions.LastOrDefault(i => i.Destination == jump.Operands[1]);
                if (guard is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } || guard.Operands is not [_, _, _])
                    return null;

                // Accepts only the edge taken when the operands are equal. For CheckEqual the jump
                // target must be the current block; for CheckNotEqual the fall-through must be. A
                // CheckNotEqual whose jump targets the unbox path is rejected, because there the
                // unbox runs on inequality.
                if (guard.OpCode == OpCode.CheckEqual != (equalTarget == cursor))
                {
                    reason = "not-equality-edge";
                    return null;
                }

                var guardIndex = candidate.Instructions.IndexOf(guard);
                // Each compared operand is traced back through single-definition Move chains to
                // its actual producer and that producer's position.
                var left = ResolveProducer(guard.Operands[1], candidate, guardIndex, definitions, ambiguous, ref ambiguousProducer, ref unprovenOrder);
                var right = ResolveProducer(guard.Operands[2], candidate, guardIndex, definitions, ambiguous, ref ambiguousProducer, ref unprovenOrder);
                var pointerWidth = is32Bit ? 4 : 8;
                // Both producers must be pointer-sized loads of the element-class field;
                // AsElementClassRead returns the base each one was loaded from.
                if (left.Operand is not MemoryOperand { ValueSize: { } leftWidth } leftMemory || leftWidth != pointerWidth
                    || right.Operand is not MemoryOperand { ValueSize: { } rightWidth } rightMemory || rightWidth != pointerWidth
                    || AsElementClassRead(leftMemory, metadataVersion, is32Bit) is not { } leftClass
                    || AsElementClassRead(rightMemory, metadataVersion, is32Bit) is not { } rightClass)
                {
                    reason = "element-class-read";
                    return null;
                }

                // Bases are traced again. One side should end at a metadata type and the other at
                // a load from the boxed object.
                var leftObject = ResolveProducer(leftClass, left.Block, left.Index, definitions, ambiguous, ref ambiguousProducer, ref unprovenOrder);
                var rightObject = ResolveProducer(rightClass, right.Block, right.Index, definitions, ambiguous, ref ambiguousProducer, ref unprovenOrder);
                // If both sides are metadata types, left becomes the proven type and right the
                // guard object, which then fails the object-load check below.
                var provenType = leftObject.Operand as TypeAnalysisContext ?? rightObject.Operand as TypeAnalysisContext;
                var guardObject = leftObject.Operand is TypeAnalysisContext ? rightObject : leftObject;
                if (provenType?.IsValueType != true || provenType is RuntimeClassTypeAnalysisContext or GenericParameterTypeAnalysisContext)
                {
                    reason = "metadata-type";
                    return null;
                }

                // The non-type side must be a pointer-sized load at offset zero from a local whose
                // type is known, not a value type, and none of runtime class, by-ref, pointer or
                // generic parameter.
                if (guardObject.Operand is not MemoryOperand payloadMemory
                    || payloadMemory.Index is not null
                    || payloadMemory.Scale != 0
                    || payloadMemory.Addend != 0
                    || payloadMemory.ValueSize != pointerWidth
                    || payloadMemory.Base is not LocalVariable castOrCopy
                    || castOrCopy.Type is not { IsValueType: false } or RuntimeClassTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext or GenericParameterTypeAnalysisContext)
                {
                    reason = "boxed-object";
                    return null;
                }


                // Traces both the local the loaded pointer came from and the unbox's object
                // argument, so a copy of the same local on either side still matches.
                var cast = ResolveProducer(castOrCopy, guardObject.Block, guardObject.Index, definitions, ambiguous, ref ambiguousProducer, ref unprovenOrder);
                var unboxObject = ResolveProducer(unbox.Operands[2], block, index, definitions, ambiguous, ref ambiguousProducer, ref unprovenOrder);
                // Ambiguity is checked before order, so a path with both problems reports
                // ambiguous-producer.
                if (ambiguousProducer)
                {
                    reason = "ambiguous-producer";
                    return null;
                }

                if (unprovenOrder)
                {
                    reason = "producer-order";
                    return null;
                }

                // The guard must test the same local that is unboxed; otherwise the proven type
                // says nothing about this unbox.
                if (cast.Operand is not LocalVariable || unboxObject.Operand is not LocalVariable
                    || cast.Operand != unboxObject.Operand)
                {
                    reason = "boxed-object";
                    return null;
                }

                // An enum over int, for example, gives 4. Structs and other non-scalar types give
                // 0 and are rejected.
                var payloadWidth = ScalarPayloadWidth(provenType, is32Bit);
                if (payloadWidth <= 0)
                {
                    reason = "payload-extent";
                    return null;
                }

                // On failure the reason set by HasOnlyPayloadReads is kept.
                if (!HasOnlyPayloadReads(graph, unbox, payloadWidth, out reason))
                    return null;
                reason = "proven";
                return provenType;
            }

            // A block that does not end in a guard jump must flow only into the current block
            // before the search climbs past it.
            if (candidate.Successors.Count != 1 || candidate.Successors[0] != cursor)
                return null;
            cursor = candidate;
        }

        return null;
    }

    /// <summary>
    /// Returns the byte size of a scalar value type, or 0 if it is not scalar. Enums are measured
    /// by their underlying type. A missing or self-referential underlying type, or an exception
    /// while reading it, gives 0.
    /// </summary>
    internal static int ScalarPayloadWidth(TypeAnalysisContext type, bool is32Bit)
    {
        if (type.IsEnumType)
        {
            try
            {
                var underlying = type.EnumUnderlyingType;
                if (underlying is null || underlying == type)
                    return 0;
                type = underlying;
            }
            catch { return 0; }
        }

        // Native ints follow pointer width: 4 on 32-bit, 8 otherwise.
        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
            Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U => is32Bit ? 4 : 8,
            _ => 0,
        };
    }

    /// <summary>
    /// Scans every non-Nop instruction in the graph for operands that mention the unbox result,
    /// directly or inside an address. Each mention must be a read of [result] with no index, scale
    /// or addend, with size payloadWidth. A store, an offset access or a bare use of the pointer
    /// fails. At least one read is required, so an unused result also fails.
    /// </summary>
    internal static bool HasOnlyPayloadReads(ISILControlFlowGraph graph, Instruction unbox, int payloadWidth, out string reason)
    {
        reason = "payload-escape-or-write";
        var result = (LocalVariable)unbox.Operands[1];
        var payloadReads = 0;
        foreach (var instruction in graph.Blocks.SelectMany(b => b.Instructions))
        {
            if (instruction.OpCode == OpCode.Nop)
                continue;

            for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
            {
                // Skips the unbox's own destination operand, which names the result without
                // reading it.
                if (instruction == unbox && operandIndex == 1)
                    continue;

                var operand = instruction.Operands[operandIndex];
                if (!RegisterOrAddressUsesLocal(operand, result))
                    continue;
                // The destination comparison rejects stores into the payload.
                if (operand is not MemoryOperand { Index: null, Scale: 0, Addend: 0, ValueSize: > 0 } payload
                    || payload.Base != result || instruction.Destination == operand)
                    return false;
                // For example, a 4-byte read with payloadWidth 1 reports payload-extent.
                if (payload.ValueSize != payloadWidth)
                {
                    reason = "payload-extent";
                    return false;
                }

                payloadReads++;
            }
        }

        return payloadReads > 0;
    }

    /// <summary>
    /// Matches a Call to either unbox helper by name whose second operand is a local with no type,
    /// and returns that local.
    /// </summary>
    private static bool IsUntypedUnbox(Instruction instruction, out LocalVariable? result)
    {
        result = null;
        if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 3
            || instruction.Operands[0] is not ("il2cpp_object_unbox" or "il2cpp_vm_object_unbox")
            || instruction.Operands[1] is not LocalVariable { Type: null } variable)
            return false;

        result = variable;
        return true;
    }

    /// <summary>
    /// Depth-first search over the unbox's block and its predecessors, popping the last entry
    /// first. The first block is scanned up to the unbox's index and predecessors are scanned in
    /// full. All comparisons found must name the same type, or null is returned. Unlike
    /// FindAliasedGuardType, this does not check which branch reaches the unbox or which object is
    /// compared.
    /// </summary>
    private static TypeAnalysisContext? FindGuardType(Block block, int index, float metadataVersion, bool is32Bit)
    {
        TypeAnalysisContext? result = null;
        var visited = new HashSet<Block>();
        var queue = new List<(Block Block, int Index, int Depth)> { (block, index, 0) };

        while (queue.Count > 0)
        {
            var (current, end, depth) = queue[^1];
            queue.RemoveAt(queue.Count - 1);

            // Each block is scanned once. If the starting block is reached again through a loop,
            // its instructions after the unbox are still not scanned.
            if (!visited.Add(current))
                continue;

            var found = false;
            for (var i = 0; i < end; i++)
            {
                var type = ComparedElementClass(current.Instructions[i], metadataVersion, is32Bit);
                if (type is null)
                    continue;

                found = true;
                if (result is not null && result != type)
                    return null;
                result = type;
            }

            // A block containing a match stops the climb on that branch. Predecessors of a depth-3
            // block are not queued.
            if (found || depth >= MaxPredecessorDepth)
                continue;

            foreach (var predecessor in current.Predecessors)
                queue.Add((predecessor, predecessor.Instructions.Count, depth + 1));
        }

        return result;
    }

    /// <summary>
    /// Yields a type only when a two-operand comparison reads element-class fields whose bases are
    /// a value-type metadata type on one side and a non-type on the other. Bases are used as they
    /// stand, not traced through moves.
    /// </summary>
    private static TypeAnalysisContext? ComparedElementClass(Instruction instruction, float metadataVersion, bool is32Bit)
    {
        if (instruction.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || instruction.Operands.Count != 3)
            return null;

        var left = AsElementClassRead(instruction.Operands[1], metadataVersion, is32Bit);
        var right = AsElementClassRead(instruction.Operands[2], metadataVersion, is32Bit);
        if (left is null || right is null)
            return null;

        // Two types, or two non-types, give no answer.
        return (left, right) switch
        {
            (TypeAnalysisContext { IsValueType: true } typeLeft, not TypeAnalysisContext) => ProvenValueType(typeLeft),
            (not TypeAnalysisContext, TypeAnalysisContext { IsValueType: true } typeRight) => ProvenValueType(typeRight),
            _ => null,
        };
    }

    /// <summary>
    /// Accepts [base + offset] with no index or scale. The offset must be positive, fit in 32 bits
    /// and pass the element offset check for this metadata version and pointer width. Returns the
    /// base, otherwise null.
    /// </summary>
    private static object? AsElementClassRead(object operand, float metadataVersion, bool is32Bit)
    {
        if (operand is MemoryOperand { Index: null, Scale: 0, Addend: > 0 and <= 0xffffffffL } memory
            && Il2CppClassUsefulOffsets.IsElementTypePtr((uint)memory.Addend, metadataVersion, is32Bit))
            return memory.Base;

        return null;
    }

    /// <summary>
    /// Follows locals written once by a two-operand Move to the operand they copy. Returns the
    /// final operand and the position of the last definition followed, or the original use position
    /// if none was followed. A local defined once by another opcode ends the walk and is returned
    /// unchanged.
    /// </summary>
    private static (object? Operand, Block? Block, int Index) ResolveProducer(
        object? operand, Block? useBlock, int useIndex,
        Dictionary<LocalVariable, (Block Block, int Index, Instruction Instruction)> definitions,
        HashSet<LocalVariable> ambiguous,
        ref bool ambiguousProducer, ref bool unprovenOrder)
    {
        var seenLocals = new HashSet<LocalVariable>();
        while (operand is LocalVariable local && seenLocals.Add(local) && definitions.TryGetValue(local, out var definition))
        {
            var cursor = useBlock;
            var cursorIndex = useIndex;
            var seenBlocks = new HashSet<Block>();
            // The definition must lie on the single-predecessor chain above the use, and in the
            // same block it must come first. A use at index 6 with its definition at index 4
            // passes; a definition at index 8 sets unprovenOrder.
            while (cursor != definition.Block && seenBlocks.Add(cursor!) && cursor!.Predecessors.Count == 1)
            {
                cursor = cursor.Predecessors[0];
                cursorIndex = cursor.Instructions.Count;
            }

            if (cursor != definition.Block || definition.Index >= cursorIndex)
            {
                unprovenOrder = true;
                break;
            }

            if (definition.Instruction is not { OpCode: OpCode.Move, Operands: [_, _] })
                break;
            operand = definition.Instruction.Operands[1];
            useBlock = definition.Block;
            useIndex = definition.Index;
        }

        // A final local that is written more than once cannot be traced, so the caller is told
        // through ambiguousProducer.
        if (operand is LocalVariable ambiguousLocal && ambiguous.Contains(ambiguousLocal))
            ambiguousProducer = true;
        return (operand, useBlock, useIndex);
    }

    /// <summary>
    /// True when the local is the operand itself or appears as a memory base or index, a field
    /// reference's local, an element reference's array, or an address-of value, checked
    /// recursively.
    /// </summary>
    private static bool RegisterOrAddressUsesLocal(object? operand, LocalVariable local)
    {
        return operand switch
        {
            LocalVariable l => l == local,
            MemoryOperand m => RegisterOrAddressUsesLocal(m.Base, local) || RegisterOrAddressUsesLocal(m.Index, local),
            FieldReference f => f.Local == local,
            ElementReference e => RegisterOrAddressUsesLocal(e.Array, local),
            AddressOfOperand a => RegisterOrAddressUsesLocal(a.Value, local),
            _ => false,
        };
    }

    /// <summary>
    /// Returns null for runtime class and generic parameter types and the type itself otherwise.
    /// FindAliasedGuardType applies the same exclusion inline.
    /// </summary>
    internal static TypeAnalysisContext? ProvenValueType(TypeAnalysisContext type)
        => type is RuntimeClassTypeAnalysisContext or GenericParameterTypeAnalysisContext ? null : type;
}
