using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;
using NativeInstruction = Iced.Intel.Instruction;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeReturnedFrameGetterRecovery
{
    /// <summary>
    /// Whether the frame bytes [<paramref name="frame"/>, <paramref name="frame"/> + <paramref name="extent"/>) never have their
    /// address taken anywhere in the body except by <c>lea rcx, [rsp+frame]</c> rows that flow straight into one of the
    /// <paramref name="getters"/> with RCX untouched: no other address into the range, no copy of RSP, and no indexed
    /// RSP access.
    /// </summary>
    internal static bool FrameAddressesClosed(IEnumerable<NativeInstruction> body, long frame, int extent, ISet<ulong> getters)
    {
        var rows = body.OrderBy(n => n.IP).ToArray();
        var factory = new InstructionInfoFactory();
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            if (row.IsInvalid)
                return false;
            for (var k = 0; k < row.OpCount; k++)
                if (row.GetOpKind(k) == OpKind.Memory && row.MemoryBase == Register.RSP && row.MemoryIndex != Register.None)
                    return false;
            if (row.Mnemonic == Mnemonic.Lea)
            {
                if (row.MemoryBase != Register.RSP)
                    continue;
                var displacement = (long)row.MemoryDisplacement64;
                if (displacement < frame || displacement >= frame + extent)
                    continue;
                if (!Ordinary(row) || row.Code != Code.Lea_r64_m || row.Op0Register != Register.RCX || displacement != frame ||
                    !ReachesGetter(i + 1))
                    return false;
                continue;
            }
            // RSP may only be read as a memory base or by the stack's own rows, never copied out as a value.
            if (row.Mnemonic is Mnemonic.Push or Mnemonic.Pop or Mnemonic.Call or Mnemonic.Ret)
                continue;
            for (var k = 1; k < row.OpCount; k++)
                if (row.GetOpKind(k) == OpKind.Register && row.GetOpRegister(k).GetFullRegister() == Register.RSP)
                    return false;
            if (row.Mnemonic is Mnemonic.Xchg && row.Op0Kind == OpKind.Register && row.Op0Register.GetFullRegister() == Register.RSP)
                return false;
        }
        return true;

        bool ReachesGetter(int from)
        {
            for (var i = from; i < rows.Length && i < from + 64; i++)
            {
                var row = rows[i];
                if (i > from && rows[i - 1].NextIP != row.IP)
                    return false;
                if (getters.Contains(row.IP))
                    return row.FlowControl == FlowControl.Call;
                if (row.FlowControl != FlowControl.Next || !Ordinary(row) ||
                    factory.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() is Register.RCX or Register.RSP &&
                        used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    return false;
            }
            return false;
        }
    }
}
