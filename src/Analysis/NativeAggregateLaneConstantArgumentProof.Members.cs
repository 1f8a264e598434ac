using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAggregateLaneConstantArgumentProof
{
    /// <summary>
    /// Whether the direct call to <paramref name="target"/> at <paramref name="callAddress"/> receives, in
    /// <paramref name="register"/>, the constant data at <paramref name="literal"/>: the register's last
    /// write on the straight run into the call loads (or takes the address of) exactly that
    /// RIP-relative location.
    /// </summary>
    internal static bool Matches(IReadOnlyList<Instruction> body, ulong callAddress, ulong target, Register register, ulong literal)
    {
        var call = -1;
        for (var i = 0; i < body.Count; i++)
            if (body[i].IP == callAddress)
                call = i;
        if (call <= 0 || body[call].Code != Code.Call_rel32_64 || body[call].NearBranchTarget != target)
            return false;

        var full = register.GetFullRegister();
        var factory = new InstructionInfoFactory();
        for (var i = call - 1; i >= 0 && body[i].NextIP == body[i + 1].IP; i--)
        {
            var row = body[i];
            if (row.FlowControl != FlowControl.Next || row.IsInvalid)
                return false;
            if (!factory.GetInfo(row).GetUsedRegisters().Any(used => Writes(used.Access) && used.Register.GetFullRegister() == full))
                continue;

            return row.Op0Kind == OpKind.Register && row.Op0Register.GetFullRegister() == full && row.IsIPRelativeMemoryOperand
                   && row.IPRelativeMemoryAddress == literal
                   && (Wide(row) || row.Mnemonic is Mnemonic.Mov or Mnemonic.Lea or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movq);
        }

        return false;
    }
}
