using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativePairedArgumentSnapshotRecovery
{
    /// <summary>Whether the native row writes any part of <paramref name="register"/>.</summary>
    private static bool Writes(NativeInstruction n, Register register, InstructionInfoFactory factory)
        => factory.GetInfo(n).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                         && used.Register.GetFullRegister() == register.GetFullRegister());

    /// <summary>
    /// Matches the inputs the producer call at <paramref name="consumer"/> is handed: a fixed twelve-row window right
    /// before it loads the class from a metadata slot (row 0), points R8 (row 1) and RDX (row 3) at two frame homes,
    /// reads the class's static-field block (row 5) and a twelve-byte static value from it (rows 6 and 7), and
    /// reads sixteen bytes through the saved first parameter (row 9). The other five rows clear R9D, point RCX at the
    /// return buffer and store the three loaded values into their homes. Before the window only the method's
    /// prologue runs: the first parameter saved once into a callee-saved register, calls only to
    /// <paramref name="initialize"/>, forward jumps only.
    /// </summary>
    internal static bool TryMatchInputs(IReadOnlyList<NativeInstruction> body, int consumer, ulong initialize, out InputShape shape)
    {
        shape = null!;
        var start = consumer - 12;
        if (initialize == 0 || start < 1 || consumer >= body.Count || !Call(body[consumer]))
            return false;
        var w = body.Skip(start).Take(12).ToArray();
        if (w.Any(n => !Ordinary(n) || n.FlowControl != FlowControl.Next) ||
            body.Take(consumer + 1).Where((n, i) => i > 0 && body[i - 1].NextIP != n.IP).Any())
            return false;
        var klass = w[0];
        if (klass.Mnemonic != Mnemonic.Mov || klass.Op0Kind != OpKind.Register || !klass.Op0Register.IsGPR64() ||
            klass.Op1Kind != OpKind.Memory || !klass.IsIPRelativeMemoryOperand || klass.MemorySize.GetSize() != 8 ||
            !Lea(w[1], Register.R8) || !Lea(w[3], Register.RDX) ||
            !Load(w[5], 8) || w[5].Mnemonic != Mnemonic.Mov || w[5].MemoryBase != klass.Op0Register || !w[5].Op0Register.IsGPR64() ||
            !Load(w[6], 8) || w[6].Mnemonic is not (Mnemonic.Mov or Mnemonic.Movsd or Mnemonic.Movq) || w[6].MemoryBase != w[5].Op0Register ||
            !Load(w[7], 4) || w[7].Mnemonic != Mnemonic.Mov || w[7].MemoryBase != w[5].Op0Register ||
            w[7].MemoryDisplacement64 != w[6].MemoryDisplacement64 + 8 ||
            !Load(w[9], 16) || w[9].Mnemonic is not (Mnemonic.Movups or Mnemonic.Movdqu or Mnemonic.Movaps or Mnemonic.Movdqa) ||
            !Preserved(w[9].MemoryBase))
            return false;
        var head = (long)w[1].MemoryDisplacement64;
        var tail = (long)w[3].MemoryDisplacement64;
        long? buffer = null;
        var roles = new int[5];
        var stores = new Dictionary<int, int>();
        foreach (var slot in new[] { 2, 4, 8, 10, 11 })
        {
            var n = w[slot];
            if (Zero(n, Register.R9D))
                roles[0]++;
            else if (Lea(n, Register.RCX))
            {
                roles[1]++;
                buffer = (long)n.MemoryDisplacement64;
            }
            else if (slot > 6 && Store(n, 8) && n.Op1Register == w[6].Op0Register && (long)n.MemoryDisplacement64 == head)
            {
                roles[2]++;
                stores[6] = slot;
            }
            else if (slot > 7 && Store(n, 4) && n.Op1Register == w[7].Op0Register && (long)n.MemoryDisplacement64 == head + 8)
            {
                roles[3]++;
                stores[7] = slot;
            }
            else if (slot > 9 && Store(n, 16) && n.Op1Register == w[9].Op0Register && (long)n.MemoryDisplacement64 == tail)
            {
                roles[4]++;
                stores[9] = slot;
            }
            else
                return false;
        }
        if (roles.Any(count => count != 1) || buffer is not { } result ||
            Overlap(head, 12, tail, 16) || Overlap(head, 12, result, 12) || Overlap(tail, 16, result, 12))
            return false;

        // Each loaded value, and each base a load goes through, survives until it is used.
        var factory = new InstructionInfoFactory();
        bool Kept(int from, int to, Register register)
        {
            for (var i = from + 1; i < to; i++)
                if (Writes(w[i], register, factory))
                    return false;
            return true;
        }
        if (!Kept(0, 5, klass.Op0Register) || !Kept(5, 7, w[5].Op0Register) ||
            stores.Any(pair => !Kept(pair.Key, pair.Value, w[pair.Key].Op0Register)) ||
            !Kept(1, 12, Register.R8) || !Kept(3, 12, Register.RDX) ||
            w.Any(n => Writes(n, Register.RSP, factory)))
            return false;
        var leaRcx = Array.FindIndex(w, n => Lea(n, Register.RCX));
        var clearR9 = Array.FindIndex(w, n => Zero(n, Register.R9D));
        if (!Kept(leaRcx, 12, Register.RCX) || !Kept(clearR9, 12, Register.R9))
            return false;

        // The prologue: the first parameter is saved once into the register row 9 reads through.
        var saved = w[9].MemoryBase;
        var savedAt = -1;
        for (var i = start - 1; i >= 0; i--)
            if (Writes(body[i], saved, factory))
            {
                savedAt = i;
                break;
            }
        if (savedAt < 0 || body[savedAt] is not { Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register } save ||
            save.Op0Register != saved || save.Op1Register != Register.RCX || !Kept(-1, 9, saved))
            return false;
        for (var i = 0; i < start; i++)
        {
            var n = body[i];
            if (!Ordinary(n) || i < savedAt && Writes(n, Register.RCX, factory))
                return false;
            switch (n.FlowControl)
            {
                case FlowControl.Next:
                    break;
                case FlowControl.Call:
                    if (!Call(n) || n.NearBranchTarget != initialize)
                        return false;
                    break;
                case FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch:
                    if (n.Op0Kind != OpKind.NearBranch64 || n.NearBranchTarget <= n.IP || n.NearBranchTarget > body[start].IP)
                        return false;
                    break;
                default:
                    return false;
            }
        }
        if (body.Skip(start).Any(n => n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch &&
                n.NearBranchTarget <= body[consumer].IP && n.NearBranchTarget >= body[0].IP) ||
            body.Any(n => n.FlowControl == FlowControl.IndirectBranch))
            return false;

        // Nothing after the call reads the homes back.
        foreach (var n in body.Skip(consumer + 1))
            foreach (var used in factory.GetInfo(n).GetUsedMemory())
                if (used.Base == Register.RSP && used.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite &&
                    (used.Index != Register.None || Overlap((long)used.Displacement, Math.Max(1, used.MemorySize.GetSize()), head, 12) ||
                     Overlap((long)used.Displacement, Math.Max(1, used.MemorySize.GetSize()), tail, 16)))
                    return false;
        shape = new InputShape(start, savedAt, consumer);
        return true;
    }
}
