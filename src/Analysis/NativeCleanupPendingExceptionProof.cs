/*
 * Decides whether a call to the raise routine inside a parent function can only be reached as the
 * dispatch of a pending exception that a cleanup funclet saved. IsDispatch finds the single
 * decoded call at callAddress. It then checks that the instruction just before that call cannot
 * fall through into it. Last, it looks for a load of the saved stack slot into RCX, a self-test
 * and a je to that call. The slot's stack offset is read from the funclet's seventh instruction,
 * so the funclet must pass its shape check before the scan runs.
 */
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeCleanupPendingExceptionProof
{
    internal static bool IsDispatch(IReadOnlyList<Instruction> funclet,
        IReadOnlyList<Instruction> parent, ulong callAddress, ulong raiseTarget,
        bool raisesFirstArgument, Func<ulong, bool>? noReturnCall = null)
    {
        static bool Plain(Instruction i) => !i.IsInvalid && !i.HasLockPrefix &&
            !i.HasRepPrefix && !i.HasRepnePrefix && i.SegmentPrefix == Register.None;

        // Fails fast unless the raise target takes its first argument and the funclet has the
        // exception-store shape; the scan below reads funclet[6] directly.
        if (!raisesFirstArgument || !NativeCleanupFuncletProof.IsExceptionStore(funclet)) return false;

        var count = 0;
        var call = -1;
        for (var x = 0; x < parent.Count; x++)
        {
            var cached = parent[x];
            if (cached.IP != callAddress) continue;
            count++;
            call = x;
        }
        // Exactly one instruction may sit at callAddress, and it may not be the first, because its
        // predecessor is inspected; two rows decoded at the same address give count 2 and reject.
        if (count != 1 || call <= 0) return false;

        if (parent[call].Code != Code.Call_rel32_64 ||
            parent[call].NearBranchTarget != raiseTarget || parent[call - 1].NextIP != callAddress)
            return false;

        var raiseSetup = call - 1;
        // A multi-byte nop placed before the call is stepped over, so the checks below look at the
        // real instruction ahead of it.
        if (parent[raiseSetup].Code == Code.Nopd && raiseSetup > 0 &&
            parent[raiseSetup - 1].NextIP == parent[raiseSetup].IP)
        {
            raiseSetup--;
        }
        for (var x = raiseSetup; x < call; x++)
        {
            if (!parent[x].IsInvalid && !parent[x].HasLockPrefix && !parent[x].HasRepPrefix &&
                !parent[x].HasRepnePrefix && parent[x].SegmentPrefix == Register.None) continue;
            return false;
        }

        // The setup instruction must end control flow (jump, return or trap) or be a direct call
        // that noReturnCall reports as not returning; otherwise execution could run straight into
        // the raise call.
        if (parent[raiseSetup].FlowControl is FlowControl.UnconditionalBranch or
            FlowControl.Return or FlowControl.Exception) { }
        else if (parent[raiseSetup].Code != Code.Call_rel32_64 ||
            noReturnCall is null || !noReturnCall(parent[raiseSetup].NearBranchTarget))
        {
            return false;
        }

        // Only the first mov rcx,[rsp+d]; test rcx,rcx; je callAddress triple whose d equals the
        // funclet's stored offset decides the result.
        for (var x = 0; x + 2 < parent.Count; x++)
        {
            var owner = parent[x];
            var address = parent[x + 1];
            var branch = parent[x + 2];
            if (!Plain(owner) || !Plain(address) || !Plain(branch) || !Plain(parent[call]) ||
                owner.Code != Code.Mov_r64_rm64 ||
                owner.Op0Register != Register.RCX || owner.MemoryBase != Register.RSP ||
                owner.MemoryIndex != Register.None ||
                owner.MemoryDisplacement64 != funclet[6].MemoryDisplacement64 ||
                address.Code != Code.Test_rm64_r64 ||
                address.Op0Kind != OpKind.Register || address.Op1Kind != OpKind.Register ||
                address.Op0Register != Register.RCX || address.Op1Register != Register.RCX ||
                branch.Mnemonic != Mnemonic.Je || branch.NearBranchTarget != callAddress)
            {
                continue;
            }
            // The je must be the only way in: any indirect branch anywhere, or any other branch
            // aimed at the bytes from after the setup instruction up to and including the call,
            // rejects.
            return !parent.Any(b => b.FlowControl == FlowControl.IndirectBranch ||
                (b.IP != branch.IP && b.FlowControl is FlowControl.ConditionalBranch or
                    FlowControl.UnconditionalBranch && b.NearBranchTarget >= parent[raiseSetup].NextIP &&
                    b.NearBranchTarget <= callAddress));
        }
        return false;
    }
}
