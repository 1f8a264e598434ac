/*
 * Decides by abstract interpretation whether a shared native body uses the address arriving in RDX
 * only as a value. Walk seeds an entry state and runs a depth-first worklist of paths. Step
 * dispatches on flow control, Call judges calls, Execute models common moves and arithmetic, and
 * Generic covers every other row through the used-register and used-memory info. Each State holds
 * abstract values for registers, 8-byte frame cells and vector registers, plus the last
 * flag-setting operation, which lets Condition settle branches on the input class's value-type
 * bit. A path ends once nothing holds the address, and any refusal returns false with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that a fully shared body takes its generic value argument (passed by address in RDX) only as a value: until
/// that address is dead, the body never reads or writes through it except by one block copy whose size is the size of
/// the argument's class (read from the method info's class, its RGCTX entry for that class, and the class's actual
/// size and value-type bit), never stores it outside its own frame, never passes it on, and never returns it. A caller
/// may then pass the value itself instead of the address of a private copy.
/// </summary>
internal static class NativeSharedScalarInputProof
{
    /// <summary>
    /// Total rows interpreted across all paths together. Exhausting it refuses with "budget", so
    /// loops whose states keep changing cannot run unbounded.
    /// </summary>
    private const int StepBudget = 20000;
    /// <summary>
    /// Subtracting this from the class's actual size (by add/sub or a -16 displacement) gives
    /// SizeOf, the length a block copy of the value must use.
    /// </summary>
    private const long ObjectHeaderSize = 16;

    /// <summary>
    /// Register argument order of the Microsoft x64 calling convention. The address in any of these
    /// at a call or tail jump counts as passing it on.
    /// </summary>
    private static readonly Register[] Arguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Registers a callee may overwrite under that convention; Call drops them from the state after
    /// every call.
    /// </summary>
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    private enum Kind
    {
        /// <summary>
        /// The first member, so default(Value) and any missing register or frame cell read as
        /// Unknown.
        /// </summary>
        Unknown,
        Constant,
        /// <summary>
        /// The argument address itself, with Offset as a displacement from it. Only the exact
        /// address at Offset 0 may be the source of the block copy.
        /// </summary>
        Input,
        /// <summary>
        /// Something that may be derived from the address, with no usable offset.
        /// </summary>
        Tainted,
        /// <summary>
        /// Address in the frame at a known Offset from the entry RSP; frame cells are keyed by this
        /// offset.
        /// </summary>
        Frame,
        /// <summary>
        /// Frame address at an unknown offset, left by an untracked RSP change or a non-constant
        /// add.
        /// </summary>
        Stack,
        MethodInfo,
        /// <summary>
        /// Pointer read from MethodInfo at klassOffset; Data is read from it at rgctxDataOffset.
        /// </summary>
        Klass,
        Data,
        /// <summary>
        /// An 8-byte Data slot whose index inputClass accepts; Size is its 4-byte read at
        /// actualSizeOffset, and SizeOf is Size minus ObjectHeaderSize.
        /// </summary>
        InputClass,
        Size,
        SizeOf,
        TypeWord,
    }

    // Input and Tainted may hold (something derived from) the argument's address. TypeWord: Offset is the byte
    // offset of the read into the class's type word, Width its width.
    private readonly record struct Value(Kind Kind, long Offset = 0, int Width = 8)
    {
        /// <summary>
        /// Both kinds count as possibly holding the address.
        /// </summary>
        internal bool IsTainted => Kind is Kind.Input or Kind.Tainted;
    }

    /// <summary>
    /// default leaves Kind.Unknown with Offset 0 and Width 0, not the constructor's default width
    /// of 8.
    /// </summary>
    private static readonly Value Unknown = default;
    private static readonly Value Tainted = new(Kind.Tainted);

    /// <summary>
    /// Last flag-setting operation with its operand values and width; Condition resolves conditions
    /// from it when both sides are constants or the left side is the type word.
    /// </summary>
    private sealed record Flags(Mnemonic Operation, Value Left, Value Right, int Width);

    /// <summary>
    /// Abstract state of one path. Two successors of one row never share an object, because every
    /// fork takes Copy first; a later mutation therefore cannot leak into another path.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Keyed by full 64-bit GPR; missing entries mean Unknown.
        /// </summary>
        internal Dictionary<Register, Value> Registers = new();
        /// <summary>
        /// XMM registers that may hold the address; Vector maps YMM and ZMM onto the XMM of the
        /// same number.
        /// </summary>
        internal HashSet<Register> TaintedVectors = [];
        /// <summary>
        /// 8-byte cells keyed by frame offset.
        /// </summary>
        internal Dictionary<long, Value> Frame = new();
        internal Flags? Flags;

        /// <summary>
        /// Flags is a record that is replaced but never changed, so sharing it between copies is
        /// sound.
        /// </summary>
        internal State Copy() => new()
        {
            Registers = new(Registers), TaintedVectors = [.. TaintedVectors], Frame = new(Frame), Flags = Flags,
        };

        /// <summary>
        /// True while any register, vector or frame cell may still hold the address.
        /// </summary>
        internal bool InputLive => Registers.Values.Any(v => v.IsTainted) || TaintedVectors.Count != 0 ||
                                   Frame.Values.Any(v => v.IsTainted);

        /// <summary>
        /// Text of the state at an address with registers and offsets sorted, so identical states
        /// reached at a join compare equal and Walk can cut the repeat.
        /// </summary>
        internal string Key(ulong ip)
        {
            var key = new StringBuilder().Append(ip).Append('|');
            foreach (var (register, value) in Registers.OrderBy(p => p.Key))
                key.Append(register).Append('=').Append(value).Append(';');
            key.Append('|').Append(string.Join(",", TaintedVectors.Order())).Append('|');
            foreach (var (offset, value) in Frame.OrderBy(p => p.Key))
                key.Append(offset).Append('=').Append(value).Append(';');
            return key.Append('|').Append(Flags).ToString();
        }
    }

    /// <summary>
    /// Scalar input entry: the method info arrives in R8, no block-fill helper exists, and other
    /// calls are judged by body index alone.
    /// </summary>
    internal static bool Prove(IReadOnlyList<Instruction> body, long klassOffset, long rgctxDataOffset,
        long actualSizeOffset, long typeWordOffset, Func<int, bool> inputClass, bool inputIsValueType,
        Func<ulong, bool> isBlockCopy, Func<int, bool> allowedCall)
        => Walk(body, Register.R8, klassOffset, rgctxDataOffset, actualSizeOffset, typeWordOffset, inputClass,
            inputIsValueType, isBlockCopy, null, (index, _, _) => allowedCall(index), out _, null);

    /// <summary>
    /// The shared walk: <paramref name="methodInfo"/> names the register carrying the method info;
    /// <paramref name="otherCall"/> decides calls (by body index, target, zero when indirect, and the nonvolatile
    /// registers holding the address) that are neither a block copy nor a block fill while the address is live.
    /// </summary>
    internal static bool Walk(IReadOnlyList<Instruction> body, Register methodInfo, long klassOffset,
        long rgctxDataOffset, long actualSizeOffset, long typeWordOffset, Func<int, bool> inputClass,
        bool inputIsValueType, Func<ulong, bool> isBlockCopy, Func<ulong, bool>? isBlockFill,
        Func<int, ulong, IReadOnlyCollection<Register>, bool> otherCall, out string reason, Action<string>? probe)
    {
        reason = "empty";
        if (body.Count == 0)
            return false;
        // First index of each address; branch targets and fall-through addresses resolve through
        // it.
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < body.Count; i++)
            positions.TryAdd(body[i].IP, i);
        // Targets of direct branches. States are recorded in seen only at these addresses, which
        // bounds loops without keying every row.
        var joins = body.Where(r => r.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch &&
                                    r.Op0Kind == OpKind.NearBranch64).Select(r => r.NearBranchTarget).ToHashSet();
        var info = new InstructionInfoFactory();

        // Entry state: RSP is the frame at offset 0, RDX is the address, and the given register
        // holds the method info.
        var entry = new State();
        entry.Registers[Register.RSP] = new(Kind.Frame);
        entry.Registers[Register.RDX] = new(Kind.Input);
        entry.Registers[methodInfo] = new(Kind.MethodInfo);
        var pending = new Stack<(int Index, State State)>();
        pending.Push((0, entry));
        var seen = new HashSet<string>();
        var budget = StepBudget;
        // Set once a block copy reads the exact argument address; it only changes the accepted
        // reason.
        var copied = false;
        // Written by Fail just before Step returns false, then reported with the row's address.
        var failure = "none";

        while (pending.Count > 0)
        {
            var (index, state) = pending.Pop();
            while (true)
            {
                // The budget is shared by all paths. An index of -1, used when a row's NextIP is
                // not in the body, refuses with "flow".
                if (--budget < 0 || index < 0 || index >= body.Count)
                {
                    reason = budget < 0 ? "budget" : "flow";
                    return Refuse(reason);
                }

                var row = body[index];
                // At a join, a state already explored there ends this path, and a new one is
                // recorded.
                if (joins.Contains(row.IP) && !seen.Add(state.Key(row.IP)))
                    break;
                // Once nothing can hold the address any more, the rest of the body cannot reach the argument.
                if (!state.InputLive)
                    break;
                if (!Step(index, row, state, out var successors))
                {
                    reason = $"{failure}@{row.IP:X}";
                    return Refuse(reason);
                }

                // No successors follow a return, an interrupt or exception row, or a tail call.
                if (successors.Count == 0)
                    break;
                // The first successor continues in this loop, and the others wait on the worklist.
                for (var i = 1; i < successors.Count; i++)
                    pending.Push(successors[i]);
                (index, state) = successors[0];
            }
        }

        // "accepted-unread" means no block copy read from the argument on any explored path.
        reason = copied ? "accepted" : "accepted-unread";
        probe?.Invoke($"shared-input {body[0].IP:X} {reason}");
        return true;

        bool Refuse(string why)
        {
            probe?.Invoke($"shared-input {body[0].IP:X} {why}");
            return false;
        }

        // Records why and returns false, so callers can write return Fail(...).
        bool Fail(string why)
        {
            failure = why;
            return false;
        }

        bool Step(int index, Instruction row, State state, out List<(int Index, State State)> successors)
        {
            successors = [];
            // Lock and repeat prefixes are not modelled, so they refuse.
            if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix)
                return Fail("prefix");
            // -1 when the fall-through address lies outside the body; the walk refuses once it
            // reaches that index.
            var next = positions.TryGetValue(row.NextIP, out var following) ? following : -1;

            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    // A return with the address in RAX hands it back to the caller.
                    return Read(state, Register.RAX).IsTainted ? Fail("returned") : true;
                case FlowControl.Interrupt:
                case FlowControl.Exception:
                    return true;
                case FlowControl.IndirectBranch:
                    return Fail("indirect-branch");
                case FlowControl.UnconditionalBranch:
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return Fail("jump-kind");
                    // A target inside the body continues there with the same state. A target
                    // outside is treated as a tail call.
                    if (positions.TryGetValue(row.NearBranchTarget, out var target))
                    {
                        successors.Add((target, state));
                        return true;
                    }

                    // A tail call hands everything to another body.
                    return Arguments.Any(r => Read(state, r).IsTainted) ? Fail("tail-call") : true;
                case FlowControl.ConditionalBranch:
                {
                    if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out var taken))
                        return Fail("branch-target");
                    // Condition settles to true or false only from constants or the type word's
                    // value-type bit. Otherwise both sides are explored, with the fall-through
                    // taking a copy.
                    var condition = Condition(row.ConditionCode, state.Flags);
                    if (condition != true)
                        successors.Add((next, condition == null ? state.Copy() : state));
                    if (condition != false)
                        successors.Add((taken, state));
                    return true;
                }
                case FlowControl.Call:
                case FlowControl.IndirectCall:
                    if (!Call(index, row, state))
                        return false;
                    successors.Add((next, state));
                    return true;
                case FlowControl.Next:
                    break;
                default:
                    return Fail("flow-control");
            }

            // An undecided cmov gives a second state for the same next row.
            if (!Execute(row, state, out var alternative))
                return false;
            successors.Add((next, state));
            if (alternative != null)
                successors.Add((next, alternative));
            return true;
        }

        bool Call(int index, Instruction row, State state)
        {
            // Zero stands for any call without a direct near target, such as an indirect call.
            var target = row.FlowControl == FlowControl.Call && row.Op0Kind == OpKind.NearBranch64 ? row.NearBranchTarget : 0;
            // Calling through memory addressed from the argument reads through it.
            if (row.Op0Kind == OpKind.Memory && AddressOf(row, state).IsTainted)
                return Fail("call-through-input");
            var rcx = Read(state, Register.RCX);
            var rdx = Read(state, Register.RDX);
            var r8 = Read(state, Register.R8);
            // True for either block helper. Only these may receive a frame address while frame
            // cells hold the argument.
            var helper = target != 0 && (isBlockCopy(target) || isBlockFill?.Invoke(target) == true);
            if (target != 0 && isBlockCopy(target))
            {
                // For a block copy, only RDX may carry the address; RCX, R8 and R9 must not.
                if (rcx.IsTainted || r8.IsTainted || Read(state, Register.R9).IsTainted)
                    return Fail("copy-into-input");
                if (rdx.IsTainted)
                {
                    // The source must be the argument address at offset 0, and the length SizeOf,
                    // so exactly the whole value is read. Example: an actual size of 32 minus the
                    // 16-byte header gives a 16-byte copy.
                    if (rdx.Kind != Kind.Input || rdx.Offset != 0 || r8.Kind != Kind.SizeOf)
                        return Fail("copy-extent");
                    copied = true;
                }
            }
            else if (target != 0 && isBlockFill?.Invoke(target) == true)
            {
                if (Arguments.Any(r => Read(state, r).IsTainted))
                    return Fail("fill-input");
            }
            else
            {
                if (Arguments.Any(r => Read(state, r).IsTainted))
                    return Fail("input-argument");
                // Nonvolatile registers still holding the address after the call; otherCall must
                // accept the call given them.
                var live = state.Registers.Where(p => p.Value.IsTainted).Select(p => p.Key).Except(Volatile).ToArray();
                if (!otherCall(index, target, live))
                    return Fail("call");
            }

            // Stack arguments, and frame slots reachable through a frame address handed over, must not hold it;
            // the block helpers only touch the range they are given.
            var stack = Read(state, Register.RSP);
            // RSP must still be a frame address, known or not.
            if (stack.Kind is not (Kind.Frame or Kind.Stack))
                return Fail("stack");
            // With RSP at a known offset, the eight 8-byte stack argument slots above the 32-byte
            // home area must not hold the address. Example: RSP at Frame -72 checks cells from -40
            // up to, but not including, 24.
            if (stack.Kind == Kind.Frame &&
                state.Frame.Any(p => p.Key >= stack.Offset + 32 && p.Key < stack.Offset + 32 + 8 * 8 && p.Value.IsTainted))
                return Fail("stack-argument");
            var frameHandedOver = Arguments.Any(r => Read(state, r).Kind is Kind.Frame or Kind.Stack);
            // A callee handed a frame address may read any of it, so only the block helpers may
            // receive one while frame cells hold the address.
            if (frameHandedOver && !helper && state.Frame.Values.Any(v => v.IsTainted))
                return Fail("frame-escape");
            // Applies the callee's effects: volatile registers, XMM0 to XMM5 and the flags become
            // unknown. Untainted cells the callee may write are dropped, while tainted cells are
            // kept, so the address still counts as live.
            foreach (var register in Volatile)
                state.Registers.Remove(register);
            state.TaintedVectors.RemoveWhere(r => r <= Register.XMM5);
            state.Flags = null;
            // The callee owns the home area, and may write whatever frame it was handed.
            foreach (var offset in state.Frame.Keys.Where(o => frameHandedOver || stack.Kind == Kind.Frame &&
                         o >= stack.Offset && o < stack.Offset + 32)
                         .ToArray())
                if (!state.Frame[offset].IsTainted)
                    state.Frame.Remove(offset);
            return true;
        }

        bool Execute(Instruction row, State state, out State? alternative)
        {
            alternative = null;
            switch (row.Mnemonic)
            {
                case Mnemonic.Nop:
                    return true;
                case Mnemonic.Mov when row.OpCount == 2:
                case Mnemonic.Movsxd:
                case Mnemonic.Movzx:
                {
                    var value = Operand(row, 1, state);
                    // Only a full 64-bit mov keeps Input with its offset; any narrower or
                    // extending copy becomes plain Tainted. Movzx keeps only constants and type
                    // words and otherwise gives Unknown.
                    if (value.IsTainted && (row.Mnemonic != Mnemonic.Mov || Width(row, 0) != 8))
                        value = Tainted;
                    else if (row.Mnemonic == Mnemonic.Movzx && value.Kind is not (Kind.Constant or Kind.TypeWord))
                        value = Unknown;
                    // Operand does not validate the memory address, so Load still refuses a read
                    // through the argument.
                    if (!Load(row, state, 1, out _))
                        return false;
                    return Write(row, 0, state, value);
                }
                case Mnemonic.Lea:
                {
                    // Lea reads no memory, so lea of the address plus an offset yields Tainted and
                    // lea of a frame slot yields a Frame address.
                    var address = AddressOf(row, state);
                    return Write(row, 0, state, address);
                }
                // With a known frame offset, the pushed value goes into the cell 8 below the old
                // RSP. Example: RSP at Frame 0 stores at cell -8 and leaves RSP at -8. With an
                // unknown offset no cell can be named, so pushing the address refuses.
                case Mnemonic.Push:
                {
                    var value = Operand(row, 0, state);
                    if (!Load(row, state, 0, out _))
                        return false;
                    var stack = Read(state, Register.RSP);
                    if (stack.Kind == Kind.Stack)
                        return !value.IsTainted || Fail("escape");
                    if (stack.Kind != Kind.Frame)
                        return Fail("stack");
                    stack = stack with { Offset = stack.Offset - 8 };
                    state.Registers[Register.RSP] = stack;
                    StoreFrame(state, stack.Offset, 8, value);
                    return true;
                }
                // Pop reverses push, reading the cell at RSP; at an unknown offset the value is
                // Unknown.
                case Mnemonic.Pop:
                {
                    var stack = Read(state, Register.RSP);
                    if (stack.Kind == Kind.Stack)
                        return Write(row, 0, state, Unknown);
                    if (stack.Kind != Kind.Frame)
                        return Fail("stack");
                    var value = state.Frame.GetValueOrDefault(stack.Offset);
                    state.Registers[Register.RSP] = stack with { Offset = stack.Offset + 8 };
                    return Write(row, 0, state, value);
                }
                case Mnemonic.Add or Mnemonic.Sub when row.OpCount == 2:
                {
                    var left = Operand(row, 0, state);
                    var right = Operand(row, 1, state);
                    if (!Load(row, state, 1, out _))
                        return false;
                    var amount = right.Kind == Kind.Constant ? row.Mnemonic == Mnemonic.Add ? right.Offset : -right.Offset : (long?)null;
                    // Sub sets flags like cmp, so it is recorded as Cmp for Condition.
                    state.Flags = new(row.Mnemonic == Mnemonic.Add ? Mnemonic.Add : Mnemonic.Cmp, left, right, Width(row, 0));
                    // Tainted inputs taint the result. A frame address plus an unknown amount
                    // becomes Stack, and constants and frame offsets add exactly. The class size
                    // minus 16 becomes SizeOf, and anything else is Unknown unless the amount is
                    // zero. Example: sub rax,16 on Size gives SizeOf.
                    var result = left.IsTainted || right.IsTainted ? Tainted
                        : left.Kind is Kind.Frame or Kind.Stack && amount is null ? new(Kind.Stack)
                        : amount is not { } delta ? Unknown
                        : left.Kind == Kind.Constant ? new(Kind.Constant, left.Offset + delta)
                        : left.Kind == Kind.Frame ? left with { Offset = left.Offset + delta }
                        : left.Kind == Kind.Size && delta == -ObjectHeaderSize ? new(Kind.SizeOf)
                        : delta == 0 ? left : Unknown;
                    return Write(row, 0, state, result);
                }
                // Clearing a register leaves a constant zero, with flags recorded as test 0,0 so
                // later conditions see ZF set.
                case Mnemonic.Xor when row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                                       row.Op0Register == row.Op1Register:
                    state.Flags = new(Mnemonic.Test, new(Kind.Constant), new(Kind.Constant), Width(row, 0));
                    return Write(row, 0, state, new(Kind.Constant));
                // These only record flags, after checking that neither memory operand reads
                // through the address.
                case Mnemonic.Cmp or Mnemonic.Test or Mnemonic.Bt when row.OpCount == 2:
                    if (!Load(row, state, 0, out _) || !Load(row, state, 1, out _))
                        return false;
                    state.Flags = new(row.Mnemonic, Operand(row, 0, state), Operand(row, 1, state), Width(row, 0));
                    return true;
                case Mnemonic.Cmovo or Mnemonic.Cmovno or Mnemonic.Cmovb or Mnemonic.Cmovae or Mnemonic.Cmove
                    or Mnemonic.Cmovne or Mnemonic.Cmovbe or Mnemonic.Cmova or Mnemonic.Cmovs or Mnemonic.Cmovns
                    or Mnemonic.Cmovp or Mnemonic.Cmovnp or Mnemonic.Cmovl or Mnemonic.Cmovge or Mnemonic.Cmovle
                    or Mnemonic.Cmovg:
                {
                    var moved = Operand(row, 1, state);
                    if (!Load(row, state, 1, out _))
                        return false;
                    var kept = Operand(row, 0, state);
                    // An undecided condition forks: the alternative keeps the old value while the
                    // main state takes the moved one.
                    var condition = Condition(row.ConditionCode, state.Flags);
                    if (condition == false)
                        return Write(row, 0, state, kept);
                    if (condition == null)
                    {
                        alternative = state.Copy();
                        if (!Write(row, 0, alternative, kept))
                            return false;
                    }

                    return Write(row, 0, state, moved);
                }
            }

            return Generic(row, state);
        }

        // Anything else: its results are tainted when any input is, and it may write memory only with untainted values.
        bool Generic(Instruction row, State state)
        {
            // Any tainted register read taints every output; vector registers are checked through
            // TaintedVectors.
            var used = info.GetInfo(row);
            var tainted = false;
            foreach (var register in used.GetUsedRegisters())
            {
                if (!Reads(register.Access))
                    continue;
                var full = register.Register.GetFullRegister();
                tainted |= full.IsGPR64() ? Read(state, full).IsTainted : state.TaintedVectors.Contains(Vector(register.Register));
            }

            // Memory reads are validated, and a read from a tainted frame cell taints the outputs.
            for (var operand = 0; operand < row.OpCount; operand++)
                if (row.GetOpKind(operand) == OpKind.Memory)
                {
                    if (!Load(row, state, operand, out var loaded))
                        return false;
                    tainted |= loaded;
                }

            // Memory writes outside the frame must not carry the address. A frame write stores
            // Tainted or Unknown across the row's memory size.
            foreach (var memory in used.GetUsedMemory().Where(m => m.Access != OpAccess.NoMemAccess))
                if (Writes(memory.Access))
                {
                    var address = AddressOf(row, state);
                    if (address.Kind != Kind.Frame)
                    {
                        if (tainted)
                            return Fail("escape");
                        continue;
                    }

                    StoreFrame(state, address.Offset, row.MemorySize.GetSize(), tainted ? Tainted : Unknown);
                }

            foreach (var register in used.GetUsedRegisters())
            {
                if (!Writes(register.Access))
                    continue;
                var full = register.Register.GetFullRegister();
                // An untracked RSP change, such as aligning it, keeps it in the frame at an
                // unknown offset (Stack).
                if (full == Register.RSP)
                {
                    // Realigning or growing the stack by an unknown amount leaves a frame whose slots are not tracked.
                    if (tainted || Read(state, Register.RSP).Kind is not (Kind.Frame or Kind.Stack))
                        return Fail("stack-pointer");
                    state.Registers[Register.RSP] = new(Kind.Stack);
                    continue;
                }

                // GPR outputs become Tainted or Unknown, and vector outputs update TaintedVectors.
                if (full.IsGPR64())
                    state.Registers[full] = tainted ? Tainted : Unknown;
                else if (Vector(register.Register) is var vector and not Register.None)
                {
                    if (tainted)
                        state.TaintedVectors.Add(vector);
                    else
                        state.TaintedVectors.Remove(vector);
                }
            }

            // After any other flag-modifying row, no condition can be resolved.
            if (row.RflagsModified != RflagsBits.None)
                state.Flags = null;
            return true;
        }

        // The memory operand of a read: its address must not be derived from the argument, and frame reads bring
        // back what was stored there.
        bool Load(Instruction row, State state, int operand, out bool tainted)
        {
            tainted = false;
            // Lea computes an address without reading memory.
            if (row.GetOpKind(operand) != OpKind.Memory || row.Mnemonic == Mnemonic.Lea)
                return true;
            var address = AddressOf(row, state);
            // Base and index are also checked directly, because AddressOf yields Unknown for FS
            // and GS operands, which would otherwise hide a tainted base.
            if (address.IsTainted || row.MemoryBase != Register.None && Read(state, row.MemoryBase).IsTainted ||
                row.MemoryIndex != Register.None && Read(state, row.MemoryIndex).IsTainted)
                return Fail("dereference");
            // A frame read is tainted if any overlapping cell is, and a read at an unknown frame
            // offset is tainted if any cell is.
            if (address.Kind == Kind.Frame)
                tainted = Overlapping(state, address.Offset, row.MemorySize.GetSize()).Any(v => v.IsTainted);
            else if (address.Kind == Kind.Stack)
                tainted = state.Frame.Values.Any(v => v.IsTainted);
            return true;
        }

        Value Operand(Instruction row, int operand, State state)
        {
            switch (row.GetOpKind(operand))
            {
                case OpKind.Register:
                    return Read(state, row.GetOpRegister(operand));
                case OpKind.Memory:
                {
                    var address = AddressOf(row, state);
                    var width = row.MemorySize.GetSize();
                    // Follows the pointer chain. Example: [r9+klassOffset] gives Klass,
                    // [rax+rgctxDataOffset] gives Data, and [rax+8*k] with inputClass(k) gives
                    // InputClass. From there, a 4-byte [rax+actualSizeOffset] gives Size. A read
                    // lying wholly inside the 4-byte type word keeps its offset into it, so a byte
                    // at typeWordOffset+3 becomes TypeWord with Offset 3 and Width 1.
                    return address.Kind switch
                    {
                        Kind.MethodInfo when address.Offset == klassOffset && width == 8 => new(Kind.Klass),
                        Kind.Klass when address.Offset == rgctxDataOffset && width == 8 => new(Kind.Data),
                        Kind.Data when address.Offset >= 0 && address.Offset % 8 == 0 && width == 8 &&
                                       inputClass((int)(address.Offset / 8)) => new(Kind.InputClass),
                        Kind.InputClass when address.Offset == actualSizeOffset && width == 4 => new(Kind.Size),
                        Kind.InputClass when address.Offset >= typeWordOffset &&
                                             address.Offset + width <= typeWordOffset + 4 =>
                            new(Kind.TypeWord, address.Offset - typeWordOffset, width),
                        Kind.Frame => FrameValue(state, address.Offset, width),
                        Kind.Stack => state.Frame.Values.Any(v => v.IsTainted) ? Tainted : Unknown,
                        _ => Unknown,
                    };
                }
                case OpKind.Immediate8:
                case OpKind.Immediate16:
                case OpKind.Immediate32:
                case OpKind.Immediate64:
                case OpKind.Immediate8to16:
                case OpKind.Immediate8to32:
                case OpKind.Immediate8to64:
                case OpKind.Immediate32to64:
                    return new(Kind.Constant, (long)row.GetImmediate(operand));
                default:
                    return Unknown;
            }
        }

        bool Write(Instruction row, int operand, State state, Value value)
        {
            if (row.GetOpKind(operand) == OpKind.Register)
            {
                var register = row.GetOpRegister(operand);
                var full = register.GetFullRegister();
                if (register.IsXMM())
                {
                    if (value.IsTainted)
                        state.TaintedVectors.Add(register);
                    else
                        state.TaintedVectors.Remove(register);
                    return true;
                }

                if (!full.IsGPR64())
                    return Fail("register");
                if (full == Register.RSP && value.Kind is not (Kind.Frame or Kind.Stack))
                    return Fail("stack-pointer");
                var size = register.GetSize();
                // 8-byte writes and tainted values are stored as they are, while narrower writes
                // of constants, sizes and type words store their narrowed value. Otherwise an 8-
                // or 16-bit write into a register that held the address keeps it Tainted, because
                // the upper bits survive. A 32-bit write clears the upper half and leaves Unknown.
                state.Registers[full] = size == 8 || value.IsTainted ? value
                    : value.Kind is Kind.Constant or Kind.Size or Kind.SizeOf or Kind.TypeWord ? Narrow(value, size)
                    : size < 4 && Read(state, full).IsTainted ? Tainted : Unknown;
                return true;
            }

            if (row.GetOpKind(operand) != OpKind.Memory)
                return Fail("operand");
            var address = AddressOf(row, state);
            // Writing through the address, or through a register holding it, refuses.
            if (address.IsTainted || row.MemoryBase != Register.None && Read(state, row.MemoryBase).IsTainted ||
                row.MemoryIndex != Register.None && Read(state, row.MemoryIndex).IsTainted)
                return Fail("write-through-input");
            if (address.Kind == Kind.Frame)
            {
                StoreFrame(state, address.Offset, Width(row, operand), value);
                return true;
            }

            // Neither the address nor an address of the frame that may hold it leaves the frame.
            if (value.IsTainted)
                return Fail("escape");
            // An address into the frame stored outside it could reach the address later, so it
            // refuses.
            return value.Kind is Kind.Frame or Kind.Stack ? Fail("frame-escape") : true;
        }

        Value AddressOf(Instruction row, State state)
        {
            // RIP-relative and FS/GS operands cannot point into the tracked chain.
            if (row.IsIPRelativeMemoryOperand || row.SegmentPrefix is Register.FS or Register.GS)
                return Unknown;
            var address = row.MemoryBase == Register.None ? new Value(Kind.Constant) : Read(state, row.MemoryBase);
            if (row.MemoryIndex != Register.None)
            {
                var index = Read(state, row.MemoryIndex);
                if (index.IsTainted || address.IsTainted)
                    return Tainted;
                if (index.Kind != Kind.Constant)
                    return Unknown;
                // Only a constant index is folded in, scaled. Example: [rsp+rcx*8+16] with RSP at
                // Frame -48 and RCX holding 2 gives Frame -16.
                address = Displace(address, index.Offset * row.MemoryIndexScale);
            }

            return Displace(address, (long)row.MemoryDisplacement64);
        }

        bool? Condition(ConditionCode code, Flags? flags)
        {
            bool? zero = null, sign = null, carry = null, overflow = null;
            if (flags is { Left.Kind: Kind.TypeWord } word)
            {
                // Only the value-type bit (bit 31 of the type word) is known.
                var bit = 31 - 8 * (int)word.Left.Offset;
                // Example: a 1-byte read at type-word offset 3 puts bit 31 at bit 7, which is
                // inside the read and is its top bit, so test al,al sets SF from it.
                var inRead = bit >= 0 && bit < 8 * word.Left.Width;
                var top = bit == 8 * word.Left.Width - 1;
                switch (word.Operation)
                {
                    // With the bit on top, SF equals the value-type bit. ZF is known false only
                    // when the bit is set, because the other bits are not tracked.
                    case Mnemonic.Cmp when word.Right is { Kind: Kind.Constant, Offset: 0 } && inRead && top:
                    case Mnemonic.Test when word.Right == word.Left && inRead && top:
                        sign = inputIsValueType;
                        zero = inputIsValueType ? false : null;
                        carry = overflow = false;
                        break;
                    // When the mask holds only that bit within the width, ZF is exactly its
                    // inverse; other mask bits leave ZF known only when the bit is set.
                    case Mnemonic.Test when word.Right.Kind == Kind.Constant && inRead &&
                                            (word.Right.Offset & (1L << bit)) != 0:
                        zero = (word.Right.Offset & ~(1L << bit) & ((1L << (8 * word.Width)) - 1)) == 0
                            ? !inputIsValueType
                            : inputIsValueType ? false : null;
                        carry = overflow = false;
                        break;
                    // bt copies the tested bit into CF.
                    case Mnemonic.Bt when word.Right.Kind == Kind.Constant && inRead && word.Right.Offset == bit:
                        carry = inputIsValueType;
                        break;
                }
            }
            else if (flags is { Left.Kind: Kind.Constant, Right.Kind: Kind.Constant })
            {
                // Two constants give exact flags at the operation width. Example: width 4 uses
                // mask 0xFFFFFFFF and sign bit 0x80000000.
                var mask = flags.Width >= 8 ? -1L : (1L << (8 * flags.Width)) - 1;
                var top = 1L << (8 * flags.Width - 1);
                var a = (ulong)(flags.Left.Offset & mask);
                var b = (ulong)(flags.Right.Offset & mask);
                switch (flags.Operation)
                {
                    case Mnemonic.Test:
                        zero = (a & b) == 0;
                        sign = ((long)(a & b) & top) != 0;
                        carry = overflow = false;
                        break;
                    case Mnemonic.Cmp:
                    case Mnemonic.Add:
                        (zero, sign, carry, overflow) = X86ConditionFlags.AddOrCompare(flags.Operation == Mnemonic.Add, a, b, mask, top);
                        break;
                }
            }

            // Flags left null are unknown when Evaluate combines them for the condition code.
            return X86ConditionFlags.Evaluate(code, zero, sign, carry, overflow);
        }
    }

    /// <summary>
    /// A sub-register of a tainted register reads as plain Tainted, other values are narrowed, and
    /// non-GPR registers read Unknown.
    /// </summary>
    private static Value Read(State state, Register register)
    {
        var full = register.GetFullRegister();
        if (!full.IsGPR64())
            return Unknown;
        var value = state.Registers.GetValueOrDefault(full);
        var size = register.GetSize();
        if (size == 8 || value.IsTainted)
            return value.IsTainted && size != 8 ? Tainted : value;
        return Narrow(value, size);
    }

    private static Value Narrow(Value value, int size) => value.Kind switch
    {
        Kind.Constant => new(Kind.Constant, size >= 8 ? value.Offset : value.Offset & ((1L << (8 * size)) - 1)),
        // Sizes are small and positive, so the 32-bit view is the same value.
        Kind.Size or Kind.SizeOf when size >= 4 => value,
        Kind.TypeWord when size >= value.Width => value,
        _ => Unknown,
    };

    /// <summary>
    /// Offsetting the address loses the offset and becomes Tainted. Stack stays Stack, and Size
    /// minus 16 becomes SizeOf.
    /// </summary>
    private static Value Displace(Value value, long amount) => value.Kind switch
    {
        _ when amount == 0 => value,
        Kind.Constant => value with { Offset = value.Offset + amount },
        Kind.Frame or Kind.MethodInfo or Kind.Klass or Kind.Data or Kind.InputClass => value with { Offset = value.Offset + amount },
        Kind.Stack => value,
        Kind.Input or Kind.Tainted => Tainted,
        Kind.Size when amount == -ObjectHeaderSize => new(Kind.SizeOf),
        _ => Unknown,
    };

    private static Value FrameValue(State state, long offset, int width)
    {
        // An exact 8-byte read of a cell returns what was stored, keeping Input intact; any other
        // read is only tainted or unknown.
        if (width == 8 && state.Frame.TryGetValue(offset, out var exact))
            return exact;
        return Overlapping(state, offset, width).Any(v => v.IsTainted) ? Tainted : Unknown;
    }

    /// <summary>
    /// Cell k covers bytes k through k+7; a read of width bytes at offset overlaps it when the
    /// ranges intersect.
    /// </summary>
    private static IEnumerable<Value> Overlapping(State state, long offset, int width) =>
        state.Frame.Where(p => p.Key < offset + width && offset < p.Key + 8).Select(p => p.Value);

    // Frame slots are tracked as 8-byte cells; a partial write over a cell that held the address keeps it tainted.
    private static void StoreFrame(State state, long offset, int width, Value value)
    {
        // Every overlapped cell is removed. Example: if cell 0 holds Input, a 4-byte write at 0
        // covers it only partly, so cell 0 becomes Tainted, whereas an 8-byte write at 0 replaces
        // it.
        var partlyTainted = false;
        foreach (var key in state.Frame.Keys.Where(k => k < offset + width && offset < k + 8).ToArray())
        {
            partlyTainted |= state.Frame[key].IsTainted && !(key >= offset && key + 8 <= offset + width);
            state.Frame.Remove(key);
        }

        if (width == 8)
            state.Frame[offset] = value;
        else if (value.IsTainted || partlyTainted)
            for (var at = offset - offset % 8; at < offset + width; at += 8)
                state.Frame[at] = Tainted;
    }

    /// <summary>
    /// Maps any vector register onto the XMM register of the same number; other registers give
    /// None.
    /// </summary>
    private static Register Vector(Register register) =>
        register.IsXMM() ? register
        : register.IsYMM() ? Register.XMM0 + (register - Register.YMM0)
        : register.IsZMM() ? Register.XMM0 + (register - Register.ZMM0)
        : Register.None;

    private static int Width(Instruction row, int operand) => row.GetOpKind(operand) == OpKind.Register
        ? row.GetOpRegister(operand).GetSize()
        : row.MemorySize.GetSize();

    /// <summary>
    /// Conditional accesses count, so a write that may happen is treated as a write.
    /// </summary>
    private static bool Writes(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    private static bool Reads(OpAccess access) =>
        access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
