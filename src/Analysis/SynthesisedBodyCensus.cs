using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using AsmResolver.DotNet;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Measuring notifier for every synthesised body the analyser emits. Off unless
/// CPP2IL_BODY_CENSUS names an output path (for that run), so the ordinary pipeline pays
/// one null check per site.
/// </summary>
public static class SynthesisedBodyCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_BODY_CENSUS");
    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath != null;

    public static void Note(MethodDefinition method, string cause)
    {
        if (OutputPath == null)
            return;

        Rows.Add(string.Join("\t",
            method.DeclaringModule?.Name?.ToString() ?? "-",
            (string)((method.DeclaringType?.FullName ?? "-") + "::" + method.Name),
            cause,
            (method.CilMethodBody?.Instructions.Count ?? -1).ToString()));
    }

    public static void Write()
    {
        if (OutputPath == null)
            return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("assembly\tmethod\tcause\tinstructions");
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
