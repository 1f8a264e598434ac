/*
 * Writes a tab-separated row for every method of every type in every assembly, but only when the
 * probe variable names an output file. Sharer counts come from the application's
 * address-to-methods map, built before the rows are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Diagnostic probe for the "attribution" framework: dumps every analysed method
/// (address, raw byte count, how many methods share that address, an ownership
/// hint) to a TSV WITHOUT changing any pipeline behaviour.
///
/// Triggered by the CPP2IL_ATTRIB_PROBE env var pointing at an output file.
/// When the env var is unset this is a no-op.
/// </summary>
public static class MethodAttributionProbe
{
    /// <summary>
    /// Read once when the class is initialised, so setting the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_ATTRIB_PROBE");

    public static void Dump(ApplicationAnalysisContext app)
    {
        if (OutputPath == null) return;

        // Overwrites any existing file; the writer is flushed and closed when the method returns.
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("address\tsize\tsharers\ttoken\tassembly\tmethod");

        // count methods per address = the "N methods shared this address" evidence
        var sharers = new Dictionary<ulong, int>();
        foreach (var (addr, list) in app.MethodsByAddress)
            sharers[addr] = list.Count;

        foreach (var asm in app.Assemblies)
        foreach (var type in asm.Types)
        foreach (var method in type.Methods)
        {
            var address = app.InstructionSet.GetPointerForMethod(method);
            int size;
            // A size of -1 marks a method whose byte read threw, so one failure doesn't stop the
            // dump.
            try { size = method.RawBytes.Length; } catch { size = -1; }

            // Addresses absent from the map report 0 sharers, and a null definition gives token 0.
            writer.WriteLine(string.Join("\t",
                address.ToString("X"),
                size.ToString(),
                sharers.GetValueOrDefault(address, 0).ToString(),
                (method.Definition?.token ?? 0).ToString("X"),
                asm.Name,
                $"{method.DeclaringType?.FullName}::{method.Name}"));
        }
    }
}
