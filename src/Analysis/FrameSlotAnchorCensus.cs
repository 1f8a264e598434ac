/*
 * Builds a tab-separated report with one row per untyped stack-slot local of each recorded method.
 * Each row says whether the slot is also read as a value, and lists every memory access made
 * through an address displaced from the slot, with the anchor that FrameSlotAddressTyping's census
 * hooks find for the access's other operand. Record adds rows to a concurrent bag. Write sorts
 * those rows and writes them to the path taken from the environment variable. While that variable
 * is unset, both methods return at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Dev-only corpus census for why each untyped frame slot is address-only, and which anchors reach
/// it. CPP2IL_SLOT_ANCHOR_CENSUS=path writes one row per (method,slot).
/// </summary>
public static class FrameSlotAnchorCensus
{
    /// <summary>
    /// This is read once, when the type initializes, so changing the variable later has no effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_SLOT_ANCHOR_CENSUS");
    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method)
    {
        if (OutputPath is null || method.ControlFlowGraph is not { } graph)
            return;

        var assembly = method.DeclaringType?.DeclaringAssembly?.Name ?? "-";
        var methodName = method.DeclaringType?.Name + "::" + method.Name;

        foreach (var slot in method.Locals)
        {
            if (slot.Type != null || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset))
                continue;
            var directlyRead = FrameSlotAddressTyping.CensusIsReadDirectly(graph, slot);
            var displacements = FrameSlotAddressTyping.CensusDisplacements(graph);

            // Every (offset, size, anchor) use, not just whether one exists.
            var tuples = 0;
            var uses = new List<string>();
            var floats = 0;
            foreach (var instruction in graph.Instructions)
            {
                for (var index = 0; index < instruction.Operands.Count; index++)
                {
                    // This is the same filter TypeOf applies: only unindexed memory accesses whose
                    // base local is displaced from this slot count as uses.
                    if (instruction.Operands[index] is not MemoryOperand { Index: null } memory
                        || memory.Base is not LocalVariable pointer
                        || !displacements.TryGetValue(pointer, out var located)
                        || !ReferenceEquals(located.Root, slot))
                        continue;

                    tuples++;
                    var at = located.At + memory.Addend;
                    // For a store the access is operand 0 and the value is operand 1, and for a
                    // load it is the other way round. An access with no second operand gets null,
                    // which never anchors.
                    var other = index == 0 ? instruction.Operands.Count > 1 ? instruction.Operands[1] : null : instruction.Operands[0];
                    var anchor = FrameSlotAddressTyping.CensusAnchor(other, displacements);
                    // These are the uses TypeOf skips without deciding anything.
                    if (anchor == null)
                        floats++;
                    uses.Add(anchor == null
                        ? $"{instruction.OpCode}:{(index == 0 ? "st" : "ld")}:{at}:{memory.ValueSize}:-:-:{Describe(other)}:{Text(memory)}:{Text(other)}"
                        : $"{instruction.OpCode}:{(index == 0 ? "st" : "ld")}:{at}:{memory.ValueSize}:{anchor.Value.At}:{anchor.Value.At - at}:{anchor.Value.Type.FullName}:{Text(memory)}:{Text(other)}");
                }
            }

            Rows.Add(string.Join('\t',
                assembly,
                methodName,
                slot.Name,
                offset,
                directlyRead ? "direct" : "addressonly",
                tuples,
                uses.Count,
                floats,
                string.Join('|', uses)));
        }
    }

    /// <summary>The operand as text, with the report's separators replaced.</summary>
    private static string Text(object? operand) => (operand?.ToString() ?? "null").Replace('\t', ' ').Replace('|', '!').Replace(':', ';');

    /// <summary>
    /// The shape an operand takes where an anchor is expected, for uses that found none.
    /// </summary>
    private static string Describe(object? operand) => operand switch
    {
        null => "none",
        LocalVariable { Type: null } local => "untypedlocal:" + local.Name,
        LocalVariable local => "local:" + local.Type!.FullName,
        MemoryOperand { Base: LocalVariable { Type: null } } => "deref-untyped",
        MemoryOperand memory => "mem:" + (memory.Base?.GetType().Name ?? "const"),
        AddressOfOperand address => "addrof:" + (address.Value?.GetType().Name ?? "null"),
        FieldReference => "field-untypedowner",
        _ => operand.GetType().Name,
    };

    public static void Write()
    {
        if (OutputPath is null)
            return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("assembly\tmethod\tlocal\toffset\tkind\tbiases\tpairs\tuntypedOthers\tdetail");
        // An ordinal sort makes the file independent of the order in which concurrent Record calls
        // added rows.
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
