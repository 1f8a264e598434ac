using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class PointerWidthStructLoadExtensions
{
    /// <summary>
    /// The indirect load that a type itself decides for a pointer read of <paramref name="valueSize"/> bytes: the
    /// floating loads for single and double, ldind.ref for a managed reference and ldind.i for the pointer-width
    /// structs (IntPtr, UIntPtr) and unmanaged pointers, each only when the read is exactly that wide. An enum
    /// decides as its underlying type. Null when the type (or its absence) decides nothing, so that the storage and
    /// width fallbacks choose.
    /// </summary>
    public static CilOpCode? PointerWidthStructLoad(this TypeAnalysisContext? type, ref int valueSize, int pointerSize)
    {
        if (type is { IsEnumType: true })
            type = type.EnumUnderlyingType;
        if (type is null)
            return null;

        switch (type.Type)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_R4:
                return valueSize == 4 ? CilOpCodes.Ldind_R4 : null;
            case Il2CppTypeEnum.IL2CPP_TYPE_R8:
                return valueSize == 8 ? CilOpCodes.Ldind_R8 : null;
            case Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8:
                return valueSize == 8 ? CilOpCodes.Ldind_I8 : null;
            case Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U or Il2CppTypeEnum.IL2CPP_TYPE_PTR or Il2CppTypeEnum.IL2CPP_TYPE_FNPTR:
                return valueSize == pointerSize ? CilOpCodes.Ldind_I : null;
        }

        if (valueSize != pointerSize || type.IsValueType || type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID)
            return null;
        // Managed references only: byrefs and open generic parameters have no single load of their own.
        return type is ByRefTypeAnalysisContext or GenericParameterTypeAnalysisContext
            ? null
            : CilOpCodes.Ldind_Ref;
    }
}
