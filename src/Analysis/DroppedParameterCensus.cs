/*
 * Collects one tab-separated row per examined stack buffer in a shared static list, then writes
 * them all under a header to the path named by the environment variable. The path is read once
 * when the type initializes; when it is unset, both Record and Write return at once. Record and
 * Write touch `Rows` only under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

// Measurement probe: CPP2IL_DROPPARAM_CENSUS=<path> writes one row per stack buffer the recovery
// pass examined, whether or not the pass filled it. The probe changes nothing about the recovery.
public static class DroppedParameterCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_DROPPARAM_CENSUS");
    private static readonly List<string> Rows = new();

    public static bool Enabled => OutputPath is not null;

    public static void Record(
        Model.Contexts.MethodAnalysisContext method,
        IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill> fills,
        IReadOnlyList<(int Offset, string TypeName, int Size, bool WasWritten)> buffers,
        IReadOnlyList<(int Offset, int Bits, bool Masked)> surveyedStores)
    {
        // Rows come only from buffers, so a method with fills but no buffers also adds nothing.
        if (OutputPath is null || (fills.Count == 0 && buffers.Count == 0))
            return;

        var name = $"{method.DeclaringType?.FullName}::{method.Name}";
        var address = method.UnderlyingPointer;
        var byOffset = new Dictionary<int, ValueTypeStackBufferRecovery.FrameFill>();

        // Fills are keyed by offset; when two share an offset, the later one wins.
        foreach (var fill in fills)
            byOffset[fill.Offset] = fill;

        lock (Rows)
        {
            foreach (var (offset, typeName, size, wasWritten) in buffers)
            {
                // A buffer counts as filled only when a fill starts at its exact offset with its
                // exact size. An 8-byte fill at offset 16 does not fill a 16-byte buffer at 16.
                var filled = byOffset.TryGetValue(offset, out var fill) && fill.Size == size;

                // Stores are attributed by half-open range: a buffer at offset 32 of size 16
                // claims stores at 32 through 47, so a store at 48 falls outside it.
                var stores = surveyedStores.Where(store => store.Offset >= offset && store.Offset < offset + size).ToList();

                // Columns follow the header in Write. Source kind is param when the fill's source
                // has a parameter index of zero or more, else this, else other. Zerostores counts
                // stores flagged Masked, and covering lists distinct offset:bits pairs. Refused
                // joins the distinct reasons whose offsets fall in the buffer, treating a null
                // refusal list as empty.
                Rows.Add(string.Join('\t',
                    name,
                    $"0x{address:X}",
                    offset.ToString(),
                    typeName,
                    size.ToString(),
                    filled ? "fill" : "no-fill",
                    wasWritten ? "written" : "unwritten",
                    filled ? fill!.Source.Name : "-",
                    filled ? (fill!.Source.ParameterIndex >= 0 ? "param" : fill.Source.IsThis ? "this" : "other") : "-",
                    stores.Count.ToString(),
                    stores.Count(store => store.Masked).ToString(),
                    string.Join(',', stores.Select(store => $"{store.Offset}:{store.Bits}").Distinct()),
                    string.Join(";", (ValueTypeStackBufferRecovery.RefusedFills ?? new List<(int Offset, string Reason)>())
                        .Where(r => r.Offset >= offset && r.Offset < offset + size)
                        .Select(r => r.Reason)
                        .Distinct())));
            }
        }
    }

    public static void Write()
    {
        if (OutputPath is null)
            return;

        // Each call rewrites the whole file with every row gathered so far, so calling it again
        // replaces the file rather than appending to it.
        lock (Rows)
            System.IO.File.WriteAllLines(OutputPath, ["method\taddress\toffset\ttype\tsize\tfill\twritten\tsource\tsourcekind\tstores\tzerostores\tcovering\trefused", .. Rows]);
    }
}
