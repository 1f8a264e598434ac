/*
 * Works out field offsets and instance sizes for generic types by replaying a sequential layout
 * over their instance fields, and separately lays out the static fields of closed types. Get is
 * the entry point: it runs TryCompute once per type and stores the result, including null, on the
 * type itself. TryCompute takes the parent's size and then places each instance field, asking
 * TryGetInlineSizeAndAlignment for its width and alignment. That method recurses into enums,
 * nested structs and generic instances through TryGetValueTypeLayout and TryGetAlignment, and each
 * recursive call passes a depth counter that is checked against MaxDepth. Exceptions caught in Get
 * and StaticLayoutOf, and implausible sizes, become null or false instead of a layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Computes the field layout of instantiations of generic types whose size the <c>il2cpp</c> metadata does not record.
/// </summary>
internal static class GenericFieldLayout
{
    /// <summary>Bounds recursion through nested and cyclic type references.</summary>
    private const int MaxDepth = 16;

    /// <summary>Largest instance size accepted as plausible.</summary>
    private const int MaximumInstanceSize = 1048576;

    /// <summary>
    /// Offset of the first field whose width was assumed to be pointer-sized because its type is an open generic
    /// parameter, or null.
    /// </summary>
    public static int? FirstStoodInFieldOffset(TypeAnalysisContext type)
    {
        // Get is cached, so calling this after other queries does not recompute the layout.
        var layout = Get(type);
        if (layout is not { WidthsAreStoodIn: true })
            return null;

        // The placement's FieldType is already instantiated with the generic arguments, so a VAR
        // or MVAR here is a field whose type stayed an open parameter and was given pointer width
        // in TryCompute.
        foreach (var field in layout.Fields)
        {
            if (field.FieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
                return field.Offset;
        }

        return null;
    }

    /// <summary>
    /// The computed field layout of <paramref name="type"/>, or null if <paramref name="type"/> is not one this class
    /// computes one for, or if the computation failed. The result is cached on the type.
    /// </summary>
    public static ComputedLayout? Get(TypeAnalysisContext type)
    {
        // The flag is kept apart from the cached value because null is a valid cached outcome;
        // checking CachedFieldLayout alone would retry failing types on every call.
        if (type.CachedFieldLayoutComputed)
            return type.CachedFieldLayout;

        ComputedLayout? result;
        // Any exception from metadata lookups or instantiation counts as "cannot compute" and is
        // cached as null, so it is not retried.
        try
        {
            result = TryCompute(type, 0);
        }
        catch
        {
            result = null;
        }

        type.CachedFieldLayout = result;
        type.CachedFieldLayoutComputed = true;
        return result;
    }

    /// <summary>The computed instance size of <paramref name="type"/>, or null when its layout was not computed.</summary>
    public static uint? GetInstanceSize(GenericInstanceTypeAnalysisContext type) => (uint?)Get(type)?.InstanceSize;

    /// <summary>True if <paramref name="type"/> is a generic instance or a generic type definition.</summary>
    public static bool NeedsComputedLayout(TypeAnalysisContext type) =>
        type is GenericInstanceTypeAnalysisContext
        || type.Definition is { GenericContainerIndex.IsNull: false };

    /// <summary>
    /// False only when the offset of <paramref name="derived"/>'s first instance field proves that the computed
    /// layout of <paramref name="type"/> is not the one it was laid out after.
    /// </summary>
    public static bool IsNotContradictedBy(TypeAnalysisContext type, TypeAnalysisContext derived)
    {
        // With no derived definition or no computed layout there is nothing to compare, so the
        // answer defaults to not contradicted.
        if (derived is not { Definition: not null } || Get(type) is not { } layout)
            return true;

        int pointerSize = type.AppContext.Binary.PointerSizeBytes;

        // Only the first non-static, non-literal field is examined, because the loop returns on
        // that pass.
        foreach (var field in derived.Fields)
        {
            if (field.IsStatic || field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal))
                continue;

            int offset;
            try
            {
                offset = field.Offset;
            }
            catch
            {
                return true;
            }

            // A non-positive offset carries no layout information to compare against.
            if (offset <= 0)
                return true;

            // Parameters are not treated as pointers here, so a field typed by an open parameter
            // yields no alignment and the result is true.
            if (!TryGetInlineSizeAndAlignment(field.FieldType, pointerSize, 0, parametersArePointers: false, out _, out int alignment))
                return true;

            // The derived field must start at the base instance size rounded up to its own
            // alignment; a base size of 20 and a long field with alignment 8 predict offset 24,
            // and any other offset contradicts the layout.
            return Align(layout.InstanceSize, alignment) == offset;
        }

        // A derived type without instance fields has no offset that could contradict the layout.
        return true;
    }

    /// <summary>
    /// Builds a layout at the given recursion depth without caching it; nested calls for parents
    /// and struct fields made with a non-zero depth arrive here directly instead of going through
    /// Get.
    /// </summary>
    private static ComputedLayout? TryCompute(TypeAnalysisContext type, int depth)
    {
        if (depth > MaxDepth || !NeedsComputedLayout(type))
            return null;

        var instance = type as GenericInstanceTypeAnalysisContext;
        // Fields are read from the generic definition, and for an instance their types are
        // instantiated with its arguments below.
        var definition = instance?.GenericType ?? type;

        if (!IsLaidOutSequentially(definition))
            return null;

        // True when this is the definition itself or when any argument is still an open parameter;
        // then parameter-typed fields get pointer width instead of failing the whole layout.
        bool allParentsComputeWidths = instance is null
            || instance.GenericArguments.Any(IsOpenParameter);

        int pointerSize = type.AppContext.Binary.PointerSizeBytes;
        int doubleWidth = pointerSize * 2;

        int position;
        int largestAlignment;

        // Value types start after the two-pointer object header (16 bytes on a 64-bit binary) with
        // no minimum alignment; reference types start after the parent's instance size and are
        // aligned to at least a pointer.
        if (type.IsValueType)
        {
            position = doubleWidth;
            largestAlignment = 1;
        }
        else
        {
            // Without a known parent size no field offset can be placed, so the layout fails.
            var parentSize = TryGetInstanceSize(type.BaseType, pointerSize, depth + 1);
            if (parentSize is not { } parentSizeValue)
                return null;

            position = parentSizeValue;
            largestAlignment = pointerSize;
        }

        // Definition is non-null here because IsLaidOutSequentially requires it.
        uint typePackingSize = definition.Definition!.PackingSize;

        List<FieldPlacement> placements = [];
        bool widthsAreStoodIn = false;

        foreach (var field in definition.Fields)
        {
            if (field.IsStatic || field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal))
                continue;

            TypeAnalysisContext fieldType;
            try
            {
                // A failed instantiation abandons the layout rather than guessing the field's
                // type.
                fieldType = instance is null ? field.FieldType : GenericInstantiation.Instantiate(field.FieldType, instance.GenericArguments, []);
            }
            catch
            {
                return null;
            }

            bool isOpen = allParentsComputeWidths;
            int width, alignment;

            // The pattern binds as fieldType.Type is (VAR or MVAR), so both parameter kinds are
            // stood in only when isOpen holds.
            if (isOpen && fieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
            {
                width = alignment = pointerSize;
                widthsAreStoodIn = true;
            }
            else if (!TryGetInlineSizeAndAlignment(fieldType, pointerSize, depth + 1, isOpen, out width, out alignment))
            {
                return null;
            }

            // A non-zero packing size caps each field's alignment; with packing 4, a long is
            // placed on a 4-byte boundary.
            if (typePackingSize > 0 && alignment > typePackingSize)
                alignment = (int)typePackingSize;

            // For a 64-bit struct of an int then a long, the int starts at 16 and ends at 20, and
            // the long aligns to 24 and ends at 32.
            int start = Align(position, alignment);
            placements.Add(new FieldPlacement(field, fieldType, start, width));

            position = start + width;

            // A negative position catches integer overflow; the upper bound rejects sizes too
            // large to be plausible.
            if (position < 0 || position > MaximumInstanceSize)
                return null;

            if (alignment > largestAlignment)
                largestAlignment = alignment;
        }

        // The total is padded to the largest field alignment; in the example above Align(32, 8)
        // keeps 32.
        int instanceSize = Align(position, largestAlignment);

        // Value type field offsets are relative to the unboxed value, so the object header is removed.
        if (type.IsValueType)
        {
            // Continuing the example, offsets 16 and 24 become 0 and 8, while InstanceSize stays
            // 32 with the header included.
            for (int index = 0; index < placements.Count; index++)
            {
                var placement = placements[index];
                placements[index] = placement with { Offset = placement.Offset - doubleWidth };
            }
        }

        return new ComputedLayout { Fields = placements.ToArray(), InstanceSize = instanceSize, WidthsAreStoodIn = widthsAreStoodIn };
    }

    /// <summary>
    /// The metadata's recorded size is used when it lies in range; only otherwise is a layout
    /// computed, through the cache at depth zero and directly when deeper.
    /// </summary>
    private static int? TryGetInstanceSize(TypeAnalysisContext? type, int pointerSize, int depth)
    {
        if (type is null || depth > MaxDepth)
            return null;

        if (type.Definition is { } definition && definition.InstanceSize is var size and > 0 and <= MaximumInstanceSize)
            return (int)size;

        if (!NeedsComputedLayout(type))
            return null;

        var layout = depth == 0 ? Get(type) : TryCompute(type, depth);
        return layout?.InstanceSize;
    }

    /// <summary>Size and alignment of a value of <paramref name="type"/> when stored inline in a field.</summary>
    internal static bool TryGetInlineSizeAndAlignment(TypeAnalysisContext type, int pointerSize, int depth, bool parametersArePointers, out int size, out int alignment)
    {
        // The outs are zeroed first so every false return leaves them defined.
        size = 0;
        alignment = 0;

        if (depth > MaxDepth)
            return false;

        switch (type.Type)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_I1:
            case Il2CppTypeEnum.IL2CPP_TYPE_U1:
            case Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN:
                return Constant(1, out size, out alignment);
            case Il2CppTypeEnum.IL2CPP_TYPE_CHAR:
            case Il2CppTypeEnum.IL2CPP_TYPE_I2:
            case Il2CppTypeEnum.IL2CPP_TYPE_U2:
                return Constant(2, out size, out alignment);
            case Il2CppTypeEnum.IL2CPP_TYPE_I4:
            case Il2CppTypeEnum.IL2CPP_TYPE_U4:
            case Il2CppTypeEnum.IL2CPP_TYPE_R4:
                return Constant(4, out size, out alignment);
            case Il2CppTypeEnum.IL2CPP_TYPE_I8:
            case Il2CppTypeEnum.IL2CPP_TYPE_U8:
            case Il2CppTypeEnum.IL2CPP_TYPE_R8:
                return Constant(8, out size, out alignment);
            case Il2CppTypeEnum.IL2CPP_TYPE_I:
            case Il2CppTypeEnum.IL2CPP_TYPE_U:
            case Il2CppTypeEnum.IL2CPP_TYPE_FNPTR:
            case Il2CppTypeEnum.IL2CPP_TYPE_PTR:
                return Constant(pointerSize, out size, out alignment);
            case Il2CppTypeEnum.IL2CPP_TYPE_VAR:
            case Il2CppTypeEnum.IL2CPP_TYPE_MVAR:
                // Open parameters get pointer width only when the caller allows it; otherwise
                // their size is unknown.
                if (!parametersArePointers)
                    return false;
                return Constant(pointerSize, out size, out alignment);
            default:
                // A non-value type is stored as a reference, so only its pointer is inline.
                if (!type.IsValueType)
                    return Constant(pointerSize, out size, out alignment);

                if (type.IsEnumType)
                {
                    TypeAnalysisContext? underlying;
                    try
                    {
                        underlying = type.EnumUnderlyingType;
                    }
                    catch
                    {
                        return false;
                    }

                    // An enum is stored as its underlying type; a missing or self-referential
                    // underlying type fails instead of recursing forever.
                    return underlying is not null && !ReferenceEquals(underlying, type) && TryGetInlineSizeAndAlignment(underlying, pointerSize, depth + 1, parametersArePointers, out size, out alignment);
                }

                return TryGetValueTypeLayout(type, pointerSize, depth, parametersArePointers, out size, out alignment);
        }

        // Width and alignment are equal for each primitive and pointer-sized case.
        static bool Constant(int value, out int width, out int align)
        {
            width = align = value;
            return true;
        }
    }

    /// <summary>Inline width and alignment of a struct value field.</summary>
    private static bool TryGetValueTypeLayout(TypeAnalysisContext type, int pointerSize, int depth, bool parametersArePointers, out int valueSize, out int valueAlignment)
    {
        valueSize = 0;
        valueAlignment = 0;

        int doubleWidth = pointerSize * 2;
        var definition = type.Definition;

        // Types with a definition use the metadata's boxed instance size minus the header, so 24
        // on a 64-bit binary gives an 8-byte value; sizes at or below the header count as unknown.
        if (definition is not null)
        {
            if (!IsLaidOutSequentially(type))
                return false;

            uint instanceSize = definition.InstanceSize;
            if (instanceSize <= (uint)doubleWidth || instanceSize > MaximumInstanceSize)
                return false;

            valueSize = (int)instanceSize - doubleWidth;
            return TryGetAlignment(type, pointerSize, depth + 1, parametersArePointers, out valueAlignment);
        }

        // Without a definition, only generic instances can be sized, from their computed layout.
        if (type is not GenericInstanceTypeAnalysisContext instance)
            return false;

        // At depth zero the cached layout is used; deeper calls compute directly.
        var layout = depth == 0 ? Get(instance) : TryCompute(instance, depth);
        if (layout is null)
            return false;

        valueSize = layout.InstanceSize - doubleWidth;
        return valueSize > 0 && TryGetAlignment(type, pointerSize, depth + 1, parametersArePointers, out valueAlignment);
    }

    private static bool TryGetAlignment(TypeAnalysisContext type, int pointerSize, int depth, bool parametersArePointers, out int alignment)
    {
        // Starting at 1 gives a struct with no instance fields byte alignment.
        alignment = 1;

        if (depth > MaxDepth)
            return false;

        var instance = type as GenericInstanceTypeAnalysisContext;
        var definition = instance?.GenericType ?? type;
        var arguments = (type as GenericInstanceTypeAnalysisContext)?.GenericArguments;

        foreach (var field in definition.Fields)
        {
            if (field.IsStatic || field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal))
                continue;

            TypeAnalysisContext fieldType;
            try
            {
                fieldType = arguments is null ? field.FieldType : GenericInstantiation.Instantiate(field.FieldType, arguments, []);
            }
            catch
            {
                return false;
            }

            // A value type cannot contain itself inline.
            if (ReferenceEquals(fieldType, type))
                return false;

            // The struct's alignment is the largest alignment among its instance fields, each
            // found recursively.
            if (!TryGetInlineSizeAndAlignment(fieldType, pointerSize, depth + 1, parametersArePointers, out _, out int fieldAlignment))
                return false;

            if (fieldAlignment > alignment)
                alignment = fieldAlignment;
        }

        // Packing clamps the result the same way TryCompute clamps individual fields.
        if (definition.Definition?.PackingSize is { } packing and > 0 && alignment > packing)
            alignment = (int)packing;

        return true;
    }

    /// <summary>
    /// True if the definition's field offsets are this class's to recompute: not explicit layout, no custom class
    /// size and no inline array.
    /// </summary>
    private static bool IsLaidOutSequentially(TypeAnalysisContext type) =>
        type.Definition is { } definition
        && (definition.Attributes & System.Reflection.TypeAttributes.ExplicitLayout) == 0
        && definition.ClassSizeIsDefault
        && !definition.HasInlineArray;

    /// <summary>
    /// Matches both type-level and method-level generic parameters.
    /// </summary>
    private static bool IsOpenParameter(TypeAnalysisContext type) => type.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR;

    /// <summary>
    /// Rounds up by adding alignment minus one and masking the low bits, which holds for
    /// power-of-two alignments: Align(20, 8) gives 24, and alignments of 0 or 1 leave the value
    /// unchanged.
    /// </summary>
    private static int Align(int value, int alignment) => alignment <= 1 ? value : (value + alignment - 1) & ~(alignment - 1);

    /// <summary>
    /// The sequential layout of the static fields of a type whose static field types are all closed, or null.
    /// </summary>
    internal static IReadOnlyList<FieldPlacement>? StaticLayoutOf(TypeAnalysisContext type)
    {
        // Any exception, including overflow from the checked addition below, makes the whole
        // static layout null.
        try
        {
            var instance = type as GenericInstanceTypeAnalysisContext;
            var definition = instance?.GenericType ?? type;

            // A definition with generic parameters and no instance has open static field types, so
            // it is rejected up front.
            if (!IsLaidOutSequentially(definition) || (instance is null && definition.GenericParameters.Count != 0))
                return null;

            List<FieldPlacement> placements = [];
            // Static fields are laid out from offset 0, with no object header.
            int position = 0;
            int pointerSize = type.AppContext.Binary.PointerSizeBytes;
            uint typePackingSize = definition.Definition!.PackingSize;

            foreach (var field in definition.Fields)
            {
                if (!field.IsStatic || field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal))
                    continue;

                // Each static field must have backing data and a non-negative metadata offset,
                // otherwise the layout is abandoned.
                if (field.BackingData is null || field.Offset < 0)
                    return null;

                var fieldType = instance is null ? field.FieldType : GenericInstantiation.Instantiate(field.FieldType, instance.GenericArguments, []);

                // A field whose type still contains an open parameter, directly, in an element
                // type or in a generic argument, cannot be sized and rejects the layout.
                if (!IsClosed(fieldType, 0) || !TryGetInlineSizeAndAlignment(fieldType, pointerSize, 0, parametersArePointers: false, out int width, out int alignment))
                    return null;

                if (typePackingSize > 0 && alignment > typePackingSize)
                    alignment = (int)typePackingSize;

                int offset = Align(position, alignment);
                position = checked(offset + width);

                if (position > MaximumInstanceSize)
                    return null;

                placements.Add(new FieldPlacement(field, fieldType, offset, width));
            }

            return placements;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recurses through the element types of wrapped types and through generic arguments; reaching
    /// MaxDepth counts as not closed.
    /// </summary>
    private static bool IsClosed(TypeAnalysisContext type, int depth)
    {
        if (depth >= MaxDepth || IsOpenParameter(type))
            return false;

        return (type is not WrappedTypeAnalysisContext wrapped || IsClosed(wrapped.ElementType, depth + 1))
            && (type is not GenericInstanceTypeAnalysisContext instance || instance.GenericArguments.All(argument => IsClosed(argument, depth + 1)));
    }

    /// <summary>
    /// Offset is header-relative in reference-type layouts, relative to the unboxed value in
    /// value-type layouts and counted from zero in static layouts; FieldType is the instantiated
    /// type, while DefinitionField is the generic definition's field.
    /// </summary>
    internal readonly record struct FieldPlacement(FieldAnalysisContext DefinitionField, TypeAnalysisContext FieldType, int Offset, int Size);

    /// <summary>
    /// Built by TryCompute and shared through the cache that Get keeps on each type.
    /// </summary>
    internal sealed class ComputedLayout
    {
        /// <summary>The instance fields in declaration order, with their offsets and widths.</summary>
        public required FieldPlacement[] Fields { get; init; }

        /// <summary>The instance size, including the object header and the parent's fields.</summary>
        public required int InstanceSize { get; init; }

        /// <summary>
        /// True if at least one field's width was assumed to be pointer-sized because its type is an open generic
        /// parameter.
        /// </summary>
        public required bool WidthsAreStoodIn { get; init; }
    }
}
