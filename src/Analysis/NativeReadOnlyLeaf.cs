/*
 * Proves that a disassembled native body is a read-only leaf in one forward scan. Every branch
 * must jump forward inside the given rows, and reach tracks the furthest target. A return
 * therefore ends the body only once no earlier branch lands past it. Rows that fall through must
 * write no memory and leave RSP unmodified.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that a native callee only reads: a straight-line or forward-branching leaf that makes no call, writes no
/// memory (the stack included) and returns within the given instructions.
/// </summary>
internal static class NativeReadOnlyLeaf
{
    internal static bool Prove(IReadOnlyList<Instruction> code)
    {
        if (code.Count == 0)
            return false;

        var info = new InstructionInfoFactory();
        var start = code[0].IP;
        var end = code[^1].NextIP;
        var returned = false;
        // Starting at the first row's IP lets a return with no branch before it end the scan at
        // once.
        var reach = start;

        foreach (var instruction in code)
        {
            // Stack instructions, lock-prefixed rows and undecodable rows are refused outright.
            if (instruction.IsInvalid || instruction.HasLockPrefix || instruction.IsStackInstruction)
                return false;

            switch (instruction.FlowControl)
            {
                case FlowControl.Return:
                    returned = true;
                    // Nothing branches past this return: the rest is another function.
                    if (reach <= instruction.NextIP)
                        return true;
                    continue;
                // Interrupts are skipped only after a return; before one, they fall to the default
                // case and fail.
                case FlowControl.Interrupt when returned:
                    continue;
                case FlowControl.Next:
                    break;
                // Only forward targets inside the rows are accepted, so no loop or outside jump
                // gets through.
                case FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch
                    when instruction.Op0Kind is OpKind.NearBranch64 && instruction.NearBranchTarget > instruction.IP &&
                         instruction.NearBranchTarget >= start && instruction.NearBranchTarget < end:
                    reach = Math.Max(reach, instruction.NearBranchTarget);
                    continue;
                default:
                    return false;
            }

            foreach (var memory in info.GetInfo(instruction).GetUsedMemory())
                if (memory.Access is not (OpAccess.Read or OpAccess.CondRead or OpAccess.NoMemAccess))
                    return false;

            foreach (var register in info.GetInfo(instruction).GetUsedRegisters())
                if (register.Register.GetFullRegister() == Register.RSP && register.Access is not (OpAccess.Read or OpAccess.CondRead))
                    return false;
        }

        // Without an early exit, the body is accepted only if some return was seen.
        return returned;
    }
}
