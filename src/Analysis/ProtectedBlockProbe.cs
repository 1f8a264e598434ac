using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Output for the protected-block structure probe: rows are collected only while
/// <c>CPP2IL_PROTBLOCK_PROBE</c> names an output file, and are written there as one
/// tab-separated table in ordinal order.
/// </summary>
public static class ProtectedBlockProbe
{
    private static readonly string? OutputPath =
        Environment.GetEnvironmentVariable("CPP2IL_PROTBLOCK_PROBE");

    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath != null;

    public static void Record(params object[] fields)
    {
        if (OutputPath == null)
            return;
        Rows.Add(string.Join("\t", fields));
    }

    public static void Dump()
    {
        if (OutputPath == null)
            return;
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("method\tprotStart\tprotEnd\thandlerStart\tcleanup\tfound\tfoundMin\toutsideRange\tbefore\tafter\tdefs\tadmitted\toldAdmitted\tspillBefore\tspillInside");
        foreach (var row in Rows.OrderBy(l => l, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
