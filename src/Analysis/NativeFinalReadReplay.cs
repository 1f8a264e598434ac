/*
 * Re-runs analysis of a method whose emitted CIL reads fields listed in the map from
 * NativeEmbeddedArgumentReplay.EmittedFieldAccesses, and keeps the new body only if it stays
 * within the original's field, call and disclosure counts. Defer queues callers per application
 * context, and Finish drains that queue in a stable order, handing each method with matching ldfld
 * reads to TryRecover. While TryRecover runs, the caller sits in Active with the baseline's read
 * descriptors, which is what lets CanRead answer true during the recover callback. On rejection or
 * exception, the baseline body, warnings, invented-value flag and attributes are put back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFinalReadReplay
{
    /// <summary>
    /// Weak tables keyed by context, so entries do not keep an application or method alive.
    /// Deferred holds one concurrent set per application, where the byte values are unused. Active
    /// maps a method under replay to the ldfld descriptors it may re-read.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<MethodAnalysisContext, byte>> Deferred = new();
    private static readonly ConditionalWeakTable<MethodAnalysisContext, IReadOnlyList<IFieldDescriptor>> Active = new();

    internal static void Defer(MethodAnalysisContext caller)
    {
        // A caller already in Active is not queued again, so a method being replayed cannot
        // schedule itself. Without the Scalar value-model flag nothing is queued, and TryAdd makes
        // repeated calls a no-op.
        if (!Active.TryGetValue(caller, out _) && (caller.AppContext.ValueModel & ValueModelMode.Scalar) != 0)
            Deferred.GetOrCreateValue(caller.AppContext).TryAdd(caller, 0);
    }

    /// <summary>
    /// The access width must equal the field type's inline size at the binary's pointer size. For
    /// example, a 4-byte read of a field whose inline size is 8 is refused, as is any field whose
    /// size cannot be computed.
    /// </summary>
    internal static bool CanRead(MethodAnalysisContext caller, FieldAnalysisContext field, int width) =>
        Active.TryGetValue(caller, out var reads) && GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, caller.AppContext.Binary.PointerSizeBytes, 0, false, out var inline, out _) && width == inline && CanRead(caller, field);

    internal static bool CanRead(MethodAnalysisContext caller, FieldAnalysisContext field)
    {
        // Static fields and fields with any override (attributes, offset or type) are refused, as
        // is a caller with no AsmResolver method or module to resolve the descriptor against.
        if (!Active.TryGetValue(caller, out var reads) || field.IsStatic || field.OverrideAttributes != null || field.OverrideOffset != null || field.OverrideFieldType != null ||
            caller.GetExtraData<MethodDefinition>("AsmResolverMethod")?.DeclaringModule is not { } module) return false;
        // Fields match by signature equality against the module-resolved descriptor, and any
        // exception while building or comparing it counts as no match.
        try { return reads.Any(read => SignatureComparer.Default.Equals(read, field.ToFieldDescriptor(module))); }
        catch { return false; }
    }

    internal static void Finish(ApplicationAnalysisContext app, Action<MethodDefinition, MethodAnalysisContext> recover, Action<CilMethodBody> finish)
    {
        // The set is removed before the loop, so callers deferred during these recoveries go into
        // a fresh set that this call does not process.
        if (!Deferred.TryGetValue(app, out var callers)) return;
        Deferred.Remove(app);
        var runtime = app.GetExtraData<RuntimeContext>("AsmResolverRuntimeContext");
        // Sorting by native pointer, then assembly name, then full signature fixes the processing
        // order whatever order the concurrent set enumerates in.
        foreach (var caller in callers.Keys.OrderBy(method => method.UnderlyingPointer).ThenBy(method => method.DeclaringType?.DeclaringAssembly.Name, StringComparer.Ordinal).ThenBy(method => method.FullNameWithSignature, StringComparer.Ordinal))
            if (caller.GetExtraData<MethodDefinition>("AsmResolverMethod") is { CilMethodBody: { } body } method)
            {
                var inaccessible = NativeEmbeddedArgumentReplay.EmittedFieldAccesses(method, runtime);
                // Methods with no reported accesses, or with a void-local or unresolved: entry,
                // are skipped; TryRecover refuses the same entries.
                if (inaccessible.Count == 0 || inaccessible.Keys.Any(k => k == "void-local" || k.StartsWith("unresolved:", StringComparison.Ordinal))) continue;
                // Only ldfld operands whose full name is a key in the access map become replay
                // targets, and repeated reads collapse into one set entry.
                var reads = body.Instructions.Where(row => row.OpCode.Code == CilCode.Ldfld && row.Operand is IFieldDescriptor field && inaccessible.ContainsKey(field.FullName)).Select(row => ((IFieldDescriptor)row.Operand!).FullName).ToHashSet();
                if (reads.Count != 0) TryRecover(caller, method, reads, runtime, recover, finish);
            }
    }

    internal static bool TryRecover(MethodAnalysisContext caller, MethodDefinition method, HashSet<string> reads, RuntimeContext runtime, Action<MethodDefinition, MethodAnalysisContext> recover, Action<CilMethodBody> finish)
    {
        if ((caller.AppContext.ValueModel & ValueModelMode.Scalar) == 0 || method.CilMethodBody is not { } baseline || reads.Count == 0) return false;
        var fields = FieldOperations(baseline); var inaccessible = NativeEmbeddedArgumentReplay.EmittedFieldAccesses(method, runtime);
        // Each requested read must appear both in the access map and as an ldfld in the baseline,
        // using the FieldOperations key format: opcode name, colon, field full name.
        if (inaccessible.Keys.Any(k => k == "void-local" || k.StartsWith("unresolved:", StringComparison.Ordinal)) || reads.Any(field => !fields.ContainsKey(CilCode.Ldfld.ToString() + ":" + field) || !inaccessible.ContainsKey(field))) return false;
        var managed = baseline.Instructions.Where(row => row.OpCode.Code is CilCode.Call or CilCode.Callvirt or CilCode.Jmp or CilCode.Newobj).Select(row => row.Operand).OfType<IMethodDescriptor>().ToArray();
        // These snapshots are taken before anything is mutated and serve either as acceptance
        // limits or as restore points.
        var methodAttributes = method.CustomAttributes.ToArray(); var typeAttributes = method.DeclaringType.CustomAttributes.ToArray(); var allWarnings = caller.AnalysisWarnings; var watchdog = caller.InventedUnnameableValue; var disclosures = Disclosures(method);
        bool accepted = false;
        // Registration comes before recovery so CanRead can see these descriptors while recover
        // runs, and the finally block always removes it.
        Active.Add(caller, baseline.Instructions.Where(row => row.OpCode.Code == CilCode.Ldfld && row.Operand is IFieldDescriptor field && reads.Contains(field.FullName)).Select(row => (IFieldDescriptor)row.Operand!).ToArray());
        try
        {
            // Injected attributes are stripped so the rerun starts without them. For a lambda, the
            // type-level ones removed are those whose last fixed argument equals the method name.
            foreach (var attribute in method.CustomAttributes.Where(a => a.Constructor?.DeclaringType?.Namespace == "Cpp2ILInjected").ToArray()) method.CustomAttributes.Remove(attribute);
            if (method.RendersAsLambda())
                foreach (var attribute in method.DeclaringType.CustomAttributes.Where(a => a.Constructor?.DeclaringType?.Namespace == "Cpp2ILInjected" && (a.Signature?.FixedArguments.LastOrDefault()?.Element)?.ToString() == method.Name?.ToString()).ToArray()) method.DeclaringType.CustomAttributes.Remove(attribute);
            caller.ResetAnalysis();
            recover(method, caller);
            if (method.CilMethodBody is not { } candidate) return false;
            finish(candidate); InjectedMark.Flush();
            // Acceptance needs all of these: deferred embedded-argument work finishes, no baseline
            // managed call goes missing, and field accesses and disclosures do not exceed the
            // baseline per key. The requested reads and any Cpp2ILInjected field operations must
            // also map one-to-one onto baseline instructions.
            if (!NativeEmbeddedArgumentReplay.FinishDeferred(caller, method) || NativeEmbeddedArgumentReplay.MissingManagedCalls(method, managed).Count != 0 || !Within(NativeEmbeddedArgumentReplay.EmittedFieldAccesses(method, runtime), inaccessible) || !ReadOperationsPreserved(baseline, candidate, reads) || !Within(Disclosures(method), disclosures) || !ReadOperationsPreserved(baseline, candidate, InjectedFields(baseline, candidate))) return false;
            accepted = true;
            return true;
        }
        catch (Exception) { return false; }
        finally
        {
            Active.Remove(caller);
            // This runs on every exit, including early returns and caught exceptions.
            NativeEmbeddedArgumentReplay.FinishDeferred(caller, method);
            if (!accepted)
            {
                InjectedMark.Flush();
                // Rollback restores the body only when recovery replaced it, then rebuilds both
                // attribute lists from the snapshots in their original order.
                if (!ReferenceEquals(method.CilMethodBody, baseline)) method.CilMethodBody = baseline;
                caller.AnalysisWarnings = allWarnings; caller.InventedUnnameableValue = watchdog;
                method.CustomAttributes.Clear();
                foreach (var attribute in methodAttributes) method.CustomAttributes.Add(attribute);
                method.DeclaringType.CustomAttributes.Clear();
                foreach (var attribute in typeAttributes) method.DeclaringType.CustomAttributes.Add(attribute);
            }
        }
    }

    private static HashSet<string> InjectedFields(CilMethodBody baseline, CilMethodBody candidate)
    {
        // Fields from either body count, so injected operations present on only one side are still
        // compared.
        return baseline.Instructions.Concat(candidate.Instructions).Select(row => row.Operand).OfType<IFieldDescriptor>().Where(field => field.DeclaringType?.Namespace == "Cpp2ILInjected").Select(field => field.FullName).ToHashSet();
    }

    internal static Dictionary<string, int> Disclosures(MethodDefinition method)
    {
        var attributes = method.CustomAttributes.AsEnumerable();
        if (method.RendersAsLambda()) attributes = attributes.Concat(method.DeclaringType.CustomAttributes.Where(attribute => (attribute.Signature?.FixedArguments.LastOrDefault()?.Element)?.ToString() == method.Name?.ToString()));
        var result = new Dictionary<string, int>();
        foreach (var attribute in attributes)
        {
            var type = attribute.Constructor?.DeclaringType;
            if (type is not null && type.Namespace == "Cpp2ILInjected")
            {
                var first = attribute.Signature?.FixedArguments.FirstOrDefault()?.Element;
                // The first fixed argument is used as a weight when it is an int, floored at 1. An
                // argument of 3 adds 3, while 0, -2 or a non-int argument adds 1.
                int count = first is int value ? value : 1;
                result[type.FullName] = result.GetValueOrDefault(type.FullName) + Math.Max(1, count);
            }
        }
        return result;
    }

    internal static bool ReadOperationsPreserved(CilMethodBody baseline, CilMethodBody candidate, ISet<string> reads)
    {
        // This is a multiset check. Each candidate access must consume a distinct baseline
        // instruction with the same opcode and field, so the candidate may have fewer accesses but
        // not more. Two baseline ldfld X against three candidate ldfld X fails.
        var originals = baseline.Instructions.Where(row => row.Operand is IFieldDescriptor field && reads.Contains(field.FullName)).ToList();
        foreach (var row in candidate.Instructions)
            if (row.Operand is IFieldDescriptor field && reads.Contains(field.FullName))
            {
                var index = originals.FindIndex(old => old.OpCode.Code == row.OpCode.Code && SignatureComparer.Default.Equals((IFieldDescriptor)old.Operand!, field));
                if (index < 0) return false;
                originals.RemoveAt(index);
            }
        return true;
    }
    internal static Dictionary<string, int> FieldOperations(CilMethodBody body)
    {
        var result = new Dictionary<string, int>();
        foreach (var row in body.Instructions)
            if (row.Operand is IFieldDescriptor field)
            {
                string key = row.OpCode.Code + ":" + field.FullName;
                result[key] = result.GetValueOrDefault(key) + 1;
            }
        return result;
    }
    /// <summary>
    /// Every candidate key must exist in the baseline with a count no larger than the baseline's.
    /// An empty candidate always passes.
    /// </summary>
    internal static bool Within(Dictionary<string, int> candidate, Dictionary<string, int> baseline) => candidate.All(p => baseline.TryGetValue(p.Key, out int b) && p.Value <= b);
}
