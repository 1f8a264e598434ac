/*
 * Proves that a two-float value is packed with unpcklps and moved by movq into an integer argument
 * register just before a call, or into RAX just before a return. The private Find walks backwards
 * from the movq to the pack, then calls Constant to locate the scalar arithmetic that produced
 * each lane. It then walks forwards to the call or return and rejects any branch or entry point
 * that could reach that straight-line stretch. It returns the IPs of every step in a Pair, or null
 * on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateLanePairProof
{
    /// <summary>
    /// Pack, Move and Call are instruction IPs. Target is the direct call target, or 0 for a
    /// return. First and Second are the IPs of the instructions that wrote the two lanes.
    /// </summary>
    internal sealed record Pair(ulong Pack, ulong Move, ulong Call, ulong Target, Register Vector, Register Argument, ulong First, ulong Second);

    internal static Pair Find(IReadOnlyList<Instruction> body, int at, IReadOnlyList<ulong> entries)
    {
        return Find(body, at, entries, false);
    }

    internal static Pair FindReturn(IReadOnlyList<Instruction> body, int at, IReadOnlyList<ulong> entries)
    {
        return Find(body, at, entries, true);
    }

    private static Pair Find(IReadOnlyList<Instruction> body, int at, IReadOnlyList<ulong> entries, bool returned)
    {
        // In the call form, the movq must target one of the four Windows x64 integer argument
        // registers.
        if (at < 0 || at >= body.Count || !Ordinary(body[at]) || body[at].Mnemonic != Mnemonic.Movq || (returned ? body[at].Op0Register != Register.RAX : body[at].Op0Register is not (Register.RCX or Register.RDX or Register.R8 or Register.R9)))
            return null!;
        var info = new InstructionInfoFactory();
        int? packIndex = null;
        // Scans at most 32 earlier rows: for at = 40 that is indices 39 down to 8. Each row must
        // fall straight through, and the first row that writes the movq source must be the
        // unpcklps, whose low 64 bits then hold the destination's low float followed by the
        // source's.
        for (var index = at - 1; index >= 0 && index >= at - 32; index--)
        {
            var row = body[index];
            if (!Ordinary(row) || row.NextIP != body[index + 1].IP || row.FlowControl != FlowControl.Next || ChangesVectorState(row))
                return null!;
            if (Writes(row, body[at].Op1Register, info))
            {
                if (row.Code != Code.Unpcklps_xmm_xmmm128)
                    return null!;
                packIndex = index;
                break;
            }
        }
        if (packIndex is null)
            return null!;
        var pack = body[packIndex.Value];
        if (Constant(pack.Op0Register, packIndex.Value, body, info) is not { } start || Constant(pack.Op1Register, packIndex.Value, body, info) is not { } second)
            return null!;
        for (var index = at + 1; index < body.Count && index <= at + 16; index++)
        {
            var row = body[index];
            if (!Ordinary(row) || body[index - 1].NextIP != row.IP)
                return null!;
            // In the call form, the first call reached ends the walk; in the return form, the
            // first ret does.
            if (returned ? row.Code == Code.Retnq : row.FlowControl == FlowControl.Call)
            {
                // Entries, and direct branches that land after the earlier lane write and up to
                // the call, could skip part of the sequence. Any indirect branch anywhere in the
                // body is rejected because its target is unknown.
                var first = Math.Min(start, second);
                if (entries.Any(e => e > first && e <= row.IP) ||
                    body.Any(n => n.FlowControl == FlowControl.IndirectBranch || ((n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch) && n.NearBranchTarget > first && n.NearBranchTarget <= row.IP)))
                    return null!;
                return new(pack.IP, body[at].IP, row.IP, returned ? 0UL : row.NearBranchTarget, body[at].Op1Register, body[at].Op0Register, start, second);
            }
            // Rows between the movq and the call may neither read nor write the argument register.
            if (row.FlowControl != FlowControl.Next || Uses(row, body[at].Op0Register, info))
                return null!;
        }
        return null!;
    }

    private static bool ChangesVectorState(Instruction row)
    {
        return row.Mnemonic is Mnemonic.Fxrstor or Mnemonic.Fxrstor64 or Mnemonic.Vzeroupper or Mnemonic.Xrstor or Mnemonic.Xrstor64 or Mnemonic.Xrstors or Mnemonic.Xrstors64;
    }

    private static bool Writes(Instruction row, Register register, InstructionInfoFactory info)
    {
        return info.GetInfo(row).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == register.GetFullRegister() && Writes(r.Access));
    }

    private static bool Uses(Instruction row, Register register, InstructionInfoFactory info)
    {
        return info.GetInfo(row).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == register.GetFullRegister());
    }

    private static bool Writes(OpAccess access)
    {
        return access is OpAccess.Write or OpAccess.ReadWrite or OpAccess.CondWrite or OpAccess.ReadCondWrite;
    }

    private static bool Ordinary(Instruction row)
    {
        return !row.IsInvalid && !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None;
    }

    private static ulong? Constant(Register register, int pack, IReadOnlyList<Instruction> body, InstructionInfoFactory info)
    {
        // Looks back up to 128 rows before the pack. A call is passed only for XMM6–XMM15, which
        // are callee-saved under Windows x64. The nearest writer of the register must be addss,
        // subss, mulss or divss.
        for (var index = pack - 1; index >= 0 && index >= pack - 128; index--)
        {
            var row = body[index];
            if (!Ordinary(row) || row.NextIP != body[index + 1].IP || ChangesVectorState(row))
                return null;
            if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                if (register is < Register.XMM6 or > Register.XMM15)
                    return null;
                continue;
            }
            if (row.FlowControl is not (FlowControl.Next or FlowControl.ConditionalBranch))
                return null;
            if (!Writes(row, register, info))
                continue;
            switch (row.Mnemonic)
            {
                case Mnemonic.Addss:
                case Mnemonic.Divss:
                case Mnemonic.Mulss:
                case Mnemonic.Subss:
                    return row.IP;
                default:
                    return null;
            }
        }
        return null;
    }
}
