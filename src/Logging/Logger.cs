namespace Cpp2IL.Core.Logging;

/// <summary>
/// The program's log. Every line is tagged with its source; info and warnings go to standard output and
/// standard error, verbose lines only when CPP2IL_VERBOSE is switched on (=1/true).
/// </summary>
public static class Logger
{
    private static readonly object Sync = new();

    public static bool ShowVerbose { get; set; } = IsSwitchedOn(Environment.GetEnvironmentVariable("CPP2IL_VERBOSE"));

    public static void InfoNewline(string message, string source = "Program") => Write(Console.Out, "Info", message, source);

    public static void VerboseNewline(string message, string source = "Program")
    {
        if (ShowVerbose)
            Write(Console.Out, "Verb", message, source);
    }

    public static void WarnNewline(string message, string source = "Program") => Write(Console.Error, "Warn", message, source);

    private static void Write(TextWriter writer, string level, string message, string source)
    {
        lock (Sync)
            writer.WriteLine($"[{level}] [{source}] {message}");
    }

    private static bool IsSwitchedOn(string? value)
        => value is not null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
}
