using System.Collections.Concurrent;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Collects tab-separated diagnostic rows while the environment variable names an output file,
/// and writes them there, sorted, on save.
/// </summary>
public static class ValueReceiverProbe
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_VTRECV_PROBE");
    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath is not null;

    public static void Record(string method, ulong address, string declaring, string operandKind, string operandType, string flags) {
        if (OutputPath is null) return;
        Rows.Add($"{method}\t0x{address:x}\t{declaring}\t{operandKind}\t{operandType}\t{flags}");
    }

    public static void Save() {
        if (OutputPath is null) return;
        var rows = new List<string>(Rows);
        rows.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath, rows);
    }
}
