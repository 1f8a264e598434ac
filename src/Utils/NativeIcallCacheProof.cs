/*
 * Finds lazily cached native calls in decoded x86-64 code. The pattern: a pointer loaded from an
 * RIP-relative 8-byte slot is tested, and a jne skips ahead when the pointer is set. On the
 * fall-through path, a literal address goes into RCX, a resolver is called, and RAX is tested and
 * stored into the slot. Both paths meet at a join that calls or jumps through the pointer. Find
 * walks each resolver call back to its guard (using TryGuard and TryLocalGuard to name the slot),
 * then forward through the store and the join, and yields a Site for each match. The remaining
 * internal methods check a body for slot writes or indirect branches outside the found sites, and
 * measure a trapping failure block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallCacheProof
{
    /// <summary>
    /// One factory per thread, because the field is ThreadStatic; Info creates it on first use.
    /// </summary>
    [ThreadStatic] private static InstructionInfoFactory? _factory;

    internal static IEnumerable<Site> Find(IReadOnlyList<Instruction> body,
        Func<ulong, bool> resolver, IEnumerable<ulong>? exceptionalEntries = null)
    {
        // Built at most once per Find enumeration, and only when some guard cannot be proven
        // locally; every later candidate reuses it.
        var pointers = null as NativeIcallGuardPointerProof;

        // Maps each instruction address to its position in body; ToDictionary throws if two
        // instructions share an address.
        var indexes = body.Select((row, index) => (row.IP, index)).ToDictionary(p => p.IP, p => p.index);
        var exceptional = new HashSet<ulong>(exceptionalEntries ?? []);
        // Addresses that control can reach other than by falling through: the given exceptional
        // entries plus every direct branch or call target. Any of these inside a matched stretch
        // rejects that match.
        var entries = new HashSet<ulong>(exceptional);
        foreach (var row in body)
            if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch or FlowControl.Call)
                entries.Add(row.NearBranchTarget);
        for (var c = 0; c < body.Count; c++)
        {
            var call = body[c];
            // Only direct calls whose target the resolver predicate accepts start a candidate.
            if (call.Mnemonic != Mnemonic.Call || call.Op0Kind != OpKind.NearBranch64 || !resolver(call.NearBranchTarget)) continue;
            // The guard is the nearest earlier instruction that is not plain fall-through. It must
            // be a jne to a known address past the call.
            var guard = c - 1;
            while (guard >= 0 && body[guard].FlowControl == FlowControl.Next) guard--;
            if (guard < 0 || body[guard].Mnemonic != Mnemonic.Jne || !indexes.TryGetValue(body[guard].NearBranchTarget, out var join) || join <= c ||
                !TryGuard(body, guard, entries, () => pointers ??= new NativeIcallGuardPointerProof(body, exceptional), out var slot, out var holders)) continue;
            // The join must be reachable only by the guard's jump and by falling through from the
            // call path, so that the register facts merged below hold there.
            if (exceptional.Contains(body[join].IP) || body.Any(row => row.IP != body[guard].IP && row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch or
                                                                      FlowControl.Call && row.NearBranchTarget == body[join].IP)) continue;
            var addresses = new Dictionary<Register, ulong>();
            var bounded = true;
            // Between the guard and the call, only nops, lea reg,[rip+x] and mov rcx,reg from such
            // a lea are allowed. For example, lea rdx,[rip+X] then mov rcx,rdx records X as the
            // literal.
            for (var i = guard + 1; i < c; i++)
            {
                var row = body[i];
                if (entries.Contains(row.IP)) { bounded = false; break; }
                if (row.Mnemonic == Mnemonic.Nop) continue;
                if (row.Mnemonic == Mnemonic.Lea && row.Op0Kind == OpKind.Register && row.IsIPRelativeMemoryOperand)
                    addresses[row.Op0Register] = row.IPRelativeMemoryAddress;
                else if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op0Register == Register.RCX && row.Op1Kind == OpKind.Register &&
                         addresses.TryGetValue(row.Op1Register, out var address)) addresses[row.Op0Register] = address;
                else { bounded = false; break; }
            }
            if (!bounded || entries.Contains(call.IP) || !addresses.TryGetValue(Register.RCX, out var literal)) continue;
            // Registers known to hold the resolver's result, starting with its return register
            // RAX.
            var proof = new HashSet<Register>([Register.RAX]);
            var publicationBounded = true;
            var reload = false;
            var bypass = false;
            ulong failureEntry = 0;
            // Between the call and the join, control may leave only through a je that directly
            // follows a self-test of a proof register. Every such je must go to one target outside
            // the guard..join range, which becomes the failure entry. The store of a proof
            // register into the slot sets bypass. Any other instruction must be a 64-bit mov that
            // copies a proof register into a volatile register.
            for (var i = c + 1; i < join; i++)
            {
                var row = body[i];
                if (entries.Contains(row.IP)) { publicationBounded = false; break; }
                if (row.Mnemonic == Mnemonic.Nop) continue;
                if (reload && row.Mnemonic == Mnemonic.Je && row.Op0Kind == OpKind.NearBranch64 &&
                    (row.NearBranchTarget < body[guard].IP || row.NearBranchTarget >= body[join].IP) && row.NearBranchTarget != body[join].IP)
                {
                    if (failureEntry != 0 && failureEntry != row.NearBranchTarget) { publicationBounded = false; break; }
                    failureEntry = row.NearBranchTarget;
                    reload = false;
                    continue;
                }
                if (row.FlowControl != FlowControl.Next) { publicationBounded = false; break; }
                if (IsSelfTest(row, proof)) { reload = true; continue; }
                // A flag change after the test means a later je no longer tests the pointer.
                if (row.RflagsModified != RflagsBits.None) reload = false;
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory && row.IsIPRelativeMemoryOperand && row.IPRelativeMemoryAddress == slot &&
                    row.MemorySize == MemorySize.UInt64 && row.Op1Kind == OpKind.Register && proof.Contains(row.Op1Register)) bypass = true;
                else if (row.Op0Kind != OpKind.Register || !IsVolatile(row.Op0Register) || !CopyPointer(row, proof)) { publicationBounded = false; break; }
            }
            if (!publicationBounded || !bypass) continue;

            // At the join, only registers that hold the pointer on both incoming paths can be
            // trusted.
            proof.IntersectWith(holders);
            // From the join, tracks the pointer until the first call or jmp. The match counts only
            // if that call or jmp goes through a trusted register or reads the slot itself. The
            // walk stops at a slot write, at a new entry, or at non-linear flow.
            for (var i = join; i < body.Count; i++)
            {
                var row = body[i];
                if (i != join && entries.Contains(row.IP)) break;
                if (row.Mnemonic is Mnemonic.Call or Mnemonic.Jmp)
                {
                    var direct = row.Op0Kind == OpKind.Register && proof.Contains(row.Op0Register);
                    var reloadedPointer = row.Op0Kind == OpKind.Memory && row.IsIPRelativeMemoryOperand && row.IPRelativeMemoryAddress == slot &&
                                          (row.MemorySize == MemorySize.UInt64 || row.MemorySize == MemorySize.QwordOffset);
                    if (!direct && !reloadedPointer) break;
                    yield return new Site(body[guard].IP, body[join].IP, row.IP, slot, literal, call.NearBranchTarget, failureEntry);
                    break;
                }
                if (row.FlowControl != FlowControl.Next || WritesSlot(row, slot)) break;
                if (!CopyPointer(row, proof)) proof.RemoveWhere(register => Writes(row, register));
            }
        }
    }

    private static bool TryGuard(IReadOnlyList<Instruction> body, int guard, HashSet<ulong> entries,
        Func<NativeIcallGuardPointerProof> pointers, out ulong slot, out HashSet<Register> holders)
    {
        // If the load cannot be found before the test, the guard-pointer proof is asked which slot
        // the tested register came from.
        if (TryLocalGuard(body, guard, entries, out slot, out holders)) return true;
        var start = guard - 1;
        // Walks back over instructions that leave the flags alone to reach the one that set the
        // flags for jne. Every instruction after it, up to and including the guard, must be linear
        // and must not be an entry.
        while (start >= 0 && body[start].RflagsModified == RflagsBits.None)
        {
            if (entries.Contains(body[start + 1].IP) || body[start].FlowControl != FlowControl.Next) return false;
            start--;
        }
        if (start < 0 || entries.Contains(body[start + 1].IP)) return false;

        var set = body[start];
        if (set.Mnemonic != Mnemonic.Test || set.Op0Kind != OpKind.Register || set.Op1Kind != OpKind.Register ||
            set.Op0Register != set.Op1Register || set.Op0Register.GetSize() != 8 ||
            !pointers().TrySlot(start, set.Op0Register, out slot)) return false;

        holders = [set.Op0Register];
        // Follows copies of the tested register up to the guard. Overwrites remove registers from
        // holders, and a slot write rejects the guard.
        for (var i = start + 1; i < guard; i++)
        {
            if (WritesSlot(body[i], slot)) return false;
            if (!CopyPointer(body[i], holders)) holders.RemoveWhere(register => Writes(body[i], register));
        }
        return holders.Contains(set.Op0Register);
    }

    private static bool TryLocalGuard(IReadOnlyList<Instruction> body, int guard, HashSet<ulong> entries,
        out ulong slot, out HashSet<Register> holders)
    {
        slot = 0;
        holders = [];
        var start = guard - 1;
        while (start >= 0 && body[start].RflagsModified == RflagsBits.None)
        {
            if (entries.Contains(body[start + 1].IP) || body[start].FlowControl != FlowControl.Next) return false;
            start--;
        }
        if (start < 0 || entries.Contains(body[start + 1].IP)) return false;

        var set = body[start];
        if (set.Mnemonic != Mnemonic.Test || set.Op0Kind != OpKind.Register || set.Op1Kind != OpKind.Register ||
            set.Op0Register != set.Op1Register || set.Op0Register.GetSize() != 8) return false;

        var pointer = set.Op0Register;
        // Scans back to the latest write of the tested register. It must be mov reg, qword
        // [rip+x], and x becomes the slot. An entry, a branch or any other kind of write before a
        // load is found fails.
        for (var i = start - 1; i >= 0; i--)
        {
            if (entries.Contains(body[i + 1].IP) || body[i].FlowControl != FlowControl.Next) return false;
            var row = body[i];
            if (!Writes(row, pointer)) continue;
            if (row.Mnemonic != Mnemonic.Mov || row.Op1Kind != OpKind.Memory || !row.IsIPRelativeMemoryOperand ||
                row.MemorySize != MemorySize.UInt64 || row.Op0Register != pointer) return false;
            slot = row.IPRelativeMemoryAddress;
            holders = [pointer];
            for (var j = i + 1; j < guard; j++)
            {
                if (WritesSlot(body[j], slot)) return false;
                if (!CopyPointer(body[j], holders)) holders.RemoveWhere(register => Writes(body[j], register));
            }
            return holders.Contains(pointer);
        }
        return false;
    }

    private static bool IsSelfTest(Instruction row, HashSet<Register> pointers) =>
        row.Mnemonic == Mnemonic.Test && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
        row.Op0Register == row.Op1Register && pointers.Contains(row.Op0Register);

    /// <summary>
    /// The caller-saved general registers of the Windows x64 calling convention.
    /// </summary>
    private static bool IsVolatile(Register register) => register is Register.RAX or Register.RCX or Register.RDX or
        Register.R8 or Register.R9 or Register.R10 or Register.R11;

    /// <summary>
    /// Succeeds when body runs straight, through plain instructions or calls, into its first
    /// exception-flow instruction or int3. length is the byte count from the start through that
    /// instruction; for example, a start of 0x1000 and an int3 at 0x1010 give 17. An empty body,
    /// invalid code, any RSP- or RBP-based memory operand, any other branch, or reaching the end
    /// without a trap all fail.
    /// </summary>
    internal static bool TryFailureLength(IReadOnlyList<Instruction> body, out int length)
    {
        length = 0;
        if (body.Count == 0) return false;
        foreach (var row in body)
        {
            if (row.IsInvalid || row.MemoryBase is Register.RSP or Register.RBP || row.MemoryIndex is Register.RSP or Register.RBP)
                return false;
            if (row.FlowControl == FlowControl.Exception || row.Mnemonic == Mnemonic.Int3)
            {
                length = checked((int)(row.NextIP - body[0].IP));
                return true;
            }

            var straight = row.FlowControl is FlowControl.Next or FlowControl.Call;
            if (!straight) return false;
        }
        return false;
    }

    /// <summary>
    /// On a 64-bit register copy from a tracked register, adds the destination and returns true.
    /// Otherwise it changes nothing, and callers then drop whatever registers the instruction
    /// overwrites.
    /// </summary>
    private static bool CopyPointer(Instruction row, HashSet<Register> pointers)
    {
        if (row.Mnemonic != Mnemonic.Mov || row.Op0Kind != OpKind.Register || row.Op0Register.GetSize() != 8 ||
            row.Op1Kind != OpKind.Register || !pointers.Contains(row.Op1Register)) return false;
        pointers.Add(row.Op0Register);
        return true;
    }

    /// <summary>
    /// True if any lea takes an address within the slot's 8 bytes, for example slot+4. Also true if
    /// any instruction writes the slot outside the guard..join range of a site with the same slot.
    /// </summary>
    internal static bool HasForeignPublication(IReadOnlyList<Instruction> body, Site site, IReadOnlyList<Site> sites) =>
        body.Any(row => row.Mnemonic == Mnemonic.Lea && row.IsIPRelativeMemoryOperand &&
                        row.IPRelativeMemoryAddress >= site.Slot && row.IPRelativeMemoryAddress - site.Slot < 8 ||
                        WritesSlot(row, site.Slot) && !sites.Any(other =>
                            other.Slot == site.Slot && row.IP > other.Guard && row.IP < other.Join));

    /// <summary>
    /// True if any indirect branch is neither a recovered dispatch nor the call address of a site.
    /// </summary>
    internal static bool HasUnknownIndirectEntries(IReadOnlyList<Instruction> body,
        IReadOnlyList<Site> sites, IEnumerable<ulong>? recoveredDispatches)
    {
        var dispatches = new HashSet<ulong>(recoveredDispatches ?? []);
        return body.Any(row => row.FlowControl == FlowControl.IndirectBranch && !dispatches.Contains(row.IP) &&
                               !sites.Any(site => site.Call == row.IP));
    }

    private static InstructionInfo Info(Instruction row) => (_factory ??= new()).GetInfo(row);

    /// <summary>
    /// Compares full registers, so a write to EAX counts as a write to RAX; conditional writes
    /// count too.
    /// </summary>
    private static bool Writes(Instruction row, Register register) =>
        Info(row).GetUsedRegisters().Any(r =>
            r.Register.GetFullRegister() == register && r.Access is OpAccess.Write or OpAccess.ReadWrite or
                OpAccess.CondWrite or OpAccess.ReadCondWrite);

    /// <summary>
    /// Only absolute or RIP-relative operands are checked, with the displacement taken as the
    /// address.
    /// </summary>
    private static bool WritesSlot(Instruction row, ulong slot) =>
        Info(row).GetUsedMemory().Any(m =>
            (m.Base is Register.None or Register.RIP) &&
            Overlaps(m.Displacement, m.MemorySize.GetSize(), slot) &&
            m.Access is OpAccess.Write or OpAccess.ReadWrite or OpAccess.CondWrite or OpAccess.ReadCondWrite);

    /// <summary>
    /// The slot spans 8 bytes. For example, with slot 0x100, a 4-byte write at 0xFE overlaps
    /// because 0x100-0xFE=2 is less than 4, and a write at 0x108 does not. A non-positive width
    /// never overlaps.
    /// </summary>
    private static bool Overlaps(ulong address, int width, ulong slot)
    {
        if (width <= 0) return false;
        return address > slot ? address - slot < 8 : slot - address < (ulong)width;
    }

    /// <summary>
    /// Guard, Join and Call are instruction addresses; Slot is the cache address; Literal is the
    /// address placed in RCX; Resolver is the called target. Failure is the je target, or 0 when no
    /// je was seen.
    /// </summary>
    internal sealed record Site(
        ulong Guard,
        ulong Join,
        ulong Call,
        ulong Slot,
        ulong Literal,
        ulong Resolver,
        ulong Failure = 0);
}
