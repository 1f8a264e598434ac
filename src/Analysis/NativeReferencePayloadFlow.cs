/*
 * Works out which incoming integer argument a small x64 function body returns unchanged in RAX,
 * using forward dataflow over its decoded instructions. Argument gives RCX, RDX, R8 and R9 the
 * argument indices 0 to 3 and marks RSP as the frame pointer. It then walks a worklist of
 * instruction indices, updating a State of register and stack-slot Values, and merges the states
 * where paths meet using Join. Memory writes are allowed only to tracked stack slots or to bounded
 * regions that imageRange accepts. Calls, stack-pointer changes and any other unhandled control
 * flow end the analysis with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static class NativeReferencePayloadFlow
{
    /// <summary>
    /// Counts conditional and read-modify-write accesses as writes, so anything that may change a
    /// location also invalidates what is known about it.
    /// </summary>
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Returns the argument index (0 for RCX up to 3 for R9) held in RAX at every reached retnq.
    /// Returns null when the body is rejected, the step budget runs out or the returns disagree.
    /// </summary>
    internal static int? Argument(IReadOnlyList<Instruction> body, Func<ulong, int, bool> imageRange)
    {
        // Branch targets are looked up by IP, so the body must be contiguous with unique IPs, 1 to
        // 256 instructions long and free of invalid or prefixed instructions.
        if (body.Count is < 1 or > 256
            || body.Any(n => n.IsInvalid || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None || n.OpMask != Register.None)
            || Enumerable.Range(1, body.Count - 1).Any(i => body[i - 1].NextIP != body[i].IP)
            || body.Select(n => n.IP).Distinct().Count() != body.Count)
            return null;
        var offsets = body.Select((n, i) => (n.IP, i)).ToDictionary(p => p.IP, p => p.i);
        Dictionary<int, State> states = [];
        Queue<int> work = new();
        InstructionInfoFactory factory = new();
        Value zero = new Value(0, 0, ulong.MaxValue), one = new Value(1, 0, ulong.MaxValue), two = new Value(2, 0, ulong.MaxValue), three = new Value(3, 0, ulong.MaxValue);
        // Argument registers start with their own index and an unbounded range, and RSP is marked
        // so that addresses derived from it can be recognised.
        var entry = new State(new()
        {
            [Register.RCX] = zero,
            [Register.RDX] = one,
            [Register.R8] = two,
            [Register.R9] = three,
            [Register.RSP] = new Value(-1, 0, ulong.MaxValue, FramePointer: true),
        }, []);
        states[0] = entry;
        work.Enqueue(0);
        var steps = 0;
        while (work.Count != 0)
        {
            // The step cap bounds the total work however often loops re-queue an instruction.
            if (++steps > 4096) return null;
            var at = work.Dequeue();
            var state = states[at];
            // Works on copies, so the state stored for this instruction stays unchanged for later
            // merges to compare against.
            var registers = new Dictionary<Register, Value>(state.Registers);
            var frame = new Dictionary<long, Value>(state.Frame);
            var n = body[at];
            // Values are keyed by full register, so a read of ECX finds the value tracked for RCX.
            Value? RegisterValue(Register register) => registers.GetValueOrDefault(register.GetFullRegister());
            // True for an RSP-relative operand lying wholly within RSP+8 to RSP+40; for an 8-byte
            // access the offset can be 8 to 32.
            bool FrameOperand(out long offset)
            {
                offset = (long)n.MemoryDisplacement64;
                return n.MemoryBase == Register.RSP
                    && n.MemoryIndex == Register.None
                    && offset >= 8
                    && offset <= 40 - n.MemorySize.GetSize();
            }
            // True when the operand addresses a bounded region that imageRange accepts: either a
            // RIP-relative address, or a base and optional index whose values are known
            // non-argument ranges.
            bool ReadsFrame()
            {
                var size = n.MemorySize.GetSize();
                if (size <= 0)
                    return false;
                if (n.IsIPRelativeMemoryOperand)
                    return imageRange(n.IPRelativeMemoryAddress, size);
                var baseValue = RegisterValue(n.MemoryBase);
                // Argument values and unknown values keep High at ulong.MaxValue, so they fail
                // this check.
                if (baseValue is not { Argument: -1, High: not ulong.MaxValue })
                    return false;
                var index = n.MemoryIndex == Register.None ? new Value(-1, 0, 0) : RegisterValue(n.MemoryIndex);
                if (index is not { Argument: -1, High: not ulong.MaxValue })
                    return false;
                var displacement = (long)n.MemoryDisplacement64;
                // Rejects negative displacements and any combination whose highest address would
                // overflow.
                if (displacement < 0
                    || (ulong)displacement > ulong.MaxValue - baseValue.High
                    || index.High > (ulong)((long)(ulong.MaxValue - baseValue.High) - displacement) / (ulong)n.MemoryIndexScale)
                    return false;
                // Example: a base in [0x1000, 0x1010] with no index (taken as exactly zero),
                // displacement 8 and size 8 gives low 0x1008, high 0x1018, and a length of 0x18
                // for imageRange.
                var low = baseValue.Low + index.Low * (ulong)n.MemoryIndexScale + (ulong)displacement;
                var high = baseValue.High + index.High * (ulong)n.MemoryIndexScale + (ulong)displacement;
                return high >= low
                    && high - low <= int.MaxValue - (ulong)size
                    && imageRange(low, checked((int)(high - low) + size));
            }
            var info = factory.GetInfo(n);
            foreach (var memory in info.GetUsedMemory())
            {
                if (Writes(memory.Access))
                {
                    // First drops every recorded 8-byte slot the write overlaps; a 4-byte write at
                    // offset 12 removes the slots at 8 and 12.
                    if (FrameOperand(out var offset))
                    {
                        var width = n.MemorySize.GetSize();
                        foreach (var key in frame.Keys.Where(k => k < offset + width && offset < k + 8).ToArray())
                            frame.Remove(key);
                        // Only an 8-byte mov from a 64-bit register records what the slot now
                        // holds, so an argument spilled here can be reloaded later.
                        if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Memory && n.Op1Kind == OpKind.Register && width == 8 && n.Op1Register.IsGPR64())
                            if (RegisterValue(n.Op1Register) is { } provenance)
                                frame[offset] = provenance;
                    }
                    else
                    {
                        // Any other write is allowed only into an imageRange region, and only when
                        // no register operand holds a stack-derived address.
                        if (ReadsFrame() && !Enumerable.Range(0, n.OpCount).Any(p => n.GetOpKind(p) == OpKind.Register && RegisterValue(n.GetOpRegister(p))?.FramePointer == true))
                            continue;
                        return null;
                    }
                }
            }
            // Stored under the full register, so a 32-bit destination lands under its 64-bit key.
            var written = n.Op0Kind == OpKind.Register ? n.Op0Register.GetFullRegister() : Register.None;
            // gain is the destination's new value; if it stays null, the destination becomes
            // unknown. mov copies a register, turns an immediate into an exact range or reloads a
            // tracked slot. A RIP-relative lea gives an exact address. An RSP-based lea, or a
            // write that reads a stack-derived register, gives a frame pointer. A 32-bit and with
            // an immediate is bounded, so and eax, 0xFF gives [0, 255].
            Value? gain = null;
            if (n.Mnemonic == Mnemonic.Mov && n.OpCount == 2 && n.Op0Kind == OpKind.Register && n.Op0Register.IsGPR64())
            {
                if (n.Op1Kind == OpKind.Register && n.Op1Register.IsGPR64())
                    gain = RegisterValue(n.Op1Register);
                else if (n.Op1Kind is >= OpKind.Immediate8 and <= OpKind.Immediate32to64)
                    gain = new(-1, n.GetImmediate(1), n.GetImmediate(1));
                else if (n.Op1Kind == OpKind.Memory && n.MemorySize.GetSize() == 8 && FrameOperand(out var loadOffset))
                    gain = frame.GetValueOrDefault(loadOffset);
                else if (n.Op1Kind == OpKind.Memory)
                    gain = new(-1, 0, ulong.MaxValue);
            }
            else if (n.Mnemonic == Mnemonic.Lea && n.Op0Register.IsGPR64() && n.IsIPRelativeMemoryOperand)
                gain = new(-1, n.IPRelativeMemoryAddress, n.IPRelativeMemoryAddress);
            else if (n.Mnemonic == Mnemonic.Lea && n.Op0Register.IsGPR64() && n.MemoryBase == Register.RSP)
                gain = new(-1, 0, ulong.MaxValue, FramePointer: true);
            else if (n.Mnemonic == Mnemonic.And && n.Op1Kind is >= OpKind.Immediate8 and <= OpKind.Immediate32to64 && n.Op0Register.IsGPR32())
                gain = new(-1, 0, (uint)n.GetImmediate(1), RegisterValue(n.Op0Register)?.FramePointer == true);
            else if (n is { Mnemonic: Mnemonic.Btc or Mnemonic.Btr or Mnemonic.Bts } && n.Op0Register.IsGPR64() && n.Op1Kind == OpKind.Register && RegisterValue(n.Op1Register) is { Argument: -1 } raw
              && raw.High < (ulong)(n.Op0Register.GetSize() * 8))
                gain = RegisterValue(n.Op0Register) is { FramePointer: true } ? new(-1, 0, ulong.MaxValue, FramePointer: true) : new(-1, 0, ulong.MaxValue);
            else if (written != Register.None && info.GetUsedRegisters().Any(r => r.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite && RegisterValue(r.Register)?.FramePointer == true))
                gain = new(-1, 0, ulong.MaxValue, FramePointer: true);
            // push, pop, sub rsp and the like would shift the slot offsets, so any RSP write other
            // than the return ends the analysis.
            if (n.Code != Code.Retnq && info.GetUsedRegisters().Any(r => Writes(r.Access) && r.Register.GetFullRegister() == Register.RSP))
                return null;
            // Registers must be cleared before gain is stored, or the value just computed would be
            // erased. This also drops registers written implicitly.
            foreach (var register in info.GetUsedRegisters())
                if (Writes(register.Access))
                    registers.Remove(register.Register.GetFullRegister());
            if (gain is not null)
                registers[written] = gain;
            // A return has no successors; its stored state is used only by the final check.
            if (n.Code != Code.Retnq)
            {
                // Calls, indirect jumps and interrupts are not modelled.
                if (n.FlowControl is not (FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch or FlowControl.Next))
                    return null;
                List<int> roots = [];
                if (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                {
                    if (n.Op0Kind != OpKind.NearBranch64 || !offsets.TryGetValue(n.NearBranchTarget, out var target))
                        return null;
                    roots.Add(target);
                }
                if (n.FlowControl != FlowControl.UnconditionalBranch)
                {
                    // Falling through past the last instruction would leave the body.
                    if (at + 1 == body.Count)
                        return null;
                    roots.Add(at + 1);
                }
                foreach (var root in roots)
                {
                    // Copies again, because the first arrival at a successor stores these
                    // dictionaries directly.
                    if (Merge(root, new(new(registers), new(frame))))
                        work.Enqueue(root);
                    // Joins the incoming state into the stored one in place, so a successor is
                    // re-queued only when what it knows on entry has widened.
                    bool Merge(int at, State next)
                    {
                        if (!states.TryGetValue(at, out var previous))
                        {
                            states[at] = next;
                            return true;
                        }
                        var changed = false;
                        Intersect(previous.Registers, next.Registers);
                        Intersect(previous.Frame, next.Frame);
                        return changed;
                        void Intersect<TKey>(Dictionary<TKey, Value> a, Dictionary<TKey, Value> b)
                        {
                            // Uses the union of keys, so a value known on only one path is joined
                            // with null and usually dropped.
                            foreach (var key in a.Keys.Union(b.Keys).ToArray())
                            {
                                var current = a.GetValueOrDefault(key);
                                var combined = Join(current, b.GetValueOrDefault(key));
                                if (combined != current)
                                {
                                    changed = true;
                                    if (combined == null)
                                        a.Remove(key);
                                    else
                                        a[key] = combined;
                                }
                            }
                        }
                    }
                }
            }
        }
        var returns = states.Where(p => body[p.Key].Code == Code.Retnq).Select(p => p.Value.Registers.GetValueOrDefault(Register.RAX)?.Argument ?? -1).ToArray();
        // Example: mov rax, rdx then retnq gives [1] and returns 1; two returns giving 0 and 2
        // return null.
        return returns.Length != 0 && returns[0] >= 0 && returns.All(r => r == returns[0]) ? returns[0] : null;
    }

    /// <summary>
    /// Equal values survive and stack-derived values stay frame pointers. Two non-argument ranges
    /// widen, so [4,4] and [8,8] give [4,8]. Every other mix becomes null.
    /// </summary>
    private static Value? Join(Value? a, Value? b)
    {
        if (a == b) return a;
        if (a?.FramePointer == true || b?.FramePointer == true) return new(-1, 0, ulong.MaxValue, true);
        if (a != null && b != null && a.Argument < 0 && b.Argument < 0) return new(-1, Math.Min(a.Low, b.Low), Math.Max(a.High, b.High));
        return null;
    }

    /// <summary>
    /// Argument is the untouched incoming argument index, or -1. Low and High bound a known
    /// unsigned value, and FramePointer marks addresses derived from RSP. Record equality drives
    /// Merge's change test.
    /// </summary>
    private sealed record Value(int Argument = -1, ulong Low = 0, ulong High = ulong.MaxValue, bool FramePointer = false)
    {
        public int Argument { get; init; } = Argument;
        public ulong Low { get; init; } = Low;
        public ulong High { get; init; } = High;
    }

    /// <summary>
    /// Registers are keyed by full register and slots by RSP offset; a missing key means unknown.
    /// </summary>
    private sealed record State(Dictionary<Register, Value> Registers, Dictionary<long, Value> Frame);
}
