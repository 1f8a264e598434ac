/*
 * Collects tab-separated rows about async kickoffs and refusals into two concurrent bags, and
 * later writes each bag to its own file. Recording and flushing do nothing unless the environment
 * variable held a path when the type was initialized. Flush should come after all recording: it
 * sorts each bag ordinally, so file order does not depend on insertion order, and it overwrites
 * both files without clearing the bags.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// An optional record of async kickoffs. Set CPP2IL_KICKOFF_PROBE to a file path to turn it on.
///
/// Rows are tab-separated. Kickoffs go to that file, and refusals go to the same path with
/// ".refused" appended.
///
/// When it is unset, every call returns at once.
/// </summary>
public static class AsyncKickoffProbe
{
    /// <summary>
    /// Read once at type initialization, so setting the variable later has no effect.
    /// </summary>
    private static readonly string? OutputPath = System.Environment.GetEnvironmentVariable("CPP2IL_KICKOFF_PROBE");

    /// <summary>Recorded kickoffs.</summary>
    private static readonly ConcurrentBag<string> Rows = [];

    /// <summary>Recorded refusals.</summary>
    private static readonly ConcurrentBag<string> Refusals = [];

    /// <summary>
    /// Records a refused kickoff.
    /// </summary>
    public static void RecordRefusal(MethodAnalysisContext context, TypeAnalysisContext stateMachineType)
    {
        if (OutputPath == null)
            return;

        // Four columns, in the order of the header at the refusal file's first line; a missing
        // name becomes "-" and a missing graph gives -1.
        Refusals.Add(string.Join("\t",
                                 context.DeclaringType?.DeclaringAssembly?.Name ?? "-",
                                 (context.DeclaringType?.FullName ?? "-") + "::" + context.Name,
                                 stateMachineType.FullName ?? "-",
                                 context.ControlFlowGraph?.Instructions.Count.ToString() ?? "-1"));
    }

    public static void Record(MethodAnalysisContext context, TypeAnalysisContext stateMachineType)
    {
        if (OutputPath == null)
            return;

        // -1 marks a method with no control flow graph.
        var isil  = context.ControlFlowGraph?.Instructions.Count ?? -1;
        int raw;
        // Any exception from reading the raw bytes is caught so the row is still recorded, with -1
        // as its size.
        try
        {
            raw = context.RawBytes.Length;
        }
        catch
        {
            raw = -1;
        }

        // Eight columns, matching the header written by Flush.
        Rows.Add(string.Join("\t",
                             context.DeclaringType?.DeclaringAssembly?.Name ?? "-",
                             (context.DeclaringType?.FullName ?? "-") + "::" + context.Name,
                             stateMachineType.FullName ?? "-",
                             stateMachineType.DeclaringType?.FullName ?? "-",
                             context.DeclaringType?.FullName ?? "-",
                             context.DeclaringType?.DeclaringType?.FullName ?? "-",
                             isil.ToString(),
                             raw.ToString()));
    }

    public static void Flush()
    {
        if (OutputPath == null)
            return;

        using var w = new StreamWriter(OutputPath);
        w.WriteLine("assembly\tmethod\tstateMachine\tsmDeclaring\tmethodDeclaring\tmethodDeclaringOuter\tisil\trawSize");

        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            w.WriteLine(row);

        // Written even when nothing was refused, leaving a file with only its header.
        using var r = new StreamWriter(OutputPath + ".refused");
        r.WriteLine("assembly\tmethod\tstateMachine\tisil");

        foreach (var row in Refusals.OrderBy(r => r, StringComparer.Ordinal))
            r.WriteLine(row);
    }
}
