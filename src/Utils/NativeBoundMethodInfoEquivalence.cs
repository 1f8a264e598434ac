/*
 * Decides whether a specialized x64 instruction sequence matches a canonical one except for one
 * inserted RIP-relative 64-bit load, and gives a short reason tag when it does not. TryCompare
 * first checks the inserted load and the straight-line prologue before it. It then walks both
 * sequences in lockstep with a worklist of State values keyed by a shared instruction index. Each
 * State carries three general-register bitmasks: registers treated as matching on both sides,
 * canonical registers holding the incoming RCX value, and specialized registers holding the loaded
 * value. Same lets those last two stand in for each other, and every explored path must end in a
 * return with the required registers matching.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Has no fields; all bookkeeping lives in locals of TryCompare and in State.
/// </summary>
internal static class NativeBoundMethodInfoEquivalence
{
    /// <summary>
    /// Sets all sixteen general-register bits that Bit can produce; used as the fully matching mask
    /// and as the base of the return check.
    /// </summary>
    private const uint All = ushort.MaxValue;

    /// <summary>
    /// Maps a register to a one-hot bit by its full register's offset from RAX in Iced's Register
    /// order, so EAX, AX and AL all give bit 0 and ECX gives bit 1; anything outside RAX..R15 gives
    /// 0, which callers treat as untracked.
    /// </summary>
    private static uint Bit(Register register)
    {
        var full = register.GetFullRegister();
        return full < Register.RAX || full > Register.R15 ? 0 : 1u << (full - Register.RAX);
    }

    /// <summary>
    /// Conditional reads and writes count fully, so an operand that may or may not be touched is
    /// checked as if it always were.
    /// </summary>
    private static bool Reads(OpAccess access) => access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadCondWrite or OpAccess.ReadWrite;
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Returns true only when no explored path fails and at least one reaches a return; binding is
    /// the index of the extra load in specialized.
    /// </summary>
    internal static bool TryCompare(
        Instruction[] specialized,
        Instruction[] canonical,
        int binding,
        out string reason)
    {
        reason = "binding";
        // Specialized must be exactly one longer than a non-empty canonical, so once the load is
        // removed a single index addresses both arrays.
        if (canonical.Length == 0 || specialized.Length != canonical.Length + 1 || binding < 0 || binding >= specialized.Length)
            return false;

        var load = specialized[binding];
        var target = load.Op0Register;
        // The inserted instruction must be a plain mov of 8 bytes at a RIP-relative address into a
        // full 64-bit general register, with no lock, rep, repne or segment prefix.
        if (load.Code != Code.Mov_r64_rm64 || load.Op0Kind != OpKind.Register || !load.IsIPRelativeMemoryOperand ||
            load.MemorySize.GetSize() != 8 || load.HasLockPrefix || load.HasRepPrefix || load.HasRepnePrefix ||
            load.SegmentPrefix != Register.None || Bit(target) == 0 || target.GetSize() != 8)
        {
            return false;
        }

        if (specialized.Any(x => x.IsInvalid) || canonical.Any(x => x.IsInvalid)) return false;
        // Drops the load so remaining[i] lines up with canonical[i]; the dictionaries map
        // instruction addresses to that shared index, so internal branch targets are compared by
        // position. ToDictionary throws on a repeated IP.
        var remaining = specialized.Where((_, i) => i != binding).ToArray();
        var specializedTargets = remaining
            .Select((x, i) => (x.IP, i))
            .ToDictionary(x => x.IP, x => x.i);
        var canonicalTargets = canonical
            .Select((x, i) => (x.IP, i))
            .ToDictionary(x => x.IP, x => x.i);

        // Everything before the load must fall through, so the load runs before anything at index
        // binding.
        if (specialized.Take(binding).Any(x => x.FlowControl != FlowControl.Next)) return false;

        foreach (var instruction in specialized)
        {
            var flow = instruction.FlowControl;
            // Rejects any direct branch in specialized that lands anywhere from the first
            // instruction up to and including the one right after the load, so no path can
            // re-enter the prologue or skip the point where the loaded register gets tagged.
            if ((flow == FlowControl.ConditionalBranch || flow == FlowControl.UnconditionalBranch) &&
                instruction.Op0Kind == OpKind.NearBranch64 && instruction.NearBranchTarget <= load.NextIP &&
                instruction.NearBranchTarget >= specialized[0].IP)
            {
                return false;
            }
        }

        // One factory per side, because Iced reuses the InstructionInfo a factory returns and both
        // infos are read together below.
        var specializedInfo = new InstructionInfoFactory();
        var canonicalInfo = new InstructionInfoFactory();
        // Depth-first worklist; seen records each State as popped, before the binding adjustment,
        // so a state reached along several paths is checked once.
        var pending = new Stack<State>();
        var seen = new HashSet<State>();
        pending.Push(new State(0, All & ~Bit(Register.RCX), Bit(Register.RCX), 0));
        // Caps the number of distinct states processed. Running out fails with "flow", as does an
        // index past the end, meaning a path fell off the sequence without returning.
        int budget = 8192;
        bool returned = false;
        while (pending.Count != 0)
        {
            var state = pending.Pop();
            // Canonical register a may stand for specialized register b when they are the same
            // register and either untracked or in Equal, or when both are same-width general
            // registers with a holding the method value and b the loaded value. Example: once the
            // state at binding is tagged for a load into RAX, Same(RCX, RAX) holds but Same(RCX,
            // RCX) does not.
            bool Same(Register a, Register b) => a == b && (Bit(a) == 0 || (state.Equal & Bit(a)) != 0) ||
                Bit(a) != 0 && Bit(b) != 0 && a.GetSize() == b.GetSize() && (state.Method & Bit(a)) != 0 && (state.Bound & Bit(b)) != 0;
            if (!seen.Add(state)) continue;
            if (--budget < 0 || state.At >= canonical.Length)
            {
                reason = "flow";
                return false;
            }
            // Where the load was removed, its destination starts holding the loaded value; it
            // leaves Equal, except that a load into RCX adds RCX to Equal instead.
            if (state.At == binding) state = new State(state.At, target == Register.RCX ? state.Equal | Bit(target) : state.Equal & ~Bit(target), state.Method, state.Bound | Bit(target));
            var expected = canonical[state.At];
            var actual = remaining[state.At];

            reason = "instruction";
            // Opcode, encoding length, prefixes, EVEX masking and rounding settings and memory
            // size must all agree; operand mismatches below also report "instruction".
            if (expected.Code != actual.Code || expected.OpCount != actual.OpCount || expected.CodeSize != actual.CodeSize ||
                expected.HasLockPrefix != actual.HasLockPrefix || expected.HasRepPrefix != actual.HasRepPrefix ||
                expected.HasRepnePrefix != actual.HasRepnePrefix || expected.SegmentPrefix != actual.SegmentPrefix ||
                expected.OpMask != actual.OpMask || expected.ZeroingMasking != actual.ZeroingMasking ||
                expected.RoundingControl != actual.RoundingControl || expected.SuppressAllExceptions != actual.SuppressAllExceptions ||
                expected.IsBroadcast != actual.IsBroadcast || expected.MemorySize != actual.MemorySize)
            {
                return false;
            }

            var expectedInfo = canonicalInfo.GetInfo(expected);
            var actualInfo = specializedInfo.GetInfo(actual);
            var expectedReads = new HashSet<Register>();
            var actualReads = new HashSet<Register>();
            // Shared index of an internal branch target, used below to pick the successor.
            int? targetCopy = null;

            for (int operand = 0; operand < expected.OpCount; operand++)
            {
                if (expected.GetOpKind(operand) != actual.GetOpKind(operand)) return false;
                var access = expectedInfo.GetOpAccess(operand);
                if (access != actualInfo.GetOpAccess(operand)) return false;

                switch (expected.GetOpKind(operand))
                {
                    case OpKind.Register:
                        var x = expected.GetOpRegister(operand);
                        var y = actual.GetOpRegister(operand);
                        // A written register must be identical on both sides, while a read one
                        // only needs Same; a read-write operand must pass both. Explicit reads are
                        // recorded so the implicit-input checks skip them.
                        if (Writes(access) && x != y || Reads(access) && !Same(x, y)) return false;
                        if (Reads(access))
                        {
                            expectedReads.Add(x.GetFullRegister());
                            actualReads.Add(y.GetFullRegister());
                        }
                        break;
                    case OpKind.Memory:
                        if (expected.IsIPRelativeMemoryOperand != actual.IsIPRelativeMemoryOperand ||
                            expected.MemoryIndexScale != actual.MemoryIndexScale || expected.MemorySegment != actual.MemorySegment)
                            return false;
                        // RIP-relative operands are compared by absolute target address, so the
                        // same global reached from different instruction addresses still matches;
                        // otherwise displacement and base must agree under Same.
                        if (expected.IsIPRelativeMemoryOperand)
                        {
                            if (expected.IPRelativeMemoryAddress != actual.IPRelativeMemoryAddress)
                                return false;
                        }
                        else if (expected.MemoryDisplacement64 != actual.MemoryDisplacement64 || !Same(expected.MemoryBase, actual.MemoryBase))
                            return false;
                        if (!Same(expected.MemoryIndex, actual.MemoryIndex))
                            return false;
                        expectedReads.Add(expected.MemoryBase.GetFullRegister());
                        expectedReads.Add(expected.MemoryIndex.GetFullRegister());
                        actualReads.Add(actual.MemoryBase.GetFullRegister());
                        actualReads.Add(actual.MemoryIndex.GetFullRegister());
                        break;
                    case OpKind.NearBranch64:
                        // A target is internal when it is the address of an instruction in its own
                        // sequence. Internal targets must share an index and may not be calls;
                        // external ones must share the absolute address.
                        bool internalExpected = canonicalTargets.TryGetValue(expected.NearBranchTarget, out var t);
                        bool internalActual = specializedTargets.TryGetValue(actual.NearBranchTarget, out var u);
                        if (internalExpected != internalActual) return false;
                        if (internalExpected)
                        {
                            if (expected.FlowControl == FlowControl.Call || t != u) return false;
                            targetCopy = t;
                        }
                        else if (expected.NearBranchTarget != actual.NearBranchTarget)
                            return false;
                        break;
                    case OpKind.Immediate8:
                    case OpKind.Immediate16:
                    case OpKind.Immediate32:
                    case OpKind.Immediate64:
                    case OpKind.Immediate8to16:
                    case OpKind.Immediate8to32:
                    case OpKind.Immediate8to64:
                    case OpKind.Immediate32to64:
                        if (expected.GetImmediate(operand) != actual.GetImmediate(operand)) return false;
                        break;
                    default:
                        // Any other operand kind, such as a far branch, makes the pair
                        // unsupported.
                        return false;
                }
            }
            // Registers read only implicitly must satisfy Same(r, r): untracked, in Equal, or in
            // both Method and Bound.
            reason = "implicit-input";
            foreach (var used in expectedInfo.GetUsedRegisters())
                if (Reads(used.Access) && !expectedReads.Contains(used.Register.GetFullRegister()) && !Same(used.Register, used.Register))
                    return false;
            foreach (var used in actualInfo.GetUsedRegisters())
                if (Reads(used.Access) && !actualReads.Contains(used.Register.GetFullRegister()) && !Same(used.Register, used.Register))
                    return false;

            // The checks below still consult state for the masks as they stood before this
            // instruction.
            uint equal = state.Equal, method = state.Method, bound = state.Bound;

            // A 64-bit register-to-register mov passes on a tracked value: copMov catches
            // canonical moves from a Method register and lopMov specialized moves from a Bound
            // register, so the destination is re-tagged after the writes below clear it.
            bool copMov = expected.Mnemonic == Mnemonic.Mov && expected.OpCount == 2 &&
                expected.Op0Kind == OpKind.Register && expected.Op1Kind == OpKind.Register &&
                expected.Op0Register.GetSize() == 8 && expected.Op1Register.GetSize() == 8 && (method & Bit(expected.Op1Register)) != 0;
            bool lopMov = actual.Mnemonic == Mnemonic.Mov && actual.OpCount == 2 &&
                actual.Op0Kind == OpKind.Register && actual.Op1Kind == OpKind.Register &&
                actual.Op0Register.GetSize() == 8 && actual.Op1Register.GetSize() == 8 && (bound & Bit(actual.Op1Register)) != 0;

            foreach (var used in expectedInfo.GetUsedRegisters())
            {
                if (!Writes(used.Access)) continue;
                var register = Bit(used.Register);
                if (register == 0) continue;
                // Writes narrower than 32 bits keep the upper bits and conditional writes may keep
                // the old value, so either is allowed only on an already matching register; 32-bit
                // writes zero-extend and count as full. Example: writing AL while RAX is outside
                // Equal fails with "partial-write".
                bool partial = used.Register.GetSize() < 4 || used.Access is OpAccess.CondWrite or OpAccess.ReadCondWrite;
                if (partial && (state.Equal & register) == 0)
                {
                    reason = "partial-write";
                    return false;
                }
                // Equal is updated from canonical's writes alone; explicit written operands were
                // already required to be identical on both sides.
                equal |= register;
                method &= ~register;
            }

            // Any register specialized writes, explicitly or implicitly, stops holding the loaded
            // value.
            foreach (var used in actualInfo.GetUsedRegisters())
                if (Writes(used.Access)) bound &= ~Bit(used.Register);

            // Re-tags mov destinations after the clearing above, so canonical mov rdx, rcx with
            // RCX holding the method value leaves RDX holding it too.
            if (copMov) method |= Bit(expected.Op0Register);
            if (lopMov) bound |= Bit(actual.Op0Register);

            var successor = new State(state.At + 1, equal, method, bound);

            switch (expected.FlowControl)
            {
                case FlowControl.Next:
                    pending.Push(successor);
                    break;
                case FlowControl.ConditionalBranch:
                    // A conditional branch must stay inside the sequence; both fall-through and
                    // taken paths are explored.
                    if (!targetCopy.HasValue)
                    {
                        reason = "external-conditional";
                        return false;
                    }
                    pending.Push(successor);
                    pending.Push(successor with { At = targetCopy.Value });
                    break;
                // An internal jump continues only at its target; an external jump reaches the
                // default case and fails with "transfer".
                case FlowControl.UnconditionalBranch when targetCopy.HasValue:
                    pending.Push(successor with { At = targetCopy.Value });
                    break;
                case FlowControl.Call:
                    // Calls must be direct, and every general register must match before the call,
                    // judged on the incoming state.
                    if (expected.Op0Kind != OpKind.NearBranch64 || !state.Equal.Equals(All))
                    {
                        reason = "call-state";
                        return false;
                    }
                    // After a call no register counts as holding the method or loaded value, while
                    // Equal carries over.
                    pending.Push(successor with { Method = 0, Bound = 0 });
                    break;
                case FlowControl.Return:
                    // On return every general register except RCX, RDX, R8, R9, R10 and R11 must
                    // match, including RAX and RSP; a path leaving RBX unmatched fails with
                    // "return-state".
                    uint allowedReturnClobbers = All & ~(Bit(Register.RCX) | Bit(Register.RDX) | Bit(Register.R8) | Bit(Register.R9) | Bit(Register.R10) | Bit(Register.R11));
                    if ((equal & allowedReturnClobbers) != allowedReturnClobbers)
                    {
                        reason = "return-state";
                        return false;
                    }
                    // A return ends only this path; the other pending states are still checked.
                    returned = true;
                    break;
                default:
                    reason = "transfer";
                    return false;
            }
        }
        // An empty reason marks success; draining the worklist without ever returning gives
        // "no-return".
        reason = returned ? "" : "no-return";
        return returned;
    }

    /// <summary>
    /// At is the shared instruction index; Equal, Method and Bound are bitmasks built by Bit, and
    /// the record struct's value equality lets seen detect repeated states.
    /// </summary>
    private readonly record struct State(int At, uint Equal, uint Method, uint Bound);
}
