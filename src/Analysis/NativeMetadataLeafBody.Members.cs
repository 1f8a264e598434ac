using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeMetadataLeafBody
{
    /// <summary>
    /// The instruction-level part of the leaf proof: plain instructions that never touch the stack
    /// (no RSP/RBP operand, push, pop or call), whose direct branches stay inside the body, with no
    /// indirect branch, ending in a return or in a jump to another method's entry.
    /// </summary>
    private static bool Prove(IReadOnlyList<Instruction> instructions, Func<ulong, bool> isMethodEntry)
    {
        if (instructions.Count == 0)
            return false;

        var start = instructions[0].IP;
        var end = instructions[^1].NextIP;
        var factory = new InstructionInfoFactory();
        foreach (var row in instructions)
        {
            if (row.IsInvalid || row.HasLockPrefix || row.SegmentPrefix != Register.None
                || row.FlowControl is FlowControl.Call or FlowControl.IndirectCall or FlowControl.IndirectBranch or FlowControl.Interrupt or FlowControl.XbeginXabortXend
                || row.Mnemonic is Mnemonic.Push or Mnemonic.Pop or Mnemonic.Enter or Mnemonic.Leave)
                return false;
            if (factory.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() is Register.RSP or Register.RBP))
                return false;
            if (row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch)
            {
                if (row.Op0Kind != OpKind.NearBranch64)
                    return false;
                var inside = row.NearBranchTarget >= start && row.NearBranchTarget < end;
                if (!inside && !(row.FlowControl == FlowControl.UnconditionalBranch && isMethodEntry(row.NearBranchTarget)))
                    return false;
            }
        }

        return instructions[^1].FlowControl is FlowControl.Return or FlowControl.UnconditionalBranch;
    }
}
