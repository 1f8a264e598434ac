/*
 * Recognizes one exact four-instruction x64 boxing site. It is lea rdx to a stack slot, then the
 * class load into rcx at classLoadAddress through an RIP-relative operand. Next comes a store of
 * sourceRegister into that same slot, then a direct call at callAddress whose target boxHelper
 * must accept.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeReferenceBoxSite
{
    internal static bool Matches(IReadOnlyList<Instruction> body, ulong classLoadAddress, ulong callAddress, string sourceRegister, Func<ulong, bool> boxHelper)
    {
        if (body.Count != 4) return false;
        Instruction classLoad = body[0], classLoadJump = body[1], materialize = body[2], call = body[3];
        // The stored register must not be RCX or RDX, because the first two instructions have just
        // overwritten those.
        bool recognized = classLoad.Code == Code.Lea_r64_m && classLoad.Op0Register == Register.RDX && classLoad.MemoryBase is Register.RSP or Register.RBP && classLoad.MemoryIndex == Register.None && classLoad.SegmentPrefix == Register.None && classLoadJump.IP == classLoadAddress && classLoadJump.Code == Code.Mov_r64_rm64 && classLoadJump.Op0Register == Register.RCX && classLoadJump.IsIPRelativeMemoryOperand && classLoadJump.SegmentPrefix == Register.None && materialize.Code == Code.Mov_rm64_r64 && materialize.Op1Register is not (Register.RCX or Register.RDX) && string.Equals(materialize.Op1Register.ToString(), sourceRegister, StringComparison.OrdinalIgnoreCase) && materialize.MemoryBase == classLoad.MemoryBase && materialize.MemoryIndex == Register.None && materialize.MemoryDisplacement64 == classLoad.MemoryDisplacement64 && materialize.SegmentPrefix == Register.None && call.IP == callAddress && call.Code == Code.Call_rel32_64;
        // boxHelper is only consulted after the whole shape has matched.
        return recognized && boxHelper(call.NearBranchTarget);
    }
}
