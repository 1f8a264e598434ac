using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using System;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in classification census for resolver import-helper call sites
/// (<see cref="NativeCallUtils.IsHelperCandidateTarget"/>): why each numeric-target call did or did not
/// become a typed helper call. Buckets sites by <c>slot</c> vs <c>no-slot</c> (does the call read a slot
/// argument?) x <c>invoker</c> vs not (is the numeric target a dispatch invoker?), alongside the
/// consuming lookup's verdict.
/// Enable with CPP2IL_HELPERSHAPE_CENSUS=1. Emits to the "HelperShape" Info stream.
/// </summary>
internal static class HelperShapeCensus
{
    internal static readonly bool Enabled;

    static HelperShapeCensus()
    {
        Enabled = Environment.GetEnvironmentVariable("CPP2IL_HELPERSHAPE_CENSUS") is "1" or "true";
    }

    internal static void Record(MethodAnalysisContext method, Instruction call, MethodAnalysisContext target)
    {
        if (!Enabled || call.Operands.Count == 0)
            return;

        var isNumeric = call.Operands[0].IsNumeric();
        var raw = isNumeric ? Convert.ToUInt64(call.Operands[0]) : 0UL;
        var shape = !isNumeric
            ? "non-numeric"
            : (NativeCallUtils.ReadsSlotArgument(method, raw) ? "slot" : "no-slot") +
              (NativeCallUtils.IsDispatchInvoker(method.AppContext, raw) ? "/invoker" : "/not-invoker");

        Logger.InfoNewline(string.Join('\t', ["helpershape", shape, LookupConsumerCensus.Verdict(call) ?? "-", "0x" + raw.ToString("x"),
                target.DeclaringType?.FullName + "::" + target.Name,
                method.DeclaringType?.DeclaringAssembly.Name, method.FullName]), "HelperShape");
    }
}
