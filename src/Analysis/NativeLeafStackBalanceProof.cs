/*
 * Walks every path of a call-free x64 leaf, tracking rsp's offset from its entry value. It
 * succeeds only when some path reaches a plain ret and each return happens at offset zero. Prove
 * explores (address, depth) pairs depth-first through the caller's decoder. Adjust turns each
 * fall-through row into a depth change, or rejects it when rsp moves by an amount it cannot
 * measure.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that a native leaf helper hands the stack pointer back as it found it: it makes no calls, changes RSP only by
/// push, pop and constant adjustments, and every path to a plain <c>ret</c> has undone them all.
/// </summary>
internal static class NativeLeafStackBalanceProof
{
    /// <summary>
    /// Counts (address, depth) states, so a loop that keeps pushing makes a new state each round
    /// and fails once past the cap.
    /// </summary>
    private const int InstructionBudget = 1024;

    internal static bool Prove(ulong address, Func<ulong, Instruction?> decode)
    {
        var visited = new HashSet<(ulong, long)>();
        var pending = new Stack<(ulong Address, long Depth)>();
        pending.Push((address, 0));
        var returns = false;
        while (pending.Count > 0)
        {
            var (at, depth) = pending.Pop();
            if (!visited.Add((at, depth)))
                continue;
            if (visited.Count > InstructionBudget || decode(at) is not { IsInvalid: false } row)
                return false;

            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    // ret imm16 also pops arguments, so only the plain form counts, and only once
                    // all pushes are undone.
                    if (row.Code != Code.Retnq || depth != 0)
                        return false;
                    returns = true;
                    continue;
                // Trapping paths such as int3 or ud2 end without returning, so they neither prove
                // nor disprove balance.
                case FlowControl.Interrupt:
                case FlowControl.Exception:
                    continue;
                case FlowControl.UnconditionalBranch when row.Op0Kind == OpKind.NearBranch64:
                    // A branch leaves rsp unchanged, so its target inherits the current depth and
                    // Adjust is skipped.
                    pending.Push((row.NearBranchTarget, depth));
                    continue;
                case FlowControl.ConditionalBranch when row.Op0Kind == OpKind.NearBranch64:
                    pending.Push((row.NearBranchTarget, depth));
                    break;
                case FlowControl.Next:
                    break;
                default:
                    return false;
            }

            // E.g. push rbx, sub rsp,20h, add rsp,20h, pop rbx gives depths -8, -40, -8 and 0, so
            // the ret after them is accepted.
            if (!Adjust(row, ref depth))
                return false;
            pending.Push((row.NextIP, depth));
        }

        return returns;
    }

    private static bool Adjust(in Instruction row, ref long depth)
    {
        // Leave reloads rsp from rbp and enter builds its own frame, neither a constant shift.
        if (row.Mnemonic is Mnemonic.Leave or Mnemonic.Enter)
            return false;
        switch (row.Code)
        {
            case Code.Push_r64:
            case Code.Push_rm64:
            case Code.Pushq_imm8:
            case Code.Pushq_imm32:
                depth -= 8;
                return !WritesStackPointer(row);
            case Code.Pop_r64:
                depth += 8;
                // pop rsp loads rsp from memory instead of adding 8.
                return row.Op0Register != Register.RSP;
            case Code.Pushfq:
                depth -= 8;
                return true;
            case Code.Popfq:
                depth += 8;
                return true;
        }

        if (row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP)
        {
            if (row.Mnemonic is Mnemonic.Sub or Mnemonic.Add && row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                // The immediate is sign-extended, so sub rsp,28h lowers depth by 40.
                var amount = (long)row.GetImmediate(1);
                depth += row.Mnemonic == Mnemonic.Add ? amount : -amount;
                return true;
            }

            if (row.Code == Code.Lea_r64_m && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None)
            {
                // A negative displacement wraps as ulong and becomes negative again when cast to
                // long.
                depth += (long)row.MemoryDisplacement64;
                return true;
            }

            // Reading RSP into flags (cmp/test) leaves it alone.
            return row.Mnemonic is Mnemonic.Cmp or Mnemonic.Test;
        }

        return !WritesStackPointer(row);
    }

    private static bool WritesStackPointer(in Instruction row)
    {
        // Rsp as the first operand of anything but push, cmp or test counts as a write.
        for (var i = 0; i < row.OpCount; i++)
            if (row.GetOpKind(i) == OpKind.Register && row.GetOpRegister(i) == Register.RSP && i == 0 &&
                row.Mnemonic is not (Mnemonic.Push or Mnemonic.Cmp or Mnemonic.Test))
                return true;
        return row.Mnemonic is Mnemonic.Xchg && (row.Op0Register == Register.RSP || row.Op1Register == Register.RSP);
    }
}
