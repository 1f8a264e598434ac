using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Diagnostic sink for the layout, frame and native-proof passes: each pass records why it accepted or refused a
/// shape as a tab-separated note, and lowering failures with the operand that could not be lowered.
/// Enabled by setting CPP2IL_LAYOUT_PROBE to an output path; the notes are written there, sorted and with a count
/// per note kind, when the process exits. Nothing is recorded unless it is set.
/// </summary>
public static class LayoutProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_LAYOUT_PROBE") is { Length: > 0 } path ? path : null;

    private static readonly ConcurrentBag<string> Rows = [];
    private static readonly ConcurrentDictionary<string, int> CountsByKind = new();
    private static readonly object Gate = new();
    private static bool _hooked;

    public static bool Enabled => OutputPath != null;

    /// <summary>Records one note of <paramref name="kind"/> with its details.</summary>
    public static void RecordNote(string kind, params object?[] details)
    {
        if (OutputPath == null)
            return;

        Hook();
        CountsByKind.AddOrUpdate(kind, 1, (_, count) => count + 1);
        Rows.Add(details.Length == 0 ? kind : kind + "\t" + string.Join("\t", details.Select(Render)));
    }

    /// <summary>Records an operand that a lowering step of <paramref name="context"/> could not handle.</summary>
    public static void RecordFailure(string kind, object? operand, MethodAnalysisContext context)
    {
        if (OutputPath == null)
            return;

        Hook();
        var key = "failure:" + kind;
        CountsByKind.AddOrUpdate(key, 1, (_, count) => count + 1);
        Rows.Add($"{key}\t{context.DeclaringType?.FullName}::{context.Name}\t{operand?.GetType().Name ?? "null"}\t{Render(operand)}");
    }

    private static string Render(object? value) => value switch
    {
        null => "-",
        string text => text.Replace('\t', ' ').Replace('\n', ' '),
        _ => (value.ToString() ?? "-").Replace('\t', ' ').Replace('\n', ' ')
    };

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
        if (OutputPath == null)
            return;

        var rows = new List<string>(Rows);
        rows.Sort(StringComparer.Ordinal);

        using var writer = new StreamWriter(OutputPath);
        foreach (var (kind, count) in CountsByKind.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal))
            writer.WriteLine($"# {count}\t{kind}");
        foreach (var row in rows)
            writer.WriteLine(row);
    }
}
