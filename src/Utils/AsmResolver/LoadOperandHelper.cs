using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class LoadOperandHelper
{
    /// <summary>
    /// The numeric kind a value of <paramref name="type"/> is stored as: its primitive kind (bool as an unsigned byte,
    /// char as an unsigned 16-bit integer), an enum's underlying kind, and native unsigned integers for unmanaged
    /// pointers. Null for references, structs and unknown types.
    /// </summary>
    public static TypeEnumValue? GetTypeEnumValue(TypeAnalysisContext? type)
    {
        if (type == null)
            return null;

        if (type.IsEnumType)
            return type.EnumUnderlyingType is { } underlying && !ReferenceEquals(underlying, type) ? GetTypeEnumValue(underlying) : null;

        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_I1 => TypeEnumValue.i1,
            Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN => TypeEnumValue.ui1,
            Il2CppTypeEnum.IL2CPP_TYPE_I2 => TypeEnumValue.i2,
            Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_CHAR => TypeEnumValue.ui2,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 => TypeEnumValue.i4,
            Il2CppTypeEnum.IL2CPP_TYPE_U4 => TypeEnumValue.ui4,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 => TypeEnumValue.i8,
            Il2CppTypeEnum.IL2CPP_TYPE_U8 => TypeEnumValue.ui8,
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => TypeEnumValue.r4,
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => TypeEnumValue.r8,
            Il2CppTypeEnum.IL2CPP_TYPE_I => TypeEnumValue.native_int,
            Il2CppTypeEnum.IL2CPP_TYPE_U or Il2CppTypeEnum.IL2CPP_TYPE_PTR or Il2CppTypeEnum.IL2CPP_TYPE_FNPTR => TypeEnumValue.native_unsigned_int,
            _ => null
        };
    }
}
