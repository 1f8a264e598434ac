/*
 * Classifies internal-call result types. Supported accepts scalars, references and enums backed by
 * 1-, 2-, 4- or 8-byte integers. TailCompatible requires matching result kinds, the same enum
 * context for enums, and compatible reference types.
 */
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;
using Cpp2IL.Core.Model.Contexts;

internal static class NativeIcallResultProof
{
    internal static bool Supported(TypeAnalysisContext result)
    {
        return NativeInlinedIcall.IsScalar(result.Type) || NativeInlinedIcall.IsReferenceResult(result.Type)
            || (result.Type == Il2CppTypeEnum.IL2CPP_TYPE_ENUM && X64CallingConventionResolver.TryGetEnumUnderlyingType(result) is { Type: Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 });
    }

    internal static bool TailCompatible(TypeAnalysisContext caller, TypeAnalysisContext result)
    {
        // Two different enum types are rejected even when their underlying integer types agree.
        return caller.Type == result.Type
            && (result.Type != Il2CppTypeEnum.IL2CPP_TYPE_ENUM || caller == result)
            && NativeInlinedIcall.ReferenceTailCompatible(caller, result);
    }
}
