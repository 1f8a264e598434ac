using AssetRipper.Primitives;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces memory operands that IlGenerator recognizes as runtime class metadata addresses
/// with their constant value after the shared ISIL has been resolved.
/// </summary>
public static class RuntimeClassMetadataFolding
{
    public static bool Run(MethodAnalysisContext method)
        => Run(method.ControlFlowGraph!, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit, method.AppContext.UnityVersion);

    public static bool Run(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit)
        => Run(graph, metadataVersion, is32Bit, null);

    /// <summary>
    /// Rewrites source operands in place and returns whether any operand was changed.
    /// </summary>
    public static bool Run(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit, UnityVersion? unityVersion)
    {
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            var firstSource = instruction.OpCode is OpCode.Call or OpCode.IndirectCall ? 2 : 1;
            for (var i = firstSource; i < instruction.Operands.Count; i++)
            {
                if (instruction.Operands[i] is not MemoryOperand operand)
                    continue;

                if (IlGenerator.TryGetRuntimeClassMetadataConstant(operand, graph, metadataVersion, is32Bit, unityVersion) is { } address)
                {
                    instruction.Operands[i] = address;
                    changed = true;
                }
            }
        }

        return changed;
    }
}
