using System.Collections.Generic;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Where a catch funclet delivers the caught exception: MSVC compiles IL2CPP's
/// <c>catch (Il2CppExceptionWrapper&amp; e) { __exception_local = e.ex; ... }</c> into a funclet that takes the parent
/// frame (the establisher frame) in rdx, loads the wrapper's exception through the catch object slot and stores it into
/// a slot of the parent's frame, which the method's catch body (the continuation) then reads. A typed catch first tests
/// the exception's class with a call; the store follows it.
/// </summary>
public static class CatchFuncletExceptionSlot
{
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// The offset from the establisher frame of the parent's slot that the catch funclet at <paramref name="funclet"/>
    /// stores the exception in, or null when the funclet can't be read or stores no value loaded through the frame.
    /// </summary>
    public static long? Find(PE pe, ulong funclet) => Read(pe, funclet) is { } code ? Find(code) : null;

    /// <summary>
    /// The metadata slot of the class a typed catch's funclet tests the exception against: the rip-relative load into
    /// rcx (the class argument) ahead of the funclet's first call. Null when the funclet calls nothing first.
    /// </summary>
    public static ulong? FindCaughtClassSlot(PE pe, ulong funclet)
    {
        ulong? slot = null;
        foreach (var instruction in Read(pe, funclet) ?? [])
        {
            if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall or FlowControl.Return)
                return instruction.FlowControl == FlowControl.Return ? null : slot;
            if (instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RCX)
                slot = instruction.Mnemonic == Mnemonic.Mov && instruction.IsIPRelativeMemoryOperand ? instruction.IPRelativeMemoryAddress : null;
        }

        return null;
    }

    private static IEnumerable<Instruction>? Read(PE pe, ulong funclet)
    {
        if (!pe.TryGetFunctionEnd(funclet, out var end) || end <= funclet || end - funclet > 256 ||
            !pe.TryMapVirtualAddressToRaw(funclet, out var raw) || raw < 0 || raw + (long)(end - funclet) > pe.RawLength)
            return null;
        var code = pe.GetRawBinaryContent().Slice((int)raw, (int)(end - funclet)).ToArray();
        return X86Utils.Disassemble(code, funclet, false);
    }

    /// <summary>The first store into the parent frame (rdx on entry) of a value loaded through it.</summary>
    internal static long? Find(IEnumerable<Instruction> funclet)
    {
        var frames = new HashSet<Register> { Register.RDX };
        var loaded = new HashSet<Register>();
        foreach (var instruction in funclet)
        {
            if (instruction.FlowControl == FlowControl.Return)
                return null;
            if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                frames.ExceptWith(Volatile);
                loaded.ExceptWith(Volatile);
                continue;
            }

            if (instruction.OpCount != 2 || instruction.Op0Kind is not (OpKind.Register or OpKind.Memory))
                continue;
            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Memory && instruction.Op1Kind == OpKind.Register)
            {
                if (instruction.MemoryIndex == Register.None && frames.Contains(instruction.MemoryBase.GetFullRegister()) &&
                    instruction.Op1Register.GetSize() == 8 && loaded.Contains(instruction.Op1Register))
                    return (long)instruction.MemoryDisplacement64;
                continue;
            }

            if (instruction.Op0Kind != OpKind.Register)
                continue;
            var destination = instruction.Op0Register.GetFullRegister();
            var isFrame = instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind == OpKind.Register && frames.Contains(instruction.Op1Register.GetFullRegister());
            var isLoaded = instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind == OpKind.Register && loaded.Contains(instruction.Op1Register.GetFullRegister())
                           || instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind == OpKind.Memory && instruction.MemoryIndex == Register.None &&
                           (frames.Contains(instruction.MemoryBase.GetFullRegister()) || loaded.Contains(instruction.MemoryBase.GetFullRegister()));
            frames.Remove(destination);
            loaded.Remove(destination);
            if (isFrame)
                frames.Add(destination);
            if (isLoaded && instruction.Op0Register.GetSize() == 8)
                loaded.Add(destination);
        }

        return null;
    }
}
