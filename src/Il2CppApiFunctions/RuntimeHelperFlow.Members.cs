/*
 * Interprets a list of x64 instructions forward to a fixed point, tracking register values, stack
 * slots, the pending compare, branch guards and the calls and zero tests that every path has
 * passed. Walk maps each IP to its row, marks block leaders and seeds the entry state. It then
 * pops leaders from a worklist and runs Step on each row: Step handles control flow and hands
 * straight-line rows to Apply, which uses Plain for computed values and MoveStack for writes to
 * RSP. States are joined at leaders through Flow until nothing changes or the budget runs out.
 * AddressWrites is built on Walk and collects the global addresses written after a given call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Cpp2IL.Core.Extensions;

namespace Cpp2IL.Core.Il2CppApiFunctions;

internal static partial class RuntimeHelperFlow
{
    internal readonly partial record struct Value
    {
        /// <summary>The literal zero (an origin written as "#0"): a null pointer, a false flag or an absent index.</summary>
        internal bool IsConstant() => IsConstant(0);

        /// <summary>The origin text, which names the calls ("call@IP") and flags ("bool") the value was chosen by.</summary>
        internal string ControlProvenance => Origin;
    }

    internal readonly partial record struct Predicate
    {
        /// <summary>
        /// Left unset (Origin null) unless a compare sets it, so Branch then falls back to Right.
        /// </summary>
        private readonly Value _branch;

        /// <summary>The second operand as written: a self-test keeps its register here while <see cref="Right"/> reads zero.</summary>
        internal Value Branch
        {
            get => _branch.Origin is null ? Right : _branch;
            init => _branch = value;
        }

        /// <summary>Whether the conditional branch reading this compare is taken when it holds as true (not equal, nonzero).</summary>
        internal bool ExitOnTrue { get; init; }
    }

    internal sealed partial class State
    {
        /// <summary>Facts every path to here passed: "call@IP" for a call made, "origin:bool@true|false" for a branch on a zero test.</summary>
        internal HashSet<string> Controls = [];
    }

    /// <summary>A value stored to a global address, with its number when it is a constant.</summary>
    internal readonly record struct Written(string Origin, ulong Value)
    {
        /// <summary>
        /// True for origins such as "#5"; results of calls, flags and unknown values have other
        /// prefixes.
        /// </summary>
        internal bool IsConstant() => Origin.StartsWith('#');
    }

    /// <summary>
    /// Registers the walk forgets after a call or a tail exit, before RAX gets the result; any
    /// other register keeps its tracked value.
    /// </summary>
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Conditional writes count too, so a register that only may be written still loses its known
    /// value.
    /// </summary>
    private static bool Writes(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Parses "#N" origins, so "#8" gives 8. A bare "#" fails the length check and any other text
    /// fails the parse, leaving the constant at 0.
    /// </summary>
    private static bool TryConstant(Value value, out ulong constant)
    {
        constant = 0;
        return value.Origin is { Length: > 1 } origin && origin[0] == '#' && ulong.TryParse(origin.AsSpan(1), out constant);
    }

    /// <summary>
    /// Maps e to "eq" and ne to "ne", other codes to their enum name (for example "l"), and None to
    /// null, which makes Facts record nothing.
    /// </summary>
    private static string? Relation(ConditionCode code) => code switch
    {
        ConditionCode.e => "eq",
        ConditionCode.ne => "ne",
        ConditionCode.None => null,
        _ => code.ToString(),
    };

    /// <summary>
    /// Gives the condition that holds on the fall-through path. An unlisted code yields None, so no
    /// fact is recorded for that side.
    /// </summary>
    private static ConditionCode Negate(ConditionCode code) => code switch
    {
        ConditionCode.o => ConditionCode.no, ConditionCode.no => ConditionCode.o,
        ConditionCode.b => ConditionCode.ae, ConditionCode.ae => ConditionCode.b,
        ConditionCode.e => ConditionCode.ne, ConditionCode.ne => ConditionCode.e,
        ConditionCode.be => ConditionCode.a, ConditionCode.a => ConditionCode.be,
        ConditionCode.s => ConditionCode.ns, ConditionCode.ns => ConditionCode.s,
        ConditionCode.p => ConditionCode.np, ConditionCode.np => ConditionCode.p,
        ConditionCode.l => ConditionCode.ge, ConditionCode.ge => ConditionCode.l,
        ConditionCode.le => ConditionCode.g, ConditionCode.g => ConditionCode.le,
        _ => ConditionCode.None,
    };

    /// <summary>
    /// Gives the copy its own Controls set, so a control added on one successor does not show up on
    /// the other.
    /// </summary>
    private static State Clone(State state)
    {
        var copy = state.Copy();
        copy.Controls = new(state.Controls);
        return copy;
    }

    /// <summary>
    /// Runs the forward dataflow over <paramref name="body"/> to a fixed point, calling <paramref name="visit"/> on every
    /// instruction with the state at it (a compare's predicate and a tail exit's result already in place).
    /// </summary>
    /// <param name="initializer">Direct call targets that initialize class metadata; such a call captures InitLeft/InitRight.</param>
    /// <param name="budget">Most instructions interpreted before the walk gives up.</param>
    /// <param name="call">The value a call returns in RAX; null leaves the call's own result ("call@IP").</param>
    /// <param name="arguments">Register values at entry; by default RCX, RDX, R8 and R9 are arguments 0 to 3.</param>
    /// <param name="transfer">The value an instruction writes to its first operand; null leaves the plain semantics.</param>
    /// <param name="tail">The value a jump out of the body returns in RAX.</param>
    /// <param name="strict">Refuse calls and tail exits whose hook gives no value.</param>
    /// <param name="merge">Joins two differing values at a merge point; null leaves the state's own merge.</param>
    /// <param name="guard">Which branch guards to record; null records all.</param>
    /// <param name="windowsFastFail">Whether <c>int 29h</c> ends a path.</param>
    /// <returns>Whether every path was interpreted, within the body and the budget.</returns>
    internal static bool Walk(IReadOnlyList<Instruction> body, Action<Instruction, State> visit,
        Func<ulong, bool>? initializer, int budget,
        Func<Instruction, State, Value?>? call = null,
        IReadOnlyDictionary<Register, Value>? arguments = null,
        Func<Instruction, State, Value?>? transfer = null,
        Func<Instruction, State, Value?>? tail = null,
        bool strict = false,
        Func<Value, Value, Value?>? merge = null,
        Func<Guard, bool>? guard = null,
        bool windowsFastFail = false)
    {
        // An empty body has no entry row, so the walk reports failure.
        if (body.Count == 0)
            return false;
        // Branch targets are resolved by IP, so a duplicate IP would make a target ambiguous and
        // the walk refuses it.
        var index = new Dictionary<ulong, int>(body.Count);
        for (var i = 0; i < body.Count; i++)
            if (!index.TryAdd(body[i].IP, i))
                return false;
        // Rows where paths can meet: the entry, every branch target inside the body, and the
        // fall-through after each conditional branch. Only these rows store a joined state.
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

        // Supplied arguments replace the default set completely, and their keys are widened, so an
        // ECX entry seeds RCX.
        var entry = new State();
        if (arguments != null)
            foreach (var (register, value) in arguments)
                entry.Registers[register.GetFullRegister()] = value;
        else
        {
            entry.Registers[Register.RCX] = Value.Argument(0);
            entry.Registers[Register.RDX] = Value.Argument(1);
            entry.Registers[Register.R8] = Value.Argument(2);
            entry.Registers[Register.R9] = Value.Argument(3);
        }

        // Joined state per leader; queued keeps a leader from sitting on the stack twice.
        var states = new Dictionary<int, State> { [0] = entry };
        var work = new Stack<int>();
        var queued = new HashSet<int> { 0 };
        work.Push(0);
        var factory = new InstructionInfoFactory();
        var steps = 0;
        var successors = new List<(int Target, State State)>();

        // The first state to reach a target is stored as it is; it is cloned when popped, so the
        // stored object stays the baseline for later joins.
        bool Flow(int target, State incoming)
        {
            if (!states.TryGetValue(target, out var known))
            {
                states[target] = incoming;
                if (queued.Add(target))
                    work.Push(target);
                return true;
            }
            // Paths that meet with different stack depths cannot be joined, and the whole walk
            // fails.
            if (known.StackOffset != incoming.StackOffset)
                return false;
            var changed = known.Join(incoming, merge);
            var before = known.Controls.Count;
            // A control survives only if every incoming path carries it. This intersection is what
            // makes "call@IP" mean that the call was made on all paths.
            known.Controls.IntersectWith(incoming.Controls);
            changed |= before != known.Controls.Count;
            if (changed && queued.Add(target))
                work.Push(target);
            return true;
        }

        // For test rax,rax then jne, the taken side gets "X:bool@true" and the fall-through,
        // through Negate giving e, gets "X:bool@false". Guards with an unknown side ("?") or
        // rejected by the guard filter are dropped.
        void Facts(State state, Predicate predicate, ConditionCode code)
        {
            var relation = Relation(code);
            if (relation == null)
                return;
            var fact = new Guard(predicate.Left.QueryOrigin, predicate.Branch.QueryOrigin, predicate.Test, relation);
            if (fact.Left != "?" && fact.Right != "?" && (guard == null || guard(fact)))
                state.Guards.Add(fact);
            if (predicate.Right.IsConstant(0) && predicate.Left.QueryOrigin != "?" && relation is "eq" or "ne")
                state.Controls.Add(predicate.Left.QueryOrigin + ":bool@" + (relation == "ne" ? "true" : "false"));
        }

        while (work.Count > 0)
        {
            var at = work.Pop();
            queued.Remove(at);
            // Works on a clone so that the stored state of the leader stays the join baseline.
            var state = Clone(states[at]);
            while (true)
            {
                // Counts every interpreted row, including repeat visits of a loop, so a walk that
                // does not converge stops with false.
                if (++steps > budget)
                    return false;
                var row = body[at];
                successors.Clear();
                if (!Step(row, at, state))
                    return false;
                // A single fall-through into a row that is not a leader continues in place,
                // without going through Flow, because no other path can reach that row.
                if (successors.Count == 1 && successors[0].Target == at + 1 && !leaders.Contains(at + 1))
                {
                    at++;
                    state = successors[0].State;
                    continue;
                }
                foreach (var (target, next) in successors)
                    if (!Flow(target, next))
                        return false;
                break;
            }
        }
        return true;

        // Returns false to end the whole walk, not just the current path.
        bool Step(Instruction row, int at, State state)
        {
            if (row.IsInvalid)
                return false;
            // An indirect jump, or a jump to no known row of the body, leaves the body and is
            // treated as a tail call.
            var exit = row.FlowControl == FlowControl.IndirectBranch ||
                       row.FlowControl == FlowControl.UnconditionalBranch &&
                       (row.Op0Kind != OpKind.NearBranch64 || !index.ContainsKey(row.NearBranchTarget));

            // Effects visible to the visitor: the compare just made, the branch direction, a tail exit's result.
            if (row.Mnemonic is Mnemonic.Cmp or Mnemonic.Test && row.OpCount == 2)
            {
                // For test eax,eax the predicate compares against zero through Right, while Branch
                // keeps the register as written.
                var left = state.Read(row, 0);
                var right = state.Read(row, 1);
                var self = row.Mnemonic == Mnemonic.Test && row.Op0Kind == OpKind.Register &&
                           row.Op1Kind == OpKind.Register && row.Op0Register == row.Op1Register;
                state.Comparison = new Predicate(left, self ? Value.Constant(0) : right, row.Mnemonic == Mnemonic.Test) { Branch = right };
            }
            // The branch only reports whether its condition is ne. The compare itself stays until
            // a flag-writing row or a call clears it.
            if (row.FlowControl == FlowControl.ConditionalBranch && state.Comparison is { } pending)
                state.Comparison = pending with { ExitOnTrue = Relation(row.ConditionCode) == "ne" };
            // The tail result is placed in RAX before visit, so the visitor sees what the exit
            // returns.
            if (exit)
            {
                var result = tail?.Invoke(row, state);
                if (result == null && strict)
                    return false;
                foreach (var register in Volatile)
                    state.Registers.Remove(register);
                // Without a hook value, RAX is named after the exit, for example "call@4198400", 8
                // bytes wide.
                state.Write(Register.RAX, result ?? new Value("call@" + row.IP, 8));
            }

            // Runs before Apply, so for straight rows the visitor sees the state as it was before
            // the row's own writes.
            visit(row, state);

            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    return true;
                // A jump within the body hands its state on unchanged to the target row.
                case FlowControl.UnconditionalBranch when !exit:
                    successors.Add((index[row.NearBranchTarget], state));
                    return true;
                case FlowControl.UnconditionalBranch:
                case FlowControl.IndirectBranch:
                    return true;
                // int3 ends a path. int 29h ends one only when windowsFastFail is set; any other
                // interrupt fails the walk.
                case FlowControl.Interrupt:
                    return row.Code == Code.Int3 || windowsFastFail && row.Code == Code.Int_imm8 && row.Immediate8 == 0x29;
                // Only ud2 is accepted among exception-raising rows; it ends the path.
                case FlowControl.Exception:
                    return row.Mnemonic == Mnemonic.Ud2;
                case FlowControl.ConditionalBranch:
                {
                    // A conditional branch needs a known target inside the body, a fall-through
                    // row and a real condition code.
                    if (row.Op0Kind != OpKind.NearBranch64 || !index.TryGetValue(row.NearBranchTarget, out var target) ||
                        at + 1 >= body.Count || row.ConditionCode == ConditionCode.None)
                        return false;
                    // The taken side gets a clone and the fall-through keeps the current state, so
                    // each side can record its own facts.
                    var taken = Clone(state);
                    if (state.Comparison is { } predicate)
                    {
                        Facts(taken, predicate, row.ConditionCode);
                        Facts(state, predicate, Negate(row.ConditionCode));
                    }
                    successors.Add((target, taken));
                    successors.Add((at + 1, state));
                    return true;
                }
                case FlowControl.Call:
                case FlowControl.IndirectCall:
                {
                    // Unlike a tail exit, strict refuses a call only when a call hook exists and
                    // returns null.
                    var result = call?.Invoke(row, state);
                    if (result == null && strict && call != null)
                        return false;
                    // Records the call IP and target of a metadata initializer, so later rows can
                    // see which initializer ran.
                    if (initializer != null && row.Op0Kind == OpKind.NearBranch64 && initializer(row.NearBranchTarget))
                    {
                        state.InitLeft = row.IP;
                        state.InitRight = row.NearBranchTarget;
                    }
                    foreach (var register in Volatile)
                        state.Registers.Remove(register);
                    state.Write(Register.RAX, result ?? new Value("call@" + row.IP, 8));
                    state.Comparison = null;
                    // A negative count is left as it is.
                    if (state.Calls >= 0)
                        state.Calls++;
                    // Added after the call's own effects; once every incoming path carries it, the
                    // joined state keeps it too.
                    state.Controls.Add("call@" + row.IP);
                    // A call that ends the body does not come back.
                    if (at + 1 < body.Count)
                        successors.Add((at + 1, state));
                    return true;
                }
                // A straight row that is the last of the body has no successor, so the walk fails.
                case FlowControl.Next:
                    if (!Apply(row, state) || at + 1 >= body.Count)
                        return false;
                    successors.Add((at + 1, state));
                    return true;
                default:
                    return false;
            }
        }

        // Applies a straight row's register, stack and flag effects to the state.
        bool Apply(Instruction row, State state)
        {
            var info = factory.GetInfo(row);
            // A row that sets flags, other than cmp or test, replaces the flags the pending
            // compare stood for, so the compare is dropped.
            var flags = row.RflagsModified != RflagsBits.None && row.Mnemonic is not (Mnemonic.Cmp or Mnemonic.Test);
            // A push of a register narrower than 64 bits stores Unknown. Each push moves the
            // tracked offset down 8 bytes, so the first push from entry writes slot -8.
            if (row.Mnemonic == Mnemonic.Push)
            {
                var pushed = row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() != 8 ? Value.Unknown : state.Read(row, 0);
                state.StackOffset -= 8;
                state.WriteStack(state.StackOffset, pushed, 8);
                return true;
            }
            // Reads the slot at the current offset; a slot narrower than 8 bytes gives Unknown.
            // Popping into memory, a narrow register or RSP fails the walk.
            if (row.Mnemonic == Mnemonic.Pop)
            {
                var popped = state.Stack.GetValueOrDefault(state.StackOffset, Value.Unknown);
                state.StackOffset += 8;
                if (row.Op0Kind != OpKind.Register || row.Op0Register.GetSize() != 8 || row.Op0Register == Register.RSP)
                    return false;
                state.Write(row.Op0Register, popped.Bytes >= 8 ? popped : Value.Unknown);
                return true;
            }
            // Any row that writes RSP goes to MoveStack, which fails the walk on forms it cannot
            // follow.
            if (info.GetUsedRegisters().Any(u => u.Register.GetFullRegister() == Register.RSP && Writes(u.Access)))
            {
                if (flags)
                    state.Comparison = null;
                return MoveStack(row, state);
            }

            // The value is computed before other written registers are cleared below, because
            // Plain reads the sources; a transfer hook value takes precedence over Plain.
            var writesFirst = row.OpCount > 0 && Writes(info.Op0Access);
            var value = writesFirst ? transfer?.Invoke(row, state) ?? Plain(row, state) : (Value?)null;
            var first = row.OpCount > 0 && row.Op0Kind == OpKind.Register ? row.Op0Register.GetFullRegister() : Register.None;
            // Swaps two registers directly, since the generic write below would set only the first
            // operand.
            if (row.Mnemonic == Mnemonic.Xchg && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register)
            {
                var left = state.Read(row.Op0Register);
                var right = state.Read(row.Op1Register);
                state.Write(row.Op0Register, right);
                state.Write(row.Op1Register, left);
                return true;
            }
            // Implicit or extra outputs, such as RDX for mul, lose their values; the first operand
            // is skipped because it is written below.
            foreach (var used in info.GetUsedRegisters())
            {
                var full = used.Register.GetFullRegister();
                if (Writes(used.Access) && full is >= Register.RAX and <= Register.R15 && full != first)
                    state.Registers.Remove(full);
            }
            // Stack slots written by other means than the first operand become Unknown over the
            // width written.
            foreach (var memory in info.GetUsedMemory())
                if (Writes(memory.Access) && memory.Base == Register.RSP && memory.Index == Register.None &&
                    !(writesFirst && row.Op0Kind == OpKind.Memory))
                    state.WriteStack(state.StackOffset + (long)memory.Displacement, Value.Unknown, Math.Max(1, memory.MemorySize.GetSize()));
            if (flags)
                state.Comparison = null;
            if (value is not { } written)
                return true;
            // Writes to AH, CH, DH or BH drop the whole register, since the value would sit in
            // bits 8 to 15. Registers outside RAX to R15 are not tracked at all.
            if (row.Op0Kind == OpKind.Register)
            {
                if (first is >= Register.RAX and <= Register.R15)
                {
                    if (row.Op0Register is >= Register.AH and <= Register.BH)
                        state.Registers.Remove(first);
                    else
                        state.Write(row.Op0Register, written);
                }
            }
            else if (row.Op0Kind == OpKind.Memory && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None &&
                     row.SegmentPrefix == Register.None)
                state.WriteStack(state.StackOffset + (long)row.MemoryDisplacement64, written, Math.Max(1, row.MemorySize.GetSize()));
            return true;
        }
    }

    /// <summary>A write of the stack pointer: an adjustment by a constant, or a reset from a frame pointer.</summary>
    private static bool MoveStack(Instruction row, State state)
    {
        // Only writes whose destination is RSP can be followed.
        if (row.Op0Kind != OpKind.Register || row.Op0Register != Register.RSP)
            return false;
        // sub rsp,28h moves the offset from 0 to -40; add rsp,28h moves it back to 0.
        if (row.Mnemonic is Mnemonic.Add or Mnemonic.Sub && row.Op1Kind.IsImmediate())
        {
            var amount = (long)row.GetImmediate(1);
            state.StackOffset += (int)(row.Mnemonic == Mnemonic.Add ? amount : -amount);
            return true;
        }
        // With RBP holding "rsp@-40", lea rsp,[rbp+10h] sets the offset to -24.
        if (row.Mnemonic == Mnemonic.Lea && row.MemoryIndex == Register.None)
        {
            if (row.MemoryBase == Register.RSP)
            {
                state.StackOffset += (int)(long)row.MemoryDisplacement64;
                return true;
            }
            if (row.MemoryBase.GetSize() == 8 && FrameOffset(state.Read(row.MemoryBase)) is { } frame)
            {
                state.StackOffset = (int)(frame + (long)row.MemoryDisplacement64);
                return true;
            }
            return false;
        }
        // mov rsp,rbp restores the offset that RBP recorded; other writes to RSP return false and
        // end the walk.
        if (row.Mnemonic == Mnemonic.Mov && row.Op1Kind == OpKind.Register && FrameOffset(state.Read(row.Op1Register)) is { } offset)
        {
            state.StackOffset = (int)offset;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the offset back from a frame origin, so "rsp@-40" gives -40; any other origin gives
    /// null.
    /// </summary>
    private static long? FrameOffset(Value value) =>
        value.Origin is { } origin && origin.StartsWith("rsp@", StringComparison.Ordinal) && long.TryParse(origin.AsSpan(4), out var offset)
            ? offset : null;

    /// <summary>The plain value an instruction writes to its first operand: copies, addresses, zeroing, folded constants and set bits.</summary>
    private static Value Plain(Instruction row, State state)
    {
        // The mask keeps folded constants to the destination width: 4 bytes gives 0xFFFFFFFF,
        // while 8 bytes or an unknown width keeps all bits.
        var width = row.Op0Kind == OpKind.Register ? row.Op0Register.GetSize() : row.MemorySize.GetSize();
        var mask = width is <= 0 or >= 8 ? ulong.MaxValue : (1UL << (8 * width)) - 1;
        var self = row.OpCount == 2 && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                   row.Op0Register == row.Op1Register;
        switch (row.Mnemonic)
        {
            // Moves copy the source value; zero and sign extension are not told apart.
            case Mnemonic.Mov or Mnemonic.Movzx or Mnemonic.Movsx or Mnemonic.Movsxd when row.OpCount == 2:
                return state.Read(row, 1);
            // lea gives "address(N)" for RIP-relative or absolute forms, "rsp@N" for stack
            // addresses, Unknown when an index is used, and a copy of the base when the
            // displacement is zero.
            case Mnemonic.Lea:
                if (row.IsIPRelativeMemoryOperand)
                    return new("address(" + row.IPRelativeMemoryAddress + ")", 8);
                if (row.MemoryBase == Register.None && row.MemoryIndex == Register.None)
                    return new("address(" + row.MemoryDisplacement64 + ")", 8);
                if (row.MemoryIndex != Register.None)
                    return Value.Unknown;
                if (row.MemoryBase == Register.RSP)
                    return new("rsp@" + (state.StackOffset + (long)row.MemoryDisplacement64), 8);
                if (FrameOffset(state.Read(row.MemoryBase)) is { } frame)
                    return new("rsp@" + (frame + (long)row.MemoryDisplacement64), 8);
                return row.MemoryDisplacement64 == 0 ? state.Read(row.MemoryBase) : Value.Unknown;
            // xor eax,eax and sub eax,eax give zero whatever the register held before.
            case Mnemonic.Xor or Mnemonic.Sub when self:
                return Value.Constant(0);
            case Mnemonic.Add or Mnemonic.Sub or Mnemonic.And or Mnemonic.Or or Mnemonic.Xor or Mnemonic.Shl or
                Mnemonic.Shr when row.OpCount == 2:
            {
                var left = state.Read(row, 0);
                var right = state.Read(row, 1);
                // With eax at "#5", add eax,3 folds to "#8". Shifts by 64 or more give 0, and the
                // result is masked to the width.
                if (TryConstant(left, out var a) && TryConstant(right, out var b))
                    return Value.Constant(row.Mnemonic switch
                    {
                        Mnemonic.Add => a + b,
                        Mnemonic.Sub => a - b,
                        Mnemonic.And => a & b,
                        Mnemonic.Or => a | b,
                        Mnemonic.Xor => a ^ b,
                        Mnemonic.Shl => b >= 64 ? 0 : a << (int)b,
                        _ => b >= 64 ? 0 : a >> (int)b,
                    } & mask);
                // or or and with a constant on an unknown value gives a fresh "or@IP" or "and@IP"
                // origin whose SetBits records the bits known to be set; for example or eax,4 adds
                // bit 2.
                if (TryConstant(right, out var bits) && row.Mnemonic is Mnemonic.Or or Mnemonic.And)
                    return new((row.Mnemonic == Mnemonic.Or ? "or@" : "and@") + row.IP, width,
                        (row.Mnemonic == Mnemonic.Or ? left.SetBits | bits : left.SetBits & bits) & mask);
                return Value.Unknown;
            }
            // Folds unary rows only on constants: dec on "#0" at 4 bytes gives 0xFFFFFFFF after
            // masking.
            case Mnemonic.Inc or Mnemonic.Dec or Mnemonic.Neg or Mnemonic.Not:
                return TryConstant(state.Read(row, 0), out var single)
                    ? Value.Constant(row.Mnemonic switch
                    {
                        Mnemonic.Inc => single + 1,
                        Mnemonic.Dec => single - 1,
                        Mnemonic.Neg => 0 - single,
                        _ => ~single,
                    } & mask)
                    : Value.Unknown;
        }
        // setcc writes a one-byte flag named "bool", which Facts later turns into bool@true or
        // bool@false controls.
        if (row.ConditionCode != ConditionCode.None && row.OpCount == 1 && width == 1)
            return new("bool", 1);
        // A cmov keeps the value only when both of its operands already hold the same value.
        if (row.ConditionCode != ConditionCode.None && row.OpCount == 2)
        {
            var kept = state.Read(row, 0);
            return kept == state.Read(row, 1) ? kept : Value.Unknown;
        }
        return Value.Unknown;
    }

    /// <summary>
    /// The global addresses the body stores to, at most <paramref name="bytes"/> wide, on paths that passed the call at
    /// <paramref name="call"/> to <paramref name="callee"/>, where the stored value is accepted as a constant or as a result.
    /// </summary>
    internal static IEnumerable<ulong> AddressWrites(IReadOnlyList<Instruction> body, ulong call, ulong callee, int bytes,
        Func<Written, int, bool> constant, Func<Written, int, bool> result)
    {
        // Without a direct call at that IP to that callee, no path can carry its control, so the
        // result is empty.
        var found = new HashSet<ulong>();
        if (!body.Any(r => r.IP == call && r.FlowControl == FlowControl.Call && r.Op0Kind == OpKind.NearBranch64 &&
                           r.NearBranchTarget == callee))
            return found;
        var closed = Walk(body, (row, state) =>
        {
            // Only plain mov stores to memory count, and only where every path to them passed the
            // call.
            if (row.Mnemonic != Mnemonic.Mov || row.Op0Kind != OpKind.Memory || row.SegmentPrefix != Register.None ||
                !state.Controls.Contains("call@" + call))
                return;
            var width = row.MemorySize.GetSize();
            if (width > bytes)
                return;
            // Only RIP-relative or absolute addresses are treated as global; stores through
            // registers are ignored.
            ulong address;
            if (row.IsIPRelativeMemoryOperand)
                address = row.IPRelativeMemoryAddress;
            else if (row.MemoryBase == Register.None && row.MemoryIndex == Register.None)
                address = row.MemoryDisplacement64;
            else
                return;
            var stored = state.Read(row, 1);
            // A non-constant stored value carries 0 as its number, so the filters must check the
            // origin too.
            var value = new Written(stored.Origin, TryConstant(stored, out var number) ? number : 0);
            if (constant(value, width) || result(value, width))
                found.Add(address);
        }, null, 20000);
        // If the walk did not cover every path, any addresses already found are discarded.
        return closed ? found : [];
    }
}
