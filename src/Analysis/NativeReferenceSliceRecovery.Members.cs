using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeReferenceSliceRecovery
{
    /// <summary>
    /// Proves the native path of a returned payload: the producer's RAX reaches the sixteen-byte load unchanged, and
    /// from the frame store to the eight-byte read back nothing but the <paramref name="claimedOutput"/> call (when
    /// there is one) runs: no other call, branch, stack-pointer change or write into the sixteen stored bytes, no other
    /// address of them taken anywhere in the body, and no jump from elsewhere into the stretch.
    /// </summary>
    internal static bool NativeTransport(IReadOnlyList<Iced.Intel.Instruction> native, Iced.Intel.Instruction producer,
        Iced.Intel.Instruction load, Iced.Intel.Instruction store, Iced.Intel.Instruction read, ulong? claimedOutput)
    {
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < native.Count; i++)
            positions[native[i].IP] = i;
        if (!positions.TryGetValue(producer.IP, out var produced) || !positions.TryGetValue(load.IP, out var loaded) ||
            !positions.TryGetValue(store.IP, out var stored) || !positions.TryGetValue(read.IP, out var readAt) ||
            !(produced < loaded && loaded < stored && stored < readAt) || store.MemoryBase != Register.RSP)
            return false;
        var home = (long)store.MemoryDisplacement64;
        var factory = new InstructionInfoFactory();
        static bool Writes(OpAccess access) =>
            access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
        bool Overlaps(long offset, int width) => offset < home + 16 && home < offset + System.Math.Max(width, 1);

        for (var i = produced + 1; i < readAt; i++)
        {
            var row = native[i];
            if (row.IsInvalid || native[i - 1].NextIP != row.IP || row.HasLockPrefix || row.HasRepPrefix ||
                row.HasRepnePrefix || row.SegmentPrefix != Register.None)
                return false;
            if (i == loaded || i == stored)
                continue;
            var info = factory.GetInfo(row);
            if (i < loaded)
            {
                // The call's returned pointer must reach the load.
                if (row.FlowControl != FlowControl.Next ||
                    info.GetUsedRegisters().Any(u => u.Register.GetFullRegister() == Register.RAX && Writes(u.Access)))
                    return false;
                continue;
            }
            if (i < stored)
                return false;
            if (claimedOutput is { } claimed && row.IP == claimed)
            {
                if (row.Code != Code.Call_rel32_64)
                    return false;
                continue;
            }
            if (row.FlowControl != FlowControl.Next ||
                info.GetUsedRegisters().Any(u => u.Register.GetFullRegister() == Register.RSP && Writes(u.Access)) ||
                info.GetUsedMemory().Any(m => Writes(m.Access) && m.Base == Register.RSP &&
                    (m.Index != Register.None || Overlaps((long)m.Displacement, m.MemorySize.GetSize()))))
                return false;
        }
        if (claimedOutput is { } expected && !native.Any(n => n.IP == expected && n.IP > store.IP && n.IP < read.IP))
            return false;

        foreach (var row in native)
        {
            // No jump from anywhere lands inside the stretch.
            if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                if (row.Op0Kind != OpKind.NearBranch64)
                    return false;
                if (row.NearBranchTarget > producer.IP && row.NearBranchTarget <= read.IP)
                    return false;
            }
            else if (row.FlowControl == FlowControl.IndirectBranch)
                return false;
            // No other address into the stored bytes, and no copy of the stack pointer.
            if (row.Mnemonic == Mnemonic.Lea && row.MemoryBase == Register.RSP && row.Op0Register != Register.RCX &&
                Overlaps((long)row.MemoryDisplacement64, 1))
                return false;
            if (row.Mnemonic == Mnemonic.Lea && row.MemoryBase == Register.RSP && row.Op0Register == Register.RCX &&
                Overlaps((long)row.MemoryDisplacement64, 1) && ((long)row.MemoryDisplacement64 != home || claimedOutput is null))
                return false;
            if (row.Mnemonic is not (Mnemonic.Push or Mnemonic.Pop or Mnemonic.Call or Mnemonic.Ret))
                for (var k = 1; k < row.OpCount; k++)
                    if (row.GetOpKind(k) == OpKind.Register && row.GetOpRegister(k).GetFullRegister() == Register.RSP)
                        return false;
        }
        return true;
    }
}
