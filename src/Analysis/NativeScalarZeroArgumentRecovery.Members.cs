using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeScalarZeroArgumentRecovery
{
    /// <summary>
    /// For each direct call to an accepted target whose RDX holds zero, the address of the row that put the zero
    /// there: a 32- or 64-bit clear (<c>xor</c>/<c>sub</c> of a register with itself, or <c>mov</c> of 0), or a
    /// whole-register move from a register holding such a zero. The fact must reach the call in straight-line
    /// code; a jump target, a call or any other write of a register ends what is known about it.
    /// </summary>
    internal static Dictionary<ulong, ulong> FindZeroArguments(IReadOnlyList<Iced.Intel.Instruction> code, Func<ulong, bool> acceptsCallTarget)
    {
        var found = new Dictionary<ulong, ulong>();
        var targets = new HashSet<ulong>();
        foreach (var row in code)
            if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch &&
                row.Op0Kind == OpKind.NearBranch64)
                targets.Add(row.NearBranchTarget);

        var zero = new Dictionary<Register, ulong>();
        var factory = new InstructionInfoFactory();
        for (var i = 0; i < code.Count; i++)
        {
            var row = code[i];
            if (i > 0 && code[i - 1].NextIP != row.IP || targets.Contains(row.IP))
                zero.Clear();
            if (row.IsInvalid)
            {
                zero.Clear();
                continue;
            }

            switch (row.FlowControl)
            {
                case FlowControl.Call:
                case FlowControl.IndirectCall:
                    if (row.Code == Code.Call_rel32_64 && zero.TryGetValue(Register.RDX, out var setup) &&
                        acceptsCallTarget(row.NearBranchTarget))
                        found[row.IP] = setup;
                    foreach (var register in Volatile)
                        zero.Remove(register);
                    continue;
                case FlowControl.Next:
                case FlowControl.ConditionalBranch:
                    break;
                default:
                    zero.Clear();
                    continue;
            }

            var plain = !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None;
            var whole = row.Op0Kind == OpKind.Register && row.Op0Register.IsGPR() && row.Op0Register.GetSize() is 4 or 8;
            if (plain && whole && row.OpCount == 2)
            {
                var destination = row.Op0Register.GetFullRegister();
                if (row.Mnemonic is Mnemonic.Xor or Mnemonic.Sub && row.Op1Kind == OpKind.Register && row.Op1Register == row.Op0Register ||
                    row.Mnemonic == Mnemonic.Mov && row.Op1Kind is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64 &&
                    row.GetImmediate(1) == 0)
                {
                    zero[destination] = row.IP;
                    continue;
                }
                if (row.Mnemonic == Mnemonic.Mov && row.Op1Kind == OpKind.Register && row.Op1Register.IsGPR() &&
                    row.Op1Register.GetSize() == row.Op0Register.GetSize())
                {
                    if (zero.ContainsKey(row.Op1Register.GetFullRegister()))
                        zero[destination] = row.IP;
                    else
                        zero.Remove(destination);
                    continue;
                }
            }

            foreach (var used in factory.GetInfo(row).GetUsedRegisters())
                if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    zero.Remove(used.Register.GetFullRegister());
        }
        return found;
    }
}
