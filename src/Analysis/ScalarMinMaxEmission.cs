/*
 * Marks methods whose emission used scalar min/max lowering, and for those requires the emitted
 * CIL body to pass the scheduled bitmap emission proof, throwing a refusal otherwise. Generate
 * runs emission through a transaction and gives it callbacks that test applicability and add or
 * remove a legacy marker, which switches Applies off for that method.
 */
using System;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

internal static class ScalarMinMaxEmission
{
    private sealed class Marker
    {
    }

    /// <summary>
    /// These weak tables serve as sets: a key being present is the flag, and the entry does not
    /// keep the method alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Marker> Used = new();
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Marker> Legacy = new();

    internal static void Record(MethodAnalysisContext method) => _ = Used.GetValue(method, _ => new Marker());
    internal static bool UseLegacy(MethodAnalysisContext method) => Legacy.TryGetValue(method, out _);

    /// <summary>
    /// A legacy marker overrides a recorded use, so a method marked both ways does not apply.
    /// </summary>
    internal static bool Applies(MethodAnalysisContext method) => !UseLegacy(method) && Used.TryGetValue(method, out _);

    internal static void Require(MethodAnalysisContext method, CilMethodBody body)
    {
        if (Applies(method) && !ScheduledBitmapEmissionProof.Check(body, out var reason, certifyAggregateHomes: true))
            throw new RefusedException(reason!);
    }

    internal static void Generate(MethodAnalysisContext method, MethodDefinition definition, Action emit, bool reanalyze = true)
    {
        // With reanalysis on and no applicable lowering, emission runs directly, skipping the
        // transaction.
        if (reanalyze && !Applies(method))
        {
            emit();
            return;
        }

        CompletedEmissionTransaction.Run(
            method,
            definition,
            emit,
            () => Applies(method),
            () => Legacy.Add(method, new Marker()),
            () => Legacy.Remove(method),
            exception =>
            {
                if (LayoutProbe.Enabled)
                    LayoutProbe.RecordNote(
                        "scalar-minmax-emission-refused",
                        method.FullName,
                        exception.Message
                    );
            },
            reanalyze
        );
    }

    internal sealed class RefusedException(string reason) : DecompilerException($"Scalar min/max lowering is not certified: {reason}");
}
