/*
 * Decides whether one ISIL instruction can be accepted as not clobbering memory. A call to either
 * boxing helper with the expected operand shape passes. Otherwise the destination must be a memory
 * slot off a local with no index. That base is traced back through singly defined moves until it
 * reaches an SzArrayNew call, and the slot must then fit inside that allocation's byte length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// Proof that a straight-line native instruction cannot clobber memory: boxing helper calls are accepted,
/// and so are stores that stay inside an array allocation reached through uniquely defined moves.
/// Aliases carrying a conversion fail closed.
internal static class HandlerNativeMemoryProof
{
    internal static Func<Instruction, bool> ForUnchangedGraph(ISILControlFlowGraph graph,
        IReadOnlyDictionary<string, ulong>? knownHelpers = null, Func<Instruction, long?>? allocationByteLength = null)
    {
        // Built on the first store check and reused by every call of the returned delegate, so
        // later edits to the graph are not seen.
        IReadOnlyDictionary<LocalVariable, Instruction>? definitions = null;
        return instruction => IsNonClobber(graph, instruction, knownHelpers, allocationByteLength,
            () => definitions ??= UniqueDefinitions(graph));
    }

    internal static bool IsNonClobber(ISILControlFlowGraph graph, Instruction instruction,
        IReadOnlyDictionary<string, ulong>? knownHelpers = null, Func<Instruction, long?>? allocationByteLength = null) =>
        IsNonClobber(graph, instruction, knownHelpers, allocationByteLength, null);

    private static bool IsNonClobber(ISILControlFlowGraph graph, Instruction instruction,
        IReadOnlyDictionary<string, ulong>? knownHelpers, Func<Instruction, long?>? allocationByteLength,
        Func<IReadOnlyDictionary<LocalVariable, Instruction>>? getDefinitions)
    {
        // A name string matches directly, while a nonzero address matches only when knownHelpers
        // maps that helper name to the same address.
        bool IsHelper(object? target, string name) => target switch
        {
            string text => text == name,
            ulong address when address != 0 => knownHelpers?.GetValueOrDefault(name) == address,
            _ => false,
        };

        if (instruction?.OpCode == OpCode.Call
            && instruction.Operands is { Count: 4 }
            && instruction.Operands[1] is LocalVariable
            && instruction.Operands[2] is LocalVariable
            && instruction.Operands[3] is LocalVariable or AddressOfOperand
            && (IsHelper(instruction.Operands[0], "il2cpp_value_box")
                || IsHelper(instruction.Operands[0], "il2cpp_vm_object_box")))
            return true;

        // Only base plus a non-negative addend is accepted, so the write covers bytes Addend up to
        // Addend plus ValueSize.
        if (instruction.Destination is not MemoryOperand { Base: LocalVariable baseRoot, Index: null } slot
            || slot.Scale != 0 || slot.Addend < 0 || slot.ValueSize <= 0)
            return false;

        var definitions = getDefinitions?.Invoke() ?? UniqueDefinitions(graph);
        var seen = new HashSet<LocalVariable>();
        // The seen set stops move cycles, and a local with zero or several definitions ends the
        // walk as false.
        while (seen.Add(baseRoot) && definitions.TryGetValue(baseRoot, out var source))
        {
            if (source?.OpCode == OpCode.Call && source.Operands is { Count: 4 } && IsHelper(source.Operands[0], "SzArrayNew"))
            {
                var length = allocationByteLength?.Invoke(source);
                // With length 16, addend 8 and size 8 passes, but addend 12 and size 8 fails since
                // 8 exceeds 4.
                return length is > 0 && slot.Addend <= length.Value && slot.ValueSize <= length.Value - slot.Addend;
            }

            if (source?.OpCode != OpCode.Move
                || source.Operands is not { Count: 2 }
                || source.Operands[1] is not LocalVariable next
                || source.CarriesASpellableConversion)
                return false;
            baseRoot = next;
        }
        return false;
    }

    /// <summary>
    /// Locals written more than once are dropped, so their stores cannot be traced.
    /// </summary>
    private static IReadOnlyDictionary<LocalVariable, Instruction> UniqueDefinitions(ISILControlFlowGraph graph) =>
        graph.Instructions.Where(i => i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
}
