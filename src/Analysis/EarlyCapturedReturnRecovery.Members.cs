using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class EarlyCapturedReturnRecovery
{
    /// <summary>
    /// Whether the frame address in <paramref name="register"/> reaches the call at <paramref name="end"/>
    /// unchanged: the native rows from <paramref name="start"/> run straight into the call, and none of
    /// them writes the register, the stack pointer or <paramref name="frameBase"/>. When
    /// <paramref name="knownMemory"/> is given, only the rows it names may write memory on the way.
    /// </summary>
    internal static bool NativeAddressPathSurvives(IReadOnlyList<Iced.Intel.Instruction> native, ulong start, ulong end, Register register,
        Register frameBase, ISet<ulong>? knownMemory)
    {
        var rows = native.GroupBy(row => row.IP).ToDictionary(group => group.Key, group => group.First());
        var factory = new InstructionInfoFactory();
        var cursor = start;
        for (var steps = 0; cursor != end; steps++)
        {
            if (steps > 256 || !rows.TryGetValue(cursor, out var row) || row.IsInvalid
                || row.FlowControl is not FlowControl.Next || row.SegmentPrefix != Register.None)
                return false;

            var info = factory.GetInfo(row);
            if (info.GetUsedRegisters().Any(used => Writes(used.Access)
                    && used.Register.GetFullRegister() is var full && (full == register.GetFullRegister() || full == Register.RSP || full == frameBase.GetFullRegister())))
                return false;
            if (knownMemory != null && !knownMemory.Contains(row.IP) && info.GetUsedMemory().Any(memory => Writes(memory.Access)))
                return false;
            cursor = row.NextIP;
        }

        return rows.ContainsKey(end);
    }

    /// <summary>
    /// Whether the register a sample's native definition writes still holds that value at the native
    /// store of <paramref name="store"/>: the rows between run straight on and none writes the register.
    /// </summary>
    private static bool SampleSurvives(ISILControlFlowGraph graph, Instruction? definition, Instruction store, IReadOnlyList<Iced.Intel.Instruction> native)
    {
        if (definition == null || graph.FindBlockByInstruction(definition) is null || graph.FindBlockByInstruction(store) is null)
            return false;

        var produced = native.Where(row => row.IP == definition.Address).ToArray();
        var stored = native.Where(row => row.IP == store.Address).ToArray();
        if (produced is not [{ Op0Kind: OpKind.Register } producer] || stored is not [{ } consumer] || consumer.IP <= producer.IP)
            return false;

        var register = producer.Op0Register.GetFullRegister();
        var factory = new InstructionInfoFactory();
        var cursor = producer.NextIP;
        foreach (var row in native.Where(row => row.IP > producer.IP && row.IP < consumer.IP).OrderBy(row => row.IP))
        {
            if (row.IP != cursor || row.IsInvalid || row.FlowControl is not FlowControl.Next)
                return false;
            if (factory.GetInfo(row).GetUsedRegisters().Any(used => Writes(used.Access) && used.Register.GetFullRegister() == register))
                return false;
            cursor = row.NextIP;
        }

        return cursor == consumer.IP;
    }

    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
