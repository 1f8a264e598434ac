using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAggregateLaneZeroRecovery
{
    /// <summary>
    /// Index of the immediate zero store that fills 32-bit lane <paramref name="lane"/> of the vector frame load at
    /// <paramref name="selected"/>: the last write of those four bytes on the straight run into the load, with the
    /// frame base unchanged, no other memory written through a different base, and no handler entered inside the run.
    /// </summary>
    private static int? FindZero(Instruction[] native, int selected, int lane, ulong[] targets)
    {
        if (selected < 0 || selected >= native.Length || lane < 0)
            return null;
        var load = native[selected];
        if (load.IsInvalid || !Ordinary(load) || load.HasLockPrefix || load.Op0Kind != OpKind.Register || !load.Op0Register.IsXMM() ||
            load.Op1Kind != OpKind.Memory || load.MemoryBase is not (Register.RSP or Register.RBP) ||
            load.MemoryIndex != Register.None || load.MemorySize.GetSize() < (lane + 1) * 4)
            return null;

        var frameBase = load.MemoryBase;
        var start = (long)load.MemoryDisplacement64 + lane * 4L;
        const int width = 4;
        var info = new InstructionInfoFactory();
        for (var j = selected - 1; j >= 0; j--)
        {
            var row = native[j];
            if (row.NextIP != native[j + 1].IP || targets.Contains(native[j + 1].IP) || row.IsInvalid || !Ordinary(row) ||
                row.FlowControl != FlowControl.Next)
                return null;

            var used = info.GetInfo(row);
            if (row.IsStackInstruction && frameBase == Register.RSP ||
                used.GetUsedRegisters().Any(r => r.Register.GetFullRegister() == frameBase &&
                    r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                return null;

            foreach (var memory in used.GetUsedMemory())
            {
                if (memory.Access is not (OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    continue;
                if (memory.Base != frameBase || memory.Index != Register.None)
                    return null;
                var at = (long)memory.Displacement;
                var size = memory.MemorySize.GetSize();
                if (at >= start + width || start >= at + size)
                    continue;
                // The last write of the lane must be a zero immediate store covering it whole.
                return row.Code is Code.Mov_rm32_imm32 or Code.Mov_rm64_imm32 && !row.HasLockPrefix &&
                       row.Op0Kind == OpKind.Memory && row.GetImmediate(1) == 0 && at <= start && start + width <= at + size
                    ? j
                    : null;
            }
        }

        return null;
    }
}
