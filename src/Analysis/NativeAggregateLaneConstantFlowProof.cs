/*
 * Merges per-vector-register constant states in a worklist data-flow pass over native code.
 */
using System.Collections.Generic;
using Iced.Intel;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
internal static class NativeAggregateLaneConstantFlowProof {
    /// <summary>
    /// XMM and YMM names widen to their ZMM register, so XMM3 gives 3, and any register outside
    /// ZMM0 to ZMM15 gives -1.
    /// </summary>
    private static int Vector(Register register) { var full = register.GetFullRegister(); return full is >= Register.ZMM0 and <= Register.ZMM15 ? (int)full - (int)Register.ZMM0 : -1; }
    private static void Join(int successor, ref (ulong?[][] states, Queue<int> pending) model, ref ulong?[] outgoing) {
        var incoming = model.states[successor];
        if(incoming is null) {
            model.states[successor] = (ulong?[])outgoing.Clone();
            model.pending.Enqueue(successor);
            return;
        }
        bool changed = false;
        // A lane stays known only where both paths agree, entries that are already null stay null,
        // and the successor is queued again only if a lane was cleared.
        for(int i = 0; i < 16; i++) if(incoming[i] is not null && incoming[i] != outgoing[i]) {
            incoming[i] = null;
            changed = true;
        }
        if(changed) model.pending.Enqueue(successor);
    }
}
