/*
 * Rewrites a load whose address is an offset chosen by a phi at a two-way join, added to `this` or
 * a parameter. It becomes two direct reads, each in a new block inserted on one incoming edge, and
 * a phi merges them into the load's destination. Run(method) resolves each offset through
 * GuardedReferenceFieldRecovery and falls back to NativeFamilyReferenceGetterProof. The graph
 * overload wraps a plain field resolver. Both hand off to RunReads, which proves the whole pattern
 * before it changes the graph and reports whether any join was rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>Splits a read through a field offset merged from two branches into one field read per branch.</summary>
internal static class ConditionalFieldAddressRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // A method with no control flow graph is left unchanged and reports false.
        var graph = method.ControlFlowGraph;
        return graph != null && RunReads(
            graph, method.Locals, method.AppContext.Binary.PointerSizeBytes,
            (owner, offset) =>
            {
                var ownerType = owner.Type;
                // The owner and offset are repackaged as a pointer-sized memory operand so the
                // field resolver sees the same shape as the original load; an owner without a type
                // gets no field lookup and goes straight to the getter proof.
                var field = ownerType == null ? null : GuardedReferenceFieldRecovery.ResolveReferenceField(method, ownerType,
                    new MemoryOperand(owner, null, offset, 0, method.AppContext.Binary.PointerSizeBytes));
                return field != null
                    ? new GuardedReferenceFieldRecovery.Read(field)
                    : NativeFamilyReferenceGetterProof.Find(method, owner, offset);
            });
    }

    internal static bool Run(
        ISILControlFlowGraph graph,
        List<LocalVariable> locals,
        int pointerSize,
        Func<LocalVariable, long, FieldAnalysisContext?> resolve)
        => RunReads(graph, locals, pointerSize, (owner, offset) =>
        {
            // A resolved field becomes a Read; a null field makes RunReads skip that join.
            var field = resolve(owner, offset);
            return field == null ? null : new GuardedReferenceFieldRecovery.Read(field);
        });

    internal static bool RunReads(
        ISILControlFlowGraph graph,
        List<LocalVariable> locals,
        int pointerSize,
        Func<LocalVariable, long, GuardedReferenceFieldRecovery.Read?> resolve)
    {
        // Graphs with exceptional entries are not examined at all.
        if (graph.ExceptionalEntries.Count != 0)
            return false;
        var instructions = graph.Instructions;
        var changed = false;
        // A snapshot is enumerated, so blocks created inside the loop are never visited as join
        // candidates.
        foreach (var join in graph.Blocks.ToArray())
        {
            if (join.Predecessors.Count != 2)
                continue;
            var first = FirstRead(graph, join);
            // The load must be a plain move into a local from [slot + owner], where slot is the
            // merged offset, the scale is 0 or 1 and there is no addend.
            if (first is not { OpCode: var firstOpCode, Operands: { Count: 2 } joinOperands } || firstOpCode != OpCode.Move ||
                joinOperands[0] is not LocalVariable local ||
                joinOperands[1] is not MemoryOperand { Base: LocalVariable slot, Index: LocalVariable owner,
                    Scale: 0 or 1, Addend: 0 } address)
                continue;
            if (first.CarriesASpellableConversion || graph.IsRecoveryRoot(first) ||
                address.ValueSize != pointerSize || address.IsRecoveredLane ||
                (!owner.IsThis && owner.ParameterIndex < 0))
                continue;
            // The owner must never be reassigned or have its address taken anywhere, so its value
            // at the join equals its value on each incoming edge, where the new reads are placed.
            if (instructions.Any(r => r.Destination == owner ||
                                      r.Operands.Any(o => AddressOfOwner(o, owner))))
                continue;
            var slotDefinitions = instructions.Where(r => r.Destination == slot).ToArray();
            var address64 = slotDefinitions.FirstOrDefault();
            // Operand 0 of the phi is its destination and operands 1 and 2 are the two incoming
            // offsets.
            if (address64 is not { OpCode: OpCode.Phi, Operands.Count: 3 } ||
                !join.Instructions.Contains(address64) || graph.IsRecoveryRoot(address64))
                continue;
            var pins = address64.PhiPredecessors;
            // Each incoming block must reach the join by exactly one edge, so the single IndexOf
            // rewrites below hit the right slot. The slot must be used only by the load and its
            // phi, because both of those uses are removed.
            if (pins is not { Count: 2 } || ReferenceEquals(pins[0], pins[1]) ||
                pins.Any(p => !join.Predecessors.Contains(p) ||
                              p.Successors.Count(s => s == join) != 1) ||
                instructions.Any(r => r != first && r != address64 &&
                                      r.Operands.Any(o => Mentions(o, slot))) ||
                !Offset(address64.Operands[1], out var firstOffset) ||
                !Offset(address64.Operands[2], out var secondOffset))
                continue;
            var firstRead = resolve(owner, firstOffset);
            var secondRead = resolve(owner, secondOffset);
            // The two fields must share one type object because the merged local gets a single
            // type. Every other phi in the join must cover exactly the same two edges and take
            // only locals or numbers, so rewiring its predecessor list keeps it consistent.
            if (firstRead == null || secondRead == null ||
                !ReferenceEquals(firstRead.Field.FieldType, secondRead.Field.FieldType) ||
                join.Instructions.Where(r => r.OpCode == OpCode.Phi && !ReferenceEquals(r, address64))
                    .Any(r =>
                {
                    var operands = r.PhiPredecessors;
                    return operands is not { Count: 2 } ||
                           operands.Distinct().Count() != 2 ||
                           operands.Any(b => !pins.Contains(b)) ||
                           r.Operands.Skip(1).Any(o => o is not LocalVariable && !o.IsNumeric());
                }))
                continue;
            var materialized = new List<LocalVariable>();
            foreach (var (pin, read, offset) in new[]
                     {
                         (pins[0], firstRead, firstOffset),
                         (pins[1], secondRead, secondOffset)
                     })
            {
                var field = read.Field;
                var selected = graph.CreateBlock(BlockType.OneWay);
                // locals.Count grows after each Add, so the two new locals get distinct names.
                var value = new LocalVariable(
                    $"selected_field_{first.Index}_{locals.Count}",
                    new Register(null, $"selected_field_{locals.Count}"),
                    field.FieldType);
                locals.Add(value);
                materialized.Add(value);
                var getter = read.Getter;
                // A resolved getter becomes a call on the owner; otherwise a direct field
                // reference at the offset is read.
                var instruction = getter != null
                    ? new Instruction(first.Index, OpCode.Call, getter, value, owner)
                    : new Instruction(first.Index, OpCode.Move, value,
                        new FieldReference(field, owner, (int)offset)
                        {
                            NativeWidth = pointerSize,
                            ResolvedAgainst = owner.Type
                        });
                // The new read keeps the address of the load it replaces.
                instruction.Address = first.Address;
                instruction.PreservesReadTiming = true;
                selected.Instructions = new List<Instruction>
                {
                    instruction,
                    new(-1, OpCode.Jump, join)
                };
                selected.Predecessors = new List<Block> { pin };
                selected.Successors = new List<Block> { join };
                // The new block is spliced onto the edge. The successor list, any branch operand
                // targeting the join and the join's predecessor list are all redirected from the
                // incoming block to it.
                pin.Successors[pin.Successors.IndexOf(join)] = selected;
                foreach (var branch in pin.Instructions)
                    for (var i = 0; i < branch.Operands.Count; i++)
                        if (ReferenceEquals(branch.Operands[i], join))
                            branch.Operands[i] = selected;
                join.Predecessors[join.Predecessors.IndexOf(pin)] = selected;
                // Distinct is needed because phis may share one predecessor list; rewriting that
                // list twice would make the second IndexOf return -1.
                foreach (var predecessors in join.Instructions.Where(r => r.OpCode == OpCode.Phi)
                             .Select(r => r.PhiPredecessors).Distinct())
                    predecessors[predecessors.IndexOf(pin)] = selected;
            }
            // The offset phi is repurposed to define the original destination from the two new
            // values. The old load becomes a Nop. For example, offsets 0x10 from A and 0x18 from B
            // become local = phi(A: this.field@0x10, B: this.field@0x18).
            address64.Operands = new List<object> { local, materialized[0], materialized[1] };
            local.Type = firstRead.Field.FieldType;
            first.OpCode = OpCode.Nop;
            first.Operands = new List<object>();
            changed = true;
        }
        return changed;
    }

    private static Instruction? FirstRead(ISILControlFlowGraph graph, Block join)
    {
        // Walks forward through a straight chain of blocks, each with one successor whose only
        // predecessor is the current block, until a meaningful instruction is found.
        var block = join;
        while (true)
        {
            // Phis are skipped only in the join block itself; a later block in the chain returns
            // its first phi.
            var row = block.Instructions.FirstOrDefault(r =>
                r.OpCode != OpCode.Nop && (!ReferenceEquals(block, join) || r.OpCode != OpCode.Phi) &&
                !IsAddressCalculation(graph, r));
            if (row != null)
                return row;
            if (block.Successors is not { Count: 1 } successors)
                return null;
            var next = successors[0];
            if (next.Predecessors is not { Count: 1 } predecessors ||
                !ReferenceEquals(predecessors[0], block))
                return null;
            block = next;
        }
    }

    /// <summary>
    /// Matches dest = this + constant rows, so such an addition placed before the load does not
    /// stop FirstRead from reaching it.
    /// </summary>
    private static bool IsAddressCalculation(ISILControlFlowGraph graph, Instruction? row) =>
        row is { OpCode: OpCode.Add, Operands: { Count: 3 } operands } &&
        operands[0] is LocalVariable &&
        operands[1] is LocalVariable { IsThis: true } &&
        operands[2] is int or long &&
        row.NumericConversion == null &&
        !row.PreservesReadTiming &&
        !graph.IsRecoveryRoot(row);

    internal static bool Offset(object? value, out long offset)
    {
        // Unsupported types map to -1. A ulong above long.MaxValue turns negative after the cast,
        // so it is rejected too.
        offset = value switch
        {
            int signed => signed,
            uint unsigned => unsigned,
            long signed => signed,
            ulong unsigned => (long)unsigned,
            _ => -1
        };
        // The upper bound keeps the later (int)offset cast from overflowing.
        return offset is >= 0 and <= int.MaxValue;
    }

    /// <summary>
    /// True only where the owner appears under an address-of operand; a memory operand that uses
    /// the owner directly as base or index does not count.
    /// </summary>
    internal static bool AddressOfOwner(object? value, LocalVariable owner)
        => value switch
        {
            AddressOfOperand address => Mentions(address.Value, owner),
            MemoryOperand address => AddressOfOwner(address.Base, owner) || AddressOfOwner(address.Index, owner),
            _ => false
        };

    /// <summary>
    /// Searches recursively through address-of, memory, field and element operands for the exact
    /// local object.
    /// </summary>
    private static bool Mentions(object? value, LocalVariable local)
        => value switch
        {
            LocalVariable variable => ReferenceEquals(variable, local),
            AddressOfOperand address => Mentions(address.Value, local),
            MemoryOperand address => Mentions(address.Base, local) || Mentions(address.Index, local),
            FieldReference field => Mentions(field.Local, local),
            ElementReference element => Mentions(element.Array, local),
            _ => false
        };
}
