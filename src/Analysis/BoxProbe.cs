using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// One row per examined box-helper call site in <see cref="BoxedValueRecovery"/> (pinning, wrapper revival, typing),
/// written sorted so runs can be diffed per method. Enabled by setting CPP2IL_BOX_PROBE to an output path; the rows
/// are written there when the process exits. Nothing is recorded unless it is set.
/// </summary>
public static class BoxProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_BOX_PROBE") is { Length: > 0 } path ? path : null;

    private static readonly ConcurrentBag<string> Rows = [];
    private static readonly object Gate = new();
    private static bool _hooked;

    public static bool Enabled => OutputPath != null;

    public static void Record(string method, ulong address, string outcome, string? detail)
    {
        if (OutputPath == null)
            return;

        Hook();
        Rows.Add($"{method}\t0x{address:x}\t{outcome}\t{(detail ?? "-").Replace('\t', ' ').Replace('\n', ' ')}");
    }

    private static void Hook()
    {
        if (_hooked)
            return;

        lock (Gate)
        {
            if (_hooked)
                return;
            _hooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
        }
    }

    private static void Write()
    {
        var sorted = new List<string>(Rows);
        sorted.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath!, sorted);
    }
}
