/*
 * Rewrites a method's control-flow graph so that a static void call that writes a value-type out
 * parameter into a zero-filled stack buffer writes into a new typed local instead. The match needs
 * four things. The buffer is zeroed just before the call. The call gets the buffer's address,
 * possibly through a chain of plain moves. Right after the call, load/store Move pairs copy the
 * buffer piece by piece into a second stack region, and that region's address later goes to
 * another static call. When every check holds, the first load reads the new local whole, the first
 * store writes it whole, and the other piecewise moves become Nops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class CallFrameOutputRecovery
{
    /// <summary>
    /// Works only on 64-bit PE binaries and returns false for any other binary without touching the
    /// graph. Sizes come from the inline layout with 8-byte pointers, and a type whose layout
    /// cannot be computed gets size 0.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        var binary = method.AppContext.Binary;
        if (binary is not LibCpp2IL.PE.PE || binary.is32Bit)
            return false;

        return Run(method.ControlFlowGraph!, method.FrameAccessWidths, item =>
        {
            if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(item, 8, 0, false, out var size, out _))
                return 0;

            return size;
        }, HasOriginalSignature, method.Locals, method.ClaimedReturnCopyStores, method.AppContext.ValueModel);
    }

    /// <summary>
    /// A target qualifies only if it has a definition and neither it nor any of its parameters
    /// carries overridden attributes or types, so the Out flags and parameter types read later come
    /// straight from the definition.
    /// </summary>
    internal static bool HasOriginalSignature(MethodAnalysisContext target)
        => target.Definition is not null
           && !target.OverrideAttributes.HasValue
           && target.OverrideReturnType is null
           && !target.OverrideImplAttributes.HasValue
           && target.Parameters.All(p => !p.OverrideAttributes.HasValue && p.OverrideParameterType is null);

    /// <summary>
    /// Returns true if at least one call was rewritten. Because the parameter loop breaks after a
    /// rewrite, each call has at most one out parameter rewritten per run.
    /// </summary>
    internal static bool Run(
        ISILControlFlowGraph graph,
        Dictionary<(Instruction Instruction, int Slot), int> widths,
        Func<TypeAnalysisContext, int> size,
        Func<MethodAnalysisContext, bool> original,
        ICollection<LocalVariable> locals,
        ICollection<Instruction> claimed,
        ValueModelMode mode = ValueModelMode.Calls
    )
    {
        if (!mode.HasFlag(ValueModelMode.Calls))
            return false;

        var rows = graph.Instructions;
        // Only locals with exactly one defining instruction are in this map, so every successful
        // lookup below also proves the local is assigned once.
        var definitions = rows.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        var changed = false;

        // Loops over a snapshot of the instruction list, because matched instructions are edited
        // in place during the loop.
        foreach (var call in rows.ToArray())
        {
            // The target must be a static, non-generic, void method with an unmodified signature,
            // in a non-generic type, and the call must carry exactly two operands more than the
            // target has parameters.
            if (call.OpCode != OpCode.CallVoid || call.Operands is not [MethodAnalysisContext { IsStatic: true } target, ..]
                || !original(target) || call.Operands.Count != target.Parameters.Count + 2 || target.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID
                || target is ConcreteGenericMethodAnalysisContext || target.GenericParameters.Count != 0 || target.DeclaringType is GenericInstanceTypeAnalysisContext
                || target.DeclaringType?.GenericParameters.Count != 0)
                continue;

            var block = graph.FindBlockByInstruction(call);
            if (block is null)
                continue;

            foreach (var parameter in target.Parameters)
            {
                if ((parameter.Attributes & System.Reflection.ParameterAttributes.Out) == 0
                    || parameter.ParameterType is not ByRefTypeAnalysisContext { ElementType: { IsValueType: true } type } )
                    continue;

                var extent = size(type);
                // Operand 0 holds the target, so this parameter's pointer is read from
                // ParameterIndex + 1.
                var pointerSlot = parameter.ParameterIndex + 1;
                var addressCopies = new HashSet<Instruction>();
                var value = call.Operands[pointerSlot];
                var addressCopySources = new HashSet<LocalVariable>();
                // Walks back through plain single-definition Move copies of the pointer, for
                // example t2 = t1 with t1 = &buf, to reach the original address.
                // addressCopySources ends the walk if the chain loops.
                while (value is LocalVariable sourceValue && addressCopySources.Add(sourceValue)
                    && definitions.TryGetValue(sourceValue, out var addressCopy) && addressCopy is not null
                    && addressCopy.OpCode == OpCode.Move && addressCopy.Operands?.Count == 2
                    && addressCopy.NumericConversion is null && addressCopy.WidthExtension is null)
                {
                    addressCopies.Add(addressCopy);
                    value = addressCopy.Operands[1];
                }

                // The chain must end at the address of a stack local, and that local's offset
                // becomes the start of the output buffer.
                if (value is not AddressOfOperand { Value: LocalVariable source }
                    || !ValueTypeStackBufferRecovery.TryGetStackOffset(source, out var start))
                    continue;

                var callIndex = block.Instructions.IndexOf(call);
                if (!IsStackRegionClear(block, callIndex, start, extent))
                    continue;

                var loads = new Dictionary<LocalVariable, (Instruction Load, int Offset, int Width)>();
                var stores = new List<Instruction>();
                var covered = new HashSet<int>();
                int? destinationStart = null;
                // Scans at most 24 instructions after the call within the same block. Nops are
                // skipped, and any other instruction that is not a plain Move ends the scan.
                for (var i = callIndex + 1; i < block.Instructions.Count && i <= callIndex + 24; i++)
                {
                    var row = block.Instructions[i];
                    if (row.OpCode == OpCode.Nop)
                        continue;
                    if (row.OpCode != OpCode.Move || row.NumericConversion is not null || row.WidthExtension is not null)
                        break;

                    // Load step: a local is read from a stack slot inside the buffer. With start
                    // 0x20 and extent 16, a load from 0x28 of width 8 is recorded at relative
                    // offset 8. A load from 0x2C of width 8 would end at 0x34, past 0x30, and ends
                    // the scan.
                    if (row.Operands is [LocalVariable moved, LocalVariable loadedPointer]
                        && ValueTypeStackBufferRecovery.TryGetStackOffset(loadedPointer, out var outputOffset))
                    {
                        var loadWidth = widths.GetValueOrDefault((row, 1));
                        if (outputOffset < start || loadWidth <= 0
                            || (long)outputOffset + loadWidth > (long)start + extent
                            || !definitions.TryGetValue(moved, out var loadDefinition) || !ReferenceEquals(loadDefinition, row)
                            || !loads.TryAdd(moved, (row, outputOffset - start, loadWidth)))
                            break;
                        continue;
                    }

                    // Store step: a loaded value is written to another stack slot. Each store must
                    // imply the same destination base, match its load's width, and be the only
                    // definition of that slot.
                    if (row.Operands is [LocalVariable destinationPointer, LocalVariable copiedValue]
                        && ValueTypeStackBufferRecovery.TryGetStackOffset(destinationPointer, out var destinationOffset)
                        && loads.TryGetValue(copiedValue, out var load))
                    {
                        // Example: loads at relative offsets 0 and 8, stored to 0x40 and 0x48,
                        // both give destinationStart 0x40 and together cover bytes 0 to 15 of a
                        // 16-byte buffer.
                        destinationStart ??= destinationOffset - load.Offset;
                        var candidateStart = destinationOffset - load.Offset;
                        if (candidateStart != destinationStart || widths.GetValueOrDefault((row, 0)) != load.Width
                            || !definitions.TryGetValue(destinationPointer, out var copyDefinition) || !ReferenceEquals(copyDefinition, row))
                            break;
                        for (var offset = load.Offset; offset < load.Offset + load.Width; offset++)
                            covered.Add(offset);
                        stores.Add(row);
                        if (covered.Count == extent)
                            break;
                        continue;
                    }

                    // Other moves may sit between the pairs only if they write a non-stack local
                    // from an address or integer constant; anything else ends the scan.
                    if (row.Destination is not LocalVariable writtenValue || ValueTypeStackBufferRecovery.TryGetStackOffset(writtenValue, out _)
                        || row.Operands[1] is not (AddressOfOperand or int or long))
                        break;
                }

                // Requires every byte to be covered, one store per load, and each loaded local to
                // be read exactly once in the whole graph, by its store.
                if (covered.Count != extent || loads.Count != stores.Count
                    || loads.Keys.Any(v => graph.Instructions.Sum(r => r.Sources.Sum(o => Reads(o, v))) != 1))
                    continue;
                // Apart from the address copies and the recorded loads, no instruction may touch
                // the buffer other than by writing it as a plain local destination.
                var permittedReads = addressCopies.Concat(loads.Values.Select(l => l.Load)).ToHashSet();
                if (graph.Instructions.Any(r => r.OpCode != OpCode.Nop && !permittedReads.Contains(r) && IsStackRegionAccessed(r, start, extent)))
                    continue;
                // Each local in the address chain, including the pointer passed to the call, must
                // be read exactly once.
                if (addressCopySources.Any(v => graph.Instructions.Sum(r => r.Sources.Sum(o => Reads(o, v))) != 1))
                    continue;

                // Exactly one other instruction may touch the destination region. It must be a
                // Move that puts the address of the slot at destinationStart into a pointer that
                // is read only once. A later static call in the block, after the last store, must
                // pass that pointer for a parameter of the same snapshot type.
                var stale = graph.Instructions.Where(r => r.OpCode != OpCode.Nop && !stores.Contains(r) && IsStackRegionAccessed(r, destinationStart!.Value, extent)).ToArray();
                if (stale.Length != 1 || stale[0] is not { OpCode: OpCode.Move, Operands.Count: 2 } staleCopy
                    || staleCopy.Operands[0] is not LocalVariable stalePointer
                    || staleCopy.Operands[1] is not AddressOfOperand { Value: LocalVariable staleOutput }
                    || graph.Instructions.Sum(r => r.Sources.Sum(o => Reads(o, stalePointer))) != 1
                    || !ValueTypeStackBufferRecovery.TryGetStackOffset(staleOutput, out var staleOutputOffset)
                    || staleOutputOffset != destinationStart
                    || !block.Instructions.Skip(block.Instructions.IndexOf(stores.Last()) + 1).Any(r => r.OpCode == OpCode.Call
                        && r.Operands[0] is MethodAnalysisContext { IsStatic: true } consumer
                        && consumer.Parameters.Select((p, index) => (p, index)).Any(p => ValueTypeStackBufferRecovery.SameSnapshotType(p.p.ParameterType, type)
                            && r.Operands.Count > p.index + 2 && ReferenceEquals(r.Operands[p.index + 2], stalePointer))))
                    continue;

                // The earliest load must read relative offset 0, and the earliest store must copy
                // that same load's local; these two become the whole-value copy.
                var captureLoad = loads.Values.OrderBy(l => block.Instructions.IndexOf(l.Load)).First().Load;
                var captureStore = stores.OrderBy(r => block.Instructions.IndexOf(r)).First();
                if (loads[(LocalVariable)captureLoad.Destination!].Offset != 0 || captureStore.Operands[1] != captureLoad.Destination)
                    continue;

                // The new local's register is named after the call address in hex.
                var output = new LocalVariable("callOutput", new Register(null, $"call_output_{call.Address:X}", -1), type);
                locals.Add(output);
                // The call now writes into the new local, and the capture load reads it directly.
                // Both capture moves take the value type and use the full extent as their width.
                call.Operands[pointerSlot] = new AddressOfOperand(output);
                captureLoad.Operands[1] = output;
                ((LocalVariable)captureLoad.Destination!).Type = type;
                captureLoad.PreservesReadTiming = true;
                ((LocalVariable)captureStore.Destination!).Type = type;
                captureStore.PreservesReadTiming = true;
                widths[(captureLoad, 1)] = extent;
                widths[(captureStore, 0)] = extent;
                // The other piecewise loads are emptied. Every store is added to claimed, and
                // every store except the capture store is emptied too.
                foreach (var loadMove in loads.Values.Where(l => !ReferenceEquals(l.Load, captureLoad)))
                    Nop(loadMove.Load);
                foreach (var copy in stores)
                {
                    claimed.Add(copy);
                    if (!ReferenceEquals(copy, captureStore))
                        Nop(copy);
                }
                changed = true;
                break;
            }
        }

        return changed;

        // True when any operand overlaps the region, except a local destination at index 0. Each
        // operand uses its recorded width, or 1 when none is recorded.
        bool IsStackRegionAccessed(Instruction row, int regionStart, int regionExtent)
            => row.Operands.Select((o, index) => (o, index)).Any(p =>
                (p.index != 0 || row.Destination is not LocalVariable)
                && Touches(p.o, regionStart, regionExtent, widths.GetValueOrDefault((row, p.index), 1)));

        // Walks back at most 32 instructions before the call and returns true only once zeroing
        // moves cover every byte of the region. It returns false on a call or a write to memory or
        // a field. It also returns false on a stack write with unknown width, on one that only
        // partly overlaps the region, and on one storing a value not proven zero.
        bool IsStackRegionClear(Block region, int callPosition, int regionStart, int regionExtent)
        {
            var written = new HashSet<int>();
            for (var index = callPosition - 1; index >= 0 && index >= callPosition - 32; index--)
            {
                var row = region.Instructions[index];
                if (row.OpCode == OpCode.Nop)
                    continue;
                if (row.IsCall || row.Destination is MemoryOperand or FieldReference)
                    return false;
                if (row.Destination is not LocalVariable destination || !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset))
                    continue;

                var width = widths.GetValueOrDefault((row, 0));
                if (width <= 0)
                    return false;
                // For the region 0x20 to 0x30, a write starting at 0x30 or ending at 0x20 lies
                // outside the region and is skipped.
                if (offset >= (long)regionStart + regionExtent || (long)offset + width <= regionStart)
                    continue;

                if (row.OpCode != OpCode.Move || row.NumericConversion is not null || row.WidthExtension is not null
                    || offset < regionStart || (long)offset + width > (long)regionStart + regionExtent
                    || !IsZero(row.Operands[1], new HashSet<LocalVariable>()))
                    return false;

                for (var slot = offset - regionStart; slot < offset - regionStart + width; slot++)
                    written.Add(slot);
                if (written.Count == regionExtent)
                    return true;
            }

            return false;
        }

        // A value counts as zero if it is an integer literal 0. It also counts as zero if it is a
        // non-stack local whose single definition is a plain Move of a zero. The check follows at
        // most 16 locals and never revisits one.
        bool IsZero(object? candidate, HashSet<LocalVariable> seen) => candidate switch
        {
            int number => number == 0,
            long number => number == 0,
            uint number => number == 0,
            ulong number => number == 0,
            LocalVariable local => !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _)
                && seen.Count < 16 && seen.Add(local)
                && definitions.TryGetValue(local, out var definition)
                && definition is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null }
                && IsZero(definition.Operands[1], seen),
            _ => false,
        };
    }

    /// <summary>
    /// Any non-constant memory operand counts as touching the region. A field reference counts when
    /// its base local is any stack slot, whatever its offset.
    /// </summary>
    private static bool Touches(object? operand, int start, int extent, int width = 1) => operand switch
    {
        LocalVariable value => ValueTypeStackBufferRecovery.TryGetStackOffset(value, out var offset) && (long)offset + Math.Max(1, width) > start && offset < (long)start + extent,
        AddressOfOperand address => Touches(address.Value, start, extent, 1),
        MemoryOperand memory => !memory.IsConstant,
        FieldReference { Local: { } local } => ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _),
        _ => false,
    };

    /// <summary>
    /// Counts how many times the local occurs in an operand, looking inside address-of operands,
    /// memory base and index, and field bases.
    /// </summary>
    private static int Reads(object? operand, LocalVariable value) => operand switch
    {
        LocalVariable item => ReferenceEquals(item, value) ? 1 : 0,
        AddressOfOperand address => Reads(address.Value, value),
        MemoryOperand memory => Reads(memory.Base, value) + Reads(memory.Index, value),
        FieldReference reference => Reads(reference.Local, value),
        _ => 0,
    };

    /// <summary>
    /// Empties the instruction but keeps it in its block, so positions found with IndexOf stay the
    /// same.
    /// </summary>
    private static void Nop(Instruction row)
    {
        row.OpCode = OpCode.Nop;
        row.Operands = [];
    }
}
