/*
 * Decides whether a value loaded by a plain move only ever travels, unchanged, into scalar-typed
 * field stores that fill the field's whole access width. Proves follows copies of the loaded local
 * breadth-first and rejects any other use. For each field store it reaches, it calls
 * CompleteScalarStores, which accepts a wide store only when sibling lane stores at the same
 * address fill every remaining slot. SameParent and Mentions supply the structural comparisons,
 * and LayoutProbe notes never change the result.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallOutRefScalarView
{
    internal static bool Proves(IReadOnlyList<Instruction> rows, Instruction load, TypeAnalysisContext scalar, int width)
    {
        // The load must be an unconverted, unextended move into a local, and a width of zero or
        // less is rejected before any lane arithmetic.
        if (width <= 0 || load.OpCode != OpCode.Move || load.NumericConversion != null || load.WidthExtension != null || load.Destination is not LocalVariable root) return false;
        var todo = new Queue<LocalVariable>();
        var seen = new HashSet<LocalVariable>();
        todo.Enqueue(root);
        var proved = false;
        while (todo.Count > 0)
        {
            var local = todo.Dequeue();
            if (!seen.Add(local)) continue;
            // Each local in the copy chain must have the scalar type and be assigned by exactly
            // one row, so its value cannot be replaced elsewhere.
            if (local.Type == null || !ValueTypeStackBufferRecovery.SameSnapshotType(local.Type, scalar) || rows.Count(row => row.Destination == local) != 1) return false;
            foreach (var row in rows)
            {
                // The defining row is skipped, and any other row reading the local directly or
                // through an address, memory or field operand counts as a use.
                if (row.Destination == local || !row.Operands.Any(operand => Mentions(operand, local))) continue;
                if (LayoutProbe.Enabled) LayoutProbe.RecordNote("icall-out-ref-scalar-use", load.Address.ToString("X"), row.ToString(), row.Destination is FieldReference field ? $"field-width:{field.Access?.Width}" : "other");
                // A use passes only as a bare copy whose source is exactly this local.
                if (row.OpCode != OpCode.Move || row.NumericConversion != null || row.WidthExtension != null || row.Operands.Count != 2 || row.Operands[1] != local) return false;
                // A copy into a local is followed later. A copy into a field needs a scalar-typed
                // field not addressed through this local and a complete set of lane stores;
                // anything else fails the proof.
                if (row.Destination is LocalVariable next) todo.Enqueue(next);
                else if (row.Destination is FieldReference store && !Mentions(store, local) && ValueTypeStackBufferRecovery.SameSnapshotType(store.Field.FieldType, scalar) && CompleteScalarStores(rows, row, store, scalar, width)) proved = true;
                else return false;
            }
        }
        // False if no field store was accepted, even when every use was a plain copy.
        return proved;
    }

    private static bool CompleteScalarStores(IReadOnlyList<Instruction> rows, Instruction store, FieldReference first, TypeAnalysisContext scalar, int width)
    {
        // Example: width 4 with an access width of 16 needs lanes at offsets +4, +8 and +12. A
        // narrower access, or one with no width, fails.
        if (first.Access is not { Width: var totalWidth } || totalWidth < width) return false;
        if (totalWidth == width) return true;
        if (LayoutProbe.Enabled)
        {
            foreach (var candidate in rows.Where(row => row.Address == store.Address && row.Destination is FieldReference))
            {
                var field = (FieldReference)candidate.Destination!;
                LayoutProbe.RecordNote("icall-out-ref-store-components", store.Address.ToString("X"), candidate.ToString(), $"first-at:{first.Offset};at:{field.Offset};width:{field.Access?.Width};same-local:{field.Local == first.Local};same-parent:{SameParent(field.Parent, first.Parent)};same-owner:{field.Field.DeclaringType == first.Field.DeclaringType}", $"parent:{field.Parent};source:{candidate.Operands.ElementAtOrDefault(1)}");
            }
        }
        // Lanes are matched by instruction address, so a zero address, a static field or an access
        // width that is not a multiple of the scalar width fails.
        if (store.Address == 0 || first.Field.IsStatic || totalWidth % width != 0) return false;
        for (var lane = width; lane < totalWidth; lane += width)
        {
            // Each lane needs a plain move at the same address from a scalar-typed local into a
            // same-width instance field of the same type, through the same local and parent chain.
            if (!rows.Any(row => row.Address == store.Address && row.OpCode == OpCode.Move && row.NumericConversion == null
                                 && row.WidthExtension == null
                                 && row.Operands is { Count: 2 } operands
                                 && operands[0] is FieldReference next
                                 && operands[1] is LocalVariable nextLocal
                                 && next.Offset == first.Offset + lane
                                 && next.Access is { Width: var nextWidth }
                                 && nextWidth == width
                                 && !next.Field.IsStatic
                                 && next.Field.DeclaringType == first.Field.DeclaringType
                                 && next.Local == first.Local
                                 && SameParent(next.Parent, first.Parent)
                                 && ValueTypeStackBufferRecovery.SameSnapshotType(next.Field.FieldType, scalar)
                                 && nextLocal.Type != null
                                 && ValueTypeStackBufferRecovery.SameSnapshotType(nextLocal.Type, scalar)))
                return false;
        }
        return true;
    }

    private static bool SameParent(FieldReference? left, FieldReference? right)
    {
        // Two chains match when they end together and each level names the same field with no
        // index on its origin.
        return left == null ? right == null : right != null && left.Field == right.Field && left.Origin?.Index == null && right.Origin?.Index == null && SameParent(left.Parent, right.Parent);
    }

    private static bool Mentions(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable value => value == local,
        AddressOfOperand value => Mentions(value.Value, local),
        MemoryOperand value => Mentions(value.Base, local) || Mentions(value.Index, local),
        FieldReference value => Mentions(value.Local, local),
        _ => false,
    };
}
