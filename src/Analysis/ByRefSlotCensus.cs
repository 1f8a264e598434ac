using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

// Census of the frame slots handed to by-ref parameters of managed calls: the slot's offset and recovered type, the
// element, the parameter and whether the element is a state machine, written sorted. Gated on
// CPP2IL_BYREF_SLOT_CENSUS (the output path) so that nothing is recorded unless it is set.
public static class ByRefSlotCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_BYREF_SLOT_CENSUS");
    private static readonly ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method, MethodAnalysisContext callee, int parameterIndex,
        ByRefTypeAnalysisContext byRef, int offset, string slotType, bool stateMachine, string kind)
    {
        if (OutputPath != null)
            Rows.Add(string.Join('\t', kind, stateMachine ? "state-machine" : "-", $"0x{offset:x}", slotType, byRef.ElementType?.FullName ?? "-",
                $"{callee.DeclaringType?.FullName}::{callee.Name}#{parameterIndex}", $"{method.DeclaringType?.FullName}::{method.Name}"));
    }

    public static void Save()
    {
        if (OutputPath == null)
            return;
        var sorted = new List<string>(Rows);
        sorted.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath, ["kind\tstate-machine\toffset\tslot-type\telement\tparameter\tmethod", .. sorted]);
    }
}
