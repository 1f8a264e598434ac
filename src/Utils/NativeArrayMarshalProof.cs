/*
 * Recognises one fixed machine-code shape around an indirect call and reports where its normal
 * path ends. `Match` first checks the instructions around the call: a zeroed RBX is stored into a
 * stack slot whose address goes in RDX, and the 32-bit result is copied into a callee-saved
 * register. It then runs `ClosureMachine` twice, an abstract interpreter over register and memory
 * values, once with that stack slot read as null and once as non-null. Both runs must reach the
 * same resume address with the same output register. `Tail` then checks that the code from there
 * only restores registers and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static class NativeArrayMarshalProof
{
    /// <summary>
    /// Registers reset to Unknown after each accepted direct call; RAX is then overwritten with the
    /// call's modelled return value.
    /// </summary>
    private static readonly Register[] Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Resume is the IP where both paths rejoin, Output the callee-saved register used as a store
    /// target, Result the carrier register, ArrayClass the RIP-relative address read for the
    /// allocation, and NativeHome the RSP offset of the stack slot.
    /// </summary>
    internal sealed record Summary(ulong Resume, Register Output, Register Result, ulong ArrayClass, long NativeHome);

    /// <summary>
    /// Unknown is the default member, so a lookup that finds nothing yields Unknown.
    /// </summary>
    private enum Kind
    {
        Unknown,
        Integer,
        Input,
        Frame,
        Pointer,
        Array,
        Class,
        Element,
        Result
    }

    /// <summary>
    /// Number is an offset from the base for Frame, Input, Array and Pointer, or a constant for
    /// Integer; Register names the callee-saved register an Input came from; Slot holds the address
    /// an Array or Class came from.
    /// </summary>
    private readonly record struct Value(Kind Kind, long Number = 0, Register Register = Register.None, ulong Slot = 0);

    /// <summary>
    /// Callee-saved registers that the state does not yet hold read as Input of themselves, so
    /// stores through them can be attributed to a register the caller supplied.
    /// </summary>
    private static bool Preserved(Register r) => r is Register.RBX or Register.RBP or Register.RSI or Register.RDI or Register.R12 or Register.R13 or Register.R14 or Register.R15;

    /// <summary>
    /// Only a true return fills the summary, and the summary is the non-null run's, since only that
    /// run records ArrayClass.
    /// </summary>
    internal static bool Match(List<Instruction> body, int call, Func<ulong, bool> allocation, Func<ulong, bool> barrier, Func<ulong, bool> free, out Summary? summary)
    {
        summary = null;
        // Rejects bodies with any prefixed or invalid instruction or a gap between instructions,
        // then requires an indirect call through a register, a preceding `mov rcx, reg`, and the
        // two-instruction slot setup just before that.
        if (call < 3 || call + 1 >= body.Count ||
            body.Any(n => !Clean(n)) || body.Zip(body.Skip(1), (a, b) => a.NextIP == b.IP).Any(contiguous => !contiguous) ||
            body[call].Code != Code.Call_rm64 || body[call].Op0Kind != OpKind.Register || !RegisterMove(body[call - 1], Register.RCX, out _) || !Prefix(body[call - 3], body[call - 2], out long home)) return false;

        var info = new InstructionInfoFactory();
        // Finds the last instruction before the setup that writes RBX; it must be `xor ebx, ebx`,
        // so the value stored into the slot is zero. If nothing writes RBX, the default
        // instruction fails the code check.
        Instruction ConditionIndex = body.Take(call - 3).LastOrDefault(n => info.GetInfo(n).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RBX && r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite));
        if (ConditionIndex.Code != Code.Xor_r32_rm32 || ConditionIndex.Op0Register != Register.EBX || ConditionIndex.Op1Register != Register.EBX) return false;
        Instruction result = body[call + 1];
        // Comparing `Op0Register` with itself only checks for a register-to-register mov; its
        // 32-bit destination must belong to a callee-saved register.
        if (!RegisterMove(result, result.Op0Register, out _) || result.Op0Register.GetSize() != 4 || !Preserved(result.Op0Register.GetFullRegister())) return false;
        var carrier = result.Op0Register.GetFullRegister();
        // The two runs may take different branches but must end at the same instruction and use
        // the same output register.
        if (!ClosureMachine(body, call, allocation, barrier, free, home, carrier, false, out var actual) || !ClosureMachine(body, call, allocation, barrier, free, home, carrier, true, out var provisional) || actual!.Resume != provisional!.Resume || actual.Output != provisional.Output || !Tail(body, actual.Resume, carrier)) return false;
        summary = provisional;
        return true;
    }

    /// <summary>
    /// Looks up the full 64-bit register, so reads through EAX and RAX share one entry.
    /// </summary>
    private static Value RawValue(Register register, Dictionary<Register, Value> state) => state.GetValueOrDefault(register.GetFullRegister(), Preserved(register.GetFullRegister()) ? new Value(Kind.Input, Register: register.GetFullRegister()) : default);

    /// <summary>
    /// Example: with RSP as Frame 0 and RBX as Integer 2, `[rsp+rbx*4+20h]` gives Frame 40. An
    /// index that is not a known integer gives Unknown.
    /// </summary>
    private static Value MemoryValue(Instruction n, Dictionary<Register, Value> state)
    {
        if (n.MemoryBase != Register.None && n.MemoryBase.GetSize() != 8) return default;
        var b = n.MemoryBase == Register.None ? new Value(Kind.Integer) : RawValue(n.MemoryBase, state);
        if (n.MemoryIndex != Register.None)
        {
            var i = RawValue(n.MemoryIndex, state);
            if (i.Kind != Kind.Integer) return default;
            b = b with { Number = b.Number + i.Number * n.MemoryIndexScale };
        }
        return b with { Number = b.Number + (long)n.MemoryDisplacement64 };
    }

    /// <summary>
    /// Simulates the code after the call, following only the branches the tracked values decide. It
    /// accepts one sequence of allocation, element store, output store, barrier call and free call.
    /// With `nonNull` false, the slot holds zero and only a zero store and the barrier call are
    /// accepted.
    /// </summary>
    private static bool ClosureMachine(List<Instruction> body, int call, Func<ulong, bool> allocation, Func<ulong, bool> barrier, Func<ulong, bool> free, long home, Register carrier, bool nonNull, out Summary? result)
    {
        result = null;
        // RBX starts at zero because `Match` proved the xor, and RAX holds the indirect call's
        // 32-bit result.
        var state = new Dictionary<Register, Value>
        {
            [Register.RSP] = new Value(Kind.Frame),
            [Register.RBX] = new Value(Kind.Integer),
            [Register.RAX] = new Value(Kind.Result),
        };
        var targets = body.Select((n, i) => (n.IP, i)).ToDictionary(p => p.IP, p => p.i);
        ulong ArrayClass = 0;
        bool allocated = false, stored = false;
        Register output = Register.None;
        bool marked = false, freed = false;

        // The path counts as finished only once the result is still in the carrier, the output
        // store and barrier call have happened and, for the non-null run, the free call too.
        bool Normal() => RawValue(carrier, state).Kind == Kind.Result && output != Register.None && marked && (!nonNull || freed);

        int? condition = null;
        bool compareOutput = false;
        // The 96-step cap keeps backward jumps from looping forever; running out of steps or
        // instructions fails.
        for (int i = call + 1, steps = 0; i < body.Count && steps < 96; i++, steps++)
        {
            var n = body[i];
            if (n.IsInvalid || n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None) return false;
            // Success is a near jump or `mov eax, carrier32` reached in the finished state; that
            // instruction's IP becomes Resume.
            if (Normal() && ((n.Mnemonic == Mnemonic.Jmp && n.Op0Kind == OpKind.NearBranch64) ||
                (RegisterMove(n, Register.EAX, out var restore) && restore.GetFullRegister() == carrier && RawValue(restore, state).Kind == Kind.Result)))
            {
                result = new Summary(n.IP, output, carrier, ArrayClass, home);
                return true;
            }

            switch (n.Mnemonic)
            {
                case Mnemonic.Mov:
                case Mnemonic.Movsxd:
                    {
                        var value = Operand(n, 1, state, home, nonNull);
                        if (n.Op0Kind == OpKind.Register)
                        {
                            if (value.Kind != Kind.Unknown && !RegisterWidth(value, n.Op0Register.GetSize())) return false;
                            // Loading an unknown value is tolerated only after the output store,
                            // from a stack-based slot, into a callee-saved register.
                            if (value.Kind == Kind.Unknown && (output == Register.None || n.Op1Kind != OpKind.Memory || (MemoryValue(n, state) is var guard && guard.Kind != Kind.Frame || !Preserved(n.Op0Register.GetFullRegister())))) return false;
                            state[n.Op0Register.GetFullRegister()] = value;
                        }
                        else if (n.Op0Kind == OpKind.Memory)
                        {
                            var slot = MemoryValue(n, state);
                            int width = n.MemorySize.GetSize();
                            // The first 4-byte store into the array's first item slot must carry
                            // the element read through the pointer, and is accepted once.
                            if (slot.Kind == Kind.Array && slot.Number == Il2CppRuntimeLayout.ArrayFirstItemOffset(false) && width == 4 && value.Kind == Kind.Element && !stored) {
                                stored = true;
                            } else if (slot.Kind == Kind.Input && slot.Number == 0 && width == 8 && output == Register.None) {
                                // The non-null run must store the array itself (offset 0), and
                                // only after the element store; the null run must store zero.
                                // Either way the base register becomes the output.
                                if (nonNull ? value.Kind == Kind.Array && value.Number == 0 && stored : value == new Value(Kind.Integer))
                                    output = slot.Register;
                                else return false;
                            } else return false;
                        }
                        else return false;
                    }
                    break;
                case Mnemonic.Lea:
                    if (n.Code != Code.Lea_r64_m || n.IsIPRelativeMemoryOperand) return false;
                    // Non-RIP-relative `lea` keeps the base's kind and adds the offsets, as in
                    // `MemoryValue`.
                    state[n.Op0Register.GetFullRegister()] = MemoryValue(n, state);
                    break;
                case Mnemonic.Inc:
                    if (n.Op0Kind != OpKind.Register) return false;
                    {
                        var value = RawValue(n.Op0Register, state);
                        if (value.Kind != Kind.Integer || !SmallInteger(value.Number)) return false;
                        state[n.Op0Register.GetFullRegister()] = value with { Number = value.Number + 1 };
                    }
                    // Inc changes the flags, so any earlier comparison result is dropped.
                    condition = null;
                    break;
                case Mnemonic.Cmp:
                case Mnemonic.Test:
                    {
                        var left = Operand(n, 0, state, home, nonNull);
                        var right = Operand(n, 1, state, home, nonNull);
                        // A pointer is only known to be non-zero, so later branches on it may only
                        // test equality.
                        compareOutput = left.Kind == Kind.Pointer || right.Kind == Kind.Pointer;
                        int order;
                        if (n.Mnemonic == Mnemonic.Test)
                        {
                            if (left != right) return false;
                            // `test` needs both operands equal. A pointer counts as non-zero (1),
                            // Integer 0 as 0 and another small integer as 1. Other kinds give 2,
                            // which is rejected.
                            order = left.Kind == Kind.Pointer ? 1 : left.Kind == Kind.Integer ? left.Number == 0 ? 0 : 1 : 2;
                        }
                        else if (left.Kind == Kind.Integer && right.Kind == Kind.Integer) order = left.Number.CompareTo(right.Number);
                        else if (left.Kind == Kind.Pointer && right == new Value(Kind.Integer)) order = 1;
                        else return false;

                        if (order == 2) return false;
                        condition = order;
                    }
                    break;
                case Mnemonic.Jne:
                case Mnemonic.Je:
                case Mnemonic.Jge:
                case Mnemonic.Jl:
                    {
                        if (condition is not int order || n.Op0Kind != OpKind.NearBranch64 || !targets.TryGetValue(n.NearBranchTarget, out int target))
                            return false;
                        bool dependent = compareOutput;
                        if (dependent && n.Mnemonic is not Mnemonic.Je and not Mnemonic.Jne)
                            return false;
                        bool branch = n.Mnemonic switch
                        {
                            Mnemonic.Je => order == 0,
                            Mnemonic.Jne => order != 0,
                            Mnemonic.Jl => order < 0,
                            _ => order >= 0
                        };
                        // Setting i to target minus one makes the loop's increment land exactly on
                        // the branch target.
                        if (branch)
                            i = target - 1;
                    }
                    break;
                case Mnemonic.Call:
                    {
                        if (n.Code != Code.Call_rel32_64) return false;
                        Value receiver = RawValue(Register.RCX, state);
                        Value width = RawValue(Register.RDX, state);
                        Value returned = new Value(Kind.Unknown);
                        // Allocation needs a RIP-relative class value in RCX and length 1 in RDX,
                        // and RAX then holds that array at offset 0.
                        if (!allocated && nonNull && output == Register.None && allocation(n.NearBranchTarget) && receiver.Kind == Kind.Class && width == new Value(Kind.Integer, 1))
                        {
                            allocated = true;
                            ArrayClass = receiver.Slot;
                            returned = new Value(Kind.Array, 0, Register.None, ArrayClass);
                        }
                        else if (output != Register.None && !marked && barrier(n.NearBranchTarget) && receiver == new Value(Kind.Input, 0, output) && width == new Value(Kind.Frame, home))
                            marked = true;
                        else if (nonNull && output != Register.None && marked && !freed && free(n.NearBranchTarget) && receiver == new Value(Kind.Pointer))
                            freed = true;
                        else return false;
                        foreach (var volatileRegister in Volatile) state[volatileRegister] = new Value(Kind.Unknown);
                        state[Register.RAX] = returned;
                    }
                    condition = null;
                    break;
                case Mnemonic.Nop:
                    break;
                default:
                    return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns Unknown whenever an operand is outside the modelled patterns, which the callers
    /// mostly reject.
    /// </summary>
    private static Value Operand(Instruction n, int operand, Dictionary<Register, Value> state, long home, bool nonNull)
    {
        var kind = n.GetOpKind(operand);
        if (kind == OpKind.Register)
        {
            var register = n.GetOpRegister(operand);
            var value = RawValue(register, state);
            // Integers larger than 256 become Unknown, so arithmetic tracking stays within small
            // counters.
            return RegisterWidth(value, register.GetSize()) && (value.Kind != Kind.Integer || SmallInteger(value.Number)) ? value : default;
        }
        if (kind is OpKind.Immediate8 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64)
        {
            long immediate = (long)n.GetImmediate(operand);
            return SmallInteger(immediate) ? new Value(Kind.Integer, immediate) : default;
        }
        if (kind != OpKind.Memory) return default;
        // A RIP-relative 8-byte read is treated as a class value and keeps the absolute address it
        // read from.
        if (n.IsIPRelativeMemoryOperand && n.MemorySize.GetSize() == 8) return new Value(Kind.Class, Slot: n.IPRelativeMemoryAddress);

        var slot = MemoryValue(n, state);
        int width = n.MemorySize.GetSize();
        // The home slot reads as a pointer in the non-null run and as zero in the null run; this
        // is where the two runs split.
        if (slot.Kind == Kind.Frame && slot.Number == home && width == 8) return nonNull ? new Value(Kind.Pointer) : new Value(Kind.Integer);
        // The allocated array's length always reads as 1, matching the length passed to the
        // allocation.
        if (slot.Kind == Kind.Array && slot.Number == Il2CppRuntimeLayout.ArrayLengthOffset(false) && width == 4) return new Value(Kind.Integer, 1);
        // A 4-byte read at the pointer itself yields the element that may then be stored into the
        // array.
        if (slot.Kind == Kind.Pointer && slot.Number == 0 && width == 4 && nonNull) return new Value(Kind.Element);
        return default;
    }

    /// <summary>
    /// Checks that the register width fits the value's kind, so 4-byte values cannot masquerade as
    /// addresses.
    /// </summary>
    private static bool RegisterWidth(Value value, int width) => value.Kind switch
    {
        Kind.Integer => width is 4 or 8,
        Kind.Element or Kind.Result => width == 4,
        Kind.Input or Kind.Frame or Kind.Pointer or Kind.Array or Kind.Class => width == 8,
        _ => false
    };

    private static bool SmallInteger(long number) => number is >= 0 and <= 256;

    private static bool RegisterMove(Instruction n, Register destination, out Register source)
    {
        // `source` is filled even when the test fails, so callers use it only after a true result.
        source = n.Op1Register;
        return n.Mnemonic == Mnemonic.Mov && n.OpCount == 2 && n.Op0Kind == OpKind.Register && n.Op0Register == destination && n.Op1Kind == OpKind.Register;
    }

    /// <summary>
    /// Accepts `lea rdx, [rsp+home]` and `mov [rsp+home], rbx` in either order, both without an
    /// index, and outputs home.
    /// </summary>
    private static bool Prefix(Instruction a, Instruction b, out long home)
    {
        if (a.Mnemonic != Mnemonic.Lea) (a, b) = (b, a);
        home = (long)a.MemoryDisplacement64;
        return a.Code == Code.Lea_r64_m && a.Op0Register == Register.RDX && a.MemoryBase == Register.RSP && a.MemoryIndex == Register.None &&
               b.Code == Code.Mov_rm64_r64 && b.Op0Kind == OpKind.Memory && b.Op1Register == Register.RBX && b.MemoryBase == Register.RSP && b.MemoryIndex == Register.None && (long)b.MemoryDisplacement64 == home;
    }

    private static bool Clean(Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;

    /// <summary>
    /// Starting at Resume (after one jump if present), requires `mov eax, carrier32` followed only
    /// by stack release, pops or reloads of callee-saved registers, and then `ret`. Reaching the
    /// end of the body without `ret` fails.
    /// </summary>
    private static bool Tail(List<Instruction> body, ulong resume, Register carrier)
    {
        int start = body.FindIndex(n => n.IP == resume);
        if (start < 0) return false;
        if (body[start].Mnemonic == Mnemonic.Jmp) start = body.FindIndex(n => n.IP == body[start].NearBranchTarget);
        if (start < 0 || !RegisterMove(body[start], Register.EAX, out var epilog) || epilog.GetFullRegister() != carrier) return false;
        var stack = new HashSet<Register> { Register.RSP };
        for (int i = start + 1; i < body.Count; i++)
        {
            var n = body[i];
            if (n.Code == Code.Retnq) return true;
            if (n.Code is Code.Add_rm64_imm8 && n is { Op0Kind: OpKind.Register, Op0Register: Register.RSP, Immediate8to64: > 0 }) continue;
            if (n.Mnemonic == Mnemonic.Pop && n.Op0Kind == OpKind.Register && Preserved(n.Op0Register)) continue;
            // Registers computed by `lea` from RSP (or from one already derived from it) with a
            // non-negative offset become stack pointers that later `mov rsp` and reloads may use.
            if (n.Code == Code.Lea_r64_m && n.Op0Register != Register.RAX && stack.Contains(n.MemoryBase) && n.MemoryIndex == Register.None && (long)n.MemoryDisplacement64 >= 0) { stack.Add(n.Op0Register); continue; }
            if (RegisterMove(n, Register.RSP, out var source) && stack.Contains(source)) continue;
            if (n.Code == Code.Mov_r64_rm64 && Preserved(n.Op0Register) && n.Op1Kind == OpKind.Memory && stack.Contains(n.MemoryBase) && n.MemoryIndex == Register.None) continue;
            return false;
        }
        return false;
    }
}
