/*
 * Checks by symbolic execution that an x64 body, under the RCX, RDX, R8, R9 convention with
 * positional XMM registers and 32 bytes of shadow space, forwards its arguments to a target loaded
 * from a cache slot. Arguments maps parameters to registers and widths, and Proves and
 * ProvesVoidCall run Path over the body twice: once ignoring the guard, and once treating it as a
 * call that returns the target in RAX. Path gives every register byte, stack byte and the target
 * an integer identity, so equal identities mean the same bytes. The last helpers map sub-registers
 * onto tracked full registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallArgumentProof
{
    /// <summary>
    /// Integer argument registers by position; a parameter at position i uses GpArguments[i] or,
    /// for a float or double, XMM0 + i.
    /// </summary>
    private static readonly Register[] GpArguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];
    /// <summary>
    /// A register carrying an argument and how many of its low bytes the argument fills.
    /// </summary>
    internal readonly record struct Argument(Register Register, int Size);
    /// <summary>
    /// Registers that must hold their entry bytes again when the body leaves by tail jump or
    /// return.
    /// </summary>
    private static readonly Register[] Saved = [Register.RBX, Register.RBP, Register.RSI, Register.RDI, Register.R12, Register.R13, Register.R14, Register.R15];
    /// <summary>
    /// Registers a call may overwrite; they get fresh identities at the cold path's guard and after
    /// the direct call.
    /// </summary>
    private static readonly Register[] Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Returns null when any parameter cannot be placed: past the fourth position, an enum without
    /// an integer underlying type, or a type with no size below. For an instance method (float,
    /// int), RCX takes 8 bytes, the float goes to XMM1 with 4 bytes and the int to R8 with 4 bytes.
    /// </summary>
    internal static Argument[]? Arguments(MethodAnalysisContext method)
    {
        var arguments = new List<Argument>();
        if (!method.IsStatic)
            arguments.Add(new(Register.RCX, 8));
        foreach (var parameter in method.Parameters)
        {
            // The position counts the instance pointer, so an instance method has only three
            // positions left for parameters.
            var i = arguments.Count;
            if (i >= GpArguments.Length)
                return null;
            var type = parameter.ParameterType.Type;
            // An enum is measured by its underlying integer type; an unknown or non-integer
            // underlying type ends the mapping.
            if (type == Il2CppTypeEnum.IL2CPP_TYPE_ENUM)
            {
                var underlying = X64CallingConventionResolver.TryGetEnumUnderlyingType(parameter.ParameterType);
                if (underlying is not { Type: Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 })
                    return null;
                type = underlying.Type;
            }
            // Widths match each primitive's stored size; references, by-ref, native ints and
            // eight-byte values take a full register, and anything else, such as a struct, gets 0.
            var size = type switch
            {
                Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
                Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
                Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => 4,
                Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R8 or Il2CppTypeEnum.IL2CPP_TYPE_BYREF or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U => 8,
                _ => NativeInlinedIcall.IsReferenceResult(type) ? 8 : 0,
            };
            if (size == 0)
                return null;
            // A floating-point parameter takes the XMM register of its own position, so the
            // general register of that position goes unused; a static (float, int) puts the int in
            // RDX.
            arguments.Add(new(type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8 ? Register.XMM0 + i : GpArguments[i], size));
        }
        return [.. arguments];
    }

    /// <summary>
    /// Requires both paths to end in a tail jump to the target, with every argument still in place
    /// at the jump.
    /// </summary>
    internal static bool Proves(IReadOnlyList<Instruction> body, NativeIcallCacheProof.Site site, IReadOnlyList<Argument> arguments) =>
        Path(body, site, arguments, false, false) && Path(body, site, arguments, true, false);

    /// <summary>
    /// Each declared input names a full-size argument register and a positive byte width; a width
    /// of 1, 2, 4 or 8 stands for the register's own value, any other width for bytes read through
    /// the pointer it carries. Both paths must then call the target directly and return.
    /// </summary>
    internal static bool ProvesVoidCall(IReadOnlyList<Instruction> body, NativeIcallCacheProof.Site site, IReadOnlyList<Argument> arguments, IReadOnlyDictionary<Register, int>? inputValues = null) =>
        (inputValues is null || inputValues.All(p => p.Value > 0 && GpArguments.Contains(p.Key) && arguments.Any(a => a.Register == p.Key && a.Size == 8))) &&
        Path(body, site, arguments, false, true, inputValues) && Path(body, site, arguments, true, true, inputValues);

    /// <summary>
    /// Walks the body in list order once, returning true only when it reaches the call and then the
    /// jump or return the mode requires with the convention kept; any instruction it cannot model
    /// returns false.
    /// </summary>
    private static bool Path(IReadOnlyList<Instruction> body, NativeIcallCacheProof.Site site, IReadOnlyList<Argument> arguments, bool cold, bool callReturn, IReadOnlyDictionary<Register, int>? inputValues = null)
    {
        // Identities start at 1, so 0 stays free to mean a byte known to be zero, as left by movzx
        // and 32-bit writes.
        int serial = 1;
        int[] Fresh(int size)
        {
            var values = Enumerable.Range(serial, size).ToArray();
            serial += size;
            return values;
        }
        // Every general register in the two sets gets eight distinct identities; XMM0 to XMM15
        // each get sixteen after them.
        var values = Saved.Concat(Volatile).Distinct().ToDictionary(r => r, _ => Fresh(8));
        for (var i = 0; i < 16; i++)
            values[Register.XMM0 + i] = Fresh(16);
        // A deep copy of the starting state, against which saved registers and arguments are later
        // compared.
        var entry = values.ToDictionary(p => p.Key, p => p.Value.ToArray());
        // A small input copies the low entry bytes of its register; a wide input gets fresh
        // identities for the bytes behind its pointer, which only a load through that unchanged
        // pointer can produce.
        var inputs = inputValues?.ToDictionary(p => p.Key, p =>
            IndirectValue(p.Value) ? Fresh(p.Value) : entry[p.Key].Take(p.Value).ToArray()) ?? new Dictionary<Register, int[]>();
        // stack addresses taken into registers, each with a pointer value of its own
        var framePointers = new Dictionary<long, int[]>();
        // The resolved target, produced only by a load of the cache slot or by the guard's call in
        // RAX.
        var target = Fresh(8);
        var stack = new Dictionary<long, int>();
        // Offset from the entry stack pointer, which points at the return address; the frame lies
        // below it at negative offsets, and sp may never rise above 0.
        var sp = 0L;
        var calledDirect = false;

        foreach (var it in body)
        {
            // Only when a direct call is expected are invalid, locked, repeated, segment-prefixed
            // or masked instructions refused outright.
            if (callReturn && it is { IsInvalid: true } or { HasLockPrefix: true } or { HasRepPrefix: true } or { HasRepnePrefix: true } or { SegmentPrefix: not Register.None } or { OpMask: not Register.None })
                return false;
            // Code strictly between the guard and the join is left out of both paths.
            if (it.IP > site.Guard && it.IP < site.Join)
                continue;
            // The hot path ignores the guard itself; the cold path treats it as a call that
            // returns the target in RAX.
            if (it.IP == site.Guard)
            {
                if (!cold)
                    continue;
                // the shadow space must be allocated, aligned and unused here
                if (sp > -4 * 8 || (sp + 8) % 16 != 0 || stack.Keys.Any(at => at >= sp && at < sp + 4 * 8))
                    return false;
                // As after any call, the volatile registers and XMM0 to XMM5 lose their bytes.
                foreach (var r in Volatile)
                    values[r] = Fresh(8);
                for (var i = 0; i < 6; i++)
                    values[Register.XMM0 + i] = Fresh(16);
                // The hot path gets these same identities only by loading the cache slot.
                values[Register.RAX] = target.ToArray();
            }
            else if (it.IP == site.Call)
            {
                // The call must be the first direct one, go through a register holding exactly the
                // target's eight bytes, and find every argument provable at that point.
                if (calledDirect || it.Op0Kind != OpKind.Register || Value(it.Op0Register, 8) is not { } call || !call.SequenceEqual(target) ||
                    !arguments.All(Provable))
                    return false;
                if (!callReturn)
                {
                    // with no return expected, the site must be a tail jump that leaves the
                    // stack and the callee-saved registers as they were on entry
                    return it.Mnemonic == Mnemonic.Jmp && sp == 0 && Saved.All(r => values[r].SequenceEqual(entry[r])) && Enumerable.Range(6, 10).All(i => values[Register.XMM0 + i].SequenceEqual(entry[Register.XMM0 + i]));
                }
                // A direct call needs the same allocated, aligned and unused 32 bytes of shadow
                // space as the guard's call; with sp at -40, sp is below -32 and (sp + 8) % 16 is
                // 0, so the check passes.
                if (it.Mnemonic != Mnemonic.Call || sp > -4 * 8 || (sp + 8) % 16 != 0 || stack.Keys.Any(at => at >= sp && at < sp + 4 * 8))
                    return false;
                // Marks the call so a second one fails and a later return can succeed.
                calledDirect = true;
                // an explicit object handed away dies across the boundary
                foreach (var pair in inputs)
                    if (FrameAt(values[pair.Key]) is { } frame)
                        for (var i = 0; i < pair.Value.Length; i++)
                            stack.Remove(frame + i);
                // Volatile registers hold unknown bytes after the call, so no later instruction
                // can pass off their old contents.
                foreach (var r in Volatile)
                    values[r] = Fresh(8);
                for (var i = 0; i < 6; i++)
                    values[Register.XMM0 + i] = Fresh(16);
            }
            else if (it.Code == Code.Retnq)
            {
                // A return proves the call path only after the direct call, with the frame
                // released and the saved registers and XMM6 to XMM15 back to their entry bytes.
                return callReturn && calledDirect && sp == 0 && Saved.All(r => values[r].SequenceEqual(entry[r])) && Enumerable.Range(6, 10).All(i => values[Register.XMM0 + i].SequenceEqual(entry[Register.XMM0 + i]));
            }
            else if (it.Mnemonic == Mnemonic.Nop)
                continue;
            else if (inputs.Count != 0 && it.Code == Code.Lea_r64_m && it.Op0Kind == OpKind.Register && values.ContainsKey(it.Op0Register) && FrameLocation(it, 1, out var address))
            {
                // each taken stack address gets one pointer value, reused on every lea of it
                if (!framePointers.TryGetValue(address, out var frame))
                    framePointers[address] = frame = Fresh(8);
                // Provable and FrameAt later recognise this register as the pointer to that stack
                // address.
                if (!Assign(it.Op0Register, frame)) return false;
            }
            else if (it.Mnemonic is Mnemonic.Sub or Mnemonic.Add && it is { Op0Kind: OpKind.Register, Op0Register: Register.RSP } && it.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                // Adjustments must be non-negative multiples of 8, so the frame stays in whole
                // slots.
                var immediate = (long)it.GetImmediate(1);
                if (immediate < 0 || immediate % 8 != 0)
                    return false;
                var next = sp + (it.Mnemonic == Mnemonic.Sub ? -immediate : immediate);
                // The frame may not rise above the entry pointer, and growing it may not cover
                // bytes still tracked below the old sp.
                if (next > 0 || (next < sp && stack.Keys.Any(at => at >= next && at < sp)))
                    return false;
                // Releasing frame space forgets the bytes it held; with sp at -40, add rsp, 40
                // drops offsets -40 to -1.
                if (next > sp)
                    foreach (var at in stack.Keys.Where(at => at >= sp && at < next).ToArray())
                        stack.Remove(at);
                sp = next;
            }
            else if (it is { Mnemonic: Mnemonic.Push, Op0Kind: OpKind.Register } && it.Op0Register.GetSize() == 8 &&
                     Value(it.Op0Register, 8) is { } pushed)
            {
                // The eight pushed bytes are stored at the new sp, lowest byte first.
                sp -= 8;
                for (var i = 0; i < 8; i++)
                    stack[sp + i] = pushed[i];
            }
            else if (it is { Mnemonic: Mnemonic.Pop, Op0Kind: OpKind.Register } && it.Op0Register.GetSize() == 8 &&
                     Enumerable.Range(0, 8).All(i => stack.ContainsKey(sp + i)))
            {
                // A pop restores the stored identities, so push rbx followed by pop rbx gives rbx
                // its entry bytes back.
                if (!Assign(it.Op0Register, Enumerable.Range(0, 8).Select(i => stack[sp + i]).ToArray()))
                    return false;
                for (var i = 0; i < 8; i++)
                    stack.Remove(sp + i);
                sp += 8;
            }
            else if (it is { Mnemonic: Mnemonic.Test, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register } && it.Op0Register == it.Op1Register &&
                     Value(it.Op0Register, 8) is { } tested && tested.SequenceEqual(target))
                continue;
            else if (it.Mnemonic
                is not (Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movups or Mnemonic.Movzx))
                return false;
            else
            {
                // movsd and movss from memory clear the rest of the XMM register, which Assign
                // does through zeroUpper.
                var vector = it.Mnemonic is Mnemonic.Movsd or Mnemonic.Movss;
                // The width moved comes from the memory operand when there is one, otherwise from
                // the source register, so movsx from a 2-byte register reads 2.
                var source = it.Mnemonic is Mnemonic.Movss ? 4 : it.Mnemonic is Mnemonic.Movsd ? 8 :
                    it.Op1Kind == OpKind.Memory || it.Op0Kind == OpKind.Memory ? it.MemorySize.GetSize() : it.Op1Register.GetSize();
                if (source is <= 0 or > 16)
                    return false;
                // Stays null for any source it cannot name, including immediates, which ends the
                // path.
                int[]? value = null;
                if (it.Op1Kind == OpKind.Register)
                {
                    value = Value(it.Op1Register, source);
                }
                else if (it.Op1Kind is OpKind.Memory)
                {
                    // a load of the cache slot yields the resolved target
                    if (it.IsIPRelativeMemoryOperand && it.SegmentPrefix == Register.None &&
                        it.IPRelativeMemoryAddress == site.Slot && source == 8)
                    {
                        value = target.ToArray();
                    }
                    // bytes held in the tracked stack frame
                    else if (FrameLocation(it, source, out var at) && Enumerable.Range(0, source).All(i => stack.ContainsKey(at + i)))
                        value = Enumerable.Range(0, source).Select(i => stack[at + i]).ToArray();
                    // or bytes of a by-reference input, read through its unchanged pointer before any call
                    else if (!calledDirect && it.MemoryIndex == Register.None && it.SegmentPrefix == Register.None && Value(it.MemoryBase, 8) is { } pointer)
                    {
                        // The displacement must keep all source bytes inside the input's width, so
                        // a 4-byte read at displacement 12 of a 16-byte input takes bytes 12 to
                        // 15.
                        var displacement = (long)it.MemoryDisplacement64;
                        // Only a wide input whose register still holds its entry pointer
                        // qualifies; when several match, the last one wins.
                        foreach (var o in inputs)
                            if (IndirectValue(o.Value.Length) && pointer.SequenceEqual(entry[o.Key]) && displacement >= 0 && displacement <= o.Value.Length - source)
                                value = o.Value.Skip((int)displacement).Take(source).ToArray();
                    }
                }
                if (value is null)
                    return false;
                if (it.Op0Kind is OpKind.Memory)
                {
                    // stores are only tracked into the stack frame, and only from registers
                    if (it.Op1Kind != OpKind.Register || !FrameLocation(it, source, out var at))
                        return false;
                    // Each stored byte replaces the tracked identity at that stack address.
                    for (var i = 0; i < source; i++)
                        stack[at + i] = value[i];
                    continue;
                }
                if (it.Op0Kind == OpKind.Register)
                {
                    // sign extension gives new upper bytes; zero extension leaves them zero
                    if (it.Mnemonic is Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx)
                    {
                        // The destination size sets the new length, and the source bytes fill its
                        // low end.
                        var widened = new int[it.Op0Register.GetSize()];
                        Array.Copy(value, widened, value.Length);
                        // Upper bytes of a sign extension depend on the sign, so each gets a fresh
                        // identity, while movzx leaves them 0.
                        if (it.Mnemonic != Mnemonic.Movzx)
                            for (var i = value.Length; i < widened.Length; i++)
                                widened[i] = serial++;
                        value = widened;
                    }
                    // Assign fails for a destination that is not tracked, such as RSP, or one
                    // narrower than the value.
                    if (Assign(it.Op0Register, value, vector && it.Op1Kind == OpKind.Memory))
                        continue;
                }
                return false;
            }
        }
        // A body that ends without the required jump or return proves nothing.
        return false;

        // an rsp-relative address within the allocated frame or the caller's shadow space
        bool FrameLocation(Instruction row, int size, out long address)
        {
            // Displacements are relative to the current rsp, so they become offsets from the entry
            // pointer; with sp at -40, [rsp+48] is offset 8, the first shadow slot, while [rsp+40]
            // is the return address and fails.
            address = sp + (long)row.MemoryDisplacement64;
            return row is { MemoryBase: Register.RSP, MemoryIndex: Register.None, SegmentPrefix: Register.None or Register.SS } &&
                (address >= sp && address + size <= 0 ||
                    (address >= 8 && address + size <= 40));
        }

        // the stack address a pointer value was taken from
        long? FrameAt(int[] value)
        {
            // Each stack address has one pointer value, so the first match is the only one.
            foreach (var pair in framePointers)
                if (value.SequenceEqual(pair.Value))
                    return pair.Key;
            return null;
        }

        // whether an argument register still holds its entry value, or its declared input
        bool Provable(Argument argument)
        {
            // An untracked register cannot hold a proven argument.
            if (!values.TryGetValue(argument.Register, out var value))
                return false;
            // Without a declared input, only the argument's own low bytes must equal the entry
            // bytes, so a 4-byte argument ignores its upper half.
            if (!inputs.TryGetValue(argument.Register, out var expected))
                return value.Take(argument.Size).SequenceEqual(entry[argument.Register].Take(argument.Size));
            // a pointer handed on unmodified also holds its declared input
            if (IndirectValue(expected.Length) && value.Take(argument.Size).SequenceEqual(entry[argument.Register].Take(argument.Size)))
                return true;
            // or the explicit object itself, which must hold its declared value in full
            return FrameAt(value) is { } address && Enumerable.Range(0, expected.Length).All(i => stack.TryGetValue(address + i, out var observed) && observed == expected[i]);
        }

        // Reads size bytes from the register's offset in its tracked bytes, or null if it is
        // untracked or narrower than size; AH with size 1 reads byte 1 of RAX.
        int[]? Value(Register register, int size)
        {
            if (!values.TryGetValue(TrackedRegister(register), out var bytes) || size > register.GetSize() || ByteOffset(register) + size > bytes.Length)
                return null;
            return bytes.Skip(ByteOffset(register)).Take(size).ToArray();
        }

        // Writes value at the register's offset; a 32-bit write to a general register, or
        // zeroUpper, clears the bytes above the value, as x64 does when writing EAX.
        bool Assign(Register register, int[] value, bool zeroUpper = false)
        {
            if (!values.TryGetValue(TrackedRegister(register), out var bytes) || value.Length > register.GetSize())
                return false;
            Array.Copy(value, 0, bytes, ByteOffset(register), value.Length);
            if ((register.GetSize() == 4 && bytes.Length == 8) || zeroUpper)
                Array.Clear(bytes, value.Length, bytes.Length - value.Length);
            return true;
        }
    }

    // a width that fits no general register is passed by reference
    private static bool IndirectValue(int width) => width is not (1 or 2 or 4 or 8);

    // the byte offset of a register within its full register
    internal static int ByteOffset(Register register) => register is Register.AH or Register.BH or Register.CH or Register.DH ? 1 : 0;

    // the tracked register that holds a register's bytes
    internal static Register TrackedRegister(Register register) => register is >= Register.XMM0 and <= Register.XMM15 ? register : register.GetFullRegister();
}
