/*
 * Proves that a direct call is preceded by a straight-line setup that loads one argument register
 * from a RIP-relative memory slot and points another at a stack-frame address, and records that
 * proof as a Certificate. Match finds the call and walks backward through fall-through
 * instructions until both loads are found. It rejects the case if a branch lands inside that run,
 * and otherwise snapshots the whole instruction list. Certificate.Matches later confirms that a
 * list is identical to that snapshot, so a proof is only reused on unchanged code.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFrameReturnSetupProof
{
    internal static Certificate? Match(IReadOnlyList<Instruction> rows, ulong callAddress, Register outputRegister,
        Register metadataRegister)
    {
        var argumentRegisters = new[] { Register.RCX, Register.RDX, Register.R8, Register.R9 };
        // Both registers must be among RCX, RDX, R8 and R9, the integer argument registers of the
        // Windows x64 convention, and they must differ, since one register cannot be both loads.
        if (!argumentRegisters.Contains(outputRegister) || !argumentRegisters.Contains(metadataRegister) ||
            outputRegister == metadataRegister) return null;

        var call = -1;
        for (var i = 0; i < rows.Count; i++)
            if (rows[i].IP == callAddress)
            {
                // A second instruction at the same address makes the call ambiguous, so the match
                // fails rather than pick one.
                if (call != -1) return null;
                call = i;
            }

        if (call < 0 || !Plain(rows[call]) || rows[call].Code != Code.Call_rel32_64)
            return null;

        var info = new InstructionInfoFactory();
        // Compares full registers, so a write to ECX or CL counts as a write to RCX; conditional
        // and read-modify writes count too.
        bool Writes(Instruction row, Register register) =>
            info.GetInfo(row).GetUsedRegisters().Any(use =>
                use.Register.GetFullRegister() == register && use.Access is OpAccess.Write
                    or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite);

        Instruction? metadataLoad = null;
        Instruction? outputLoad = null;
        var start = callAddress;
        var earliestIndex = call;
        // Each earlier row must fall straight through into the one after it (its NextIP equals the
        // previous start) and leave RSP and RBP untouched, so the frame base used by the lea still
        // holds at the call. Only the nearest write to each register is checked; e.g. with the
        // call at index 5, the lea at 4 and the mov at 3, the loop stops at 3.
        for (var i = call - 1; i >= 0; i--)
        {
            var row = rows[i];
            if (!Plain(row) || row.NextIP != start || row.FlowControl != FlowControl.Next ||
                Writes(row, Register.RSP) || Writes(row, Register.RBP))
                return null;

            start = row.IP;
            earliestIndex = i;
            if (metadataLoad is null && Writes(row, metadataRegister))
            {
                if (row.Code != Code.Mov_r64_rm64 || row.Op0Register != metadataRegister ||
                    !row.IsIPRelativeMemoryOperand) return null;
                metadataLoad = row;
            }

            if (outputLoad is null && Writes(row, outputRegister))
            {
                var frameAddress = row is
                    { Code: Code.Lea_r64_m, Op0Register: var output } &&
                    output == outputRegister &&
                    row.MemoryBase is Register.RBP or Register.RSP &&
                    row.MemoryIndex == Register.None;
                if (!frameAddress) return null;
                outputLoad = row;
            }

            if (metadataLoad is not null && outputLoad is not null) break;
        }

        if (metadataLoad is null || outputLoad is null) return null;
        var start2 = rows[earliestIndex].IP;
        var end = rows[call].NextIP;
        // Both bounds are exclusive: a branch to the first setup row enters before both loads and
        // is allowed, but a target at any later row or at the call itself could skip a load.
        if (rows.Any(row => row.Op0Kind == OpKind.NearBranch64 && row.NearBranchTarget > start2 &&
                            row.NearBranchTarget < end))
            return null;

        return new Certificate(rows[call].NearBranchTarget, metadataLoad.Value.IPRelativeMemoryAddress,
            metadataLoad.Value.IP, outputLoad.Value.IP, outputLoad.Value.MemoryBase,
            (long)outputLoad.Value.MemoryDisplacement64, start2, end, Array.AsReadOnly(rows.ToArray()));
    }

    /// <summary>
    /// Rejects undecodable rows and rows with a lock, rep or repne prefix, a segment override or an
    /// opmask register.
    /// </summary>
    private static bool Plain(Instruction row) => !row.IsInvalid && !row.HasLockPrefix && !row.HasRepPrefix &&
                                                  !row.HasRepnePrefix && row.SegmentPrefix == Register.None &&
                                                  row.OpMask == Register.None;

    internal sealed record Certificate(
        ulong Target,
        ulong MetadataSlot,
        ulong MetadataLoad,
        ulong OutputAddress,
        Register Frame,
        long Offset,
        ulong Start,
        ulong End,
        IReadOnlyList<Instruction> Instructions)
    {
        /// <summary>
        /// Requires equal counts and, at each index, the same IP and an equal decoded instruction.
        /// </summary>
        internal bool Matches(IReadOnlyList<Instruction> rows) =>
            Instructions.Count == rows.Count && Instructions
                .Select((saved, index) => saved.IP == rows[index].IP && saved.Equals(rows[index])).All(equal => equal);
    }
}
