using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

// Diagnostic sink for the layout, frame and native-proof passes: why each accepted or refused a shape, and the
// operands lowering could not handle, written sorted after a count per note kind. Gated on CPP2IL_LAYOUT_PROBE
// (the output path) so that nothing is recorded unless it is set.
public static class LayoutProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_LAYOUT_PROBE");
    private static readonly ConcurrentBag<string> Rows = [];
    private static readonly ConcurrentDictionary<string, int> Counts = new();

    public static bool Enabled => OutputPath != null;

    public static void RecordNote(string kind, params object?[] details)
    {
        if (OutputPath == null)
            return;
        Counts.AddOrUpdate(kind, 1, (_, count) => count + 1);
        Rows.Add(string.Join("\t", details.Select(detail => (detail?.ToString() ?? "-").Replace('\t', ' ').Replace('\n', ' ')).Prepend(kind)));
    }

    public static void RecordFailure(string kind, object? operand, MethodAnalysisContext context)
        => RecordNote("failure:" + kind, $"{context.DeclaringType?.FullName}::{context.Name}", operand?.GetType().Name, operand);

    public static void Save()
    {
        if (OutputPath == null)
            return;
        var sorted = new List<string>(Rows);
        sorted.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath, Counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"# {pair.Value}\t{pair.Key}").Concat(sorted));
    }
}
