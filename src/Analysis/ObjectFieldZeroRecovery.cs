/*
 * Collapses runs of zero stores that together clear a whole value-type field held inside a
 * reference-type local into one zero store covering that field. The two-argument Run binds offset
 * and size lookups to the method and calls the core Run. The core Run scans each block for a
 * starting zero store and checks the outermost field's offset and size. It then adds the following
 * stores' bytes until exactly the field's size is covered, with no overlap. On success it rewrites
 * the first store, removes the absorbed ones and counts the collapse.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class ObjectFieldZeroRecovery
{
    internal static int Run(ISILControlFlowGraph graph, MethodAnalysisContext method)
    {
        return Run(graph,
            field => ExactOffset(field, method),
            type => ExactSize(type, method));
    }

    internal static int? ExactOffset(FieldAnalysisContext field, MethodAnalysisContext method)
    {
        // Static, readonly, backing-less or not-visible fields yield null, so runs on them are
        // never collapsed.
        if (field.IsStatic || field.BackingData == null || (field.Attributes & System.Reflection.FieldAttributes.InitOnly) != 0 ||
            !AddressExpressionRecovery.IsVisibleFrom(field, method))
            return null;
        // Reading Offset may throw; an exception and a negative offset both count as unknown.
        try { return field.Offset >= 0 ? field.Offset : null; } catch { return null; }
    }

    internal static int? ExactSize(TypeAnalysisContext? type, MethodAnalysisContext method)
    {
        // Only non-enum value types whose inline size can be computed qualify; a computed generic
        // layout must also have its WidthsAreStoodIn flag clear.
        if (type is not { IsValueType: true, IsEnumType: false } ||
            (GenericFieldLayout.NeedsComputedLayout(type) && GenericFieldLayout.Get(type) is not { WidthsAreStoodIn: false })
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, method.AppContext.Binary.PointerSizeBytes,
                0, false, out int size, out _))
            return null;
        return size;
    }

    internal static int Run(ISILControlFlowGraph graph, System.Func<FieldAnalysisContext, int?> offset, System.Func<TypeAnalysisContext, int?> size)
    {
        int recovered = 0;
        foreach (var block in graph.Blocks)
            for (int start = 0; start < block.Instructions.Count; start++)
            {
                // A run can only begin at a zero store into a field reached through a typed local
                // whose own type is not a value type.
                if (!ZeroStore(block.Instructions[start], out var field) || field.Local is not { Type: not null } local ||
                    local.Type!.IsValueType)
                    continue;
                var root = Outermost(field);
                int baseOffset;
                int objectSize;
                if (!root.Field.FieldType.IsValueType || GenericFieldLayout.NeedsComputedLayout(root.Field.DeclaringType) ||
                    offset(root.Field) is not { } rootOffset ||
                    size(root.Field.FieldType) is not { } recoveredSize)
                    continue;
                baseOffset = rootOffset;
                objectSize = recoveredSize;
                // Sizes over 1024 bytes are skipped, and the first store must sit exactly at the
                // root field's offset.
                if (objectSize <= 0 || objectSize > 1024 || field.Access is not { Offset: var firstOffset } ||
                    firstOffset != baseOffset)
                    continue;
                var covered = new HashSet<long>();
                // The scan includes start itself, so the first store's bytes count toward
                // coverage.
                for (int next = start; next < block.Instructions.Count; next++)
                {
                    // A non-zero store, another local or root field, an unsupported width, or a
                    // write past the field's end stops the run without rewriting. With base 16,
                    // size 8 and width 4, only offsets 16 to 20 pass.
                    if (!ZeroStore(block.Instructions[next], out var later) || later.Local != local ||
                        Outermost(later).Field != root.Field ||
                        later.Access is not { Offset: var laterOffset, Width: var width and (1 or 2 or 4 or 8 or 16) } ||
                        laterOffset < baseOffset || laterOffset > (long)baseOffset + objectSize - width)
                        break;
                    bool overlaps = false;
                    // Each byte offset is added to covered, and any offset already present marks
                    // an overlap.
                    for (int i = laterOffset; i < laterOffset + width; overlaps |= !covered.Add(i), i++) { }
                    if (overlaps)
                        break;
                    // With size 8, 4-byte stores at base and base+4 reach 8 covered bytes on the
                    // second store.
                    if (covered.Count != objectSize) continue;
                    block.Instructions[start].Operands = [new FieldReference(root.Field, local, baseOffset) { NativeWidth = objectSize }, (ulong)0];
                    // The range ends at next inclusive, so every absorbed store after the first is
                    // removed.
                    if (next > start) block.Instructions.RemoveRange(start + 1, next - start);
                    recovered++;
                    break;
                }
            }
        return recovered;
    }

    private static FieldReference Outermost(FieldReference field)
    {
        while (field.Parent is { } parent) field = parent;
        return field;
    }

    /// <summary>
    /// Matches a plain move without numeric conversion whose source is zero. Floats are compared by
    /// bit pattern, so -0.0 does not match.
    /// </summary>
    private static bool ZeroStore(Instruction row, out FieldReference field)
    {
        field = null!;
        if (row.OpCode != OpCode.Move || row.Operands.Count != 2 ||
            row.Operands[0] is not FieldReference destination || row.NumericConversion != null)
            return false;
        bool zero = row.Operands[1] switch
        {
            int value => value == 0,
            uint value => value == 0,
            long value => value == 0,
            ulong value => value == 0,
            float value => BitConverter.SingleToInt32Bits(value) == 0,
            double value => BitConverter.DoubleToInt64Bits(value) == 0,
            _ => false
        };
        if (!zero) return false;
        field = destination;
        return true;
    }
}
