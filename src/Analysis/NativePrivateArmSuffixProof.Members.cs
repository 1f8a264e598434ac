/*
 * Decides whether the rows after an arm duplicate the continuation rows at suffixBranch. Check
 * first tags each full register the arm writes with a symbolic value naming its writer. It then
 * walks both runs in lockstep, matching opcode, operands and contiguity. A register read in the
 * copy must carry the same tag on both sides, and each write gives both sides one shared tag.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativePrivateArmSuffixProof
{
    /// <summary>
    /// Whether the rows after the arm's exchange loop, from <paramref name="armEnd"/> up to
    /// <paramref name="end"/>, are a private copy of the continuation at <paramref name="suffixBranch"/>:
    /// row for row the same plain instruction, ending where the continuation's copy leaves, and never
    /// reading a register the arm itself wrote (whose value differs from the one the continuation sees).
    /// </summary>
    internal static bool Check(IReadOnlyList<Instruction> code, int flagTest, int branch, int armEnd, int end, int suffixBranch)
    {
        var length = end - armEnd;
        // The rows must come in the order flag test, branch, arm end, and suffixBranch must leave
        // room for length rows; otherwise the match is refused.
        if (flagTest < 0 || branch <= flagTest || armEnd <= branch || length <= 0 || suffixBranch + length > code.Count)
            return false;

        // Symbolic register values as the arm leaves them, against the values the continuation starts with.
        var arm = new Dictionary<Register, string>();
        // This map starts empty, so a register has a value here only after a matched row has
        // written it.
        var continuation = new Dictionary<Register, string>();
        var factory = new InstructionInfoFactory();
        // Later writes overwrite earlier ones, so each register ends tagged with its last writer
        // in the arm, for example rax as "arm:1A4".
        for (var i = branch + 1; i < armEnd; i++)
            foreach (var used in factory.GetInfo(code[i]).GetUsedRegisters())
                if (Writes(used.Access))
                    arm[used.Register.GetFullRegister()] = "arm:" + code[i].IP.ToString("X");

        for (var k = 0; k < length; k++)
        {
            var copy = code[armEnd + k];
            var original = code[suffixBranch + k];
            // Both rows must be plain, with the same opcode and operand count, and from the second
            // row on each run must be contiguous.
            if (!Plain(copy) || !Plain(original) || copy.Code != original.Code || copy.OpCount != original.OpCount
                || k > 0 && (copy.IP != code[armEnd + k - 1].NextIP || original.IP != code[suffixBranch + k - 1].NextIP))
                return false;

            for (var op = 0; op < copy.OpCount; op++)
            {
                var kind = copy.GetOpKind(op);
                // Rip-relative operands are compared by the address they resolve to, since the two
                // runs sit at different IPs; other memory operands compare base, index, scale and
                // displacement.
                if (kind != original.GetOpKind(op)
                    || kind == OpKind.Register && copy.GetOpRegister(op) != original.GetOpRegister(op)
                    || kind == OpKind.Memory && (copy.MemoryBase != original.MemoryBase || copy.MemoryIndex != original.MemoryIndex
                                                 || copy.MemoryIndexScale != original.MemoryIndexScale
                                                 || (copy.IsIPRelativeMemoryOperand ? copy.IPRelativeMemoryAddress != original.IPRelativeMemoryAddress
                                                     : copy.MemoryDisplacement64 != original.MemoryDisplacement64))
                    || kind is OpKind.NearBranch64 && copy.NearBranchTarget != original.NearBranchTarget
                    || kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to32
                        or OpKind.Immediate8to64 or OpKind.Immediate32to64 && copy.GetImmediate(op) != original.GetImmediate(op))
                    return false;
            }

            foreach (var used in factory.GetInfo(copy).GetUsedRegisters())
            {
                var full = used.Register.GetFullRegister();
                // Reads are checked before this row's writes, so a read-write operand sees the
                // value from before the row. Example: if the arm wrote rax at 0x1A4 and nothing
                // since, the arm side holds "arm:1A4" while the continuation has no entry for rax.
                if (Reads(used.Access) && Value(arm, full) != Value(continuation, full))
                    return false;
            }
            // Giving both sides the same row tag makes later reads of a register written here
            // agree, whatever the arm wrote before.
            foreach (var used in factory.GetInfo(copy).GetUsedRegisters().Where(used => Writes(used.Access)))
            {
                var written = "row:" + k;
                arm[used.Register.GetFullRegister()] = written;
                continuation[used.Register.GetFullRegister()] = written;
            }

            var last = k == length - 1;
            // Only the last row may leave the run, as a return or an unconditional branch whose
            // target the operand check already matched.
            if (!last && copy.FlowControl != FlowControl.Next)
                return false;
            if (last && copy.FlowControl is not (FlowControl.Return or FlowControl.UnconditionalBranch))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Conditional and read-write accesses count as reads here and as writes in Writes.
    /// </summary>
    private static bool Reads(OpAccess access) => access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite;

    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
