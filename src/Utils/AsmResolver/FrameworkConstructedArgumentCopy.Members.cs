/*
 * Decides, from a decoded x86-64 instruction list, whether a stack range is all zero just before a
 * call. Zeroed walks backward through straight-line rows and records, for each byte of the range,
 * the latest store that covers it. StoresZero judges each such store by its immediate operand, or
 * by tracing its source register back to a self-xor. Writes supplies the register-write test used
 * in that trace.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class FrameworkConstructedArgumentCopy
{
    /// <summary>Whether the native row writes any part of <paramref name="register"/>.</summary>
    private static bool Writes(Instruction n, Register register)
        => new InstructionInfoFactory().GetInfo(n).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                                           && used.Register.GetFullRegister() == register.GetFullRegister());

    /// <summary>
    /// Whether the straight run of rows before the call at <paramref name="start"/> leaves the
    /// <paramref name="extent"/> bytes at <c>[frame + offset]</c> all zero: walking back, the latest store
    /// to each byte stores a zero immediate, or a register zeroed by <c>xor</c>/<c>xorps</c>/<c>pxor</c>.
    /// </summary>
    private static bool Zeroed(IReadOnlyList<Instruction> rows, int start, Register frame, long offset, int extent)
    {
        // Maps each byte offset to whether its latest store wrote zero; because the walk runs from
        // newest to oldest, TryAdd keeps the first entry seen.
        var decided = new Dictionary<long, bool>();
        var factory = new InstructionInfoFactory();
        // Stops once every byte of the range is decided; reaching the start with bytes still
        // undecided leaves the count short.
        for (var i = start - 1; i >= 0 && decided.Count < extent; i--)
        {
            var row = rows[i];
            // A branch, call or return, or a gap between addresses, means earlier rows may not run
            // straight into the call.
            if (row.FlowControl != FlowControl.Next || row.NextIP != rows[i + 1].IP && i + 1 < rows.Count)
                return false;
            foreach (var memory in factory.GetInfo(row).GetUsedMemory())
            {
                if (memory.Access is not (OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    continue;
                if (memory.Base != frame || memory.Index != Register.None)
                {
                    // Stores based on RSP or RBP that are not the plain frame+displacement form
                    // are passed over; a write through any other base gives up.
                    if (memory.Base is Register.RSP or Register.RBP)
                        continue;
                    return false;
                }

                var zero = StoresZero(rows, i);
                var size = memory.MemorySize.GetSize();
                // Example: an 8-byte store at displacement 0x20, with offset 0x24 and extent 4,
                // decides bytes 0x24 to 0x27.
                for (var b = (long)memory.Displacement; b < (long)memory.Displacement + size; b++)
                    if (b >= offset && b < offset + extent)
                        decided.TryAdd(b, zero);
            }
        }

        // Every byte must have been decided, and each by a zero store.
        return decided.Count == extent && decided.Values.All(zero => zero);
    }

    private static bool StoresZero(IReadOnlyList<Instruction> rows, int index)
    {
        var store = rows[index];
        // A zero immediate counts in any encoding; GetImmediate yields the value as extended to
        // the operand size.
        if (store.Op1Kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64)
            return store.GetImmediate(1) == 0;
        if (store.Op1Kind != OpKind.Register)
            return false;

        var source = store.Op1Register;
        // Looks for the nearest earlier row that writes any part of the source register.
        for (var i = index - 1; i >= 0; i--)
        {
            var row = rows[i];
            if (row.FlowControl != FlowControl.Next)
                return false;
            if (!Writes(row, source))
                continue;
            // Only a self-xor of the same full register counts: xor eax,eax before mov
            // [rsp+20h],rax passes.
            return row.Mnemonic is Mnemonic.Xor or Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor or Mnemonic.Vxorps or Mnemonic.Vpxor
                   && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register && row.Op0Register == row.Op1Register
                   && row.Op0Register.GetFullRegister() == source.GetFullRegister();
        }

        // No writer was found, so the register's entry value is unknown.
        return false;
    }
}
