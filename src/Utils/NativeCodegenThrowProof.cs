/*
 * Decides whether a native helper clears fields of the object in rcx and then passes that object
 * on to a known raise routine. It does this by decoding a short run of straight-line x64 code at
 * the helper's address and tracking a few register facts over it. Check drives the scan and starts
 * with fresh state on each call. Decode maps a virtual address to file bytes and returns decoded
 * instructions up to and including the first one that neither falls through nor calls. Follow
 * walks direct jumps from the final branch target, so the address it reaches can be compared with
 * the raise address.
 */
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Recognises the code-generation throw helper that resets the exception's trace before raising it: it clears
/// fields of its first argument (the exception object, stores of zero through rcx or a full copy of it) and then
/// calls or jumps to the runtime raise with that object still in rcx. Thunks that only jump on are followed.
/// </summary>
internal static class NativeCodegenThrowProof
{
    /// <summary>
    /// Decode window size; if the helper has not reached its call or jump within this many bytes,
    /// the list ends early and Check returns false.
    /// </summary>
    private const int MaxBodyBytes = 0x100;
    /// <summary>
    /// Follow stops after this many jumps and returns the address it has reached, which must then
    /// equal the raise address itself.
    /// </summary>
    private const int MaxHops = 4;

    internal static bool Check(ApplicationAnalysisContext appContext, ulong address, ulong raise)
    {
        // Zero for either address is taken as unknown, and 32-bit binaries are rejected because
        // Decode always runs the decoder in 64-bit mode.
        if (raise == 0 || address == 0 || appContext.Binary.is32Bit)
            return false;

        var body = Decode(appContext, address);
        if (body.Count == 0)
            return false;

        // holders are registers known to hold the whole first argument, zeroes are registers known
        // to be zero, and cleared records that at least one zero store went through a holder.
        var holders = new HashSet<Register> { Register.RCX };
        var zeroes = new HashSet<Register>();
        var cleared = false;

        foreach (var instruction in body)
        {
            // The first direct call or jump decides the result: a field must have been cleared,
            // rcx must still hold the object, and the target must resolve through thunks to raise.
            // Example: xor eax,eax; mov [rcx+10h],rax; jmp X succeeds when X resolves to raise.
            if (instruction.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch && instruction.Op0Kind == OpKind.NearBranch64)
                return cleared && holders.Contains(Register.RCX) && Follow(appContext, instruction.NearBranchTarget) == raise;

            // Conditional branches, returns, indirect transfers and any stack instruction other
            // than push or pop end the scan with false.
            if (instruction.FlowControl != FlowControl.Next || instruction.IsStackInstruction && instruction.Mnemonic is not (Mnemonic.Push or Mnemonic.Pop))
                return false;

            switch (instruction.Mnemonic)
            {
                // xor of a register with itself zeroes it (the 32-bit form also clears the upper
                // half), so that register no longer holds the object and becomes a zero source.
                case Mnemonic.Xor when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register:
                    holders.Remove(instruction.Op0Register.GetFullRegister());
                    zeroes.Add(instruction.Op0Register.GetFullRegister());
                    continue;
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register:
                {
                    var destination = instruction.Op0Register.GetFullRegister();
                    var source = instruction.Op1Register.GetFullRegister();
                    // Only a full 64-bit copy carries the object pointer; a narrower copy such as
                    // mov ecx,edx leaves rcx out of holders.
                    var full = instruction.Op0Register == destination;
                    holders.Remove(destination);
                    zeroes.Remove(destination);
                    if (full && holders.Contains(source))
                        holders.Add(destination);
                    if (zeroes.Contains(source))
                        zeroes.Add(destination);
                    continue;
                }
                case Mnemonic.Mov or Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqu when instruction.Op0Kind == OpKind.Memory:
                {
                    var through = instruction.MemoryBase.GetFullRegister();
                    // Stores through rsp are stack spills and are ignored; any other store must go
                    // through a holder, have no index register and write zero.
                    if (through == Register.RSP)
                        continue;
                    var zero = instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 or OpKind.Immediate32 or OpKind.Immediate16 or OpKind.Immediate8
                        ? instruction.GetImmediate(1) == 0
                        : instruction.Op1Kind == OpKind.Register && zeroes.Contains(instruction.Op1Register.GetFullRegister());
                    if (!holders.Contains(through) || instruction.MemoryIndex != Register.None || !zero)
                        return false;
                    cleared = true;
                    continue;
                }
                case Mnemonic.Xorps or Mnemonic.Pxor when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register:
                    zeroes.Add(instruction.Op0Register);
                    continue;
                case Mnemonic.Push or Mnemonic.Pop:
                    // pop loads an unknown stack value, so that register's facts are dropped; push
                    // changes no tracked register.
                    if (instruction.Mnemonic == Mnemonic.Pop && instruction.Op0Kind == OpKind.Register)
                    {
                        holders.Remove(instruction.Op0Register.GetFullRegister());
                        zeroes.Remove(instruction.Op0Register.GetFullRegister());
                    }
                    continue;
                case Mnemonic.Sub or Mnemonic.Add when instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RSP:
                    continue;
                case Mnemonic.Nop:
                    continue;
                default:
                    // Any other instruction with a register first operand is treated as
                    // overwriting it, even a compare, which only loses facts; any other first
                    // operand kind rejects.
                    if (instruction.Op0Kind == OpKind.Register)
                    {
                        holders.Remove(instruction.Op0Register.GetFullRegister());
                        zeroes.Remove(instruction.Op0Register.GetFullRegister());
                        continue;
                    }

                    return false;
            }
        }

        // Reached when the list ends without a direct call or jump, for example at an invalid
        // instruction or when the window runs out.
        return false;
    }

    private static ulong Follow(ApplicationAnalysisContext appContext, ulong address)
    {
        for (var hop = 0; hop < MaxHops; hop++)
        {
            var body = Decode(appContext, address);
            // Only a direct jmp as the first instruction counts as a thunk; an empty or
            // undecodable body ends the walk at that address.
            if (body is not [{ Mnemonic: Mnemonic.Jmp, Op0Kind: OpKind.NearBranch64 } jump, ..])
                return address;
            address = jump.NearBranchTarget;
        }

        return address;
    }

    private static List<Instruction> Decode(ApplicationAnalysisContext appContext, ulong address)
    {
        var binary = appContext.Binary;
        var result = new List<Instruction>();
        // Unmapped or out-of-range addresses yield an empty list; Check treats that as no match
        // and Follow as the final destination.
        if (!binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0 || raw >= binary.RawLength)
            return result;

        var bytes = binary.GetRawBinaryArray();
        // The window is clipped at the end of the file, so code 0x40 bytes before the end decodes
        // at most 0x40 bytes.
        var length = (int)Math.Min(MaxBodyBytes, bytes.Length - raw);
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes, (int)raw, length), address);
        while (decoder.IP < address + (ulong)length)
        {
            decoder.Decode(out var instruction);
            if (instruction.IsInvalid)
                break;
            result.Add(instruction);
            // The control-transfer instruction stays as the last entry so that Check and Follow
            // can inspect it.
            if (instruction.FlowControl is not (FlowControl.Next or FlowControl.Call))
                break;
        }

        return result;
    }
}
