/*
 * Matches exactly 38 instructions against one fixed sequence in which three displacements are
 * supplied by the caller: count at slot 3, offsets at slot 6 and vtable at slot 31. On success it
 * returns the RIP-relative address loaded at slot 2 as metadata, and the immediate shared by slots
 * 14 and 28 as slot. Slots 7–13 scan 16-byte table entries. A hit jumps to slots 24–37, which
 * compute a vtable address and tail-jump through it. A miss falls into slots 14–23, which call
 * outside the block and tail-jump through the returned pair. On any failure, metadata stays 0 and
 * slot stays -1.
 */
using System.Collections.Generic;
using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Recognizes the tail of an interface-dispatch fallback: a linear search of the interface offset table,
/// an outlined resolver call when the search fails, and a tail jump through the resolved vtable slot.
/// The metadata constant and the slot immediate are returned to the caller.
/// </summary>
internal static class NativeSplitInterfaceTail
{
    internal static bool Match(IReadOnlyList<Instruction> c, long count, long offsets, long vtable,
        out ulong metadata, out int slot)
    {
        metadata = 0;
        slot = -1;
        // The length must be exactly 38; no trailing instructions are tolerated.
        if (c.Count != 38)
            return false;
        for (var index = 0; index < c.Count; index++)
            if (c[index].HasLockPrefix || c[index].HasRepPrefix || c[index].HasRepnePrefix ||
                c[index].SegmentPrefix != 0 || (index > 0 && c[index - 1].NextIP != c[index].IP))
                return false;
        // The immediate is read before the pattern checks because slots 14 and 28 must share it.
        // Capping it at ushort.MaxValue keeps the int cast at the end non-negative.
        if (c[14].Op1Kind != OpKind.Immediate32 || c[14].Immediate32 > ushort.MaxValue)
            return false;
        var immediate = c[14].Immediate32;
        // At slot 2, passing the instruction's own RIP-relative address as the expected
        // displacement makes Ref require only the RIP-relative form, whatever the address is.
        if (!Ref(0, Mnemonic.Mov, r10, rbx, 0, 8) || !Ret(1, Mnemonic.Xor, ecx, ecx) ||
            !Ref(2, Mnemonic.Mov, r9, Register.RIP, (long)c[2].IPRelativeMemoryAddress, 8) ||
            !Ref(3, Mnemonic.Movzx, edx, r10, count, 2) || !Ret(4, Mnemonic.Cmp, cx, dx) ||
            !Branch(5, Mnemonic.Jae, 14) || !Ref(6, Mnemonic.Mov, r8, r10, offsets, 8) ||
            !Ret(7, Mnemonic.Movzx, eax, cx) || !Ret(8, Mnemonic.Add, rax, rax) ||
            !Ref(9, Mnemonic.Cmp, r9, r8, 0, 8, true, rax, 8) ||
            !Branch(10, Mnemonic.Je, 24) || !Ret(11, Mnemonic.Inc, cx) ||
            !Ret(12, Mnemonic.Cmp, cx, dx) || !Branch(13, Mnemonic.Jb, 7) ||
            !Imm(14, Mnemonic.Mov, r8d, immediate) || !Ret(15, Mnemonic.Mov, rdx, r9) ||
            !Ret(16, Mnemonic.Mov, rcx, rbx) ||
            (c[17].Code != Code.Call_rel32_64 || (c[17].NearBranchTarget >= c[0].IP &&
                c[17].NearBranchTarget < c[37].NextIP)) || !Ret(18, Mnemonic.Mov, rcx, rbx) ||
            !Ref(19, Mnemonic.Mov, r8, rax, 0, 8) ||
            !Ref(20, Mnemonic.Mov, rdx, rax, 8, 8) || !Imm(21, Mnemonic.Add, rsp, 32) ||
            !Ret(22, Mnemonic.Pop, rbx) || !Ret(23, Mnemonic.Jmp, r8) || !Ret(24, Mnemonic.Movzx, ecx, cx) ||
            !Ret(25, Mnemonic.Add, rcx, rcx) || !Ref(26, Mnemonic.Mov, eax, r8, 8, 4, false, rcx, 8) ||
            !Ret(27, Mnemonic.Mov, rcx, rbx) || !Imm(28, Mnemonic.Add, eax, immediate) ||
            c[29].Code != Code.Cdqe || !Imm(30, Mnemonic.Shl, rax, 4UL) ||
            !Imm(31, Mnemonic.Add, rax, (ulong)vtable) || !Ret(32, Mnemonic.Add, rax, r10) ||
            !Ref(33, Mnemonic.Mov, r8, rax, 0, 8, false, Register.None, 1) ||
            !Ref(34, Mnemonic.Mov, rdx, rax, 8, 8, false, Register.None, 1) ||
            !Imm(35, Mnemonic.Add, rsp, 32) || !Ret(36, Mnemonic.Pop, rbx) ||
            !Ret(37, Mnemonic.Jmp, r8)) return false;
        // metadata is the RIP-relative address loaded into r9 at slot 2, and the scan compares r9
        // with each table entry.
        metadata = c[2].IPRelativeMemoryAddress;
        slot = (int)immediate;
        return true;

        // Matches a one-operand form when b is null, and a register-to-register form otherwise.
        // Jmp r8 passes as a one-operand form.
        bool Ret(int n, Mnemonic op, Register a, Register? b = null)
        {
            return c[n].Mnemonic == op && c[n].OpCount == (b == null ? 1 : 2) &&
                   c[n].Op0Kind == OpKind.Register && c[n].Op0Register == a &&
                   (b == null || c[n].Op1Kind == OpKind.Register && c[n].Op1Register == b.Value);
        }

        // Five immediate encodings are accepted. vtable is cast to ulong, so a negative
        // displacement compares against the sign-extended immediate.
        bool Imm(int n, Mnemonic op, Register a, ulong value)
        {
            return c[n].Mnemonic == op && c[n].OpCount == 2 && c[n].Op0Kind == OpKind.Register &&
                   c[n].Op0Register == a && c[n].Op1Kind is OpKind.Immediate8 or OpKind.Immediate32 or
                   OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64 &&
                   c[n].GetImmediate(1) == value;
        }

        // store selects whether the memory operand is operand 0 or operand 1. The displacement is
        // compared as a signed value.
        bool Ref(int n, Mnemonic op, Register reg, Register root, long displacement, int width,
            bool store = false, Register index = Register.None, int scale = 1)
        {
            return c[n].Mnemonic == op && c[n].OpCount == 2 &&
                   c[n].GetOpKind(store ? 0 : 1) == OpKind.Memory &&
                   c[n].GetOpKind(store ? 1 : 0) == OpKind.Register &&
                   c[n].GetOpRegister(store ? 1 : 0) == reg && c[n].MemoryBase == root &&
                   c[n].MemoryIndex == index && c[n].MemoryIndexScale == scale &&
                   (long)c[n].MemoryDisplacement64 == displacement && c[n].MemorySize.GetSize() == width;
        }

        // Unlike the other predicates, this one does not check the operand count; it requires a
        // direct branch to the given slot's address.
        bool Branch(int n, Mnemonic op, int target)
        {
            return c[n].Mnemonic == op && c[n].Op0Kind == OpKind.NearBranch64 &&
                   c[n].NearBranchTarget == c[target].IP;
        }
    }
}
