/*
 * Finds value types that are constructed in a stack buffer and then copied piece by piece into an
 * object field, and turns each such copy into one whole-value load and one whole-value field
 * store. For each instance constructor call on a stack local, zero stores just before the call
 * must fill the whole buffer. After the call, the loads of that buffer into temporaries must come
 * first, then stores of those temporaries into a single field. Only when the field stores cover
 * every byte exactly once are the rows rewritten: unused loads and stores become Nop rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;
///<summary>Replaces a piecewise copy of a value type built by `new ValueType(...)` on the stack into an object field with a single whole-value store.</summary>
internal static class ConstructedFrameCopyRecovery
{
    ///<summary>Runs with ObjectFieldZeroRecovery's exact type-size and field-offset semantics.</summary>
    internal static int Run(MethodAnalysisContext method)
    {
        // Any rebinding done by the native phi-copy pass counts as one repair, however many reads
        // it changes.
        var nativeSplitRepairs = NativeWholeValuePhiCopyRecovery.RebindConstructedReads(method) ? 1 : 0;
        return nativeSplitRepairs + Run(method.ControlFlowGraph,
            (row, operand) => method.FrameAccessWidths.GetValueOrDefault((row, operand)),
            type => ObjectFieldZeroRecovery.ExactSize(type, method),
            field => ObjectFieldZeroRecovery.ExactOffset(field, method));
    }
    internal static int Run(ISILControlFlowGraph graph, Func<Instruction, int, int> width, Func<TypeAnalysisContext, int?> size, Func<FieldAnalysisContext, int?> offset)
    {
        var all = graph.Instructions;
        // Only locals written by exactly one instruction are kept here, so each temporary can be
        // traced back to a single defining row.
        var definitions = all.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        int repairs = 0;
        foreach (var block in graph.Blocks)
        {
            for (int ci = 0; ci < block.Instructions.Count; ci++)
            {
                var call = block.Instructions[ci];
                TypeAnalysisContext? snapshotType;
                int start;
                int extent;
                // The call must construct a value type whose size is between 1 and 256 bytes, in
                // place at the address of a stack local of that same type. The operand count may
                // be the constructor's parameters plus two or plus three.
                if (call.OpCode != OpCode.CallVoid || call.Address == 0
                    || call.Operands is not [MethodAnalysisContext { Name: ".ctor", IsStatic: false } ctor, AddressOfOperand { Value: LocalVariable local }, ..]
                    || (snapshotType = ctor.DeclaringType) is not { IsValueType: true }
                    || (call.Operands.Count != ctor.Parameters.Count + 2 && call.Operands.Count != ctor.Parameters.Count + 3)
                    || local.Type is null || !ValueTypeStackBufferRecovery.SameSnapshotType(local.Type, snapshotType) || !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out start)
                    || size(snapshotType) is not { } valueSize || (extent = valueSize) <= 0 || extent > 256
                    || !ConstructedAssignmentPrecedes(block, ci, start, extent))
                    continue;

                // The loads map each temporary to the stack bytes it read, while the ordered
                // stores keep the field stores in the order they appear in the block.
                var fieldLoads = new Dictionary<LocalVariable, (Instruction Row, int Start, int Width)>();
                var orderedLoads = new List<Instruction>();
                var copied = new HashSet<int>();
                FieldReference? source = null;
                int sourceOffset = 0;
                // The scan looks at no more than 32 rows after the call.
                for (int i = ci + 1; i < block.Instructions.Count && i <= ci + 32; i++)
                {
                    var row = block.Instructions[i];
                    if (row.OpCode == OpCode.Nop) continue;
                    if (row.NumericConversion is not null || row.WidthExtension is not null || row.Address == 0) break;
                    if (row.OpCode == OpCode.Move
                        && row.Operands is [FieldReference export, LocalVariable payload])
                    {
                        var fieldSource = export.Root;
                        if (fieldSource.Local?.Type is not { IsValueType: false } owner
                            || !ValueTypeStackBufferRecovery.SameSnapshotType(fieldSource.Field.FieldType, snapshotType)
                            || !HasExactDeclaringBase(owner, fieldSource.Field.DeclaringType)
                            || GenericFieldLayout.NeedsComputedLayout(fieldSource.Field.DeclaringType))
                            break;
                        if (offset(fieldSource.Field) is not { } exportOffset || export.Access is not { } exportAccess)
                            break;
                        // Each stored temporary must sit at the same relative offset in the field
                        // as it had in the stack buffer. For example, with the buffer at 0x20 and
                        // the field at 0x10, an 8-byte load from 0x28 must be stored at field
                        // access 0x18, since 0x18-0x10 = 0x28-0x20 = 8.
                        if (!fieldLoads.TryGetValue(payload, out var load)
                            || exportAccess.Item2 != load.Width
                            || exportAccess.Item1 - exportOffset != load.Start - start
                            || (source is not null && (fieldSource.Field != source.Field || fieldSource.Local != source.Local)))
                            break;
                        source ??= fieldSource;
                        sourceOffset = exportOffset;
                        // AddRange rejects any bytes that were already stored, so a store that
                        // overlaps an earlier one ends the match.
                        if (!AddRange(copied, load.Start - start, load.Width, extent))
                            break;
                        orderedLoads.Add(row);
                        if (copied.Count != extent) continue;
                        // Every collected load must have been stored exactly once, and each
                        // temporary must have no other reader. Otherwise, removing a load would
                        // leave a reader of the temporary without a value.
                        if (fieldLoads.Count != orderedLoads.Count)
                            break;
                        if (fieldLoads.Keys.Any(v => CountUses(v) != 1))
                            break;
                        // The earliest load becomes the single read of the whole buffer, so the
                        // value is still read where the first piece was read.
                        var firstLoad = fieldLoads.Values.OrderBy(v => block.Instructions.IndexOf(v.Row)).First().Row;
                        var snapshot = new LocalVariable("constructedCopy", new(null, $"constructed_copy_{firstLoad.Address:X}"), snapshotType);
                        firstLoad.Operands = [snapshot, local];
                        firstLoad.PreservesReadTiming = true;
                        foreach (var old in fieldLoads.Values.Select(v => v.Row).Where(r => r != firstLoad)) Nop(old);
                        var let = orderedLoads[0];
                        // The first store becomes a store of the whole value, with its native
                        // width set to the full type size.
                        let.Operands = [new FieldReference(source.Field, source.Local, sourceOffset) { NativeWidth = extent }, snapshot];
                        foreach (var old in orderedLoads.Skip(1)) Nop(old);
                        repairs++;
                        break;
                    }
                    // Once any field store has been seen, a row that is not another field store
                    // ends the pattern.
                    if (orderedLoads.Count != 0) break;
                    // Collects the loads of the constructed value from its stack slots.
                    if (row.OpCode == OpCode.Move
                        && row.Operands is [LocalVariable fieldValid2, LocalVariable fieldSource2]
                        && ValueTypeStackBufferRecovery.TryGetStackOffset(fieldSource2, out var loadStart))
                    {
                        var loadWidth = width(row, 1);
                        // A load must be 1, 2, 4, 8 or 16 bytes, lie wholly inside the buffer, and
                        // be the only definition of its temporary.
                        if (loadWidth is not (1 or 2 or 4 or 8 or 16) || loadStart < start || loadStart > start + extent - loadWidth
                            || !definitions.TryGetValue(fieldValid2, out var validDef) || !ReferenceEquals(validDef, row))
                            break;
                        if (!fieldLoads.TryAdd(fieldValid2, (row, loadStart, loadWidth)))
                            break;
                        continue;
                    }
                    // Rows between the loads may only write temporaries that are not stack slots,
                    // using a move or an address load. Any other row ends the scan.
                    if (row.Destination is not LocalVariable writtenTemp || ValueTypeStackBufferRecovery.TryGetStackOffset(writtenTemp, out _)
                        || (row.OpCode != OpCode.Move && row.OpCode != OpCode.LoadAddress && row.OpCode != OpCode.LoadAddressExtern))
                        break;
                }
            }
        }
        return repairs;

        // The destination operand of a row that writes a local is not counted as a use.
        int CountUses(LocalVariable local) => all.Sum(row => row.Operands.Select((o, i) => i == 0 && row.Destination is LocalVariable ? 0 : Reads(o, local)).Sum());

        // Walks back from the call over at most 32 rows. It returns true only when zero-valued
        // stores fill every byte of the buffer. Moves into other locals are skipped, but any other
        // kind of row ends the search with false.
        bool ConstructedAssignmentPrecedes(Block block, int callIndex, int start, int extent)
        {
            var covered = new HashSet<int>();
            const int predecessorLimit = 32;
            for (int i = callIndex - 1; i >= 0 && i >= callIndex - predecessorLimit; i--)
            {
                var row = block.Instructions[i];
                if (row.OpCode == OpCode.Nop) continue;
                if (row.OpCode != OpCode.Move
                    || row.Operands is not [LocalVariable local, var source]
                    || row.NumericConversion is not null || row.WidthExtension is not null)
                    return false;
                if (!ValueTypeStackBufferRecovery.TryGetStackOffset(local, out int at))
                    continue;
                var found = width(row, 0);
                if (found <= 0)
                    return false;
                // Stores that fall wholly outside the buffer do not matter.
                if (at >= start + extent || at + found <= start) continue;
                if (!IsExactlyZero(source, [], block, i)
                    || !AddRange(covered, at - start, found, extent))
                    return false;
                if (covered.Count == extent) return true;
            }
            return false;
        }

        // A temporary counts as zero only when its single plain move sits earlier in the same
        // block and what it copies is itself zero. The check follows a chain of at most 16 locals.
        bool IsExactlyZero(object? value, HashSet<LocalVariable> seen, Block block, int usePosition) => value switch
        {
            int n => n == 0,
            long n => n == 0,
            uint n => n == 0,
            ulong n => n == 0,
            LocalVariable variable when !ValueTypeStackBufferRecovery.TryGetStackOffset(variable, out _)
                && seen.Count < 16 && seen.Add(variable)
                && definitions.TryGetValue(variable, out var definition)
                && definition.OpCode == OpCode.Move && definition.NumericConversion is null && definition.WidthExtension is null
                && block.Instructions.IndexOf(definition) is var definitionPosition and ( >= 0)
                && definitionPosition < usePosition
                // A later call may capture/relocate a native local bridge. The copy is
                // exactly zero only if no call intervenes between definition and use.
                && !block.Instructions.Skip(definitionPosition + 1).Take(usePosition - definitionPosition - 1).Any(static r => r.IsCall)
                && definition.Operands is [_, var source]
                => IsExactlyZero(source, seen, block, definitionPosition),
            _ => false
        };
    }
    /// <summary>
    /// Walks the owner's base types, at most 32 of them, and stops at a cycle. Any type in the
    /// chain that needs a computed layout makes the field offset unreliable, so the answer is
    /// false.
    /// </summary>
    private static bool HasExactDeclaringBase(TypeAnalysisContext owner, TypeAnalysisContext declaringType)
    {
        var seen = new HashSet<TypeAnalysisContext>();
        for (var current = owner; current is not null && seen.Count < 32 && seen.Add(current); current = current.BaseType)
        {
            if (GenericFieldLayout.NeedsComputedLayout(current)) return false;
            if (ValueTypeStackBufferRecovery.SameSnapshotType(current, declaringType)) return true;
        }
        return false;
    }
    /// <summary>
    /// A local is counted when it appears directly, behind an address-of, as a field's root, or as
    /// a memory base or index.
    /// </summary>
    private static int Reads(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable variable => ReferenceEquals(variable, local) ? 1 : 0,
        AddressOfOperand address => Reads(address.Value, local),
        FieldReference field => ReferenceEquals(field.Local, local) ? 1 : 0,
        MemoryOperand memory => Reads(memory.Base, local) + Reads(memory.Index, local),
        _ => 0
    };
    /// <summary>
    /// Adds bytes at through at+width-1 to the covered set. It fails if the range is not fully
    /// inside the extent or overlaps bytes already covered. For example, with extent 16, a width of
    /// 8 at offset 12 is rejected because 12 &gt; 16-8.
    /// </summary>
    private static bool AddRange(HashSet<int> covered, int at, int width, int extent)
    {
        if (at < 0 || width is not (1 or 2 or 4 or 8 or 16) || at > extent - width) return false;
        for (int i = at; i < at + width; i++) if (!covered.Add(i)) return false;
        return true;
    }
    /// <summary>
    /// The row stays in the block as a Nop, so the positions of the other rows do not change.
    /// </summary>
    private static void Nop(Instruction row) { row.OpCode = OpCode.Nop; row.Operands = []; }
}
