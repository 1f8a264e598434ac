using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static class NativeTransformProof
{
    /// <summary>
    /// The direct control transfers of <paramref name="instruction"/>, keyed by its address: the target of a direct
    /// jump or conditional branch, or the case targets a switch table gives an indirect jump. Empty for anything else.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, IReadOnlyList<ulong>> DirectJumpTargets(Instruction instruction, IReadOnlyDictionary<ulong, IReadOnlyList<ulong>>? switchTables)
    {
        var result = new Dictionary<ulong, IReadOnlyList<ulong>>();

        if (instruction.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch &&
            instruction.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64)
            result[instruction.IP] = [instruction.NearBranchTarget];
        else if (instruction.FlowControl == FlowControl.IndirectBranch && switchTables != null &&
                 switchTables.TryGetValue(instruction.IP, out var cases))
            result[instruction.IP] = cases;

        return result;
    }
}
