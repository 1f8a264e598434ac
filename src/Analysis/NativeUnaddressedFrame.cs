/*
 * Reports whether the listed instructions use RSP and RBP only in frame setup and as memory bases,
 * never as values read into other computations. Prove visits only instructions whose IP appears in
 * coordinates.Before. It accepts moves between the two registers, lea into either from an
 * unindexed frame address, and immediate add or sub on RSP. It rejects any other operand read of
 * them, their use as a memory index, and save/restore or privileged instructions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeUnaddressedFrame
{
    internal static bool Prove(IReadOnlyList<Instruction> body, NativeFrameCoordinates coordinates)
    {
        var info = new InstructionInfoFactory();
        foreach (var n in body.Where(candidate => coordinates.Before.ContainsKey(candidate.IP)))
        {
            // These are rejected outright, before any operand check.
            if (n.IsSaveRestoreInstruction || n.IsPrivileged)
                return false;

            // The frame's own register moves between RSP and RBP.
            if (n.Code is Code.Mov_rm64_r64 or Code.Mov_r64_rm64 && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register && n.Op0Register is Register.RSP or Register.RBP && n.Op1Register is Register.RSP or Register.RBP)
                continue;
            // A lea from the frame into any register other than RSP or RBP copies a frame address
            // out, so it fails.
            if (n.Code == Code.Lea_r64_m && n.MemoryBase.GetFullRegister() is Register.RSP or Register.RBP)
            {
                if (n.Op0Register is Register.RSP or Register.RBP && n.MemoryIndex == Register.None) continue;
                return false;
            }
            if (n.Mnemonic is Mnemonic.Add or Mnemonic.Sub && n.Op0Kind == OpKind.Register && n.Op0Register == Register.RSP && n.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
                continue;

            // Iced's per-operand access flags catch reads such as mov rax,rsp whatever the
            // mnemonic is.
            var flags = info.GetInfo(n);
            for (int index = 0; index < n.OpCount; index++)
                if (n.GetOpKind(index) == OpKind.Register && n.GetOpRegister(index).GetFullRegister() is Register.RSP or Register.RBP && Reads(flags.GetOpAccess(index)))
                {
                    // Saving RBP before the frame has given it a value is the prologue's own push.
                    if (n.Code == Code.Push_r64 && n.Op0Register == Register.RBP && !coordinates.Before[n.IP].Rbp.HasValue)
                        continue;
                    // Any other explicit read of RSP or RBP would let the frame address escape.
                    return false;
                }
            if (n.Mnemonic == Mnemonic.Lea && (n.MemoryBase.GetFullRegister() is Register.RSP or Register.RBP || n.MemoryIndex.GetFullRegister() is Register.RSP or Register.RBP))
                return false;
            // Base addressing such as [rbp-8] stays allowed; only an RSP or RBP index fails.
            if (flags.GetUsedMemory().Any(m => m.Index.GetFullRegister() is Register.RSP or Register.RBP))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Write-only access does not count as a read.
    /// </summary>
    private static bool Reads(OpAccess access) => access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
