/*
 * Checks, in one forward pass, that a straight-line native routine only hands addresses inside its
 * own stack frame to direct calls whose contracts expect them, and records which caller buffers
 * each such call receives. Prove models the frame as byte offsets from the stack pointer at entry:
 * stack follows the current stack pointer, and addresses maps full registers to the frame offsets
 * they hold. Lea, register moves and returned pointees add entries to that map, while calls,
 * overwrites and pops drop them. Any instruction the model cannot account for makes the pass
 * report a clause through refusal and return null. A balanced ret returns the call sites found so
 * far.
 */
using Iced.Intel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Reviews opaque native direct CALLs whose pointer arguments address
/// buffers in the caller's own stack frame, checked against each callee's
/// contract (see <see cref="NativePointeeFootprint"/>).
/// </summary>
internal static class NativePrivateFrameCalls
{
    /// <summary>One buffer the constructor initialises: width and the outcome its
    /// constructor's own store proof recorded.</summary>
    internal sealed record Pointee(int Width, NativePointeeFootprint.Proof Proof);

    /// <summary>A constructor contract: arity, these pointee buffers, and
    /// which one (if any) the routine returns.</summary>
    internal sealed record Contract(
        int Parameters,
        IReadOnlyDictionary<int, Pointee> Pointees,
        int? ReturnedPointee = null);

    /// <summary>A caller buffer offered for a constructor's pointee.</summary>
    internal sealed record Region(int Parameter, long Offset, int Width, NativePointeeFootprint.Proof Proof);

    /// <summary>
    /// Integer argument registers in the Microsoft x64 calling order. A contract's parameter index
    /// picks its register here, and index Parameters picks the register just past the last one,
    /// which is why Parameters is capped at 3.
    /// </summary>
    private static readonly Register[] Args =
    {
        Register.RCX, Register.RDX, Register.R8, Register.R9
    };

    /// <summary>
    /// Registers a callee may change under that convention. Any frame address they held is
    /// forgotten after each call, so RAX only holds one again if the contract returns a pointee.
    /// </summary>
    private static readonly Register[] Volatile =
    {
        Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10,
        Register.R11
    };

    /// <summary>
    /// Proves the opaque call sites, or return null. Returns the regions
    /// keyed by call address for lifting. Any clause outside the recognised
    /// set refuses the whole routine.
    /// </summary>
    internal static Dictionary<ulong, IReadOnlyList<Region>>? Prove(
        IReadOnlyList<Instruction> native,
        Func<Instruction, Contract?> certify,
        Action<string>? refusal = null,
        Action<Instruction, long>? frameRead = null)
    {
        ulong position = 0;
        Dictionary<ulong, IReadOnlyList<Region>> sites = new();
        // Keys are full 64-bit registers, and each value is the frame offset that register
        // currently holds.
        Dictionary<Register, long> addresses = new();
        InstructionInfoFactory factory = new InstructionInfoFactory();
        // Offsets are relative to RSP at entry: stack is 0 there and falls by 8 per push and by
        // the immediate of sub rsp, so it is negative inside the body.
        long stack = 0;

        // Reports the clause with the address of the instruction being examined and yields null,
        // so each check can end Prove with a single return.
        Dictionary<ulong, IReadOnlyList<Region>>? Refuse(string clause)
        {
            refusal?.Invoke($"{position:X}: {clause}");
            return null;
        }

        for (int i = 0; i < native.Count; i++)
        {
            var instruction = native[i];
            position = instruction.IP;
            // The list must be gapless straight-line code: each instruction must start where the
            // previous one ends. Prefixed, masked or segment-overridden forms are outside the
            // model.
            if (instruction.IsInvalid || instruction.HasLockPrefix
                                      || instruction.HasRepPrefix
                                      || instruction.HasRepnePrefix
                                      || instruction.SegmentPrefix != Register.None
                                      || instruction.OpMask != Register.None
                                      || (i > 0
                                          && native[i - 1].NextIP != instruction.IP))
            {
                return Refuse("instruction-coverage");
            }

            if (instruction.FlowControl == FlowControl.Return)
            {
                // Only a plain ret with the frame balanced is accepted, and RAX must not carry a
                // frame address back to the caller.
                if (instruction.Mnemonic != Mnemonic.Ret || instruction.OpCount != 0
                                                         || stack != 0
                                                         || addresses.ContainsKey(Register.RAX))
                {
                    return Refuse("caller-return");
                }

                return sites;
            }

            if (instruction.FlowControl == FlowControl.Call)
            {
                // Only direct rel32 calls are certified, so indirect calls never reach the certify
                // callback.
                var contract = instruction.Code == Code.Call_rel32_64
                    ? certify(instruction)
                    : null;
                // A contract is usable only if its arity fits the argument registers with one left
                // over, every pointee index is a real parameter, and the returned pointee is one
                // of them.
                if (contract is null || contract.Parameters is < 0 or > 3
                    || contract.Pointees.Keys.Any(p =>
                        p < 0 || p >= contract.Parameters)
                    || (contract.ReturnedPointee is int returnedPointee
                        && !contract.Pointees.ContainsKey(returnedPointee)))
                {
                    return Refuse("call-contract");
                }

                var regions = new List<Region>();
                for (int parameter = 0; parameter < contract.Parameters; parameter++)
                {
                    if (!contract.Pointees.TryGetValue(parameter, out var pointee))
                    {
                        // A scalar (or untyped) pointer argument stays out
                        // of the frame.
                        if (addresses.ContainsKey(Args[parameter]))
                            return Refuse("scalar-address");
                        continue;
                    }

                    // The pointee's footprint is the caller's accounting:
                    // that many bytes must be owned.
                    if (!addresses.TryGetValue(Args[parameter], out long offset)
                        || !AggregateCallOutputs.Owned(
                            offset, pointee.Width, stack + 32))
                    {
                        return Refuse("pointee-region");
                    }

                    regions.Add(new Region(parameter, offset, pointee.Width, pointee.Proof));
                }

                // Metadata token and distinct buffers (overlap would ask
                // the callee to write one buffer while reading another).
                if (addresses.ContainsKey(Args[contract.Parameters])
                    || regions.Where((a, i) =>
                        regions.Where((b, j) => i != j
                                                && (a.Proof.Writes || b.Proof.Writes))
                            .Any(b => a.Offset < b.Offset + b.Width
                                      && b.Offset < a.Offset + a.Width)).Any())
                {
                    return Refuse("pointee-overlap-or-metadata");
                }

                sites.Add(instruction.IP, regions);
                foreach (var register in Volatile)
                    addresses.Remove(register);
                if (contract.ReturnedPointee is { } returned)
                {
                    // Parameter indices are unique within regions, and the returned index was
                    // checked to be a pointee, so Single finds exactly one entry.
                    addresses[Register.RAX] = regions.Single(r => r.Parameter == returned).Offset;
                }

                continue;
            }

            // Jumps and any other flow besides calls and returns end the proof.
            if (instruction.FlowControl != FlowControl.Next)
                return Refuse("nonlinear-flow");

            // Xor of a register with itself writes zero, and at 32 bits or wider the whole 64-bit
            // register is cleared, so it no longer holds an address. Narrower forms go through the
            // general checks.
            if (instruction.Mnemonic == Mnemonic.Xor
                && instruction.Op0Kind == OpKind.Register
                && instruction.Op1Kind == OpKind.Register
                && instruction.Op0Register == instruction.Op1Register
                && instruction.Op0Register.GetSize() >= 4)
            {
                addresses.Remove(instruction.Op0Register.GetFullRegister());
                continue;
            }


            if (instruction.Mnemonic == Mnemonic.Push
                && instruction.Op0Kind == OpKind.Register)
            {
                // Pushing a frame address or RSP would store it where the model no longer tracks
                // it.
                if (instruction.Op0Register == Register.RSP
                    || addresses.ContainsKey(instruction.Op0Register))
                    return Refuse("pushed-frame-address");
                stack -= 8;
                continue;
            }

            if (instruction.Mnemonic == Mnemonic.Pop
                && instruction.Op0Kind == OpKind.Register)
            {
                if (instruction.Op0Register == Register.RSP)
                    return Refuse("pop-stack-pointer");
                // The popped value comes from memory, so any address the register held is gone.
                addresses.Remove(instruction.Op0Register);
                stack += 8;
                continue;
            }

            // The fixed scalar frame. Sub/add RSP changes the spill depth;
            // a register image of the frame or a derived address is
            // refused below if it later escapes our memory model.
            if (instruction.Op0Register == Register.RSP
                && instruction.Mnemonic is Mnemonic.Sub or Mnemonic.Add
                && instruction.Op1Kind is OpKind.Immediate8to64
                    or OpKind.Immediate32to64)
            {
                // Example: after one push (stack -8), sub rsp, 0x40 gives stack -0x48, and add rsp
                // reverses it.
                stack += (instruction.Mnemonic == Mnemonic.Sub ? -1 : 1)
                    * (long)instruction.GetImmediate(1);
                continue;
            }

            if (instruction.Code == Code.Lea_r64_m
                && instruction.MemoryBase == Register.RSP
                && instruction.MemoryIndex == Register.None)
            {
                if (instruction.Op0Register == Register.RSP)
                {
                    return Refuse("lea-stack-pointer");
                }

                // Example: with stack at -0x48, lea rcx, [rsp+0x20] records rcx as -0x28. The sum
                // is checked, so an overflow throws instead of refusing.
                addresses[instruction.Op0Register] = checked(
                    stack + unchecked((long)instruction.MemoryDisplacement64));
                continue;
            }

            if (instruction.Mnemonic == Mnemonic.Mov
                && instruction.Op0Kind == OpKind.Register
                && instruction.Op1Kind == OpKind.Register
                && instruction.Op0Register.GetSize() == 8
                && instruction.Op1Register.GetSize() == 8)
            {
                // The source is looked up before the destination entry is removed, so mov rcx, rcx
                // keeps its address.
                bool present = addresses.TryGetValue(instruction.Op1Register, out long source);
                addresses.Remove(instruction.Op0Register);
                if (instruction.Op0Register == Register.RSP
                    || instruction.Op1Register == Register.RSP)
                    return Refuse("stack-pointer-copy");

                if (present)
                    addresses[instruction.Op0Register] = source;
                continue;
            }

            var info = factory.GetInfo(instruction);
            var frameMemory = new HashSet<Register>();
            // Memory based directly on RSP, or RIP-relative, with no index is accepted unchecked.
            // Any other base must hold a tracked frame address.
            foreach (var memory in info.GetUsedMemory())
            {
                if (addresses.ContainsKey(memory.Index))
                    return Refuse("frame-address-index");

                if (!addresses.TryGetValue(memory.Base, out long slot))
                {
                    if (memory.Base == Register.RSP && memory.Index == Register.None
                        || (instruction.IsIPRelativeMemoryOperand
                            && memory.Index == Register.None))
                    {
                        continue;
                    }

                    return Refuse("unproved-memory-alias");
                }

                int width_m = memory.MemorySize.GetSize();
                long address = checked(slot + unchecked((long)memory.Displacement));
                // An access through a frame address must be a read lying between the current stack
                // pointer and the entry stack pointer. Example: slot -0x28, displacement 8 and
                // width 8 give -0x20, and with stack -0x48, -0x48 <= -0x20 <= -8 holds.
                if (memory.Index != Register.None || width_m <= 0 || address < stack
                    || address > -width_m || memory.Access != OpAccess.Read)
                    return Refuse("derived-frame-memory");

                // Records the base so the implicit-use check below accepts reading it for this
                // address calculation.
                frameMemory.Add(memory.Base);
                frameRead?.Invoke(instruction, address);
            }

            for (int operand = 0; operand < instruction.OpCount; operand++)
            {
                // An explicit register operand that reads RSP or a frame address would copy the
                // address into data the model does not follow.
                if (instruction.GetOpKind(operand) == OpKind.Register
                    && (instruction.GetOpRegister(operand).GetFullRegister() == Register.RSP
                        || addresses.ContainsKey(instruction.GetOpRegister(operand).GetFullRegister()))
                    && Reads(info.GetOpAccess(operand)))
                    return Refuse("frame-address-data");
            }

            foreach (var used in info.GetUsedRegisters())
            {
                var full = used.Register.GetFullRegister();
                // Any other implicit read of an address register is refused; writes then decide
                // whether the entry survives.
                if (addresses.ContainsKey(full) && Reads(used.Access)
                    && !frameMemory.Contains(full))
                    return Refuse("implicit-frame-address-use");

                if (!Writes(used.Access))
                    continue;

                // A full write of 32 bits or more replaces the address, and the entry is dropped.
                // Narrower or read-modify writes would leave part of it in place, and any write to
                // RSP loses the frame depth.
                if (full == Register.RSP || (addresses.ContainsKey(full)
                    && (used.Register.GetSize() < 4
                        || used.Access != OpAccess.Write)))
                    return Refuse("frame-address-overwrite");
                addresses.Remove(full);
            }
        }

        // Running off the end without a ret means the routine's exit was never seen.
        return Refuse("missing-return");
    }

    /// <summary>
    /// Conditional reads count as reads, so a possible use is treated like a sure one.
    /// </summary>
    private static bool Reads(OpAccess access)
        => access is OpAccess.Read or OpAccess.ReadWrite
            or OpAccess.CondRead or OpAccess.ReadCondWrite;

    /// <summary>
    /// Conditional writes count as writes, but they still fail the pure Write test at the overwrite
    /// check.
    /// </summary>
    private static bool Writes(OpAccess access)
        => access is OpAccess.Write or OpAccess.ReadWrite
            or OpAccess.CondWrite or OpAccess.ReadCondWrite;
}
