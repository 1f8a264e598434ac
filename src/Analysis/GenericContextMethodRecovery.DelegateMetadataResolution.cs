/*
 * Resolves an operand that names a method into a method analysis context by following plain
 * register copies back to a direct method context, a constant metadata global, or a runtime
 * generic context (RGCTX) entry. If the result is a generic specialization, it is re-instantiated
 * with the caller's generic arguments. The helpers walk chains of plain Move definitions backward,
 * and each hop must come from a definition whose block dominates the use block and that sits
 * earlier when both are in one block. Dominator info is built lazily and shared through a ref
 * parameter. The recursive walkers rebuild lists of slot indices through nested pointer reads that
 * end at a MethodInfo local which is never assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class GenericContextMethodRecovery
{
    /// <summary>
    /// Returns null unless every local feeding value is reached through dominating plain copies and
    /// the final source is a method context, a MethodDef/MethodRef metadata global, or an RGCTX
    /// entry of METHOD type. The result pairs the context as found with a copy instantiated for the
    /// caller, plus the copy instructions that were read.
    /// </summary>
    internal static DelegateMetadata? ResolveDelegateMetadata(
        MethodAnalysisContext caller,
        Instruction use,
        object value,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Filled by StayAwayFromStructures with each plain Move definition it verified, so the
        // caller learns which instructions fed the value.
        var reads = new HashSet<Instruction>();
        var dominators = new DominatorInfo(caller.ControlFlowGraph);
        // Runs before the copy-following loop below, so that loop only ever walks chains already
        // proven to dominate use; locals reached through memory operand bases and indexes are
        // checked too.
        if (!StayAwayFromStructures(value, use, new HashSet<LocalVariable>()))
            return null;
        // Guards the loop against copy cycles: a local seen twice stops the walk instead of
        // looping forever.
        var namedContexts = new HashSet<LocalVariable>();
        // Follows only plain two-operand moves without numeric conversion or width extension, e.g.
        // v2 = v1, v1 = [0x1234] leaves value as the memory operand.
        while (value is LocalVariable local && namedContexts.Add(local) &&
               definitions.TryGetValue(local, out var definition) &&
               definition.OpCode == OpCode.Move && !definition.NumericConversion.HasValue &&
               !definition.WidthExtension.HasValue && definition.Operands.Count == 2)
            value = definition.Operands[1];
        // A source that is already a method context is used as is; any other kind leaves context
        // null unless the memory cases below fill it.
        var context = value as MethodAnalysisContext;
        // Only a single 8-byte read at base plus addend, with no index register, is treated as a
        // pointer slot.
        if (value is MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } nativePointerSlot)
        {
            // A constant operand is an absolute address, so the addend is looked up directly as a
            // metadata global.
            if (nativePointerSlot.IsConstant)
            {
                var metadataUsage = caller.AppContext.LibCpp2IlContext.GetAnyGlobalByAddress((ulong)nativePointerSlot.Addend);
                if (metadataUsage is { IsValid: true, Type: LibCpp2IL.MetadataUsageType.MethodDef or LibCpp2IL.MetadataUsageType.MethodRef })
                {
                    context = caller.AppContext.ResolveContextForMethod(metadataUsage);
                }
            }
            else
            {
                // Set when the index comes from the method's RGCTX rather than the declaring
                // class's, which selects which entry table is consulted.
                bool methodUsage;
                if (TryGetRGCTXDataIndex(nativePointerSlot, definitions, 8, caller.AppContext.MetadataVersion, false, out var holderIndex))
                    methodUsage = false;
                else if (TryGetMethodRGCTXDataIndex(nativePointerSlot, definitions, 8, caller.AppContext.MetadataVersion, false, out holderIndex))
                    methodUsage = true;
                else
                    return null;

                // Entries come back as pairs of a data type and a method spec; a null table or an
                // index that does not map to a METHOD entry gives no result.
                var entries = RgctxEntries(caller, methodUsage);
                // RuntimeDefinitionIndex converts the runtime slot index into a position in the
                // entries array for this metadata version.
                if (entries == null ||
                    RuntimeDefinitionIndex(entries.Select(e => e.type).ToArray(), holderIndex, caller.AppContext.MetadataVersion) is not { } entryIndex ||
                    entries[entryIndex].type != LibCpp2IL.BinaryStructures.Il2CppRGCTXDataType.METHOD)
                    return null;
                // Wraps the entry's method spec in a method reference so the app context can
                // produce the matching analysis context.
                context = caller.AppContext.ResolveContextForMethod(new LibCpp2IL.Cpp2IlMethodRef(entries[entryIndex].MethodSpec));
            }
        }
        if (context == null) return null;
        var resolved = context;
        // Generic arguments of a specialization may mention the caller's own type or method
        // parameters; they are substituted here so the resolved method matches this caller.
        if (context is ConcreteGenericMethodAnalysisContext specialization)
        {
            // A concrete generic caller supplies its bound arguments; otherwise the declaring
            // type's open parameters are used.
            var typeArguments = caller is ConcreteGenericMethodAnalysisContext concreteCaller
                ? concreteCaller.TypeGenericParameters
                : caller.DeclaringType.GenericParameters;
            var methodArguments = caller is ConcreteGenericMethodAnalysisContext concreteMethod
                ? concreteMethod.MethodGenericParameters
                : caller.GenericParameters;
            // Builds a fresh specialization from the base method, leaving the original context
            // untouched for the Registered field.
            resolved = new ConcreteGenericMethodAnalysisContext(
                specialization.BaseMethodContext,
                specialization.TypeGenericParameters.Select(t => GenericInstantiation.Instantiate(t, typeArguments, methodArguments)),
                specialization.MethodGenericParameters.Select(t => GenericInstantiation.Instantiate(t, typeArguments, methodArguments)));
        }
        // Reads holds only the moves visited by StayAwayFromStructures, not any RGCTX lookups.
        return new(context, resolved, reads);

        // Recursively checks that each local inside input is either undefined or produced by a
        // plain move that strictly precedes consumer in dominance order; visiting is shared across
        // the recursion.
        bool StayAwayFromStructures(object? input, Instruction consumer, HashSet<LocalVariable> visiting)
        {
            switch (input)
            {
                case MemoryOperand m:
                    return StayAwayFromStructures(m.Base, consumer, visiting) &&
                           StayAwayFromStructures(m.Index, consumer, visiting);
                case LocalVariable copy:
                    // A local with no definition is treated as an incoming value and accepted.
                    if (!definitions.TryGetValue(copy, out var copyDefinition))
                        return true;
                    // A failed visiting.Add means a copy cycle, which falls through to rejection.
                    if (visiting.Add(copy) && copyDefinition.OpCode == Cpp2IL.Core.ISIL.OpCode.Move &&
                        !copyDefinition.NumericConversion.HasValue && !copyDefinition.WidthExtension.HasValue &&
                        copyDefinition.Operands.Count == 2)
                    {
                        var sourceBlock = caller.ControlFlowGraph.FindBlockByInstruction(copyDefinition);
                        var useBlock = caller.ControlFlowGraph.FindBlockByInstruction(consumer);
                        // Rejects when either block is unknown, the source block does not
                        // dominate, or both are in one block and the definition is not earlier.
                        if (sourceBlock == null || useBlock == null ||
                            !dominators.Dominates(sourceBlock, useBlock) ||
                            (sourceBlock == useBlock && sourceBlock.Instructions.IndexOf(copyDefinition) >=
                             useBlock.Instructions.IndexOf(consumer)))
                            return false;

                        reads.Add(copyDefinition);
                        // The copy's own source is checked against the copy instruction, not the
                        // original consumer, so each hop is ordered against the next.
                        return StayAwayFromStructures(copyDefinition.Operands[1], copyDefinition, visiting);
                    }

                    // Any other definition kind (a call, arithmetic, a converting move) makes the
                    // value unsuitable.
                    return false;
                // Constants and other operand kinds contain no locals to check.
                default: return true;
            }
        }
    }

    /// <summary>
    /// Walks plain moves back from value, returning the first non-local or undefined local as
    /// source and the instruction that reads it as sourceUse. seen is supplied by the caller so
    /// repeated visits across several walks also fail.
    /// </summary>
    private static bool CollectDataflowMetadataReads(
        object? value,
        Instruction use,
        out object? source,
        out Instruction sourceUse,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators,
        HashSet<LocalVariable> seen)
    {
        sourceUse = use;
        while (value is LocalVariable local && definitions.TryGetValue(local, out var definition))
        {
            if (!seen.Add(local) || definition.OpCode != OpCode.Move ||
                definition.Operands.Count != 2 || definition.NumericConversion.HasValue ||
                definition.WidthExtension.HasValue)
            {
                source = null;
                return false;
            }
            var source_block = graph.FindBlockByInstruction(definition);
            var use_block = graph.FindBlockByInstruction(use);
            if (source_block == null || use_block == null ||
                !(dominators ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(source_block, use_block) ||
                (source_block == use_block && source_block.Instructions.IndexOf(definition) >= source_block.Instructions.IndexOf(use)))
            {
                source = null;
                return false;
            }
            value = definition.Operands[1];
            use = definition;
            sourceUse = use;
        }
        source = value;
        return true;
    }

    /// <summary>
    /// Matches the pointer chain slot read from RGCTX data read from class pointer read from
    /// parent, recursing on the parent until a MethodInfo local is reached. Slot indices are
    /// appended after the recursion returns, so path lists them from the root outward; e.g. addend
    /// 0x18 yields slot 3.
    /// </summary>
    private static bool CollectDataflowMetadataReads(
        object? value,
        Instruction use,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators,
        float metadataVersion,
        long klassOffset,
        HashSet<LocalVariable> seen,
        List<int> path)
    {
        if (!CollectDataflowMetadataReads(value, use, out var source, out var source_use, definitions, graph, ref dominators, seen))
            return false;
        // The root must be a MethodInfo local that no instruction in the graph writes, so it still
        // holds its entry value.
        if (source is LocalVariable { IsMethodInfo: true } root)
            return !graph.Instructions.Any(i => i.Destination == root);
        // The slot addend must be non-negative, 8-aligned and its index must fit an int, so the
        // cast below cannot overflow.
        if (source is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8, Addend: >= 0 } class_pointer ||
            class_pointer.Addend % 8 != 0 ||
            class_pointer.Addend / 8 > int.MaxValue ||
            !CollectDataflowMetadataReads(class_pointer.Base, source_use, out var holder_source, out var holder_use, definitions, graph, ref dominators, seen) ||
            holder_source is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8, Addend: >= 0 and <= uint.MaxValue } holder_pointer ||
            !Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)holder_pointer.Addend, metadataVersion, false) ||
            !CollectDataflowMetadataReads(holder_pointer.Base, holder_use, out var owner_source, out var owner_use, definitions, graph, ref dominators, seen) ||
            owner_source is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } owner_pointer ||
            owner_pointer.Addend != klassOffset ||
            !CollectDataflowMetadataReads(owner_pointer.Base, owner_use, definitions, graph, ref dominators, metadataVersion, klassOffset, seen, path))
        {
            return false;
        }

        path.Add((int)(class_pointer.Addend / 8));
        return true;
    }

    /// <summary>
    /// True when from's block dominates to's block and, within one block, from comes first.
    /// </summary>
    private static bool MetadataPointersDominate(
        Instruction from,
        Instruction to,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators)
    {
        var from_block = graph.FindBlockByInstruction(from);
        var to_block = graph.FindBlockByInstruction(to);
        return from_block != null && to_block != null &&
               (dominators ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(from_block, to_block) &&
               (from_block != to_block || from_block.Instructions.IndexOf(from) < from_block.Instructions.IndexOf(to));
    }

    /// <summary>
    /// Matches only boxed int, uint, long or ulong zero; other numeric types with value zero do not
    /// match.
    /// </summary>
    internal static bool IsZeroOffset(object? operand) =>
        operand is 0 or 0u or 0L or 0ul;

    /// <summary>
    /// Recursively searches the operand's structure: field owners, array operands of element
    /// references, memory bases and indexes, and address-of targets.
    /// </summary>
    internal static bool OperandReferencesLocal(object? operand, LocalVariable local) =>
        operand == local ||
        (operand is FieldReference { Local: var field_local } && field_local == local) ||
        (operand is ElementReference { Array: var array } && OperandReferencesLocal(array, local)) ||
        (operand is MemoryOperand { Base: var memory_base, Index: var index } &&
         (OperandReferencesLocal(memory_base, local) || OperandReferencesLocal(index, local))) ||
        (operand is AddressOfOperand { Value: var value } && OperandReferencesLocal(value, local));

    /// <summary>
    /// Same backward walk of dominating plain moves as CollectDataflowMetadataReads, but with its
    /// own seen set.
    /// </summary>
    private static bool CollectPlainCopySource(
        object? value,
        Instruction use,
        out object? source,
        out Instruction sourceUse,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators)
    {
        sourceUse = use;
        var seen = new HashSet<LocalVariable>();
        while (value is LocalVariable local && definitions.TryGetValue(local, out var definition))
        {
            if (!seen.Add(local) || definition.OpCode != OpCode.Move ||
                definition.Operands.Count != 2 || definition.NumericConversion.HasValue ||
                definition.WidthExtension.HasValue)
            {
                source = null;
                return false;
            }
            var source_block = graph.FindBlockByInstruction(definition);
            var use_block = graph.FindBlockByInstruction(use);
            if (source_block == null || use_block == null ||
                !(dominators ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(source_block, use_block) ||
                (source_block == use_block && source_block.Instructions.IndexOf(definition) >= source_block.Instructions.IndexOf(use)))
            {
                source = null;
                return false;
            }
            value = definition.Operands[1];
            use = definition;
        }
        source = value;
        sourceUse = use;
        return true;
    }

    /// <summary>
    /// Matches a two-level chain, slot read from a descriptor read at offset, recursing at most
    /// nine levels deep. It ends either at a MethodInfo local that is never assigned, or at a
    /// direct method context when resolvesNamedMethod is set, which is stored in namedRoot.
    /// </summary>
    private static bool CollectPlainCopySource(
        object? value,
        Instruction use,
        List<int> path,
        int depth,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators,
        bool resolvesNamedMethod,
        ref MethodAnalysisContext? namedRoot,
        long offset)
    {
        if (depth > 8 || !CollectPlainCopySource(value, use, out var source, out var source_use, definitions, graph, ref dominators))
            return false;
        // This is checked before the MethodInfo case, so a named method ends the walk even at
        // depth zero with an empty path.
        if (source is MethodAnalysisContext named && resolvesNamedMethod)
        {
            namedRoot = named;
            return true;
        }
        if (source is LocalVariable { IsMethodInfo: true } root)
        {
            return !graph.Instructions.Any(row => row.Destination == root);
        }
        if (source is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8, Addend: >= 0 } class_pointer ||
            class_pointer.Addend % 8 != 0 ||
            class_pointer.Addend / 8 > int.MaxValue ||
            !CollectPlainCopySource(class_pointer.Base, source_use, out var descriptor, out var descriptor_use, definitions, graph, ref dominators))
            return false;
        // Unlike the metadata walk there is no RGCTX holder level here; the descriptor's base is
        // recursed on directly.
        if (descriptor is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } holder_pointer ||
            holder_pointer.Addend != offset ||
            !CollectPlainCopySource(holder_pointer.Base, descriptor_use, path, depth + 1, definitions, graph, ref dominators, resolvesNamedMethod, ref namedRoot, offset))
        {
            return false;
        }
        path.Add((int)(class_pointer.Addend / 8));
        return true;
    }

    /// <summary>
    /// Same boxed-zero test as IsZeroOffset.
    /// </summary>
    internal static bool IsZeroValue(object? value) =>
        value is 0 or 0L or 0u or 0ul;

    /// <summary>
    /// The comparison is on object references, since both operands are typed as object for this
    /// comparison.
    /// </summary>
    internal static bool OperandReferencesField(object? operand, FieldReference field) => operand == field;

    /// <summary>
    /// Same strict ordering test as MetadataPointersDominate.
    /// </summary>
    private static bool ReceiverDefinitionDominates(
        Instruction definition,
        Instruction use,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators)
    {
        var definition_block = graph.FindBlockByInstruction(definition);
        var use_block = graph.FindBlockByInstruction(use);
        return definition_block != null && use_block != null &&
               (dominators ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(definition_block, use_block) &&
               (definition_block != use_block || definition_block.Instructions.IndexOf(definition) < definition_block.Instructions.IndexOf(use));
    }

    /// <summary>
    /// Traces local back to a proven generic instance type: a known phi owner, a copied type
    /// context, a copied local, or the third operand of a call whose target address satisfies
    /// returnsClass. Each hop must dominate its use and carry no spellable conversion; revisits
    /// yield null.
    /// </summary>
    private static GenericInstanceTypeAnalysisContext? ProvenReceiverType(
        LocalVariable local,
        Instruction use,
        HashSet<LocalVariable> visited,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators,
        IReadOnlyDictionary<LocalVariable, GenericInstanceTypeAnalysisContext>? provenOwners,
        Func<ulong, bool> returnsClass)
    {
        if (!visited.Add(local) || !definitions.TryGetValue(local, out var definition) ||
            !ReceiverDefinitionDominates(definition, use, graph, ref dominators) ||
            definition.CarriesASpellableConversion)
        {
            return null;
        }
        // Phi results are only trusted when provenOwners already maps this local.
        if (definition.OpCode == OpCode.Phi && provenOwners != null &&
            provenOwners.TryGetValue(local, out var owner))
        {
            return owner;
        }
        if (definition.OpCode == OpCode.Move &&
            definition.Operands is [_, GenericInstanceTypeAnalysisContext copied])
            return copied;
        return definition.OpCode switch
        {
            OpCode.Move when definition.Operands is [_, LocalVariable copiedLocal] =>
                ProvenReceiverType(copiedLocal, definition, visited, definitions, graph, ref dominators, provenOwners, returnsClass),
            OpCode.Call when definition.Operands is [ulong method, _, LocalVariable returned, ..] &&
                             returnsClass(method) =>
                ProvenReceiverType(returned, definition, visited, definitions, graph, ref dominators, provenOwners, returnsClass),
            _ => null
        };
    }

    /// <summary>
    /// Same strict ordering test as MetadataPointersDominate.
    /// </summary>
    private static bool ProducesDynamicDescriptor(
        Instruction definition,
        Instruction use,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators)
    {
        var definition_block = graph.FindBlockByInstruction(definition);
        var use_block = graph.FindBlockByInstruction(use);
        return definition_block != null && use_block != null &&
               (dominators ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(definition_block, use_block) &&
               (definition_block != use_block || definition_block.Instructions.IndexOf(definition) < definition_block.Instructions.IndexOf(use));
    }

    /// <summary>
    /// Backward walk of dominating two-operand moves, rejecting any that carry a spellable
    /// conversion.
    /// </summary>
    private static bool CollectDynamicMoveSource(
        object? value,
        Instruction use,
        out object? source,
        out Instruction sourceUse,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators)
    {
        sourceUse = use;
        var seen = new HashSet<LocalVariable>();
        while (value is LocalVariable local && definitions.TryGetValue(local, out var definition))
        {
            if (!seen.Add(local) || !ProducesDynamicDescriptor(definition, use, graph, ref dominators) ||
                definition.CarriesASpellableConversion ||
                definition.OpCode != OpCode.Move || definition.Operands.Count != 2)
            {
                source = null;
                return false;
            }
            value = definition.Operands[1];
            use = definition;
        }
        source = value;
        sourceUse = use;
        return value is not LocalVariable cyclic || !seen.Contains(cyclic);
    }

    /// <summary>
    /// Same strict ordering test as MetadataPointersDominate.
    /// </summary>
    private static bool DefinitionDominatesUse(
        Instruction definition,
        Instruction use,
        ControlFlowGraph graph,
        ref DominatorInfo? dominators)
    {
        var definition_block = graph.FindBlockByInstruction(definition);
        var use_block = graph.FindBlockByInstruction(use);
        return definition_block != null && use_block != null &&
               (dominators ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(definition_block, use_block) &&
               (definition_block != use_block || definition_block.Instructions.IndexOf(definition) < definition_block.Instructions.IndexOf(use));
    }

    internal sealed partial record DelegateMetadata(MethodAnalysisContext Registered, MethodAnalysisContext Named, IReadOnlyCollection<Instruction> Reads);
}
