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
///     Classifies every move that <see cref="CopyCoalescing"/> scans, and records whether copy coalescing may merge
///     its operands. If it may not, it records why. This replays the coalescer's decision without rewriting anything.
/// </summary>
public static class CopyRefusalCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_COPY_CENSUS");

    private static readonly ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    public static void Record(ISILControlFlowGraph cfg, MethodAnalysisContext method)
    {
        var (instructions, ineligible, index, defs) = CopyCoalescing.Scan(cfg);
        if (instructions == null) return;

        var parameters = new HashSet<LocalVariable>(method.ParameterLocals);

        //Locals the coalescer will not touch at all: the structurally ineligible ones plus the parameters.
        var structural = new HashSet<LocalVariable>(ineligible);
        structural.UnionWith(parameters);

        var liveness = new CopyCoalescing.BlockLiveness(cfg.Blocks, index);

        var liveIntoEntry = liveness.LiveIntoEntry(cfg.EntryBlock);

        var entryLive = new HashSet<LocalVariable>();
        foreach (var (local, bit) in index)
            if ((liveIntoEntry[bit >> 6] & (1UL << (bit & 63))) != 0)
                entryLive.Add(local);

        var reasons = Structural(cfg);

        foreach (var instruction in instructions)
        {
            if (instruction.Operands[0] is not LocalVariable dest || instruction.Operands[1] is not LocalVariable source)
                continue;

            Rows.Add(string.Join('\t',
                Classify(dest, source, parameters, entryLive, structural, reasons, defs, liveness, index),
                defs.TryGetValue(dest, out var destDefs) ? Math.Min(destDefs.Count, 9).ToString() : "0",
                defs.TryGetValue(source, out var sourceDefs) ? Math.Min(sourceDefs.Count, 9).ToString() : "0",
                Slot(dest) + ">" + Slot(source),
                method.DeclaringType?.Name ?? "-",
                method.Name,
                dest.Name,
                source.Name));
        }
    }

    /// <summary>Returns the first reason that decides the pair, checked in the order the coalescer checks them.
    /// A pair that fails on several grounds is counted under whichever comes first.</summary>
    private static string Classify(
        LocalVariable dest,
        LocalVariable source,
        HashSet<LocalVariable> parameters,
        HashSet<LocalVariable> entryLive,
        HashSet<LocalVariable> ineligible,
        Dictionary<LocalVariable, string> structural,
        Dictionary<LocalVariable, List<(Instruction, Block)>> defs,
        CopyCoalescing.BlockLiveness liveness,
        Dictionary<LocalVariable, int> index)
    {
        if (ReferenceEquals(dest, source))
            return "self-move";
        if (parameters.Contains(dest))
            return "parameter|dest";
        if (parameters.Contains(source))
            return "parameter|src";

        var shape = Shape(dest, "dest") ?? Shape(source, "src");
        if (shape != null)
            return shape;

        if (ineligible.Contains(dest))
            return "structural|dest|" + structural.GetValueOrDefault(dest, "other");
        if (ineligible.Contains(source))
            return "structural|src|" + structural.GetValueOrDefault(source, "other");

        if (!Equals(dest.Type, source.Type))
        {
            if (dest.Type == null || source.Type == null)
                return "type-differs|" + (dest.Type == null ? "dest-untyped" : "src-untyped");

            if (SafeName(dest.Type) != SafeName(source.Type))
                return "type-differs|real";

            return "type-differs|same-name|" + Flavour(dest.Type);
        }

        if (entryLive.Contains(dest))
            return "live-into-entry|dest";
        if (entryLive.Contains(source))
            return "live-into-entry|src";

        if (!defs.ContainsKey(source))
            return "source-undefined";

        var sourceDefs = defs[source];
        var destDefs = defs[dest];
        var destBit = index[dest];
        var sourceBit = index[source];

        foreach (var (instruction, block) in sourceDefs)
            if (!IsCopyBetween(instruction, source, dest) && liveness.IsLiveAfter(instruction, block, destBit))
                return "interferes|srcdef|" + Kind(instruction, dest);

        foreach (var (instruction, block) in destDefs)
            if (!IsCopyBetween(instruction, dest, source) && liveness.IsLiveAfter(instruction, block, sourceBit))
                return "interferes|destdef|" + Kind(instruction, source);

        return "not-refused";
    }

    private static string SafeName(TypeAnalysisContext type)
    {
        //Reading the full name may throw for some types, and the census must not fail the analysis because of it.
        try
        {
            return type.FullName ?? "?";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>The kind of type context. It is used when two types differ but share a name.</summary>
    private static string Flavour(TypeAnalysisContext type)
    {
        return type.GetType().Name.Replace("TypeAnalysisContext", "");
    }

    /// <summary>The kind of register behind a local, plus whether it carries a version.</summary>
    private static string Slot(LocalVariable local)
    {
        var name = local.Register.Name;

        return (string.IsNullOrEmpty(name) ? "none"
            : name.StartsWith("stack", StringComparison.OrdinalIgnoreCase) ? "stack"
            : name.StartsWith("arg", StringComparison.OrdinalIgnoreCase) ? "arg"
            : name.StartsWith("reg", StringComparison.OrdinalIgnoreCase) ? "reg"
            : name.Length <= 5 ? "cpu"
            : "synth") + (local.Register.Version == -1 ? "@-" : "@v");
    }

    /// <summary>The structural reason for each local. The first reason found, in instruction order, wins.</summary>
    private static Dictionary<LocalVariable, string> Structural(ISILControlFlowGraph cfg)
    {
        var reasons = new Dictionary<LocalVariable, string>();
        void Add(LocalVariable local, string reason) => reasons.TryAdd(local, reason);

        void Scan(object? operand)
        {
            switch (operand)
            {
                case AddressOfOperand { Value: LocalVariable local }:
                    Add(local, "addr-taken");
                    break;
                case MemoryOperand memory:
                    if (memory.Base is LocalVariable baseLocal)
                        Add(baseLocal, "mem-base");
                    else
                        Scan(memory.Base);

                    if (memory.Index is LocalVariable indexLocal)
                        Add(indexLocal, "mem-index");
                    else
                        Scan(memory.Index);

                    break;
            }
        }

        foreach (var block in cfg.Blocks)
            foreach (var instruction in block.Instructions)
            {
                foreach (var operand in instruction.Operands)
                    Scan(operand);

                if (instruction.OpCode == OpCode.IndirectCall && instruction.Operands.Count > 0 && instruction.Operands[0] is LocalVariable callee)
                    Add(callee, "indirect-call");
            }

        return reasons;
    }

    private static string? Shape(LocalVariable local, string side)
    {
        if (local.IsThis)
            return side + "|this";
        if (local.IsReturn)
            return side + "|return";
        if (local.IsMethodInfo)
            return side + "|methodinfo";
        if (local.Register.Version == -1)
            return side + "|no-version";

        return null;
    }

    /// <summary>Describes the instruction that defines a local. For anything but a move, this is the opcode.
    /// For a move, it is the kind of value that was moved in.</summary>
    private static string Kind(Instruction definition, LocalVariable other)
    {
        if (definition.OpCode is not OpCode.Move)
            return definition.OpCode.ToString();

        if (definition.Operands.Count < 2)
            return "Move?";

        return definition.Operands[1] switch
        {
            LocalVariable moveFrom => ReferenceEquals(moveFrom, other) ? "Move<-other" : "Move<-local",
            FieldReference => "Move<-field",
            MemoryOperand => "Move<-memory",
            AddressOfOperand => "Move<-addressof",
            null => "Move<-null",
            var constant when constant.GetType().IsPrimitive => "Move<-const",
            var constant => "Move<-" + constant.GetType().Name,
        };
    }

    /// <summary>Whether the instruction is a move of <paramref name="from"/> into <paramref name="to"/>.</summary>
    private static bool IsCopyBetween(Instruction instruction, LocalVariable to, LocalVariable from)
    {
        return instruction.OpCode is OpCode.Move && ReferenceEquals(instruction.Operands[0], to) && ReferenceEquals(instruction.Operands[1], from);
    }

    public static void Dump()
    {
        if (OutputPath == null)
            return;

        using var stream = new StreamWriter(OutputPath);
        stream.WriteLine("reason\tdestDefs\tsrcDefs\tslots\tdeclaringType\tmethod\tdest\tsource");

        foreach (var line in Rows.OrderBy(l => l, StringComparer.Ordinal))
            stream.WriteLine(line);
    }
}
