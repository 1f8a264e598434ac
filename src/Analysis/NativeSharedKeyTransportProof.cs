using System;
using System.Collections.Generic;
using System.Linq;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that a fully shared instance body taking one value-type key (by address in RDX, with its output buffer in R8
/// and its method info in R9) carries the key only as a value: until the key's address is dead it is read solely by one
/// block copy of the key class's size, never written through, stored outside the frame, passed on or returned. Block
/// fills may initialise its locals, and other direct calls are admitted only to helpers that keep every register still
/// holding the address intact. Only the prefix of the body up to the address's death is examined.
/// </summary>
internal static class NativeSharedKeyTransportProof
{
    internal static bool Prove(IReadOnlyList<Instruction> body, long klassOffset, long rgctxDataOffset,
        long actualSizeOffset, long typeWordOffset, Func<int, bool> keyClass, Func<ulong, bool> isBlockCopy,
        Func<ulong, bool> isBlockFill, Func<ulong, Register, bool> preserves, out string reason,
        Action<string>? probe, bool keyIsValueType)
    {
        reason = "empty";
        if (body.Count == 0)
            return false;
        return NativeSharedScalarInputProof.Walk(body, Register.R9, klassOffset, rgctxDataOffset, actualSizeOffset,
            typeWordOffset, keyClass, keyIsValueType, isBlockCopy, isBlockFill,
            (_, target, live) => target != 0 && live.All(register => preserves(target, register)),
            out reason, probe);
    }
}
