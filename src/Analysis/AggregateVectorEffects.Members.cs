/*
 * Turns one method's disassembled native body into byte-exact memory effects, attached to the
 * lifted graph rows that share each instruction's address. Capture first picks a target row for
 * every instruction: its own first row, the call-like row at calls and jumps, or the row of the
 * next instruction for a rowless fall-through. It then walks the instructions in order, passing
 * calls and jumps to the caller's delegates, modelled moves and shuffles to Precise, and
 * everything else to Generic. Precise resolves operands to Places and reads bytes through Value,
 * which appends a Read effect and refers to it by row and index. It queues its writes separately,
 * so a refused instruction leaves only harmless reads and is redone by Generic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class AggregateVectorEffects
{
    /// <summary>
    /// Registers whose contents a call leaves unknown: after each call, Capture adds a
    /// whole-storage clobber for every one of these.
    /// </summary>
    private static readonly Register[] VolatileRegisters =
    [
        Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11,
        Register.XMM0, Register.XMM1, Register.XMM2, Register.XMM3, Register.XMM4, Register.XMM5,
    ];

    /// <summary>A tracked operand: a register part or frame slot, constant bytes, or where an untracked write goes.</summary>
    private readonly record struct Place(MemoryLocation? Location, byte[]? Constant, bool UnknownFrame, bool Heap);

    /// <summary>
    /// Fills <see cref="Effects"/> with the byte-exact memory effects of the native body, attached to the graph rows
    /// lifted from each instruction. Storages are the entry frame (in the graph's frame coordinates, taken from the
    /// rows' frame operands or from <paramref name="frameRead"/>), the general registers and the vector registers.
    /// Moves, zeroing idioms, lane shuffles and the lane computations <see cref="AggregateNativeComputation"/>
    /// describes keep their bytes; read-only data loads give literal bytes (<paramref name="literal"/>); any other write
    /// makes its bytes unknown. At a call or jump <paramref name="transfer"/> adds the callee's parameter reads, then
    /// <paramref name="certified"/> adds its frame effects (an uncertified call may write the whole frame), the
    /// volatile registers are lost and <paramref name="returned"/> adds the stored result. A store through another
    /// pointer may reach the frame once a frame address has been taken. An instruction without rows of its own
    /// passes its writes, as unknown bytes, to the row it falls through to.
    /// </summary>
    internal bool Capture(ISILControlFlowGraph graph, IReadOnlyList<Instruction> native,
        IReadOnlyDictionary<(IsilInstruction Instruction, int Slot), int> widths,
        Func<ulong, int, byte[]?> literal,
        Action<Instruction, IsilInstruction, List<MemoryEffect>, MemoryStorage> transfer,
        Func<Instruction, IsilInstruction, List<MemoryEffect>, MemoryStorage, bool> certified,
        Func<Instruction, long?> frameRead,
        Action<Instruction, IsilInstruction, List<MemoryEffect>> returned,
        Action<string>? refusal = null)
    {
        // Cleared first so that a refused capture never leaves effects from an earlier run behind.
        Effects.Clear();
        if (native.Count == 0)
        {
            refusal?.Invoke("no-native-body");
            return false;
        }

        // Rows with address zero have no native address and are left out; rows lifted from one
        // instruction share a key and keep their graph order.
        var rowsAt = graph.Instructions.Where(r => r.Address != 0).GroupBy(r => r.Address)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Nothing can be attached unless at least one native instruction has rows of its own.
        if (!native.Any(n => rowsAt.ContainsKey(n.IP)))
        {
            refusal?.Invoke("no-represented-instruction");
            return false;
        }

        // Once a frame address is held in a register, a store through a pointer may reach the frame.
        var escaped = native.Any(n =>
            n.Code == Code.Lea_r64_m && NativeFrame(n) && n.Op0Register != Register.RBP ||
            n.Code is Code.Mov_r64_rm64 or Code.Mov_rm64_r64 && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register &&
            n.Op1Register is Register.RSP or Register.RBP && n.Op0Register is not (Register.RSP or Register.RBP));

        // targets holds the row each instruction's effects go to; carried marks the instructions
        // that borrow the row of the instruction after them.
        var targets = new IsilInstruction?[native.Count];
        var carried = new bool[native.Count];
        // Walks backwards so a rowless instruction can take the target already chosen for the next
        // one, e.g. rowless instructions at indexes 3 and 4 followed by rows at 5 all land on the
        // row of index 5.
        for (var i = native.Count - 1; i >= 0; i--)
        {
            var n = native[i];
            // At a call or jump, the first call-like row is chosen so that the transfer effects
            // sit on the row that models the transfer; otherwise, or if no row is call-like, the
            // first row is chosen.
            if (rowsAt.TryGetValue(n.IP, out var own))
                targets[i] = n.FlowControl is FlowControl.Call or FlowControl.IndirectCall or FlowControl.UnconditionalBranch
                    or FlowControl.IndirectBranch && own.FirstOrDefault(CallLike) is { } call ? call : own[0];
            else if (n.FlowControl == FlowControl.Next && i + 1 < native.Count && native[i + 1].IP == n.NextIP)
            {
                // Only a plain fall-through to the very next instruction carries; a rowless
                // instruction that branches, or sits before an address gap, keeps a null target
                // and is skipped.
                targets[i] = targets[i + 1];
                carried[i] = true;
            }
        }

        // One list per target row, shared in native order by every instruction mapped to it, so
        // each Read index stays valid as later effects are appended.
        var lists = new Dictionary<IsilInstruction, List<MemoryEffect>>();
        for (var i = 0; i < native.Count; i++)
        {
            var n = native[i];
            if (targets[i] is not { } row)
                continue;
            if (!lists.TryGetValue(row, out var list))
                lists[row] = list = [];
            // Carried instructions have no rows of their own and get an empty array here.
            var rows = rowsAt.GetValueOrDefault(n.IP, []);
            // An undecodable instruction refuses the whole capture and discards the effects
            // collected so far.
            if (n.IsInvalid)
            {
                refusal?.Invoke($"invalid-instruction {n.IP:X}");
                Effects.Clear();
                return false;
            }

            // A carried instruction is never modelled precisely, even if it is a move; every write
            // it makes becomes unknown bytes on the row it falls through to.
            if (carried[i])
            {
                Generic(n, rows, list, widths, escaped);
                continue;
            }

            // The order of the effects matters: parameter reads, then the frame effects, then the
            // volatile-register clobbers, and last the stored result, so the result comes after
            // the clobber of its register.
            if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                transfer(n, row, list, Frame);
                // A ClobberStorage on the frame at offset 0 with width 1 stands for a write that
                // may reach any byte of the frame.
                if (!certified(n, row, list, Frame))
                    list.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(Frame, 0, 1), null, "uncertified-call"));
                foreach (var register in VolatileRegisters)
                    list.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(Storage(register)!, 0, 1), null,
                        "volatile-register"));
                returned(n, row, list);
                continue;
            }

            // Jumps only add the target's parameter reads; unlike calls, they clobber no
            // registers.
            if (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.IndirectBranch)
            {
                transfer(n, row, list, Frame);
                continue;
            }

            // Precise returns false for anything it does not model exactly, and Generic then
            // records that instruction's writes as unknown.
            if (!Precise(n, rows, row, list, widths, literal, frameRead, escaped))
                Generic(n, rows, list, widths, escaped);
        }

        // Rows whose instructions produced no effect get no entry in Effects.
        foreach (var (row, list) in lists)
            if (list.Count != 0)
                Effects[row] = list.ToArray();
        // True even when no row received any effect.
        return true;
    }

    /// <summary>
    /// Rows that stand for a control transfer: direct or indirect calls, tail transfers and
    /// delegate invocations.
    /// </summary>
    private static bool CallLike(IsilInstruction row) =>
        row.IsCall || row.OpCode is OpCode.IndirectCall or OpCode.Tail or OpCode.DelegateInvoke;

    /// <summary>Every register and memory write of the instruction leaves unknown bytes.</summary>
    private void Generic(Instruction n, IsilInstruction[] rows, List<MemoryEffect> list,
        IReadOnlyDictionary<(IsilInstruction, int), int> widths, bool escaped)
    {
        var info = _info.GetInfo(n);
        // Each written register loses its whole storage, because the value written to it is not
        // known.
        foreach (var used in info.GetUsedRegisters())
            if (Writes(used.Access) && Storage(used.Register) is { } storage)
                list.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(storage, 0, 1), null, "register-write"));
        foreach (var memory in info.GetUsedMemory())
        {
            // Reads, push and pop style stack instructions, and rip-relative targets are skipped;
            // a rip-relative address is not in the frame.
            if (!Writes(memory.Access) || n.IsStackInstruction || memory.Base == Register.RIP)
                continue;
            var size = memory.MemorySize.GetSize();
            // A frame write of known size at a known offset clobbers only its bytes, e.g. 8 bytes
            // at 0x20 clobber 0x20 to 0x27. A size of 0 or an unknown offset clobbers the whole
            // frame. Any other memory write counts only after a frame address has escaped.
            if (memory.Base is Register.RSP or Register.RBP && memory.Index == Register.None)
            {
                list.Add(size > 0 && FrameOffset(rows, 0, widths, size) is { } offset
                    ? new MemoryEffect(MemoryEffectKind.Clobber, new MemoryLocation(Frame, offset, size), null, "frame-write")
                    : new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(Frame, 0, 1), null, "frame-write"));
            }
            else if (escaped)
                list.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(Frame, 0, 1), null, "pointer-write"));
        }
    }

    /// <summary>The byte-preserving instructions; false leaves the instruction to <see cref="Generic"/>.</summary>
    private bool Precise(Instruction n, IsilInstruction[] rows, IsilInstruction row, List<MemoryEffect> list,
        IReadOnlyDictionary<(IsilInstruction, int), int> widths, Func<ulong, int, byte[]?> literal,
        Func<Instruction, long?> frameRead, bool escaped)
    {
        // Locked, repeated, segment-prefixed, masked and stack forms, and operand counts outside 2
        // to 4, are not modelled and go to Generic.
        if (n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None ||
            n.OpMask != Register.None || n.OpCount is < 2 or > 4 || n.IsStackInstruction)
            return false;
        // Resolve handles only register, memory and immediate operands; any other kind refuses the
        // instruction.
        for (var op = 0; op < n.OpCount; op++)
            if (n.GetOpKind(op) is not (OpKind.Register or OpKind.Memory or OpKind.Immediate8 or OpKind.Immediate16 or
                OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or
                OpKind.Immediate8to64 or OpKind.Immediate32to64))
                return false;
        // A register destination without tracked storage cannot receive bytes, so the instruction
        // is left to Generic.
        if (n.Op0Kind == OpKind.Register && !Tracked(n.Op0Register))
            return false;

        // Writes are queued here and appended only on success; reads go straight into list because
        // a Read value refers to its index there.
        var pending = new List<MemoryEffect>();
        // Any non-legacy encoding counts as clearing the vector destination's bytes above the
        // width it writes.
        var vex = n.Encoding != EncodingKind.Legacy;

        // Turns operand op into a Place. A default Place means nothing is known: Value gives null
        // for it, and Put records nothing.
        Place Resolve(int op, bool write)
        {
            switch (n.GetOpKind(op))
            {
                case OpKind.Register:
                {
                    var register = n.GetOpRegister(op);
                    var storage = Storage(register);
                    // AH, CH, DH and BH sit at byte 1 of their register's storage; every other
                    // register part starts at byte 0.
                    return storage is null
                        ? default
                        : new Place(new MemoryLocation(storage, register is Register.AH or Register.CH or Register.DH or Register.BH ? 1 : 0,
                            register.GetSize()), null, false, false);
                }
                case OpKind.Memory:
                {
                    // Memory with no fixed size cannot be tracked byte-wise. A frame write marks
                    // the whole frame unknown, another non-rip-relative write counts as a heap
                    // write, and a read gives nothing.
                    var size = n.MemorySize.GetSize();
                    if (size <= 0)
                        return new Place(null, null, write && NativeFrame(n), write && !NativeFrame(n) && !n.IsIPRelativeMemoryOperand);
                    // A rip-relative read becomes literal bytes only when literal returns exactly
                    // size bytes; a rip-relative write resolves to nothing.
                    if (n.IsIPRelativeMemoryOperand)
                        return !write && literal(n.IPRelativeMemoryAddress, size) is { } bytes && bytes.Length == size
                            ? new Place(null, bytes, false, false)
                            : default;
                    if (NativeFrame(n))
                    {
                        // A write takes its offset only from the row's slot 0; a read asks
                        // frameRead first and falls back to slot 1. A write without an offset
                        // makes the frame unknown, while a read without one gives nothing.
                        var offset = write ? FrameOffset(rows, 0, widths, size) : frameRead(n) ?? FrameOffset(rows, 1, widths, size);
                        return offset is { } at
                            ? new Place(new MemoryLocation(Frame, at, size), null, false, false)
                            : new Place(null, null, write, false);
                    }

                    // Other memory: a read gives nothing, and a write counts as a heap write that
                    // matters only after the frame has escaped.
                    return new Place(null, null, false, write);
                }
                default:
                {
                    // An immediate takes the destination's width and keeps the first width bytes
                    // of BitConverter.GetBytes, e.g. 0x1234 into a 2-byte destination keeps 0x34
                    // then 0x12 on a little-endian host.
                    var width = n.Op0Kind == OpKind.Register ? n.Op0Register.GetSize() : n.MemorySize.GetSize();
                    // For operand 1, the value from Immediate is preferred and GetImmediate is the
                    // fallback.
                    var value = (op == 1 ? Immediate(n) : null) ?? n.GetImmediate(op);
                    return width is > 0 and <= 8
                        ? new Place(null, BitConverter.GetBytes(value).AsSpan(0, width).ToArray(), false, false)
                        : default;
                }
            }
        }

        // Gives the width bytes at offset at within a Place: a literal slice of a constant, or a
        // new Read effect referenced by row and index. For example, reading a 16-byte register at
        // 8 with width 8 reads storage bytes 8 to 15. Out-of-range or unknown places give null.
        object? Value(Place place, int at, int width)
        {
            if (width <= 0 || at < 0)
                return null;
            if (place.Constant is { } bytes)
                return at + width <= bytes.Length ? new AggregateByteValue.Literal(bytes.AsSpan(at, width)) : null;
            if (place.Location is not { } location || at + width > location.Width)
                return null;
            var index = list.Count;
            list.Add(new MemoryEffect(MemoryEffectKind.Read, new MemoryLocation(location.Storage, location.Offset + at, width)));
            return new AggregateByteValue.Read(row, index);
        }

        // Queues a store of value over width bytes at offset at, or a clobber when value is null.
        // With no location, an unknown-frame write, or a heap write after escape, clobbers the
        // whole frame.
        void Put(Place place, int at, int width, object? value)
        {
            if (width <= 0)
                return;
            if (place.Location is { } location)
            {
                var target = new MemoryLocation(location.Storage, location.Offset + at, width);
                pending.Add(value is null
                    ? new MemoryEffect(MemoryEffectKind.Clobber, target, null, "unknown-bytes")
                    : new MemoryEffect(MemoryEffectKind.Store, target, value));
            }
            else if (place.UnknownFrame || place.Heap && escaped)
                pending.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(Frame, 0, 1), null, "untracked-write"));
        }

        // Stores width zero bytes.
        void Zero(Place place, int at, int width) => Put(place, at, width, new AggregateByteValue.Literal(new byte[width]));

        // The rest of a vector register that a VEX-encoded write clears.
        void ClearUpper(Place place, int from)
        {
            // Applies only to a non-legacy write into a vector register starting at byte 0, e.g. a
            // 16-byte write stores 48 zero bytes at 16 to 63, taking the storage as 64 bytes wide.
            if (vex && place.Location is { } location && n.Op0Kind == OpKind.Register && n.Op0Register.IsVectorRegister() &&
                location.Offset == 0 && from < 64)
                pending.Add(new MemoryEffect(MemoryEffectKind.Store, new MemoryLocation(location.Storage, from, 64 - from),
                    new AggregateByteValue.Literal(new byte[64 - from])));
        }

        // The rest of a 64-bit register that a 32-bit write clears.
        void ClearGpr(Place place)
        {
            // A write to a 32-bit general register also zeroes bytes 4 to 7 of its 64-bit storage,
            // e.g. xor eax, eax clears all of rax.
            if (n.Op0Kind == OpKind.Register && n.Op0Register.IsGPR32() && place.Location is { } location)
                Zero(new Place(new MemoryLocation(location.Storage, 0, 8), null, false, false), 4, 4);
        }

        // Each piece copies Width bytes to destination offset At, reading from Offset in the
        // destination (From 0), the source (From 1) or zeros (any other From). Every value is read
        // before any piece is written, so a piece still sees bytes that another piece overwrites.
        bool Permute(Place destination, Place source, int width, params (int At, int Width, int From, int Offset)[] pieces)
        {
            var values = pieces.Select(p => p.From switch
            {
                0 => Value(destination, p.Offset, p.Width),
                1 => Value(source, p.Offset, p.Width),
                _ => new AggregateByteValue.Literal(new byte[p.Width]),
            }).ToArray();
            for (var k = 0; k < pieces.Length; k++)
                Put(destination, pieces[k].At, pieces[k].Width, values[k]);
            return true;
        }

        // The destination resolves as written; the read-modify-write cases read it again through
        // Value.
        var destination = Resolve(0, true);
        var destinationWidth = n.Op0Kind == OpKind.Register ? n.Op0Register.GetSize() : n.MemorySize.GetSize();
        bool handled;
        switch (n.Mnemonic)
        {
            // Moves between general registers and memory copy destinationWidth bytes; moves
            // involving other registers reach the default case.
            case Mnemonic.Mov when n.OpCount == 2 && (n.Op0Kind != OpKind.Register || n.Op0Register.IsGPR()) &&
                                   (n.Op1Kind != OpKind.Register || n.Op1Register.IsGPR()):
            {
                var source = Resolve(1, false);
                Put(destination, 0, destinationWidth, Value(source, 0, destinationWidth));
                ClearGpr(destination);
                handled = true;
                break;
            }
            // The low sourceWidth bytes are copied and the rest are zeroed, e.g. movzx eax from a
            // byte copies 1 byte, zeroes 3, and ClearGpr clears bytes 4 to 7. A source that is as
            // wide as the destination, or of unknown width, is refused.
            case Mnemonic.Movzx when n.OpCount == 2 && n.Op0Kind == OpKind.Register:
            {
                var source = Resolve(1, false);
                var sourceWidth = n.Op1Kind == OpKind.Register ? n.Op1Register.GetSize() : n.MemorySize.GetSize();
                if (sourceWidth <= 0 || sourceWidth >= destinationWidth)
                    return false;
                var value = Value(source, 0, sourceWidth);
                Put(destination, 0, sourceWidth, value);
                Zero(destination, sourceWidth, destinationWidth - sourceWidth);
                ClearGpr(destination);
                handled = true;
                break;
            }
            // Whole-register vector moves copy destinationWidth bytes; non-legacy forms also zero
            // the rest of the register.
            case Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movupd or Mnemonic.Movapd or Mnemonic.Movdqu or
                Mnemonic.Movdqa or Mnemonic.Lddqu or Mnemonic.Movntps or Mnemonic.Movntpd or Mnemonic.Movntdq or
                Mnemonic.Movntdqa or Mnemonic.Vmovups or Mnemonic.Vmovaps or Mnemonic.Vmovupd or Mnemonic.Vmovapd or
                Mnemonic.Vmovdqu or Mnemonic.Vmovdqa or Mnemonic.Vlddqu or Mnemonic.Vmovntps or Mnemonic.Vmovntpd or
                Mnemonic.Vmovntdq or Mnemonic.Vmovntdqa when n.OpCount == 2:
            {
                Put(destination, 0, destinationWidth, Value(Resolve(1, false), 0, destinationWidth));
                ClearUpper(destination, destinationWidth);
                handled = true;
                break;
            }
            case Mnemonic.Movd or Mnemonic.Movq or Mnemonic.Vmovd or Mnemonic.Vmovq when n.OpCount == 2:
            {
                var source = Resolve(1, false);
                if (n.Op0Kind == OpKind.Register && n.Op0Register.IsXMM())
                {
                    // Into an XMM register, the width is 8 from another XMM register, the register
                    // size from a general register, or else the memory size; bytes from that width
                    // up to 15 are zeroed.
                    var width = n.Op1Kind == OpKind.Register
                        ? n.Op1Register.IsXMM() ? 8 : n.Op1Register.GetSize()
                        : n.MemorySize.GetSize();
                    if (width is not (4 or 8))
                        return false;
                    Put(destination, 0, width, Value(source, 0, width));
                    Zero(destination, width, 16 - width);
                    ClearUpper(destination, 16);
                }
                else
                {
                    // Out of an XMM register, or to a general register or memory, only 4-byte and
                    // 8-byte destinations are modelled.
                    if (destinationWidth is not (4 or 8))
                        return false;
                    Put(destination, 0, destinationWidth, Value(source, 0, destinationWidth));
                    ClearGpr(destination);
                }

                handled = true;
                break;
            }
            case Mnemonic.Movss or Mnemonic.Movsd or Mnemonic.Vmovss or Mnemonic.Vmovsd
                when n.Op0Kind is OpKind.Register or OpKind.Memory:
            {
                var width = n.Mnemonic is Mnemonic.Movss or Mnemonic.Vmovss ? 4 : 8;
                // The three-operand form takes the low width bytes from operand 2 and bytes width
                // to 15 from operand 1.
                if (n.OpCount == 3)
                {
                    var upper = Resolve(1, false);
                    var low = Resolve(2, false);
                    var values = new[] { Value(low, 0, width), Value(upper, width, 16 - width) };
                    Put(destination, 0, width, values[0]);
                    Put(destination, width, 16 - width, values[1]);
                    ClearUpper(destination, 16);
                }
                else if (n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Memory)
                {
                    // A load from memory zeroes the rest of the low 16 bytes; register and store
                    // forms replace only the low width bytes.
                    Put(destination, 0, width, Value(Resolve(1, false), 0, width));
                    Zero(destination, width, 16 - width);
                    ClearUpper(destination, 16);
                }
                else
                    Put(destination, 0, width, Value(Resolve(1, false), 0, width));

                handled = true;
                break;
            }
            // A register xored with itself becomes 16 zero bytes whatever it held before.
            case Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor when n.OpCount == 2 && n.Op1Kind == OpKind.Register &&
                                                                     n.Op0Register == n.Op1Register:
                Zero(destination, 0, 16);
                handled = true;
                break;
            case Mnemonic.Vxorps or Mnemonic.Vxorpd or Mnemonic.Vpxor when n.OpCount == 3 && n.Op1Kind == OpKind.Register &&
                                                                        n.Op2Kind == OpKind.Register && n.Op1Register == n.Op2Register:
                Zero(destination, 0, 16);
                ClearUpper(destination, 16);
                handled = true;
                break;
            // xor or sub of a register with itself gives zero; for a 32-bit register, ClearGpr
            // also clears bytes 4 to 7.
            case Mnemonic.Xor or Mnemonic.Sub when n.OpCount == 2 && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register &&
                                                  n.Op0Register == n.Op1Register:
                Zero(destination, 0, destinationWidth);
                ClearGpr(destination);
                handled = true;
                break;
            case Mnemonic.Psrldq or Mnemonic.Pslldq when n.OpCount == 2 && n.Op0Register.IsXMM():
            {
                // The shift count is capped at 16 bytes.
                var shift = (int)Math.Min(n.GetImmediate(1), 16UL);
                // A shift of 0 changes nothing. For a shift of 4, psrldq moves bytes 4 to 15 down
                // to 0 to 11 and zeroes 12 to 15, while pslldq zeroes 0 to 3 and moves bytes 0 to
                // 11 up to 4 to 15.
                handled = shift == 0 || (n.Mnemonic == Mnemonic.Psrldq
                    ? Permute(destination, default, 16, (0, 16 - shift, 0, shift), (16 - shift, shift, 2, 0))
                    : Permute(destination, default, 16, (0, shift, 2, 0), (shift, 16 - shift, 0, 0)));
                break;
            }
            case Mnemonic.Movlhps when n.OpCount == 2:
                // movlhps copies source bytes 0 to 7 into destination bytes 8 to 15.
                handled = Permute(destination, Resolve(1, false), 16, (8, 8, 1, 0));
                break;
            case Mnemonic.Movhlps when n.OpCount == 2:
                // movhlps copies source bytes 8 to 15 into destination bytes 0 to 7.
                handled = Permute(destination, Resolve(1, false), 16, (0, 8, 1, 8));
                break;
            case Mnemonic.Movhps or Mnemonic.Movhpd or Mnemonic.Movlps or Mnemonic.Movlpd when n.OpCount == 2:
            {
                // high is 8 for the movh forms and 0 for movl. A load writes those 8 register
                // bytes, and a store writes 8 bytes of memory from them.
                var high = n.Mnemonic is Mnemonic.Movhps or Mnemonic.Movhpd ? 8 : 0;
                var source = Resolve(1, false);
                if (n.Op0Kind == OpKind.Register)
                    Put(destination, high, 8, Value(source, 0, 8));
                else
                    Put(destination, 0, 8, Value(source, high, 8));
                handled = true;
                break;
            }
            case Mnemonic.Unpcklps or Mnemonic.Punpckldq when n.OpCount == 2 && n.Op0Register.IsXMM():
                // Interleaves the low dwords, 4 bytes each: destination 0, source 0, destination
                // 1, source 1.
                handled = Permute(destination, Resolve(1, false), 16, (0, 4, 0, 0), (4, 4, 1, 0), (8, 4, 0, 4), (12, 4, 1, 4));
                break;
            case Mnemonic.Unpckhps or Mnemonic.Punpckhdq when n.OpCount == 2 && n.Op0Register.IsXMM():
                // Interleaves the high dwords, 4 bytes each: destination 2, source 2, destination
                // 3, source 3.
                handled = Permute(destination, Resolve(1, false), 16, (0, 4, 0, 8), (4, 4, 1, 8), (8, 4, 0, 12), (12, 4, 1, 12));
                break;
            case Mnemonic.Unpcklpd or Mnemonic.Punpcklqdq when n.OpCount == 2 && n.Op0Register.IsXMM():
                // Destination bytes 0 to 7 stay in place; source bytes 0 to 7 go to bytes 8 to 15.
                handled = Permute(destination, Resolve(1, false), 16, (8, 8, 1, 0));
                break;
            case Mnemonic.Unpckhpd or Mnemonic.Punpckhqdq when n.OpCount == 2 && n.Op0Register.IsXMM():
                // Destination bytes 8 to 15 move to 0 to 7; source bytes 8 to 15 go to 8 to 15.
                handled = Permute(destination, Resolve(1, false), 16, (0, 8, 0, 8), (8, 8, 1, 8));
                break;
            case Mnemonic.Shufps when n.OpCount == 3 && n.Op0Register.IsXMM():
            {
                // Each 2-bit field picks a dword: the low two come from the destination and the
                // high two from the source. For example, 0x1B (fields 3, 2, 1, 0) gives
                // destination dwords 3 and 2, then source dwords 1 and 0.
                var order = (int)n.GetImmediate(2);
                handled = Permute(destination, Resolve(1, false), 16, (0, 4, 0, (order & 3) * 4), (4, 4, 0, (order >> 2 & 3) * 4),
                    (8, 4, 1, (order >> 4 & 3) * 4), (12, 4, 1, (order >> 6 & 3) * 4));
                break;
            }
            case Mnemonic.Shufpd when n.OpCount == 3 && n.Op0Register.IsXMM():
            {
                var order = (int)n.GetImmediate(2);
                // Bit 0 picks the destination qword for bytes 0 to 7, and bit 1 picks the source
                // qword for bytes 8 to 15.
                handled = Permute(destination, Resolve(1, false), 16, (0, 8, 0, (order & 1) * 8), (8, 8, 1, (order >> 1 & 1) * 8));
                break;
            }
            case Mnemonic.Pshufd when n.OpCount == 3 && n.Op0Register.IsXMM():
            {
                // All four dwords come from the source, e.g. an immediate of 0 repeats source
                // dword 0 four times.
                var order = (int)n.GetImmediate(2);
                handled = Permute(destination, Resolve(1, false), 16, (0, 4, 1, (order & 3) * 4), (4, 4, 1, (order >> 2 & 3) * 4),
                    (8, 4, 1, (order >> 4 & 3) * 4), (12, 4, 1, (order >> 6 & 3) * 4));
                break;
            }
            default:
                // Any other instruction is modelled only when AggregateNativeComputation describes
                // it as a lane operation.
                handled = AggregateNativeComputation.Describe(n) is { } operation && Compute(operation);
                break;
        }

        if (!handled)
        {
            // Reads recorded for an abandoned attempt stay harmless; only the writes are redone generically.
            return false;
        }

        // The queued writes land after every read of the same instruction, so those reads see the
        // destination as it was before this instruction.
        list.AddRange(pending);
        return true;

        // Each lane combines the destination lane, when the operation reads it, and the source
        // lane into one Computation value; a lane with any unknown input is stored as unknown
        // bytes.
        bool Compute(AggregateNativeComputation.Operation operation)
        {
            // Only XMM destinations are computed, and a register source must have tracked storage.
            if (!n.Op0Register.IsXMM() || n.Op1Kind == OpKind.Register && !Tracked(n.Op1Register))
                return false;
            var source = Resolve(1, false);
            var outputs = new object?[operation.Lanes];
            for (var lane = 0; lane < operation.Lanes; lane++)
            {
                var inputs = new List<AggregateByteValue>();
                if (operation.ReadsDestination)
                    inputs.Add(Value(destination, lane * operation.InputWidth, operation.InputWidth) as AggregateByteValue ??
                               new AggregateByteValue.Unknown("destination-lane"));
                inputs.Add(Value(source, lane * operation.InputWidth, operation.InputWidth) as AggregateByteValue ??
                           new AggregateByteValue.Unknown("source-lane"));
                outputs[lane] = inputs.Any(input => input is AggregateByteValue.Unknown)
                    ? null
                    : new AggregateByteValue.Computation(row, lane, operation.Code, operation.Result, operation.Input,
                        operation.OutputWidth, inputs.ToArray());
            }

            for (var lane = 0; lane < operation.Lanes; lane++)
                Put(destination, lane * operation.OutputWidth, operation.OutputWidth, outputs[lane]);
            // Zeroes the bytes from the end of the last output lane up to byte 15, e.g. one 4-byte
            // lane leaves 12 zero bytes at 4 to 15.
            if (operation.ClearUpper)
                Zero(destination, operation.Lanes * operation.OutputWidth, 16 - operation.Lanes * operation.OutputWidth);
            return true;
        }
    }

    /// <summary>
    /// A register is tracked when Storage maps it to a storage.
    /// </summary>
    private bool Tracked(Register register) => Storage(register) is not null;
}
