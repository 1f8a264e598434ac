/*
 * Collects diagnostic rows about interface-offset scans and class-pointer reads in analysed
 * methods, and only when the CPP2IL_IFACESCAN environment variable names an output path. Record
 * runs once per method and may be called from many threads. It first logs every read at a known
 * Il2CppClass offset. It then finds interface scans and walks forward from each scan's results
 * through the locals that read them, summarising where those values end up. Rows build up in two
 * static bags that live for the whole process. Flush should run after every Record call; it sorts
 * each bag and writes the main table plus a ".classreads" sibling file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Measures where an interface scan's virtual calls come from on a real build.
///
/// Enabled by setting <c>CPP2IL_IFACESCAN</c> to an output path. Analysis runs concurrently,
/// so rows are gathered in a thread-safe bag and written once at the end rather than streamed.
/// </summary>
public static class InterfaceScanCensus
{
    /// <summary>
    /// Read once when the type initialises; a null value turns both Record and Flush into no-ops.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_IFACESCAN");
    private static readonly ConcurrentBag<string> Rows = new();
    /// <summary>
    /// Ordinal sorting in Flush makes the output deterministic, even though concurrent adds reach
    /// these bags in any order.
    /// </summary>
    private static readonly ConcurrentBag<string> Surviving = new();

    public static bool Enabled => OutputPath is not null;

    public static void Record(MethodAnalysisContext method)
    {
        if (OutputPath is null || method.ControlFlowGraph is not { } graph)
            return;

        // Class reads are recorded before the offset lookups, so they are still collected when
        // this metadata version has no interface-offset layout.
        RecordSurvivingClassReads(method, graph);

        var appContext = method.AppContext;
        // If either the interface count offset or the offsets-array offset is unknown for this
        // metadata version and bitness, no scans are searched for.
        if (Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(appContext.MetadataVersion, appContext.Binary.is32Bit) is not { } countOffset)
            return;
        if (Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(appContext.MetadataVersion, appContext.Binary.is32Bit) is not { } arrayOffset)
            return;

        var instructions = graph.Instructions.ToList();
        var scans = InterfaceOffsetScan.Find(instructions, countOffset, arrayOffset);
        if (scans.Count is 0)
            return;

        // Maps each local to every instruction that reads it; the one-liner reuses an existing
        // list or creates and stores a new one.
        var readBy = new Dictionary<LocalVariable, List<Instruction>>();
        foreach (var instruction in instructions)
            foreach (var local in InterfaceOffsetScan.ReadLocals(instruction))
                (readBy.TryGetValue(local, out var list) ? list : readBy[local] = new()).Add(instruction);

        // Counted over the whole method, so each scan row for this method repeats the same value.
        var indirectCalls = instructions.Count(i => i.OpCode == OpCode.IndirectCall);

        foreach (var scan in scans)
        {
            // Forward slice over the def-use graph seeded at the scan's products; calls end the walk.
            var region = new HashSet<Instruction>(scan.All);
            // Because region is pre-filled with the scan's own instructions, region.Add returns
            // false for them and the walk never re-enters the scan.
            var frontier = new Queue<Instruction>(scan.Products);
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                // Calls still join the region as consumers, but their results are not followed.
                if (IsAnyCall(current))
                    continue;

                // Only local destinations carry the value on; stores to memory or fields end their
                // branch of the walk.
                if (current.Destination is LocalVariable destination
                    && readBy.TryGetValue(destination, out var readers))
                {
                    foreach (var reader in readers)
                        if (region.Add(reader))
                            frontier.Enqueue(reader);
                }
            }

            // A terminal is a region instruction outside the scan that is a call, or whose result
            // has no reader. Identical descriptions are merged with a count, so three managed
            // calls become "managed-call*3".
            var terminals = region
                .Where(i => !scan.All.Contains(i))
                .Where(i => IsAnyCall(i) || i.Destination is not LocalVariable local || !readBy.TryGetValue(local, out var localReaders) || localReaders.Count == 0)
                .Select(Describe)
                .GroupBy(t => t)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Count() is 1 ? g.Key : $"{g.Key}*{g.Count()}");

            // Column order matches the header written in Flush; missing names become "-" and an
            // empty terminal list becomes "none".
            Rows.Add(string.Join('\t',
                method.DeclaringType?.DeclaringAssembly?.Name ?? "-",
                method.DeclaringType?.Name ?? "-",
                method.Name,
                scan.InterfaceType?.Name ?? "-",
                scan.Slot?.ToString() ?? "-",
                scan.OffsetRead == null ? "no-offset-read" : "offset-read",
                region.Count.ToString(),
                indirectCalls.ToString(),
                $"{(string.Join(',', terminals) is { Length: 0 } ? "none" : string.Join(',', terminals))}"));
        }
    }

    /// <summary>
    /// Records every memory read at a known Il2CppClass offset that identifies a class pointer,
    /// together with the assembly and method it occurs in.
    /// </summary>
    private static void RecordSurvivingClassReads(MethodAnalysisContext method, ISILControlFlowGraph graph)
    {
        var metadataVersion = method.AppContext.MetadataVersion;
        var is32Bit = method.AppContext.Binary.is32Bit;

        // Only non-zero addends below 512 on a based memory operand are checked, which keeps the
        // uint casts non-negative. A read is recorded only when the offset both has a name and
        // identifies a class pointer.
        foreach (var instruction in graph.Instructions)
            foreach (var operand in instruction.Operands)
                if (operand is MemoryOperand { Base: not null } memory
                    && memory.Addend is > 0 and < 512
                    && Il2CppClassUsefulOffsets.GetOffsetName((uint)memory.Addend, metadataVersion, is32Bit) is { } name
                    && Il2CppClassUsefulOffsets.IdentifiesClassPointer((uint)memory.Addend, metadataVersion, is32Bit))
                    Surviving.Add(name + "\t"
                                  + (method.DeclaringType?.DeclaringAssembly?.Name ?? "-") + "\t"
                                  + (method.DeclaringType?.Name ?? "-") + "::" + method.Name);
    }

    private static bool IsAnyCall(Instruction instruction) => instruction.IsCall || instruction.OpCode == OpCode.IndirectCall;

    /// <summary>A short description of where a consumer of an interface reference ends.</summary>
    private static string Describe(Instruction instruction) => instruction.OpCode switch
    {
        OpCode.IndirectCall => "indirect-call",
        OpCode.Call or OpCode.CallVoid => instruction.Operands.Count > 0 && instruction.Operands[0] is MethodAnalysisContext ? "managed-call" : "native-call",
        OpCode.Move when instruction.Destination is MemoryOperand => "store-memory",
        OpCode.Move when instruction.Destination is FieldReference => "store-field",
        OpCode.Move => "move-dead",
        OpCode.ConditionalJump => "branch",
        OpCode.Return => "return",
        _ => instruction.OpCode.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Writing replaces any existing file at OutputPath. Both bags are sorted ordinally first, so
    /// repeated runs over the same build give identical files.
    /// </summary>
    public static void Flush()
    {
        if (OutputPath is null)
            return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("assembly\ttype\tmethod\tinterface\tslot\toffsetRead\tregion\tindirectCalls\tterminals");
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);

        using var classReads = new StreamWriter(OutputPath + ".classreads");
        classReads.WriteLine("field\tassembly\tmethod");
        foreach (var row in Surviving.OrderBy(r => r, StringComparer.Ordinal))
            classReads.WriteLine(row);
    }
}
