using Iced.Intel;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Matches the native body of a getter that returns a struct field of its receiver through a hidden return buffer
/// (rcx = buffer, rdx = this), so a call of the copy target on that field can be spelled as a call of the getter.
/// Two shapes are accepted, each optionally led by a null test of the receiver that reaches a no-return
/// NullReferenceException helper:
/// a forward, <c>lea/add rdx, [rdx+offset]; jmp target</c> (or <c>call target; ret</c>), which passes the buffer and
/// the field's address on to the copy target; and an inline copy, loads from <c>[rdx+offset+k]</c> stored to
/// <c>[rcx+k]</c> covering the whole return size, then <c>mov rax, rcx; ret</c>.
/// </summary>
public static class NativeFieldReturnAccessor
{
    public static bool TryMatch(InstructionList instructions, int offset, ulong target, int returnSize, ulong? nullFaultTarget, out string shape)
    {
        shape = "";
        var index = 0;
        var count = instructions.Count;

        // Optional null test of the receiver.
        if (index + 1 < count && instructions[index].Mnemonic == Mnemonic.Test && instructions[index].Op0Kind == OpKind.Register &&
            instructions[index].Op0Register == Register.RDX && instructions[index].Op1Register == Register.RDX &&
            instructions[index + 1].FlowControl == FlowControl.ConditionalBranch)
        {
            if (nullFaultTarget is not { } fault || !BranchReachesFault(instructions, instructions[index + 1].NearBranchTarget, fault))
                return false;
            index += 2;
        }

        if (index >= count)
            return false;

        if (IsFieldAddress(instructions[index], offset))
        {
            var next = index + 1 < count ? instructions[index + 1] : default;
            if (next.Mnemonic == Mnemonic.Jmp && next.Op0Kind == OpKind.NearBranch64 && next.NearBranchTarget == target)
            {
                shape = "forward";
                return true;
            }

            if (next.Mnemonic == Mnemonic.Call && next.Op0Kind == OpKind.NearBranch64 && next.NearBranchTarget == target &&
                index + 2 < count && instructions[index + 2].Mnemonic == Mnemonic.Ret)
            {
                shape = "forward-call";
                return true;
            }

            return false;
        }

        // Inline copy: register loads from the field, stores into the buffer at the same relative offset.
        var covered = new bool[Math.Max(returnSize, 0)];
        var loaded = new Dictionary<Register, (long From, int Size)>();
        for (; index < count; index++)
        {
            var instruction = instructions[index];
            if (instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Memory && instruction.MemoryBase == Register.RDX &&
                instruction.MemoryIndex == Register.None && IsMove(instruction.Mnemonic))
            {
                loaded[instruction.Op0Register] = ((long)instruction.MemoryDisplacement64 - offset, instruction.MemorySize.GetSize());
                continue;
            }

            if (instruction.Op0Kind == OpKind.Memory && instruction.Op1Kind == OpKind.Register && instruction.MemoryBase == Register.RCX &&
                instruction.MemoryIndex == Register.None && IsMove(instruction.Mnemonic) &&
                loaded.TryGetValue(instruction.Op1Register, out var source) && source.Size == instruction.MemorySize.GetSize() &&
                source.From == (long)instruction.MemoryDisplacement64)
            {
                for (var k = 0; k < source.Size; k++)
                {
                    var at = source.From + k;
                    if (at < 0 || at >= covered.Length)
                        return false;
                    covered[at] = true;
                }

                continue;
            }

            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Register == Register.RAX && instruction.Op1Register == Register.RCX &&
                index + 1 < count && instructions[index + 1].Mnemonic == Mnemonic.Ret)
            {
                if (covered.Length == 0 || !covered.All(b => b))
                    return false;
                shape = "copy";
                return true;
            }

            return false;
        }

        return false;
    }

    private static bool IsFieldAddress(Instruction instruction, int offset)
        => instruction.Mnemonic == Mnemonic.Lea && instruction.Op0Register == Register.RDX && instruction.MemoryBase == Register.RDX &&
           instruction.MemoryIndex == Register.None && (long)instruction.MemoryDisplacement64 == offset
           || instruction.Mnemonic == Mnemonic.Add && instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RDX &&
           instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && (long)instruction.GetImmediate(1) == offset;

    private static bool IsMove(Mnemonic mnemonic) => mnemonic is Mnemonic.Mov or Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqu
        or Mnemonic.Movdqa or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movq or Mnemonic.Movd;

    private static bool BranchReachesFault(InstructionList instructions, ulong branchTarget, ulong fault)
    {
        foreach (var instruction in instructions)
            if (instruction.IP == branchTarget)
                return instruction.Mnemonic == Mnemonic.Call && instruction.Op0Kind == OpKind.NearBranch64 && instruction.NearBranchTarget == fault;
        return false;
    }
}
