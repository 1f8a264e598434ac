/*
 * Compares the first 30 decoded instructions of a function, slot by slot, against one fixed
 * instruction sequence and returns the byte width of its final 16-byte store when all slots match.
 * The checks run in order: length, then prefixes and contiguity, then each slot. Each slot is
 * tested by a local predicate: Ret for register-only forms, Size for register-immediate forms, Ref
 * for a single memory operand, and Branch for jumps to another slot's address. The three call
 * slots are checked last through NativeReturnWriteSummary.InputSafe, with the helper callback
 * passed along. reason names the stage reached, and it is "accepted" when the match succeeds.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Matches a bounded straight-line helper that copies one 16-byte element of a bounds-checked array into
/// the caller's return buffer, with cold calls for the null and out-of-range cases.
/// </summary>
internal static class NativeSingleTileReturnSummary
{
    /// <summary>
    /// Returns null on any mismatch. Instructions beyond index 29 are neither required nor
    /// inspected.
    /// </summary>
    internal static int? Match(InstructionList code, Func<ulong, InstructionList> helper, out string reason)
    {
        reason = "instructions";
        if (code.Count < 30) return null;
        reason = "prefix-or-continuity";
        // Any lock, rep, repne or segment prefix, or any gap between consecutive instructions,
        // rejects the function.
        for (var index = 0; index < 30; index++)
            if (code[index].IsInvalid || code[index].HasLockPrefix || code[index].HasRepPrefix ||
                code[index].HasRepnePrefix || code[index].SegmentPrefix != 0 ||
                (index > 0 && code[index - 1].NextIP != code[index].IP)) return null;
        reason = "protocol";
        if (!Ref(0, Mnemonic.Mov, rbx, rsp, 8L, 8, true))
            return null;
        if (!Ref(1, Mnemonic.Mov, rsi, rsp, 0x10L, 8, true))
            return null;
        if (!Ret(2, Mnemonic.Push, rdi))
            return null;
        // Slot 4 sign-extends r8d into rbx, and rbx is the index compared at slots 7 and 14.
        if (!Size(3, Mnemonic.Sub, rsp, 0x20) || !Ret(4, Mnemonic.Movsxd, rbx, r8d))
            return null;
        if (!Ret(5, Mnemonic.Mov, rdi, rdx))
            return null;
        if (!Ret(6, Mnemonic.Mov, rsi, rcx))
            return null;
        // The index is compared with the dword at [rdx+18h]. When it is below, jb skips to slot
        // 11; otherwise slots 9 and 10 zero ecx and make the first cold call.
        if (!Ref(7, Mnemonic.Cmp, ebx, rdx, 0x18L, 4))
            return null;
        if (!Branch(8, Mnemonic.Jb, 11))
            return null;
        if (!Ret(9, Mnemonic.Xor, ecx, ecx))
            return null;
        // rdx is reloaded from [rdi+10h], and rdi was copied from rdx at slot 5.
        if (!Ref(11, Mnemonic.Mov, rdx, rdi, 0x10L, 8))
            return null;
        if (!Ret(12, Mnemonic.Test, rdx, rdx))
            return null;
        // A zero rdx jumps to the call at slot 26, and an index not below the dword at [rdx+18h]
        // jumps to the call at slot 28.
        if (!Branch(13, Mnemonic.Je, 26))
            return null;
        if (!Ref(14, Mnemonic.Cmp, ebx, rdx, 0x18L, 4))
            return null;
        if (!Branch(15, Mnemonic.Jae, 28))
            return null;
        // lea rax,[rbx+2] followed by add rax,rax gives (index+2)*2. Scaled by 8 at slot 19, this
        // addresses rdx+32+index*16. For example, index 3 gives rax 10 and the address rdx+80.
        if (code[16].Code != Code.Lea_r64_m || code[16].Op0Kind != OpKind.Register ||
            code[16].Op0Register != rax || code[16].Op1Kind != OpKind.Memory ||
            code[16].MemoryBase != rbx || code[16].MemoryIndex != Register.None ||
            code[16].MemoryIndexScale != 1 || code[16].MemoryDisplacement64 != 2UL)
            return null;
        if (!Ref(17, Mnemonic.Mov, rbx, rsp, 0x30L, 8))
            return null;
        if (!Ret(18, Mnemonic.Add, rax, rax))
            return null;
        // The 16 bytes loaded here are stored at slot 21 to [rsi], and rsi holds the original rcx
        // from slot 6.
        if (!Ref(19, Mnemonic.Movups, xmm0, rdx, 0L, 16, false, rax, 8))
            return null;
        // rax receives the same rcx pointer, so that pointer is the function's return value.
        if (!Ret(20, Mnemonic.Mov, rax, rsi))
            return null;
        if (!Ref(21, Mnemonic.Movups, xmm0, rsi, 0L, 16, true))
            return null;
        if (!Ref(22, Mnemonic.Mov, rsi, rsp, 0x38L, 8))
            return null;
        if (!Size(23, Mnemonic.Add, rsp, 0x20))
            return null;
        if (!Ret(24, Mnemonic.Pop, rdi))
            return null;
        // Slots 25, 27 and 29 must be ret, int3 and int3. Slots 26 and 28 are validated by
        // CallInput below.
        if (code[25].Code != Code.Retnq || code[27].Mnemonic != Mnemonic.Int3 ||
            code[29].Mnemonic != Mnemonic.Int3)
            return null;
        reason = "exceptional-input";
        if (!CallInput(10, false) || !CallInput(26, true) || !CallInput(28, true)) return null;
        reason = "accepted";
        // Ref already required a width of 16 at slot 21, so an accepted match returns 16.
        return code[21].MemorySize.GetSize();

        // Matches a one-operand form when b is null, and a register-to-register form otherwise.
        bool Ret(int n, Mnemonic op, Register a, Register? b = null)
        {
            if (code[n].Mnemonic != op || code[n].OpCount != (b == null ? 1 : 2) ||
                code[n].Op0Kind != OpKind.Register || code[n].Op0Register != a)
                return false;
            return b == null || (code[n].Op1Kind == OpKind.Register && code[n].Op1Register == b.Value);
        }

        // Accepts either sign-extended immediate encoding and compares the immediate value.
        bool Size(int n, Mnemonic op, Register a, ulong immediate)
        {
            return code[n].Mnemonic == op && code[n].OpCount == 2 && code[n].Op0Kind == OpKind.Register &&
                   code[n].Op0Register == a && code[n].Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 &&
                   code[n].GetImmediate(1) == immediate;
        }

        // store selects which operand is memory: operand 0 for a store, operand 1 for a load. The
        // displacement is compared as a signed value.
        bool Ref(int n, Mnemonic op, Register reg, Register root, long offset, int width,
            bool store = false, Register index = Register.None, int scale = 1)
        {
            return code[n].Mnemonic == op && code[n].OpCount == 2 &&
                   code[n].GetOpKind(store ? 0 : 1) == OpKind.Memory &&
                   code[n].GetOpKind(store ? 1 : 0) == OpKind.Register &&
                   code[n].GetOpRegister(store ? 1 : 0) == reg && code[n].MemoryBase == root &&
                   code[n].MemoryIndex == index && code[n].MemoryIndexScale == scale &&
                   (long)code[n].MemoryDisplacement64 == offset && code[n].MemorySize.GetSize() == width;
        }

        // The jump must land exactly on the address of the given slot.
        bool Branch(int n, Mnemonic op, int destination)
        {
            return code[n].Mnemonic == op && code[n].OpCount == 1 && code[n].Op0Kind == OpKind.NearBranch64 &&
                   code[n].NearBranchTarget == code[destination].IP;
        }

        // The call must be direct and must target outside [code[0].IP, code[29].NextIP). For slots
        // 26 and 28, RCX is passed in InputSafe's register set. InputSafe must succeed and report
        // no hard barrier.
        bool CallInput(int n, bool outputInRcx)
        {
            var call = code[n];
            if (call.Mnemonic != Mnemonic.Call || call.OpCount != 1 || call.Op0Kind != OpKind.NearBranch64 ||
                call.NearBranchTarget >= code[0].IP && call.NearBranchTarget < code[29].NextIP)
                return false;
            return NativeReturnWriteSummary.InputSafe(helper, call.NearBranchTarget,
                       outputInRcx ? new HashSet<Register>([Register.RCX]) : new HashSet<Register>(), 0, [],
                       out _, out var hardBarrier) && !hardBarrier;
        }
    }
}
