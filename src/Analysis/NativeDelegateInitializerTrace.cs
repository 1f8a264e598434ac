/*
 * Traces a straight, contiguous run of x86-64 instructions by symbolic execution and rebuilds
 * which abstract values it stores into fields of a receiver object. TryRead keeps abstract values
 * for registers, a private stack frame and the receiver's fields, and follows branches only when
 * the flags are known. It succeeds on a balanced return, or at a field store that the caller's
 * completion test accepts. An optional Walk records which instructions were run, skipped and
 * branched. NonNullInputTest and SameFields help callers classify null checks and compare two
 * recovered field sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateInitializerTrace
{
    /// <summary>
    /// Abstract value kinds: Input is a register's unknown entry value, Stack is an address in the
    /// traced frame, Receiver is an address inside the receiver object, and Code is an address that
    /// the environment accepts as code.
    /// </summary>
    internal enum Kind { Constant, Receiver, MethodInfo, MethodPointer, Code, Input, Stack, Owner }
    /// <summary>
    /// Data is the payload for the kind: the number for Constant, the byte offset for Receiver and
    /// Stack, the register enum value for Input, and the absolute address for Code.
    /// </summary>
    internal readonly record struct Value(Kind Kind, long Data = 0);
    /// <summary>
    /// Bytes is how many low bytes of the full register are known; a read wider than Bytes yields
    /// no value.
    /// </summary>
    private readonly record struct RegisterValue(Value Value, int Bytes);
    /// <summary>
    /// At instruction Branch the trace jumps straight to Join, and every full register in Clobbers
    /// becomes unknown.
    /// </summary>
    internal sealed record BitmapSkip(ulong Branch, ulong Join, IReadOnlyCollection<Register> Clobbers);

    /// <summary>
    /// Facts that TryRead takes from outside the code: the values and offsets of the method-info
    /// fields, the address of the incremental flag, and predicates that classify RIP-relative
    /// addresses.
    /// </summary>
    internal sealed record Environment(
        ushort MethodFlags, byte ParameterCount, long FlagsOffset, long ParameterCountOffset,
        long VirtualPointerOffset, ulong IncrementalFlag, Func<ulong, bool> IsBoundMethodInfo,
        Func<ulong, bool> IsCode, IReadOnlyList<BitmapSkip> BitmapSkips,
        Register ReceiverRegister = Register.RCX, IReadOnlyCollection<Register> ZeroInputs = null,
        bool NonNullOwner = false, bool ConditionalNonNullInput = false);

    internal sealed partial class Walk
    {
        /// <summary>
        /// Set to the address just after the field store that ended a prefix match.
        /// </summary>
        internal ulong End;
        /// <summary>
        /// Executed holds each instruction that was stepped; Covered also holds the instructions
        /// jumped over inside bitmap skips.
        /// </summary>
        internal readonly HashSet<ulong> Covered = new(), Executed = new();
        /// <summary>
        /// Maps each branch address to the address the trace went on to, which is the fall-through
        /// address for a branch that was not taken.
        /// </summary>
        internal readonly Dictionary<ulong, ulong> Branches = new();
        /// <summary>
        /// Maps each receiver field offset to the address of its last store.
        /// </summary>
        internal readonly Dictionary<long, ulong> FieldStores = new();
        internal readonly HashSet<ulong> ReceiverCopies = new();
        internal readonly HashSet<Register> RequiredNonNullInputs = new();
    }

    /// <summary>
    /// Returns true with fields set to the receiver stores, and reason set to "complete" or
    /// "complete-prefix". On failure, reason names the instruction that stopped the trace, or is
    /// "cycle-or-incomplete". If completed is given, a return can never end the trace.
    /// </summary>
    internal static bool TryRead(IReadOnlyList<Instruction> code, Environment environment,
        bool canonical, out Dictionary<long, Value> fields, out string reason,
        Func<IReadOnlyDictionary<long, Value>, bool> completed = null, Walk walk = null)
    {
        fields = new Dictionary<long, Value>();
        reason = "native-initializer";
        // Rejects empty or undecodable input and any gap between instructions, since branch
        // targets are resolved only within this contiguous list.
        if (code.Count is 0 || code.Any(i => i.IsInvalid)
            || code.Where((row, i) => i != 0 && code[i - 1].NextIP != row.IP).Any())
            return false;
        // Maps each instruction address to its list index so that branch and join targets can be
        // found.
        var offsets = code.Select((row, i) => (row.IP, i)).ToDictionary(x => x.IP, x => x.i);
        var registers = new Dictionary<Register, RegisterValue>();
        var stack = new Dictionary<long, Value>();
        var heap = new Dictionary<long, Value>();
        var preserved = new[] { Register.RBX, Register.RBP, Register.RSI, Register.RDI,
            Register.R12, Register.R13, Register.R14, Register.R15 };
        // Each general register starts as its own Input, tagged with its enum value; the Ret check
        // compares callee-saved registers against these tags.
        for (var input = Register.RAX; input <= Register.R15; input++)
            registers[input] = new(new(Kind.Input, (int)input), 8);
        // RSP starts at stack offset 0, so pushes and sub move it to negative offsets.
        registers[Register.RSP] = new(new(Kind.Stack), 8);
        registers[environment.ReceiverRegister] = new(new(Kind.Receiver), 8);
        // Zero inputs are known zero constants, but they can never override the receiver or the
        // stack pointer.
        foreach (var input in environment.ZeroInputs ?? [])
            if (input.GetFullRegister() != environment.ReceiverRegister && input.GetFullRegister() != Register.RSP)
                registers[input.GetFullRegister()] = new(new(Kind.Constant), 8);
        if (canonical)
        {
            // In canonical form RDX holds the owner, or zero when it is not known to be non-null,
            // and R8 holds the bound method info.
            registers[Register.RDX] = new(new(environment.NonNullOwner ? Kind.Owner : Kind.Constant), 8);
            registers[Register.R8] = new(new(Kind.MethodInfo), 8);
        }
        if (!canonical && environment.NonNullOwner)
            registers[Register.RDX] = new(new(Kind.Owner), 8);

        // Null means the flags are unknown; true means the zero flag is set, as after an equal cmp
        // or after xor of a register with itself.
        bool? flags = null;
        var visited = new HashSet<int>();
        // Each index may run only once, so a back-edge ends the loop and falls through to
        // "cycle-or-incomplete".
        for (var offset = 0; offset >= 0 && offset < code.Count && visited.Add(offset); )
        {
            var row = code[offset];
            walk?.Covered.Add(row.IP);
            walk?.Executed.Add(row.IP);
            reason = $"instruction-{row.IP:X}-{row.Mnemonic}";
            var skip = environment.BitmapSkips.FirstOrDefault(s => s.Branch == row.IP);
            if (skip is not null)
            {
                // The join must be an instruction in the list. The instructions between branch and
                // join are marked covered but not executed, and the flags become unknown.
                if (!offsets.TryGetValue(skip.Join, out offset))
                    return false;
                if (walk is not null)
                {
                    walk.Branches[row.IP] = skip.Join;
                    foreach (var r in code.Where(r => r.IP > row.IP && r.IP < skip.Join))
                        walk.Covered.Add(r.IP);
                }
                foreach (var clobber in skip.Clobbers)
                    registers.Remove(clobber.GetFullRegister());
                flags = null;
                continue;
            }
            // Prefixed, segment-overridden or masked forms change what an instruction does, so
            // they stop the trace.
            if (row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix
                || row.SegmentPrefix is not Iced.Intel.Register.None || row.OpMask is not Iced.Intel.Register.None
                || row.IsBroadcast || row.ZeroingMasking)
                return false;

            Value? lhs, rhs;
            switch (row.Mnemonic)
            {
                case Mnemonic.Mov:
                    if (row.OpCount is 2 && OperandValue(row, 1) is { } moved
                        && StoreDestination(row, moved))
                    {
                        // Records register copies of the receiver's base address, with offset 0.
                        if (moved.Kind is Kind.Receiver && moved.Data is 0 && row.Op0Kind is OpKind.Register)
                            walk?.ReceiverCopies.Add(row.IP);
                    }
                    else
                        return false;
                    break;
                case Mnemonic.Movzx when row.Op0Kind is OpKind.Register && OperandValue(row, 1) is { } extended:
                    // Only zero-extension of a known constant is modelled.
                    if (extended.Kind is not Kind.Constant || !RegisterAssignment(row.Op0Register, extended))
                        return false;
                    break;
                case Mnemonic.Lea when row.Op0Kind is OpKind.Register && row.Op0Register.GetSize() is 8
                    && MemoryValue(row) is { } effectiveAddress:
                    if (!RegisterAssignment(row.Op0Register, effectiveAddress))
                        return false;
                    break;
                case Mnemonic.Xor when row.Op0Kind is OpKind.Register && row.Op1Kind is OpKind.Register
                    && row.Op0Register == row.Op1Register && row.Op0Register.GetSize() is 4 or 8:
                    if (!RegisterAssignment(row.Op0Register, new(Kind.Constant)))
                        return false;
                    // xor of a register with itself always sets the zero flag.
                    flags = true;
                    break;
                case Mnemonic.Cmp or Mnemonic.Test:
                    lhs = OperandValue(row, 0);
                    rhs = OperandValue(row, 1);
                    if (lhs is { Kind: Kind.Constant } b && rhs is { Kind: Kind.Constant } a)
                    {
                        // Compares constants at the operand width. For example, cmp eax, 5 with
                        // eax=0x1_0000_0005 uses mask 0xFFFFFFFF, so 5 == 5 and the flags are
                        // true. test a, b is true only when no common bit is set inside the mask.
                        var width = row.Op0Kind is OpKind.Register ? row.Op0Register.GetSize() : row.MemorySize.GetSize();
                        var mask = width < 8 ? (1L << 8 * width) - 1 : -1L;
                        flags = row.Mnemonic is Mnemonic.Cmp ? (b.Data & mask) == (a.Data & mask) : (b.Data & a.Data & mask) == 0;
                    }
                    else if (lhs is { Kind: Kind.Owner } && rhs is { Kind: Kind.Owner }
                        && row.Mnemonic == Mnemonic.Test)
                        flags = false;
                    else if (lhs is { Kind: Kind.Owner } && rhs is { Kind: Kind.Constant, Data: 0 }
                        && row.Mnemonic == Mnemonic.Cmp
                        || rhs is { Kind: Kind.Owner } && lhs is { Kind: Kind.Constant, Data: 0 }
                        && row.Mnemonic == Mnemonic.Cmp)
                        flags = false;
                    else if (environment.ConditionalNonNullInput && walk is not null
                        && NonNullInputTest(row.Mnemonic, lhs, rhs) is { } requiredInput)
                    {
                        // The trace assumes that this input is non-null and records that
                        // assumption for the caller to check.
                        walk.RequiredNonNullInputs.Add(requiredInput);
                        flags = false;
                    }
                    else if (row.Op0Kind is OpKind.Memory && row.IsIPRelativeMemoryOperand
                        && row.IPRelativeMemoryAddress == environment.IncrementalFlag
                        && row.MemorySize.GetSize() is 4 && row.Mnemonic is Mnemonic.Cmp
                        && rhs is { Kind: Kind.Constant, Data: 0 })
                        flags = null;
                    else
                        return false;
                    break;
                case Mnemonic.Add or Mnemonic.Sub:
                    // Only constant adjustments of RSP are allowed. The new offset must stay at or
                    // below 0, so the frame can never be released past its entry point.
                    if (row.Op0Kind is OpKind.Register && row.Op0Register is Register.RSP
                        && RegisterValue(Register.RSP) is { Kind: Kind.Stack } stackTop
                        && OperandValue(row, 1) is { Kind: Kind.Constant } adjustment)
                    {
                        stackTop = stackTop with { Data = stackTop.Data + (row.Mnemonic is Mnemonic.Add ? adjustment.Data : -adjustment.Data) };
                        if (stackTop.Data > 0 || !RegisterAssignment(Register.RSP, stackTop)) return false;
                    }
                    else return false;
                    flags = null;
                    break;
                case Mnemonic.Push when row.Op0Kind is OpKind.Register && row.Op0Register.GetSize() is 8
                    && RegisterValue(row.Op0Register) is { } reserved
                    && RegisterValue(Register.RSP) is { Kind: Kind.Stack } stackAddresses:
                    stackAddresses = stackAddresses with { Data = stackAddresses.Data - 8 };
                    stack[stackAddresses.Data] = reserved;
                    RegisterAssignment(Register.RSP, stackAddresses);
                    break;
                // Pop reads the slot at the current top and leaves it in the stack map, then moves
                // RSP up 8 bytes.
                case Mnemonic.Pop when row.Op0Kind is OpKind.Register && row.Op0Register.GetSize() is 8
                    && RegisterValue(Register.RSP) is { Kind: Kind.Stack } popped
                    && stack.TryGetValue(popped.Data, out var retained)
                    && RegisterAssignment(row.Op0Register, retained):
                    RegisterAssignment(Register.RSP, popped with { Data = popped.Data + 8 });
                    break;
                case Mnemonic.Jne or Mnemonic.Je:
                    if (flags is not { } condition || row.Op0Kind is not OpKind.NearBranch64)
                        return false;
                    // The jump is taken when je sees a set zero flag or jne sees a clear one;
                    // otherwise execution falls through.
                    if (condition == (row.Mnemonic is Mnemonic.Je))
                    {
                        if (walk is not null) walk.Branches[row.IP] = row.NearBranchTarget;
                        if (!offsets.TryGetValue(row.NearBranchTarget, out offset))
                            return false;
                        continue;
                    }
                    if (walk is not null) walk.Branches[row.IP] = row.NextIP;
                    break;
                // A jmp whose target is outside the list does not match here and falls to default.
                case Mnemonic.Jmp when row.Op0Kind is OpKind.NearBranch64
                    && offsets.TryGetValue(row.NearBranchTarget, out offset):
                    continue;
                // A return completes only when the frame is balanced, every callee-saved register
                // still holds its entry Input, and at least one field was stored.
                case Mnemonic.Ret when completed is null && row.Code is Code.Retnq
                    && RegisterValue(Register.RSP) is { Kind: Kind.Stack, Data: 0 }
                    && (!preserved.Any(r => RegisterValue(r) != new Value(Kind.Input, (int)r))
                    && heap.Count is not 0):
                    fields = heap;
                    reason = "complete"; return true;
                case Mnemonic.Nop:
                    break;
                default: return false;
            }
            // After each 8-byte store to memory in a balanced frame, the completion test decides
            // whether the fields seen so far are enough to stop early.
            if (completed is not null && row.Op0Kind is OpKind.Memory
                && row.Mnemonic == Mnemonic.Mov
                && RegisterValue(Register.RSP) is { Kind: Kind.Stack, Data: 0 }
                && completed(heap))
            {
                fields = heap;
                if (walk is not null) walk.End = row.NextIP;
                reason = "complete-prefix";
                return true;
            }
            offset++;
        }
        reason = "cycle-or-incomplete";
        return false;

        // Reads a register at its own width. Partial reads succeed only for constants and are
        // masked to the width. High-byte registers such as AH always read as unknown.
        Value? RegisterValue(Register r)
        {
            if (!registers.TryGetValue(r.GetFullRegister(), out var value) || value.Bytes < r.GetSize()
                || (r is Register.AH or Register.BH or Register.CH or Register.DH))
                return null;
            if (r.GetSize() is 8) return value.Value;
            return value.Value.Kind is Kind.Constant
                ? new(Kind.Constant, value.Value.Data & ((1L << 8 * r.GetSize()) - 1))
                : null;
        }
        bool RegisterAssignment(Register r, Value value)
        {
            // Only the 16 general registers are tracked, and high-byte registers cannot be
            // written.
            if (r.GetFullRegister() is < Register.RAX or > Register.R15
                || r is Register.AH or Register.BH or Register.CH or Register.DH)
                return false;
            var size = r.GetSize();
            if (size is not 8 && value.Kind is not Kind.Constant) return false;
            if (size < 8) value = value with { Data = value.Data & ((1L << 8 * size) - 1) };
            // A 32-bit write counts as a full 8 bytes because x86-64 zero-extends it into the full
            // register. 8- and 16-bit writes record only their width, so a later wider read of
            // that register yields nothing.
            registers[r.GetFullRegister()] = new(value, size is 4 ? 8 : size);
            return true;
        }
        // Computes an address: RIP-relative code addresses become Code, and base plus displacement
        // stays Receiver or Stack; index registers are not supported.
        Value? MemoryValue(Instruction row)
        {
            if (row.MemoryIndex is not Register.None || row.SegmentPrefix is not Register.None) return null;
            if (row.IsIPRelativeMemoryOperand)
                return environment.IsCode(row.IPRelativeMemoryAddress) ? new(Kind.Code, (long)row.IPRelativeMemoryAddress) : null;
            if (RegisterValue(row.MemoryBase) is not { } basePointer) return null;
            var offset = (long)row.MemoryDisplacement64;
            return basePointer.Kind is Kind.Receiver or Kind.Stack
                ? basePointer with { Data = basePointer.Data + offset } : null;
        }
        // Computes what a memory load yields: the bound method info, fields of that method info,
        // or 8-byte values stored earlier in the receiver or the stack.
        Value? HeapOrConstantValue(Instruction row)
        {
            if (row.MemoryIndex is not Register.None || row.SegmentPrefix is not Register.None) return null;
            var size = row.MemorySize.GetSize();
            if (row.IsIPRelativeMemoryOperand)
                return size is 8 && environment.IsBoundMethodInfo(row.IPRelativeMemoryAddress)
                    ? new(Kind.MethodInfo) : null;
            if (RegisterValue(row.MemoryBase) is not { } basePointer) return null;

            var offset = basePointer.Data + (long)row.MemoryDisplacement64;
            if (basePointer.Kind is Kind.MethodInfo)
            {
                if (size is 8 && offset == environment.VirtualPointerOffset) return new(Kind.MethodPointer);
                if (size is 1 or 2 && offset == environment.FlagsOffset)
                    return new(Kind.Constant, size is 1 ? environment.MethodFlags & 0xff : environment.MethodFlags);
                if (size is 1 && offset == environment.ParameterCountOffset)
                    return new(Kind.Constant, environment.ParameterCount);
                return null;
            }
            if (size is not 8) return null;
            return basePointer.Kind is Kind.Receiver && heap.TryGetValue(offset, out var field) ? field
                : basePointer.Kind is Kind.Stack && stack.TryGetValue(offset, out var retained) ? retained : null;
        }
        // Immediates use Iced's sign-extended 64-bit value, reinterpreted as long.
        Value? OperandValue(Instruction row, int op = 1) => row.GetOpKind(op) switch
        {
            OpKind.Register => RegisterValue(row.GetOpRegister(op)),
            OpKind.Memory => HeapOrConstantValue(row),
            OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64
            or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64
            or OpKind.Immediate32to64
                => new(Kind.Constant, (long)row.GetImmediate(op)),
            _ => null,
        };
        bool StoreDestination(Instruction row, Value value)
        {
            if (row.Op0Kind is OpKind.Register) return RegisterAssignment(row.Op0Register, value);
            if (row.Op0Kind is not OpKind.Memory || row.MemorySize.GetSize() is not 8
                || MemoryValue(row) is not { } address) return false;
            // A receiver store records its value and its address; a later store to the same offset
            // replaces both.
            if (address.Kind is Kind.Receiver) { heap[address.Data] = value; if (walk is not null) walk.FieldStores[address.Data] = row.IP; return true; }
            // A stack store must fall inside the live frame, between the current RSP and offset 0.
            // The is var pattern lets the assignment run as a test that always passes.
            return address.Kind is Kind.Stack && RegisterValue(Register.RSP) is { Kind: Kind.Stack } stackAddress
                && address.Data >= stackAddress.Data && address.Data < 0 && (stack[address.Data] = value) is var _;
        }
    }

    /// <summary>
    /// Recognises a null check of an unknown input register: test r, r on the same input, or cmp
    /// with the constant 0 on either side. It returns that register, decoded from the Input tag.
    /// </summary>
    internal static Register? NonNullInputTest(Mnemonic opcode, Value? left, Value? right)
    {
        if (left is { Kind: Kind.Input } input
            && (opcode == Mnemonic.Test && right == input
            || opcode == Mnemonic.Cmp && right is { Kind: Kind.Constant, Data: 0 }))
            return (Register)input.Data;
        if (opcode == Mnemonic.Cmp && left is { Kind: Kind.Constant, Data: 0 }
            && right is { Kind: Kind.Input } other)
            return (Register)other.Data;
        return null;
    }

    /// <summary>
    /// Both sets must be non-empty and have the same offsets. Values must match exactly, except
    /// that two Code values also match when equivalentCode accepts the expected address paired with
    /// the actual address.
    /// </summary>
    internal static bool SameFields(IReadOnlyDictionary<long, Value> expected,
        IReadOnlyDictionary<long, Value> actual, Func<ulong, ulong, bool> equivalentCode)
        => expected.Count is not 0 && expected.Count == actual.Count
            && expected.All(pair => actual.TryGetValue(pair.Key, out var value)
                && (value == pair.Value || value.Kind is Kind.Code
                && pair.Value.Kind is Kind.Code && equivalentCode((ulong)pair.Value.Data, (ulong)value.Data)));
}
