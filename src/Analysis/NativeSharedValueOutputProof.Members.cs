/*
 * Decides, by abstract interpretation over a decoded x64 instruction list, whether a shared
 * generic body fills its hidden output cell before every return and never lets the output or key
 * address leave the body. Prove seeds a State with symbolic register values, then walks paths
 * depth-first from the first row through Step, which hands calls to Call and other rows to
 * Execute, or to Generic for mnemonics it does not model. These read memory through Address,
 * Loaded and Loads, and write through Write and Store. Each path owns its State, which is copied
 * at a conditional branch, and any failing check refuses the whole body with a reason naming the
 * check and the instruction address. The RGCTX chain is tracked as info, klass, table, type and
 * typefield values, so that a copy length can be tied to the return class's size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeSharedValueOutputProof
{
    /// <summary>
    /// Counts rows interpreted over all paths together, not per path; running out refuses with
    /// "budget", which bounds the walk when loop states keep changing.
    /// </summary>
    private const int StepBudget = 20000;

    /// <summary>
    /// The four integer argument registers of the Windows x64 convention, in order; Call checks
    /// each of them for escaping addresses.
    /// </summary>
    private static readonly Register[] Arguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Caller-saved integer registers under the Windows x64 convention: a call forgets them unless
    /// the helper is known to preserve one.
    /// </summary>
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Shared value for anything the analysis does not track; reads of unset registers and
    /// unrecorded frame slots fall back to it.
    /// </summary>
    private static readonly Value Unknown = new("unknown");

    /// <summary>
    /// Proves that a fully shared generic body delivers its result through the hidden output cell on every normal
    /// return: each path to a <c>ret</c> writes all <paramref name="outputSize"/> bytes of the cell, by a block copy
    /// (or fill) into it whose length is the size of the return class (an RGCTX class entry <paramref name="isReturn"/>
    /// accepts, its actual size read at <paramref name="actualSizeOffset"/>, <paramref name="size"/> of that entry
    /// equal to the cell) or exactly the cell's size, or — when <paramref name="directStores"/> — by plain stores that
    /// cover it. The RGCTX table is reached from the method info (<see cref="CallLayout.MethodInfo"/>): through
    /// <see cref="CallLayout.MethodRgctxOffset"/> for a method context, otherwise through its class at
    /// <paramref name="klassOffset"/> and that class's table at <paramref name="tableOffset"/>. The output address
    /// and the key address (when <paramref name="keySize"/> is set, passed in rdx) may not escape: not stored outside
    /// the frame, not returned, and not handed to a call other than the block helpers, a box of the key, a call that
    /// <paramref name="ignoresInput"/> that register, or one that <paramref name="transportsKey"/> for the RGCTX method
    /// entry in use. Calls clobber the volatile registers except what <paramref name="helperPreserves"/> proves;
    /// helpers that <paramref name="returnsFirstArgument"/> return their destination.
    /// </summary>
    internal static bool Prove(
        IReadOnlyList<Instruction> rows,
        long klassOffset,
        long tableOffset,
        long actualSizeOffset,
        Func<int, int?> size,
        int outputSize,
        Func<ulong, bool> isCopy,
        Func<ulong, bool> isFill,
        Func<ulong, Register, bool> ignoresInput,
        out string reason,
        Func<ulong, Register, bool> helperPreserves,
        Func<int, bool> isReturn,
        Func<int, bool>? isKey,
        long flagsOffset,
        int keySize,
        Action<string>? diagnostic,
        Func<ulong, int, int?>? transportsKey,
        Func<ulong, bool>? isBox,
        CallLayout? layout,
        bool directStores,
        Func<ulong, bool>? returnsFirstArgument)
    {
        // Set before the guards so that an empty list or a nonpositive cell size is reported as
        // "empty".
        reason = "empty";
        if (rows.Count == 0 || outputSize <= 0)
            return Refuse(reason);
        // Without an explicit layout, the output and method info take r8 and r9 when a key
        // occupies rdx, otherwise rdx and r8.
        layout ??= new CallLayout(keySize > 0 ? Register.R8 : Register.RDX, keySize > 0 ? Register.R9 : Register.R8);
        // Maps each instruction address to its row so that branch targets and fall-through
        // addresses resolve to indices; TryAdd keeps the first row when an address repeats.
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < rows.Count; i++)
            positions.TryAdd(rows[i].IP, i);
        var info = new InstructionInfoFactory();

        // Symbolic entry state: rsp is the frame base at offset 0, and the incoming registers
        // carry the kinds that later checks look for.
        var entry = new State();
        entry.Registers[Register.RSP] = new("frame");
        entry.Registers[Register.RCX] = new("this");
        entry.Registers[layout.Output] = new("output");
        entry.Registers[layout.MethodInfo] = new("info");
        // The key is seeded in rdx only when the layout leaves rdx free.
        if (keySize > 0 && layout.Output != Register.RDX && layout.MethodInfo != Register.RDX)
            entry.Registers[Register.RDX] = new("key");

        // Depth-first worklist of (row, state) pairs still to walk; each branch pushes its
        // alternative here and goes on with its first successor.
        var pending = new Stack<(int Index, State State)>();
        pending.Push((0, entry));
        // A row reached again in a state already recorded ends that path, so a loop stops once its
        // state repeats.
        var seen = new HashSet<string>();
        var budget = StepBudget;
        var returns = 0;
        // Set by Fail inside the local functions and read back here when Step returns false.
        var failure = "none";
        while (pending.Count > 0)
        {
            var (index, state) = pending.Pop();
            while (true)
            {
                // An index of -1 arises when a fall-through address is not among the rows, for
                // example after a branch or call at the end of the list, and is refused as "flow".
                if (--budget < 0 || index < 0 || index >= rows.Count)
                    return Refuse(reason = budget < 0 ? "budget" : "flow");
                var row = rows[index];
                if (!seen.Add(state.Key(row.IP)))
                    break;
                if (!Step(row, state, out var successors))
                    return Refuse(reason = $"{failure}@{row.IP:X}");
                // Return and interrupt rows end their path without successors.
                if (successors.Count == 0)
                    break;
                // Successors after the first are deferred; the first keeps this loop going with
                // its own state object.
                for (var i = 1; i < successors.Count; i++)
                    pending.Push(successors[i]);
                (index, state) = successors[0];
            }
        }

        // A body where every path ends in an interrupt or exception row has no proven return and
        // is refused.
        if (returns == 0)
            return Refuse(reason = "no-return");
        reason = "accepted";
        diagnostic?.Invoke($"shared-output {rows[0].IP:X} {reason}");
        return true;

        bool Refuse(string why)
        {
            // Reports the first row's address, or 0 for an empty list, together with the reason.
            diagnostic?.Invoke($"shared-output {(rows.Count == 0 ? 0 : rows[0].IP):X} {why}");
            return false;
        }

        bool Fail(string why)
        {
            // Remembers why the current row failed; Prove joins it with the row address in hex, as
            // in "output-extent@" followed by the address.
            failure = why;
            return false;
        }

        // Interprets one row against state and lists where control goes next, each target paired
        // with the state to continue with.
        bool Step(Instruction row, State state, out List<(int Index, State State)> successors)
        {
            successors = [];
            // Invalid rows and rows with lock, rep or segment prefixes are not modelled, so they
            // refuse rather than being approximated.
            if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None)
                return Fail("prefix");
            // Fall-through index, or -1 when the next address is outside the list.
            var next = positions.TryGetValue(row.NextIP, out var following) ? following : -1;
            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    // A ret is accepted only once the output cell has been fully written on this
                    // path and rax holds neither the output, the key nor a value derived from
                    // them.
                    if (!state.Written)
                        return Fail("unwritten");
                    if (Escapes(Read(state, Register.RAX)))
                        return Fail("returned");
                    returns++;
                    return true;
                // Interrupt and exception rows such as int3 or ud2 end the path without counting
                // as a return.
                case FlowControl.Interrupt or FlowControl.Exception:
                    return true;
                case FlowControl.IndirectBranch:
                    return Fail("indirect-branch");
                case FlowControl.UnconditionalBranch:
                    // Only direct jumps to rows in the list are followed; a jump outside, such as
                    // a tail call, refuses.
                    if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out var target))
                        return Fail("tail-jump");
                    successors.Add((target, state));
                    return true;
                case FlowControl.ConditionalBranch:
                    if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out var taken))
                        return Fail("branch-target");
                    // The fall-through gets a copy so the two paths do not share registers or
                    // frame slots.
                    successors.Add((next, state.Copy()));
                    successors.Add((taken, state));
                    return true;
                case FlowControl.Call or FlowControl.IndirectCall:
                    if (!Call(row, state))
                        return false;
                    successors.Add((next, state));
                    return true;
                case FlowControl.Next:
                    if (!Execute(row, state))
                        return false;
                    successors.Add((next, state));
                    return true;
                default:
                    return Fail("flow-control");
            }
        }

        // Models a call: checks what the callee receives, records output writes and key reads,
        // then forgets the registers and frame slots the callee may change.
        bool Call(Instruction row, State state)
        {
            // Indirect calls get target 0, so no helper predicate applies to them and every
            // volatile register is dropped afterwards.
            var target = row.FlowControl == FlowControl.Call && row.Op0Kind == OpKind.NearBranch64 ? row.NearBranchTarget : 0;
            if (row.Op0Kind == OpKind.Memory && Escapes(Address(row, state)))
                return Fail("call-through-output");
            var rcx = Read(state, Register.RCX);
            var rdx = Read(state, Register.RDX);
            var r8 = Read(state, Register.R8);
            // Block helpers take the destination in rcx, the source or fill value in rdx and the
            // length in r8.
            if (target != 0 && (isCopy(target) || isFill(target)))
            {
                var copy = isCopy(target);
                if (rcx.Kind == "output")
                {
                    // A helper write into the output must start at its base and span exactly the
                    // cell: for outputSize 16, r8 holding the constant 16 passes and 8 refuses. A
                    // destination that is the key or derived refuses, as does a copy out of the
                    // key whose length is not exactly the key's size.
                    if (rcx.Offset != 0 || !CoversOutput(r8))
                        return Fail("output-extent");
                    state.Written = true;
                }
                else if (Escapes(rcx) || copy && rdx.Kind == "key" && !CoversKey(r8))
                    return Fail("copy-into-input");
                if (copy && rdx.Kind == "key")
                    state.KeyRead = true;
                // Neither the length nor r9 may carry the output or key address.
                if (Escapes(r8) || Read(state, Register.R9) is var r9 && Escapes(r9))
                    return Fail("copy-extent");
            }
            else if (target != 0 && isBox?.Invoke(target) == true && rdx.Kind == "key" && rcx.Kind == "type" && rcx.KeyClass)
            {
                // Boxing counts as reading the key only when rcx holds an RGCTX type entry flagged
                // as the key's class.
                state.KeyRead = true;
                if (Escapes(rcx) || Escapes(r8))
                    return Fail("box-argument");
            }
            else
            {
                // For any other call, an argument register carrying the output, the key or a
                // derived address refuses, unless the target ignores that register or the key
                // travels alongside a type entry whose slot transportsKey maps to the key's size.
                foreach (var register in Arguments)
                {
                    var value = Read(state, register);
                    if (!Escapes(value) || target != 0 && ignoresInput(target, register))
                        continue;
                    if (value.Kind == "key" && target != 0 && transportsKey != null &&
                        Arguments.Select(argument => Read(state, argument)).Any(entry => entry.Kind == "type" &&
                            transportsKey(target, (int)entry.Offset) == keySize))
                    {
                        state.KeyRead = true;
                        // Records which callee took the key.
                        state.KeySelect = target;
                        continue;
                    }
                    return Fail(value.Kind + "-argument");
                }
            }

            // Stack arguments are located relative to the current rsp, which must still be a frame
            // offset.
            var stack = Read(state, Register.RSP);
            if (stack.Kind != "frame")
                return Fail("stack");
            // Stack-passed arguments (above the callee's home area) may not carry the addresses either.
            if (state.Frame.Any(p => p.Key >= stack.Offset + 32 && p.Key < stack.Offset + 32 + 8 * 8 && Escapes(p.Value)))
                return Fail("stack-argument");
            // If any argument register points into the frame, the callee may write anywhere in it.
            var frameHandedOver = Arguments.Any(register => Read(state, register).Kind == "frame");
            // rcx is captured before the volatile registers are removed, so a helper that returns
            // its first argument hands the destination back in rax.
            var first = rcx;
            foreach (var register in Volatile)
                if (target == 0 || !helperPreserves(target, register))
                    state.Registers.Remove(register);
            if (target != 0 && returnsFirstArgument?.Invoke(target) == true)
                state.Registers[Register.RAX] = first;
            // Non-escaping slots the callee may overwrite are forgotten: the 32-byte home area
            // above rsp, or the whole frame when a frame address was passed. Slots holding
            // escaping values stay, so a later reload is still seen as the output or key.
            foreach (var offset in state.Frame.Keys.Where(o => frameHandedOver || o >= stack.Offset && o < stack.Offset + 32).ToArray())
                if (!Escapes(state.Frame[offset]))
                    state.Frame.Remove(offset);
            return true;
        }

        // Models rows whose effect on tracked values is known; every other mnemonic goes to
        // Generic.
        bool Execute(Instruction row, State state)
        {
            switch (row.Mnemonic)
            {
                // Compares and tests change no tracked value, but their memory operands still pass
                // through Loads.
                case Mnemonic.Nop or Mnemonic.Cmp or Mnemonic.Test or Mnemonic.Bt:
                    return Loads(row, state);
                case Mnemonic.Mov when row.OpCount == 2:
                case Mnemonic.Movzx or Mnemonic.Movsxd:
                {
                    if (!Loads(row, state))
                        return false;
                    var value = Operand(row, 1, state);
                    // Zero and sign extension keep only size and flag values; extending an address
                    // or a constant loses it.
                    if (row.Mnemonic != Mnemonic.Mov && value.Kind is not ("size" or "flags"))
                        value = Unknown;
                    return Write(row, state, value);
                }
                // lea yields the computed address itself, so lea of out+8 gives an output value at
                // offset 8.
                case Mnemonic.Lea:
                    return Write(row, state, Address(row, state));
                case Mnemonic.Push:
                {
                    var value = Operand(row, 0, state);
                    var stack = Read(state, Register.RSP);
                    if (stack.Kind != "frame")
                        return Fail("stack");
                    // push lowers rsp by 8 and records the pushed value in the slot at the new
                    // offset: from frame offset 0, a push stores at -8.
                    stack = stack with { Offset = stack.Offset - 8 };
                    state.Registers[Register.RSP] = stack;
                    state.Frame[stack.Offset] = value;
                    return true;
                }
                case Mnemonic.Pop:
                {
                    var stack = Read(state, Register.RSP);
                    if (stack.Kind != "frame")
                        return Fail("stack");
                    // An unrecorded slot pops as Unknown.
                    var value = state.Frame.GetValueOrDefault(stack.Offset, Unknown);
                    state.Registers[Register.RSP] = stack with { Offset = stack.Offset + 8 };
                    return Write(row, state, value);
                }
                // Only register or immediate right operands are modelled here; a memory right
                // operand goes to Generic.
                case Mnemonic.Add or Mnemonic.Sub when row.OpCount == 2 && row.Op1Kind is not OpKind.Memory:
                {
                    var left = Operand(row, 0, state);
                    var right = Operand(row, 1, state);
                    if (Escapes(right))
                        return Fail("address-arithmetic");
                    // A constant right operand moves the left value by its amount, negated for
                    // sub: sub rsp, 0x28 with rsp at frame offset -8 gives -0x30.
                    long? amount = right.Kind == "const" ? row.Mnemonic == Mnemonic.Add ? right.Offset : -right.Offset : null;
                    // Non-constant arithmetic on an address keeps it escaping under the kind
                    // "derived"; on anything else it gives Unknown.
                    var result = amount is { } delta && left.Kind is "frame" or "output" or "key" or "const"
                        ? left with { Offset = left.Offset + delta }
                        : Escapes(left) ? left with { Kind = "derived" } : Unknown;
                    if (row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP && result.Kind != "frame")
                    {
                        // A dynamic allocation: the frame below is no longer addressed through rsp.
                        state.Above = true;
                        state.AboveIp = row.IP;
                        // The entry has equal start and end, so the output coverage in Store,
                        // which counts only ranges whose End exceeds Start, skips it.
                        state.Allocations.Add((left.Offset, left.Offset));
                        result = new("alloc");
                    }
                    return Write(row, state, result);
                }
                // xor of a register with itself yields a constant.
                case Mnemonic.Xor when row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register && row.Op0Register == row.Op1Register:
                    return Write(row, state, new("const"));
            }

            return Generic(row, state);
        }

        // Fallback for unmodelled rows: effects come from Iced's register and memory usage info,
        // and any result that may depend on an escaping register becomes "derived", otherwise
        // Unknown.
        bool Generic(Instruction row, State state)
        {
            if (!Loads(row, state))
                return false;
            var used = info.GetInfo(row);
            // Sub-registers count as their full register; only 64-bit general registers are
            // consulted.
            var carries = used.GetUsedRegisters().Where(r => r.Access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite)
                .Any(r => r.Register.GetFullRegister().IsGPR64() && Escapes(Read(state, r.Register.GetFullRegister())));
            if (used.GetUsedMemory().Any(m => m.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite) &&
                !Store(row, state, carries ? new("derived") : Unknown))
                return false;
            foreach (var register in used.GetUsedRegisters().Where(r => r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
            {
                var full = register.Register.GetFullRegister();
                // A write to rsp through an unmodelled row would lose the frame, so it refuses.
                if (full == Register.RSP)
                    return Fail("stack-pointer");
                if (full.IsGPR64())
                    state.Registers[full] = carries ? new("derived") : Unknown;
            }
            return true;
        }

        // Reads through an address: the metadata chain is followed; reading the key marks it read.
        bool Loads(Instruction row, State state)
        {
            // Reading through the key address counts as using the key; dereferencing a derived
            // address refuses.
            for (var operand = 0; operand < row.OpCount; operand++)
            {
                if (row.GetOpKind(operand) != OpKind.Memory || row.Mnemonic == Mnemonic.Lea)
                    continue;
                var address = Address(row, state);
                if (address.Kind == "key")
                    state.KeyRead = true;
                else if (address.Kind == "derived")
                    return Fail("dereference");
            }
            return true;
        }

        bool Write(Instruction row, State state, Value value)
        {
            // Memory destinations go to Store.
            if (row.Op0Kind == OpKind.Memory)
                return Store(row, state, value);
            if (row.Op0Kind != OpKind.Register)
                return Fail("destination");
            var register = row.Op0Register;
            var full = register.GetFullRegister();
            // Vector and other non-general registers are not tracked, so an escaping value moved
            // into one refuses.
            if (!full.IsGPR64())
                return !Escapes(value) || Fail("vector-escape");
            if (full == Register.RSP && value.Kind is not ("frame" or "alloc"))
                return Fail("stack-pointer");
            // Writes of 32 bits or more keep the value; narrower writes keep only size and flag
            // values and mark escaping values as derived.
            state.Registers[full] = register.GetSize() >= 4 || value.Kind is "size" or "flags" ? value : Escapes(value) ? new("derived") : Unknown;
            return true;
        }

        bool Store(Instruction row, State state, Value value)
        {
            var address = Address(row, state);
            var width = row.MemorySize.GetSize();
            switch (address.Kind)
            {
                case "frame":
                    // Any tracked 8-byte slot overlapping the written bytes is dropped first: a
                    // 4-byte store at -12 removes the slot at -16 but not the one at -8.
                    foreach (var offset in state.Frame.Keys.Where(o => o < address.Offset + width && address.Offset < o + 8).ToArray())
                        state.Frame.Remove(offset);
                    // Only full 8-byte stores are recorded; a narrower store of an escaping value
                    // refuses.
                    if (width == 8)
                        state.Frame[address.Offset] = value;
                    else if (Escapes(value))
                        return Fail("narrow-spill");
                    return true;
                case "alloc":
                    return !Escapes(value) || Fail("escape");
                case "output":
                    // Plain stores into the output are allowed only with directStores, must hold
                    // no address and must lie within the cell.
                    if (!directStores || Escapes(value) || address.Offset < 0 || address.Offset + width > outputSize)
                        return Fail("output-store");
                    // The stored range joins the covered ranges; for outputSize 16, stores at
                    // [0,8) and then [8,16) on one path set Written on the second.
                    state.Allocations.Add((address.Offset, address.Offset + width));
                    var covered = new bool[outputSize];
                    foreach (var (start, end) in state.Allocations.Where(a => a.End > a.Start))
                        for (var at = Math.Max(0, start); at < Math.Min(outputSize, end); at++)
                            covered[at] = true;
                    // Written is only ever raised here, never cleared by a later store.
                    state.Written |= covered.All(b => b);
                    return true;
                case "key":
                    return Fail("key-store");
                default:
                    // Stores to globals, the metadata chain or untracked addresses pass as long as
                    // the value is not the output, the key or derived from them.
                    return !Escapes(value) || Fail("escape");
            }
        }

        // A missing register, as in an address without a base or index, reads as a constant;
        // sub-registers read their full register.
        Value Read(State state, Register register)
            => register == Register.None ? new("const") : state.Registers.GetValueOrDefault(register.GetFullRegister(), Unknown);

        Value Operand(Instruction row, int operand, State state)
        {
            switch (row.GetOpKind(operand))
            {
                case OpKind.Register:
                {
                    var register = row.GetOpRegister(operand);
                    var value = Read(state, register);
                    // A register narrower than 32 bits keeps only constants, sizes and flags.
                    return register.GetSize() >= 4 || value.Kind is "const" or "size" or "flags" ? value : Unknown;
                }
                case OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to16
                    or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64:
                    return new("const", (long)row.GetImmediate(operand));
                case OpKind.Memory:
                    return Loaded(row, state);
                default:
                    return Unknown;
            }
        }

        // The value a memory read yields: the metadata chain from the method info to the return class's size, frame
        // slots, and nothing else.
        Value Loaded(Instruction row, State state)
        {
            var address = Address(row, state);
            var width = row.MemorySize.GetSize();
            // RIP-relative reads load globals, which are not tracked.
            if (row.IsIPRelativeMemoryOperand)
                return Unknown;
            switch (address.Kind)
            {
                // With a method context, the RGCTX table pointer sits at MethodRgctxOffset in the
                // method info; otherwise the chain goes info, then the class at klassOffset, then
                // the table at tableOffset.
                case "info" when width == 8 && layout.MethodRgctxOffset is { } methodTable && address.Offset == methodTable:
                    return new("table");
                case "info" when width == 8 && layout.MethodRgctxOffset is null && address.Offset == klassOffset:
                    return new("klass");
                case "klass" when width == 8 && address.Offset == tableOffset:
                    return new("table");
                // An 8-byte aligned read from the table yields the class entry of slot offset/8,
                // tagged with whether isReturn and isKey accept it: a read at table+0x18 gives
                // slot 3.
                case "table" when width == 8 && address.Offset >= 0 && address.Offset % 8 == 0 && address.Offset / 8 <= int.MaxValue:
                {
                    var slot = (int)(address.Offset / 8);
                    return new("type", slot, isReturn(slot), isKey?.Invoke(slot) == true);
                }
                // A 4-byte read at actualSizeOffset inside an entry's class yields its size,
                // keeping the slot and the return and key tags that CoversOutput and CoversKey
                // test.
                case "typefield" when width == 4 && FieldOffset(address) == actualSizeOffset:
                    return new("size", TypeSlot(address), address.ReturnClass, address.KeyClass);
                // Any read touching the four bytes from flagsOffset counts as flags; a negative
                // flagsOffset turns this off.
                case "typefield" when flagsOffset >= 0 && FieldOffset(address) >= flagsOffset && FieldOffset(address) < flagsOffset + 4:
                    return new("flags", TypeSlot(address));
                // Only full 8-byte frame reads return a spilled value.
                case "frame" when width == 8:
                    return state.Frame.GetValueOrDefault(address.Offset, Unknown);
                default:
                    return Unknown;
            }
        }

        // Effective address of the row's memory operand: a tracked base plus a constant displacement.
        Value Address(Instruction row, State state)
        {
            // RIP-relative addresses are globals, whatever their displacement.
            if (row.IsIPRelativeMemoryOperand)
                return new("global");
            var index = row.MemoryIndex == Register.None ? new Value("const") : Read(state, row.MemoryIndex);
            var @base = row.MemoryBase == Register.None ? new Value("const") : Read(state, row.MemoryBase);
            var displacement = (long)row.MemoryDisplacement64;
            // An index register is allowed only when it is known to be the constant 0; any other
            // indexing gives derived if the base or index escapes, otherwise Unknown.
            if (index.Kind != "const" || row.MemoryIndex != Register.None && index.Offset != 0)
                return Escapes(@base) || Escapes(index) ? new("derived") : Unknown;
            // Tracked bases keep their kind and add the displacement. Fields of a type entry pack
            // slot and displacement into one Offset: slot 3 at displacement 0x18 gives 3 * 2^20 +
            // 24 = 3145752.
            return @base.Kind is "frame" or "output" or "key" or "info" or "klass" or "table" or "alloc" or "const"
                ? @base with { Offset = @base.Offset + displacement }
                : @base.Kind == "type" && @base.Offset is >= 0 and < 1L << 40 && displacement is >= 0 and < FieldSpan
                    ? @base with { Kind = "typefield", Offset = @base.Offset * FieldSpan + displacement }
                    : Escapes(@base) ? new("derived") : Unknown;
        }

        // A length covers the cell if it is the constant outputSize, or the actual size of a
        // return-class entry whose size equals outputSize: r8 loaded from slot 2's size, with
        // size(2) == 24 and outputSize 24, covers.
        bool CoversOutput(Value length)
            => length.Kind == "const" && length.Offset == outputSize ||
               length.Kind == "size" && length.ReturnClass && size((int)length.Offset) == outputSize;

        // The same test against keySize, for entries tagged as the key's class.
        bool CoversKey(Value length)
            => length.Kind == "const" && length.Offset == keySize ||
               length.Kind == "size" && length.KeyClass && size((int)length.Offset) == keySize;
    }

    // A field of an RGCTX class: Offset packs the entry's slot and the byte offset into the class.
    private const long FieldSpan = 1 << 20;

    /// <summary>
    /// Recovers the slot: 3145752 / 2^20 = 3.
    /// </summary>
    private static long TypeSlot(Value address) => address.Offset / FieldSpan;

    /// <summary>
    /// Recovers the byte offset within the class: 3145752 % 2^20 = 24.
    /// </summary>
    private static long FieldOffset(Value address) => address.Offset % FieldSpan;

    /// <summary>Values that are (or point into) the output cell or the key: they must not leave the body.</summary>
    private static bool Escapes(Value value) => value.Kind is "output" or "key" or "derived";
}
