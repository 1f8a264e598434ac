using System.Collections.Generic;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using AsmResolver.DotNet;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Decomposition of a struct <b>element</b> access into a C# field path.
///
/// An access may cover only part of an element; its bytes are then named
/// through the nested value-type fields that hold them.
/// </summary>
internal static class ElementFieldPath
{
    // Value types do not nest deeply in practice; the bound only guards against
    // a malformed Definition graph.
    private const int MaxDepth = 8;

    /// <summary>
    /// The field path placing <paramref name="width"/> bytes at
    /// <paramref name="offset"/> in <paramref name="type"/>, outermost field
    /// first, or <c>null</c> if no path exists.
    ///
    /// A field is taken only if the access lies entirely inside it; a
    /// <i>partial</i> overlap is not taken, and <c>null</c> is returned rather
    /// than naming a span that contains neighbouring bytes.
    /// </summary>
    internal static List<FieldAnalysisContext>? Find(TypeAnalysisContext type, long offset, int width)
    {
        var path = new List<FieldAnalysisContext>();
        return width > 0 && Descend(type, offset, width, path, 0) ? path : null;
    }

    /// <summary>
    /// Split a byte offset (possibly negative) measured against an element at
    /// index 0 into `(index, innerOffset)` with `0 &lt;= innerOffset &lt; elementSize`.
    /// Row-major within a single dimension, so it is exact regardless of rank.
    /// </summary>
    internal static (long Index, long Offset) Split(long byteOffset, int elementSize)
    {
        var inner = byteOffset % elementSize;
        if (inner < 0) inner += elementSize;
        return ((byteOffset - inner) / elementSize, inner);
    }

    /// <summary>
    /// Like <see cref="Find"/>, but rejects any hop that is neither a concrete
    /// generic field nor an emitted field, or that is not visible from
    /// <paramref name="method"/>.
    /// </summary>
    internal static List<FieldAnalysisContext>? FindNameable(
        TypeAnalysisContext elementType, long offset, int width, MethodAnalysisContext method)
    {
        var path = Find(elementType, offset, width);
        if (path is null) return null;
        foreach (var hop in path)
        {
            if (hop is ConcreteGenericFieldAnalysisContext ||
                hop.GetExtraData<FieldDefinition>("AsmResolverField") is not null)
            {
                if (AddressExpressionRecovery.IsVisibleFrom(hop, method)) continue;
            }
            return null;
        }
        return path;
    }

    private static bool Descend(TypeAnalysisContext type, long offset, int width,
        List<FieldAnalysisContext> path, int depth)
    {
        if (depth > MaxDepth || !IsContainer(type)) return false;
        foreach (var (field, tn, off, size) in Placements(type))
        {
            if (offset < off || offset >= off + size) continue;
            path.Add(type is GenericInstanceTypeAnalysisContext declaring &&
                     GenericFieldLayout.NeedsComputedLayout(type)
                ? field.MakeConcreteGenericField(declaring.GenericArguments)
                : field);
            if (offset == off && width == size) return true;  // exact landing; nothing deeper is wider
            // Enter only a proper sub-span: the whole access names this field,
            // so a second descent would append a hop that did not narrow it.
            if (width < size && Descend(tn, offset - off, width, path, depth + 1)) return true;
            path.RemoveAt(path.Count - 1);
            return false;  // the field holds the access; it has no further structure
        }
        return false;
    }

    /// <summary>
    /// Only value types can be inline element bytes. Enums and primitives are
    /// excepted because they have no fields of their own - they are leaves,
    /// not containers.
    /// </summary>
    private static bool IsContainer(TypeAnalysisContext type)
    {
        if (type.IsValueType && type.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST))
            return false;
        return type.IsValueType && !type.IsEnumType && !MetadataResolver.IsScalarPrimitive(type);
    }

    /// <summary>
    /// The instance fields of a container together with their placement. A
    /// type that needs a computed layout takes its placements from
    /// <see cref="GenericFieldLayout"/>.
    /// </summary>
    private static IEnumerable<(FieldAnalysisContext field, TypeAnalysisContext fieldType, long offset, int size)> Placements(TypeAnalysisContext type)
    {
        if (GenericFieldLayout.NeedsComputedLayout(type))
        {
            var layout = GenericFieldLayout.Get(type);
            if (layout is null)
                yield break;
            foreach (var f in layout.Fields)
                yield return (f.DefinitionField, f.FieldType, f.Offset, f.Size);
        }
        else
        {
            var ptr = type.AppContext.Binary.PointerSizeBytes;
            foreach (var f in type.Fields)
            {
                if (f.IsStatic || !TryGetOffset(f, out var off)) continue;
                yield return (f, f.FieldType, off, Size(f.FieldType, ptr));
            }
        }
    }

    /// <summary>
    /// Inline width of a field of this type. The generic layout's own field
    /// path weights a container by its inline size, not the pointer width
    /// <see cref="MetadataResolver.EstimateInstanceFieldSize"/> gives it, so a
    /// struct value-type field is measured the same way here.
    /// </summary>
    private static int Size(TypeAnalysisContext type, int pointerSize)
    {
        return IsContainer(type)
            ? X64CallingConventionResolver.TryGetInstanceInlineSize(type, pointerSize) ?? 0
            : MetadataResolver.EstimateInstanceFieldSize(type, pointerSize);
    }

    private static bool TryGetOffset(FieldAnalysisContext field, out long offset)
    {
        try
        {
            offset = field.Offset;
        }
        catch
        {
            var bare = field.BackingData?.FieldOffset;
            if (bare is null) { offset = 0; return false; }
            offset = bare.Value;
        }
        return offset >= 0;
    }
}
