/*
 * Collects tab-separated diagnostic rows about concrete generic methods whose type or method
 * arguments name one of the System enum placeholder types, but only when the
 * CPP2IL_SHAREDENUM_PROBE environment variable holds an output path. RecordCall and Note append
 * rows to a shared concurrent bag, and Survey adds one summary row. DescribeSlot only returns text
 * and records nothing. Write should come last: it writes a header and every collected row to that
 * path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibCpp2IL;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class SharedEnumProbe
{
    /// <summary>
    /// Read once when the class is initialized, so setting the variable later has no effect; null
    /// turns every recording method into a no-op.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_SHAREDENUM_PROBE");

    /// <summary>
    /// Rows may be added from several threads, and the bag keeps no order, so Write sorts them.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new();

    private static readonly HashSet<string> PlaceholderNames = new(StringComparer.Ordinal)
    {
        "SByteEnum", "ByteEnum", "Int16Enum", "UInt16Enum", "Int32Enum", "UInt32Enum", "Int64Enum", "UInt64Enum"
    };

    public static bool Enabled => OutputPath != null;

    // Matched by name, not by identity.
    public static bool IsPlaceholder(TypeAnalysisContext? type)
    {
        try
        {
            // Reading Namespace or Name can throw, and any failure counts as not a placeholder.
            return type != null && type.Namespace == "System" && PlaceholderNames.Contains(type.Name);
        }
        catch
        {
            return false;
        }
    }

    private static bool MentionsPlaceholder(MethodAnalysisContext? method)
    {
        // Only concrete generic methods carry argument lists, so any other method never counts.
        if (method is not ConcreteGenericMethodAnalysisContext concrete) return false;
        try
        {
            return concrete.MethodGenericParameters.Any(IsPlaceholder)
                   || concrete.TypeGenericParameters.Any(IsPlaceholder);
        }
        catch
        {
            return false;
        }
    }

    private static string Describe(MethodAnalysisContext? method)
    {
        if (method == null) return "-";
        try
        {
            if (method is ConcreteGenericMethodAnalysisContext concrete)
            {
                var typeArgs = string.Join(",", concrete.TypeGenericParameters.Select(t => t.Name));
                var methodArgs = string.Join(",", concrete.MethodGenericParameters.Select(t => t.Name));
                // For declaring type D, method M, type argument Int32Enum and no method arguments,
                // this gives D::M<type:[Int32Enum] method:[]>.
                return $"{method.DeclaringType?.Name}::{method.Name}<type:[{typeArgs}] method:[{methodArgs}]>";
            }

            return method.DeclaringType?.Name + "::" + method.Name;
        }
        catch
        {
            return "unresolvable";
        }
    }

    /// <summary>Record one call site whose chosen method names an enum placeholder, with the candidates at its address.</summary>
    public static void RecordCall(MethodAnalysisContext caller, Instruction call, MethodAnalysisContext chosen, string source, ulong address, MethodAnalysisContext? fromSlot = null)
    {
        if (OutputPath == null || !MentionsPlaceholder(chosen)) return;

        // An address with no known methods yields an empty list, so all three counts are zero.
        var all = caller.AppContext.MethodsByAddress.TryGetValue(address, out var list) ? list : [];
        var placeholders = all.Count(MentionsPlaceholder);
        var concretes = all.Count(candidate => candidate is ConcreteGenericMethodAnalysisContext && !MentionsPlaceholder(candidate));
        // The first operand is skipped and every later operand that is a method is counted;
        // hiddenLast describes the last of these.
        var hiddenProperly = call.Operands.Skip(1).OfType<MethodAnalysisContext>().ToList();

        // Field order matches the header written by Write, while rows from Note use their own
        // layout under the same header.
        Rows.Add(string.Join("\t",
            source,
            caller.DeclaringType?.Name + "::" + caller.Name,
            "0x" + address.ToString("X"),
            all.Count.ToString(),
            placeholders.ToString(), concretes.ToString(), hiddenProperly.Count.ToString(),
            fromSlot == null ? "none" : MentionsPlaceholder(fromSlot) ? "placeholder" : "concrete",
            Describe(chosen),
            hiddenProperly.Count == 0 ? "-" : Describe(hiddenProperly[^1]),
            Describe(fromSlot)));
    }

    /// <summary>Count the concrete generic method specs, how many of them name a placeholder, and how many shared bases
    /// with a placeholder instantiation also have a concrete one.</summary>
    public static void Survey(ApplicationAnalysisContext app)
    {
        if (OutputPath == null) return;

        var specs = app.Binary.ConcreteGenericMethods.Values.SelectMany(v => v).ToList();
        var placeholderSpecs = 0;
        var sharedBases = new Dictionary<string, (int placeholder, int concrete)>(StringComparer.Ordinal);
        foreach (var spec in specs)
        {
            var isPlaceholder = MentionsPlaceholder(app.ResolveContextForMethod(spec));
            if (isPlaceholder) placeholderSpecs++;

            // Keyed by declaring type full name and base method name, so overloads that share a
            // name also share a key.
            var key = spec.BaseMethod.DeclaringType?.FullName + "::" + spec.BaseMethod.Name;
            // A new key gets the default tuple, starting both counts at zero.
            var counts = sharedBases.GetValueOrDefault(key);
            sharedBases[key] = isPlaceholder ? (counts.placeholder + 1, counts.concrete) : (counts.placeholder, counts.concrete + 1);
        }

        // Only bases with at least one placeholder instantiation are kept, and the last field
        // counts those that also have a concrete one.
        var varied = sharedBases.Where(pair => pair.Value.placeholder > 0).ToList();
        Note("survey",
            "specsWithPointer=" + specs.Count,
            "placeholderSpecs=" + placeholderSpecs,
            "allSpecsInTable=" + app.Metadata.AllGenericMethodSpecs.Length,
            "sharedBases=" + varied.Count,
            "sharedBasesWithAConcreteSibling=" + varied.Count(pair => pair.Value.concrete > 0));
    }

    /// <summary>Describe where an operand comes from, following moves back through their definitions.</summary>
    public static string DescribeSlot(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var seen = new HashSet<LocalVariable>();
        // The walk follows at most 16 definitions, and the seen set stops it early on a cycle.
        for (var i = 0; i < 16; i++)
        {
            if (operand is not LocalVariable local || !seen.Add(local)) break;
            if (!definitions.TryGetValue(local, out var definition)) return "no-unique-definition";
            // A walk ending at a Move with exactly two operands continues from its source. For x =
            // Move y and y = Move 5, the operand becomes the number 5, the loop breaks, and the
            // result is ends:Int32.
            if (definition?.OpCode != OpCode.Move || definition.Operands is not { Count: 2 })
                return "defined-by:" + definition.OpCode;
            operand = definition.Operands[1];
        }

        return "ends:" + (operand?.GetType().Name ?? "null");
    }

    /// <summary>Record a data point that is not a method resolution.</summary>
    public static void Note(string kind, params string[] fields)
    {
        if (OutputPath == null) return;

        // The kind goes in the first column, where RecordCall puts its source.
        Rows.Add(kind + "\t" + string.Join("\t", fields));
    }

    public static void Write()
    {
        if (OutputPath == null) return;

        // Any existing file at the path is overwritten.
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("source\tcaller\taddress\tcandidates\tplaceholderCandidates\tconcreteCandidates\thiddenMethodOperands\tslotKind\tchosen\thiddenLast\tfromSlot");
        // Ordinal sorting makes the output order independent of thread timing.
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
