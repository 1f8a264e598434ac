/*
 * Recognizes a call whose struct result (9 to 32 bytes) comes back through a leading return
 * buffer. The result must be loaded whole, copied once into a stack slot, and then read only at
 * its offset-0 field. Run rewrites that pattern so those reads take the field straight from a new
 * temporary local. Before rewriting, it checks in stages that each value involved has one
 * definition and no other users, that the call dominates the load, and that nothing else touches
 * the slot's bytes while the copy lives. SafeLayout vets the return type's layout, while
 * ReadOperands, Contains, EscapesRange and HasFrameAddress walk operands for the use and address
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class InterfaceReturnSliceRecovery
{
    /// <summary>
    /// Returns true only after editing the load, store and reads in place; reason holds the last
    /// stage reached, so on false it tells which check rejected the pattern.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, Instruction call, Block block, out string reason)
    {
        reason = "call";
        var graph = method.ControlFlowGraph;
        // The call must take the callee and its result local as its first two operands and write
        // through a leading return buffer for that same callee; a 16-byte return type passes the
        // size test, an 8-byte one does not.
        if (graph == null || call.OpCode != OpCode.Call || call.Operands is not { Count: >= 2 }
            || call.Operands[0] is not MethodAnalysisContext native || call.Operands[1] is not LocalVariable nativeResult
            || !ReferenceEquals(call.NativeLeadingReturnBufferTarget, native) ||
            ObjectFieldZeroRecovery.ExactSize(native.ReturnType, method) is not { } extent ||
            extent is <= 8 or > 32 || !SafeLayout(native.ReturnType, method, extent)) return false;
        var rows = graph.Instructions;
        // Maps each local to every instruction in the graph that writes it; Single and
        // HasFrameAddress use this to prove a lone definition or trace where a value came from.
        var definitions = rows.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!).ToDictionary(
                group => group.Key, group => group.ToArray());
        reason = "load";
        // A load must copy the whole struct from offset 0 of the result pointer, with no index and
        // a width equal to extent.
        var loads = block.Instructions.Where(row =>
            row.OpCode == OpCode.Move && row.Operands is { Count: 2 } loadOperands &&
            loadOperands[0] is LocalVariable &&
            loadOperands[1] is MemoryOperand { Base: LocalVariable source, Index: null, Addend: 0 } memory
            && ReferenceEquals(source, nativeResult) && memory.ValueSize == extent).ToArray();
        if (loads.Length != 1 || !Single(nativeResult, call)) return false;
        var load = loads[0];
        var loaded = (LocalVariable)load.Operands[0];
        var linear = new List<Instruction>();
        var blocks = new HashSet<Block>();
        var candidate = block;
        // Extends the block into a straight-line run of at most 32 blocks, following lone
        // successors that have no other predecessor and stopping after a block that ends in a
        // jump, so positions in linear follow one execution order.
        while (blocks.Count < 32 && blocks.Add(candidate))
        {
            linear.AddRange(candidate.Instructions);
            var blockKind = candidate.Instructions.LastOrDefault()?.OpCode;
            if (blockKind is OpCode.Jump or OpCode.IndirectJump or OpCode.ConditionalJump ||
                candidate.Successors.Count != 1 || candidate.Successors[0].Predecessors.Count != 1) break;
            candidate = candidate.Successors[0];
        }

        // linear begins with the block's own instructions, so this is also the load's position
        // inside block, as the dominance check assumes.
        var loadIndex = linear.IndexOf(load);
        var store = linear.Skip(loadIndex + 1).FirstOrDefault(row => row.OpCode != OpCode.Nop);
        reason = "store";
        // The store must move the loaded value into a stack-slot local at offset start, writing
        // exactly extent bytes, with no conversion or widening on either instruction; the loaded
        // value and the slot each have only this one definition.
        if (store is not { OpCode: OpCode.Move, Operands: [LocalVariable stackLocal, LocalVariable valueSource] } ||
            !ReferenceEquals(valueSource, loaded) || !Single(loaded, load) || !Single(stackLocal, store) ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(stackLocal, out var start) ||
            method.FrameAccessWidths.GetValueOrDefault((store, 0)) != extent ||
            load.NumericConversion is not null || load.WidthExtension is not null ||
            store.NumericConversion is not null || store.WidthExtension is not null) return false;
        reason = "dominance";
        var callBlock = graph.FindBlockByInstruction(call);
        if (callBlock is null) return false;
        var dominator = DominatorInfo.ForDominanceQueries(graph);
        // If the call and load share a block the call must come first, and no other call may sit
        // before the load in that block.
        if (!dominator.Dominates(callBlock, block) ||
            (ReferenceEquals(callBlock, block) && block.Instructions.IndexOf(call) >= loadIndex) ||
            block.Instructions.Take(loadIndex).Any(row => row.IsCall && !ReferenceEquals(row, call))) return false;
        var reads = new List<Instruction>();
        reason = "uses";
        // The result may feed only the load and the loaded value only the store; the slot may be
        // read only by later moves in the straight-line run or by phis whose values reach nothing
        // but other phis.
        foreach (var row in rows)
        foreach (var operand in ReadOperands(row))
        {
            if ((Contains(operand, nativeResult) && !ReferenceEquals(row, load)) ||
                (Contains(operand, loaded) && !ReferenceEquals(row, store))) return false;
            if (!Contains(operand, stackLocal)) continue;
            if (operand is LocalVariable && row.OpCode == OpCode.Phi && Phi(row)) continue;
            // A qualifying read moves the slot, unconverted, into a local with a single
            // definition, and sits after the store in linear so it sees the stored value.
            if (row.OpCode == OpCode.Move && row.Operands is { Count: 2 } readOperands &&
                readOperands[0] is LocalVariable read && readOperands[1] is LocalVariable source &&
                ReferenceEquals(source, stackLocal) && Single(read, row) && row.NumericConversion is null &&
                row.WidthExtension is null && linear.Contains(row) && linear.IndexOf(row) > linear.IndexOf(store))
            {
                reads.Add(row);
                continue;
            }

            return false;
        }

        if (reads.Count == 0) return false;
        reason = "field";
        // Only the non-static field at offset 0 is redirected; its inline width must be positive
        // and below extent, every read must access exactly that width, and a typed destination
        // must match the field type.
        var field = FrameReturnCopyRecovery.FindExactInlineField(native.ReturnType, 0);
        if (field is null || field.IsStatic || !GenericFieldLayout.TryGetInlineSizeAndAlignment(
                field.FieldType, method.AppContext.Binary.PointerSizeBytes, 0, false,
                out var width, out _) || width <= 0 || width >= extent ||
            reads.Any(read => method.FrameAccessWidths.GetValueOrDefault((read, 1)) != width ||
                              ((LocalVariable)read.Operands[0]).Type is { } readType &&
                              !ValueTypeStackBufferRecovery.SameSnapshotType(readType, field.FieldType)))
            return false;
        reason = "lifetime";
        // Any address taken of a non-stack value, or of a frame slot below start + extent,
        // anywhere in the method rejects the pattern.
        if (rows.SelectMany(row => row.Operands).Any(operand =>
                EscapesRange(operand, start, extent))) return false;
        var lastRead = reads.Max(row => linear.IndexOf(row));
        for (var i = loadIndex; i <= lastRead; i++)
        {
            var row = linear[i];
            if (row.Operands.Any(operand => HasFrameAddress(operand, definitions, [])))
                return false;
            for (var operand = 0; operand < row.Operands.Count; operand++)
            {
                if (row.Operands[operand] is not LocalVariable local ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var offset) ||
                    ReferenceEquals(row, store) && operand == 0 ||
                    reads.Contains(row) && operand == 1) continue;
                var width2 = method.FrameAccessWidths.GetValueOrDefault((row, operand));
                // A zero width rejects; otherwise with start 0x40 and extent 24, an 8-byte access
                // at 0x50 overlaps and rejects while one at 0x58 does not.
                if (width2 <= 0 || offset < start + (long)extent && start < (long)offset + width2) return false;
            }
        }

        var temporary = new LocalVariable(
            "interface_copy_" + load.Index,
            new Register(null, "interface_copy_" + load.Index, -1),
            native.ReturnType);
        method.Locals.Add(temporary);
        // The load now copies the whole result into the temporary and keeps its read timing, the
        // store becomes a Nop, and each read becomes a field reference into the temporary at the
        // field's width.
        load.Operands = [temporary, nativeResult];
        load.PreservesReadTiming = true;
        store.OpCode = OpCode.Nop;
        store.Operands = [];
        foreach (var read in reads)
            read.Operands[1] = new FieldReference(field, temporary, 0, null) { NativeWidth = width };
        reason = "accepted";
        return true;

        // True when local has exactly one defining instruction and it is definition.
        bool Single(LocalVariable local, Instruction definition)
        {
            return definitions.TryGetValue(local, out var found) && found.Length == 1 &&
                   ReferenceEquals(found[0], definition);
        }

        // Follows phis through their users; succeeds only if each is a phi with a single
        // definition and every reader of its destination is another phi taking it as a plain
        // local, and visited stops cycles.
        bool Phi(Instruction first)
        {
            var pending = new Stack<Instruction>();
            var visited = new HashSet<Instruction>();
            pending.Push(first);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!visited.Add(current)) continue;
                if (current.OpCode != OpCode.Phi || current.Destination is not LocalVariable target ||
                    !Single(target, current)) return false;
                foreach (var user in rows)
                foreach (var value in ReadOperands(user))
                {
                    if (!Contains(value, target)) continue;
                    if (user.OpCode != OpCode.Phi || value is not LocalVariable) return false;
                    pending.Push(user);
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Accepts only when at least one instance field exists, each has a positive size, none overlap
    /// and each ends within extent; fields (0,8) and (8,8) with extent 16 pass, the second ending
    /// exactly at 16.
    /// </summary>
    private static bool SafeLayout(TypeAnalysisContext type, MethodAnalysisContext method, int extent)
    {
        var fields = new List<(int Offset, int Size)>();
        if (type is GenericInstanceTypeAnalysisContext generic)
        {
            // Generic instances need arguments that are neither generic instances nor type
            // parameters, and a layout from GenericFieldLayout.Get with WidthsAreStoodIn false.
            if (generic.GenericArguments.Any(argument => argument is GenericInstanceTypeAnalysisContext or
                    { Type: Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR }) ||
                GenericFieldLayout.Get(type) is not { WidthsAreStoodIn: false } layout) return false;
            fields.AddRange(layout.Fields.Select(field => (field.Offset, field.Size)));
        }
        else if (GenericFieldLayout.NeedsComputedLayout(type)) return false;
        else
        {
            foreach (var field in type.Fields.Where(field => !field.IsStatic))
                if (field.BackingData is null || !GenericFieldLayout.TryGetInlineSizeAndAlignment(
                        field.FieldType, method.AppContext.Binary.PointerSizeBytes, 0, false,
                        out var size, out _)) return false;
                else fields.Add((field.Offset, size));
        }

        var position = 0;
        foreach (var (offset, size) in fields.OrderBy(field => field.Offset))
        {
            if (offset < position || size <= 0 || offset > extent - size) return false;
            position = offset + size;
        }

        return fields.Count > 0;
    }

    private static IEnumerable<object?> ReadOperands(Instruction row)
    {
        // When the instruction writes a local, its destination operand is dropped: index 1 for
        // calls, after the callee, and index 0 otherwise.
        return row.Operands.Where((_, index) => row.Destination is not LocalVariable || index !=
            (row.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0));
    }

    private static bool Contains(object? operand, LocalVariable local)
    {
        return operand switch
        {
            LocalVariable left => ReferenceEquals(left, local),
            MemoryOperand memory => Contains(memory.Base, local) || Contains(memory.Index, local),
            AddressOfOperand address => Contains(address.Value, local),
            FieldReference field => ReferenceEquals(field.Local, local) || Contains(field.Parent, local),
            _ => false
        };
    }

    /// <summary>
    /// An address-of escapes when its target is not a stack local or lies below start + extent;
    /// field and memory operands are searched through their parts.
    /// </summary>
    private static bool EscapesRange(object? operand, int start, int extent)
    {
        return operand switch
        {
            AddressOfOperand { Value: LocalVariable local } => !ValueTypeStackBufferRecovery
                .TryGetStackOffset(local, out var offset) || offset < start + (long)extent,
            AddressOfOperand => true,
            FieldReference field => EscapesRange(field.Parent, start, extent),
            MemoryOperand memory => EscapesRange(memory.Base, start, extent) ||
                                    EscapesRange(memory.Index, start, extent),
            _ => false
        };
    }

    /// <summary>
    /// Traces an operand back through moves, address loads, numeric casts and adds among its
    /// definitions to see whether it could hold a frame address.
    /// </summary>
    private static bool HasFrameAddress(object? operand,
        IReadOnlyDictionary<LocalVariable, Instruction[]> definitions, HashSet<LocalVariable> seen)
    {
        switch (operand)
        {
            case AddressOfOperand {Value: LocalVariable address}:
                return ValueTypeStackBufferRecovery.TryGetStackOffset(address, out _);
            case AddressOfOperand other when HasFrameAddress(other.Value, definitions, seen):
            // Once seen holds 32 locals the answer is true; a local already in seen matches no
            // case and falls to false.
            case LocalVariable local when seen.Count >= 32 || seen.Add(local) &&
                                          definitions.TryGetValue(local, out var rows) && rows.Any(row =>
                                              row.OpCode is OpCode.Move or OpCode.LoadAddress or OpCode.NumericCast or OpCode.Add &&
                                              row.Operands.Skip(1).Any(value => HasFrameAddress(value, definitions, seen))):
            case FieldReference field when field.Local is not null &&
                                           ValueTypeStackBufferRecovery.TryGetStackOffset(field.Local, out _) ||
                                           HasFrameAddress(field.Parent, definitions, seen):
            case MemoryOperand memory when memory.Base is LocalVariable baseLocal &&
                                           ValueTypeStackBufferRecovery.TryGetStackOffset(baseLocal, out _) ||
                                           HasFrameAddress(memory.Base, definitions, seen) ||
                                           HasFrameAddress(memory.Index, definitions, seen):
                return true;
            default:
                return false;
        }
    }
}
