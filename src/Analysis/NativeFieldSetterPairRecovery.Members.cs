using System.Linq;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeFieldSetterPairRecovery
{
    /// <summary>
    /// Where the value of <paramref name="register"/> before row <paramref name="before"/> comes from, walking
    /// back over straight-line rows: <see cref="Entry"/> when nothing in the body wrote it (the incoming
    /// register, through copies), <see cref="Load"/> when a load from <c>[base + offset]</c> wrote it,
    /// null for anything else, a call clobbering it, or control flow on the way.
    /// </summary>
    private static object? Trace(Iced.Intel.Instruction[] native, int before, Iced.Intel.Register register, int depth, bool acrossCalls)
    {
        if (depth > 8)
            return null;

        var full = register.GetFullRegister();
        var factory = new InstructionInfoFactory();
        for (var i = before - 1; i >= 0; i--)
        {
            var row = native[i];
            if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                if (!acrossCalls || full is Iced.Intel.Register.RAX or Iced.Intel.Register.RCX or Iced.Intel.Register.RDX
                        or Iced.Intel.Register.R8 or Iced.Intel.Register.R9 or Iced.Intel.Register.R10 or Iced.Intel.Register.R11)
                    return null;
                continue;
            }
            if (row.FlowControl != FlowControl.Next || !Clean(row))
                return null;
            if (!factory.GetInfo(row).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                                     && used.Register.GetFullRegister() == full))
                continue;

            if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register && row.Op0Register.GetSize() == 8)
                return Trace(native, i, row.Op1Register, depth + 1, acrossCalls);
            if (row.Mnemonic is Mnemonic.Mov or Mnemonic.Movzx or Mnemonic.Movsx && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Memory
                && row.MemoryIndex == Iced.Intel.Register.None && !row.IsIPRelativeMemoryOperand)
                return new Load(row.MemoryBase, (long)row.MemoryDisplacement64, row.NextIP);
            return null;
        }

        return new Entry(full);
    }

    /// <summary>
    /// Whether the object the native pair stores into is the receiver local: the store's base register
    /// still holds the incoming register the receiver names, and no row redefines the receiver.
    /// </summary>
    private static bool ReceiverMatches(LocalVariable receiver, Instruction[] allRows, Iced.Intel.Instruction[] native, int pair)
        => (receiver.IsThis || receiver.ParameterIndex >= 0)
           && Trace(native, pair, native[pair].MemoryBase, 0, false) is Entry entry
           && receiver.Register.Name == Utils.X86Utils.GetRegisterName(entry.Register)
           && !allRows.Any(row => ReferenceEquals(row.Destination, receiver));
}
