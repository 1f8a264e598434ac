/*
 * Checks that a direct x64 call is preceded by a straight run of plain instructions that load RDX
 * from an IP-relative slot and point RCX at an RBP- or RSP-based frame field. Match walks backward
 * from the call to the last writer of each register. It then rejects the run if any branch in the
 * list lands inside it, and returns a Certificate or null.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis
{
    /// <summary>Proves that a linear x64 call site starts by establishing three receivers whose entry registers are
    /// otherwise unwritten: an IP-relative metadata pointer, a fixed frame base and a frame-relative field address.</summary>
    internal static class NativeFrameReceiverSetupProof
    {
        /// <summary>
        /// Offset reads the lea displacement as signed, so a field at [rbp-10h] gives -16.
        /// </summary>
        internal readonly record struct Certificate(
            ulong Target,
            ulong MetadataSlot,
            ulong MetadataLoad,
            ulong ReceiverAddress,
            Register Frame,
            long Offset);

        internal static Certificate? Match(
            IReadOnlyList<Instruction> rows,
            ulong callAddress)
        {
            var at = -1;
            for (var i = 0; i < rows.Count; i++)
                if (rows[i].IP == callAddress)
                {
                    at = i;
                    break;
                }
            // If callAddress matches no row, at stays -1 and the result is null.
            if (at < 0 || !Plain(rows[at]) || rows[at].Code != Code.Call_rel32_64)
                return null;

            var info = new InstructionInfoFactory();
            Instruction? metadataLoad = null;
            Instruction? receiverAddress = null;
            var expected = callAddress;
            for (var i = at - 1; i >= 0; i--)
            {
                var row = rows[i];
                // Each earlier row must end exactly where the next one begins and must fall
                // through. A push or pop writes RSP and so ends the proof.
                if (!Plain(row) || row.NextIP != expected ||
                    row.FlowControl != FlowControl.Next ||
                    Writes(row, Register.RSP) || Writes(row, Register.RBP))
                    return null;
                expected = row.IP;
                // Walking backward, the first writer met is the last one executed before the call,
                // so it alone decides the register's value and earlier writers are never
                // inspected.
                if (metadataLoad == null && Writes(row, Register.RDX))
                {
                    if (row.Code != Code.Mov_r64_rm64 || !row.IsIPRelativeMemoryOperand)
                        return null;
                    metadataLoad = row;
                }
                if (receiverAddress == null && Writes(row, Register.RCX))
                {
                    if (row.Code != Code.Lea_r64_m || row.MemoryBase is not
                        (Register.RBP or Register.RSP) || row.MemoryIndex != Register.None)
                        return null;
                    receiverAddress = row;
                }
                if (metadataLoad != null && receiverAddress != null) break;
            }
            if (metadataLoad is not { } load || receiverAddress is not { } address)
                return null;

            var start = System.Math.Min(load.IP, address.IP);
            // For example, with the mov at 0x1000, the lea at 0x1007 and the call ending at
            // 0x1010, a branch to 0x1007 or to the call rejects the match, while one to 0x1000
            // does not.
            if (rows.Any(row => (row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch) &&
                row.NearBranchTarget > start && row.NearBranchTarget < rows[at].NextIP))
                return null;
            return new Certificate(rows[at].NearBranchTarget, load.IPRelativeMemoryAddress,
                load.IP, address.IP, address.MemoryBase, (long)address.MemoryDisplacement64);

            // GetFullRegister maps EDX, DX or DL to RDX, so partial writes count as writes too.
            bool Writes(Instruction row, Register register) =>
                info.GetInfo(row).GetUsedRegisters().Any(use => use.Register.GetFullRegister() == register &&
                    Write(use.Access));
        }

        private static bool Write(OpAccess access) =>
            access is OpAccess.Write or OpAccess.CondWrite or
            OpAccess.ReadWrite or OpAccess.ReadCondWrite;

        private static bool Plain(Instruction row) =>
            !row.IsInvalid && !row.HasLockPrefix && !row.HasRepPrefix &&
            !row.HasRepnePrefix && row.SegmentPrefix == Register.None &&
            row.OpMask == Register.None;
    }
}
