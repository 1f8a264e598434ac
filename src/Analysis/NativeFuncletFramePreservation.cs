/*
 * Abstractly executes a straight-line x86-64 instruction list to prove three things: it returns
 * zero with RSP balanced, every non-volatile register is restored, and its only writes go to its
 * own frame or to the parent frame outside a reserved capture range. Registers and stack slots
 * hold symbolic Values rather than numbers: entry values of non-volatiles, offsets from the entry
 * RSP or from the parent pointer in RDX, or constants. Local functions share the register map, the
 * stack-slot map and the epilogue flag, updating them in program order. Any unmodelled instruction
 * or operand ends the proof with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognizes the native personality trampoline as a total subset of x86-64.
///
/// The proof is deliberately limited to AMD64: RDX addresses the parent frame, every stack
/// read comes from addresses written by this trampoline, and every stack/parent write has a
/// definite byte footprint. Preservation checks RSP and the eight non-volatile registers;
/// unknown, aliased or truncated values refuse the claim.
/// </summary>
internal static class NativeFuncletFramePreservation
{
    private static readonly Register[] Nonvolatile =
        [Register.RBX, Register.RBP, Register.RSI, Register.RDI, Register.R12, Register.R13, Register.R14, Register.R15];

    /// <summary>
    /// Unknown is the first member, so default(Value) and any read of an untracked register mean an
    /// unprovable value.
    /// </summary>
    private enum Kind { Unknown, Original, Parent, Stack, Constant }
    /// <summary>
    /// Offset is a byte offset from the entry RSP for Stack, from RDX for Parent, or the number
    /// itself for Constant; Register names whose entry value an Original holds.
    /// </summary>
    private readonly record struct Value(Kind Kind, long Offset = 0, Register Register = Register.None);

    internal static bool Preserves(IReadOnlyList<Instruction> rows, long capture, int width)
    {
        // capture and width bound the parent-frame bytes that must not be written; these checks
        // also keep capture + width from overflowing in write.
        if (width <= 0 || capture < 0 || capture > long.MaxValue - width)
            return false;
        // RAX and other volatile registers start absent and read as Unknown, so RAX must be
        // explicitly zeroed, for example by xor eax, eax, before ret.
        var registers = Nonvolatile.ToDictionary(r => r, r => new Value(Kind.Original, 0, r));
        registers[Register.RDX] = new(Kind.Parent);
        registers[Register.RSP] = new(Kind.Stack);
        // Keyed by start offset from the entry RSP; each record keeps the store's byte size so a
        // later read only matches an exact earlier store.
        var stack = new Dictionary<long, (int size, Value value)>();
        var epilogue = false;

        // Sub-registers read through their full register, so reading ECX returns the RCX value.
        Value value(Register r) => registers.GetValueOrDefault(r.GetFullRegister());

        long sp() => registers[Register.RSP].Offset;
        // Offset 0 holds the return address; a store may sit below the entry RSP but not below the
        // current RSP, or in the 32 bytes from 8 to 40. After sub rsp, 40 an 8-byte store at -16
        // passes and one at 0 fails.
        bool inFrame(long at, int size) => at >= sp() && at <= long.MaxValue - size &&
                                           (at + size <= 0 || at >= 8 && at + size <= 40);
        bool write(Value address, int size, Value value)
        {
            if (size <= 0 || address.Offset > long.MaxValue - size) return false;
            var at = address.Offset;
            // Parent stores need a non-negative offset and must lie wholly outside [capture,
            // capture + width); with capture 16 and width 8, an 8-byte store at 8 passes and one
            // at 12 fails. Frame addresses may not be stored there.
            if (address.Kind == Kind.Parent)
                return at >= 0 && (at + size <= capture || at >= capture + width) &&
                       value.Kind is not (Kind.Parent or Kind.Stack);
            if (address.Kind != Kind.Stack || !inFrame(at, size)) return false;
            // Stores are processed in program order, so each new store is the current owner
            // and replaces every record it overlaps.
            foreach (var key in stack.Keys.Where(k => k < at + size && at < k + stack[k].size).ToArray())
                stack.Remove(key);
            // Example: an 8-byte record at -16 is dropped by a later 4-byte store at -12, so a
            // following 8-byte read at -16 becomes Unknown.
            stack[at] = (size, value);
            return true;
        }
        Value memory(Instruction row)
        {
            // Indexed addressing has no single known offset, so it yields Unknown.
            if (row.MemoryIndex != Register.None)
                return default;
            var address = value(row.MemoryBase);
            if (address.Kind is not (Kind.Stack or Kind.Parent))
                return default;
            // The displacement is reinterpreted as signed, so [rsp-8] adds -8; an overflowing sum
            // throws and is turned into false by the catch below.
            return address with { Offset = checked(address.Offset + unchecked((long)row.MemoryDisplacement64)) };
        }

        Value source(Instruction row, int operand, int size)
        {
            // Register sources count only at full 64-bit width, memory sources only from a
            // recorded stack store of the same size, and immediates become Constants.
            var kind = row.GetOpKind(operand);
            if (kind == OpKind.Register)
                return row.GetOpRegister(operand).GetSize() == 8 ? value(row.GetOpRegister(operand)) : default;
            if (kind == OpKind.Memory)
            {
                var address = memory(row);
                return address.Kind == Kind.Stack && stack.TryGetValue(address.Offset, out var stored) &&
                       stored.size == size ? stored.value : default;
            }
            return kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or
                   OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64
                ? new Value(Kind.Constant, (long)row.GetImmediate(operand)) : default;
        }

        bool assign(Register register, Value value)
        {
            var full = register.GetFullRegister();
            if (!full.IsGPR64()) return false;
            // A 32-bit write zero-extends, so a constant survives it, but an address or entry
            // value would be truncated and becomes Unknown.
            if (register.GetSize() < 8 && value.Kind != Kind.Constant) value = default;
            // 8- and 16-bit writes keep the old upper bits, so even constants become Unknown.
            if (register.GetSize() < 4) value = default;
            // RSP may only hold a stack offset; anything else would make sp() meaningless.
            if (full == Register.RSP && value.Kind != Kind.Stack) return false;
            registers[full] = value;
            return true;
        }
        // True when r no longer holds its own entry value, even if it holds another register's
        // entry value.
        bool changed(Register r) => value(r) != new Value(Kind.Original, 0, r);

        try
        {
            foreach (var row in rows)
            {
                // Segment overrides and LOCK/REP prefixes cannot be proved by a flat byte writer.
                if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None)
                    return false;
                // After ret only int3 and nop padding are accepted.
                if (epilogue)
                {
                    if (row.Mnemonic is Mnemonic.Int3 or Mnemonic.Nop)
                        continue;
                    return false;
                }

                if (row.Mnemonic == Mnemonic.Nop)
                    continue;

                if (row.Code == Code.Retnq)
                {
                    // Returning requires a balanced stack, a zero result in RAX and every
                    // non-volatile register still holding its entry value.
                    if (sp() != 0 || value(Register.RAX) != new Value(Kind.Constant) || Nonvolatile.Any(changed))
                        return false;
                    epilogue = true; continue;
                }

                // The pushed value is read before RSP is lowered, so push rsp records the old
                // offset, and the store lands at the new top.
                if (row.Code == Code.Push_r64)
                {
                    var pushed = value(row.Op0Register);
                    registers[Register.RSP] = new(Kind.Stack, checked(sp() - 8));
                    if (write(registers[Register.RSP], 8, pushed))
                        continue;
                    return false;
                }

                // Pop needs an exact 8-byte record at the current top; popping into RSP would
                // clash with the increment below.
                if (row.Code == Code.Pop_r64)
                {
                    var at = sp();
                    if (!stack.TryGetValue(at, out var popped) || popped.size != 8 ||
                        row.Op0Register == Register.RSP || !assign(row.Op0Register, popped.value))
                        return false;
                    registers[Register.RSP] = new(Kind.Stack, checked(at + 8));
                    continue;
                }

                if (row.Mnemonic is Mnemonic.Add or Mnemonic.Sub && row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP)
                {
                    var amount = source(row, 1, 8);
                    // Only non-negative constant amounts are modelled; sub rsp, 0x28 moves sp to
                    // -40 and add rsp, 0x28 returns it to 0.
                    if (amount.Kind != Kind.Constant || amount.Offset < 0) return false;
                    var at = checked(sp() + (row.Mnemonic == Mnemonic.Sub ? -amount.Offset : amount.Offset));
                    // RSP may never rise above its entry value, which would release the return
                    // address slot.
                    if (at > 0) return false;
                    registers[Register.RSP] = new(Kind.Stack, at);
                    continue;
                }

                if (row.Mnemonic == Mnemonic.Xor && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                    row.Op0Register == row.Op1Register)
                { if (assign(row.Op0Register, new Value(Kind.Constant))) continue; return false; }

                // lea computes an address without reading memory, so a 64-bit destination receives
                // the Stack or Parent offset directly.
                if (row.Mnemonic == Mnemonic.Lea && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Memory)
                { if (assign(row.Op0Register, memory(row))) continue; return false; }

                if (row.Mnemonic != Mnemonic.Mov || row.OpCount != 2) return false;
                if (row.Op0Kind == OpKind.Register)
                { if (assign(row.Op0Register, source(row, 1, row.Op0Register.GetSize()))) continue; return false; }
                if (row.Op0Kind == OpKind.Memory)
                {
                    // Store width comes from the memory operand and the source is read at that
                    // width, so mov [rsp+8], rcx records RCX's value 8 bytes above the current
                    // RSP.
                    var size = row.MemorySize.GetSize();
                    if (write(memory(row), size, source(row, 1, size))) continue; return false;
                }
                return false;
            }
        }
        catch (OverflowException) { return false; }
        // Ending without an accepted ret, including on an empty list, gives false.
        return epilogue;
    }
}
