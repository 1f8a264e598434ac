/*
 * Counts how many instructions write each register, directly or through a field reference, and
 * which registers have their address taken. It then scans every two-operand move whose source is a
 * stack_ register at version -1 that has a known, non-Object type and no producer. Such a move
 * becomes a Nop when its destination is an incoming argument, is address-taken, or has two or more
 * producers. The destination's count then drops by one, so later moves into it see the reduced
 * count. The survey must come first because both the source and destination checks read its
 * counts.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Turns into no-ops the moves that copy a typed, never-produced stack-slot entry value into a register
/// that is an argument, has its address taken, or is produced more than once.
/// </summary>
public static class UnproducedCopyElimination
{
    /// <summary>
    /// Returns false when the method has no control-flow graph; otherwise the application's
    /// System.Object type is passed so a slot typed only as object does not count as explained.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;

        return graph is not null && Run(graph, method.AppContext.SystemTypes.SystemObjectType);
    }

    internal static bool Run(ISILControlFlowGraph graph, TypeAnalysisContext objectType)
    {
        var (producers, addressed) = SurveyProducers(graph);
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
                continue;

            if (instruction.Operands[0] is not LocalVariable destination
                || instruction.Operands[1] is not LocalVariable source
                || !IsFrameEntryValue(source)
                || !IsExplained(source, objectType)
                || IsProduced(source, producers, addressed)
                || destination.Register.Name == source.Register.Name)
                continue;

            // The count includes this move itself. Example: a destination written by three
            // instructions has count 3, which is at least 2, so the move is dropped. A destination
            // with a single producer, count 1, keeps its move unless it is an argument or
            // address-taken.
            var copyInsertsDefault = IsIncomingArgument(destination)
                || addressed.Contains(destination.Register)
                || producers.GetValueOrDefault(destination.Register) >= 2;

            if (!copyInsertsDefault)
                continue;

            // Example: a register at count 2 drops to 1 here, so a second qualifying move into it
            // is kept unless the register is an argument or address-taken.
            producers[destination.Register] = producers.GetValueOrDefault(destination.Register) - 1;
            instruction.OpCode = OpCode.Nop;
            instruction.Operands = [];
            changed = true;
        }

        return changed;
    }

    internal static bool IsProduced(LocalVariable local, Dictionary<Register, int> producers, HashSet<Register> addressed)
    {
        return IsIncomingArgument(local)
            || addressed.Contains(local.Register)
            || producers.GetValueOrDefault(local.Register) > 0;
    }

    private static bool IsIncomingArgument(LocalVariable local)
    {
        return local.ParameterIndex >= 0 || local.IsThis || local.IsMethodInfo;
    }

    private static bool IsExplained(LocalVariable local, TypeAnalysisContext objectType)
    {
        return local.Type is not null
            && !ReferenceEquals(local.Type, objectType);
    }

    private static bool IsFrameEntryValue(LocalVariable local)
    {
        return local.Register.Version == -1 && IsFrameSlot(local);
    }

    private static bool IsFrameSlot(LocalVariable local)
    {
        return local.Register.Name.StartsWith("stack_", StringComparison.Ordinal);
    }

    internal static (Dictionary<Register, int> Producers, HashSet<Register> Addressed) SurveyProducers(ISILControlFlowGraph graph)
    {
        var producers = new Dictionary<Register, int>();
        var addressed = new HashSet<Register>();

        foreach (var instruction in graph.Instructions)
        {
            // A write through a field reference counts as producing the base local's register, so
            // that register never looks unproduced.
            if (instruction.Destination is LocalVariable assignedDirectly)
                producers[assignedDirectly.Register] = producers.GetValueOrDefault(assignedDirectly.Register) + 1;
            else if (instruction.Destination is FieldReference { Local: { } assignedField })
                producers[assignedField.Register] = producers.GetValueOrDefault(assignedField.Register) + 1;

            foreach (var operand in instruction.Operands)
            {
                // Any address-of operand marks the register as address-taken, whatever else writes
                // it.
                if (operand is AddressOfOperand { Value: LocalVariable local })
                    addressed.Add(local.Register);
            }
        }

        return (producers, addressed);
    }
}
