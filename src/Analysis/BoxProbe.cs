using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Cpp2IL.Core.Analysis;

// One row per examined box-helper call site in BoxedValueRecovery (pinning, wrapper revival, typing), written
// sorted so that runs can be diffed per method. Gated on CPP2IL_BOX_PROBE (the output path) so that nothing is
// recorded unless it is set.
public static class BoxProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_BOX_PROBE");
    private static readonly ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    public static void Record(string method, ulong address, string outcome, string? detail)
    {
        if (OutputPath != null)
            Rows.Add($"{method}\t0x{address:x}\t{outcome}\t{(detail ?? "-").Replace('\t', ' ').Replace('\n', ' ')}");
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
