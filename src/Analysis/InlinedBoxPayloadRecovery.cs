/*
 * Rewrites inlined boxing by first running Capture over a graph and then running Apply on the
 * plans it returns. Capture pairs each qualifying block copy with one earlier allocation in the
 * same block and records the unique frame store whose value the copy moves. Apply changes the
 * graph in place: it adds one temporary per store and value type, turns the allocation into a box
 * call and turns the copy into a Nop. Each plan keeps the FrameHomeVersions it was proven against,
 * and Apply rejects the whole batch if any of those proofs is no longer current.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers inlined boxing sequences: an object allocation followed by a block
/// copy of a uniquely stored frame payload into the object body, just past the
/// object header.  Such a sequence is rewritten into a single
/// il2cpp_vm_object_box call over a temporary holding the stored value.
/// </summary>
internal static class InlinedBoxPayloadRecovery
{
    /// <summary>
    /// Width is matched against the payload read width, and Result must be the allocating call's
    /// own destination.
    /// </summary>
    internal sealed record Allocation(Instruction Instruction, LocalVariable Result, TypeAnalysisContext ValueType, int Width);

    /// <summary>
    /// Store is the plain two-operand Move that defines the stored payload, Value is that Move's
    /// source operand, and IdentityAliases are the singly defined locals at offset zero from the
    /// allocation result, including the result itself.
    /// </summary>
    internal sealed record Plan(Allocation Allocation, Instruction Copy, Instruction Store, object Value, IReadOnlyList<LocalVariable> IdentityAliases, FrameHomeVersions Proof);

    /// The caller supplies the frame-home payload reads, the allocation
    /// recognizer, the block-copy predicate and the complete-length and
    /// scalar-value predicates.  This helper owns the final
    /// store/definition/dominance/consumer checks.
    internal static IReadOnlyList<Plan> Capture(
        ISILControlFlowGraph graph,
        FrameHomeVersions versions,
        IReadOnlyDictionary<Instruction, FrameHomeReadRequest> payloadReads,
        Func<Instruction, Allocation?> allocation,
        Func<Instruction, bool> blockCopy,
        Func<Instruction, object, Allocation, bool> completeLength,
        Func<object, Allocation, bool> scalarValue,
        int objectHeader)
    {
        // A non-positive header size or stale versions yields no plans.
        if (objectHeader <= 0 || !versions.IsCurrent)
            return [];
        var instructions = graph.Instructions;
        // Only locals written exactly once are kept, so any local written more than once fails
        // every Offset, alias and definition check.
        var definitions = instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable) row.Destination!).Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
        var blocks = instructions.ToDictionary(row => row, graph.FindBlockByInstruction);
        var allocations = instructions.Select(allocation).Where(item => item is not null).Cast<Allocation>().ToArray();
        var plans = new List<Plan>();
        // Built lazily, only when Before compares instructions from different blocks.
        DominatorInfo? dominance = null;

        // Resolves value as root plus a constant by following single definitions through Move and
        // through Add or Sub by an int or long constant. For example, t1 = root + 16 and t2 = t1 -
        // 4 give t2 an offset of 12. The active set stops cycles and caps the chain at 64 locals,
        // and each local is removed in finally so that other branches can walk it again.
        bool Offset(object? value, LocalVariable root, out long offset, HashSet<LocalVariable>? active = null)
        {
            offset = 0;
            if (ReferenceEquals(value, root)) return true;
            if (value is not LocalVariable local || !definitions.TryGetValue(local, out var producer) || producer.NumericConversion is not null || producer.WidthExtension is not null || producer.FloatingDomain is not null || producer.NarrowArithmeticBytes is not null) return false;
            active ??= [];
            if (active.Count >= 64 || !active.Add(local)) return false;
            try
            {
                if (producer.OpCode == OpCode.Move && producer.Operands.Count == 2)
                    return Offset(producer.Operands[1], root, out offset, active);
                if (producer.OpCode is OpCode.Add or OpCode.Sub && producer.Operands.Count == 3)
                {
                    long? constant = producer.Operands[2] switch { int x => x, long x => x, _ => null };
                    if (constant is null || !Offset(producer.Operands[1], root, out long baseOffset, active)) return false;
                    // The arithmetic is checked, so an overflowing offset rejects the chain
                    // instead of wrapping.
                    try { offset = producer.OpCode == OpCode.Add ? checked(baseOffset + constant.Value) : checked(baseOffset - constant.Value); return true; } catch (OverflowException) { return false; }
                }
                return false;
            }
            finally { active.Remove(local); }
        }
        // Also counts root-derived pointers that sit inside memory, field, address-of or element
        // operands.
        bool References(object? value, LocalVariable root)
        {
            if (Offset(value, root, out _)) return true;
            return value switch { MemoryOperand m => m.Base is not null && References(m.Base, root) || m.Index is not null && References(m.Index, root), FieldReference f => f.Local is not null && References(f.Local, root), AddressOfOperand a => References(a.Value, root), ElementReference e => References(e.Array, root), _ => false };
        }
        // Structural match without offset resolution, used to find any reader of the copy's return
        // value.
        bool Contains(object source, object value) => Equals(source, value) || source switch { MemoryOperand m => m.Base is not null && Contains(m.Base, value) || m.Index is not null && Contains(m.Index, value), FieldReference f => Equals(f.Local, value), AddressOfOperand a => Contains(a.Value, value), ElementReference e => Contains(e.Array, value), _ => false };
        bool Before(Instruction before, Instruction after)
        {
            // Across blocks, order is decided by dominance, and within a block by instruction
            // index.
            if (!ReferenceEquals(blocks[before], blocks[after])) return (dominance ??= new DominatorInfo(graph)).Dominates(blocks[before], blocks[after]);
            return blocks[before].Instructions.IndexOf(before) < blocks[after].Instructions.IndexOf(after);
        }

        foreach (var copy in instructions)
        {
            // Only a block copy with at least five operands whose tracked
            // payload read is its own first read is considered.
            if (copy.OpCode != OpCode.Call || copy.Operands.Count < 5 || !blockCopy(copy) || !payloadReads.TryGetValue(copy, out var consumed) || !ReferenceEquals(consumed.Instruction, copy) || consumed.Position != 0) continue;
            // Operand 3 must be the address of a frame local at exactly the tracked read's offset.
            // The unique store must start at source offset 0 and cover the full read width, and
            // its producer must be a plain Move with two operands.
            if (copy.Operands[3] is not AddressOfOperand { Value: LocalVariable source } || !MemoryValueModel.TryGetFrameOffset(source, out long sourceOffset) || sourceOffset != consumed.Location.Offset || !versions.TryGetUniqueStore(consumed, out var store, 250000) || store.SourceOffset != 0 || store.Width != consumed.Location.Width || store.Definition.Location.Width != consumed.Location.Width || store.Definition.Producer is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } payloadBox || payloadBox.Operands is not { Count: 2 } payloadExpression) continue;
            object? returned = copy.Destination;
            // The copy is later turned into a Nop, so a copy whose result is read anywhere is
            // skipped.
            if (returned is not null && instructions.Any(row => !ReferenceEquals(row, copy) && row.SourcesAndConstants.Any(source => Contains(source, returned)))) continue;
            foreach (var item in allocations)
            {
                // The allocation must produce an unprotected, singly defined
                // result in the copy's block, and the copy target must lie
                // exactly one object header past it.
                if (item.Width <= 0 || item.Width != consumed.Location.Width || Protected(item.Result) || item.Instruction.OpCode != OpCode.Call || !ReferenceEquals(item.Instruction.Destination, item.Result) || !definitions.TryGetValue(item.Result, out var allocationDefinition) || !ReferenceEquals(allocationDefinition, item.Instruction) || !blocks.TryGetValue(item.Instruction, out var allocationBlock) || !ReferenceEquals(allocationBlock, blocks[copy]) || !Offset(copy.Operands[2], item.Result, out long offset) || offset != objectHeader || !completeLength(copy, copy.Operands[4], item) || !scalarValue(payloadBox.Operands[1], item)) continue;
                var block = blocks[copy];
                int allocated = block.Instructions.IndexOf(item.Instruction);
                int copyIndex = block.Instructions.IndexOf(copy);
                // The payload Move must come before the allocation, because Apply places the
                // temporary just before that Move.
                if (allocated >= copyIndex || !Before(payloadBox, item.Instruction)) continue;
                // Any use of the fresh object between allocation and copy blocks the rewrite. The
                // only exception is a single definition that just derives another root-relative
                // pointer.
                bool retained = block.Instructions.Skip(allocated + 1).Take(copyIndex - allocated - 1).ToArray().Any(row => row.Operands.Any(source => References(source, item.Result)) && !(row.Destination is LocalVariable destination && definitions.TryGetValue(destination, out var defining) && ReferenceEquals(defining, row) && Offset(destination, item.Result, out _)));
                if (retained) continue;
                // Every alias is retyped as the object type in Apply, so a protected alias cancels
                // the plan.
                var aliases = definitions.Keys.Where(local => Offset(local, item.Result, out long localOffset) && localOffset == 0).ToArray();
                if (aliases.Any(Protected)) continue;
                plans.Add(new(item, copy, payloadBox, payloadBox.Operands[1], aliases, versions));
                // Only the first matching allocation is planned for each copy.
                break;
            }
        }
        return plans;
    }

    internal static bool Apply(
        ISILControlFlowGraph graph,
        IReadOnlyList<Plan> plans,
        ICollection<LocalVariable> locals,
        TypeAnalysisContext objectType)
    {
        // This check runs before any mutation, so a stale proof leaves the graph untouched.
        if (plans.Any(plan => !plan.Proof.IsCurrent)) return false;
        var names = new HashSet<string>(locals.Select(local => local.Register.Name));
        var temporaries = new Dictionary<(Instruction Store, TypeAnalysisContext Type), LocalVariable>();
        int unique = 0;
        foreach (var plan in plans)
        {
            var key = (plan.Store, plan.Allocation.ValueType);
            if (!temporaries.TryGetValue(key, out var local))
            {
                string name;
                // Counts up until the name clashes with no existing local or earlier temporary.
                do name = "box_payload_" + unique++; while (!names.Add(name));
                local = new(name, new(default, name, -1), plan.Allocation.ValueType);
                temporaries.Add(key, local);
                locals.Add(local);
                var block = graph.FindBlockByInstruction(plan.Store);
                // The temporary reads the same value as the store, at the store's position and
                // address.
                block.Instructions.Insert(block.Instructions.IndexOf(plan.Store), new(-1, OpCode.Move, local, plan.Value) { Address = plan.Store.Address, PreservesReadTiming = true });
            }
            // The allocation call now takes the result, the value type and the temporary in place
            // of its previous operands.
            plan.Allocation.Instruction.Operands = ["il2cpp_vm_object_box", plan.Allocation.Result, plan.Allocation.ValueType, local, "$boxed-value"];
            foreach (var alias in plan.IdentityAliases) { alias.Type = objectType; alias.TypeFromSiblingSlotVersion = false; }
            // The copy's return value was shown to be unread in Capture, so dropping it removes no
            // data.
            plan.Copy.OpCode = OpCode.Nop;
            plan.Copy.Operands = [];
        }
        // Reports whether any plan was applied.
        return plans.Count > 0;
    }

    /// <summary>
    /// Excludes this, parameters, method info, return buffers, call-signature-typed locals and
    /// locals with by-ref storage types.
    /// </summary>
    private static bool Protected(LocalVariable local) => local.IsThis || local.ParameterIndex >= 0 || local.IsMethodInfo || local.IsReturnBuffer || local.TypeFromCallSignature || local.ByRefReferenceStorageType is not null;
}
