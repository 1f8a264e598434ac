using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Census of the frame slots handed to by-ref parameters of managed calls: callee, parameter, slot offset, the
/// slot's recovered type, the element kind and whether the element is a state machine. Enabled by setting
/// CPP2IL_BYREF_SLOT_CENSUS to an output path; the rows are written there, sorted, when the process exits.
/// </summary>
public static class ByRefSlotCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_BYREF_SLOT_CENSUS") is { Length: > 0 } path ? path : null;

    private static readonly ConcurrentBag<string> Rows = [];
    private static readonly object Gate = new();
    private static bool _hooked;

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method, MethodAnalysisContext callee, int parameterIndex,
        ByRefTypeAnalysisContext byRef, int offset, string slotType, bool stateMachine, string kind)
    {
        if (OutputPath == null)
            return;

        Hook();
        Rows.Add(string.Join('\t', kind, stateMachine ? "state-machine" : "-", $"0x{offset:x}", slotType,
            byRef.ElementType?.FullName ?? "-", $"{callee.DeclaringType?.FullName}::{callee.Name}#{parameterIndex}",
            $"{method.DeclaringType?.FullName}::{method.Name}"));
    }

    private static void Hook()
    {
        if (_hooked)
            return;

        lock (Gate)
        {
            if (_hooked)
                return;
            _hooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
        }
    }

    private static void Write()
    {
        var sorted = new List<string>(Rows);
        sorted.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath!, ["kind\tstate-machine\toffset\tslot-type\telement\tparameter\tmethod", .. sorted]);
    }
}
