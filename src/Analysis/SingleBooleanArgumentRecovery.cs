/*
 * Replaces the argument of a void call with the Boolean field inside a value-type operand when the
 * parameter expects a Boolean. Run scans every CallVoid, and checks each Boolean parameter whose
 * operand is a FieldReference with a known access. FindPayload handles a one-byte native read and
 * FindLeadingBoolean handles any other width. A match replaces the operand with a reference to the
 * inner field, parented on the original reference. Run reports whether anything changed.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the Boolean field when a value-type operand reaches a method parameter expecting a Boolean.
/// </summary>
internal static class SingleBooleanArgumentRecovery
{
    internal static bool Run(List<Instruction> rows, int pointerSize)
    {
        var changed = false;
        foreach (var instruction in rows)
        {
            if (instruction.OpCode != OpCode.CallVoid || instruction.Operands.Count == 0 || instruction.Operands[0] is not MethodAnalysisContext { ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID } method)
                continue;
            // Operand 0 is the method, and an instance call also carries the receiver. Parameter i
            // therefore sits at operand actualArguments + i, so the second parameter of an
            // instance method is operand 3. Calls whose operand count doesn't match are skipped
            // rather than read misaligned.
            var actualArguments = method.IsStatic ? 1 : 2;
            if (instruction.Operands.Count != actualArguments + method.Parameters.Count)
                continue;

            for (var index = 0; index < method.Parameters.Count; index++)
            {
                if (method.Parameters[index].ParameterType.Type != Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN || instruction.Operands[actualArguments + index] is not FieldReference { Access: { } access } field)
                    continue;
                // Only a native Boolean has width 1. Other widths here are the accepted overfetch case.
                var exactBoolean = access.Item2 == 1;
                var payload = exactBoolean ? FindPayload(field.Field.FieldType, pointerSize) : FindLeadingBoolean(field.Field.FieldType, pointerSize, access.Item2);
                if (payload == null)
                    continue;

                // The new reference keeps the original offset, has the original reference as its
                // parent and passes no local. In the two-byte case, the origin's value size and
                // the native width drop to 1, so the operand covers only the leading Boolean byte.
                instruction.Operands[actualArguments + index] = new FieldReference(payload, null, field.Offset, field)
                {
                    Origin = exactBoolean || field.Origin is not { } origin ? field.Origin : origin with { ValueSize = 1 },
                    NativeWidth = exactBoolean ? field.NativeWidth : 1,
                    ResolvedAgainst = field.ResolvedAgainst,
                    Generation = field.Generation
                };
                changed = true;
            }
        }
        return changed;
    }

    internal static FieldAnalysisContext? FindLeadingBoolean(TypeAnalysisContext type, int pointerSize, int width)
    {
        // Only a two-byte read of a fully concrete generic value type qualifies. The instance and
        // its generic type must also have no overridden base type or attributes.
        if (width != 2 || type is not GenericInstanceTypeAnalysisContext { IsValueType: true, GenericType.Definition: {} } genericInstance || genericInstance.OverrideBaseType != null || genericInstance.GenericType.OverrideAttributes is not null || genericInstance.GenericType.OverrideBaseType != null || GenericInstantiation.HasAnyGenericParameters(genericInstance))
            return null;

        // Exactly one native Boolean at offset 0 and a second one-byte Boolean at offset 1; no other state may overlap.
        if (GenericFieldLayout.Get(genericInstance) is not { WidthsAreStoodIn: false, InstanceSize: var layoutSize, Fields: var placements } layout || layoutSize != pointerSize * 2 + 2 || placements.Length != 2)
            return null;
        // Sorting by offset puts the offset-0 Boolean at ordered[0]. With 8-byte pointers the size
        // check above requires 18, which is the two pointer-sized header words plus these two
        // bytes, so nothing else fits.
        var ordered = placements.OrderBy(static field => field.Offset).ToArray();
        if (ordered[0].Offset != 0 || ordered[1].Offset != 1 || ordered.Any(static field => field.Size != 1 || field.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN || field.DefinitionField.BackingData is null || field.DefinitionField.OverrideAttributes is not null || field.DefinitionField.OverrideOffset is not null || field.DefinitionField.OverrideFieldType != null))
            return null;
        // Returns the first Boolean made concrete for this instance's generic arguments rather
        // than the open definition field.
        return ordered[0].DefinitionField.MakeConcreteGenericField(genericInstance.GenericArguments);
    }

    /// <summary>
    /// The instance size must be 9 with 4-byte pointers and 17 with 8-byte pointers.
    /// </summary>
    internal static FieldAnalysisContext? FindPayload(TypeAnalysisContext type, int pointerSize)
    {
        // Accepts only a non-generic value type whose boxed size is the object header plus one byte,
        // declaring a single instance Boolean at offset zero.
        if (type.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE || type.GenericParameters.Count != 0 || type.Definition?.InstanceSize != pointerSize * 2 + 1 || type.Fields.Where(static field => !field.IsStatic).ToArray() is not { Length: 1 } fields || fields[0] is not { BackingData: {} } payload || payload.Offset != 0 || payload.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN)
            return null;
        return payload;
    }
}
