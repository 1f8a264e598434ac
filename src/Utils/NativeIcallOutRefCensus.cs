using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Opt-in diagnostic census for native out-ref getter calls inside native icall-wrapper rewrites.
///
/// Set <c>CPP2IL_ICALL_OUTREF_CENSUS</c> to an output path before running a dump. At process exit
/// the recorded native→native out-ref call sites are written to that path as a tab-separated table.
/// </summary>
internal static class NativeIcallOutRefCensus
{
    private static readonly string? Output = Environment.GetEnvironmentVariable(
        "CPP2IL_ICALL_OUTREF_CENSUS");

    private static readonly ConcurrentDictionary<(string Method, ulong Address), Entry> Entries = new();

    internal static bool Enabled => Output != null;

    static NativeIcallOutRefCensus()
    {
        if (Output == null)
            return;

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var writer = new StreamWriter(Output, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            writer.WriteLine("method\tcaller_native\tcall_native\tgetter\twidth");
            foreach (var entry in Entries.Values.OrderBy(e => e.Method, StringComparer.Ordinal).ThenBy(e => e.Call))
            {
                writer.WriteLine(string.Join("\t", new[]
                {
                    entry.Method,
                    entry.Caller.ToString("X"),
                    entry.Call.ToString("X"),
                    entry.Getter,
                    entry.Width.ToString(),
                }.Select(value => "\"" + value.Replace("\"", "\"\"") + "\"")));
            }
        };
    }

    internal static void Record(MethodAnalysisContext caller, ulong address, NativeIcallOutRefReturns.Contract contract)
    {
        if (Output == null)
            return;

        var method = TargetMethodSelector.Format(caller);
        Entries[(method, address)] = new Entry(
            method,
            caller.UnderlyingPointer,
            address,
            TargetMethodSelector.Format(contract.Getter),
            contract.Width);
    }

    private sealed record Entry(
        string Method,
        ulong Caller,
        ulong Call,
        string Getter,
        int Width);
}
