using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeScalarMemberReadProof
{
    /// <summary>
    /// The native row loads exactly <paramref name="width"/> bytes from memory into a register, extended the way the
    /// scalar type reads: zero- or sign-extended small integers, plain 4/8-byte integer loads, scalar SSE loads for floats.
    /// </summary>
    private static bool Matches(Instruction row, Il2CppTypeEnum type, int width)
    {
        if (row.OpCount != 2 || row.Op0Kind != OpKind.Register || row.Op1Kind != OpKind.Memory || row.MemorySize.GetSize() != width)
            return false;
        return type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_U1 => width == 1 && row.Mnemonic is Mnemonic.Movzx or Mnemonic.Mov,
            Il2CppTypeEnum.IL2CPP_TYPE_I1 => width == 1 && row.Mnemonic is Mnemonic.Movsx or Mnemonic.Mov,
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_U2 => width == 2 && row.Mnemonic is Mnemonic.Movzx or Mnemonic.Mov,
            Il2CppTypeEnum.IL2CPP_TYPE_I2 => width == 2 && row.Mnemonic is Mnemonic.Movsx or Mnemonic.Mov,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 => width == 4 && row.Mnemonic is Mnemonic.Mov or Mnemonic.Movsxd,
            Il2CppTypeEnum.IL2CPP_TYPE_U4 => width == 4 && row.Mnemonic == Mnemonic.Mov,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U => width == 8 && row.Mnemonic == Mnemonic.Mov,
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => width == 4 && row.Mnemonic is Mnemonic.Movss or Mnemonic.Vmovss,
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => width == 8 && row.Mnemonic is Mnemonic.Movsd or Mnemonic.Vmovsd,
            _ => false,
        };
    }
}
