using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

// Bodies the emission proof refused for field or method access are kept per application and,
// once all methods are done, retried with the ordinary accessor recognition. A retried body is
// kept only when the proof then accepts it; otherwise the previous body is restored.
internal static class ScheduledBitmapAccessorRetry
{
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentBag<Pending>> Attempts = new();

    internal static void Capture(MethodAnalysisContext context, MethodDefinition method,
        ScheduledBitmapEmissionProof.RefusedException refusal)
    {
        if (refusal.Refusal is not ("field-access" or "method-access")) return;
        if (method.CilMethodBody is not { } body) return;
        if (context.InventedUnnameableValue || IlGenerator.FabricatedValuesInMethod != 0) return;
        if (SlotWidthCensus.Collect(context).Any(slot => slot[0] is '=' or '?' or '~')) return;

        Attempts.GetValue(context.AppContext, _ => new()).Add(new(method, body));
    }

    // Methods that already carry an injected marker are left as they are.
    internal static void Finish(ApplicationAnalysisContext context)
    {
        if (!Attempts.TryGetValue(context, out var pending)) return;

        foreach (var (method, attempt) in pending)
        {
            if (method.CustomAttributes.Any(attribute =>
                    attribute.Constructor?.DeclaringType?.Namespace == "Cpp2ILInjected"
                    && attribute.Constructor.DeclaringType.Name?.Value is "FabricatedValueAttribute"
                        or "SlotWidthLossAttribute" or "NullDereferenceAttribute"))
                continue;

            if (TryRecover(method, attempt, AutoPropertyAccess.Run))
                SynthesisedBodyCensus.Note(method, "gc-accessor-retry");
        }

        Attempts.Remove(context);
    }

    internal static bool TryRecover(MethodDefinition method, CilMethodBody attempt,
        Action<CilMethodBody> ordinaryAccessors)
    {
        var original = method.CilMethodBody;
        method.CilMethodBody = attempt;
        try
        {
            ordinaryAccessors(attempt);
            if (ScheduledBitmapEmissionProof.Check(attempt, out _,
                    certifyAggregateHomes: true))
                return true;
        }
        catch (Exception) { }
        method.CilMethodBody = original;
        return false;
    }

    private sealed record Pending(MethodDefinition Method, CilMethodBody Attempt);
}
