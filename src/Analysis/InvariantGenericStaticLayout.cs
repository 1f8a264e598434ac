/*
 * Works out a generic instance's static field layout by borrowing the layout of its canonical
 * instance, in which every type argument is System.Object. ReferenceParameterStorage is the
 * narrower entry point. It defers to Get only when some static field is typed by a generic
 * parameter that is constrained to reference types. Get keeps each canonical offset only if every
 * field's instantiated type needs the same size and alignment as its canonical counterpart, and
 * returns null otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class InvariantGenericStaticLayout
{
    /// <summary>
    /// The parameter must carry the reference-type constraint without the non-nullable value-type
    /// constraint, and it must have no overridden attributes.
    /// </summary>
    internal static IReadOnlyList<GenericFieldLayout.FieldPlacement>? ReferenceParameterStorage(GenericInstanceTypeAnalysisContext owner)
    {
        if (!owner.GenericType.Fields.Any(field => field.IsStatic
                                                   && field.FieldType is GenericParameterTypeAnalysisContext parameter
                                                   && parameter.OverrideAttributes is null
                                                   && (parameter.Attributes & (GenericParameterAttributes.ReferenceTypeConstraint | GenericParameterAttributes.NotNullableValueTypeConstraint))
                                                   == GenericParameterAttributes.ReferenceTypeConstraint))
            return null;
        return Get(owner);
    }

    internal static IReadOnlyList<GenericFieldLayout.FieldPlacement>? Get(GenericInstanceTypeAnalysisContext owner)
    {
        var genericType = owner.GenericType;
        // An override on the generic type's attributes or base type yields no layout.
        if (genericType.OverrideAttributes is not null || genericType.OverrideBaseType is not null)
            return null;

        // Reference-equivalent arguments share one canonical instance over System.Object.
        // If its static layout is unavailable, no layout is returned.
        var placements = GenericFieldLayout.StaticLayoutOf(genericType.MakeGenericInstanceType(
            [.. owner.GenericArguments.Select(_ => owner.AppContext.SystemTypes.SystemObjectType)]));
        if (placements is null)
            return null;

        var result = new List<GenericFieldLayout.FieldPlacement>();
        foreach (var placement in placements)
        {
            var definition = placement.DefinitionField;
            // One overridden field rejects the whole layout rather than only that field.
            if (definition.OverrideAttributes is not null || definition.OverrideFieldType is not null || definition.OverrideOffset.HasValue)
                return null;

            var instantiated = GenericInstantiation.Instantiate(definition.FieldType, owner.GenericArguments, []);
            var pointerSize = owner.AppContext.Binary.PointerSizeBytes;
            // A field of type T instantiated with a 4-byte int differs from an 8-byte object
            // reference on a 64-bit binary, so the canonical offsets cannot be reused and null is
            // returned.
            if (instantiated is PointerTypeAnalysisContext or ByRefTypeAnalysisContext
                || !TryStorage(instantiated, pointerSize, out var size, out var alignment)
                || !GenericFieldLayout.TryGetInlineSizeAndAlignment(placement.FieldType, pointerSize, 0, false, out var canonicalSize, out var canonicalAlignment)
                || size != canonicalSize
                || alignment != canonicalAlignment)
                return null;
            // The canonical offset is kept, paired with the instantiated field type and its own
            // size.
            result.Add(new(definition, instantiated, placement.Offset, size));
        }

        return result;
    }

    private static bool TryStorage(TypeAnalysisContext type, int pointerSize, out int size, out int alignment)
    {
        // A parameter constrained to reference types is always stored as a pointer-sized
        // reference, whatever the argument is.
        if (type is GenericParameterTypeAnalysisContext parameter && parameter.OverrideAttributes is null
            && (parameter.Attributes & (GenericParameterAttributes.ReferenceTypeConstraint | GenericParameterAttributes.NotNullableValueTypeConstraint))
            == GenericParameterAttributes.ReferenceTypeConstraint)
        {
            size = alignment = pointerSize;
            return true;
        }

        return GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointerSize, 0, false, out size, out alignment);
    }
}
