using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeCleanupPendingExceptionProof
{
    /// <summary>
    /// Whether the parent frame clears the funclet's exception slot before the protected code at
    /// <paramref name="protectedStart"/>, with no other write to the slot in between: a zero
    /// immediate, or a register zeroed by <c>xor r, r</c> right before the store.
    /// </summary>
    internal static bool HasZeroInitializedSlot(IReadOnlyList<Instruction> funclet, IReadOnlyList<Instruction> parent, ulong protectedStart)
    {
        if (funclet.Count <= 6 || funclet[6].Op0Kind != OpKind.Memory)
            return false;

        var slot = funclet[6].MemoryDisplacement64;
        bool IsSlot(in Instruction row) => row.Op0Kind == OpKind.Memory && row.MemoryBase == Register.RSP
                                           && row.MemoryIndex == Register.None && row.MemoryDisplacement64 == slot;

        var cleared = -1;
        for (var i = 0; i < parent.Count && parent[i].IP < protectedStart; i++)
        {
            var row = parent[i];
            if (!IsSlot(row))
                continue;
            var zero = row.Code == Code.Mov_rm64_imm32 && row.Immediate32to64 == 0
                       || row.Code == Code.Mov_rm64_r64 && i > 0 && parent[i - 1].Code == Code.Xor_r32_rm32
                       && parent[i - 1].Op1Kind == OpKind.Register && parent[i - 1].Op0Register == parent[i - 1].Op1Register
                       && parent[i - 1].Op0Register.GetFullRegister() == row.Op1Register.GetFullRegister();
            cleared = zero ? i : -1;
        }

        return cleared >= 0 && !parent[cleared].HasLockPrefix && parent[cleared].SegmentPrefix == Register.None;
    }

    /// <summary>Whether the helper at <paramref name="address"/> owns one of the given landing-pad regions.</summary>
    internal static bool ThrowHelperHasLandingPad(PeExceptionRegionList regions, ulong address)
        => regions.Any(region => region.FunctionStart == address);
}
