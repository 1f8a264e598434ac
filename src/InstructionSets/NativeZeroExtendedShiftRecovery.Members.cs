using Iced.Intel;

namespace Cpp2IL.Core.InstructionSets;

internal static partial class NativeZeroExtendedShiftRecovery
{
    /// <summary>
    /// How far back from the shift the producer is looked for.
    /// </summary>
    private const int Window = 8;

    /// <summary>
    /// Finds, for the 64-bit shift by a constant at <paramref name="index"/>, the instruction that
    /// last wrote the shifted register with a 32-bit move (which clears the upper half), in the
    /// straight line before the shift with no entry between them. Any other write of that register
    /// in between, any transfer, or any entry ends the search.
    /// </summary>
    internal static bool TryWindow(IReadOnlyList<Instruction> body, int index, ISet<ulong> entries, out int producer)
    {
        producer = -1;
        if (index <= 0 || index >= body.Count)
            return false;

        var shift = body[index];
        if (shift.Mnemonic is not (Mnemonic.Shl or Mnemonic.Shr) || shift.Op0Kind != OpKind.Register || !shift.Op0Register.IsGPR64() ||
            shift.Op1Kind != OpKind.Immediate8 || entries.Contains(shift.IP))
            return false;

        var register = shift.Op0Register;
        var information = new InstructionInfoFactory();
        for (var candidate = index - 1; candidate >= 0 && candidate >= index - Window; candidate--)
        {
            var row = body[candidate];
            if (row.IsInvalid || row.FlowControl != FlowControl.Next)
                return false;

            var writes = information.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == register &&
                used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite);
            if (writes)
            {
                if (row.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movzx) || row.Op0Kind != OpKind.Register || !row.Op0Register.IsGPR32() ||
                    row.Op0Register.GetFullRegister() != register)
                    return false;
                producer = candidate;
                return true;
            }

            if (entries.Contains(row.IP))
                return false;
        }

        return false;
    }
}
