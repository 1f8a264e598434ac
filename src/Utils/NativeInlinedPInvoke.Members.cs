using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static partial class NativeInlinedPInvoke
{
    private static bool Writes(Instruction row, Register register)
        => new InstructionInfoFactory().GetInfo(row).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                                             && used.Register.GetFullRegister() == register.GetFullRegister());

    /// <summary>
    /// Whether the row may write the global cell at <paramref name="slot"/>: an RIP-relative write to it,
    /// or any write whose address is not on the stack.
    /// </summary>
    private static bool WritesMemory(Instruction row, ulong slot)
        => new InstructionInfoFactory().GetInfo(row).GetUsedMemory().Any(memory =>
            memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
            && (row.IsIPRelativeMemoryOperand && memory.Base == Register.None ? row.IPRelativeMemoryAddress == slot : memory.Base is not (Register.RSP or Register.RBP) || memory.Index != Register.None));
}
