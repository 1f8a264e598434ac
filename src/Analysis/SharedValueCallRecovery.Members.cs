/*
 * Decodes a native helper from its entry and walks every path depth first. Each state holds an
 * address, whether the register has been pushed, and whether it is currently changed ("dirty").
 * Any instruction that cannot be decoded, any flow it cannot follow, or more than 1024 states
 * makes the answer false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class SharedValueCallRecovery
{
    /// <summary>
    /// Any call the helper makes is treated as clobbering these registers. Other registers are
    /// assumed to keep their values across a call.
    /// </summary>
    private static readonly Register[] VolatileRegisters = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Whether the native helper at <paramref name="address"/> hands <paramref name="register"/> back as it
    /// found it on every path to a return: it never writes the register, or only between saving it with
    /// <c>push</c> and restoring it with <c>pop</c>, and calls only clobber it when it is volatile. With
    /// <paramref name="unread"/>, the helper must not read the incoming value either (saving it aside).
    /// </summary>
    internal static bool RegisterPreserved(ulong address, Register register, bool unread, Func<ulong, Iced.Intel.Instruction?> decode)
    {
        // Comparing full registers makes a write to EAX or AX count as a write to RAX.
        var full = register.GetFullRegister();
        var factory = new InstructionInfoFactory();
        // Keyed by address and both flags, so an instruction reached with a different save state
        // is examined again.
        var visited = new HashSet<(ulong, bool, bool)>();
        var pending = new Stack<(ulong Address, bool Saved, bool Dirty)>();
        pending.Push((address, false, false));
        while (pending.Count > 0)
        {
            var (at, saved, dirty) = pending.Pop();
            if (!visited.Add((at, saved, dirty)))
                continue;
            if (visited.Count > 1024 || decode(at) is not { IsInvalid: false } row)
                return false;

            // The callee itself is not followed.
            if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                if (VolatileRegisters.Contains(full))
                    return false;
                pending.Push((row.NextIP, saved, dirty));
                continue;
            }

            // Push and pop of the register skip the read and write checks below. A pop clears
            // dirty only after a push: push rbx; mov rbx,…; pop rbx leaves rbx clean, while a pop
            // with no push marks it dirty.
            if (row.Code == Code.Push_r64 && row.Op0Register == full)
                saved = true;
            else if (row.Code == Code.Pop_r64 && row.Op0Register == full)
                dirty = !saved;
            else
            {
                foreach (var used in factory.GetInfo(row).GetUsedRegisters())
                {
                    if (used.Register.GetFullRegister() != full)
                        continue;
                    // With unread, reading the register before any write sees the caller's value,
                    // so the helper fails.
                    if (unread && !dirty && used.Access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite)
                        return false;
                    if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    {
                        // A write before the register is pushed cannot be undone.
                        if (!saved)
                            return false;
                        dirty = true;
                    }
                }
            }

            // A return fails while dirty. A direct jump follows only its target, and a conditional
            // branch follows both its target and the next row. Any other flow fails.
            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    if (dirty)
                        return false;
                    continue;
                case FlowControl.UnconditionalBranch when row.Op0Kind == OpKind.NearBranch64:
                    pending.Push((row.NearBranchTarget, saved, dirty));
                    continue;
                case FlowControl.ConditionalBranch when row.Op0Kind == OpKind.NearBranch64:
                    pending.Push((row.NearBranchTarget, saved, dirty));
                    break;
                case FlowControl.Next:
                    break;
                default:
                    return false;
            }

            pending.Push((row.NextIP, saved, dirty));
        }

        // Every path reached a return with the register clean.
        return true;
    }
}
