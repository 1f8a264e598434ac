/*
 * Matches a two-instruction x64 body that writes RDX to the address in RCX, then returns or jumps
 * to a target the barrier predicate accepts.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeReferenceWrapperConstructor
{
    internal static bool Matches(IReadOnlyList<Instruction> body, Func<ulong, bool> barrier)
    {
        // Exactly two instructions are required, so any extra instruction rejects the body.
        if (body.Count != 2)
            return false;

        var store = body[0];
        var tail = body[1];

        bool storesArgumentZeroThroughSelf =
            store.Code == Code.Mov_rm64_r64
            && store.Op1Register == Register.RDX
            && store.MemoryBase == Register.RCX
            && store.MemoryIndex == Register.None
            && store.MemoryDisplacement64 == 0
            && store.SegmentPrefix == Register.None;

        // A jump tail passes only when barrier returns true for its target.
        return storesArgumentZeroThroughSelf
               && (tail.Code == Code.Retnq || (tail.Code == Code.Jmp_rel32_64 && barrier(tail.NearBranchTarget)));
    }
}
