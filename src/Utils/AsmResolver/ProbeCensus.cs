using System.Collections.Concurrent;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Per-run catalogue of accessor methods — dormant unless <c>CPP2IL_PROBE_CENSUS</c> names a file, at which point
/// every recorded accessor is written there next to the outcome it was recorded with.
/// </summary>
public static class ProbeCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_PROBE_CENSUS");
    private static readonly ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath is not null;

    public static void Record(MethodDefinition accessor, CilMethodBody? body, int rawBytes, string outcome,
        MethodAnalysisContext? context = null)
    {
        if (OutputPath is null)
            return;

        // Guarded: rendering the converted ISIL may fail, and that must not lose the row.
        string isil;
        try
        {
            var ir = context?.ConvertedIsil;
            isil = ir is { Count: > 0 } ? string.Join(" ; ", ir.Select(i => i.ToString())) : "-";
        }
        catch
        {
            isil = "-";
        }

        var declaring = accessor.DeclaringType;
        var shape = declaring?.GenericParameters.Count > 0 ? "generic" : "closed";
        var opcodes = body is null ? "-" : string.Join(" ", body.Instructions.Select(i => i.OpCode.Mnemonic));

        Rows.Add(string.Join("\t",
            outcome,
            shape,
            rawBytes.ToString(),
            body?.Instructions.Count.ToString() ?? "-",
            declaring?.DeclaringModule?.Name?.ToString() ?? "-",
            $"{declaring?.FullName ?? "?"}::{accessor.Name}",
            opcodes,
            isil,
            context is null ? "-" : string.Concat(context.RawBytes.ToArray().Select(b => b.ToString("X2")))));
    }

    public static void Dump()
    {
        if (OutputPath is null)
            return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("outcome\tshape\trawBytes\tcount\tmodule\taccessor\topcodes\tisil\tbytes");

        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
