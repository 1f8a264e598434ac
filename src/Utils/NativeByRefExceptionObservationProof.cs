/*
 * Checks whether every exception-table entry of a native method matches one fixed x64 instruction
 * shape. Prove first checks the two home slots and the one holder slot that all cleanup entries
 * share. It then checks each entry by its role: cleanup and handler code is read through
 * readOwned, and continuation code is walked through the caller map. Every stack slot the matched
 * code touches must avoid both 8-byte homes. The retOnly and noReturn callbacks judge direct call
 * targets, and each private predicate matches one instruction form.
 */
namespace Cpp2IL.Core.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using static NativeExceptionalEntryProof;

/// <summary>
/// Whole-method acceptance for a direct by-reference return inside a try/except.
/// </summary>
internal static class NativeByRefExceptionObservationProof
{
    /// <summary>
    /// Returns false as soon as any check fails, so the result is true only when every entry
    /// matches its expected shape.
    /// </summary>
    internal static bool Prove(IReadOnlyList<Entry> entries, IReadOnlyDictionary<ulong, Instruction> caller,
        IReadOnlyList<ulong> homes, Func<ulong, InstructionList?> readOwned, Func<ulong, bool> retOnly, Func<ulong, bool> noReturn)
    {
        // The homes are subtracted as decimal so a smaller first home cannot wrap around as ulong.
        // For example, homes 0x10 and 0x18 differ by exactly 8 and pass.
        if (homes.Count != 2 || Math.Abs((decimal)homes[0] - homes[1]) < 8 || entries.Count > 32) return false;
        // No entries means nothing to match, and this case is accepted before any cleanup entry is
        // required.
        if (entries.Count == 0) return true;
        var cleanup = entries.Where(e => e.Role == NativeFh4EntryProof.EntryRole.CleanupObject).ToArray();
        // The continuation and handler shapes both address the holder, so at least one cleanup
        // entry with a known offset is needed.
        if (cleanup.Length == 0 || cleanup.Any(e => e.FrameOffset == null)) return false;
        var holder = cleanup[0].FrameOffset!.Value;
        // The width of 16 covers the holder and holder+8, which the continuation both reads. Every
        // cleanup entry must name this same slot.
        if (!Disjoint(holder, 16) || cleanup.Any(e => e.FrameOffset != holder)) return false;
        // Treats each home as an 8-byte range and the checked slot as width bytes starting at
        // offset. For example, a holder of 0x20 with width 16 passes against home 0x10 because
        // 0x10+8 <= 0x20.
        bool Disjoint(ulong offset, int width) => width > 0 && homes.All(h => offset + (decimal)width <= h || h + 8m <= offset);
        foreach (var entry in entries)
        {
            if (entry.Role == NativeFh4EntryProof.EntryRole.CleanupObject)
            {
                var n = readOwned(entry.Address);
                // The jne must land on n[11], so n[11] and n[12] form the branch that loads [rbx]
                // and calls a noReturn target. The fall-through path restores rbx and rsp and
                // returns.
                if (n == null || !Clean(n, 13) || !R(n[0], Mnemonic.Push, Register.RBX) || !I(n[1], Mnemonic.Sub, Register.RSP, 32)
                    || !R(n[2], Mnemonic.Mov, Register.RBX, Register.RCX) || !Rip(n[3], Register.RDX)
                    || !M(n[4], Register.RCX, Register.RCX, 8, false) || !Call(n[5], retOnly) || n[6].Mnemonic != Mnemonic.Cmp
                    || !Mem(n[6], Register.RBX, 0) || n[6].Op0Kind != OpKind.Memory || n[6].Op1Kind != OpKind.Immediate8to64 || n[6].Immediate8to64 != 0
                    || !Branch(n[7], Mnemonic.Jne, n[11].IP)
                    || !I(n[8], Mnemonic.Add, Register.RSP, 32) || !R(n[9], Mnemonic.Pop, Register.RBX)
                    || n[10].Code != Code.Retnq || !M(n[11], Register.RCX, Register.RBX, 0, false) || !Call(n[12], noReturn)) return false;
                continue;
            }
            if (entry.Role == NativeFh4EntryProof.EntryRole.Handler)
            {
                // The handler loads through done, so that slot must also stay clear of the homes.
                if (entry.FrameOffset is not { } done || !Disjoint(done, 8)) return false;
                var h = readOwned(entry.Address);
                // The handler saves rdx and uses it as rbp. It copies the qword pointed to by
                // [rbp+done] into [rbp+holder] and returns 0 in rax.
                if (h == null || !Clean(h, 11) || !M(h[0], Register.RDX, Register.RSP, 16, true) || !R(h[1], Mnemonic.Push, Register.RBP)
                    || !I(h[2], Mnemonic.Sub, Register.RSP, 32) || !R(h[3], Mnemonic.Mov, Register.RBP, Register.RDX)
                    || !M(h[4], Register.RAX, Register.RBP, done, false) || !M(h[5], Register.RCX, Register.RAX, 0, false)
                    || !M(h[6], Register.RCX, Register.RBP, holder, true) || !I(h[7], Mnemonic.Mov, Register.RAX, 0)
                    || !I(h[8], Mnemonic.Add, Register.RSP, 32) || !R(h[9], Mnemonic.Pop, Register.RBP)
                    || h[10].Code != Code.Retnq) return false;
                continue;
            }
            // Any role other than cleanup, handler or continuation rejects the whole method.
            if (entry.Role != NativeFh4EntryProof.EntryRole.Continuation) return false;
            {
                var c = new InstructionList();
                var p = entry.Address;
                // Continuation code is taken from the caller map by following NextIP. A gap before
                // 14 instructions ends the proof.
                for (var i = 0; i < 14; i++) { if (!caller.TryGetValue(p, out var m)) return false; c.Add(m); p = m.NextIP; }
                // The jmp target must itself be an ordinary direct call to a noReturn target. The
                // epilogue rebuilds rsp from r11 and restores rbx and rsi from r11+48 and r11+56.
                if (!Clean(c, 14) || !Rip(c[0], Register.RDX) || !M(c[1], Register.RCX, Register.RSP, holder + 8, false)
                    || !Call(c[2], retOnly) || !M(c[3], Register.RCX, Register.RSP, holder, false) || !R(c[4], Mnemonic.Test, Register.RCX, Register.RCX)
                    || c[5].Mnemonic != Mnemonic.Jmp || c[5].Op0Kind != OpKind.NearBranch64 || !caller.TryGetValue(c[5].NearBranchTarget, out var ret)
                    || !Ordinary(ret) || !Call(ret, noReturn) || c[6].Code != Code.Lea_r64_m || c[6].Op0Register != Register.R11
                    || c[6].MemoryBase != Register.RSP || c[6].MemoryIndex != Register.None
                    || !M(c[7], Register.RBX, Register.R11, 48, false) || !M(c[8], Register.RSI, Register.R11, 56, false)
                    || !R(c[9], Mnemonic.Mov, Register.RSP, Register.R11) || !R(c[10], Mnemonic.Pop, Register.R15)
                    || !R(c[11], Mnemonic.Pop, Register.R14) || !R(c[12], Mnemonic.Pop, Register.RDI) || c[13].Code != Code.Retnq) return false;
                var begin = c[6].MemoryDisplacement64;
                // The limit keeps begin+64, the end of the last 8-byte slot at begin+56, from
                // overflowing ulong. The first 32 bytes from begin must also avoid the homes.
                if (begin > 0xFFFFFFFFFFFFFFBF || !Disjoint(begin, 32) || !Disjoint(begin + 48, 8) || !Disjoint(begin + 56, 8)) return false;
            }
        }
        return true;
    }
    private static bool Ordinary(Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;
    /// <summary>
    /// The first count instructions must all be ordinary, and each one must start at the NextIP of
    /// the one before it.
    /// </summary>
    private static bool Clean(InstructionList c, int count) => c.Count >= count && c.Take(count).Select((n, i) => Ordinary(n) && (i == 0 || c[i - 1].NextIP == n.IP)).All(v => v);
    /// <summary>
    /// With b left as None, exactly one register operand is expected.
    /// </summary>
    private static bool R(Instruction n, Mnemonic op, Register a, Register b = Register.None) => n.Mnemonic == op && n.OpCount == (b == Register.None ? 1 : 2) && n.Op0Kind == OpKind.Register && n.Op0Register == a && (b == Register.None || (n.Op1Kind == OpKind.Register && n.Op1Register == b));
    private static bool I(Instruction n, Mnemonic op, Register a, ulong value) => n.Mnemonic == op && n.OpCount == 2 && n.Op0Kind == OpKind.Register && n.Op0Register == a && n.Op1Kind is OpKind.Immediate64 or OpKind.Immediate8to64 or OpKind.Immediate32to64 && n.GetImmediate(1) == value;
    /// <summary>
    /// Checks only the memory operand, so callers check the mnemonic and the other operands
    /// themselves.
    /// </summary>
    private static bool Mem(Instruction n, Register root, ulong offset) => n.MemoryBase == root && n.MemoryIndex == Register.None && n.MemoryDisplacement64 == offset && n.MemorySize.GetSize() == 8;
    /// <summary>
    /// When store is true, memory is operand 0 and the register is operand 1; otherwise the roles
    /// are swapped.
    /// </summary>
    private static bool M(Instruction n, Register value, Register root, ulong offset, bool store = false) => n.Mnemonic == Mnemonic.Mov && n.OpCount == 2 && n.GetOpKind(store ? 0 : 1) == OpKind.Memory && n.GetOpKind(store ? 1 : 0) == OpKind.Register && n.GetOpRegister(store ? 1 : 0) == value && Mem(n, root, offset);
    private static bool Rip(Instruction n, Register destination) => n.Code == Code.Mov_r64_rm64 && n.Op0Register == destination && n.Op1Kind == OpKind.Memory && n.IsIPRelativeMemoryOperand;
    /// <summary>
    /// Accepts only direct near calls, because an indirect call has no NearBranchTarget to give to
    /// the callback.
    /// </summary>
    private static bool Call(Instruction n, Func<ulong, bool> target) => n.Mnemonic == Mnemonic.Call && n.OpCount == 1 && n.Op0Kind == OpKind.NearBranch64 && target(n.NearBranchTarget);
    private static bool Branch(Instruction n, Mnemonic mnemonic, ulong target) => n.Mnemonic == mnemonic && n.OpCount == 1 && n.Op0Kind == OpKind.NearBranch64 && n.NearBranchTarget == target;
}
