using System.Collections.Concurrent;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Disabled by default and free to call. Where the emitter had to invent a value for a read rather than
/// derive one, this names the read and the type it was inventing, and says whether anything was actually
/// being tracked there.
/// </summary>
public static class FabricationCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_FABRICATION_CENSUS");
    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath is not null;

    public static void Reset() => _pending?.Clear();

    [ThreadStatic]
    private static List<Pending>? _pending;

    private static readonly HashSet<string> Primitives = new()
    {
        "Boolean", "Byte", "SByte", "Char", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64",
        "IntPtr", "UIntPtr"
    };

    public static void Note(MethodDefinition method, int mark, string cause, TypeAnalysisContext? expected,
        bool counted, string detail = "-", string? body = null)
    {
        if (OutputPath is null)
            return;

        var instructions = method.CilMethodBody?.Instructions;
        var at = instructions is not null && mark < instructions.Count ? instructions[mark] : null;

        (_pending ??= new()).Add(new(at, cause, Shape(expected), expected?.Name ?? "-", detail, counted, body));
    }

    /// <summary>
    /// The emitter reports as it goes, and a branch that outgrows its window is thrown away afterwards.
    /// Once the final attempt stands, any note still standing that belongs to an instruction the method
    /// threw away is not on the method.
    /// </summary>
    public static void Retract(CilInstruction at)
    {
        if (OutputPath is null || at is null || _pending is null)
            return;

        for (var i = 0; i < _pending.Count; i++)
            if (ReferenceEquals(_pending[i].At, at))
            {
                _pending.RemoveAt(i);
                return;
            }
    }

    public static void Report(MethodDefinition definition)
    {
        if (OutputPath is null || _pending is not { Count: > 0 })
            return;

        var assembly = definition.DeclaringModule?.Name?.ToString() ?? "?";
        var method = $"{definition.DeclaringType?.FullName ?? "?"}::{definition.Name}";

        foreach (var (_, cause, shape, type, detail, counted, body) in _pending)
            Rows.Add(string.Join('\t', cause, shape, type, detail, counted ? "counted" : "unmarked", assembly, method,
                body ?? "-"));

        _pending.Clear();
    }

    public static void Write()
    {
        if (OutputPath is null)
            return;

        File.WriteAllLines(OutputPath, Rows);
    }

    private static string Shape(TypeAnalysisContext? expected) => expected switch
    {
        null => "unknown",
        ByRefTypeAnalysisContext => "byref",
        PointerTypeAnalysisContext => "pointer",
        GenericParameterTypeAnalysisContext => "generic-parameter",
        SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext => "array",
        _ when expected!.IsEnumType => "enum",
        _ when expected!.Namespace == "System" && expected.Name is "Single" or "Double" => "float",
        _ when expected!.IsValueType && expected.Namespace == "System" && Primitives.Contains(expected.Name!) => "primitive",
        _ when expected!.IsValueType => "struct",
        _ => "reference",
    };

    private readonly record struct Pending(CilInstruction? At, string Cause, string Shape, string Type, string Detail,
        bool Counted, string? Body);
}
