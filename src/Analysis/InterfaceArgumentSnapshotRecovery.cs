/*
 * Rewrites a call's by-address value-type argument back to the caller's own parameter local when
 * the native code only staged a full-size snapshot of that parameter in a stack slot before the
 * call. Run matches the staging around the call: one full-width load of the value into a
 * temporary, then a move of that temporary into the frame slot whose address is passed.
 * OriginalParameter then follows the temporary's single-definition copy chain back to a parameter
 * local and collects the plain copies of it. It rejects the proof if any instruction writes
 * through, takes the address of, or reads past the end of that value. Only when both succeed is
 * the argument entry replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class InterfaceArgumentSnapshotRecovery
{
    /// <summary>
    /// Edits arguments in place and returns nothing; method is the caller under analysis, target
    /// the called method, and nativeCall the call row inside block.
    /// </summary>
    internal static void Run(
        MethodAnalysisContext method,
        MethodAnalysisContext target,
        Instruction nativeCall,
        Block block,
        List<object> arguments
    )
    {
        // The list must hold exactly one more entry than target has parameters, so parameter i
        // maps to arguments[i + 1] and index 0 is never examined; any other count leaves the list
        // untouched.
        if (arguments.Count != target.Parameters.Count + 1)
            return;

        for (var i = 0; i < target.Parameters.Count; i++)
        {
            var type = target.Parameters[i].ParameterType;
            // Parameters with an override type, a wrapped type or a generic parameter type are
            // skipped, as are reference types.
            var typed = target.Parameters[i].OverrideParameterType != null
                || type is WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext;
            if (typed || !type.IsValueType)
                continue;

            // The argument must be the address of a local, and that local's stack offset
            // identifies the frame slot being passed.
            if (arguments[i + 1] is not AddressOfOperand { Value: LocalVariable bufferLocal })
                continue;
            // Only values wider than 8 bytes continue: a 16-byte struct passes, an 8-byte one is
            // skipped, as is any type whose layout cannot be computed.
            if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(
                    type,
                    method.AppContext.Binary.PointerSizeBytes,
                    0,
                    false,
                    out var inlineSize,
                    out _
                ) || inlineSize <= 8)
                continue;
            if (!ValueTypeStackBufferRecovery.TryGetStackOffset(bufferLocal, out var frameOffset))
                continue;

            // If nativeCall is not in block, IndexOf gives -1, Take yields nothing and the match
            // fails; otherwise LastOrDefault picks the nearest earlier write to the same frame
            // offset.
            var previous = block.Instructions.Take(block.Instructions.IndexOf(nativeCall)).ToArray();
            var componentStore = previous.LastOrDefault(row
                => row.Destination is LocalVariable local
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var offset)
                    && frameOffset == offset);
            // The nearest store must be a plain two-operand move from a local, with a recorded
            // frame access width equal to the full inline size, so a partial write of the slot
            // fails.
            if (componentStore == null || componentStore.OpCode != OpCode.Move)
                continue;
            var componentStoreOperands = componentStore.Operands;
            if (componentStoreOperands == null || componentStoreOperands.Count != 2 || !(componentStoreOperands[0] is LocalVariable))
                continue;
            var componentStoreSource = componentStoreOperands[1];
            if (componentStoreSource is not LocalVariable snapshot
                || componentStore.NumericConversion.HasValue
                || componentStore.WidthExtension.HasValue
                || method.FrameAccessWidths.GetValueOrDefault((componentStore, 0))
                    != inlineSize)
                continue;
            // The snapshot temporary must have exactly one definition in the whole graph, and it
            // must be a move with no conversion or extension.
            var snapshots = method.ControlFlowGraph.Instructions
                .Where(row => row.Destination == snapshot)
                .ToArray();
            if (snapshots is not [{ OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } loadSnapshot])
                continue;
            var loadSnapshotOperands = loadSnapshot.Operands;
            if (loadSnapshotOperands == null || loadSnapshotOperands.Count != 2)
                continue;
            // The load must read the whole value at offset 0 from a parentless field reference
            // based directly on a local, with no index or addend and exactly inlineSize bytes; the
            // base local's type and the field's declaring type must both match the parameter type.
            if (loadSnapshotOperands[1] is not FieldReference
                {
                    Parent: null,
                    Offset: 0,
                    Local: { Type: { } snapshotType } sourceBase,
                    Origin: { Base: LocalVariable sourceBacking, Index: null, Addend: 0, ValueSize: var valueSize } reference,
                    Field.DeclaringType: var fieldOwner
                })
                continue;
            if (sourceBase != sourceBacking
                || valueSize != inlineSize
                || !ValueTypeStackBufferRecovery.SameSnapshotType(snapshotType, type)
                || !ValueTypeStackBufferRecovery.SameSnapshotType(fieldOwner, type)
            )
                continue;

            // Walks sourceBase back to a parameter local; null means the chain or the uses of its
            // value could not be proven.
            var original = OriginalParameter(method, sourceBase, loadSnapshot, type);
            if (original == null)
                continue;
            // The load must lie in this block before the store. Between the load and the call only
            // no-ops, the store, and moves into locals without a frame offset may appear, and
            // nothing but the load, store and call may read the snapshot.
            var loadIndex = block.Instructions.IndexOf(loadSnapshot);
            var storeIndex = block.Instructions.IndexOf(componentStore);
            var callIndex = block.Instructions.IndexOf(nativeCall);
            // This proof only owns consecutive snapshot staging rows.
            if (loadIndex < 0 || loadIndex >= storeIndex
                || block.Instructions.Skip(loadIndex + 1).Take(callIndex - loadIndex - 1).Any(row
                    => row.OpCode != OpCode.Nop
                        && row != componentStore
                        && (row.OpCode != OpCode.Move
                            || row.Destination is not LocalVariable destination
                            || ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out _)))
                || method.ControlFlowGraph.Instructions.Any(row
                    => row != loadSnapshot
                        && row != componentStore
                        && row != nativeCall
                        && FrameReturnCopyRecovery.ReadsValue(row, snapshot)))
                continue;
            // The AddressOfOperand is replaced by the parameter local itself; later parameters are
            // still checked independently.
            arguments[i + 1] = original;
        }
    }

    /// <summary>
    /// Returns the parameter local whose value source holds at read, or null when that cannot be
    /// proven. Moves listed in componentStores are ignored by the alias scan; Run passes none.
    /// </summary>
    internal static LocalVariable? OriginalParameter(
        MethodAnalysisContext method,
        LocalVariable source,
        Instruction read,
        TypeAnalysisContext type,
        IReadOnlyCollection<Instruction>? componentStores = null
    )
    {
        var graph = method.ControlFlowGraph;
        // Any block with neither a predecessor nor a successor inside the graph makes the proof
        // fail before dominator information is built.
        if (graph.Blocks.Any(b => !b.Predecessors.Any(graph.Blocks.Contains)
            && !b.Successors.Any(graph.Blocks.Contains)))
            return null;

        var dominators = DominatorInfo.ForDominanceQueries(graph);
        var current = source;
        var seen = new HashSet<LocalVariable>();
        var currentUse = read;
        // A repeated local ends the walk. Parameter locals are handled on first visit, so a copy
        // cycle always fails the parameter check after the loop.
        while (seen.Add(current))
        {
            var definitions = graph.Instructions
                .Where(row => row.Destination == current)
                .ToArray();
            // A parameter ends the walk only if nothing in the graph assigns it, its index is in
            // range, and its declared type, with no override, matches type.
            if (current.ParameterIndex >= 0 && method.ParameterLocals.Contains(current))
            {
                if (definitions.Length != 0 || current.ParameterIndex >= method.Parameters.Count)
                    return null;
                var parameter = method.Parameters[current.ParameterIndex];
                if (parameter.OverrideParameterType == null
                    && ValueTypeStackBufferRecovery.SameSnapshotType(parameter.DefaultParameterType, type))
                    break;
                return null;
            }
            // Each other link needs exactly one definition, a plain two-operand move from another
            // local; for t2 = t1 and t1 = p0 the walk goes t2, t1, p0.
            if (definitions is not [{ OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: { Count: 2 } } definition]
                || definition.Operands![1] is not LocalVariable previous)
                return null;
            var definitionBlock = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(currentUse);
            // The definition's block must dominate the current use's block, and within one block
            // it must come first, so that copy reaches the use on every path.
            if (definitionBlock == null || useBlock == null
                || !dominators.Dominates(definitionBlock, useBlock)
                || (definitionBlock == useBlock
                    && definitionBlock.Instructions.IndexOf(definition)
                        >= definitionBlock.Instructions.IndexOf(currentUse)))
                return null;
            // The next link is checked against the definition just followed, not against the
            // original read.
            current = previous;
            currentUse = definition;
        }

        if (current.ParameterIndex < 0 || !method.ParameterLocals.Contains(current))
            return null;
        // Passes repeat until none adds a local, so copies such as b = a after a = p0 are
        // collected whatever their instruction order.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var definition in graph.Instructions)
            {
                if (definition.OpCode != OpCode.Move
                    || definition.Operands is not { Count: 2 } aliasOperands
                    || aliasOperands[0] is not LocalVariable alias
                    || aliasOperands[1] is not LocalVariable copied
                    || !seen.Contains(copied)
                    || seen.Contains(alias))
                    continue;

                // Component staging is a read of the original argument, not a value the caller
                // wrote back.
                if (componentStores != null && componentStores.Contains(definition))
                    continue;

                // A stack-frame copy is an address alias, not an ordinary
                // local whose every consumer must be proven. Its recorded
                // access width must match the parameter type's inline size.
                if (ValueTypeStackBufferRecovery.TryGetStackOffset(alias, out var frameOffset))
                {
                    // Frame-slot copies are never added to seen; a width mismatch or an unknown
                    // layout rejects the whole proof.
                    if (GenericFieldLayout.TryGetInlineSizeAndAlignment(
                            type,
                            method.AppContext.Binary.PointerSizeBytes,
                            0,
                            false,
                            out var inlineSize,
                            out _
                        )
                        && method.FrameAccessWidths.GetValueOrDefault((definition, 0))
                            == inlineSize)
                        continue;
                    return null;
                }

                // A temporary local is not authority merely because it copies
                // the proven chain. Every alias needs exactly one definition;
                // otherwise an unrelated branch or loop assignment can coexist
                // with the single value this function currently follows.
                if (graph.Instructions.Count(i => i.Destination == alias) != 1)
                    return null;

                changed |= seen.Add(alias);
            }
        }

        // Every instruction is checked against the final set of proven locals, and one disallowed
        // use fails the proof.
        foreach (var use in graph.Instructions)
        {
            // A write to memory or a field addressed through a proven local would change the
            // value, so it fails.
            if (use.Destination is FieldReference or MemoryOperand
                && Reads(use.Destination))
                return null;
            // Taking the address of a proven local anywhere, even nested in a memory base or field
            // parent, fails.
            if (use.Operands.Any(HasAddress))
                return null;
            if (!use.Operands.Any(Reads))
                continue;

            // Only plain moves into a local may consume the value: either a
            // transparent copy of a proven local, or a read of a component that
            // lies within the aggregate's inline size.
            if (use.OpCode != OpCode.Move
                || use.NumericConversion != null
                || use.WidthExtension != null
                || use.Operands is not { Count: 2 } useOperands
                || useOperands[0] is not LocalVariable destination)
                return null;
            // This also admits the alias definitions gathered above, whose operand 0 is itself
            // proven and so counts as a read.
            if (useOperands[1] is LocalVariable readOperand && seen.Contains(readOperand))
                continue;

            var memoryOperand = useOperands[1] as MemoryOperand?
                ?? (useOperands[1] as FieldReference)?.Origin;
            // A component read must stay inside the value: for a 24-byte type, Addend 16 with
            // ValueSize 8 passes since 16 <= 24 - 8, while Addend 20 fails; the destination must
            // not be a proven local.
            if (memoryOperand is { Base: LocalVariable baseLocal } memory
                && memory.Index == null
                && seen.Contains(baseLocal)
                && memory.Addend >= 0
                && memory.ValueSize > 0
                && GenericFieldLayout.TryGetInlineSizeAndAlignment(
                    type,
                    method.AppContext.Binary.PointerSizeBytes,
                    0,
                    false,
                    out var componentSize,
                    out _
                )
                && memory.Addend <= componentSize - memory.ValueSize
                && !seen.Contains(destination))
                continue;
            return null;
        }
        // current is the parameter local reached by the backward walk.
        return current;

        // A local reads the value when it is proven; an address, field reference or memory operand
        // does when its target, field base, memory base or index does.
        bool Reads(object? operand) =>
            operand is LocalVariable local
                ? seen.Contains(local)
                : operand is AddressOfOperand address
                    ? Reads(address.Value)
                    : operand is FieldReference { Local: { } fieldBase } && seen.Contains(fieldBase)
                        || (operand as MemoryOperand? ?? (operand as FieldReference)?.Origin) is
                            { Base: var reference, Index: var index }
                        && (Reads(reference) || Reads(index));

        // Finds an AddressOfOperand over a proven local at any depth, looking through memory
        // bases, indexes and field parents.
        bool HasAddress(object? operand) =>
            operand is AddressOfOperand address
                ? Reads(address.Value) || HasAddress(address.Value)
                : operand is MemoryOperand memory
                    ? HasAddress(memory.Base) || HasAddress(memory.Index)
                    : operand is FieldReference { Parent: { } parent } && HasAddress(parent);
    }
}
