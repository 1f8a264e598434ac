/*
 * Works out which declared fields of a struct a single zeroing store through a method's own `this`
 * receiver actually clears, so the store can be rewritten as one zeroing store per field. Plan
 * first checks the instruction, method and receiver type and rejects anything it cannot match
 * exactly. It then builds a FieldSpan for every instance field, and SelectFields picks the fields
 * that lie wholly inside the stored byte range. On x86, NativeStore confirms against the
 * disassembled machine code that the address really holds a plain store of that width. Disassembly
 * is cached per method in a weak table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static partial class StructReceiverZeroStoreProjection
{
    internal readonly record struct FieldSpan(int Offset, int Width, bool Writable);

    /// <summary>
    /// Returns the indices, into the caller's list, of the fields that lie entirely inside [start,
    /// start + width). It returns null if any field overlaps another, falls outside extent, only
    /// partly covers the range, or is read-only inside it. It also returns null when fewer than two
    /// fields qualify. Gaps between fields inside the range are allowed. Example: spans
    /// {0,4},{4,4},{8,8}, start 0, width 8, extent 16 gives [0,1].
    /// </summary>
    internal static int[]? SelectFields(IReadOnlyList<FieldSpan> fields, int start, int width, int extent)
    {
        // Written as start > extent - width so that start + width cannot overflow.
        if (start < 0 || width <= 0 || extent <= 0 || width > extent || start > extent - width)
            return null;

        var result = new List<int>();
        int next = 0, end = start + width;
        // Pairs each field with its original index before sorting by offset, so the result indexes
        // the caller's list and comes out in offset order.
        foreach (var (field, index) in fields.Select((field, index) => (field, index)).OrderBy(static p => p.field.Offset))
        {
            // Since next is the end of the previous field, an offset below it means the two fields
            // overlap.
            if (field.Offset < next || field.Width <= 0 || field.Width > extent || field.Offset > extent - field.Width)
                return null;

            next = field.Offset + field.Width;
            // A field wholly before or after the range does not matter, whether or not it can be
            // written.
            if (field.Offset >= end || next <= start) continue;
            if (field.Offset < start || next > end || !field.Writable) return null;
            result.Add(index);
        }

        return result.Count > 1 ? result.ToArray() : null;
    }

    /// <summary>
    /// The weak table lets a cached disassembly go away together with its method context.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, NativeStores> Stores = new();

    private sealed record NativeStores(ulong Entry, byte[] Bytes,
        Dictionary<ulong, Iced.Intel.Instruction> Rows);

    private static bool NativeStore(MethodAnalysisContext method, Instruction row, int width)
    {
        if (row.Address == 0 || method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet)
            return false;

        var stores = Stores.GetValue(method, static m =>
        {
            var bytes = m.RawBytes.ToArray();
            return new(m.UnderlyingPointer, bytes,
                Utils.X86Utils.Disassemble(bytes, m.UnderlyingPointer).ToDictionary(static n => n.IP));
        });
        // The cached entry is built only once, so the pointer and the bytes are compared again on
        // each call. If the method's code has changed, this returns false rather than reading
        // stale rows.
        return stores.Entry == method.UnderlyingPointer && stores.Bytes.AsSpan().SequenceEqual(method.RawBytes.Span)
               && stores.Rows.TryGetValue(row.Address, out var store)
               && IsPlainMemoryStore(store, width);
    }

    /// <summary>
    /// Projects one zeroing store to the exact `this` receiver of a struct method onto the declared fields it covers.
    /// </summary>
    internal static FieldReference[]? Plan(Instruction row, MethodAnalysisContext method)
        => Plan(row, method, width => NativeStore(method, row, width));

    internal static FieldReference[]? Plan(Instruction row, MethodAnalysisContext method,
        Func<int, bool> nativeStore)
    {
        // Compares bit patterns for floats, so -0.0 (sign bit set) does not count as zero and
        // cannot be widened into an all-zero field store.
        static bool Zero(object? value) => value switch
        {
            int i => i == 0,
            uint u => u == 0,
            long l => l == 0,
            ulong u => u == 0,
            float f => BitConverter.SingleToInt32Bits(f) == 0,
            double d => BitConverter.DoubleToInt64Bits(d) == 0,
            _ => false,
        };

        // The row must be a plain two-operand move of a zero constant into a field with no parent
        // reference, with no conversion or widening, in a method whose definition pointer matches
        // its native code.
        if ((method.AppContext.ValueModel & ValueModelMode.Scalar) == 0 || method.Definition is null
            || method.UnderlyingPointer == 0
            || method.Definition.MethodPointer != method.UnderlyingPointer
            || !CallFrameOutputRecovery.HasOriginalSignature(method)
            || row is not { OpCode: OpCode.Move } || row.Operands is not { Count: 2 } operands
            || operands[0] is not FieldReference { Parent: null } field
            || Zero(operands[1]) is false
            || row is { NumericConversion: not null } or { WidthExtension: not null })
            return null;
        var receiver = field.Local;
        if (receiver is not { IsThis: true })
            return null;

        var type = receiver.Type;
        // The store must address the receiver itself at a fixed, non-negative byte addend, with no
        // index register. The declared struct must have a known inline layout, whose size becomes
        // extent.
        if (type is not { IsValueType: true, Definition: not null, OverrideAttributes: null, OverrideBaseType: null }
            || method.IsStatic || method.BoxedGenericThis == true
            || !ReferenceEquals(type, method.DeclaringType)
            || GenericFieldLayout.NeedsComputedLayout(type)
            || !ReferenceEquals(field.Field.DeclaringType, type)
            || field.Origin is not { Index: null, Scale: 0, ValueSize: > 0, Base: { } @base,
                Addend: >= 0 and <= int.MaxValue } origin
            || !ReferenceEquals(@base, receiver) || !ReferenceEquals(field.ResolvedAgainst, type)
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, method.AppContext.Binary.PointerSizeBytes,
                0, false, out var extent, out _))
            return null;

        // Static fields take no space in the instance layout. The fields array and spans stay
        // index-aligned, so indices from SelectFields map straight back.
        var fields = type.Fields.Where(static field => !field.IsStatic).ToArray();
        var spans = new List<FieldSpan>();
        foreach (var fieldContext in fields)
        {
            // A single field whose layout cannot be pinned down aborts the whole plan, because
            // overlap checks need every field's span.
            if (fieldContext.BackingData is null || fieldContext.OverrideOffset is not null
                || fieldContext.OverrideFieldType is not null
                || fieldContext.OverrideAttributes is not null
                || !GenericFieldLayout.TryGetInlineSizeAndAlignment(
                    fieldContext.FieldType, method.AppContext.Binary.PointerSizeBytes, 0, false, out var width, out _))
                return null;
            // A readonly field counts as writable only inside a .ctor of the type that declares
            // it.
            bool writable = IlGenerator.IsFieldVisibleFrom(fieldContext, method)
                            && ((fieldContext.Attributes & FieldAttributes.InitOnly) == 0
                                || (method.DefaultName == ".ctor" && ReferenceEquals(fieldContext.DeclaringType, method.DeclaringType)));
            spans.Add(new(fieldContext.Offset, width, writable));
        }

        // The cast is safe because the origin pattern already limited Addend to int.MaxValue.
        var chosen = SelectFields(spans, (int)origin.Addend, origin.ValueSize, extent);
        // The originally referenced field has to be among the ones chosen. The native check runs
        // last because it may need to disassemble the method.
        if (chosen is null || !chosen.Any(index => ReferenceEquals(fields[index], field.Field))
            || !nativeStore(origin.ValueSize))
            return null;
        return chosen.Select(index => new FieldReference(fields[index], receiver, spans[index].Offset)
        {
            NativeWidth = spans[index].Width,
        }).ToArray();
    }
}
