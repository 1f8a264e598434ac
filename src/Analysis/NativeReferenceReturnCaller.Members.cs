using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeReferenceReturnCaller
{
    private static readonly Register[] ArgumentRegisters = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Matches the native caller sequence of a shared generic instance method that returns its reference through
    /// a hidden output cell: before the direct call at <paramref name="callAddress"/> the argument after the
    /// receiver and the <paramref name="parameterCount"/> parameters gets the address of an rsp-based frame cell
    /// (<c>lea</c>) and the last argument the method info read from a metadata slot (<c>mov r64, [rip+slot]</c>),
    /// neither register written again before the call; after it, the first straight-line row touching the cell
    /// reloads all 8 bytes of it into a register. The sequence (first setup row to the reload) must be straight
    /// line, keep rsp unchanged, and have no branch entering it.
    /// </summary>
    internal static Certificate? Match(IReadOnlyList<Instruction> code, ulong callAddress, int parameterCount)
    {
        if (parameterCount is < 0 or > 1)
            return null;
        var index = -1;
        for (var i = 0; i < code.Count; i++)
            if (code[i].IP == callAddress)
            {
                index = i;
                break;
            }
        if (index < 1 || code[index] is not { Mnemonic: Mnemonic.Call, Op0Kind: OpKind.NearBranch64 } call || !Plain(call))
            return null;

        var outputRegister = ArgumentRegisters[1 + parameterCount];
        var metadataRegister = ArgumentRegisters[2 + parameterCount];
        var factory = new InstructionInfoFactory();
        Instruction? output = null, metadata = null;
        var first = index;
        for (var i = index - 1; i >= 0 && (output is null || metadata is null); i--)
        {
            var row = code[i];
            if (!Plain(row) || row.IsInvalid || row.FlowControl != FlowControl.Next || row.NextIP != code[i + 1].IP)
                return null;
            var written = factory.GetInfo(row).GetUsedRegisters()
                .Where(used => Write(used.Access)).Select(used => used.Register.GetFullRegister()).ToHashSet();
            if (written.Contains(Register.RSP))
                return null;
            if (output is null && written.Contains(outputRegister))
            {
                if (row.Mnemonic != Mnemonic.Lea || row.Op0Register != outputRegister || row.Op1Kind != OpKind.Memory ||
                    row.MemoryBase != Register.RSP || row.MemoryIndex != Register.None)
                    return null;
                output = row;
                first = i;
            }
            if (metadata is null && written.Contains(metadataRegister))
            {
                if (row.Mnemonic != Mnemonic.Mov || row.Op0Register != metadataRegister || row.Op1Kind != OpKind.Memory ||
                    !row.IsIPRelativeMemoryOperand || row.MemorySize.GetSize() != 8)
                    return null;
                metadata = row;
                first = i;
            }
        }
        if (output is not { } lea || metadata is not { } load)
            return null;

        var offset = (long)lea.MemoryDisplacement64;
        Instruction? reload = null;
        for (var i = index + 1; i < code.Count && reload is null; i++)
        {
            var row = code[i];
            if (!Plain(row) || row.IsInvalid || row.FlowControl != FlowControl.Next || row.IP != code[i - 1].NextIP)
                return null;
            var info = factory.GetInfo(row);
            if (info.GetUsedRegisters().Any(used => Write(used.Access) && used.Register.GetFullRegister() == Register.RSP))
                return null;
            var touches = info.GetUsedMemory().Any(memory => memory.Base == Register.RSP && memory.Index == Register.None &&
                (long)memory.Displacement < offset + 8 && offset < (long)memory.Displacement + Math.Max(1, memory.MemorySize.GetSize()));
            if (!touches)
                continue;
            if (row.Mnemonic != Mnemonic.Mov || row.Op0Kind != OpKind.Register || row.Op0Register.GetSize() != 8 ||
                row.Op1Kind != OpKind.Memory || row.MemoryBase != Register.RSP || row.MemoryIndex != Register.None ||
                (long)row.MemoryDisplacement64 != offset || row.MemorySize.GetSize() != 8)
                return null;
            reload = row;
        }
        if (reload is not { } value)
            return null;

        var start = code[first].IP;
        var end = value.NextIP;
        if (code.Any(row => row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch or FlowControl.Call &&
                            row.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                            row.NearBranchTarget > start && row.NearBranchTarget < end))
            return null;
        return new Certificate(call.NearBranchTarget, load.IPRelativeMemoryAddress, load.IP, lea.IP, lea.MemoryBase, offset,
            value.IP, start, end);
    }
}
