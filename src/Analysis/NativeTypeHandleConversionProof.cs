/*
 * Recognizes one x86-64 instruction pattern and returns the address of the conversion helper it
 * calls, or 0 when the code does not match. Match walks contiguous instructions with a small
 * abstract interpreter. Each full register holds a Value tag, and pushes, pops and RSP adjustments
 * are tracked as a frame offset. Any instruction outside the accepted forms rejects the whole
 * sequence. The accepted path calls a helper with RCX as the incoming argument and RDX set to 1,
 * adds the byval offset to its result, passes that to a call or tail jump the caller identifies as
 * the reflection target, and then returns. IsWideTypeAddress tests a single instruction for the
 * same offset step on its own.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeTypeHandleConversionProof
{
    /// <summary>
    /// reflectionTarget decides, for each branch target, whether that branch is the reflection
    /// step; every other direct branch is treated as the conversion call.
    /// </summary>
    internal static ulong Match(IReadOnlyList<Instruction> code, long byvalArgumentOffset, Func<ulong, bool> reflectionTarget)
    {
        // Only RCX starts known, as the incoming argument; every other register reads as Unknown
        // until it is written.
        var values = new Dictionary<Register, Value> { [Register.RCX] = Value.Input };
        // Each entry records a pushed nonvolatile register, its tag at the push and the frame
        // offset after the push, so a pop restores it only at the matching depth.
        var saved = new Stack<(Register Register, Value Value, long Frame)>();
        // Tags are keyed by the full 64-bit register, so a write to DL or EDX lands on RDX.
        Value Get(Register register) => values.TryGetValue(register.GetFullRegister(), out var value) ? value : Value.Unknown;
        void Set(Register registerToWrite, Value value) => values[registerToWrite.GetFullRegister()] = value;
        // A nonvolatile register may be written only while a saved copy is on this stack, so
        // unbracketed writes to callee-saved registers fail the match.
        bool Saved(Register register)
        {
            foreach (var item in saved)
                if (item.Register == register)
                    return true;
            return false;
        }
        // frame is the RSP displacement from entry in bytes: 0 at entry and negative while pushes
        // or sub rsp are outstanding.
        long frame = 0;
        ulong conversion = 0;
        // helperResult blocks a second reflection call; returned marks a reached ret or tail jump.
        bool returned = false, helperResult = false;
        ulong? expectedIp = null;
        foreach (var instruction in code)
        {
            // A gap between one instruction's NextIP and the next IP means the body is not
            // straight-line code, so the match fails.
            if (expectedIp != null && instruction.IP != expectedIp.Value) return 0;
            expectedIp = instruction.NextIP;
            // After the return, only nop or int3 padding may follow.
            if (returned)
            {
                var m = instruction.Mnemonic;
                if (m is Mnemonic.Nop or Mnemonic.Int3) continue;
                return 0;
            }
            if (instruction.IsInvalid || instruction.HasLockPrefix || instruction.HasRepPrefix || instruction.HasRepnePrefix || instruction.SegmentPrefix != Register.None)
                return 0;
            if (instruction.Mnemonic == Mnemonic.Nop)
                continue;

            // Match IL2CPP's nonvolatile save/restore without widening the proof.
            if (instruction.Mnemonic == Mnemonic.Push && instruction.Op0Kind == OpKind.Register && Nonvolatile(instruction.Op0Register))
            {
                // Example: push rbx at entry gives frame -8 and records RBX at -8, so the later
                // pop rbx matches only once frame is back to -8.
                frame -= 8;
                saved.Push((instruction.Op0Register, Get(instruction.Op0Register), frame));
                continue;
            }
            if (instruction.Mnemonic == Mnemonic.Pop && instruction.Op0Kind == OpKind.Register && saved.Count > 0 && saved.Peek().Register == instruction.Op0Register && saved.Peek().Frame == frame)
            {
                Set(instruction.Op0Register, saved.Pop().Value);
                frame += 8;
                continue;
            }

            // Match an exact local frame around the helper call, then restore exactly.
            if (instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RSP && instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && instruction.Mnemonic is Mnemonic.Sub or Mnemonic.Add)
            {
                // Example: after push rbx, sub rsp,20h moves frame from -8 to -40 and add rsp,20h
                // brings it back to -8; an add that would push frame above 0 fails.
                var immediate = (long)instruction.GetImmediate(1);
                if (immediate < 0) return 0;
                frame += instruction.Mnemonic == Mnemonic.Add ? immediate : -immediate;
                if (frame <= 0) continue;
                return 0;
            }
            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register)
            {
                // Copies carry the tag, which is how the conversion result or its type address
                // reaches RCX for the next call.
                if (instruction.Op0Register.GetSize() == 8 && instruction.Op1Kind == OpKind.Register && instruction.Op1Register.GetSize() == 8 && instruction.Op0Register != Register.RSP && instruction.Op1Register != Register.RSP && (!Nonvolatile(instruction.Op0Register) || Saved(instruction.Op0Register)))
                {
                    Set(instruction.Op0Register, Get(instruction.Op1Register));
                    continue;
                }
                // Loading 1 into any width of RDX yields the True tag that the conversion call
                // requires.
                if ((instruction.Op0Register == Register.DL || instruction.Op0Register == Register.EDX || instruction.Op0Register == Register.RDX) && instruction.Op1Kind is OpKind.Immediate8 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64 && instruction.GetImmediate(1) == 1)
                {
                    Set(Register.RDX, Value.True); continue;
                }
                // Any other register move would leave an untracked value.
                return 0;
            }

            // Read only this byval RCX's runtime type-handle slot.
            if (instruction.Mnemonic == Mnemonic.Lea && instruction.Op0Kind == OpKind.Register && instruction.Op0Register.GetSize() == 8 && instruction.Op1Kind == OpKind.Memory && instruction.MemoryBase.GetSize() == 8 && instruction.MemoryIndex == Register.None && instruction.MemoryDisplacement64 == (ulong)byvalArgumentOffset && (!Nonvolatile(instruction.Op0Register) || Saved(instruction.Op0Register)) && Get(instruction.MemoryBase) == Value.Class)
            {
                // Only a base holding the conversion result, with exactly the byval offset and no
                // index, yields the address that the reflection target must receive.
                Set(instruction.Op0Register, Value.TypeAddress);
                continue;
            }
            // This is the same step done in place: adding the byval offset to a register that
            // holds the conversion result.
            if (instruction.Mnemonic == Mnemonic.Add
                && instruction.Op0Kind == OpKind.Register
                && instruction.Op0Register.GetSize() == 8
                && instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64
                && (long)instruction.GetImmediate(1) == byvalArgumentOffset
                && Get(instruction.Op0Register) == Value.Class
                && (!Nonvolatile(instruction.Op0Register) || Saved(instruction.Op0Register)))
            {
                Set(instruction.Op0Register, Value.TypeAddress); continue;
            }

            if ((instruction.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch) && instruction.Op0Kind == OpKind.NearBranch64 && instruction.NearBranchTarget != 0)
            {
                if (reflectionTarget(instruction.NearBranchTarget))
                {
                    // The reflection step must come after the conversion call, only once, with the
                    // offset address in RCX.
                    if (conversion == 0 || helperResult || Get(Register.RCX) != Value.TypeAddress) return 0;
                    helperResult = true;
                    if (instruction.FlowControl == FlowControl.UnconditionalBranch)
                    {
                        // A tail jump leaves the function, so the frame and the saved registers
                        // must already be unwound.
                        if (frame != 0 || saved.Count != 0) return 0;
                        returned = true;
                    }
                    // The call clobbers the volatile registers, so their tags are dropped before
                    // RAX takes the result tag.
                    foreach (var register in Volatile) Set(register, Value.Unknown);
                    Set(Register.RAX, Value.ReflectionType);
                }
                else
                {
                    // The conversion must be a real call, made once, with the incoming argument in
                    // RCX and 1 in RDX.
                    if (instruction.FlowControl != FlowControl.Call || conversion != 0 || Get(Register.RCX) != Value.Input || Get(Register.RDX) != Value.True)
                        return 0;
                    conversion = instruction.NearBranchTarget;
                    foreach (var register in Volatile) Set(register, Value.Unknown);
                    Set(Register.RAX, Value.Class);
                }
            }
            else if (instruction.Code == Code.Retnq && conversion != 0 && Get(Register.RAX) == Value.ReflectionType
                && frame == 0 && saved.Count == 0)
                returned = true;
            else return 0;
        }
        // Running out of instructions before a ret or tail jump yields 0.
        return returned ? conversion : 0;
    }

    /// <summary>
    /// Accepts lea reg64,[base+offset] with a 64-bit non-RIP base and no index, or add
    /// reg64,offset, into any 64-bit destination except RSP; unlike Match, it does not check what
    /// the base holds.
    /// </summary>
    internal static bool IsWideTypeAddress(Instruction n, long offset) => !n.IsInvalid
        && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None && n.Op0Kind == OpKind.Register && n.Op0Register.GetSize() == 8 && n.Op0Register != Register.RSP
        && ((n.Mnemonic == Mnemonic.Lea && n.Op1Kind == OpKind.Memory && n.MemoryBase.GetSize() == 8 && n.MemoryBase != Register.RIP && n.MemoryIndex == Register.None && (long)n.MemoryDisplacement64 == offset)
            || (n.Mnemonic == Mnemonic.Add && n.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && (long)n.GetImmediate(1) == offset));

    /// <summary>
    /// These are the registers Match treats as callee-saved.
    /// </summary>
    private static bool Nonvolatile(Register r) => r is Register.RBX or Register.RBP or Register.RSI or Register.RDI
        or Register.R12 or Register.R13 or Register.R14 or Register.R15;
    /// <summary>
    /// Input is the incoming RCX, Class the conversion result, TypeAddress that result plus the
    /// byval offset, ReflectionType the reflection result, and True the constant 1 in RDX.
    /// </summary>
    private enum Value { Unknown, Input, Class, TypeAddress, ReflectionType, True }
    /// <summary>
    /// These are the registers whose tags are discarded after every matched call.
    /// </summary>
    private static readonly Register[] Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];
}
