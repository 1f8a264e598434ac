/*
 * Proves that a call built a frame slot which was then copied whole into an argument of a later
 * call. Prove finds both calls by IP and traces RCX and the chosen argument register back to lea
 * off RSP or RBP. Owned then checks the ranges against the prologue's reservations. The code
 * between the calls must be straight-line with no branch into it, the slot must pass the Zeroed
 * check, and exactly one tiled copy may be the only memory access there. The reason out parameter
 * names the stage that failed, or "proved".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Cpp2IL.Core.Analysis;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Proves that a callee constructed a slot in the caller's frame, after which the caller
/// copied exactly that slot's complete representation into the argument of a later call.
/// </summary>
internal static partial class FrameworkConstructedArgumentCopy
{
    /// <summary>
    /// These are the x64 integer argument registers in order, indexed by consumerArgument; their
    /// count times 8 also gives the minimum outgoing area that Owned excludes.
    /// </summary>
    private static readonly Register[] Arguments = { Register.RCX, Register.RDX, Register.R8, Register.R9 };

    /// <summary>
    /// Holds the shared base register, the constructed slot's offset, the argument's offset, and
    /// the byte count.
    /// </summary>
    internal sealed record Certificate(Register Frame, long Source, long Destination, int Extent);

    internal static Certificate? Prove(IReadOnlyList<Instruction> rows, ulong constructor, ulong consumer,
        int extent, int consumerArgument, out string reason, int constructorArguments = 0, int consumerArguments = 0)
    {
        reason = "call-boundaries";
        var start = Index(rows, constructor); var call = Index(rows, consumer);
        // The consumer must come strictly after the constructor, and both rows must be calls.
        if (start < 0 || call <= start || extent <= 0 || consumerArgument < 0 || consumerArgument >= Arguments.Length ||
            rows[start].FlowControl != FlowControl.Call || rows[call].FlowControl != FlowControl.Call) return null;

        reason = "frame-addresses";
        var owner = Address(rows, start, Register.RCX); var destination = Address(rows, call, Arguments[consumerArgument]);
        // Both addresses must use the same base register, or their offsets could not be compared.
        if (owner == null || destination == null || owner.Value.Base != destination.Value.Base) return null;
        var frame = owner.Value.Base; reason = "private-frame";
        if (!Owned(rows, frame, owner.Value.Offset, extent, constructorArguments) ||
            !Owned(rows, frame, destination.Value.Offset, extent, consumerArguments)) return null;
        // Any control transfer, or any RSP or RBP write between the calls, could move the frame or
        // skip the copy.
        if (rows.Skip(start + 1).Take(call - start - 1).Any(n => n.FlowControl != FlowControl.Next || Writes(n, Register.RSP) || Writes(n, Register.RBP))) return null;

        // A branch anywhere that targets the span after the constructor, up to and including the
        // consumer, could enter it midway and bypass the checked sequence.
        reason = "interior-entry"; if (rows.Any(n => (n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch)
            && n.NearBranchTarget > constructor && n.NearBranchTarget <= consumer)) return null;
        reason = "initialization"; if (!Zeroed(rows, start, frame, owner.Value.Offset, extent)) return null;
        reason = "complete-copy";
        // Each instruction between the calls is tried as the start of a copy.
        for (int i = start + 1; i < call; i++)
        {
            var proof = NativeFrameReceiverCopyProof.Match(rows, rows[i].IP, frame, destination.Value.Offset, extent);
            // The copy must read from the constructed slot, and every tile's load and store must
            // fall strictly between the two calls.
            if (proof == null || proof.Source != owner.Value.Offset || proof.Tiles.Any(t => t.Load.IP <= constructor || t.Store.IP >= consumer)) continue;
            var stores = proof.Tiles.Select(t => t.Store.IP).ToHashSet();
            var loads = proof.Tiles.Select(t => t.Load.IP).ToHashSet();
            var info = new InstructionInfoFactory();
            // The proof holds only if no other instruction in the span reads or writes memory, so
            // nothing else can touch either range.
            if (!rows.Skip(start + 1).Take(call - start - 1).Any(n =>
                    !stores.Contains(n.IP) && !loads.Contains(n.IP) &&
                    info.GetInfo(n).GetUsedMemory().Any(m => m.Access != OpAccess.NoMemAccess)))
            { reason = "proved"; return new(frame, owner.Value.Offset, destination.Value.Offset, extent); }
        }
        return null;
    }

    /// <summary>
    /// Linear search; returns the first match, or -1 when the IP is absent.
    /// </summary>
    private static int Index(IReadOnlyList<Instruction> rows, ulong ip)
    { for (int i = 0; i < rows.Count; i++) if (rows[i].IP == ip) return i; return -1; }

    /// <summary>
    /// Rejects invalid, prefixed and masked forms whose memory effect differs from the plain one.
    /// </summary>
    private static bool Plain(Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix
        && !n.HasRepnePrefix && n.SegmentPrefix == Register.None && n.OpMask == Register.None;
    private static bool Write(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Walks backwards through same-size mov chains to an index-free lea. For example, lea
    /// rax,[rsp+40h] then mov rcx,rax, traced for RCX, yields (RSP, 0x40).
    /// </summary>
    private static (Register Base, long Offset)? Address(IReadOnlyList<Instruction> rows, int before, Register register)
    {
        for (int i = before - 1; i >= 0; i--) { var n = rows[i];
            if (!Plain(n) || n.FlowControl != FlowControl.Next) return null;
            if (!Writes(n, register)) continue;
            if (n.Op0Kind != OpKind.Register || n.Op0Register != register) return null;
            if (n.Mnemonic == Mnemonic.Mov && n.Op1Kind == OpKind.Register && n.Op1Register.GetSize() == register.GetSize())
            { register = n.Op1Register; continue; }
            if (n.Mnemonic != Mnemonic.Lea || n.Op1Kind != OpKind.Memory ||
                n.MemoryBase is not (Register.RSP or Register.RBP) || n.MemoryIndex != Register.None) return null;
            // The cast keeps negative RBP displacements such as -0x20 negative.
            return (n.MemoryBase, (long)n.MemoryDisplacement64);
        }
        return null;
    }

    /// <summary>
    /// Checks that the addressed range lies inside stack space reserved by the prologue,
    /// above the outgoing argument area, and that the frame is not disturbed afterwards.
    /// </summary>
    private static bool Owned(IReadOnlyList<Instruction> rows, Register frame, long offset, int extent, int arguments)
    {
        // rsp is relative to entry (0); spill is RBP's known value on that scale; moves records
        // each range reserved by sub.
        long rsp = 0; long? spill = null; var moves = new List<(long Start, long End)>();
        int i = 0; while (i < rows.Count && rows[i].FlowControl == FlowControl.Next)
        {
            var n = rows[i]; if (!Plain(n)) return false;
            // Pushed slots lower rsp but are not recorded as owned space.
            if (n.Mnemonic == Mnemonic.Push && n.Op0Kind == OpKind.Register) rsp -= 8;
            else if (n.Mnemonic == Mnemonic.Sub && n.Op0Register == Register.RSP
                && n.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                var delta = (long)n.GetImmediate(1);
                if (delta <= 0 || rsp < long.MinValue + delta) return false;
                moves.Add((rsp - delta, rsp)); rsp -= delta;
            }
            else if (Writes(n, Register.RSP)) return false;

            // mov rbp,rsp records the current rsp; lea rbp,[rsp+d] records rsp+d, computed in
            // decimal so the sum cannot overflow.
            if (n.Op0Kind == OpKind.Register && n.Op0Register == Register.RBP && n.Mnemonic == Mnemonic.Mov
                && n.Op1Kind == OpKind.Register && n.Op1Register == Register.RSP) spill = rsp;
            else if (n.Op0Kind == OpKind.Register && n.Op0Register == Register.RBP && n.Mnemonic == Mnemonic.Lea
                     && n.MemoryBase == Register.RSP && n.MemoryIndex == Register.None)
            {
                var value = (decimal)rsp + (long)n.MemoryDisplacement64;
                if (value < long.MinValue || value > long.MaxValue) return false;
                spill = (long)value;
            }
            else if (Writes(n, Register.RBP)) spill = null;
            i++;
        }
        // The prologue must end before the listing does, and an RBP frame needs a known RBP value.
        if (i >= rows.Count || frame == Register.RBP && spill is null) return false;
        // For example, after sub rsp,48h, rsp is -0x48. An RSP offset of 0x20 with extent 16 gives
        // begin -0x28 and end -0x18.
        var begin = (decimal)(frame == Register.RBP ? spill!.Value : rsp) + offset; var end = begin + extent;
        // The range must lie above rsp plus at least 32 bytes, so -0x28 passes and offset 0x18
        // (begin -0x30) fails. It must also sit inside one sub reservation.
        if (begin < (decimal)rsp + Math.Max(Arguments.Length, arguments) * 8L ||
            !moves.Any(a => begin >= a.Start && end <= a.End)) return false;
        for (int j = 0; j < rows.Count; j++)
        {
            var current = rows[j]; if (current.FlowControl == FlowControl.IndirectBranch) return false;
            // Rejects any branch into the prologue's interior.
            if ((current.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch) && current.NearBranchTarget > rows[0].IP && current.NearBranchTarget < rows[i].IP) return false;
            if (j < i || current.FlowControl is FlowControl.Return or FlowControl.Call or FlowControl.IndirectCall) continue;
            // A later write to the frame register is allowed only in an epilogue, meaning a
            // straight-line run from it reaches a return.
            if (Writes(current, Register.RSP) || frame == Register.RBP && Writes(current, Register.RBP))
            { int next = j; while (next < rows.Count && rows[next].FlowControl == FlowControl.Next) next++; if (next < rows.Count && rows[next].FlowControl == FlowControl.Return) continue; return false; }
        }
        return true;
    }
}
