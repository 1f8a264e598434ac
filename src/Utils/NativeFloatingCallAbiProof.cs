using Iced.Intel;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Proves that a native function takes no stack-passed inputs: it never reads the caller's frame above its own
/// return address and register home area (entry rsp + 0x28 and up), and never copies rsp into another register
/// (which would hide such reads).
/// </summary>
internal static class NativeFloatingCallAbiProof
{
    private const int FirstStackArgument = 0x28;

    internal static bool NoStackInputs(IReadOnlyList<Instruction> code)
    {
        if (code.Count == 0)
            return false;

        var info = new InstructionInfoFactory();
        long depth = 0;

        foreach (var instruction in code)
        {
            if (instruction.IsInvalid)
                return false;

            switch (instruction.Mnemonic)
            {
                case Mnemonic.Push:
                    depth += 8;
                    continue;
                case Mnemonic.Pop:
                    depth -= 8;
                    continue;
                case Mnemonic.Sub or Mnemonic.Add when instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RSP:
                    if (instruction.Op1Kind is not (OpKind.Immediate8to64 or OpKind.Immediate32to64 or OpKind.Immediate32))
                        return false;
                    depth += instruction.Mnemonic == Mnemonic.Sub ? (long)instruction.GetImmediate(1) : -(long)instruction.GetImmediate(1);
                    continue;
            }

            foreach (var memory in info.GetInfo(instruction).GetUsedMemory())
            {
                if (memory.Base.GetFullRegister() != Register.RSP || memory.Access is not (OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    continue;
                if (memory.Index != Register.None || (long)memory.Displacement - depth >= FirstStackArgument)
                    return false;
            }

            foreach (var register in info.GetInfo(instruction).GetUsedRegisters())
            {
                // rsp read into another register (mov rbp, rsp; lea rax, [rsp+x]) escapes the frame.
                if (register.Register == Register.RSP && register.Access is OpAccess.Read && !instruction.IsStackInstruction &&
                    instruction.Op0Kind == OpKind.Register && instruction.Op0Register.GetFullRegister() != Register.RSP &&
                    instruction.Mnemonic is Mnemonic.Mov or Mnemonic.Lea)
                    return false;
            }
        }

        return true;
    }
}
