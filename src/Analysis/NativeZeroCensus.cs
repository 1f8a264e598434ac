/*
 * Records, only when the CPP2IL_NATIVEZERO environment variable is set, each `ldc.i4.0; conv.i`
 * pair found in a reported method body, labelled with the arm noted for that `ldc.i4.0`, and
 * writes the rows as TSV. Note runs while instructions are appended and labels the current last
 * instruction in a per-thread map. Report scans a finished body on the same thread and looks each
 * pair up in that map. Rows from all threads collect in one shared bag, and Write dumps them once
 * at the end.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>Measurement only: when CPP2IL_NATIVEZERO names a TSV path, every
/// `ldc.i4.0; conv.i` pair in a reported method body is recorded with the arm
/// that was noted for it, or "untagged". Nothing here changes output.</summary>
public static class NativeZeroCensus
{
    /// <summary>Object identity, not value equality: two equal-looking
    /// instructions are distinct entries.</summary>
    private sealed class Identity : IEqualityComparer<CilInstruction>
    {
        public static readonly Identity Instance = new();
        public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);
        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, so the hash agrees with
        /// the reference-based Equals above.
        /// </summary>
        public int GetHashCode(CilInstruction obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Read once at type initialisation, so later changes to the variable are ignored; null turns
    /// every member into a no-op.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_NATIVEZERO");
    /// <summary>
    /// A ConcurrentBag lets Report run on several threads, but its enumeration order is not
    /// insertion order, so rows in the file need not follow the order they were recorded in.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new();

    /// <summary>
    /// Each thread has its own map: Reset clears only the caller's map, and Report finds a label
    /// only if Note ran on the same thread.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<CilInstruction, string>? _arms;

    public static bool Enabled => OutputPath != null;

    public static void Reset() => _arms?.Clear();

    public static void Note(CilInstructionCollection instructions, string arm)
    {
        // An empty collection has no last instruction to label, and Report can only match the
        // label if Note is called right after the `ldc.i4.0` is appended.
        if (OutputPath == null || instructions.Count == 0)
            return;

        (_arms ??= new(Identity.Instance))[instructions[^1]] = arm;
    }

    public static void Report(MethodDefinition definition, CilMethodBody body)
    {
        if (OutputPath == null)
            return;

        var assembly = definition.DeclaringModule?.Name?.ToString() ?? "?";
        var method = definition.FullName;
        var cil = body.Instructions;

        for (var i = 0; i + 1 < cil.Count; i++)
        {
            if (cil[i].OpCode.Code != CilCode.Ldc_I4_0 || cil[i + 1].OpCode.Code != CilCode.Conv_I)
                continue;

            // For example, a pair at index 5 with no noted arm yields the row "untagged", the
            // module name, the method's full name and "5", separated by tabs.
            var arm = _arms != null && _arms.TryGetValue(cil[i], out var found) ? found : "untagged";
            Rows.Add(string.Join("\t", arm, assembly, method, i.ToString()));
        }
    }

    public static void Write()
    {
        if (OutputPath == null)
            return;

        // The file is overwritten, and Rows is never cleared, so calling Write again rewrites
        // every row recorded so far.
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("arm\tassembly\tmethod\tldcIndex");
        foreach (var row in Rows)
            writer.WriteLine(row);
    }
}
