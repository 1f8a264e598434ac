using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAggregateLaneBitcastRecovery
{
    /// <summary>
    /// The floating-point register whose bits the integer move at <paramref name="idx"/> receives: either a direct
    /// <c>movd/movq r, xmm</c>, or a plain load of a frame slot that an earlier scalar store of an XMM register filled on
    /// the same straight run, with neither the register, the frame base nor the slot written in between and no handler
    /// entered inside the run.
    /// </summary>
    internal static Source? FindSource(Iced.Intel.Instruction[] native, int idx, ulong[] handlers)
    {
        if (idx < 0 || idx >= native.Length)
            return null;
        var move = native[idx];
        if (move.IsInvalid || !Ordinary(move) || move.HasLockPrefix || move.Op0Kind != OpKind.Register || !move.Op0Register.IsGPR())
            return null;

        // Direct bit transfer from an XMM register.
        if (move.Mnemonic is Mnemonic.Movd or Mnemonic.Movq or Mnemonic.Vmovd or Mnemonic.Vmovq && move.Op1Kind == OpKind.Register &&
            move.Op1Register.IsXMM() && move.Op0Register.GetSize() is 4 or 8)
            return new Source(move.Op1Register, move.Op0Register.GetSize(), move.IP, null);

        // A reload of a frame slot.
        if (move.Code is not (Code.Mov_r32_rm32 or Code.Mov_r64_rm64) || move.Op1Kind != OpKind.Memory ||
            move.MemoryBase is not (Register.RSP or Register.RBP) || move.MemoryIndex != Register.None)
            return null;
        var width = move.MemorySize.GetSize();
        var frameBase = move.MemoryBase;
        var displacement = (long)move.MemoryDisplacement64;
        if (width is not (4 or 8))
            return null;

        var info = new InstructionInfoFactory();
        var written = new HashSet<Register>();
        for (var j = idx - 1; j >= 0; j--)
        {
            var row = native[j];
            if (row.NextIP != native[j + 1].IP || handlers.Contains(native[j + 1].IP) || row.IsInvalid || !Ordinary(row) ||
                row.FlowControl != FlowControl.Next)
                return null;

            if (row.Op0Kind == OpKind.Memory && row.Op1Kind == OpKind.Register && row.Op1Register.IsXMM() &&
                row.Mnemonic is Mnemonic.Movss or Mnemonic.Movsd or Mnemonic.Movd or Mnemonic.Movq or
                    Mnemonic.Vmovss or Mnemonic.Vmovsd or Mnemonic.Vmovd or Mnemonic.Vmovq &&
                row.MemoryBase == frameBase && row.MemoryIndex == Register.None &&
                (long)row.MemoryDisplacement64 == displacement && row.MemorySize.GetSize() == width)
                return written.Contains(row.Op1Register.GetFullRegister())
                    ? null
                    : new Source(row.Op1Register, width, row.IP, displacement);

            var used = info.GetInfo(row);
            foreach (var register in used.GetUsedRegisters())
                if (Writes(register.Access))
                    written.Add(register.Register.GetFullRegister());
            if (written.Contains(frameBase) || row.IsStackInstruction && frameBase == Register.RSP)
                return null;
            foreach (var memory in used.GetUsedMemory())
            {
                if (!Writes(memory.Access))
                    continue;
                // Only a frame write beside the slot leaves it intact.
                if (memory.Base != frameBase || memory.Index != Register.None)
                    return null;
                var start = (long)memory.Displacement;
                if (start < displacement + width && displacement < start + memory.MemorySize.GetSize())
                    return null;
            }
        }

        return null;
    }
}
