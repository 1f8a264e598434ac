/*
 * Recognises SSE arithmetic and conversion instructions decoded by Iced and describes each as an
 * Operation: the ISIL opcode, element types and widths, lane count, whether the destination is
 * also an input, and whether upper destination bytes are zeroed. Only two-operand forms writing a
 * 16-byte register are described; anything else yields null.
 */
using System;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class AggregateNativeComputation
{
    /// <summary>
    /// Input and Result are element types, and the two widths are per lane in bytes.
    /// </summary>
    internal sealed record Operation(
        Cpp2IL.Core.ISIL.OpCode Code,
        Il2CppTypeEnum Result,
        Il2CppTypeEnum Input,
        int InputWidth,
        int OutputWidth,
        int Lanes,
        bool ReadsDestination,
        bool ClearUpper);

    internal static Operation? Describe(Iced.Intel.Instruction n)
    {
        if (n.OpCount != 2 || n.Op0Kind != OpKind.Register)
            return null;
        var code = n.Mnemonic switch
        {
            Mnemonic.Addps or Mnemonic.Addss or Mnemonic.Addpd or Mnemonic.Addsd => Cpp2IL.Core.ISIL.OpCode.Add,
            Mnemonic.Subps or Mnemonic.Subss or Mnemonic.Subpd or Mnemonic.Subsd => Cpp2IL.Core.ISIL.OpCode.Subtract,
            Mnemonic.Mulps or Mnemonic.Mulss or Mnemonic.Mulpd or Mnemonic.Mulsd => Cpp2IL.Core.ISIL.OpCode.Multiply,
            Mnemonic.Divps or Mnemonic.Divss or Mnemonic.Divpd or Mnemonic.Divsd => Cpp2IL.Core.ISIL.OpCode.Divide,
            _ => Cpp2IL.Core.ISIL.OpCode.Nop
        };
        // The pd and sd forms work on 8-byte doubles, ps and ss on 4-byte floats; packed forms
        // fill all 16 bytes (addps gives 4 lanes, addpd 2) and scalar forms touch one lane. The
        // destination is also an operand, hence ReadsDestination.
        if (code != Cpp2IL.Core.ISIL.OpCode.Nop && n.Op0Register.GetSize() == 16)
        {
            var wide = n.Mnemonic is Mnemonic.Addpd or Mnemonic.Addsd or Mnemonic.Divpd or Mnemonic.Divsd
                                       or Mnemonic.Mulpd or Mnemonic.Mulsd or Mnemonic.Subpd or Mnemonic.Subsd;
            var packed = n.Mnemonic is Mnemonic.Addpd or Mnemonic.Addps or Mnemonic.Divpd or Mnemonic.Divps
                                         or Mnemonic.Mulpd or Mnemonic.Mulps or Mnemonic.Subpd or Mnemonic.Subps;
            var width = wide ? 8 : 4;
            var input = wide ? Il2CppTypeEnum.IL2CPP_TYPE_R8 : Il2CppTypeEnum.IL2CPP_TYPE_R4;
            return new Operation(code, input, input, width, width, packed ? 16 / width : 1, true, false);
        }
        // Arithmetic mnemonics with a non-16-byte destination also end here.
        if (n.Op0Register.GetSize() != 16)
            return null;
        // Conversions become Move with differing input and result types; only cvtpd2ps sets
        // ClearUpper, since its two floats fill just the low 8 bytes.
        return n.Mnemonic switch
        {
            Mnemonic.Cvtdq2ps => Convert(Il2CppTypeEnum.IL2CPP_TYPE_I4, Il2CppTypeEnum.IL2CPP_TYPE_R4, 4, false),
            Mnemonic.Cvtdq2pd => Convert(Il2CppTypeEnum.IL2CPP_TYPE_I4, Il2CppTypeEnum.IL2CPP_TYPE_R8, 2, false),
            Mnemonic.Cvtps2pd => Convert(Il2CppTypeEnum.IL2CPP_TYPE_R4, Il2CppTypeEnum.IL2CPP_TYPE_R8, 2, false),
            Mnemonic.Cvtpd2ps => Convert(Il2CppTypeEnum.IL2CPP_TYPE_R8, Il2CppTypeEnum.IL2CPP_TYPE_R4, 2, true),
            Mnemonic.Cvtss2sd => Convert(Il2CppTypeEnum.IL2CPP_TYPE_R4, Il2CppTypeEnum.IL2CPP_TYPE_R8, 1, false),
            Mnemonic.Cvtsd2ss => Convert(Il2CppTypeEnum.IL2CPP_TYPE_R8, Il2CppTypeEnum.IL2CPP_TYPE_R4, 1, false),
            Mnemonic.Cvtsi2ss or Mnemonic.Cvtsi2sd when IntegerWidth(n) is 4 or 8 => Convert(
                IntegerWidth(n) == 8 ? Il2CppTypeEnum.IL2CPP_TYPE_I8 : Il2CppTypeEnum.IL2CPP_TYPE_I4,
                n.Mnemonic == Mnemonic.Cvtsi2sd ? Il2CppTypeEnum.IL2CPP_TYPE_R8 : Il2CppTypeEnum.IL2CPP_TYPE_R4, 1, false),
            _ => null
        };
    }

    /// <summary>
    /// Size of the integer source, taken from the register or the memory operand; other operand
    /// kinds give 0, which fails the 4-or-8 check.
    /// </summary>
    private static int IntegerWidth(Iced.Intel.Instruction n) =>
        n.Op1Kind == OpKind.Register ? n.Op1Register.GetSize() :
        n.Op1Kind == OpKind.Memory ? n.MemorySize.GetSize() : 0;

    private static Operation Convert(Il2CppTypeEnum source, Il2CppTypeEnum target, int lanes, bool clear) =>
        new(Cpp2IL.Core.ISIL.OpCode.Move, target, source, AggregateValueModel.PrimitiveWidth(source),
            AggregateValueModel.PrimitiveWidth(target), lanes, false, clear);
}
