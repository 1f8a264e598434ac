/*
 * Gives the full registers one instruction may overwrite, each listed once. For a call it also
 * adds the registers a callee may destroy.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal sealed partial record NativePInvokeDescriptor
{
    /// <summary>The full registers the row writes, a call's volatile registers included.</summary>
    private static List<Register> Written(Instruction row)
    {
        var written = new InstructionInfoFactory().GetInfo(row).GetUsedRegisters()
            .Where(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
            .Select(used => used.Register.GetFullRegister()).ToList();
        // A callee may leave RAX, RCX, RDX and R8 to R11 changed, so any direct or indirect call
        // counts as writing them.
        if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            written.AddRange([Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11]);
        return written.Distinct().ToList();
    }
}
