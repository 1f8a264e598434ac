using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Analysis;

/// <summary>
///     Optional census of the <c>ldnull</c> instructions left in emitted method bodies, each with the tag
///     that was noted on it.
/// </summary>
/// <remarks>
///     <c>CPP2IL_NULL_CENSUS</c> names the file to write one row per instruction to. When it is unset,
///     nothing is recorded. Each row holds the tag, the module, the method and the instruction index.
/// </remarks>
public static class NullOriginCensus
{
    /// Null when the variable is unset.
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_NULL_CENSUS");

    [ThreadStatic] private static Dictionary<CilInstruction, string>? _tags;

    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath != null;

    /// Clears the tags noted on this thread.
    public static void Reset()
    {
        if (OutputPath != null)
            _tags?.Clear();
    }

    public static void Note(CilInstructionCollection instructions, string tag)
    {
        if (OutputPath == null || instructions.Count == 0)
            return;

        Tag(instructions[^1], tag);
    }

    public static void Tag(CilInstruction instruction, string tag)
    {
        if (OutputPath == null)
            return;

        (_tags ??= new Dictionary<CilInstruction, string>(Identity.Instance))[instruction] = tag;
    }

    public static string TagOf(CilInstruction instruction) => _tags != null && _tags.TryGetValue(instruction, out var tag) ? tag : "untagged";

    public static void Report(MethodDefinition definition, CilMethodBody body)
    {
        if (OutputPath == null)
            return;

        var module = definition.DeclaringModule?.Name?.ToString() ?? "?";
        Utf8String method = new Utf8String((definition.DeclaringType?.FullName ?? "?") + "::") + definition.Name;

        for (var i = 0; i < body.Instructions.Count; i++)
            if (body.Instructions[i].OpCode.Code == CilCode.Ldnull)
                Rows.Add(string.Join('\t', [ TagOf(body.Instructions[i]), module, (string)method, i.ToString() ]));
    }

    public static void Write()
    {
        if (OutputPath == null)
            return;

        File.WriteAllLines(OutputPath, Rows);
    }

    private sealed class Identity : IEqualityComparer<CilInstruction>
    {
        public static readonly Identity Instance = new();

        public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);

        public int GetHashCode(CilInstruction obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
