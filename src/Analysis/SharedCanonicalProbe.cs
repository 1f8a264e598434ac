/*
 * Collects one tab-separated diagnostic row per shared generic call site and saves them to a file
 * named by an environment variable. Callers pass each site's types, unification outcomes and
 * recovered methods to Record, which formats the row into a concurrent bag. Write later sorts the
 * rows and saves them under a header. When the variable is unset, both methods return at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in probe: `CPP2IL_SHAREDCANON_PROBE=/path/out.tsv` dumps each shared-body call site's operand and definition
/// types, its recovered specifics, and the unification outcomes from both.
/// </summary>
public static class SharedCanonicalProbe
{
    /// <summary>
    /// Read once at static initialisation, so changing the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_SHAREDCANON_PROBE");
    /// <summary>
    /// A concurrent bag lets Record run from parallel analyses; it keeps no insertion order, which
    /// Write restores by sorting.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath is not null;

    private static string Name(TypeAnalysisContext? type)
    {
        // Null maps to "-", and any exception from building the full name becomes "unresolvable",
        // so one bad type cannot abort a row.
        try
        {
            return type?.FullName ?? "-";
        }
        catch
        {
            return "unresolvable";
        }
    }

    public static void Record(
        MethodAnalysisContext caller,
        Instruction call,
        ConcreteGenericMethodAnalysisContext shared,
        IReadOnlyList<object?> arguments,
        IReadOnlyList<TypeAnalysisContext?> operandTypes,
        IReadOnlyList<TypeAnalysisContext?> definitionTypes,
        SharedGenericUnification.Outcome fromOperands,
        SharedGenericUnification.Outcome fromDefinitions,
        MethodAnalysisContext? recoveredFromOperands,
        MethodAnalysisContext? recoveredFromDefinitions,
        MethodAnalysisContext? methodInfoTarget,
        string scope)
    {
        if (OutputPath is null)
            return;

        var canonical = string.Join(",", shared.MethodGenericParameters.Select(Name));
        // Columns follow the header written in Write. Recovered columns show "-" unless the method
        // is a concrete generic, and methodInfo separates a missing target ("none") from a
        // non-generic one.
        Rows.Add(string.Join("\t",
            scope,
            caller.DeclaringType?.Name + "::" + caller.Name,
            shared.BaseMethodContext.DeclaringType?.FullName + "::" + shared.BaseMethodContext.Name,
            canonical,
            arguments.Count.ToString(),
            string.Join(",", operandTypes.Select(Name)),
            string.Join(",", definitionTypes.Select(Name)),
            fromOperands.ToString(),
            fromDefinitions.ToString(),
            recoveredFromOperands is ConcreteGenericMethodAnalysisContext operandSpecifics ? string.Join(",", operandSpecifics.MethodGenericParameters.Select(Name)) : "-",
            recoveredFromDefinitions is ConcreteGenericMethodAnalysisContext definedSpecifics ? string.Join(",", definedSpecifics.MethodGenericParameters.Select(Name)) : "-",
            methodInfoTarget is null ? "none" : methodInfoTarget is ConcreteGenericMethodAnalysisContext metadataSpecifics ? string.Join(",", metadataSpecifics.MethodGenericParameters.Select(Name)) : "not-generic"));
    }

    public static void Write()
    {
        if (OutputPath is null)
            return;

        // Creates or overwrites the file. Rows are never cleared, so a second call rewrites
        // everything recorded so far.
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine(String.Join("\t", ["scope", "caller", "target", "canonical", "args", "operandTypes", "definitionTypes", "fromOperands", "fromDefinitions", "recoveredOperands", "recoveredDefinitions", "methodInfo"]));
        // Ordinal sorting gives the same file for the same rows, whatever the thread timing.
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
