using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Cpp2IL.Core.Analysis;

// Collects one row per examined boxing site and writes them sorted, so that runs can be diffed
// per method. Gated on an environment variable so that nothing is recorded unless it is set.
public static class StackBoxProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_STACKBOX_PROBE");
    private static readonly ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    public static void Record(string method, ulong address, string why)
    {
        if (OutputPath != null)
            Rows.Add($"{method}\t0x{address:x}\t{why}");
    }

    public static void Save()
    {
        if (OutputPath == null)
            return;
        var sorted = new List<string>(Rows);
        sorted.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath, sorted);
    }
}
