/*
 * Picks the CIL indirect-load opcode for a small integer from its byte width and IL2CPP storage
 * type, or null when no pairing matches.
 */
using AsmResolver.PE.DotNet.Cil;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class IndirectIntegerLoadRecovery
{
    /// <summary>
    /// For example, width 1 with BOOLEAN gives Ldind_U1, while width 4 or a null storage falls to
    /// the default and yields null.
    /// </summary>
    internal static CilOpCode? StorageLoad(int width, Il2CppTypeEnum? storage) => width switch
    {
        1 when storage is Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN => CilOpCodes.Ldind_U1,
        1 when storage is Il2CppTypeEnum.IL2CPP_TYPE_I1 => CilOpCodes.Ldind_I1,
        2 when storage is Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_CHAR => CilOpCodes.Ldind_U2,
        2 when storage is Il2CppTypeEnum.IL2CPP_TYPE_I2 => CilOpCodes.Ldind_I2,
        _ => null
    };
}
