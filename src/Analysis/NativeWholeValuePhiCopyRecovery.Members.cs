using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeWholeValuePhiCopyRecovery
{
    private static readonly Register[] CallerSaved =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Whether <paramref name="physical"/> keeps its value from the row at <paramref name="from"/> up to the row at
    /// <paramref name="to"/>: no row in between writes it, nothing outside the run jumps into it, and a call in between
    /// is a direct call to a callee <paramref name="transparent"/> vouches for, while the register is callee-saved.
    /// </summary>
    internal static bool UnchangedUntil(IReadOnlyList<Iced.Intel.Instruction> native, int from, int to, Register physical,
        Func<ulong, bool> transparent)
    {
        if (from < 0 || to >= native.Count || from > to || physical == Register.None)
            return false;
        var full = physical.GetFullRegister();
        var factory = new InstructionInfoFactory();
        for (var i = from; i < to; i++)
        {
            var row = native[i];
            if (row.IsInvalid || i > from && native[i - 1].NextIP != row.IP ||
                row.FlowControl is FlowControl.IndirectBranch or FlowControl.Return or FlowControl.Interrupt
                    or FlowControl.Exception or FlowControl.XbeginXabortXend)
                return false;
            if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                if (row.Code != Code.Call_rel32_64 || CallerSaved.Contains(full) || full == Register.RSP ||
                    !transparent(row.NearBranchTarget))
                    return false;
                continue;
            }
            if (factory.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == full &&
                    used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                return false;
        }

        // Every path to the row at `to` must run through the whole stretch from `from`.
        var first = native[from].IP;
        var last = native[to].IP;
        for (var i = 0; i < native.Count; i++)
        {
            var row = native[i];
            if (row.FlowControl is not (FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch))
                continue;
            if (row.Op0Kind != OpKind.NearBranch64)
                return false;
            var target = row.NearBranchTarget;
            if (target >= first && target <= last && (i < from || i >= to))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Finds the <c>lea rcx, [rsp+d]</c> that hands the constructor called just before <paramref name="index"/> the very
    /// frame slot the row at <paramref name="index"/> reads back as sixteen bytes; <paramref name="proof"/> is its position.
    /// RCX and RSP stay untouched between the two, and nothing jumps into the stretch.
    /// </summary>
    internal static bool TryConstructorSetup(IReadOnlyList<Iced.Intel.Instruction> native, int index, out int proof)
    {
        proof = -1;
        if (index < 2 || index >= native.Count)
            return false;
        var load = native[index];
        var call = native[index - 1];
        if (load.Op1Kind != OpKind.Memory || load.MemoryBase != Register.RSP || load.MemoryIndex != Register.None ||
            load.MemorySize.GetSize() != 16 || load.SegmentPrefix != Register.None || call.Code != Code.Call_rel32_64)
            return false;
        var factory = new InstructionInfoFactory();
        for (var i = index - 2; i >= 0 && i >= index - 34; i--)
        {
            var row = native[i];
            if (!factory.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == Register.RCX &&
                    used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                continue;
            if (row.Code != Code.Lea_r64_m || row.Op0Register != Register.RCX || row.MemoryBase != Register.RSP ||
                row.MemoryIndex != Register.None || row.SegmentPrefix != Register.None || row.HasLockPrefix ||
                row.HasRepPrefix || row.HasRepnePrefix || row.MemoryDisplacement64 != load.MemoryDisplacement64 ||
                !UnchangedUntil(native, i + 1, index - 1, Register.RCX, static _ => false) ||
                !UnchangedUntil(native, i + 1, index - 1, Register.RSP, static _ => false))
                return false;
            proof = i;
            return true;
        }
        return false;
    }
}
