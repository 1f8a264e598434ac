using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognises the catch funclet that only stores the caught managed exception into its parent's frame: it takes the
/// parent frame from rdx (the establisher frame), loads the exception through the catch object slot, stores it into a
/// frame slot of the parent, and returns the continuation address in rax, with no call and no branch.
/// </summary>
internal static class NativeCleanupFuncletProof
{
    internal static bool IsExceptionStore(IReadOnlyList<Instruction> funclet)
    {
        if (funclet.Count == 0)
            return false;

        // Registers known to hold the parent frame pointer, and registers loaded (directly or not) through it.
        var frames = new HashSet<Register> { Register.RDX };
        var loaded = new HashSet<Register>();
        var stored = false;
        var continuation = false;

        foreach (var instruction in funclet)
        {
            if (instruction.IsInvalid || instruction.HasLockPrefix || instruction.HasRepPrefix || instruction.HasRepnePrefix)
                return false;

            switch (instruction.Mnemonic)
            {
                case Mnemonic.Nop or Mnemonic.Int3:
                    continue;
                case Mnemonic.Push or Mnemonic.Pop when instruction.Op0Kind == OpKind.Register:
                    if (instruction.Mnemonic == Mnemonic.Pop)
                        frames.Remove(instruction.Op0Register.GetFullRegister());
                    continue;
                case Mnemonic.Sub or Mnemonic.Add when instruction.Op0Register == Register.RSP && instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64:
                    continue;
                case Mnemonic.Ret:
                    return stored && continuation;
                case Mnemonic.Lea when instruction.Op0Register == Register.RAX && instruction.IsIPRelativeMemoryOperand:
                    continuation = true;
                    continue;
                case Mnemonic.Lea when instruction.Op0Kind == OpKind.Register && instruction.MemoryIndex == Register.None &&
                                       frames.Contains(instruction.MemoryBase.GetFullRegister()):
                    // A frame pointer rebased from the establisher frame.
                    frames.Add(instruction.Op0Register.GetFullRegister());
                    continue;
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register:
                {
                    var destination = instruction.Op0Register.GetFullRegister();
                    var source = instruction.Op1Register.GetFullRegister();
                    frames.Remove(destination);
                    loaded.Remove(destination);
                    if (frames.Contains(source))
                        frames.Add(destination);
                    if (loaded.Contains(source))
                        loaded.Add(destination);
                    continue;
                }
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Memory:
                {
                    var destination = instruction.Op0Register.GetFullRegister();
                    var from = instruction.MemoryBase.GetFullRegister();
                    var through = frames.Contains(from) || loaded.Contains(from);
                    frames.Remove(destination);
                    loaded.Remove(destination);
                    if (through && instruction.MemoryIndex == Register.None)
                        loaded.Add(destination);
                    else if (from != Register.RSP)
                        return false;
                    continue;
                }
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Memory && instruction.Op1Kind == OpKind.Register:
                {
                    var to = instruction.MemoryBase.GetFullRegister();
                    var value = instruction.Op1Register.GetFullRegister();
                    if (to == Register.RSP)
                    {
                        // Saving the establisher frame into the funclet's own home slot.
                        continue;
                    }

                    if (!frames.Contains(to) || instruction.MemoryIndex != Register.None || !loaded.Contains(value))
                        return false;
                    stored = true;
                    continue;
                }
                default:
                    return false;
            }
        }

        return false;
    }
}
