/*
 * Writes one tab-separated line per IL local of an emitted method body when CPP2IL_SLOTTYPE_PROBE
 * is set. Each line labels the local typed, untyped or synthetic, depending on which analysis
 * local, if any, maps to it. The writer is created lazily on the first Report and is shared by all
 * callers under one lock. Without the variable, Report returns at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in diagnostic: when CPP2IL_SLOTTYPE_PROBE names a file, records for every IL local whether it came from a typed
/// analysis local, an untyped one, or none at all. Invisible without the environment variable.
/// </summary>
internal static class SlotTypeProbe
{
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static bool _checked;

    internal static void Report(MethodDefinition definition, CilMethodBody body, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var writer = Writer();
        if (writer is null)
            return;

        // Inverts the map. If several analysis locals share one IL local, the first one enumerated
        // decides its label.
        var recovered = new Dictionary<CilLocalVariable, LocalVariable>();
        foreach (var (analysis, cilLocal) in locals)
            recovered.TryAdd(cilLocal, analysis);

        lock (Gate)
        {
            for (var slot = 0; slot < body.LocalVariables.Count; slot++)
            {
                var cil = body.LocalVariables[slot];
                var kept = recovered.GetValueOrDefault(cil);
                var origin = kept is null ? "synthetic" : kept.Type is null ? "untyped" : "typed";
                writer.WriteLine($"{definition.DeclaringType?.FullName}::{definition.Name}\tloc{slot}\t{origin}\t{cil.VariableType?.FullName}");
            }
        }
    }

    private static StreamWriter? Writer()
    {
        if (_checked)
            return _writer;
        lock (Gate)
        {
            // Checked again under the lock so concurrent first calls create only one writer.
            // _checked is set even when no path is given, so the environment is read only once.
            if (_checked)
                return _writer;
            var path = Environment.GetEnvironmentVariable("CPP2IL_SLOTTYPE_PROBE");
            if (!string.IsNullOrEmpty(path))
            {
                _writer = new StreamWriter(path) { AutoFlush = false };
                _writer.WriteLine("method\tslot\torigin\tiltype");
                // AutoFlush is off, so buffered rows reach the file at process exit. This flush
                // takes the same lock as Report so it can't interleave with a write.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    lock (Gate)
                        _writer?.Flush();
                };
            }
            _checked = true;
            return _writer;
        }
    }
}
