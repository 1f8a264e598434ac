/*
 * Replaces a read of a float field inside a struct, where the struct is held in a static readonly
 * field the method cannot see, with a read from the result of a getter proven to return that
 * struct. Run walks back from the given stores through the single definitions of their source
 * locals. For each match it inserts the getter call just before the store into a fresh local and
 * repoints the store at that local. The call is tagged with its getter so RemoveUnused can later
 * turn it into a Nop when its result local is never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class StaticComponentGetterRecovery
{
    /// <summary>
    /// Uses every instruction of the graph as a starting store.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method) => Run(method, method.ControlFlowGraph!.Instructions);

    /// <summary>
    /// When prove is given, it replaces the native getter search; the result is true when any store
    /// was rewritten.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, IEnumerable<Instruction> stores, Func<FieldAnalysisContext, MethodAnalysisContext?>? prove = null)
    {
        var graph = method.ControlFlowGraph!;
        var definitions = graph.Instructions
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // The worklist and seen set ensure each instruction is examined at most once, even when
        // several stores share a definition.
        var pending = new Queue<Instruction>(stores);
        var seen = new HashSet<Instruction>();
        var proofs = new Dictionary<FieldAnalysisContext, MethodAnalysisContext?>();
        var changed = false;
        while (pending.TryDequeue(out var store))
        {
            if (!seen.Add(store) || store.OpCode is not (OpCode.Move or OpCode.LoadAddress))
                continue;
            if (store.NumericConversion != null || store.WidthExtension != null || store.CarriesASpellableConversion)
                continue;
            // Operands after the first are sources; their single definitions are queued so the
            // search extends back through chains of moves and address loads.
            foreach (var used in store.Operands.Skip(1).OfType<LocalVariable>())
                if (definitions.TryGetValue(used, out var definition))
                    pending.Enqueue(definition);
            // Matches a Move into a local from a field reference whose parent is a bare static
            // field reference and whose Access pair ends in 4.
            if (store.OpCode != OpCode.Move || store.Operands is not { Count: 2 } || store.Operands[0] is not LocalVariable || store.Operands[1] is not ISIL.FieldReference { Parent: { Parent: null, Local: null, Field.IsStatic: true }, Access: (_, 4) } committed)
                continue;
            var slot = committed.Parent!;
            // The static slot must be readonly and not visible from the method, while the member
            // must be a visible instance float declared by the slot's type. The offsets must add
            // up, for example 8 for the slot plus 4 for the member giving 12.
            if (!slot.Field.Attributes.HasFlag(FieldAttributes.InitOnly) || committed.Field.IsStatic || committed.Field.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4 || !ReferenceEquals(committed.Field.DeclaringType, slot.Field.FieldType) || committed.Offset != slot.Field.Offset + committed.Field.Offset || !IlGenerator.IsFieldVisibleFrom(committed.Field, method) || IlGenerator.IsFieldVisibleFrom(slot.Field, method))
                continue;
            // Proofs are cached per static field, and failures are stored as null, so each field
            // is searched only once.
            if (!proofs.TryGetValue(slot.Field, out var proof))
                proofs.Add(slot.Field, proof = prove != null ? prove(slot.Field) : NativeStaticAggregateGetterProof.TryFind(method, slot.Field, out var native) ? native : null);
            if (proof == null)
                continue;
            var parent = graph.FindBlockByInstruction(store);
            if (parent == null)
                continue;
            // The name uses the current local count, for example static_component_3 when three
            // locals exist.
            var stem = "static_component_" + method.Locals.Count;
            var result = new LocalVariable(stem, new Register(null, stem, -1), slot.Field.FieldType);
            method.Locals.Add(result);
            // Inserting before the store defines the new local before it is read; the call reuses
            // the store's index and address.
            parent.Instructions.Insert(parent.Instructions.IndexOf(store), new(store.Index, OpCode.Call, proof, result) { Address = store.Address, ReturnBufferRecovered = true, PreservesReadTiming = true, SyntheticStaticSnapshotGetter = proof });
            // The rewritten source reads the member from the new local at the member's own offset
            // with a four-byte native width.
            store.Operands[1] = new ISIL.FieldReference(committed.Field, result, committed.Field.Offset) { NativeWidth = 4 };
            store.PreservesReadTiming = true;
            changed = true;
        }
        return changed;
    }

    internal static bool RemoveUnused(ISILControlFlowGraph graph, IReadOnlyList<Instruction> instructions)
    {
        //The native getter is known pure here, unlike an arbitrary `get_` method.
        var changed = false;
        foreach (var row in instructions)
        {
            // A row qualifies only if it is a call to the same getter it is tagged with, is not a
            // recovery root, and its result local appears in no other instruction's operands,
            // including nested operands.
            if (row.SyntheticStaticSnapshotGetter is not { } expected || row.OpCode != OpCode.Call || row.Operands is not { Count: 2 } || row.Operands[0] is not MethodAnalysisContext callTarget || row.Operands[1] is not LocalVariable result || !ReferenceEquals(callTarget, expected) || graph.IsRecoveryRoot(row) || instructions.Any(other => !ReferenceEquals(other, row) && other.Operands.Any(operand => Uses(operand, result))))
                continue;
            // The row stays in the list as a Nop with no operands rather than being removed.
            row.OpCode = OpCode.Nop;
            row.Operands = new();
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Checks whether an operand refers to result directly, or through the base, index, local or
    /// array of a composite operand, recursing through nested operands.
    /// </summary>
    private static bool Uses(object? operand, LocalVariable result) => operand switch
    {
        LocalVariable local => local == result,
        AddressOfOperand address => Uses(address.Value, result),
        MemoryOperand memory => Uses(memory.Base, result) || Uses(memory.Index, result),
        ISIL.FieldReference field => Uses(field.Local, result),
        ElementReference element => Uses(element.Array, result),
        _ => false,
    };
}
