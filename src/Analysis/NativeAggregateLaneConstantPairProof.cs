/*
 * Proves that a direct call passes, in one integer argument register, two floats loaded from fixed
 * RIP-relative addresses, by walking back over straight-line code from the call. It returns the
 * two addresses as the low lane, then the high lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
internal static class NativeAggregateLaneConstantPairProof {
    internal static ulong[]? Find(IReadOnlyList<Instruction> body, ulong call, ulong target, Register argument, Func<ulong, int, bool>? closedRegion = null) {
        if(argument is not (Register.RCX or Register.RDX or Register.R8 or Register.R9)) return null;
        var caller = Enumerable.Range(0, body.Count).Where(i => body[i].IP == call).ToArray();
        if(caller.Length != 1 || body[caller[0]].Code != Code.Call_rel32_64 || body[caller[0]].NearBranchTarget != target) return null;
        var info = new InstructionInfoFactory();
        // Each instruction must fall through to the next listed one with no prefixes, and
        // state-restoring instructions such as xrstor and vzeroall also break the chain.
        bool Straight(int i) => body[i].NextIP == body[i + 1].IP && !body[i].HasLockPrefix && !body[i].HasRepPrefix && !body[i].HasRepnePrefix && body[i].SegmentPrefix == Register.None && body[i].FlowControl == FlowControl.Next && body[i].Mnemonic is not (Mnemonic.Fxrstor or Mnemonic.Fxrstor64 or Mnemonic.Vzeroall or Mnemonic.Xrstor or Mnemonic.Xrstor64 or Mnemonic.Xrstors or Mnemonic.Xrstors64);
        bool Writes(Instruction n, Register r) => info.GetInfo(n).GetUsedRegisters().Any(u => u.Register.GetFullRegister() == r.GetFullRegister() && u.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite);
        // Finds the nearest earlier writer of r; every instruction from that writer up to before
        // must be straight, and reaching index 0 without a writer fails.
        bool Step(int before, Register r, out int index) { index = -1; for(int i = before - 1; i >= 0; i--) { if(!Straight(i)) return false; if(Writes(body[i], r)) return (index = i) >= 0; } return false; }
        if(!Step(caller[0], argument, out var move) || body[move].Code != Code.Movq_rm64_xmm) return null;
        // unpcklps dest, src keeps dest lane 0 in lane 0 and puts src lane 0 in lane 1, so Op0
        // traces to the low float and Op1 to the high one.
        if(!Step(move, body[move].Op1Register, out var pack) || body[pack].Code != Code.Unpcklps_xmm_xmmm128) return null;
        if(body[pack].Op1Kind != OpKind.Register) return null;
        ulong start = body[pack].IP;
        ulong? Source(Register r) {
            for(int at = pack; ; ) {
                if(!Step(at, r, out at)) return null;
                var n = body[at];
                if(n.Code == Code.Movss_xmm_xmmm32 && n.IsIPRelativeMemoryOperand) { start = Math.Min(start, n.IP); return n.IPRelativeMemoryAddress; }
                if(n.Code is not (Code.Movss_xmm_xmmm32 or Code.Movaps_xmm_xmmm128)) return null;
                r = n.Op1Register;
            }
        }
        if(Source(body[pack].Op0Register) is not {} low || Source(body[pack].Op1Register) is not {} high) return null;
        // Rejects any indirect branch, and any direct branch that lands after the first traced
        // instruction and at or before the call, since such a jump would skip the traced loads.
        bool BranchesIn(Instruction n) => n.FlowControl == FlowControl.IndirectBranch || (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch && n.NearBranchTarget > start && !(n.NearBranchTarget > call));
        if(body.Any(BranchesIn)) return null;
        if(closedRegion is not null && !closedRegion(start, checked((int)(body[caller[0]].NextIP - start)))) return null;
        return new[] { low, high };
    }
}
