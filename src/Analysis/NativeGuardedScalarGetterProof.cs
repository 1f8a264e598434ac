/*
 * Finds the single public getter that exposes a scalar instance field, and returns it only if its
 * native x64 code simply loads that field from the object and returns it. Find first filters the
 * binary, the field and its declaring type, then checks each property getter's metadata. For each
 * candidate, Native reads the first 16 bytes at the getter's address and passes them to Match.
 * Match disassembles two instructions and compares them with the load expected for the field's
 * scalar type. ScalarType unwraps enums so they are treated like their underlying numeric type.
 */
using System;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Provenance for a plain numeric getter whose native result is deliberately copied
/// into a caller-owned snapshot.
/// </summary>
internal static class NativeGuardedScalarGetterProof
{
    internal static MethodAnalysisContext? Find(MethodAnalysisContext site, FieldAnalysisContext field)
    {
        // A direct memory proof is restricted to the exact x64 object layout: data fields
        // after the object header of a non-generic reference type definition.
        var declaring = field.DeclaringType;
        // Besides the header rule, the field must be a declared, non-static, non-overridden scalar
        // whose whole width fits inside the instance size; a 4-byte field at offset 16 needs an
        // instance size of at least 20.
        if (
            site.AppContext.InstructionSet is X86InstructionSet
            && site.AppContext.Binary is LibCpp2IL.PE.PE { is32Bit: false }
            && declaring.Definition is not null
            && !declaring.IsValueType
            && !declaring.HasAnyGenericParameters()
            && declaring.OverrideBaseType is null
            && declaring.Fields.Contains(field)
            && field.BackingData is not null
            && !field.IsStatic
            && !field.OverrideAttributes.HasValue
            && !field.OverrideOffset.HasValue
            && field.OverrideFieldType is null
            && ScalarType(field.FieldType) is { } scalar
            && field.Offset >= 16
            && declaring.InstanceSize is { } instanceSize
            && field.Offset + GuardedReferenceFieldRecovery.ScalarWidth(field.FieldType) <= instanceSize
        )
        {
            // The type and every enclosing type must be visible (top-level public, nested public)
            // and carry no override attributes.
            for (var current = declaring; current is not null; current = current.DeclaringType)
            {
                if (current.OverrideAttributes.HasValue || (current.DefaultAttributes & TypeAttributes.VisibilityMask) != (current.DeclaringType is null ? TypeAttributes.Public : TypeAttributes.NestedPublic))
                    return null;
            }

            MethodAnalysisContext? returned = null;
            foreach (var property in declaring.Properties)
            {
                // A getter qualifies only if all of the following hold. Its metadata is untouched,
                // and it is a public, parameterless, non-generic, concrete instance method
                // declared on this type. It cannot be overridden, being non-virtual, final or on a
                // sealed type. Its native pointer maps back to it, it returns the field's snapshot
                // type, and its code matches.
                if (
                    property.Definition is null
                    || property.OverrideAttributes.HasValue
                    || property.OverridePropertyType is not null
                    || property.Getter is not { Definition: { } method } getter
                    || getter.IsStatic
                    || getter.IsAbstract
                    || getter.OverrideAttributes.HasValue
                    || getter.OverrideReturnType is not null
                    || getter.OverrideImplAttributes.HasValue
                    || getter.Parameters.Count != 0
                    || getter.GenericParameters.Count != 0
                    || method.parameterCount != 0
                    || (getter.DefaultAttributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public
                    || (getter.DefaultAttributes & MethodAttributes.PinvokeImpl) != 0
                    || getter.DefaultAttributes.HasFlag(MethodAttributes.Virtual) && !getter.DefaultAttributes.HasFlag(MethodAttributes.Final) && !declaring.DefaultAttributes.HasFlag(TypeAttributes.Sealed)
                    || !ReferenceEquals(getter.DeclaringType, declaring)
                    || !declaring.Methods.Contains(getter)
                    || method.MethodPointer == 0
                    || getter.UnderlyingPointer != method.MethodPointer
                    || !ValueTypeStackBufferRecovery.SameSnapshotType(field.FieldType, getter.ReturnType)
                    || !site.AppContext.MethodsByAddress.TryGetValue(getter.UnderlyingPointer, out var derived)
                    || !derived.Contains(getter)
                    || !Native(getter, field.Offset, scalar))
                    continue;
                // Two qualifying getters make the answer ambiguous, so none is returned.
                if (returned is not null)
                    return null;
                returned = getter;
            }
            // The probe note records the site, the field, the getter's address in hex and the
            // scalar type.
            if (returned is not null && LayoutProbe.Enabled)
                LayoutProbe.RecordNote(
                    "guarded-scalar-getter",
                    [site.FullName, $"{field.DeclaringType.FullName}::{field.Name}", returned.UnderlyingPointer.ToString("X"), scalar.ToString()]);
            return returned;
        }
        return null;
    }

    /// <summary>
    /// Enums over int or uint also count, because ScalarType unwraps them.
    /// </summary>
    internal static bool Integer32(TypeAnalysisContext type) =>
        ScalarType(type) is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4;

    internal static Il2CppTypeEnum? ScalarType(TypeAnalysisContext type)
    {
        // Enum wrappers are resolved to their underlying type, whose value result obeys
        // the same return and copy mechanics.
        if (type.Definition is null || type.OverrideAttributes.HasValue || type.HasAnyGenericParameters())
            return null;
        if (type.IsEnumType)
        {
            // An enum whose underlying type is overridden or missing is refused.
            if (type.OverrideEnumUnderlyingType is not null || type.EnumUnderlyingType is not { } enumUnderlying)
                return null;
            type = enumUnderlying;
        }
        // Types without a positive ScalarWidth yield null; otherwise the type code is returned, so
        // an int-backed enum yields IL2CPP_TYPE_I4.
        return GuardedReferenceFieldRecovery.ScalarWidth(type) <= 0 ? null : type.Type;
    }

    private static bool Native(MethodAnalysisContext method, int offset, Il2CppTypeEnum type)
    {
        var binary = method.AppContext.Binary;
        // Each of the 16 addresses is mapped separately and must land inside the raw image,
        // otherwise the proof fails instead of reading partial code.
        var bytes = new byte[16];
        for (var i = 0; i < bytes.Length; i++)
        {
            if (!binary.TryMapVirtualAddressToRaw(method.UnderlyingPointer + (uint)i, out var raw) || raw < 0 || raw >= binary.RawLength)
                return false;
            bytes[i] = binary.GetByteAtRawAddress((ulong)raw);
        }
        return Match(bytes, offset, type);
    }

    /// <summary>
    /// This overload always expects a 32-bit signed integer load.
    /// </summary>
    internal static bool Match(byte[] bytes, int offset) => Match(bytes, offset, Il2CppTypeEnum.IL2CPP_TYPE_I4);

    /// <summary>
    /// A whole getter is a single result load from the field followed by a return. The
    /// memory form must match the result load for the scalar type, not merely any read
    /// of the backing slot.
    /// </summary>
    internal static bool Match(byte[] bytes, int offset, Il2CppTypeEnum type)
    {
        // Only the first two decoded instructions matter; bytes after the ret are ignored.
        var raw = X86Utils.Disassemble(bytes, 0x1000, false).Take(2).ToArray();
        // RCX carries the instance as the first argument in the Windows x64 convention, so the
        // load must read [rcx + offset] with no index or prefixes before a plain ret; mov eax,
        // [rcx+18h]; ret matches an int field at 0x18.
        return offset >= 0x10 &&
            raw.Length == 2 && raw.All(i => !i.IsInvalid && !i.HasLockPrefix && !i.HasRepPrefix && !i.HasRepnePrefix && i.SegmentPrefix == Register.None) &&
            ResultLoad(raw[0], type) &&
            raw[0].Op1Kind == OpKind.Memory && raw[0].MemoryBase == Register.RCX && raw[0].MemoryIndex == Register.None &&
            (long)raw[0].MemoryDisplacement64 == offset && raw[1].Code == Code.Retnq;
    }

    /// <summary>
    /// The accepted load follows how each type is returned: narrow unsigned values zero-extend into
    /// EAX, and narrow signed ones sign-extend. Wider integers load EAX or RAX, and floats load
    /// XMM0. Booleans and bytes may also use a plain load into AL, and any other type never
    /// matches.
    /// </summary>
    private static bool ResultLoad(Instruction row, Il2CppTypeEnum type) => type switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_U1 =>
            row.Code == Code.Movzx_r32_rm8 && row.Op0Register == Register.EAX || row.Code == Code.Mov_r8_rm8 && row.Op0Register == Register.AL,
        Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_U2 =>
            row.Code == Code.Movzx_r32_rm16 && row.Op0Register == Register.EAX,
        Il2CppTypeEnum.IL2CPP_TYPE_I1 =>
            row.Code == Code.Movsx_r32_rm8 && row.Op0Register == Register.EAX,
        Il2CppTypeEnum.IL2CPP_TYPE_I2 =>
            row.Code == Code.Movsx_r32_rm16 && row.Op0Register == Register.EAX,
        Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 =>
            row.Code == Code.Mov_r32_rm32 && row.Op0Register == Register.EAX,
        Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 =>
            row.Code == Code.Mov_r64_rm64 && row.Op0Register == Register.RAX,
        Il2CppTypeEnum.IL2CPP_TYPE_R4 =>
            row.Code == Code.Movss_xmm_xmmm32 && row.Op0Register == Register.XMM0,
        Il2CppTypeEnum.IL2CPP_TYPE_R8 =>
            row.Code == Code.Movsd_xmm_xmmm64 && row.Op0Register == Register.XMM0,
        _ => false,
    };
}
