/*
 * Finds a native body's indirect calls that are virtual dispatches on an object loaded from a
 * field of the receiver. It does this by a forward abstract interpretation over the instructions.
 * Rows are split at block leaders, and each leader keeps a Frame of known 64-bit register values,
 * entry-relative stack slots and the stack offset. Apply and Load carry values through each row,
 * and paths meeting at a leader are merged by Frame.Join, with the leader re-walked whenever a
 * fact drops. Dispatch judges each indirect call against the values then held.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils
{
    internal static partial class NativeManagedVirtualEntryProof
    {
        // Value kinds: the receiver argument, a reference loaded from one of its fields, that object's class, and the
        // method pointer and method of one vtable slot of that class. Origin is the load that produced the object.
        private const int ReceiverKind = 1, ObjectKind = 2, ClassKind = 3, CodeKind = 4, MethodKind = 5;

        /// <summary>
        /// The calls in <paramref name="body"/> (their addresses) that dispatch <c>call [klass + vtable + 16 * slot]</c>
        /// (or a register loaded from there) with RCX the field object whose class that is and RDX the slot's method,
        /// where the object was loaded from a field of the receiver (the argument in RDX, after the return buffer).
        /// <paramref name="field"/> names the field at an offset (or refuses it), <paramref name="slot"/> accepts a
        /// slot of a named field's type. Direct calls must reach <paramref name="entry"/> functions (which keep the
        /// callee-saved registers) or <paramref name="noReturn"/> ones (which end the path).
        /// </summary>
        internal static HashSet<ulong> Find(
            IReadOnlyList<Instruction> body,
            long vtableOffset,
            System.Func<long, int?> field,
            System.Func<int, int, bool> slot,
            System.Func<ulong, bool> entry,
            System.Func<ulong, bool> noReturn)
        {
            // Records, for each indirect-call address, whether its latest analysis proved a
            // dispatch; only calls still marked true are returned.
            var proven = new Dictionary<ulong, bool>();
            if (body.Count == 0)
                return new();
            var index = new Dictionary<ulong, int>();
            for (var i = 0; i < body.Count; i++)
                index.TryAdd(body[i].IP, i);
            // Block leaders are the entry, every branch target inside the body and each row after
            // a conditional branch; states are stored and joined only at these rows.
            var leaders = new HashSet<int> { 0 };
            for (var i = 0; i < body.Count; i++)
            {
                var row = body[i];
                if (row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch &&
                    row.Op0Kind == OpKind.NearBranch64 && index.TryGetValue(row.NearBranchTarget, out var target))
                    leaders.Add(target);
                if (row.FlowControl == FlowControl.ConditionalBranch)
                    leaders.Add(i + 1);
            }

            // Memoises the field callback, including its null refusals, so each offset is asked
            // once.
            var fields = new Dictionary<long, int?>();
            int? Field(long offset) => fields.TryGetValue(offset, out var known) ? known : fields[offset] = field(offset);

            // At entry only RDX is known, as the receiver; there are no slots and the stack offset
            // is zero.
            var states = new Dictionary<int, Frame>
            {
                [0] = new Frame(new Dictionary<Register, Value> { [Register.RDX] = new(ReceiverKind, 0, 0) }, new(), 0)
            };
            var work = new Stack<int>();
            work.Push(0);
            var factory = new InstructionInfoFactory();
            // Exhausting the budget, or running past the last row, abandons the whole proof and
            // returns no calls rather than a partial set.
            var budget = body.Count * 16 + 64;
            while (work.Count > 0)
            {
                var at = work.Pop();
                // Each popped leader is walked on a copy of its state, so the stored state remains
                // the join of the paths reaching it.
                var frame = states[at].Copy();
                while (true)
                {
                    if (--budget < 0 || at >= body.Count)
                        return new();
                    var row = body[at];
                    var next = Step(row, frame);
                    if (next == null)
                        break;
                    // A single fall-through to a non-leader continues in the same frame without
                    // storing a state.
                    if (next is [var only] && only == at + 1 && !leaders.Contains(only))
                    {
                        at = only;
                        continue;
                    }
                    // A new successor receives a copy of the frame. A known one is rejoined and
                    // revisited only when the join removed a fact, so each stored state can only
                    // shrink.
                    foreach (var successor in next)
                    {
                        if (!states.TryGetValue(successor, out var known))
                        {
                            states[successor] = frame.Copy();
                            work.Push(successor);
                        }
                        else if (known.Join(frame))
                            work.Push(successor);
                    }
                    break;
                }
            }
            return proven.Where(p => p.Value).Select(p => p.Key).ToHashSet();

            // The successors of one instruction, or null when the path ends (or is given up).
            int[]? Step(Instruction row, Frame frame)
            {
                // Returns, interrupts, exceptions and indirect jumps end the path. A branch whose
                // target is not a row of the body also ends the path, without failing the proof.
                switch (row.FlowControl)
                {
                    case FlowControl.Return or FlowControl.Interrupt or FlowControl.Exception or FlowControl.IndirectBranch:
                        return null;
                    case FlowControl.UnconditionalBranch:
                        return row.Op0Kind == OpKind.NearBranch64 && index.TryGetValue(row.NearBranchTarget, out var jump) ? [jump] : null;
                    case FlowControl.ConditionalBranch:
                        return row.Op0Kind == OpKind.NearBranch64 && index.TryGetValue(row.NearBranchTarget, out var taken)
                            && index.TryGetValue(row.NextIP, out var fallthrough) ? [taken, fallthrough] : null;
                    // A no-return call, or a direct call to a non-entry function, ends the path,
                    // so dispatches past it are never examined. After an accepted call the
                    // volatile registers are dropped, while frame slots survive.
                    case FlowControl.Call when row.Op0Kind == OpKind.NearBranch64:
                        if (noReturn(row.NearBranchTarget) || !entry(row.NearBranchTarget))
                            return null;
                        frame.Clobber();
                        return Successor(row);
                    case FlowControl.IndirectCall:
                        // The dispatch is judged before the clobber because it reads RCX and RDX
                        // as set up for this call.
                        proven[row.IP] = Dispatch(row, frame);
                        frame.Clobber();
                        return Successor(row);
                    case FlowControl.Next:
                        return Apply(row, frame) ? Successor(row) : null;
                    default:
                        return null;
                }
            }

            int[]? Successor(Instruction row) => index.TryGetValue(row.NextIP, out var following) ? [following] : null;

            bool Dispatch(Instruction row, Frame frame)
            {
                // The call target comes from a register or from an 8-byte memory operand read
                // through Load, as in `call [rax+0x148]`.
                Value target;
                if (row.Op0Kind == OpKind.Register)
                    target = frame.Get(row.Op0Register);
                else if (row.Op0Kind == OpKind.Memory && row.MemorySize.GetSize() == 8)
                    target = Load(row, frame);
                else
                    return false;
                var receiver = frame.Get(Register.RCX);
                var method = frame.Get(Register.RDX);
                // All three values must come from the same field load (Origin) and the same field
                // (Type), and must name one slot that the slot callback accepts. With a vtable
                // offset of 0x128, `call [rax+0x148]` with RDX loaded from [rax+0x150] is slot 2
                // on both sides.
                return target.Kind == CodeKind && method.Kind == MethodKind && receiver.Kind == ObjectKind &&
                       target.Type == receiver.Type && method.Type == receiver.Type &&
                       target.Origin == receiver.Origin && method.Origin == receiver.Origin &&
                       target.Slot == method.Slot && target.Slot >= 0 && slot(receiver.Type, target.Slot);
            }

            // A pointer-sized load: a receiver field, an object's class, a vtable entry, or a frame slot.
            Value Load(Instruction row, Frame frame)
            {
                // Indexed, segment-prefixed or narrower loads yield the unknown value, whose Kind
                // is 0.
                if (row.MemoryIndex != Register.None || row.SegmentPrefix != Register.None || row.MemorySize.GetSize() != 8)
                    return default;
                var displacement = (long)row.MemoryDisplacement64;
                // A stack load reads the slot at the entry-relative address, which is the current
                // offset plus the displacement.
                if (row.MemoryBase == Register.RSP)
                    return frame.Slots.GetValueOrDefault(frame.Stack + displacement);
                var owner = frame.Get(row.MemoryBase);
                switch (owner.Kind)
                {
                    // A field load from the receiver becomes an object tagged with the field id
                    // and this load's address, so two loads of the same field stay distinct.
                    case ReceiverKind when Field(displacement) is { } id:
                        return new(ObjectKind, id, row.IP);
                    // The first qword of an object is read as its class, which keeps the object's
                    // field and origin.
                    case ObjectKind when displacement == 0:
                        return new(ClassKind, owner.Type, owner.Origin);
                    case ClassKind when displacement >= vtableOffset && (displacement - vtableOffset) % 8 == 0:
                    {
                        // Vtable entries are 16 bytes: a whole 16-byte step is the method pointer,
                        // and 8 past it is the method. With offset 0x128, displacement 0x148 is
                        // slot 2's pointer and 0x150 is slot 2's method.
                        var entrySlot = (displacement - vtableOffset) / 16;
                        return entrySlot > int.MaxValue ? default
                            : new((displacement - vtableOffset) % 16 == 0 ? CodeKind : MethodKind, owner.Type, owner.Origin, (int)entrySlot);
                    }
                    default:
                        return default;
                }
            }

            bool Apply(Instruction row, Frame frame)
            {
                switch (row.Mnemonic)
                {
                    // A push lowers the stack offset by 8 and saves a 64-bit register's value in
                    // the new slot; anything else pushed is saved as unknown.
                    case Mnemonic.Push:
                        frame.Stack -= 8;
                        frame.Slots[frame.Stack] = row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8
                            ? frame.Get(row.Op0Register) : default;
                        return true;
                    // A pop into a 64-bit register other than rsp restores that slot. Other pops
                    // fall to the generic case, where writing rsp ends the path.
                    case Mnemonic.Pop when row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8 && row.Op0Register != Register.RSP:
                        frame.Set(row.Op0Register, frame.Slots.GetValueOrDefault(frame.Stack));
                        frame.Stack += 8;
                        return true;
                    case Mnemonic.Add or Mnemonic.Sub when row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP:
                        // Only immediate stack adjustments are tracked; an adjustment by a
                        // register ends the path.
                        if (row.Op1Kind is not (OpKind.Immediate8to64 or OpKind.Immediate32to64))
                            return false;
                        frame.Stack += row.Mnemonic == Mnemonic.Add ? (long)row.GetImmediate(1) : -(long)row.GetImmediate(1);
                        return true;
                    // A 64-bit register move copies a register, loads through Load, or becomes
                    // unknown for an immediate. A move into rsp ends the path.
                    case Mnemonic.Mov when row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8:
                        frame.Set(row.Op0Register, row.Op1Kind switch
                        {
                            OpKind.Register => frame.Get(row.Op1Register),
                            OpKind.Memory => Load(row, frame),
                            _ => default,
                        });
                        return row.Op0Register != Register.RSP;
                    // A store to [rsp+d] first drops every slot it overlaps, then records a 64-bit
                    // register's value at exactly that offset.
                    case Mnemonic.Mov when row.Op0Kind == OpKind.Memory && row.MemoryBase == Register.RSP &&
                                           row.MemoryIndex == Register.None:
                    {
                        var offset = frame.Stack + (long)row.MemoryDisplacement64;
                        frame.Forget(offset, row.MemorySize.GetSize());
                        if (row.Op1Kind == OpKind.Register && row.Op1Register.GetSize() == 8)
                            frame.Slots[offset] = frame.Get(row.Op1Register);
                        return true;
                    }
                }

                // Any other row makes each register it writes unknown, ends the path if it writes
                // rsp, and forgets the slots under its rsp-based writes; writes through any other
                // base leave the slots as they are.
                var info = factory.GetInfo(row);
                foreach (var used in info.GetUsedRegisters())
                {
                    if (used.Access is not (OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                        continue;
                    if (used.Register.GetFullRegister() == Register.RSP)
                        return false;
                    frame.Set(used.Register, default);
                }
                foreach (var memory in info.GetUsedMemory())
                    if (memory.Base == Register.RSP &&
                        memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                        frame.Forget(frame.Stack + (long)memory.Displacement, memory.MemorySize.GetSize());
                return true;
            }
        }

        /// <summary>Register values, frame slots (keyed from the entry stack pointer) and the stack pointer's offset.</summary>
        private sealed class Frame(Dictionary<Register, Value> registers, Dictionary<long, Value> slots, long stack)
        {
            /// <summary>
            /// Registers holds only known 64-bit values, keyed by full register. Slots are keyed by
            /// offset from the entry rsp. Stack is the current rsp offset from entry, and it
            /// becomes negative after a push.
            /// </summary>
            internal Dictionary<Register, Value> Registers = registers;
            internal Dictionary<long, Value> Slots = slots;
            internal long Stack = stack;

            /// <summary>
            /// Copies both dictionaries so that changes made along one path stay out of the stored
            /// state.
            /// </summary>
            internal Frame Copy() => new(new(Registers), new(Slots), Stack);

            /// <summary>
            /// Sub-registers read as unknown, so a value in eax never counts as rax's.
            /// </summary>
            internal Value Get(Register register) =>
                register.GetSize() == 8 ? Registers.GetValueOrDefault(register.GetFullRegister()) : default;

            internal void Set(Register register, Value value)
            {
                var full = register.GetFullRegister();
                // Storing unknown, or writing a sub-register, removes the full register's fact, so
                // `mov eax, 1` forgets rax.
                if (value.Kind != 0 && register.GetSize() == 8)
                    Registers[full] = value;
                else
                    Registers.Remove(full);
            }

            internal void Clobber()
            {
                // Only the Volatile registers are dropped, so values held in the remaining
                // registers survive a call.
                foreach (var register in Volatile)
                    Registers.Remove(register);
            }

            internal void Forget(long offset, int width)
            {
                // Removes each 8-byte slot that overlaps the written range, which counts as at
                // least one byte. A 4-byte write at -0x14 removes the slot at -0x18.
                foreach (var key in Slots.Keys.Where(k => k < offset + System.Math.Max(1, width) && offset < k + 8).ToArray())
                    Slots.Remove(key);
            }

            /// <summary>Keeps only the facts both frames agree on; a different stack offset keeps nothing.</summary>
            internal bool Join(Frame other)
            {
                // Only this frame's keys are checked, so the result keeps just the facts both
                // sides hold equally and never grows; the flag reports whether anything was
                // removed.
                var changed = false;
                if (Stack != other.Stack)
                {
                    changed = Registers.Count + Slots.Count != 0;
                    Registers.Clear();
                    Slots.Clear();
                    return changed;
                }
                foreach (var register in Registers.Keys.ToArray())
                    if (other.Registers.GetValueOrDefault(register) != Registers[register])
                    {
                        Registers.Remove(register);
                        changed = true;
                    }
                foreach (var offset in Slots.Keys.ToArray())
                    if (other.Slots.GetValueOrDefault(offset) != Slots[offset])
                    {
                        Slots.Remove(offset);
                        changed = true;
                    }
                return changed;
            }
        }
    }
}
