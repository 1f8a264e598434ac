/*
 * Collects tab-joined rows from any thread while the environment variable names a file, and Write
 * puts them in that file under a fixed ten-column header. When the variable is unset, both calls
 * do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Cpp2IL.Core.Analysis;

//Diagnostic dump of forwarding-graph rows, written as tab-separated text when CPP2IL_PFSF_GRAPH names an output file
public static class ForwardingGraphProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_PFSF_GRAPH");

    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath is not null;

    internal static void Record(params object?[] fields)
    {
        if (OutputPath is null)
            return;

        Rows.Add(string.Join('\t', fields));
    }

    public static void Write()
    {
        if (OutputPath is null)
            return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("method\tpath\thandlers\tcur\tnorm\tsem\treachedCur\treachedNorm\treachedSem\treads");
        // ConcurrentBag keeps no insertion order, so rows are written in no set order, and each
        // Write overwrites the file.
        foreach (var row in Rows)
            writer.WriteLine(row);
    }
}
