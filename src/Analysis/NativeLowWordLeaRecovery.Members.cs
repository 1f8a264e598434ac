using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeLowWordLeaRecovery
{
    /// <summary>
    /// Whether rax still holds the value the call at <paramref name="invocation"/> returned when the row
    /// <paramref name="invoke"/> runs: the rows between follow on one another, none is a call and none
    /// writes rax.
    /// </summary>
    private static bool PreservesReturnRegister(IReadOnlyDictionary<ulong, Instruction> native, Instruction invocation, Instruction invoke)
    {
        if (invoke.IP <= invocation.IP)
            return false;

        var factory = new InstructionInfoFactory();
        var cursor = invocation.NextIP;
        while (cursor != invoke.IP)
        {
            if (!native.TryGetValue(cursor, out var row) || row.FlowControl != FlowControl.Next
                || factory.GetInfo(row).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                                       && used.Register.GetFullRegister() == Register.RAX))
                return false;
            cursor = row.NextIP;
        }

        return true;
    }
}
