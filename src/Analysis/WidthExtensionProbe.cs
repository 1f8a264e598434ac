/*
 * Collects tab-separated diagnostic rows in three in-memory bags while the lifter runs, then dumps
 * them to disk. Lifter code calls the Record methods during analysis. Write must be called
 * afterwards, since rows exist only in memory until then. Every entry point checks the path read
 * from the environment first, so nothing is built when it is unset.
 */
using System.Collections.Concurrent;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in, single purpose probe for the lifter width-extension work. Set CPP2IL_WIDTHEXT to an output file path and the
/// lifter records the width extensions it lifts, those it emits with their verdict, and its arithmetic decisions,
/// written out after the run as tab-separated files. Costs nothing when the variable is unset.
/// </summary>
public static class WidthExtensionProbe
{
    /// <summary>
    /// Read once when the type initializes, so changing the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_WIDTHEXT");

    /// <summary>
    /// Bags accept adds from several threads but keep no order, which is why Write sorts each one
    /// before output.
    /// </summary>
    private static readonly ConcurrentBag<string> Lifted = new ConcurrentBag<string>();
    private static readonly ConcurrentBag<string> Emitted = new ConcurrentBag<string>();
    private static readonly ConcurrentBag<string> Arithmetic = new ConcurrentBag<string>();

    public static bool Enabled => OutputPath != null;

    public static void RecordArithmetic(string opCode, int destinationBytes, string verdict, string destinationType, string destinationKind,
        MethodAnalysisContext context, ulong address)
    {
        if (OutputPath == null)
            return;

        // Field order must match the arith header written in Write. The address becomes uppercase
        // hex without prefix (4096 gives 1000), and a missing declaring type becomes a dash.
        Arithmetic.Add(string.Join("\t", opCode, destinationBytes, verdict, destinationType, destinationKind,
            context.DeclaringType?.Name ?? "-", context.Name, address.ToString("X")));
    }

    public static void RecordLift(string mnemonic, int destinationBytes, int sourceBytes,
        MethodAnalysisContext context)
    {
        if (OutputPath == null)
            return;

        Lifted.Add(string.Join("\t", mnemonic, destinationBytes, sourceBytes, context.DeclaringType?.Name ?? "-",
            context.Name));
    }

    public static void RecordEmitted(string mnemonic, int destinationBytes, int sourceBytes, string verdict, string destinationType,
        string sourceType, string destinationKind, string sourceKind, MethodAnalysisContext context, ulong address)
    {
        if (OutputPath == null)
            return;

        Emitted.Add(string.Join("\t", mnemonic, destinationBytes, sourceBytes, verdict, destinationType, sourceType,
            destinationKind, sourceKind, context.DeclaringType?.Name ?? "-", context.Name, address.ToString("X")));
    }

    public static void Write()
    {
        if (OutputPath == null)
            return;

        // Lifted rows go to the configured path itself, overwriting it; the other two files use
        // that path as a prefix.
        using (var writer = new StreamWriter(OutputPath))
        {
            writer.WriteLine("mnemonic\tdstBytes\tsrcBytes\ttype\tmethod");
            // Ordinal sorting gives the same file for the same records, whatever order threads
            // added them in.
            foreach (var line in Lifted.OrderBy(r => r, StringComparer.Ordinal))
                writer.WriteLine(line);
        }

        using (var writer = new StreamWriter(OutputPath + ".emitted.tsv"))
        {
            writer.WriteLine("mnemonic\tdstBytes\tsrcBytes\tverdict\tdstType\tsrcType\tdstKind\tsrcKind\ttype\tmethod\taddress");
            foreach (var line in Emitted.OrderBy(r => r, StringComparer.Ordinal))
                writer.WriteLine(line);
        }

        using var arithWriter = new StreamWriter(OutputPath + ".arith.tsv");
        arithWriter.WriteLine("opcode\tdstBytes\tverdict\tdstType\tdstKind\ttype\tmethod\taddress");
        // The bags are never cleared, so a second Write rewrites every row recorded so far.
        foreach (var line in Arithmetic.OrderBy(r => r, StringComparer.Ordinal))
            arithWriter.WriteLine(line);
    }
}
