using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using NativeInstruction = Iced.Intel.Instruction;

namespace Cpp2IL.Core.Analysis;

internal static partial class FloatingCallArgumentSurvey
{
    /// <summary>
    /// Native counterpart of <c>Reaches</c>: whether the vector register named <paramref name="register"/>,
    /// written by the row at <paramref name="definition"/>, still holds that value at <paramref name="use"/>.
    /// The rows in between must follow on one another, with no call and no other write to the register.
    /// </summary>
    private static bool NativeVectorReaches(IReadOnlyList<NativeInstruction> rows, ulong definition, ulong use, string register)
    {
        var byAddress = rows.GroupBy(row => row.IP).ToDictionary(group => group.Key, group => group.First());
        if (!byAddress.TryGetValue(definition, out var current) || !byAddress.ContainsKey(use))
            return false;

        var factory = new InstructionInfoFactory();
        for (var steps = 0; steps < 256; steps++)
        {
            var next = current.FlowControl switch
            {
                FlowControl.Next => current.NextIP,
                FlowControl.UnconditionalBranch when current.Op0Kind == OpKind.NearBranch64 && current.IP != definition => current.NearBranchTarget,
                _ => (ulong?)null
            };
            if (current.IP != definition && current.FlowControl == FlowControl.Next
                && factory.GetInfo(current).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                                        && X86Utils.GetRegisterName(used.Register.GetFullRegister()) == register))
                return false;
            if (next is not { } address || !byAddress.TryGetValue(address, out current))
                return false;
            if (address == use)
                return true;
        }

        return false;
    }
}
