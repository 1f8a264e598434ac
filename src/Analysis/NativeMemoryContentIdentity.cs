/*
 * Decides whether a two-operand instruction leaves the contents of its 1-, 2-, 4- or 8-byte memory
 * operand unchanged. It requires an immediate source and no rep, segment, mask, zeroing or
 * broadcast. Add, or, sub or xor must use an immediate of zero, and and must use an immediate of
 * all ones.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeMemoryContentIdentity
{
    internal static bool PreservesData(Iced.Intel.Instruction n)
    {
        if (n.IsInvalid || n.OpCount != 2 || n.Op0Kind != Iced.Intel.OpKind.Memory || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Iced.Intel.Register.None || n.OpMask != Iced.Intel.Register.None || n.ZeroingMasking || n.IsBroadcast || n.MemorySize.GetSize() is not (1 or 2 or 4 or 8) || n.Op1Kind is not (Iced.Intel.OpKind.Immediate8 or Iced.Intel.OpKind.Immediate16 or Iced.Intel.OpKind.Immediate32 or Iced.Intel.OpKind.Immediate8to16 or Iced.Intel.OpKind.Immediate8to32 or Iced.Intel.OpKind.Immediate8to64 or Iced.Intel.OpKind.Immediate32to64))
            return false;
        var size = n.MemorySize.GetSize();
        // The immediate is masked to the operand width. For a 2-byte operand the mask is 0xFFFF,
        // so a sign-extended -1 still equals the mask.
        var mask = size == 8 ? ulong.MaxValue : (1UL << (size * 8)) - 1;
        var immediate = n.GetImmediate(1) & mask;
        return (n.Mnemonic is Iced.Intel.Mnemonic.Add or Iced.Intel.Mnemonic.Or or Iced.Intel.Mnemonic.Sub or Iced.Intel.Mnemonic.Xor) && immediate == 0
            || n.Mnemonic == Iced.Intel.Mnemonic.And && immediate == mask;
    }
}
