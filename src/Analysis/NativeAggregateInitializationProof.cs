/*
 * Symbolically executes the native body path by path, holding general registers, XMM registers,
 * the output aggregate and the stack frame as abstract values: partly known bits, or a pointer
 * kind plus a displacement. Prove seeds the entry state and drives pending paths through Step,
 * which handles control flow and passes other instructions to Execute. Load turns reads of the
 * method info, class, field table and RGCTX data into further values by the Schema offsets, while
 * Store writes only into the output and frame regions. Each normal return is turned by Outcome
 * into a per-field list, which must equal the list from every earlier return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves, by walking every path of a fully shared native body, what it leaves in the value-type aggregate it
/// initialises: each field of the output ends up holding the input reference itself, one field read from the input
/// object, or zero. The body is an aggregate constructor (output in RCX, input in RDX, method info in R8) or, with
/// <c>returnBuffer</c>, a factory on the input (input in RCX, generic return buffer in RDX, method info in R8).
/// Field offsets and sizes reached through the method info's class, its RGCTX entries and their field tables are
/// resolved against the reduced types the caller supplies. Any write the proof cannot place, any call it cannot
/// account for, or paths that disagree on the outcome refuse the proof.
/// </summary>
internal static class NativeAggregateInitializationProof
{
    /// <summary>
    /// Where Outcome says a field's final bytes came from.
    /// </summary>
    internal enum Source
    {
        Input,
        InputField,
        Zero,
    }

    /// <summary>One field of a reduced type: its offset (-1 when it has no instance storage) and its inline size.</summary>
    internal readonly record struct Field(int Offset, int Size);

    /// <summary>A type reduced to what native code can observe of it: inline size, value-type-ness and its field table.</summary>
    internal sealed class Type(int size, bool isValueType, IReadOnlyList<Field> fields)
    {
        internal int Size { get; } = size;
        internal bool IsValueType { get; } = isValueType;

        /// <summary>Indexed like the runtime class's field table (declaration order, static fields included).</summary>
        internal IReadOnlyList<Field> Fields { get; } = fields;
    }

    /// <summary>What one field of the output holds on every normal return.</summary>
    internal sealed record Effect(Source Source, int Offset, int Width, long InputOffset = 0);

    /// <summary>The runtime struct offsets the body reads.</summary>
    internal sealed record Schema(
        long KlassOffset,
        long RgctxDataOffset,
        long FieldsOffset,
        long ActualSizeOffset,
        long ByvalArgFlagsOffset,
        long Flags1Offset,
        long FieldInfoSize,
        long FieldParentOffset,
        long FieldOffsetOffset,
        long ObjectHeaderSize);

    /// <summary>
    /// Counts loop iterations over all paths together, including those that stop at a seen join or
    /// jump over a barrier. Running out refuses with "budget".
    /// </summary>
    private const int StepBudget = 60000;
    /// <summary>
    /// Frame offsets count from RSP at entry, where offset 0 holds the return address. InBounds
    /// allows stores below it and from 8 up to this end, which are the 32 bytes Call marks unknown
    /// above each callee's return address.
    /// </summary>
    private const int HomeAreaEnd = 40;
    /// <summary>
    /// The only bit of the type word at ByvalArgFlagsOffset that Load reports as known; it is set
    /// exactly when Type.IsValueType.
    /// </summary>
    private const long ValueTypeBit = unchecked((long)0x80000000UL);

    /// <summary>
    /// Registers that every accepted call clobbers, unless Call explicitly keeps them.
    /// </summary>
    private static readonly Register[] VolatileRegisters =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    private enum Kind
    {
        /// <summary>
        /// The default Value. A missing register entry or an unmatched read yields this.
        /// </summary>
        Unknown,
        /// <summary>
        /// Offset holds the bits and Mask marks which of them are known.
        /// </summary>
        Bits,
        Input,
        /// <summary>
        /// A value read from the input object; Offset is the field offset and Width its size.
        /// </summary>
        InputField,
        Output,
        Frame,
        MethodInfo,
        /// <summary>
        /// The runtime class of Type; Owner marks the class whose RGCTX data Load may follow.
        /// </summary>
        Klass,
        Fields,
        Data,
        /// <summary>
        /// An RGCTX entry that calleeType could not resolve. Offset holds its slot index, which
        /// Call passes to leaf.
        /// </summary>
        Slot,
    }

    // Bits: Offset holds the value, Mask the bits known. Pointers: Offset is the displacement from the base.
    private readonly record struct Value(Kind Kind, long Offset = 0, long Mask = 0, int Width = 8,
        Type? Type = null, bool Owner = false)
    {
        /// <summary>
        /// All 64 bits are known.
        /// </summary>
        internal bool IsConstant => Kind == Kind.Bits && Mask == -1L;
        /// <summary>
        /// Only these kinds move with Add. InputField and Slot are values rather than addresses, so
        /// adding a non-zero amount makes them unknown.
        /// </summary>
        internal bool IsPointer => Kind is Kind.Input or Kind.Output or Kind.Frame or Kind.MethodInfo or Kind.Klass
            or Kind.Fields or Kind.Data;

        /// <summary>
        /// Part of the state keys. The identity hash keeps two distinct Type instances apart even
        /// when their contents are equal.
        /// </summary>
        internal string Describe() => Kind switch
        {
            Kind.Unknown => "?",
            Kind.Bits => $"b{Offset:X}/{Mask:X}",
            _ => $"{Kind}{Offset}/{Width}/{(Type == null ? 0 : RuntimeHelpers.GetHashCode(Type))}/{Owner}",
        };
    }

    private static Value Constant(long value) => new(Kind.Bits, value, -1L);

    private static readonly Value Unknown = default;

    /// <summary>
    /// Offset is relative to the start of the region, or of the slice the piece came from.
    /// </summary>
    private readonly record struct Piece(long Offset, int Width, Value Value)
    {
        internal long End => Offset + Width;
    }

    /// <summary>
    /// The operands of the last flag-setting instruction, evaluated only when a condition is read;
    /// a null Flags means the flags are unknown.
    /// </summary>
    private sealed record Flags(Mnemonic Operation, Value Left, Value Right, int Width);

    /// <summary>Byte-addressed contents of a tracked region, as pieces of known values.</summary>
    private sealed class Bytes
    {
        /// <summary>
        /// Write keeps these sorted by offset and non-overlapping, which Read, Slice and
        /// CoveredByZero depend on.
        /// </summary>
        internal List<Piece> Pieces = [];

        internal Bytes Copy() => new() { Pieces = [.. Pieces] };

        /// <summary>
        /// Example: with [0,8) holding the constant 0x1122334455667788, writing 2 bytes at 2 leaves
        /// [0,2) = 0x7788, [4,8) = 0x11223344 and the new [2,4). A trimmed pointer piece becomes
        /// unknown instead.
        /// </summary>
        internal void Write(long offset, int width, Value value)
        {
            var end = offset + width;
            var kept = new List<Piece>();
            foreach (var piece in Pieces)
            {
                if (piece.End <= offset || piece.Offset >= end)
                {
                    kept.Add(piece);
                    continue;
                }

                if (piece.Offset < offset)
                    kept.Add(Trim(piece, piece.Offset, (int)(offset - piece.Offset)));
                if (piece.End > end)
                    kept.Add(Trim(piece, end, (int)(piece.End - end)));
            }

            kept.Add(new(offset, width, value));
            kept.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            Pieces = kept;
        }

        /// <summary>
        /// Writes pieces from Slice back at a base offset, so Slice followed by Put copies bytes
        /// from one place to another.
        /// </summary>
        internal void Put(long offset, IEnumerable<Piece> pieces)
        {
            foreach (var piece in pieces)
                Write(offset + piece.Offset, piece.Width, piece.Value);
        }

        /// <summary>
        /// An exact piece returns its value of any kind. A narrower read inside a known-bits piece
        /// of up to 8 bytes extracts those bytes. Otherwise the range reads as zero only if zero
        /// pieces cover it without a gap, and as unknown in every other case.
        /// </summary>
        internal Value Read(long offset, int width)
        {
            foreach (var piece in Pieces)
            {
                if (piece.Offset == offset && piece.Width == width)
                    return piece.Value;
                if (piece.Offset <= offset && piece.End >= offset + width && width <= 8 && piece.Value.Kind == Kind.Bits)
                    return Extract(piece.Value, (int)(offset - piece.Offset), width);
            }

            return CoveredByZero(offset, width) ? Constant(0) : Unknown;
        }

        /// <summary>The contents of [offset, offset + width) relative to offset, unknown where nothing is known.</summary>
        internal List<Piece> Slice(long offset, int width)
        {
            // Example: with only [4,8) known zero, Slice(0, 16) gives [0,4) unknown, [4,8) zero
            // and [8,16) unknown, all relative to offset 0.
            var end = offset + width;
            var result = new List<Piece>();
            var at = offset;
            foreach (var piece in Pieces)
            {
                if (piece.End <= offset || piece.Offset >= end)
                    continue;
                if (piece.Offset > at)
                    result.Add(new(at - offset, (int)(piece.Offset - at), Unknown));
                var start = Math.Max(piece.Offset, offset);
                var stop = Math.Min(piece.End, end);
                var part = start == piece.Offset && stop == piece.End
                    ? piece
                    : Trim(piece, start, (int)(stop - start));
                result.Add(part with { Offset = start - offset });
                at = stop;
            }

            if (at < end)
                result.Add(new(at - offset, (int)(end - at), Unknown));
            return result;
        }

        private bool CoveredByZero(long offset, int width)
        {
            // Pieces are sorted, so a piece starting past the covered end marks a gap, and the
            // range is then not known zero.
            var at = offset;
            foreach (var piece in Pieces.Where(p => p.End > offset && p.Offset < offset + width))
            {
                if (piece.Offset > at || !IsZero(piece.Value, piece.Width))
                    return false;
                at = Math.Max(at, piece.End);
            }

            return at >= offset + width;
        }

        /// <summary>
        /// A zero piece stays zero at any width, and known bits of up to 8 bytes are extracted. Any
        /// other part, such as a slice of a pointer, becomes unknown.
        /// </summary>
        private static Piece Trim(Piece piece, long start, int width)
        {
            if (IsZero(piece.Value, piece.Width))
                return new(start, width, Constant(0));
            return new(start, width,
                piece.Value.Kind == Kind.Bits && width <= 8 && piece.Width <= 8
                    ? Extract(piece.Value, (int)(start - piece.Offset), width)
                    : Unknown);
        }

        /// <summary>
        /// Lists the pieces in offset order, so equal contents give equal keys.
        /// </summary>
        internal string Key() => string.Join(",", Pieces.Select(p => $"{p.Offset}:{p.Width}={p.Value.Describe()}"));
    }

    /// <summary>
    /// Registers hold only full 64-bit general registers and Vectors hold 16-byte piece lists per
    /// XMM register. A missing entry in either means unknown.
    /// </summary>
    private sealed class State
    {
        internal Dictionary<Register, Value> Registers = new();
        internal Dictionary<Register, List<Piece>> Vectors = new();
        internal Bytes Output = new();
        internal Bytes Frame = new();
        internal Flags? Flags;

        /// <summary>
        /// Values and Flags are immutable, so copying the dictionaries, piece lists and byte
        /// regions is enough to let two paths diverge.
        /// </summary>
        internal State Copy() => new()
        {
            Registers = new(Registers),
            Vectors = Vectors.ToDictionary(p => p.Key, p => p.Value.ToList()),
            Output = Output.Copy(),
            Frame = Frame.Copy(),
            Flags = Flags,
        };

        /// <summary>
        /// Registers are ordered so that two identical abstract states at the same address give the
        /// same string; Prove uses this to end repeated walks at joins.
        /// </summary>
        internal string Key(ulong ip)
        {
            var key = new StringBuilder();
            key.Append(ip).Append('|');
            foreach (var (register, value) in Registers.OrderBy(p => p.Key))
                key.Append(register).Append('=').Append(value.Describe()).Append(';');
            key.Append('|');
            foreach (var (register, pieces) in Vectors.OrderBy(p => p.Key))
                key.Append(register).Append('=')
                    .Append(string.Join(",", pieces.Select(p => $"{p.Offset}:{p.Width}={p.Value.Describe()}"))).Append(';');
            key.Append('|').Append(Output.Key()).Append('|').Append(Frame.Key()).Append('|');
            if (Flags != null)
                key.Append(Flags.Operation).Append(Flags.Left.Describe()).Append(Flags.Right.Describe()).Append(Flags.Width);
            return key.ToString();
        }
    }

    /// <summary>
    /// calleeType maps an RGCTX slot index to a reduced type, and inputFields lists the fields that
    /// may be read from the input. The callbacks classify call targets for Call and Step. On null,
    /// reason names the refusal, mostly with the address where it arose; on success it is
    /// "accepted".
    /// </summary>
    internal static IReadOnlyList<Effect>? Prove(
        IReadOnlyList<Instruction> instructions,
        Schema schema,
        Type output,
        Func<int, Type?> calleeType,
        Field[] inputFields,
        WriteBarrierRecovery.BitmapRegion[] barriers,
        Func<ulong, Type, bool> trustedStatic,
        Func<ulong, bool> isBlockFill,
        Func<ulong, bool> isNoReturn,
        out string? reason,
        bool returnBuffer = false,
        Type? inputType = null,
        Func<int, ulong, IReadOnlyList<Effect>?>? leaf = null,
        Func<ulong, bool>? isBlockCopy = null,
        Func<ulong, Register, bool>? unobservable = null,
        Func<ulong, Register, bool>? preservedUnread = null)
    {
        // reason is set before each check, so every early return carries the right one.
        reason = "empty";
        if (instructions.Count == 0 || schema == null || output == null)
            return null;
        reason = "output-kind";
        if (!output.IsValueType || output.Size <= 0)
            return null;

        // Maps each address to its first index; Step resolves fall-through and in-body branch
        // targets through it.
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < instructions.Count; i++)
            positions.TryAdd(instructions[i].IP, i);
        var start = instructions[0].IP;
        // One past the last instruction. A jump into [start, end) that is not in positions lands
        // mid-instruction and is refused.
        var end = instructions[^1].NextIP;

        // Branch targets are where paths meet; states are compared only there.
        var joins = new HashSet<ulong>();
        foreach (var row in instructions)
            if (row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch &&
                row.Op0Kind == OpKind.NearBranch64)
                joins.Add(row.NearBranchTarget);

        var info = new InstructionInfoFactory();
        // For each barrier region, records its join and every register written inside it; the walk
        // skips those instructions entirely.
        var skipped = new Dictionary<ulong, (ulong Join, HashSet<Register> Written)>();
        foreach (var region in barriers ?? [])
        {
            var written = new HashSet<Register>();
            foreach (var row in instructions.Where(r => r.IP >= region.Start && r.IP < region.End))
                foreach (var used in info.GetInfo(row).GetUsedRegisters())
                    if (Writes(used.Access))
                        written.Add(used.Register);
            skipped[region.Start] = (region.Join, written);
            joins.Add(region.Join);
        }

        // The type whose class the method info names: the input's type for a factory, the output's
        // otherwise. Only its class gets Owner and so access to RGCTX data.
        var ownerType = returnBuffer ? inputType : output;
        // RSP starts at the frame base and R8 holds the method info. RCX and RDX hold the output
        // and input for a constructor, or the input and return buffer for a factory.
        var entry = new State();
        entry.Registers[Register.RSP] = new(Kind.Frame);
        entry.Registers[returnBuffer ? Register.RCX : Register.RDX] = new(Kind.Input);
        entry.Registers[returnBuffer ? Register.RDX : Register.RCX] = new(Kind.Output);
        entry.Registers[Register.R8] = new(Kind.MethodInfo);

        // The walk is depth first: Step's first successor continues in place and the rest are
        // pushed here.
        var pending = new Stack<(int Index, State State)>();
        pending.Push((0, entry));
        var seen = new HashSet<string>();
        IReadOnlyList<Effect>? agreed = null;
        var budget = StepBudget;
        string failure = "none";

        while (pending.Count > 0)
        {
            var (index, state) = pending.Pop();
            while (true)
            {
                if (--budget < 0)
                {
                    reason = "budget";
                    return null;
                }

                if (index < 0 || index >= instructions.Count)
                {
                    reason = "flow";
                    return null;
                }

                var row = instructions[index];
                // A path that reaches a join in a state already seen there ends. Without this,
                // loops would run until the budget is spent.
                if (joins.Contains(row.IP) && !seen.Add(state.Key(row.IP)))
                    break;

                // Entering a barrier makes every register it may write unknown and drops the
                // flags, then resumes the walk at its join.
                if (skipped.TryGetValue(row.IP, out var barrier))
                {
                    foreach (var register in barrier.Written)
                        Clobber(state, register);
                    state.Flags = null;
                    if (!positions.TryGetValue(barrier.Join, out index))
                    {
                        reason = $"barrier-join@{row.IP:X}";
                        return null;
                    }

                    continue;
                }

                if (!Step(row, state, out var successors, out var completed))
                {
                    reason = $"{failure}@{row.IP:X}";
                    return null;
                }

                // Effects are records compared in order, and Outcome sorts by offset, so equal
                // outcomes give equal lists.
                if (completed)
                {
                    if (!Outcome(state, out var effects))
                    {
                        reason = $"{failure}@{row.IP:X}";
                        return null;
                    }

                    if (agreed != null && !agreed.SequenceEqual(effects))
                    {
                        reason = $"paths-disagree@{row.IP:X}";
                        return null;
                    }

                    agreed = effects;
                    break;
                }

                // No successors means the path ended at a no-return call, a trap or a branch
                // leaving the body. Such a path contributes no outcome.
                if (successors.Count == 0)
                    break;
                for (var i = 1; i < successors.Count; i++)
                    pending.Push(successors[i]);
                (index, state) = successors[0];
            }
        }

        // Refused when no path reached a normal return.
        if (agreed == null)
        {
            reason = "no-return";
            return null;
        }

        reason = "accepted";
        return agreed;

        // Records why for reason and returns false, so callers can write return Fail(...).
        bool Fail(string why)
        {
            failure = why;
            return false;
        }

        // One instruction: either the successor states, or a completed normal return.
        bool Step(Instruction row, State state, out List<(int Index, State State)> successors, out bool completed)
        {
            successors = [];
            completed = false;
            // Locked and repne-prefixed instructions are not modelled.
            if (row.IsInvalid || row.HasLockPrefix || row.HasRepnePrefix)
                return Fail("prefix");

            // -1 when the fall-through leaves the body; the index check in the loop then refuses
            // with "flow".
            var next = positions.TryGetValue(row.NextIP, out var following) ? following : -1;
            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    // Accepted only for a plain near return with RSP back at the entry frame base,
                    // that is, with balanced pushes, pops and stack adjustments.
                    if (row.Code != Code.Retnq || !IsFrameBase(Read(state, Register.RSP)))
                        return Fail("return");
                    completed = true;
                    return true;
                // Ends the path with no successors.
                case FlowControl.Interrupt:
                case FlowControl.Exception:
                    // Unreachable padding after a call that does not return, or a deliberate trap.
                    return true;
                case FlowControl.IndirectBranch:
                case FlowControl.IndirectCall:
                    return Fail("indirect");
                case FlowControl.Call:
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return Fail("call-kind");
                    // A call that does not return ends the path here.
                    if (isNoReturn(row.NearBranchTarget))
                        return true;
                    if (!Call(row, row.NearBranchTarget, state))
                        return false;
                    successors.Add((next, state));
                    return true;
                case FlowControl.UnconditionalBranch:
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return Fail("jump-kind");
                    if (positions.TryGetValue(row.NearBranchTarget, out var target))
                    {
                        successors.Add((target, state));
                        return true;
                    }

                    if (row.NearBranchTarget >= start && row.NearBranchTarget < end)
                        return Fail("jump-target");
                    if (isNoReturn(row.NearBranchTarget))
                        return true;
                    // A tail call: the callee returns straight to this body's caller.
                    if (!IsFrameBase(Read(state, Register.RSP)) || !Call(row, row.NearBranchTarget, state))
                        return Fail(failure == "none" ? "tail-call" : failure);
                    completed = true;
                    return true;
                case FlowControl.ConditionalBranch:
                {
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return Fail("branch-kind");
                    // True or false when the flags decide the branch, null when they do not.
                    var taken = Condition(row.ConditionCode, state.Flags);
                    var inside = positions.TryGetValue(row.NearBranchTarget, out var branchTarget);
                    // The body may be left only towards a no-return target, or when the branch is
                    // known not taken.
                    if (!inside && !isNoReturn(row.NearBranchTarget) && taken != false)
                        return Fail("branch-target");
                    // When the flags are unknown the fall-through gets a copy, so the two paths do
                    // not share mutable state. A taken branch to an outside no-return target adds
                    // no successor.
                    if (taken != true)
                        successors.Add((next, taken == null ? state.Copy() : state));
                    if (taken != false && inside)
                        successors.Add((branchTarget, state));
                    return true;
                }
                case FlowControl.Next:
                    break;
                default:
                    return Fail("flow-control");
            }

            // Execute may split the path for a conditional move, giving two successors at the same
            // next index.
            if (!Execute(row, state, out var alternative))
                return false;
            successors.Add((next, state));
            if (alternative != null)
                successors.Add((next, alternative));
            return true;
        }

        bool Execute(Instruction row, State state, out State? alternative)
        {
            alternative = null;
            switch (row.Mnemonic)
            {
                case Mnemonic.Nop:
                case Mnemonic.Prefetchnta:
                case Mnemonic.Prefetcht0:
                case Mnemonic.Prefetcht1:
                case Mnemonic.Prefetcht2:
                    return true;
                case Mnemonic.Mov when row.OpCount == 2:
                {
                    // The destination's width decides how many bytes a memory source is read as.
                    var width = Width(row, 0);
                    return Write(row, 0, state, Operand(row, 1, state, width));
                }
                case Mnemonic.Movzx:
                {
                    // Only known bits survive a zero-extension; Truncate then marks the upper
                    // bytes known zero.
                    var value = Operand(row, 1, state, Width(row, 1));
                    return Write(row, 0, state, value.Kind == Kind.Bits ? Truncate(value, Width(row, 1)) : Unknown);
                }
                case Mnemonic.Movsx:
                case Mnemonic.Movsxd:
                {
                    var source = Width(row, 1);
                    var value = Operand(row, 1, state, source);
                    // Sign-extension is modelled for constants only.
                    return Write(row, 0, state, value.IsConstant ? Constant(SignExtend(value.Offset, source)) : Unknown);
                }
                case Mnemonic.Lea:
                    // Writes the computed address itself, with no memory read.
                    return Write(row, 0, state, Address(row, state));
                case Mnemonic.Xchg when row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register:
                {
                    // Both are read before either is written, so the swap sees the old values.
                    var left = Read(state, row.Op0Register);
                    var right = Read(state, row.Op1Register);
                    return Write(row, 0, state, right) && Write(row, 1, state, left);
                }
                case Mnemonic.Push:
                {
                    var value = Operand(row, 0, state, 8);
                    // The new top must still lie in the frame. Negative offsets below the return
                    // address are within InBounds.
                    var stack = Add(Read(state, Register.RSP), -8);
                    if (stack.Kind != Kind.Frame)
                        return Fail("stack");
                    state.Registers[Register.RSP] = stack;
                    return Store(state, stack, 8, value);
                }
                case Mnemonic.Pop:
                {
                    var stack = Read(state, Register.RSP);
                    if (stack.Kind != Kind.Frame)
                        return Fail("stack");
                    var value = Load(state, stack, 8);
                    state.Registers[Register.RSP] = Add(stack, 8);
                    return Write(row, 0, state, value);
                }
                case Mnemonic.Add or Mnemonic.Sub or Mnemonic.And or Mnemonic.Or or Mnemonic.Xor
                    when row.OpCount == 2:
                {
                    var width = Width(row, 0);
                    var left = Operand(row, 0, state, width);
                    var right = Operand(row, 1, state, width);
                    var same = row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                               row.Op0Register == row.Op1Register;
                    // xor r, r yields zero even when r is unknown.
                    var result = row.Mnemonic is Mnemonic.Xor && same ? Constant(0) : Binary(row.Mnemonic, left, right);
                    // sub is recorded as a compare so its conditions match cmp's, and the logic
                    // operations as a test of the result with itself.
                    state.Flags = row.Mnemonic switch
                    {
                        Mnemonic.Sub => new Flags(Mnemonic.Cmp, left, right, width),
                        Mnemonic.Add => new Flags(Mnemonic.Add, left, right, width),
                        _ => new Flags(Mnemonic.Test, result, result, width),
                    };
                    // A 4-byte result then clears the register's upper half in WriteRegister.
                    return Write(row, 0, state, Truncate(result, width));
                }
                case Mnemonic.Cmp or Mnemonic.Test:
                {
                    var width = Width(row, 0);
                    state.Flags = new Flags(row.Mnemonic, Operand(row, 0, state, width), Operand(row, 1, state, width),
                        width);
                    return true;
                }
                // Only an immediate bit index is modelled; the register form goes to Generic.
                case Mnemonic.Bt when row.Op1Kind != OpKind.Register:
                {
                    var width = Width(row, 0);
                    state.Flags = new Flags(Mnemonic.Bt, Operand(row, 0, state, width), Operand(row, 1, state, 1), width);
                    return true;
                }
                case Mnemonic.Imul when row.OpCount == 3:
                {
                    var width = Width(row, 0);
                    var left = Operand(row, 1, state, width);
                    var right = Operand(row, 2, state, width);
                    state.Flags = null;
                    return Write(row, 0, state,
                        left.IsConstant && right.IsConstant ? Truncate(Constant(left.Offset * right.Offset), width) : Unknown);
                }
                case Mnemonic.Shl or Mnemonic.Shr or Mnemonic.Sar when row.OpCount == 2:
                {
                    var width = Width(row, 0);
                    var value = Operand(row, 0, state, width);
                    var count = Operand(row, 1, state, 1);
                    state.Flags = null;
                    if (!value.IsConstant || !count.IsConstant)
                        return Write(row, 0, state, Unknown);
                    // The count is masked as the hardware masks it: for example shl eax, 33 shifts
                    // a 4-byte value by 1. The flags become unknown.
                    var shift = (int)(count.Offset & (width == 8 ? 63 : 31));
                    var bits = Truncate(value, width).Offset;
                    var result = row.Mnemonic switch
                    {
                        Mnemonic.Shl => bits << shift,
                        Mnemonic.Shr => (long)((ulong)bits >> shift),
                        _ => SignExtend(bits, width) >> shift,
                    };
                    return Write(row, 0, state, Truncate(Constant(result), width));
                }
                case Mnemonic.Neg or Mnemonic.Not or Mnemonic.Inc or Mnemonic.Dec:
                {
                    var width = Width(row, 0);
                    var value = Operand(row, 0, state, width);
                    state.Flags = null;
                    if (!value.IsConstant)
                        return Write(row, 0, state, Unknown);
                    var result = row.Mnemonic switch
                    {
                        Mnemonic.Neg => -value.Offset,
                        Mnemonic.Not => ~value.Offset,
                        Mnemonic.Inc => value.Offset + 1,
                        _ => value.Offset - 1,
                    };
                    return Write(row, 0, state, Truncate(Constant(result), width));
                }
                case Mnemonic.Cmovo or Mnemonic.Cmovno or Mnemonic.Cmovb or Mnemonic.Cmovae or Mnemonic.Cmove
                    or Mnemonic.Cmovne or Mnemonic.Cmovbe or Mnemonic.Cmova or Mnemonic.Cmovs or Mnemonic.Cmovns
                    or Mnemonic.Cmovp or Mnemonic.Cmovnp or Mnemonic.Cmovl or Mnemonic.Cmovge or Mnemonic.Cmovle
                    or Mnemonic.Cmovg:
                {
                    var width = Width(row, 0);
                    var moved = Operand(row, 1, state, width);
                    var condition = Condition(row.ConditionCode, state.Flags);
                    // Known false: the destination is rewritten with its own value, so a 4-byte
                    // cmov still zero-extends the register as x86 does.
                    if (condition == false)
                        return Write(row, 0, state, Operand(row, 0, state, width));
                    if (condition == null)
                    {
                        // Unknown condition: the alternative state takes the unmoved value and the
                        // current one the moved value, and both go on to the next instruction.
                        alternative = state.Copy();
                        if (!Write(row, 0, alternative, Operand(row, 0, alternative, width)))
                            return false;
                    }

                    return Write(row, 0, state, moved);
                }
                case Mnemonic.Seto or Mnemonic.Setno or Mnemonic.Setb or Mnemonic.Setae or Mnemonic.Sete
                    or Mnemonic.Setne or Mnemonic.Setbe or Mnemonic.Seta or Mnemonic.Sets or Mnemonic.Setns
                    or Mnemonic.Setp or Mnemonic.Setnp or Mnemonic.Setl or Mnemonic.Setge or Mnemonic.Setle
                    or Mnemonic.Setg:
                {
                    var condition = Condition(row.ConditionCode, state.Flags);
                    // Sets the byte register to a known 0 or 1 when the flags decide it.
                    return Write(row, 0, state, condition is { } known ? Constant(known ? 1 : 0) : Unknown);
                }
                case Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqu or Mnemonic.Movdqa when row.OpCount == 2:
                    return VectorMove(row, state, 16);
                case Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movq or Mnemonic.Movd
                    when row.OpCount == 2 && row.Op0Kind is OpKind.Register or OpKind.Memory &&
                         row.Op1Kind is OpKind.Register or OpKind.Memory:
                    return VectorMove(row, state, row.Mnemonic is Mnemonic.Movsd or Mnemonic.Movq ? 8 : 4);
                // Zeroing idiom: the whole XMM register becomes known zero whatever it held.
                case Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor
                    when row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                         row.Op0Register == row.Op1Register && row.Op0Register.IsXMM():
                    state.Vectors[row.Op0Register] = [new(0, 16, Constant(0))];
                    return true;
                case Mnemonic.Stosb or Mnemonic.Stosd or Mnemonic.Stosq when row.HasRepPrefix:
                    return RepeatStore(row, state);
            }

            return Generic(row, state);
        }

        // Anything not modelled may only write registers and flags; what it writes becomes unknown.
        bool Generic(Instruction row, State state)
        {
            if (row.HasRepPrefix)
                return Fail("repeat");
            var used = info.GetInfo(row);
            // Memory writes are refused, since an untracked store could change the output or
            // frame.
            if (used.GetUsedMemory().Any(m => Writes(m.Access)))
                return Fail($"write-{row.Mnemonic}");
            foreach (var register in used.GetUsedRegisters())
                if (Writes(register.Access))
                {
                    // The stack pointer may change only through the modelled push, pop and
                    // arithmetic.
                    if (register.Register.GetFullRegister() == Register.RSP)
                        return Fail("stack-pointer");
                    Clobber(state, register.Register);
                }

            // Any flag change leaves the flags unknown.
            if (row.RflagsModified != RflagsBits.None)
                state.Flags = null;
            return true;
        }

        bool RepeatStore(Instruction row, State state)
        {
            var element = row.Mnemonic switch { Mnemonic.Stosb => 1, Mnemonic.Stosd => 4, _ => 8 };
            var count = Read(state, Register.RCX);
            var value = Truncate(Read(state, Register.RAX), element);
            var destination = Read(state, Register.RDI);
            // Only zero fills with a known count of at most 4096 elements are accepted. For
            // example, rep stosq with RCX = 4 zeroes 32 bytes at RDI, advances RDI by 32 and
            // leaves RCX at 0.
            if (!count.IsConstant || count.Offset < 0 || count.Offset > 4096 || !IsZero(value, element))
                return Fail("repeat-store");
            var total = (int)(count.Offset * element);
            if (total > 0 && !Store(state, destination, total, Constant(0)))
                return false;
            state.Registers[Register.RDI] = Add(destination, total);
            state.Registers[Register.RCX] = Constant(0);
            return true;
        }

        bool VectorMove(Instruction row, State state, int width)
        {
            List<Piece> pieces;
            if (row.Op1Kind == OpKind.Register)
            {
                var source = row.Op1Register;
                // From an XMM source only the first width bytes are taken; a piece crossing that
                // edge becomes zero if it was zero and unknown otherwise.
                if (source.IsXMM())
                    pieces = Vector(state, source).Where(p => p.Offset < width)
                        .Select(p => p.End <= width ? p : p with
                        {
                            Width = (int)(width - p.Offset),
                            Value = IsZero(p.Value, p.Width) ? Constant(0) : Unknown,
                        })
                        .ToList();
                else
                    pieces = [new(0, width, Truncate(Read(state, source), width))];
            }
            else
            {
                var address = Address(row, state);
                // A memory source is read byte by byte from a tracked region or the input object.
                // Any other address gives one unknown piece.
                pieces = Region(state, address) is { } region
                    ? region.Slice(address.Offset, width)
                    : address.Kind == Kind.Input
                        ? InputSlice(address.Offset, width)
                        : [new(0, width, Unknown)];
            }

            if (row.Op0Kind == OpKind.Memory)
            {
                var address = Address(row, state);
                // A memory destination must be the output or frame, with the whole width in
                // bounds.
                if (Region(state, address) is not { } region || !InBounds(address, width))
                    return Fail("vector-store");
                region.Put(address.Offset, pieces);
                return true;
            }

            var destination = row.Op0Register;
            if (!destination.IsXMM())
            {
                // A general-register destination takes the piece at offset 0 when its width
                // matches the register. Otherwise it is zero only if every piece is zero, and
                // unknown in any other case.
                state.Registers.Remove(destination.GetFullRegister());
                var low = pieces.FirstOrDefault(p => p.Offset == 0);
                var value = low.Width == destination.GetSize() ? low.Value
                    : pieces.All(p => IsZero(p.Value, p.Width)) ? Constant(0) : Unknown;
                return WriteRegister(state, destination, value);
            }

            // Example: movsd xmm0, [mem] stores [0,8) from memory plus [8,16) as zero.
            if (width == 16 || row.Op1Kind == OpKind.Memory || row.Mnemonic is Mnemonic.Movq or Mnemonic.Movd)
            {
                // Full moves, loads and the integer transfers clear the rest of the register.
                if (width < 16)
                    pieces.Add(new(width, 16 - width, Constant(0)));
                state.Vectors[destination] = pieces;
                return true;
            }

            // Register-to-register scalar moves keep the upper part of the destination.
            var upper = Vector(state, destination).Where(p => p.End > width)
                .Select(p => p.Offset >= width ? p : new Piece(width, (int)(p.End - width),
                    IsZero(p.Value, p.Width) ? Constant(0) : Unknown));
            // For register-to-register scalar moves, a piece of the old destination crossing the
            // edge is reduced to its zero-or-unknown part above width.
            state.Vectors[destination] = [.. pieces, .. upper];
            return true;
        }

        List<Piece> InputSlice(long offset, int width)
        {
            // Example: with an input field at 16 of size 8, InputSlice(16, 16) gives an
            // InputField(16, 8) piece at 0 and unknown bytes at [8,16). Fields only partly inside
            // the range stay unknown.
            var bytes = new Bytes();
            bytes.Write(offset, width, Unknown);
            foreach (var field in inputFields)
                if (field.Offset >= offset && field.Offset + field.Size <= offset + width && field.Size > 0)
                    bytes.Write(field.Offset, field.Size, new(Kind.InputField, field.Offset, Width: field.Size));
            return bytes.Slice(offset, width);
        }

        // Accepts a zero block fill, a bounded block copy, a class-state helper, a leaf
        // initialiser for an unresolved RGCTX slot, or a helper nothing observes, and refuses any
        // other target. Afterwards volatile registers not kept are dropped, XMM0 to XMM5 are
        // dropped, RAX takes the result, and the home area becomes unknown.
        bool Call(Instruction row, ulong target, State state)
        {
            var rcx = Read(state, Register.RCX);
            var rdx = Read(state, Register.RDX);
            var r8 = Read(state, Register.R8);
            Value result;
            var kept = new HashSet<Register>();

            if (isBlockFill(target))
            {
                // Only a fill byte known to be zero and a known non-negative length are accepted;
                // Store checks the destination region and bounds.
                var fill = Truncate(rdx, 1);
                if (!r8.IsConstant || r8.Offset < 0 || !IsZero(fill, 1))
                    return Fail("fill");
                if (r8.Offset > 0 && !Store(state, rcx, (int)r8.Offset, Constant(0)))
                    return false;
                result = rcx;
            }
            else if (isBlockCopy?.Invoke(target) == true)
            {
                // The length must be a known constant from 0 to 4096, and the source must be
                // describable byte by byte even when nothing is copied.
                if (!r8.IsConstant || r8.Offset < 0 || r8.Offset > 4096)
                    return Fail("copy");
                var size = (int)r8.Offset;
                var pieces = Region(state, rdx) is { } source
                    ? source.Slice(rdx.Offset, size)
                    : rdx.Kind == Kind.Input
                        ? InputSlice(rdx.Offset, size)
                        : null;
                if (pieces == null)
                    return Fail("copy-source");
                if (size > 0)
                {
                    if (Region(state, rcx) is not { } destination || !InBounds(rcx, size))
                        return Fail("copy-destination");
                    destination.Put(rcx.Offset, pieces);
                }

                result = rcx;
            }
            else if (rcx is { Kind: Kind.Klass, Offset: 0, Type: { } klass } && trustedStatic(target, klass))
            {
                // Class-state helper of a type without a static constructor: it only hands its class back.
                result = rcx;
                // Registers the helper is known to leave intact stay tracked; RAX still takes the
                // returned class.
                if (preservedUnread != null)
                    kept.UnionWith(VolatileRegisters.Where(r => r != Register.RAX && preservedUnread(target, r)));
            }
            else if (leaf != null && r8.Kind == Kind.Slot)
            {
                // leaf reports what the initialiser behind the slot writes, written at RCX into a
                // destination with room for a whole output.
                var effects = leaf((int)r8.Offset, target);
                if (effects == null)
                    return Fail("leaf");
                if (Region(state, rcx) is not { } destination || !InBounds(rcx, output.Size))
                    return Fail("leaf-output");
                foreach (var effect in effects)
                {
                    // Copied effects are valid only when RDX is the input reference itself.
                    if (effect.Source != Source.Zero && rdx is not { Kind: Kind.Input, Offset: 0 })
                        return Fail("leaf-input");
                    destination.Write(rcx.Offset + effect.Offset, effect.Width, effect.Source switch
                    {
                        Source.Input => new Value(Kind.Input),
                        Source.InputField => new Value(Kind.InputField, effect.InputOffset, Width: effect.Width),
                        _ => Constant(0),
                    });
                }

                result = Unknown;
            }
            else if (unobservable != null && unobservable(target, Register.RSP))
            {
                // A helper nothing observes: registers survive exactly where it is proven to preserve them.
                foreach (var register in state.Registers.Keys.Where(r => r != Register.RSP).ToArray())
                    if (!unobservable(target, register))
                        state.Registers.Remove(register);
                // RAX keeps its value only if the helper preserves it. Each register still present
                // is then kept past the volatile drop below.
                result = Read(state, Register.RAX);
                kept.UnionWith(VolatileRegisters.Where(state.Registers.ContainsKey));
            }
            else
            {
                return Fail("call");
            }

            foreach (var register in VolatileRegisters)
                if (!kept.Contains(register))
                    state.Registers.Remove(register);
            // Only XMM0 to XMM5 are dropped; XMM6 and above keep their contents across the call.
            foreach (var register in state.Vectors.Keys.Where(r => r <= Register.XMM5).ToArray())
                state.Vectors.Remove(register);
            if (!kept.Contains(Register.RAX))
                state.Registers[Register.RAX] = result;
            state.Flags = null;

            // The callee owns the home area above the return address it is given.
            var stack = Read(state, Register.RSP);
            if (stack.Kind != Kind.Frame)
                return Fail("stack");
            state.Frame.Write(stack.Offset, 32, Unknown);
            return true;
        }

        bool Outcome(State state, out List<Effect> effects)
        {
            effects = [];
            // Only fields with storage count, in offset order. Each must be exactly the 8-byte
            // input reference, an input field of the same width, or zero; anything else refuses
            // with the field's offset.
            foreach (var field in output.Fields.Where(f => f.Offset >= 0 && f.Size > 0).OrderBy(f => f.Offset))
            {
                var value = state.Output.Read(field.Offset, field.Size);
                if (value is { Kind: Kind.Input, Offset: 0 } && field.Size == 8)
                    effects.Add(new(Source.Input, field.Offset, 8));
                else if (value.Kind == Kind.InputField && value.Width == field.Size)
                    effects.Add(new(Source.InputField, field.Offset, field.Size, value.Offset));
                else if (IsZero(value, field.Size))
                    effects.Add(new(Source.Zero, field.Offset, field.Size));
                else
                    return Fail($"field-{field.Offset}");
            }

            // An output with no instance fields cannot be proven.
            return effects.Count != 0 || Fail("no-fields");
        }

        Value Operand(Instruction row, int operand, State state, int width)
        {
            switch (row.GetOpKind(operand))
            {
                case OpKind.Register:
                    return Read(state, row.GetOpRegister(operand));
                case OpKind.Memory:
                    return Load(state, Address(row, state), width);
                case OpKind.Immediate8:
                case OpKind.Immediate16:
                case OpKind.Immediate32:
                case OpKind.Immediate64:
                case OpKind.Immediate8to16:
                case OpKind.Immediate8to32:
                case OpKind.Immediate8to64:
                case OpKind.Immediate32to64:
                    // Immediates are cut to the operand width. For example, -1 as a 4-byte operand
                    // becomes 0xFFFFFFFF with the upper bytes known zero.
                    return Truncate(Constant((long)row.GetImmediate(operand)), width);
                default:
                    return Unknown;
            }
        }

        bool Write(Instruction row, int operand, State state, Value value)
        {
            switch (row.GetOpKind(operand))
            {
                case OpKind.Register:
                    return WriteRegister(state, row.GetOpRegister(operand), value);
                case OpKind.Memory:
                    return Store(state, Address(row, state), Width(row, operand), value);
                default:
                    return Fail("operand");
            }
        }

        bool WriteRegister(State state, Register register, Value value)
        {
            if (register.IsXMM())
            {
                // A scalar write into an XMM register leaves the whole register unknown.
                state.Vectors[register] = [new(0, 16, Unknown)];
                return true;
            }

            var full = register.GetFullRegister();
            // Registers outside the 64-bit general families are refused.
            if (!full.IsGPR64())
                return Fail("register");
            var size = register.GetSize();
            if (size == 8)
            {
                // RSP may hold only a frame pointer, and only by a full-width write.
                if (full == Register.RSP && value.Kind != Kind.Frame)
                    return Fail("stack-pointer");
                state.Registers[full] = value;
            }
            else if (full == Register.RSP)
            {
                return Fail("stack-pointer");
            }
            else if (size == 4)
            {
                // A 4-byte write zeroes the upper half, as x86 does.
                state.Registers[full] = Truncate(value, 4);
            }
            else
            {
                // Partial writes keep the untouched upper bytes.
                var old = Read(state, full);
                var low = Truncate(value, size);
                var isHigh = register is Register.AH or Register.BH or Register.CH or Register.DH;
                // Example: RAX holding 0x1234 and a write of 0xFF to AL gives 0x12FF. High-byte
                // writes and non-bit values leave the register unknown.
                state.Registers[full] = !isHigh && old.Kind == Kind.Bits && low.Kind == Kind.Bits
                    ? Merge(old, low, size)
                    : Unknown;
            }

            return true;
        }

        Value Read(State state, Register register)
        {
            var full = register.GetFullRegister();
            if (!full.IsGPR64())
                return Unknown;
            var value = state.Registers.TryGetValue(full, out var known) ? known : Unknown;
            // AH to DH read bits 8 to 15, known only when the whole register is constant.
            if (register is Register.AH or Register.BH or Register.CH or Register.DH)
                return value.IsConstant ? Truncate(Constant(value.Offset >> 8), 1) : Unknown;
            return Truncate(value, register.GetSize());
        }

        Value Address(Instruction row, State state)
        {
            // An FS or GS base is not tracked.
            if (row.SegmentPrefix is Register.FS or Register.GS)
                return Unknown;
            // A RIP-relative address becomes an absolute constant; that is not a region, so a
            // store to it is refused.
            if (row.IsIPRelativeMemoryOperand)
                return Constant((long)row.IPRelativeMemoryAddress);
            var address = row.MemoryBase == Register.None ? Constant(0) : Read(state, row.MemoryBase);
            if (row.MemoryIndex != Register.None)
            {
                var index = Read(state, row.MemoryIndex);
                if (!index.IsConstant)
                    return Unknown;
                // The index must be a known constant, and it is scaled before being added to the
                // base.
                address = Add(address, index.Offset * row.MemoryIndexScale);
            }

            return Add(address, (long)row.MemoryDisplacement64);
        }

        Value Load(State state, Value address, int width)
        {
            var offset = address.Offset;
            switch (address.Kind)
            {
                case Kind.Output:
                    return state.Output.Read(offset, width);
                case Kind.Frame:
                    return state.Frame.Read(offset, width);
                case Kind.Input:
                    // Reading 8 bytes at the input's start yields the class pointer of inputType
                    // when that type is supplied.
                    if (offset == 0 && width == 8 && inputType != null)
                        return new(Kind.Klass, Type: inputType, Owner: ReferenceEquals(inputType, ownerType));
                    return inputFields.Any(f => f.Offset == offset && f.Size == width)
                        ? new(Kind.InputField, offset, Width: width)
                        : Unknown;
                case Kind.MethodInfo:
                    // Only the class field of the method info is known; it points at the owner
                    // type's class.
                    return offset == schema.KlassOffset && width == 8
                        ? new(Kind.Klass, Type: ownerType, Owner: true)
                        : Unknown;
                case Kind.Klass:
                {
                    var type = address.Type;
                    // RGCTX data is followed only from the owner's class, whatever type it
                    // carries.
                    if (offset == schema.RgctxDataOffset && width == 8 && address.Owner)
                        return new(Kind.Data);
                    if (type == null)
                        return Unknown;
                    if (offset == schema.FieldsOffset && width == 8)
                        return new(Kind.Fields, Type: type);
                    // A value type's actual size includes the object header; for example, with
                    // Size 12 and a header of 16 it reads as 28.
                    if (offset == schema.ActualSizeOffset && width == 4)
                        return type.IsValueType ? Constant(type.Size + schema.ObjectHeaderSize) : Unknown;
                    var flag = offset - schema.ByvalArgFlagsOffset;
                    // Reads anywhere within the 4-byte type word are accepted; the requested bytes
                    // are extracted from a word in which only the value-type bit is known.
                    if (flag >= 0 && flag + width <= 4)
                    {
                        // Only the value-type bit of the type word is known.
                        var word = new Value(Kind.Bits, type.IsValueType ? ValueTypeBit : 0, ValueTypeBit);
                        return Truncate(Extract(word, (int)flag, width), width);
                    }

                    return Unknown;
                }
                case Kind.Fields:
                {
                    var type = address.Type!;
                    if (offset < 0 || schema.FieldInfoSize <= 0)
                        return Unknown;
                    // Example: with FieldInfoSize 32 and FieldOffsetOffset 24, offset 88 is index
                    // 2 and member 24, so the read gives field 2's offset. For value types the
                    // header size is added to it.
                    var index = offset / schema.FieldInfoSize;
                    var member = offset % schema.FieldInfoSize;
                    if (index >= type.Fields.Count)
                        return Unknown;
                    if (member == schema.FieldParentOffset && width == 8)
                        return new(Kind.Klass, Type: type, Owner: ReferenceEquals(type, ownerType));
                    if (member == schema.FieldOffsetOffset && width == 4 && type.Fields[(int)index].Offset >= 0)
                        return Constant(type.Fields[(int)index].Offset + (type.IsValueType ? schema.ObjectHeaderSize : 0));
                    return Unknown;
                }
                case Kind.Data:
                {
                    // Only aligned 8-byte reads address a slot. A slot calleeType resolves becomes
                    // a class pointer; any other becomes Slot with its index.
                    if (offset < 0 || offset % 8 != 0 || width != 8)
                        return Unknown;
                    var slot = (int)(offset / 8);
                    return calleeType(slot) is { } type
                        ? new(Kind.Klass, Type: type, Owner: ReferenceEquals(type, ownerType))
                        : new(Kind.Slot, slot);
                }
                default:
                    return Unknown;
            }
        }

        bool Store(State state, Value address, int width, Value value)
        {
            if (Region(state, address) is not { } region)
                return Fail(address.Kind == Kind.Input ? "input-write" : "write");
            if (!InBounds(address, width))
                return Fail(address.Kind == Kind.Output ? "output-extent" : "frame-extent");
            // The stored value is cut to the store width, so a narrow store of a pointer keeps no
            // pointer.
            region.Write(address.Offset, width, Truncate(value, width));
            return true;
        }

        // Example for Frame: offset -16 width 8 and offset 32 width 8 pass, while offset 0 (the
        // return address) and offset 36 width 8 do not.
        bool InBounds(Value address, int width) => address.Kind switch
        {
            Kind.Output => address.Offset >= 0 && address.Offset + width <= output.Size,
            // Locals below the return address, or the incoming home area above it.
            Kind.Frame => address.Offset + width <= HomeAreaEnd && (address.Offset >= 8 || address.Offset + width <= 0),
            _ => false,
        };

        // Pointers the walk derived itself are taken as non-null. The input is non-null only for a
        // factory; for a constructor it may be null.
        bool IsNonNull(Value value) => value.Kind is Kind.Output or Kind.Frame or Kind.MethodInfo or Kind.Klass
            or Kind.Fields or Kind.Data or Kind.Slot || value.Kind == Kind.Input && returnBuffer;

        bool? Condition(ConditionCode code, Flags? flags)
        {
            bool? zero = null, sign = null, carry = null, overflow = null;
            if (flags != null)
            {
                var mask = WidthMask(flags.Width);
                var top = 1L << (flags.Width * 8 - 1);
                switch (flags.Operation)
                {
                    case Mnemonic.Test:
                    {
                        // After a test or logic operation, carry and overflow are clear.
                        carry = overflow = false;
                        if (flags.Left.Kind == Kind.Bits && flags.Right.Kind == Kind.Bits)
                        {
                            var result = Binary(Mnemonic.And, flags.Left, flags.Right);
                            zero = KnownZero(result, mask);
                            sign = (result.Mask & top) != 0 ? (result.Offset & top) != 0 : null;
                        }
                        else if (flags.Left == flags.Right && flags.Width == 8 && IsNonNull(flags.Left))
                        {
                            // Testing a known non-null pointer against itself gives non-zero.
                            zero = false;
                        }

                        break;
                    }
                    case Mnemonic.Cmp:
                    case Mnemonic.Add:
                    {
                        var left = flags.Left;
                        var right = flags.Right;
                        if (left.IsConstant && right.IsConstant)
                        {
                            (zero, sign, carry, overflow) = X86ConditionFlags.AddOrCompare(flags.Operation == Mnemonic.Add,
                                (ulong)(left.Offset & mask), (ulong)(right.Offset & mask), mask, top);
                        }
                        else if (right.IsConstant && (right.Offset & mask) == 0)
                        {
                            // Comparing with zero, or adding zero, leaves the flags of the left
                            // value alone, so its known bits or non-null kind decide them.
                            carry = overflow = false;
                            if (left.Kind == Kind.Bits)
                            {
                                zero = KnownZero(left, mask);
                                sign = (left.Mask & top) != 0 ? (left.Offset & top) != 0 : null;
                            }
                            else if (flags.Width == 8 && IsNonNull(left))
                            {
                                zero = false;
                            }
                        }

                        break;
                    }
                    case Mnemonic.Bt:
                        if (flags.Right.IsConstant && flags.Left.Kind == Kind.Bits)
                        {
                            // The bit index is masked to the operand width, as the hardware does
                            // for a register operand.
                            var bit = 1L << (int)(flags.Right.Offset & (flags.Width * 8 - 1));
                            carry = (flags.Left.Mask & bit) != 0 ? (flags.Left.Offset & bit) != 0 : null;
                        }

                        break;
                }
            }

            return X86ConditionFlags.Evaluate(code, zero, sign, carry, overflow);
        }
    }

    private static bool? KnownZero(Value value, long mask)
    {
        // Fully known bits decide exactly. Otherwise any known one bit proves non-zero; for
        // example, a value with only bit 4 known and set gives false.
        if ((value.Mask & mask) == mask)
            return (value.Offset & mask) == 0;
        return (value.Offset & value.Mask & mask) != 0 ? false : null;
    }

    private static bool Writes(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    private static bool IsFrameBase(Value value) => value is { Kind: Kind.Frame, Offset: 0 };

    /// <summary>
    /// A full-width zero must be constant; a narrower one needs only its low bytes known zero.
    /// </summary>
    private static bool IsZero(Value value, int width) =>
        value.Kind == Kind.Bits && (width >= 8 ? value.Mask == -1L && value.Offset == 0
            : (value.Mask & WidthMask(width)) == WidthMask(width) && (value.Offset & WidthMask(width)) == 0);

    private static int Width(Instruction row, int operand) => row.GetOpKind(operand) == OpKind.Register
        ? row.GetOpRegister(operand).GetSize()
        : row.MemorySize.GetSize();

    /// <summary>
    /// For example, width 2 gives 0xFFFF.
    /// </summary>
    private static long WidthMask(int width) => width >= 8 ? -1L : (1L << (width * 8)) - 1;

    private static long SignExtend(long value, int width) => width switch
    {
        1 => (sbyte)value,
        2 => (short)value,
        4 => (int)value,
        _ => value,
    };

    /// <summary>The value seen through a read or write of <paramref name="width"/> bytes, upper bytes known zero.</summary>
    private static Value Truncate(Value value, int width)
    {
        // Known bits keep their low bytes and gain known-zero upper bytes; for example, 0x1234
        // seen at 1 byte becomes a fully known 0x34. A same-width input field passes through, and
        // anything else becomes unknown low bytes over known-zero upper bytes.
        if (width >= 8)
            return value;
        var mask = WidthMask(width);
        return value.Kind switch
        {
            Kind.Bits => new(Kind.Bits, value.Offset & mask, value.Mask | ~mask),
            Kind.InputField when value.Width == width => value,
            _ => new(Kind.Bits, 0, ~mask),
        };
    }

    private static Value Extract(Value bits, int byteOffset, int width)
    {
        var shift = byteOffset * 8;
        var value = shift >= 64 ? 0 : (long)((ulong)bits.Offset >> shift);
        // The bits shifted in from above are marked known, and Truncate makes them zero. For
        // example, extracting 2 bytes at byte 2 of a fully known 0x11223344 gives 0x1122.
        var mask = shift >= 64 ? -1L : (long)((ulong)bits.Mask >> shift) | (shift == 0 ? 0 : ~(-1L >>> shift));
        return Truncate(new(Kind.Bits, value, mask), width);
    }

    private static Value Merge(Value upper, Value low, int width)
    {
        var mask = WidthMask(width);
        // The low width bytes, value and mask, come from low; everything above comes from upper.
        return new(Kind.Bits, (upper.Offset & ~mask) | (low.Offset & mask), (upper.Mask & ~mask) | (low.Mask & mask));
    }

    private static Value Add(Value value, long amount)
    {
        // A zero amount returns any value unchanged, including Unknown and Slot.
        if (amount == 0)
            return value;
        if (value.IsPointer)
            return value with { Offset = value.Offset + amount };
        return value.IsConstant ? Constant(value.Offset + amount) : Unknown;
    }

    private static Value Binary(Mnemonic operation, Value left, Value right)
    {
        switch (operation)
        {
            case Mnemonic.Add:
                if (right.IsConstant)
                    return Add(left, right.Offset);
                return left.IsConstant ? Add(right, left.Offset) : Unknown;
            case Mnemonic.Sub:
                if (right.IsConstant)
                    return Add(left, -right.Offset);
                // Two pointers of the same kind, type and owner subtract to the constant
                // difference of their displacements.
                return left.IsPointer && left.Kind == right.Kind && left.Type == right.Type && left.Owner == right.Owner
                    ? Constant(left.Offset - right.Offset)
                    : Unknown;
            case Mnemonic.And when left.Kind == Kind.Bits && right.Kind == Kind.Bits:
            {
                // A bit is known when it is known on both sides or known zero on either.
                var zeros = (left.Mask & ~left.Offset) | (right.Mask & ~right.Offset);
                var mask = (left.Mask & right.Mask) | zeros;
                return new(Kind.Bits, left.Offset & right.Offset & mask, mask);
            }
            case Mnemonic.Or when left.Kind == Kind.Bits && right.Kind == Kind.Bits:
            {
                // A bit known set on either side is known set in the result.
                var ones = (left.Mask & left.Offset) | (right.Mask & right.Offset);
                var mask = (left.Mask & right.Mask) | ones;
                return new(Kind.Bits, (left.Offset | right.Offset) & mask, mask);
            }
            case Mnemonic.Xor when left.Kind == Kind.Bits && right.Kind == Kind.Bits:
            {
                // A bit is known only where both sides know it.
                var mask = left.Mask & right.Mask;
                return new(Kind.Bits, (left.Offset ^ right.Offset) & mask, mask);
            }
            default:
                return Unknown;
        }
    }

    private static Bytes? Region(State state, Value address) => address.Kind switch
    {
        Kind.Output => state.Output,
        Kind.Frame => state.Frame,
        _ => null,
    };

    private static List<Piece> Vector(State state, Register register) =>
        state.Vectors.TryGetValue(register, out var pieces) ? pieces : [new(0, 16, Unknown)];

    private static void Clobber(State state, Register register)
    {
        // YMM and ZMM writes clear the XMM register with the same number. A general register other
        // than RSP is dropped, and RSP itself is never cleared here.
        if (register.IsXMM() || register.IsYMM() || register.IsZMM())
        {
            var number = register.IsXMM() ? register - Register.XMM0
                : register.IsYMM() ? register - Register.YMM0 : register - Register.ZMM0;
            state.Vectors.Remove(Register.XMM0 + number);
            return;
        }

        var full = register.GetFullRegister();
        if (full.IsGPR64() && full != Register.RSP)
            state.Registers.Remove(full);
    }
}
