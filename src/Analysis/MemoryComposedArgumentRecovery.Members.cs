using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using OpCode = Cpp2IL.Core.ISIL.OpCode;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class MemoryComposedArgumentRecovery
{
    private static readonly Iced.Intel.Register[] ArgumentRegisters = [Iced.Intel.Register.RCX, Iced.Intel.Register.RDX, Iced.Intel.Register.R8, Iced.Intel.Register.R9];

    /// <summary>
    /// Whether the native code hands the input's frame address to the call: the address row is a
    /// <c>lea</c> of the frame slot into the argument register of the input's position, that register
    /// survives unchanged to the call, and each composing store writes its bytes of that slot.
    /// </summary>
    private static bool Transport(Dictionary<ulong, Iced.Intel.Instruction> native, Input input, IReadOnlyList<(Instruction Store, int Source, int Width)> stores)
    {
        var argument = input.Position - (input.Call.OpCode == OpCode.Call ? 2 : 1);
        if (argument is < 0 or >= 4 || !native.TryGetValue(input.Address.Address, out var lea) || !native.ContainsKey(input.Call.Address)
            || lea.Code != Code.Lea_r64_m || lea.MemoryIndex != Iced.Intel.Register.None || lea.MemoryBase is not (Iced.Intel.Register.RSP or Iced.Intel.Register.RBP)
            || lea.Op0Register != ArgumentRegisters[argument])
            return false;

        var slot = (long)lea.MemoryDisplacement64;
        foreach (var (store, source, width) in stores)
        {
            if (!native.TryGetValue(store.Address, out var write) || write.Op0Kind != OpKind.Memory || write.MemoryBase != lea.MemoryBase
                || write.MemoryIndex != Iced.Intel.Register.None || (long)write.MemoryDisplacement64 != slot + source || write.MemorySize.GetSize() != width)
                return false;
        }

        var known = stores.Select(store => store.Store.Address).ToHashSet();
        var rows = native.Values.OrderBy(row => row.IP).ToList();
        return EarlyCapturedReturnRecovery.NativeAddressPathSurvives(rows, lea.NextIP, input.Call.Address, lea.Op0Register, lea.MemoryBase, known);
    }
}
