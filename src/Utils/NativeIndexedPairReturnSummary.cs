/*
 * Recognizes one exact 31-instruction x64 layout and returns how many bytes it stores into its
 * output buffer. Match first checks that the instructions are contiguous and unprefixed. It then
 * compares every fixed slot through local helpers that test mnemonic, registers, displacement and
 * width. Finally it asks NativeReturnWriteSummary.InputSafe, via the helper lookup, whether any of
 * the three helper calls writes memory. The reason string records the last stage reached.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Matches a fixed x64 array-element accessor that bounds-checks an index, copies a 24-byte element into the
/// caller's return buffer and reports the copied size; its exceptional helper calls must not write memory.
/// </summary>
internal static class NativeIndexedPairReturnSummary
{
    internal static int? Match(InstructionList code, Func<ulong, InstructionList?> helper, out string reason)
    {
        reason = "instructions";
        if (code.Count < 31)
            return null;
        reason = "prefix-or-continuity";
        // Each instruction must start where the previous one ends, so pattern indices are fixed
        // positions in one block.
        for (int c = 0; c < 31; c++)
        {
            if (code[c].IsInvalid || code[c].HasLockPrefix || code[c].HasRepPrefix || code[c].HasRepnePrefix || code[c].SegmentPrefix != Register.None || code[c].OpMask != 0 || c > 0 && code[c - 1].NextIP != code[c].IP)
                return null;
        }
        reason = "protocol";
        // RSI keeps the first argument, RDI the second and RBX the sign-extended third. code[7]
        // compares that index unsigned against the length at [rdx+24], so a negative index also
        // falls to code[9]. code[14] repeats the check against the object loaded from [rdi+16]. A
        // null object jumps to code[27], and an out-of-range index jumps to code[29]. The reloads
        // from [rsp+48] and [rsp+56] restore RBX and RSI, since push and sub lowered RSP by 40.
        if (!IsMemoryOperand(0, Mnemonic.Mov, Register.RBX, Register.RSP, 8, 8, true, Register.None, 1) || !IsMemoryOperand(1, Mnemonic.Mov, Register.RSI, Register.RSP, 16, 8, true, Register.None, 1)
            || !IsRegisters(2, Mnemonic.Push, Register.RDI, Register.None) || !IsRegisterImmediate(3, Mnemonic.Sub, Register.RSP, 32) || !IsRegisters(4, Mnemonic.Movsxd, Register.RBX, Register.R8D)
            || !IsRegisters(5, Mnemonic.Mov, Register.RDI, Register.RDX) || !IsRegisters(6, Mnemonic.Mov, Register.RSI, Register.RCX) || !IsMemoryOperand(7, Mnemonic.Cmp, Register.EBX, Register.RDX, 24, 4, false, Register.None, 1)
            || !IsBranchTo(8, Mnemonic.Jb, 11) || !IsRegisters(9, Mnemonic.Xor, Register.ECX, Register.ECX) || !IsMemoryOperand(11, Mnemonic.Mov, Register.RDX, Register.RDI, 16, 8, false, Register.None, 1)
            || !IsRegisters(12, Mnemonic.Test, Register.RDX, Register.RDX) || !IsBranchTo(13, Mnemonic.Je, 27) || !IsMemoryOperand(14, Mnemonic.Cmp, Register.EBX, Register.RDX, 24, 4, false, Register.None, 1)
            || !IsBranchTo(15, Mnemonic.Jae, 29) || code[16].Code != Code.Lea_r64_m || code[16].Op0Kind != OpKind.Register || code[16].Op0Register != Register.RCX
            || code[16].Op1Kind != OpKind.Memory || code[16].MemoryBase != Register.RBX || code[16].MemoryIndex != Register.RBX || code[16].MemoryIndexScale != 2 || code[16].MemoryDisplacement64 != 0
            || !IsRegisters(17, Mnemonic.Mov, Register.RAX, Register.RSI) || !IsMemoryOperand(18, Mnemonic.Movups, Register.XMM0, Register.RDX, 32, 16, false, Register.RCX, 8)
            || !IsMemoryOperand(19, Mnemonic.Mov, Register.RBX, Register.RSP, 48, 8, false, Register.None, 1) || !IsMemoryOperand(20, Mnemonic.Movsd, Register.XMM1, Register.RDX, 48, 8, false, Register.RCX, 8)
            || !IsMemoryOperand(21, Mnemonic.Movups, Register.XMM0, Register.RSI, 0, 16, true, Register.None, 1) || !IsMemoryOperand(22, Mnemonic.Movsd, Register.XMM1, Register.RSI, 16, 8, true, Register.None, 1)
            || !IsMemoryOperand(23, Mnemonic.Mov, Register.RSI, Register.RSP, 56, 8, false, Register.None, 1) || !IsRegisterImmediate(24, Mnemonic.Add, Register.RSP, 32ul) || !IsRegisters(25, Mnemonic.Pop, Register.RDI)
            || code[26].Code != Code.Retnq || code[28].Mnemonic != Mnemonic.Int3 || code[30].Mnemonic != Mnemonic.Int3)
            return null;
        reason = "exceptional-input";
        // code[9] zeroes RCX before the first helper call. code[27] and code[29] run with RCX
        // still holding the incoming buffer, so only they pass RCX to InputSafe. Any helper that
        // writes memory rejects the match.
        if (!IsSafeHelperCall(10, false) || !IsSafeHelperCall(27, true) || !IsSafeHelperCall(29, true))
            return null;
        reason = "accepted";
        // The two store widths add up to 16 + 8 = 24. The lea makes RCX three times the index, so
        // index 2 copies bytes [rdx+80] to [rdx+103].
        return code[21].MemorySize.GetSize() + code[22].MemorySize.GetSize();

        // A b of Register.None (0) selects the one-operand form.
        bool IsRegisters(int n, Mnemonic op, Register a, Register b = Register.None) => code[n].Mnemonic == op && code[n].OpCount == (b == 0 ? 1 : 2) && code[n].Op0Kind == OpKind.Register && code[n].Op0Register == a && (b == 0 || code[n].Op1Kind == OpKind.Register && code[n].Op1Register == b);

        bool IsRegisterImmediate(int n, Mnemonic op, Register a, ulong immediate) => code[n].Mnemonic == op && code[n].OpCount == 2 && code[n].Op0Kind == OpKind.Register && code[n].Op0Register == a && code[n].Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && code[n].GetImmediate(1) == immediate;

        // store makes operand 0 the memory operand and operand 1 the register; otherwise it is the
        // reverse. The displacement compares as signed, and width is in bytes.
        bool IsMemoryOperand(int n, Mnemonic op, Register reg, Register root, long offset, int width, bool store = false, Register index = Register.None, int scale = 1) => code[n].Mnemonic == op && code[n].OpCount == 2 && code[n].GetOpKind(store ? 0 : 1) == OpKind.Memory && code[n].GetOpKind(store ? 1 : 0) == OpKind.Register && code[n].GetOpRegister(store ? 1 : 0) == reg && code[n].MemoryBase == root && code[n].MemoryIndex == index && code[n].MemoryIndexScale == scale && (long)code[n].MemoryDisplacement64 == offset && code[n].MemorySize.GetSize() == width;

        // The target must be the IP of another pattern slot, so each branch lands inside the
        // matched block.
        bool IsBranchTo(int n, Mnemonic op, int destination) => code[n].Mnemonic == op && code[n].OpCount == 1 && code[n].Op0Kind == OpKind.NearBranch64 && code[n].NearBranchTarget == code[destination].IP;

        bool IsSafeHelperCall(int n, bool outputInRcx)
        {
            var i = code[n];
            // A call landing inside the matched range, from code[0] to the end of code[30], is
            // rejected, so each helper lies outside this accessor.
            if (i.Mnemonic != Mnemonic.Call || i.OpCount != 1 || i.Op0Kind != OpKind.NearBranch64 || i.NearBranchTarget >= code[0].IP && i.NearBranchTarget < code[30].NextIP)
                return false;
            return NativeReturnWriteSummary.InputSafe(helper, i.NearBranchTarget, outputInRcx ? new HashSet<Register> { Register.RCX } : new HashSet<Register>(), 0, new HashSet<ulong>(), out _, out var writesMemory) && !writesMemory;
        }
    }
}
