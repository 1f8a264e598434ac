/*
 * Symbolically executes an x64 factory body along every branch path, tracking what each general
 * and XMM register, each slot of the body's own stack frame and each byte of a fixed-size result
 * buffer hold. Matches seeds one State from the argument registers, and a depth-first worklist
 * forks a copied State at each conditional branch. The local Execute, Move, Load and Store
 * functions update that State row by row, and Complete checks the buffer at each return. The
 * static Get, Set and Clobber helpers key general registers by their full 64-bit register, so
 * partial-width reads and writes all touch one entry. Any instruction the model cannot follow
 * makes the whole proof fail rather than being approximated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeConstructedValuePayloadProof
{
    /// <summary>
    /// Total rows stepped across all paths together; once it is spent Matches rejects, which bounds
    /// the work that loops and many branches can cause.
    /// </summary>
    private const int StepBudget = 4096;

    /// <summary>A register's content: what it holds and how many of its low bytes stand for that.</summary>
    private readonly record struct Held(Value Value, int Width);

    /// <summary>One byte of the result buffer: a known data byte, or byte <c>Start</c>..<c>Start+Width</c> of a stored value.</summary>
    private readonly record struct Cell(Value? Source, int Start, int Width, byte Data);

    /// <summary>
    /// One path's machine state. StackPointer is relative to RSP at entry, which counts as 0, so a
    /// single push leaves the pushed value keyed at -8; a register or slot with no entry is
    /// unknown.
    /// </summary>
    private sealed class State
    {
        internal Dictionary<Register, Held> Registers = new();
        internal Dictionary<long, (Held Value, int Width)> Stack = new();
        internal Cell[] Buffer = [];
        internal long StackPointer;

        /// <summary>
        /// Each branch fork needs its own dictionaries and buffer, so writes made on one path never
        /// show up on the other.
        /// </summary>
        internal State Copy() => new()
        {
            Registers = new(Registers),
            Stack = new(Stack),
            Buffer = (Cell[])Buffer.Clone(),
            StackPointer = StackPointer,
        };
    }

    /// <summary>
    /// Walks every path of a factory body that constructs its result in the buffer RCX points at (receiver in RDX, the
    /// argument in R8, method info in R9) and accepts it when, on each normal return, every field holds exactly the
    /// argument register it is built from, every other byte of <paramref name="extent"/> is zero, and nothing else was
    /// written outside the body's own stack. Calls must go to <paramref name="transparent"/> helpers; the write-barrier
    /// regions in <paramref name="barriers"/> are stepped over.
    /// </summary>
    private static bool Matches(IReadOnlyList<Instruction> instructions, int extent, IReadOnlyList<Field> fields,
        WriteBarrierRecovery.BitmapRegion[] barriers, Func<ulong, bool> transparent)
    {
        // Rejects what the proof cannot model: an empty body, a buffer over 64 bytes, no fields, a
        // field outside the buffer or tied to an argument other than 1 to 3, or two fields whose
        // byte ranges overlap, such as offset 0 width 8 and offset 4 width 4.
        if (instructions.Count == 0 || extent <= 0 || extent > 64 || fields.Count == 0 ||
            fields.Any(f => f.Offset < 0 || f.Width <= 0 || f.Offset + f.Width > extent || f.Argument is < 1 or > 3) ||
            fields.Any(f => fields.Any(g => !ReferenceEquals(f, g) && f.Offset < g.Offset + g.Width && g.Offset < f.Offset + f.Width)))
            return false;
        // Maps each IP to its first row index, so branch targets, NextIP and barrier joins become
        // indices; an address not in the body fails the proof.
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < instructions.Count; i++)
            positions.TryAdd(instructions[i].IP, i);
        var factory = new InstructionInfoFactory();
        // For each write-barrier region, records where execution resumes and every full register
        // any row inside it writes, so stepping over the region can forget exactly those registers
        // instead of modelling its code.
        var skipped = new Dictionary<ulong, (ulong Join, HashSet<Register> Written)>();
        foreach (var region in barriers)
        {
            var written = new HashSet<Register>();
            foreach (var row in instructions.Where(r => r.IP >= region.Start && r.IP < region.End))
                foreach (var used in factory.GetInfo(row).GetUsedRegisters())
                    if (Writes(used.Access))
                        written.Add(used.Register.GetFullRegister());
            skipped[region.Start] = (region.Join, written);
        }

        // The buffer starts as default cells with no Source, so any byte that is never stored
        // fails Complete; Args[0..2] get Owner values numbered 0 to 2 and Args[3] a Metadata
        // value, each 8 bytes wide.
        var entry = new State { Buffer = new Cell[extent] };
        for (var i = 0; i < 3; i++)
            entry.Registers[Args[i]] = new(new Value(Owner, i), 8);
        entry.Registers[Args[3]] = new(new Value(Metadata, 3), 8);

        // returned records that at least one path reached a normal return; a body whose every path
        // ends in a trap proves nothing.
        var pending = new Stack<(int Index, State State)>();
        pending.Push((0, entry));
        var budget = StepBudget;
        var returned = false;
        while (pending.Count > 0)
        {
            var (index, state) = pending.Pop();
            while (true)
            {
                // Running out of budget or off the body fails; a fall-through past the last row
                // arrives here as index -1.
                if (--budget < 0 || index < 0 || index >= instructions.Count)
                    return false;
                var row = instructions[index];
                // A barrier's first row jumps straight to its join, dropping the registers the
                // region writes.
                if (skipped.TryGetValue(row.IP, out var barrier))
                {
                    foreach (var register in barrier.Written)
                        Clobber(state, register);
                    if (!positions.TryGetValue(barrier.Join, out index))
                        return false;
                    continue;
                }
                // Locked, rep-prefixed and segment-overridden accesses other than DS and SS fall
                // outside the model.
                if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix ||
                    row.SegmentPrefix is not (Register.None or Register.DS or Register.SS))
                    return false;
                // A NextIP outside the body becomes -1, which is only rejected if this path
                // actually goes on to the next row.
                var next = positions.TryGetValue(row.NextIP, out var following) ? following : -1;
                var ended = false;
                switch (row.FlowControl)
                {
                    case FlowControl.Return:
                        // A return counts only as a plain ret with the stack back at its entry
                        // level and a complete buffer; one failing return fails the whole proof.
                        if (row.Code != Code.Retnq || state.StackPointer != 0 || !Complete(state))
                            return false;
                        returned = true;
                        ended = true;
                        break;
                    case FlowControl.Interrupt:
                        // A trap after a call that does not come back; nothing returns along it.
                        ended = true;
                        break;
                    case FlowControl.Call:
                        // Only direct calls to helpers the caller accepts as transparent. RCX is
                        // read before the clobbering and placed in RAX afterwards, so the model
                        // treats the callee as returning what it received in RCX.
                        if (row.Code != Code.Call_rel32_64 || !transparent(row.NearBranchTarget))
                            return false;
                        var receiver = Get(state, Register.RCX);
                        foreach (var register in Volatile)
                            state.Registers.Remove(register);
                        for (var xmm = Register.XMM0; xmm <= Register.XMM5; xmm++)
                            state.Registers.Remove(xmm);
                        // The callee may use the four home slots above the return address.
                        foreach (var slot in state.Stack.Keys.Where(k => k >= state.StackPointer && k < state.StackPointer + 32).ToArray())
                            state.Stack.Remove(slot);
                        if (receiver is { } passed)
                            state.Registers[Register.RAX] = passed;
                        index = next;
                        continue;
                    case FlowControl.ConditionalBranch:
                        // The taken side is pushed with a copied state and explored later, while
                        // the current state carries on along the fall-through.
                        if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out var taken))
                            return false;
                        pending.Push((taken, state.Copy()));
                        index = next;
                        continue;
                    case FlowControl.UnconditionalBranch:
                        if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out index))
                            return false;
                        continue;
                    case FlowControl.Next:
                        // Execute returns false for rows the model cannot follow or for writes it
                        // does not allow.
                        if (!Execute(row, state))
                            return false;
                        index = next;
                        continue;
                    default:
                        return false;
                }
                if (ended)
                    break;
            }
        }
        // True only when at least one return was reached and every return checked was accepted.
        return returned;

        // Every byte of a field must come from one store of the whole field: an Owner value at
        // offset 0 for that field's argument, stored at the field's offset with the field's width.
        // A field at offset 8, width 8, from argument 2 needs one 8-byte store of that register at
        // buffer offset 8. Every other byte must be known zero data.
        bool Complete(State state)
        {
            var covered = new bool[extent];
            foreach (var field in fields)
                for (var i = field.Offset; i < field.Offset + field.Width; i++)
                {
                    var cell = state.Buffer[i];
                    if (cell.Source is not { Kind: Owner, Offset: 0 } source || source.Argument != field.Argument ||
                        cell.Start != field.Offset || cell.Width != field.Width)
                        return false;
                    covered[i] = true;
                }
            for (var i = 0; i < extent; i++)
                if (!covered[i] && (state.Buffer[i].Source is not { Kind: Data } || state.Buffer[i].Data != 0))
                    return false;
            return true;
        }

        // Models the few instruction forms whose effect on tracked values is known; every other
        // form falls through to the generic check below.
        bool Execute(Instruction row, State state)
        {
            switch (row.Mnemonic)
            {
                case Mnemonic.Nop:
                    return true;
                // A tracked register's value is recorded at the new top of the stack; an immediate
                // or untracked register leaves that slot unknown, and a memory operand is
                // rejected.
                case Mnemonic.Push when row.OpCount == 1:
                {
                    var value = row.Op0Kind == OpKind.Register ? Get(state, row.Op0Register) : null;
                    state.StackPointer -= 8;
                    if (value is { } pushed)
                        state.Stack[state.StackPointer] = (pushed, 8);
                    else
                        state.Stack.Remove(state.StackPointer);
                    return row.Op0Kind is OpKind.Register or OpKind.Immediate8to64 or OpKind.Immediate32to64;
                }
                // Only an 8-byte slot gives the popped register a value; a pop into RSP is
                // rejected because StackPointer would no longer follow RSP.
                case Mnemonic.Pop when row.OpCount == 1 && row.Op0Kind == OpKind.Register && row.Op0Register.IsGPR64():
                {
                    Set(state, row.Op0Register, state.Stack.TryGetValue(state.StackPointer, out var slot) && slot.Width == 8 ? slot.Value : null);
                    state.Stack.Remove(state.StackPointer);
                    state.StackPointer += 8;
                    return row.Op0Register != Register.RSP;
                }
                // After sub rsp,0x28 StackPointer is -40; the following add rsp,0x28 brings it
                // back to 0 and drops the slots from -40 to -8, which are no longer part of the
                // frame.
                case Mnemonic.Sub or Mnemonic.Add when row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP:
                {
                    if (row.Op1Kind is not (OpKind.Immediate8to64 or OpKind.Immediate32to64))
                        return false;
                    var amount = (long)row.GetImmediate(1);
                    state.StackPointer += row.Mnemonic == Mnemonic.Sub ? -amount : amount;
                    foreach (var slot in state.Stack.Keys.Where(k => k < state.StackPointer).ToArray())
                        state.Stack.Remove(slot);
                    return true;
                }
                // Self-xor or self-sub of a 32- or 64-bit register yields zero, and a 32-bit write
                // clears the upper half too, so both widths hold eight zero bytes.
                case Mnemonic.Xor or Mnemonic.Sub when row.OpCount == 2 && row.Op0Kind == OpKind.Register &&
                                                       row.Op1Kind == OpKind.Register && row.Op0Register == row.Op1Register &&
                                                       row.Op0Register.IsGPR() && row.Op0Register.GetSize() >= 4:
                    Set(state, row.Op0Register, new(new Value(Data, Bytes: new byte[8]), 8));
                    return true;
                // A vector self-xor zeroes the XMM register; the three-operand VEX forms count
                // only when all operands are that same register.
                case Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor or Mnemonic.Vxorps or Mnemonic.Vxorpd or Mnemonic.Vpxor
                    when row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register && row.Op0Register.IsXMM() &&
                         row.Op1Register == row.Op0Register && (row.OpCount == 2 || row.Op2Kind == OpKind.Register && row.Op2Register == row.Op0Register):
                    state.Registers[row.Op0Register] = new(new Value(Data, Bytes: new byte[16]), 16);
                    return true;
                // Only an address formed from the buffer pointer (argument 0) stays tracked, as an
                // interior pointer: lea rax,[rcx+8] gives argument 0 at offset 8. Any other lea
                // leaves the destination unknown.
                case Mnemonic.Lea when row.Op0Kind == OpKind.Register && row.Op0Register.IsGPR64():
                {
                    Held? address = null;
                    if (row.MemoryIndex == Register.None && row.MemoryBase != Register.None && row.MemoryBase != Register.RIP &&
                        Get(state, row.MemoryBase) is { Value: { Kind: Owner, Argument: 0 } pointer, Width: 8 })
                        address = new(pointer with { Offset = pointer.Offset + (long)row.MemoryDisplacement64 }, 8);
                    Set(state, row.Op0Register, address);
                    return true;
                }
                case Mnemonic.Mov or Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqu or Mnemonic.Movdqa or Mnemonic.Movq
                    or Mnemonic.Movd or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Vmovups or Mnemonic.Vmovaps
                    or Mnemonic.Vmovdqu or Mnemonic.Vmovdqa
                    when row.OpCount == 2:
                    return Move(row, state);
            }

            // Anything else may only compute into registers and flags; what it writes is no longer known.
            var info = factory.GetInfo(row);
            // A memory write outside the modelled moves could land outside the buffer or the
            // tracked stack, so it fails the proof.
            if (info.GetUsedMemory().Any(m => Writes(m.Access)))
                return false;
            foreach (var used in info.GetUsedRegisters())
                if (Writes(used.Access))
                {
                    // An RSP change the model cannot compute would leave StackPointer out of step.
                    if (used.Register.GetFullRegister() == Register.RSP)
                        return false;
                    Clobber(state, used.Register);
                }
            return true;
        }

        // width is the destination size, sourceWidth the source size, and moved the bytes actually
        // carried: mov eax,[rsp+8] moves 4, and movq xmm0,rax moves 8.
        bool Move(Instruction row, State state)
        {
            var width = row.Op0Kind == OpKind.Memory ? row.MemorySize.GetSize() : row.Op0Register.GetSize();
            var sourceWidth = row.Op1Kind == OpKind.Memory ? row.MemorySize.GetSize() : row.Op1Kind == OpKind.Register ? row.Op1Register.GetSize() : width;
            // movq/movd/movss/movsd move only their element; the rest of a destination register is zeroed or kept.
            var moved = row.Mnemonic is Mnemonic.Movq or Mnemonic.Movsd ? 8 : row.Mnemonic is Mnemonic.Movd or Mnemonic.Movss ? 4 : Math.Min(width, sourceWidth);
            if (moved <= 0)
                return false;
            Held? value;
            switch (row.Op1Kind)
            {
                case OpKind.Register:
                    // The source register must hold at least moved bytes; data is narrowed to its
                    // low moved bytes, so eight zero bytes read through a 4-byte copy become four.
                    value = Get(state, row.Op1Register) is { } held && held.Width >= moved ? held with { Width = moved } : null;
                    if (value is { Value.Kind: Data } data)
                        value = Prefix(data.Value, moved) is { } bytes ? new Held(new Value(Data, Bytes: bytes), moved) : null;
                    break;
                case OpKind.Memory:
                    value = Load(row, state, moved);
                    break;
                case OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64
                    or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64:
                    value = new(new Value(Data, Bytes: BitConverter.GetBytes(row.GetImmediate(1)).Take(moved).ToArray()), moved);
                    break;
                default:
                    return false;
            }

            if (row.Op0Kind == OpKind.Memory)
                return Store(row, state, moved, value);
            if (row.Op0Kind != OpKind.Register)
                return false;
            var destination = row.Op0Register;
            if (destination.IsGPR())
            {
                // 8- and 16-bit writes merge into the old contents, which the model cannot
                // express, so the register becomes unknown.
                if (destination.GetSize() < 4)
                {
                    Clobber(state, destination);
                    return true;
                }
                // A 32-bit write clears the upper half.
                if (value is { Value.Kind: Data } constant && moved < 8)
                    value = new Held(new Value(Data, Bytes: [.. constant.Value.Bytes!, .. new byte[8 - moved]]), 8);
                Set(state, destination, value);
                // A mov into RSP is rejected.
                return destination.GetFullRegister() != Register.RSP;
            }
            // Other registers, such as YMM destinations, are simply forgotten.
            if (!destination.IsXMM())
            {
                Clobber(state, destination);
                return true;
            }
            // movss or movsd between registers keeps the destination's upper lanes, which the
            // model cannot merge, so the register is forgotten; the other forms zero the rest, so
            // data is padded to 16 bytes.
            var keepsUpper = row.Mnemonic is Mnemonic.Movsd or Mnemonic.Movss && row.Op1Kind == OpKind.Register;
            if (keepsUpper)
                state.Registers.Remove(destination);
            else if (value is { Value.Kind: Data } vector && moved < 16)
                state.Registers[destination] = new(new Value(Data, Bytes: [.. vector.Value.Bytes!, .. new byte[16 - moved]]), 16);
            else if (value is { } plain)
                state.Registers[destination] = plain;
            else
                state.Registers.Remove(destination);
            return true;
        }

        // Only [base+displacement] is read. A stack read needs a slot starting at that exact
        // offset and at least as wide; data may be read narrower, other values only at full width.
        // A buffer read is data if every byte is data, otherwise all of its cells must come from
        // one store with that same start and width. After an 8-byte store at offset 8, reading 8
        // bytes there returns the stored value, while reading 4 gives unknown.
        Held? Load(Instruction row, State state, int width)
        {
            if (row.MemoryIndex != Register.None || row.MemoryBase is Register.None or Register.RIP)
                return null;
            var displacement = (long)row.MemoryDisplacement64;
            if (row.MemoryBase == Register.RSP)
                return state.Stack.TryGetValue(state.StackPointer + displacement, out var slot) && slot.Width >= width
                    ? slot.Value.Value.Kind == Data
                        ? Prefix(slot.Value.Value, width) is { } bytes ? new Held(new Value(Data, Bytes: bytes), width) : null
                        : slot.Width == width ? slot.Value : null
                    : null;
            if (Get(state, row.MemoryBase) is not { Width: 8 } @base)
                return null;
            switch (@base.Value.Kind)
            {
                case Owner when @base.Value.Argument == 0:
                {
                    var offset = @base.Value.Offset + displacement;
                    if (offset < 0 || offset + width > extent)
                        return null;
                    var cells = state.Buffer.Skip((int)offset).Take(width).ToArray();
                    if (cells.All(c => c.Source is { Kind: Data }))
                        return new Held(new Value(Data, Bytes: cells.Select(c => c.Data).ToArray()), width);
                    var first = cells[0];
                    return first.Source is { } stored && first.Start == offset && first.Width == width &&
                           cells.All(c => ReferenceEquals(c.Source, stored) && c.Start == first.Start && c.Width == width)
                        ? new Held(stored, width)
                        : null;
                }
                // An 8-byte load through the metadata argument, or through a value already loaded
                // from it, yields a Class value that records the displacement.
                case Metadata:
                case Class:
                    return width == 8 ? new Held(new Value(Class, Offset: displacement), 8) : null;
                default:
                    return null;
            }
        }

        // A stack store first drops every slot overlapping the written range, so writing 4 bytes
        // inside an 8-byte slot removes that slot. A buffer store must go through the buffer
        // pointer and stay within extent; each byte records its source, start and width, and an
        // unknown value leaves default cells that Complete rejects.
        bool Store(Instruction row, State state, int width, Held? value)
        {
            if (row.MemoryIndex != Register.None || row.MemoryBase is Register.None or Register.RIP)
                return false;
            var displacement = (long)row.MemoryDisplacement64;
            if (row.MemoryBase == Register.RSP)
            {
                var at = state.StackPointer + displacement;
                foreach (var slot in state.Stack.Keys.Where(k => k < at + width && at < k + state.Stack[k].Width).ToArray())
                    state.Stack.Remove(slot);
                if (value is { } stored)
                    state.Stack[at] = (stored, width);
                return true;
            }
            if (Get(state, row.MemoryBase) is not { Value: { Kind: Owner, Argument: 0 } pointer, Width: 8 })
                return false;
            var offset = pointer.Offset + displacement;
            if (offset < 0 || offset + width > extent)
                return false;
            for (var i = 0; i < width; i++)
                state.Buffer[offset + i] = value switch
                {
                    { Value.Kind: Data } data => new Cell(data.Value, (int)offset, width, data.Value.Bytes![i]),
                    { } held => new Cell(held.Value, (int)offset, width, 0),
                    _ => default,
                };
            return true;
        }
    }

    /// <summary>
    /// Reads use the full register's entry. A read narrower than the held width gives narrowed
    /// data, or the same value with a smaller Width, which no longer matches a field's width; a
    /// wider read returns the held entry as it is.
    /// </summary>
    private static Held? Get(State state, Register register)
    {
        if (register.IsGPR())
        {
            if (!state.Registers.TryGetValue(register.GetFullRegister(), out var held))
                return null;
            var size = register.GetSize();
            // Only the low byte registers that share the full register's lowest byte read its low bytes.
            if (size == 1 && register is Register.AH or Register.BH or Register.CH or Register.DH)
                return null;
            return size >= held.Width ? held : held.Value.Kind == Data ? new Held(new Value(Data, Bytes: Prefix(held.Value, size)), size) : held with { Width = size };
        }
        return register.IsXMM() && state.Registers.TryGetValue(register, out var vector) ? vector : null;
    }

    /// <summary>
    /// General registers are stored under their full register, and a null value forgets the entry.
    /// </summary>
    private static void Set(State state, Register register, Held? value)
    {
        var key = register.IsGPR() ? register.GetFullRegister() : register;
        if (value is { } held)
            state.Registers[key] = held;
        else
            state.Registers.Remove(key);
    }

    /// <summary>
    /// Vector registers are keyed by their XMM name: YMM3 maps to ZMM3 and then back to XMM3, so a
    /// write to a wider register drops the XMM entry sharing its low lanes.
    /// </summary>
    private static void Clobber(State state, Register register) =>
        state.Registers.Remove(register.IsGPR() ? register.GetFullRegister() : register.IsVectorRegister() ? register.GetFullRegister() switch
        {
            var full when full >= Register.ZMM0 && full <= Register.ZMM31 => Register.XMM0 + (full - Register.ZMM0),
            var full => full,
        } : register);
}
