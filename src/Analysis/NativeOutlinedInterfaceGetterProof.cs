/*
 * Symbolically executes a small subset of x64 instructions to recognise how native code walks an
 * object's interface table and then loads a vtable slot. Each register and pointer-sized stack
 * slot holds a Value, which is a constant plus a linear sum of symbolic atoms. Loads are
 * classified by the shape of their address: an argument's first word becomes its class, fixed
 * class offsets give a table and its 16-bit count, a scaled index into the table gives an entry's
 * interface and offset, and the class plus a scaled entry offset gives a vtable slot. State
 * carries registers, their known widths, stack slots and the last comparison. Scope holds the
 * layout offsets and the invariant and match states that its register checks compare, and
 * TransferInstruction updates a State for one instruction or returns false when it cannot model
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeOutlinedInterfaceGetterProof
{
    internal sealed record Contract(int ReceiverArgument, ulong InterfaceGlobal, int Slot);

    /// <summary>
    /// Symbolic atom kinds. Evaluate derives most of them from address shapes: Class is the pointer
    /// at offset 0 of an Argument, Count and Table come from fixed offsets into a Class,
    /// EntryInterface and EntryOffset come from a Table indexed by Index, and Pointer or MethodInfo
    /// come from a Class plus a scaled EntryOffset. Original stands for a register that no
    /// instruction has written.
    /// </summary>
    private enum Kind
    {
        Argument,
        Original,
        Stack,
        Class,
        Count,
        Table,
        Index,
        Interface,
        EntryInterface,
        EntryOffset,
        Pointer,
        MethodInfo
    }

    /// <summary>
    /// One symbolic unknown. Id separates atoms of the same kind, for example an argument index, a
    /// register number, a global address, or a packed argument and slot pair.
    /// </summary>
    private readonly record struct Atom(Kind Kind, long Id = 0);

    /// <summary>
    /// Linear expression Constant + sum of coefficient × atom. The methods shown build new
    /// instances instead of mutating Terms, which is why State.Clone can share Values between
    /// states.
    /// </summary>
    private sealed class Value (long constant = 0, Dictionary<Atom, long>? terms = null)
    {
        internal readonly long Constant = constant;
        internal readonly Dictionary<Atom, long> Terms = terms ?? [];

        internal static Value Of(Kind kind, long id = 0) => new(terms: new() { [new(kind, id)] = 1 });
        /// <summary>
        /// Returns this + other × scale and drops any atom whose coefficient cancels to zero, so
        /// Same and the Terms.Count checks see one canonical form. Example: Table + 16·Index plus
        /// Index with scale −16 leaves just Table.
        /// </summary>
        internal Value Add(Value other, long scale = 1)
        {
            var terms = new Dictionary<Atom, long>(Terms);
            foreach (var pair in other.Terms)
            {
                var coefficient = terms.GetValueOrDefault(pair.Key) + (pair.Value * scale);
                if (coefficient == 0)
                    terms.Remove(pair.Key);
                else
                    terms[pair.Key] = coefficient;
            }

            return new(Constant + other.Constant * scale, terms);
        }

        /// <summary>
        /// Used for shl by a constant: scaling by 16 turns Index into 16·Index.
        /// </summary>
        internal Value Scale(long scale) => new(Constant * scale,
            Terms.ToDictionary(p => p.Key, p => p.Value * scale));
        internal bool Is(long constant) => Terms.Count == 0 && Constant == constant;
        /// <summary>
        /// Matches exactly one atom of the given kind with coefficient 1 and no constant. id is
        /// filled from the lone atom even when the kind differs, so callers must check the return
        /// value before using it.
        /// </summary>
        internal bool Single(Kind kind, out long id)
        {
            id = 0;
            if (Constant != 0 || Terms.Count != 1)
                return false;
            var pair = Terms.Single();
            id = pair.Key.Id;
            return pair.Key.Kind == kind && pair.Value == 1;
        }
        /// <summary>
        /// Structural equality: the same constant and the same coefficient for each atom. The count
        /// comparison stops a superset of terms from matching.
        /// </summary>
        internal bool Same(Value other) => Constant == other.Constant && Terms.Count == other.Terms.Count
                                                                      && Terms.All(p => other.Terms.TryGetValue(p.Key, out var v)
                                                                                        && v == p.Value);
        /// <summary>
        /// An absent atom reads as coefficient 0, so asking for coefficient 0 succeeds when the
        /// atom is missing.
        /// </summary>
        internal bool Has(Kind kind, long id, long coefficient)
            => Terms.GetValueOrDefault(new(kind, id)) == coefficient;
        internal bool FitsScalar(int bytes)
        {
            // An atom is allowed only if it is Count or Index at 2 bytes or more, or EntryOffset
            // at 4 bytes or more. Any other atom fails at every width, because no range is assumed
            // for it.
            if (Terms.Keys.Any(atom => (atom.Kind is not (Kind.Count or Kind.Index) || bytes < 2)
                                       && (atom.Kind != Kind.EntryOffset || bytes < 4)))
                return false;
            if (bytes == 8)
                return true;
            // Bounds are summed in decimal so that coefficient × 0xffff cannot overflow. Each atom
            // is taken as 0..0xffff, and Index as 0..0xfffe. At 2 bytes, Count spans 0..0xffff and
            // fits, Count + 1 reaches 0x10000 and fails, Index + 1 tops out at 0xffff and fits,
            // and Count − 1 can reach −1 and fails the minimum test.
            decimal minimum = Constant, maximum = Constant;
            foreach (var term in Terms)
            {
                var termMaximum = term.Key.Kind == Kind.Index ? 0xfffe : 0xffff;
                if (term.Value >= 0)
                    maximum += (decimal)term.Value * termMaximum;
                else
                    minimum += (decimal)term.Value * termMaximum;
            }
            return minimum >= 0 && maximum < (1UL << (bytes * 8));
        }
    }

    /// <summary>
    /// State at one program point: symbolic register contents keyed by full register, how many low
    /// bytes of each are known (8 means the whole register), pointer-sized stack slots keyed by
    /// offset from the Stack atom, and the operands of the latest cmp whose flags are still live.
    /// </summary>
    private sealed class State
    {
        internal readonly Dictionary<Register, Value> Registers = [];
        internal readonly Dictionary<Register, int> Widths = [];
        internal readonly Dictionary<long, Value> Stack = [];
        internal (Value Left, Value Right)? Comparison;
        /// <summary>
        /// Copies the three dictionaries so that states can diverge, while sharing the Value
        /// objects themselves.
        /// </summary>
        internal State Clone()
        {
            var result = new State { Comparison = Comparison };
            foreach (var item in Registers)
                result.Registers.Add(item.Key, item.Value);
            foreach (var item in Widths)
                result.Widths.Add(item.Key, item.Value);
            foreach (var item in Stack)
                result.Stack.Add(item.Key, item.Value);
            return result;
        }
        /// <summary>
        /// An unwritten register reads as an Original atom keyed by its full register, so untouched
        /// registers compare equal across states.
        /// </summary>
        internal Value Get(Register register)
            => Registers.TryGetValue(register.GetFullRegister(), out var value)
                ? value
                : Value.Of(Kind.Original, (int)register.GetFullRegister());
        /// <summary>
        /// A register that has never been written counts as fully known (8 bytes).
        /// </summary>
        internal int Width(Register register)
            => Widths.GetValueOrDefault(register.GetFullRegister(), 8);
        internal void Set(Register register, Value value)
        {
            var full = register.GetFullRegister();
            var size = register.GetSize();
            // Writes of 4 or 8 bytes leave the whole register known, because x64 zero-extends
            // 32-bit writes. A 1- or 2-byte write keeps the upper bytes. The full width therefore
            // stays known only if the register was fully known and its old value, read before the
            // update below, fits in the written size, which means its upper bytes were zero.
            // Otherwise only size bytes are known.
            Widths[full] = (size >= 4 || (Width(full) == 8 && Get(full).FitsScalar(size))) ? 8 : size;
            Registers[full] = value;
        }
    }

    /// <summary>
    /// Covers instructions that failed to decode or carry a lock, rep, repne or segment prefix,
    /// none of which the transfer functions model.
    /// </summary>
    private static bool IsUnsupported(Instruction row)
        => row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix
           || row.SegmentPrefix != Register.None;

    /// <summary>
    /// A conditional branch whose target is at or before its own address, which is the back edge of
    /// a loop.
    /// </summary>
    private static bool IsBackwardBranch(Instruction row)
        => row.FlowControl == FlowControl.ConditionalBranch && row.NearBranchTarget <= row.IP;

    private static bool IsWordIncrement(Instruction row)
        => row.Mnemonic == Mnemonic.Inc && row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 2;

    /// <summary>
    /// Context shared by the evaluation helpers: the instruction list, the layout offsets and
    /// pointer size used to classify loads, the receiver argument, the counter register, and the
    /// invariant and optional match states that register checks compare with the working state.
    /// </summary>
    private sealed class Scope
    {
        internal IReadOnlyList<Instruction> code = null!;
        internal State? match;
        internal State invariant = null!;
        internal Register counter;
        internal State state = null!;
        internal long receiver;
        internal int pointerSize;
        internal Func<ulong, bool> isNonvariantInterface = null!;
        internal HashSet<long> objectReads = null!;
        internal long countOffset;
        internal long tableOffset;
        internal Register[] arguments = null!;
        internal long vtableOffset;

        /// <summary>
        /// True when the instruction at index does not fall straight through to row.
        /// </summary>
        internal bool IsGap(Instruction row, int index) => code[index].NextIP != row.IP;

        internal bool KeepsInvariant(Register register)
            => match != null && match.Get(register).Same(invariant.Get(register))
                             && match.Width(register) == invariant.Width(register);

        /// <summary>
        /// The counter register is exempt. Any other register whose value or known width in the
        /// working state differs from the invariant state counts as changed.
        /// </summary>
        internal bool ChangesRegister(Register register)
            => register != counter && (!state.Get(register).Same(invariant.Get(register))
                                       || state.Width(register) != invariant.Width(register));

        internal bool IsOtherArgument(long argument) => argument != receiver;

        /// <summary>
        /// Converts operand number operand of row into a Value, or returns null when it cannot be
        /// expressed.
        /// </summary>
        internal Value? Evaluate(State current, Instruction row, int operand)
        {
            if (row.GetOpKind(operand) == OpKind.Register)
            {
                var register = row.GetOpRegister(operand);
                var value = current.Get(register);
                // A register read is rejected when fewer bytes are known than are read, or when a
                // narrow read could truncate the value.
                return current.Width(register) < register.GetSize()
                    || (register.GetSize() != 8 && !value.FitsScalar(register.GetSize()))
                    ? null
                    : value;
            }
            if (row.GetOpKind(operand) is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32
                or OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64
                or OpKind.Immediate32to64)
                return new((long)row.GetImmediate(operand));
            if (row.GetOpKind(operand) != OpKind.Memory)
                return null;
            // A RIP-relative load is accepted only as a pointer-sized read of a global that
            // isNonvariantInterface approves. The result is the global's address as an Interface
            // atom, not its contents.
            if (row.IsIPRelativeMemoryOperand)
                return row.MemorySize.GetSize() == pointerSize && isNonvariantInterface(row.IPRelativeMemoryAddress)
                    ? Value.Of(Kind.Interface, (long)row.IPRelativeMemoryAddress)
                    : null;
            if (EvaluateAddress(current, row) is not { } address)
                return null;
            var bytes = row.MemorySize.GetSize();

            // A single atom with coefficient 1 classifies the load. A pointer-sized stack read
            // returns the stored slot, or null if nothing was stored there.
            if (address.Terms.Count == 1)
            {
                var term = address.Terms.Single();
                if (term.Value != 1)
                    return null;
                if (term.Key.Kind == Kind.Stack && bytes == pointerSize)
                    return current.Stack.GetValueOrDefault(address.Constant);
                // A pointer read at offset 0 of an argument gives its Class and records the
                // argument in objectReads.
                if (term.Key.Kind == Kind.Argument && address.Constant == 0 && bytes == pointerSize)
                {
                    objectReads.Add(term.Key.Id);
                    return Value.Of(Kind.Class, term.Key.Id);
                }
                if (term.Key.Kind == Kind.Class && address.Constant == countOffset && bytes == 2)
                    return Value.Of(Kind.Count, term.Key.Id);
                if (term.Key.Kind == Kind.Class && address.Constant == tableOffset && bytes == pointerSize)
                    return Value.Of(Kind.Table, term.Key.Id);
            }

            // Two-atom addresses are tried against each argument index. Table + Index ×
            // 2·pointerSize is a table entry: offset 0 read as a pointer gives its interface, and
            // offset pointerSize read as 4 bytes gives its offset.
            foreach (var argument in Enumerable.Range(0, arguments.Length))
            {
                if (address.Terms.Count == 2
                    && address.Has(Kind.Table, argument, 1)
                    && address.Has(Kind.Index, 0, pointerSize * 2))
                {
                    if (address.Constant == 0 && bytes == pointerSize)
                        return Value.Of(Kind.EntryInterface, argument);
                    if (address.Constant == pointerSize && bytes == 4)
                        return Value.Of(Kind.EntryOffset, argument);
                }
                // Class + EntryOffset × 2·pointerSize + constant addresses a two-pointer slot past
                // vtableOffset. With pointerSize 8 and vtableOffset 0x100, constant 0x118 gives
                // relative 24, index 1 and remainder 8, so the result is a MethodInfo with id
                // (argument << 32) | 1, while 0x110 gives that slot's Pointer. A negative offset,
                // an index above 65535 or a misaligned remainder returns null.
                if (bytes == pointerSize && address.Terms.Count == 2
                    && address.Has(Kind.Class, argument, 1)
                    && address.Has(Kind.EntryOffset, argument, pointerSize * 2))
                {
                    var relative = address.Constant - vtableOffset;
                    if (relative < 0)
                        return null;
                    var index = relative / (pointerSize * 2);
                    if (index > ushort.MaxValue)
                        return null;
                    var remainder = relative % (pointerSize * 2);
                    if (remainder == 0 || remainder == pointerSize)
                        return Value.Of(remainder == 0 ? Kind.Pointer : Kind.MethodInfo, ((long)argument << 32) | index);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds displacement + base + index × scale. Base and index must be full pointer-size
        /// registers whose whole value is known.
        /// </summary>
        internal Value? EvaluateAddress(State current, Instruction row)
        {
            if ((row.MemoryBase != Register.None
                 && (current.Width(row.MemoryBase) < pointerSize || row.MemoryBase.GetSize() != pointerSize))
                || (row.MemoryIndex != Register.None
                    && (current.Width(row.MemoryIndex) < pointerSize || row.MemoryIndex.GetSize() != pointerSize)))
                return null;
            // The 64-bit displacement is reinterpreted as signed, so negative displacements become
            // negative constants.
            Value address = new((long)row.MemoryDisplacement64);
            if (row.MemoryBase != Register.None)
                address = address.Add(current.Get(row.MemoryBase));
            if (row.MemoryIndex != Register.None)
                address = address.Add(current.Get(row.MemoryIndex), row.MemoryIndexScale);
            return address;
        }

        /// <summary>
        /// Records a store in the symbolic stack. The store must be pointer-sized, RSP and the
        /// address must both be Stack + constant, and the address must be at or above RSP.
        /// Non-negative offsets must lie in pointerSize..4·pointerSize, which is 8..32 for 8-byte
        /// pointers, so offset 0 is refused.
        /// </summary>
        internal bool StoreResult(State current, Instruction row, Value value)
        {
            if (EvaluateAddress(current, row) is not { } address)
                return false;
            var frame = current.Get(Register.RSP);
            if (row.MemorySize.GetSize() != pointerSize || address.Terms.Count != 1
                || !address.Has(Kind.Stack, 0, 1) || frame.Terms.Count != 1 || !frame.Has(Kind.Stack, 0, 1)
                || address.Constant < frame.Constant || (address.Constant >= 0 && (address.Constant < pointerSize
                    || address.Constant > pointerSize * 4)))
                return false;
            current.Stack[address.Constant] = value;
            return true;
        }

        /// <summary>
        /// Applies one instruction to current in place and returns false when it cannot be
        /// modelled. current may already be changed when false is returned.
        /// </summary>
        internal bool TransferInstruction(State current, Instruction row)
        {
            var destination = row.Op0Kind == OpKind.Register ? row.Op0Register : Register.None;
            if (row.Mnemonic == Mnemonic.Nop)
                return true;
            // mov and movzx copy the evaluated source. A narrow register destination must provably
            // hold the value, and a memory destination must be an accepted stack store.
            if (row.Mnemonic is Mnemonic.Mov or Mnemonic.Movzx)
            {
                if (Evaluate(current, row, 1) is not { } source)
                    return false;
                if (destination != Register.None)
                {
                    if (destination.GetSize() < 8 && !source.FitsScalar(destination.GetSize()))
                        return false;
                    current.Set(destination, source);
                }
                else if (row.Op0Kind != OpKind.Memory || !StoreResult(current, row, source))
                    return false;
                return true;
            }
            // lea stores the address expression itself and reads no memory.
            if (row.Mnemonic == Mnemonic.Lea && destination != Register.None
                && row.Op1Kind == OpKind.Memory)
            {
                if (EvaluateAddress(current, row) is not { } address
                    || destination.GetSize() < 8 && !address.FitsScalar(destination.GetSize()))
                    return false;
                current.Set(destination, address);
                return true;
            }
            // cmp changes no register and only records its two operands.
            if (row.Mnemonic == Mnemonic.Cmp)
            {
                if (Evaluate(current, row, 0) is not { } left || Evaluate(current, row, 1) is not { } right)
                    return false;
                current.Comparison = (left, right);
                return true;
            }
            // For push, the new top Stack + c must stay below Stack + 0 (c < 0). The slot receives
            // the register's value and RSP moves down by pointerSize.
            if (row.Mnemonic == Mnemonic.Push && destination != Register.None
                && destination != Register.RSP && destination.GetSize() == pointerSize)
            {
                var stack = current.Get(Register.RSP).Add(new(-pointerSize), 1);
                if (stack.Terms.Count != 1 || !stack.Has(Kind.Stack, 0, 1) || stack.Constant >= 0)
                    return false;
                current.Stack[stack.Constant] = current.Get(destination);
                current.Set(Register.RSP, stack);
                return true;
            }
            // pop needs RSP to be Stack + c with a value already stored at c. It restores that
            // value and moves RSP up.
            if (row.Mnemonic == Mnemonic.Pop && destination != Register.None
                && destination != Register.RSP && destination.GetSize() == pointerSize)
            {
                var stack = current.Get(Register.RSP);
                if (stack.Terms.Count != 1 || !stack.Has(Kind.Stack, 0, 1)
                    || !current.Stack.TryGetValue(stack.Constant, out var loaded))
                    return false;
                current.Set(destination, loaded);
                current.Set(Register.RSP, stack.Add(new(pointerSize), 1));
                return true;
            }
            // cdqe is accepted only when RAX is EntryOffset plus a constant in 0..65535.
            // Sign-extending eax cannot change such a value, so the state is left unchanged.
            if (row.Mnemonic == Mnemonic.Cdqe)
            {
                var extended = current.Get(Register.RAX);
                if (extended.Constant is >= 0 and <= ushort.MaxValue && extended.Terms.Count == 1)
                {
                    var term = extended.Terms.Single();
                    return term.Key.Kind == Kind.EntryOffset && term.Value == 1;
                }
                return false;
            }
            if (destination == Register.None)
                return false;
            // mov, lea, cmp, push, pop and cdqe, handled above, leave flags alone. The operations
            // below write flags, so the recorded comparison is dropped even if modelling then
            // fails.
            current.Comparison = null;
            // xor of a register with itself yields zero whatever the old content was.
            if (row.Mnemonic == Mnemonic.Xor && row.Op1Kind == OpKind.Register && row.Op1Register == destination)
            {
                current.Set(destination, new(0));
                return true;
            }
            // The counter gains 1 without the fit check that add uses, so Set alone decides its
            // known width.
            if (row.Mnemonic == Mnemonic.Inc && destination.GetFullRegister() == counter)
            {
                current.Set(destination, current.Get(destination).Add(new(1), 1));
                return true;
            }
            // Two-operand arithmetic reads both the destination (operand 0) and the source.
            if (Evaluate(current, row, 1) is not { } right2 || Evaluate(current, row, 0) is not { } left2)
                return false;
            if (row.Mnemonic is Mnemonic.Add or Mnemonic.Sub)
            {
                var result = left2.Add(right2, row.Mnemonic == Mnemonic.Add ? 1 : -1);
                if (destination.GetSize() < 8 && !result.FitsScalar(destination.GetSize()))
                    return false;
                current.Set(destination, result);
                return true;
            }
            // shl by a constant 0..62 multiplies by 2^count. Shifting by 4 turns Index into
            // 16·Index, the entry stride for 8-byte pointers. Any other form falls through and
            // returns false.
            if (row.Mnemonic == Mnemonic.Shl && right2.Terms.Count == 0 && right2.Constant is >= 0 and < 63)
            {
                var result = left2.Scale(1L << (int)right2.Constant);
                if (destination.GetSize() < 8 && !result.FitsScalar(destination.GetSize()))
                    return false;
                current.Set(destination, result);
                return true;
            }
            return false;
        }
    }
}
