using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that one selected frame slot is reachable only through recognized frame spills/reloads.
/// Any local-address escape to memory, outgoing stack call arguments, or frame-to-frame movement rejects the candidate.
/// </summary>
internal static class NativeFrameLifetimeProof
{
    /// <summary>
    /// The four integer argument registers in Windows x64 calling-convention order, indexed by
    /// argument position when checking a call contract.
    /// </summary>
    private static readonly Register[] Args = [Register.RCX, Register.RDX, Register.R8, Register.R9];
    /// <summary>
    /// Registers a callee may clobber under that convention; after a certified receiver call they
    /// are poisoned rather than trusted.
    /// </summary>
    private static readonly Register[] Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// RegisterArguments is how many Args the callee reads, and only 0 to 4 pass. ReceiverFrame,
    /// when set, is an offset from the post-prologue stack pointer whose address must arrive in
    /// RCX. ReturnsReceiver binds RAX to that address after the call.
    /// </summary>
    internal sealed record CallContract(int RegisterArguments, long? ReceiverFrame, bool ReturnsReceiver);

    /// <summary>
    /// Addresses are instruction pointers into native, and frame is the slot's offset from the
    /// post-prologue stack pointer. The result is true with reason "accepted" only if the forward
    /// walk from entry to the mutator passes every check. Failures that assign no code keep the
    /// last one assigned.
    /// </summary>
    internal static bool Prove(IReadOnlyDictionary<ulong, Instruction> native, ulong firstCopy, ulong lastCopy,
        ulong mutator, long frame, int size, IReadOnlyCollection<ulong> entries, Func<Instruction, CallContract?> certifyCall, out string reason)
    {
        reason = "lifetime-range";
        // Sizes outside 1..128 bytes, or an anchor instruction missing from the map, fail with the
        // initial range code.
        if (size is <= 0 or > 128 || !native.ContainsKey(firstCopy) || !native.ContainsKey(lastCopy) || !native.ContainsKey(mutator))
            return false;
        var pred = new Dictionary<ulong, HashSet<ulong>>();
        foreach (var n in native.Values)
        {
            // An indirect jump has unknown targets, so no sound predecessor graph exists.
            if (n.FlowControl == FlowControl.IndirectBranch)
                return false;
            // Fall-through edges: returns and unconditional jumps have none, and calls are assumed
            // to resume at the next instruction.
            if (n.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall)
                Edge(n.NextIP);
            if (n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch)
            {
                // Only direct 64-bit near targets can be resolved; edges leaving native are
                // dropped by Edge.
                if (n.Op0Kind != OpKind.NearBranch64) return false;
                Edge(n.NearBranchTarget);
            }
            continue;

            void Edge(ulong target)
            {
                if (!native.ContainsKey(target)) return;
                if (!pred.TryGetValue(target, out var s)) pred[target] = s = [];
                s.Add(n.IP);
            }
        }

        // Walks predecessors to collect every instruction that can reach the mutator, including
        // the mutator itself; the forward pass ignores everything else.
        var before = new HashSet<ulong>();
        var pending = new Stack<ulong>();
        pending.Push(mutator);
        while (pending.TryPop(out var cur))
            if (before.Add(cur) && pred.TryGetValue(cur, out var ps))
                foreach (var p in ps) pending.Push(p);
        // A handler entry that reaches the mutator is a path the forward walk never starts from,
        // so it cannot be proven.
        if (entries.Any(before.Contains)) { reason = "lifetime-exception-entry"; return false; }
        // The lowest address is taken as the entry and must itself lead to the mutator.
        var entry = native.Keys.Min();
        if (!before.Contains(entry)) return false;
        var prologue = entry;
        // Sums the leading straight-line run, subtracting 8 for each register push and the
        // immediate for each sub rsp; push rbx then sub rsp,0x20 gives -40.
        long ps0 = 0;
        while (native.TryGetValue(prologue, out var p) && p.FlowControl == FlowControl.Next)
        {
            if (p.Mnemonic == Mnemonic.Push && p.Op0Kind == OpKind.Register)
                ps0 -= 8;
            else if (p.Mnemonic == Mnemonic.Sub && p.Op0Register == Register.RSP && p.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
                ps0 -= (long)p.GetImmediate(1);
            prologue = p.NextIP;
        }
        // Only instructions below shared have push and sub rsp modelled as stack adjustments.
        var shared = prologue;
        // Offsets are relative to RSP at entry; with ps0 = -40 and frame = 0x10 the slot starts at
        // -24.
        var frameBase = ps0 + frame;
        var work = new Queue<(ulong ip, State state)>();
        work.Enqueue((entry, new(0, [], [])));
        var seen = new Dictionary<ulong, State>();
        var factory = new InstructionInfoFactory();
        // Caps dequeued items so loops whose state keeps changing cannot run forever.
        var fuel = 8192;
        var swMutatorSeen = false;
        var swLastCopySeen = false;
        reason = "lifetime-flow";
        while (work.TryDequeue(out var item))
        {
            // Paths that can no longer reach the mutator are dropped, so nothing after the
            // mutation is checked.
            if (!before.Contains(item.ip)) continue;
            if (--fuel < 0 || !native.TryGetValue(item.ip, out var n)) return false;
            var state = item.state;
            // At a revisited instruction, a different stack depth or a differing spilled value
            // rejects. A register bound to two addresses becomes long.MinValue, which stays
            // tracked but cannot serve as a base.
            if (seen.TryGetValue(n.IP, out var old))
            {
                if (old.Stack != state.Stack) return false;
                foreach (var r in state.Registers.ToArray())
                    if (old.Registers.TryGetValue(r.Key, out var o) && o != r.Value) state.Registers[r.Key] = long.MinValue;
                foreach (var s in state.Slots)
                    if (old.Slots.TryGetValue(s.Key, out var o) && o != s.Value) return false;
                // An incoming state that adds nothing is already covered; otherwise the union of
                // both states is analysed again.
                if (state.Registers.All(p => old.Registers.TryGetValue(p.Key, out var o) && o == p.Value) &&
                    state.Slots.All(p => old.Slots.TryGetValue(p.Key, out var o) && o == p.Value)) continue;
                foreach (var r in old.Registers) state.Registers.TryAdd(r.Key, r.Value);
                foreach (var s in old.Slots) state.Slots.TryAdd(s.Key, s.Value);
            }
            seen[n.IP] = new(state.Stack, new(state.Registers), new(state.Slots));
            if (n.IsInvalid || n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None) return false;
            swMutatorSeen |= n.IP == mutator;
            swLastCopySeen |= n.IP == lastCopy;
            // Each successor gets its own dictionary copies, so branches never share mutable
            // state.
            void Select(ulong next) => work.Enqueue((next, new(state.Stack, new(state.Registers), new(state.Slots))));
            if (n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch)
            {
                Select(n.NearBranchTarget);
                if (n.FlowControl == FlowControl.ConditionalBranch) Select(n.NextIP);
                continue;
            }
            if (n.FlowControl == FlowControl.Call)
            {
                // An unknown direct call may return into the mutation, so require a certified
                // contract instead of letting its volatile effects erase the method state.
                var contract = n.Op0Kind == OpKind.NearBranch64 ? certifyCall(n) : null;
                // Indirect calls, uncertified calls and contracts claiming more than four register
                // arguments fail.
                if (contract is null || contract.RegisterArguments is < 0 or > 4) { reason = "lifetime-call-contract"; return false; }
                // An argument register holding a stack address escapes unless it is RCX holding
                // exactly the receiver address; without a receiver, ps0 plus null is null and
                // never matches.
                for (int i = 0; i < contract.RegisterArguments; i++)
                    if (state.Registers.TryGetValue(Args[i], out var v) && !(i == 0 && v == ps0 + contract.ReceiverFrame))
                    { reason = "lifetime-call-escape"; return false; }
                if (contract.ReceiverFrame is { } rf && (!state.Registers.TryGetValue(Register.RCX, out var rr) || rr != ps0 + rf)) return false;
                // Rejects a spill starting after Stack-16 and before Stack+32, which would overlap
                // the pushed return address or the 32-byte home area the callee may overwrite.
                if (state.Slots.Keys.Any(s => s < state.Stack + 32 && s + 8 > state.Stack - 8)) { reason = "lifetime-outgoing-spill"; return false; }
                // Volatile registers are poisoned and RAX is cleared, so with ReturnsReceiver RAX
                // can carry the receiver address onward.
                if (contract.ReceiverFrame is not null)
                {
                    foreach (var r in Volatile) state.Registers[r] = long.MinValue;
                    state.Registers.Remove(Register.RAX);
                    if (contract.ReturnsReceiver) state.Registers[Register.RAX] = ps0 + contract.ReceiverFrame.Value;
                }

                Select(n.NextIP);
                continue;
            }
            if (n.FlowControl != FlowControl.Next) return false;
            // A prologue push of a register holding a stack address would store it untracked.
            // Pushes after the prologue take the general path, where writing RSP rejects.
            if (n.Mnemonic == Mnemonic.Push && n.Op0Kind == OpKind.Register && n.IP < shared)
            {
                if (state.Registers.ContainsKey(n.Op0Register)) return false;
                state = state with { Stack = state.Stack - 8 };
                Select(n.NextIP);
            }
            else if (n.Mnemonic == Mnemonic.Sub && n.Op0Register == Register.RSP && n.IP < shared && n.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                state = state with { Stack = state.Stack - (long)n.GetImmediate(1) };
                Select(n.NextIP);
            }
            else if (n.Code is Code.Lea_r64_m && n.MemoryBase == Register.RSP && n.MemoryIndex == Register.None)
            {
                // Binds the destination to an entry-relative address; at Stack -40, lea
                // rcx,[rsp+0x20] gives -8.
                state.Registers[n.Op0Register] = state.Stack + (long)n.MemoryDisplacement64;
                Select(n.NextIP);
            }
            else if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register &&
                     n.Op0Register.GetSize() == 8 && n.Op1Register.GetSize() == 8)
            {
                // Copying RSP would create an untracked stack pointer.
                if (n.Op1Register == Register.RSP) { reason = "lifetime-stack-address"; return false; }
                // The destination takes the source's binding, or loses its own if the source holds
                // no address.
                var ins = state.Registers.TryGetValue(n.Op1Register, out var sp); state.Registers.Remove(n.Op0Register);
                if (ins) state.Registers[n.Op0Register] = sp; Select(n.NextIP);
            }
            else if (n.Mnemonic is Mnemonic.Xor or Mnemonic.Xorps && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register &&
                     n.Op0Register == n.Op1Register && n.Op0Register.GetSize() >= 4)
            {
                // Self-xor of 32 bits or more clears the whole register, so its binding is
                // dropped.
                state.Registers.Remove(n.Op0Register.GetFullRegister()); Select(n.NextIP);
            }
            else
            {
                var e = factory.GetInfo(ref n);
                var slotLoad = false;
                long? loaded = null;
                var addressReads = new HashSet<Register>();

                foreach (var m in e.GetUsedMemory())
                {
                    // A stack address used as an index cannot be bounded.
                    if (state.Registers.ContainsKey(m.Index)) { reason = "lifetime-derived-memory"; return false; }
                    var width = m.MemorySize.GetSize();
                    long offset;
                    if (state.Registers.TryGetValue(m.Base, out var b))
                    {
                        reason = "lifetime-derived-memory";
                        if (b == long.MinValue || m.Index != Register.None || m.Access != OpAccess.Read || width <= 0) return false;
                        try { offset = checked(b + unchecked((long)m.Displacement)); } catch (OverflowException) { return false; }
                        // The access must stay between the lowest prologue offset and entry RSP;
                        // with ps0 = -40 and width 8, offsets -40 to -8 pass.
                        if (offset < ps0 || offset > -width) return false;
                        addressReads.Add(m.Base);
                    }
                    else if (m.Base == Register.RSP && m.Index == Register.None) offset = state.Stack + (long)m.Displacement;
                    else continue;
                    if (width <= 0) return false;
                    var writes = m.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
                    // Writes touching any byte of the selected frame are allowed only from
                    // firstCopy to lastCopy inclusive.
                    if (writes && offset < frameBase + size && frameBase < offset + width)
                    {
                        if (n.IP < firstCopy || n.IP > lastCopy) { reason = "lifetime-frame-write"; return false; }
                    }

                    // Spill slots are 8 bytes wide; any slot sharing a byte with this access
                    // overlaps.
                    var overlapping = state.Slots.Keys.Where(slot => slot < offset + width && offset < slot + 8).ToArray();
                    if (!writes && overlapping.Length != 0)
                    {
                        // A spilled address may only be reloaded whole by mov r64,r/m64; the
                        // binding is applied after register writes are cleared.
                        if (overlapping.Length != 1 || offset != overlapping[0] || width != 8 || n.Code != Code.Mov_r64_rm64) return false;
                        loaded = state.Slots[offset];
                    }
                    if (writes)
                    {
                        foreach (var slot in overlapping) state.Slots.Remove(slot);
                        // Storing a tracked register records a spill and marks the read as not
                        // escaping; a spill into the selected frame itself rejects.
                        if (n.Code == Code.Mov_rm64_r64 && state.Registers.TryGetValue(n.Op1Register, out var reg))
                        {
                            if (offset < frameBase + size && frameBase < offset + width) return false;
                            state.Slots[offset] = reg;
                            slotLoad = true;
                        }
                    }
                }
                // Registers read as explicit operands, not just as address components.
                var dataReads = Enumerable.Range(0, n.OpCount).Where(op => n.GetOpKind(op) == OpKind.Register &&
                        e.GetOpAccess(op) is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadCondWrite or OpAccess.ReadWrite)
                    .Select(op => n.GetOpRegister(op).GetFullRegister()).ToHashSet();
                // Outside cmp, test and recorded spills, reading a tracked register rejects unless
                // it only forms an accepted memory address.
                if (!slotLoad && n.Mnemonic is not (Mnemonic.Cmp or Mnemonic.Test) && e.GetUsedRegisters().Any(r =>
                        state.Registers.ContainsKey(r.Register.GetFullRegister()) &&
                        r.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadCondWrite or OpAccess.ReadWrite &&
                        (!addressReads.Contains(r.Register.GetFullRegister()) || dataReads.Contains(r.Register.GetFullRegister())))) { reason = "lifetime-address-use"; return false; }
                // A write to RSP rejects. A tracked register may only be overwritten in full with
                // 32 bits or more, since narrower writes keep upper bits.
                foreach (var r in e.GetUsedRegisters().Where(r => r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                {
                    if (r.Register.GetFullRegister() == Register.RSP) return false;
                    if (state.Registers.ContainsKey(r.Register.GetFullRegister()) &&
                        (r.Register.GetSize() < 4 || r.Access != OpAccess.Write)) return false;
                    state.Registers.Remove(r.Register.GetFullRegister());
                }
                if (loaded is { } v) state.Registers[n.Op0Register] = v;
                Select(n.NextIP);
            }
        }
        // Acceptance also needs the walk to have visited both the mutator and lastCopy; firstCopy
        // need not be visited.
        reason = swMutatorSeen && swLastCopySeen ? "accepted" : "lifetime-endpoints";
        return swMutatorSeen && swLastCopySeen;
    }

    /// <summary>
    /// Stack is the current RSP offset from entry, Registers maps registers to the stack addresses
    /// they hold, and Slots maps spill offsets to stored addresses.
    /// </summary>
    private sealed record State(long Stack, Dictionary<Register, long> Registers, Dictionary<long, long> Slots);
}
