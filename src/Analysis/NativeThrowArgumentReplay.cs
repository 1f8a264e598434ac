/*
 * Runs a method's analysis as a baseline pass and a pass that retains native throw-call arguments,
 * and keeps the retained pass only when it passes checks. During a run, the analysis and emitter
 * hooks (CanRetain, AllowsSite, Retained, Observed, PlaceholderEmitted, BodyGenerated) reach a
 * per-method State registered in States. The Run* drivers order the passes and use reset and save
 * callbacks to rebuild or restore results. A retained pass is accepted only if ValidThrows holds
 * and Narrowings shows no reference narrowing beyond the baseline's counts; otherwise the baseline
 * result is restored or recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

internal static class NativeThrowArgumentReplay
{
    /// <summary>
    /// Weakly keyed by method. An entry exists only between registration in Analyze or
    /// RunEmittedBaseline and the finally that removes it, so every hook does nothing outside a
    /// run.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, State> States = [];

    internal sealed class State
    {
        /// <summary>
        /// Set by CanRetain once the analysis asks about retaining. The drivers skip any retained
        /// pass while it stays false.
        /// </summary>
        internal bool Candidate;
        /// <summary>
        /// True during the retained pass. Retained records into Calls only while it is set, and
        /// Observed records into BaselineObserved only while it is clear.
        /// </summary>
        internal bool Enabled;
        /// <summary>
        /// Null means every site is allowed. It is set to a proven subset of sites for a narrowed
        /// rerun.
        /// </summary>
        internal HashSet<ulong>? AllowedCalls;
        /// <summary>
        /// BaselineConsumed holds the observed addresses that no longer have a non-Nop instruction
        /// after the baseline pass; CaptureConsumed fills it.
        /// </summary>
        internal readonly HashSet<ulong> Calls = [], BaselineObserved = [], BaselineConsumed = [];
        internal readonly List<CilInstruction> Placeholders = [];
        internal CilMethodBody? GeneratedBody;

        /// <summary>
        /// A site is allowed only in the retained pass, and then either unrestricted or listed in
        /// AllowedCalls.
        /// </summary>
        internal bool Allows(ulong site) => this.Enabled && (this.AllowedCalls is null || this.AllowedCalls.Contains(site));
    }

    internal static void PlaceholderEmitted(MethodAnalysisContext method, CilInstruction instruction)
    {
        if (States.TryGetValue(method, out var state))
            state.Placeholders.Add(instruction);
    }

    internal static void BodyGenerated(MethodAnalysisContext method, CilMethodBody body)
    {
        if (States.TryGetValue(method, out var state))
            state.GeneratedBody = body;
    }

    /// <summary>
    /// Matches by reference, so a placeholder counts only if that exact instruction object is still
    /// in the body. A null body gives false.
    /// </summary>
    internal static bool HasEmittedPlaceholder(State state, CilMethodBody? body)
        => body is not null && state.Placeholders.Any(marker => body.Instructions.Any(row => ReferenceEquals(row, marker)));

    internal static void AnalyzeAndEmit(MethodAnalysisContext method, MethodDefinition definition, Action analyze, Action emit)
    {
        var state = new State();
        RunEmittedBaseline(state, method, definition, analyze, emit,
            () =>
            {
                // Runs after the baseline analysis. It records consumed calls first so that later
                // ValidThrows and ProvenSites calls can use them, then asks whether every
                // constructor call is representable and an unresolved throw call remains.
                if (method.ControlFlowGraph is null)
                    return false;
                CaptureConsumed(state, method.ControlFlowGraph.Instructions);
                return ConstructorsRepresentable(method)
                    && HasPendingThrow(method.ControlFlowGraph.Instructions, target => NativeThrowHelpers.RequiresCallerValidation(method.AppContext, target));
            },
            () => Narrowings(method),
            () => ValidThrows(method, state.Calls, state.BaselineConsumed),
            () => ProvenSites(method, state.Calls, state.BaselineConsumed)
        );
    }

    /// <summary>
    /// Wraps analysis and emission. The baseline emits inside replay, and its failure can be held
    /// back; an accepted retained pass emits once, after RunBaselineFirst returns.
    /// </summary>
    internal static void RunEmittedBaseline(State state, MethodAnalysisContext method, MethodDefinition definition,
        Action analyze, Action emit, Func<bool> needsRepair, Func<Dictionary<string, int>?> narrowings, Func<bool> validThrows,
        Func<HashSet<ulong>?>? provenSites = null)
    {
        States.Add(method, state);
        // Attributes as they were before any pass, so reset can put them back after a baseline
        // emit has changed them.
        var originalAttributes = definition.CustomAttributes.ToArray();

        InjectedMark.EmissionCapture? baselineMarks = null;
        Dictionary<string, int>? baselineNarrowings = null;
        ExceptionDispatchInfo? baselineEmissionFailure = null;
        var repairable = false;
        try
        {
            void replay()
            {
                try
                {
                    analyze();
                }
                finally
                {
                    // Cleared even when analyze throws.
                    method.InitialMemorySsa = null;
                }

                // The retained pass stops here without emitting.
                if (state.Enabled)
                    return;

                try
                {
                    // Any exception while checking makes the baseline non-repairable, so it just
                    // emits.
                    repairable = state.Candidate && needsRepair();
                    if (repairable)
                        baselineNarrowings = narrowings();
                }
                catch
                {
                    repairable = false;
                }

                if (repairable)
                    baselineMarks = new InjectedMark.EmissionCapture(definition, false);
                // An emit failure is held back only when the baseline is repairable, its
                // narrowings exist, and the generated body is the definition's body and still
                // holds a placeholder. Any other failure propagates at once.
                try
                {
                    emit();
                }
                catch (Exception ex) when (repairable && baselineNarrowings is not null
                    && ReferenceEquals(state.GeneratedBody, definition.CilMethodBody)
                    && HasEmittedPlaceholder(state, definition.CilMethodBody))
                {
                    baselineEmissionFailure = ExceptionDispatchInfo.Capture(ex);
                }
            }

            // While not enabled, narrowings returns the value cached inside replay before emit; in
            // the retained pass it computes a fresh one. needsRepair requires the baseline emit to
            // have left a placeholder in the current body.
            RunBaselineFirst(state, replay,
                () =>
                {
                    // Reset discards the analysis and the emitted body, and restores the original
                    // attributes.
                    method.ResetAnalysis();
                    definition.CilMethodBody = new();
                    definition.CustomAttributes.Clear();
                    foreach (var attr in originalAttributes) definition.CustomAttributes.Add(attr);
                },
                () => state.Enabled ? narrowings() : baselineNarrowings,
                validThrows,
                () =>
                {
                    // Captures the baseline's analysis, body and attributes, and returns an action
                    // that restores all three when the retained pass is rejected.
                    var analysis = CompletedAnalysisSnapshot.Save(method);
                    var body = definition.CilMethodBody;
                    var attributes = definition.CustomAttributes.ToArray();
                    return () =>
                    {
                        analysis();
                        definition.CilMethodBody = body;
                        definition.CustomAttributes.Clear();
                        foreach (var attr in attributes) definition.CustomAttributes.Add(attr);
                    };
                },
                () => repairable && HasEmittedPlaceholder(state, definition.CilMethodBody),
                null,
                provenSites);

            // A held failure is rethrown with its original stack only when the baseline was kept;
            // an accepted retained pass replaces it.
            if (!state.Enabled)
                baselineEmissionFailure?.Throw();

            if (state.Enabled)
            {
                // The accepted pass's marks are committed even if emit throws.
                using var repairMarks = new InjectedMark.EmissionCapture(definition, false);
                try
                {
                    emit();
                }
                finally { repairMarks.Commit(); }
            }
        }
        finally
        {
            // Baseline marks are committed only if the baseline result was kept. Disposal and
            // deregistration happen in every case.
            if (!state.Enabled)
                baselineMarks?.Commit();
            baselineMarks?.Dispose();
            States.Remove(method);
        }
    }

    /// <summary>
    /// Asking marks the method as a candidate, which is what lets a driver try the retained pass.
    /// The answer is true only during that pass.
    /// </summary>
    internal static bool CanRetain(MethodAnalysisContext method)
    {
        if (!States.TryGetValue(method, out var state)) return false;
        state.Candidate = true;
        return state.Enabled;
    }

    internal static bool AllowsSite(MethodAnalysisContext method, ulong site)
        => States.TryGetValue(method, out var state) && state.Allows(site);

    /// <summary>
    /// Records the call's address only when its first operand is a native target that requires
    /// caller validation.
    /// </summary>
    internal static void Retained(MethodAnalysisContext method, Instruction call)
    {
        if (States.TryGetValue(method, out var state) && state.Enabled && call.Operands[0] is ulong callee
            && NativeThrowHelpers.RequiresCallerValidation(method.AppContext, callee))
            state.Calls.Add(call.Address);
    }

    internal static void Observed(MethodAnalysisContext method, Instruction call)
    {
        if (States.TryGetValue(method, out var state) && !state.Enabled && call.Operands[0] is ulong callee
            && NativeThrowHelpers.RequiresCallerValidation(method.AppContext, callee))
            state.BaselineObserved.Add(call.Address);
    }

    /// <summary>
    /// Example: observed {0x10, 0x20} with a non-Nop row still at 0x10 gives consumed {0x20}.
    /// Address 0 is dropped, matching ValidThrows' rejection of site 0.
    /// </summary>
    internal static void CaptureConsumed(State state, IEnumerable<Instruction> completed)
    {
        state.BaselineConsumed.Clear();
        state.BaselineConsumed.UnionWith(state.BaselineObserved);
        state.BaselineConsumed.ExceptWith(completed.Where(row => row.OpCode != OpCode.Nop).Select(row => row.Address));
        state.BaselineConsumed.Remove(0);
    }

    /// <summary>
    /// Analysis-only counterpart of AnalyzeAndEmit. needsRepair is checked before CaptureConsumed
    /// runs as the baselineCompleted step.
    /// </summary>
    internal static void Analyze(MethodAnalysisContext method, Action analyze)
    {
        var state = new State();
        States.Add(method, state);
        try
        {
            RunBaselineFirst(state, () =>
            {
                try { analyze(); }
                finally { method.InitialMemorySsa = null; }
            }, method.ResetAnalysis, () => Narrowings(method),
                () => ValidThrows(method, state.Calls, state.BaselineConsumed), () => CompletedAnalysisSnapshot.Save(method), () => ConstructorsRepresentable(method)
                    && method.ControlFlowGraph is not null
                    && HasPendingThrow(method.ControlFlowGraph.Instructions, target => NativeThrowHelpers.RequiresCallerValidation(method.AppContext, target)),
                () => CaptureConsumed(state, method.ControlFlowGraph!.Instructions), () => ProvenSites(method, state.Calls, state.BaselineConsumed));
        }
        finally { States.Remove(method); }
    }

    /// <summary>
    /// A CallVoid whose only operand is a target needing validation is a throw call whose argument
    /// was not recovered.
    /// </summary>
    internal static bool HasPendingThrow(IEnumerable<Instruction> rows, Func<ulong, bool> requiresValidation)
        => rows.Any(row => row is { OpCode: OpCode.CallVoid, Operands.Count: 1 }
            && row.Operands[0] is ulong target && requiresValidation(target));

    /// <summary>
    /// Runs the baseline first and the retained pass second; Enabled is false on every path that
    /// keeps the baseline.
    /// </summary>
    internal static void RunBaselineFirst(State state, Action analyze, Action reset,
        Func<Dictionary<string, int>?> narrowings, Func<bool> validThrows, Func<Action> save,
        Func<bool> needsRepair, Action? baselineCompleted = null, Func<HashSet<ulong>?>? provenSites = null)
    {
        state.Enabled = false;
        analyze();
        // If the analysis never called CanRetain, the baseline stands as is.
        if (!state.Candidate)
            return;
        Action baseSave;
        Dictionary<string, int>? baseline;
        try
        {
            // The order is needsRepair, then baseline narrowings, then baselineCompleted, then
            // save. An exception at any step keeps the baseline.
            if (!needsRepair())
                return;
            baseline = narrowings();
            if (baseline is null)
                return;
            baselineCompleted?.Invoke();
            baseSave = save();
        }
        catch
        {
            return;
        }
        state.Enabled = true;
        state.Calls.Clear();
        // Calls is cleared before reset so that only this pass's retained sites count.
        reset();
        HashSet<ulong>? proven = null;
        try
        {
            analyze();
            if (HardAccepted())
                return;
            proven = provenSites?.Invoke();
        }
        catch { }
        // Example: Calls {A, B, C} with proven {A, C} gives a rerun limited to A and C. That rerun
        // is accepted only if it retains exactly A and C and passes HardAccepted.
        if (proven is { Count: > 0 } && proven.Count < state.Calls.Count && proven.IsSubsetOf(state.Calls))
        {
            state.AllowedCalls = [.. proven];
            state.Calls.Clear();
            reset();
            try
            {
                analyze();
                if (state.Calls.SetEquals(proven) && HardAccepted()) return;
            }
            catch { }
        }
        // Rejected: restore the saved baseline. AllowedCalls is cleared, so the next run starts
        // unrestricted.
        state.Enabled = false;
        state.AllowedCalls = null;
        state.Calls.Clear();
        baseSave();

        // Example: baseline {"1A:X->Y": 1}. A replay of {"1A:X->Y": 1} passes; {"1A:X->Y": 2} or
        // any new key fails. An empty Calls set always fails.
        bool HardAccepted() => state.Calls.Count != 0 && validThrows() && narrowings() is { } replay && replay.All(p => baseline.TryGetValue(p.Key, out var allowed) && p.Value <= allowed);
    }

    /// <summary>
    /// Runs the retained pass first and saves it, then the baseline, then restores the candidate
    /// for checking. Giving baselineCompleted or provenSites keeps a baseline snapshot and skips
    /// the early narrowing check.
    /// </summary>
    internal static void RunCandidateFirst(State state, Action analyze, Action reset,
        Func<Dictionary<string, int>?> narrowings, Func<bool> validThrows, Func<Action> save,
        Action? baselineCompleted = null, Func<HashSet<ulong>?>? provenSites = null)
    {
        state.Enabled = true;
        var preserveBaseline = baselineCompleted is not null || provenSites is not null;
        Dictionary<string, int>? candidateNarrowings = null;
        Action? candidateSave = null;
        var observed = new HashSet<ulong>();
        // An exception here is swallowed only if the analysis already asked CanRetain;
        // candidateSave then stays null, so the baseline result stands.
        try
        {
            analyze();
            // Returns with Enabled still true and the candidate's own result in place.
            if (!state.Candidate || state.Calls.Count == 0) return;
            if (validThrows() || preserveBaseline)
            {
                candidateNarrowings = narrowings();
                if (candidateNarrowings is not null || preserveBaseline)
                {
                    observed.UnionWith(state.Calls);
                    candidateSave = save();
                }
            }
        }
        catch when (state.Candidate) { }
        state.Enabled = false;
        state.Calls.Clear();
        reset();
        analyze();
        // No saved candidate, so the baseline computed just above is the result.
        if (candidateSave is null) return;
        Dictionary<string, int>? baseline;
        try { baseline = narrowings(); if (baseline is not null) baselineCompleted?.Invoke(); }
        catch { return; }
        if (baseline is null) return;
        // Without preserveBaseline, the candidate's narrowings must each fit within the baseline's
        // counts before any restore happens.
        if (!preserveBaseline && (candidateNarrowings is null || !candidateNarrowings.All(p => baseline.TryGetValue(p.Key, out var allowed) && p.Value <= allowed))) return;
        var baseSave = preserveBaseline ? save() : null;
        candidateSave();
        state.Enabled = true;
        // Calls is refilled from the candidate's recorded sites, because the baseline pass cleared
        // it.
        state.Calls.UnionWith(observed);

        HashSet<ulong>? proven = null;
        // Set false for the restricted rerun and set true only if that analyze completes.
        var validated = true;
        try
        {
            if (HardAccepted()) return;
            proven = provenSites?.Invoke();
        }
        catch { }
        if (proven is { Count: > 0 } && proven.Count < observed.Count && proven.IsSubsetOf(observed))
        {
            state.AllowedCalls = [.. proven];
            state.Calls.Clear();
            reset();
            validated = false;
            try
            {
                analyze();
                validated = true;
                if (state.Calls.SetEquals(proven) && HardAccepted()) return;
            }
            catch { }
        }
        state.Enabled = false;
        state.AllowedCalls = null;
        state.Calls.Clear();
        // The baseline snapshot is restored only after a completed pass; otherwise the baseline is
        // recomputed by reset and analyze.
        if (validated && baseSave is not null)
            baseSave();
        else
        {
            reset();
            analyze();
        }

        // Unlike RunBaselineFirst's check, an empty Calls set does not fail here.
        bool HardAccepted() => validThrows() && narrowings() is { } replay && replay.All(p => baseline.TryGetValue(p.Key, out var allowed) && p.Value <= allowed);
    }

    /// <summary>
    /// Runs the first analyze under whatever Enabled value the caller left, and does not clear
    /// Calls before the retained pass.
    /// </summary>
    internal static void RunAnalyses(State state, Action analyze, Action reset, Func<Dictionary<string, int>?> narrowings,
        Func<bool> validThrows, Action? baselineCompleted = null, Func<HashSet<ulong>?>? provenSites = null, Func<Action>? saveBaseline = null)
    {
        analyze();
        if (!state.Candidate) return;
        Dictionary<string, int>? baseline;
        try
        {
            baseline = narrowings();
            if (baseline is not null)
                baselineCompleted?.Invoke();
        }
        catch
        {
            return;
        }
        if (baseline is null)
            return;
        var baseSave = saveBaseline?.Invoke();
        state.Enabled = true;
        reset();
        HashSet<ulong>? proven = null;
        // Stays false if the retained analyze throws. The fallback then re-analyzes instead of
        // restoring the snapshot.
        var validated = false;
        try
        {
            analyze();
            validated = true;
            if (HardAccepted()) return;
            proven = provenSites?.Invoke();
        }
        catch
        {
        }
        // Same narrowing step as RunBaselineFirst: a proper, non-empty subset of the retained
        // sites earns one restricted rerun.
        if (proven is { Count: > 0 } && proven.Count < state.Calls.Count && proven.IsSubsetOf(state.Calls))
        {
            state.AllowedCalls = [.. proven];
            state.Calls.Clear();
            reset();
            validated = false;
            try { analyze();
                validated = true;
                if (state.Calls.SetEquals(proven) && HardAccepted()) return; }
            catch { }
        }
        state.Enabled = false;
        state.AllowedCalls = null;
        state.Calls.Clear();
        if (validated && baseSave is not null)
        {
            baseSave();
            return;
        }
        reset();
        analyze();
        return;

        bool HardAccepted() => validThrows() && narrowings() is { } replay
            && replay.All(p => baseline.TryGetValue(p.Key, out var allowed) && p.Value <= allowed);
    }

    /// <summary>
    /// Keeps each site that passes ValidThrows alone, so a set of sites can fail while a subset of
    /// them passes.
    /// </summary>
    internal static HashSet<ulong> ProvenSites(MethodAnalysisContext method, HashSet<ulong> sites, ISet<ulong>? baselineConsumed = null)
        => [.. sites.Where(site => ValidThrows(method, [site], baselineConsumed))];

    /// <summary>
    /// Gives the static type an operand holds, or null for any other operand kind.
    /// </summary>
    private static TypeAnalysisContext? View(object? operand) => operand switch { LocalVariable l => l.Type, FieldReference f => f.Field.FieldType, FieldAnalysisContext f => f.FieldType, _ => null };

    /// <summary>
    /// Counts reference-type assignments the analysis could not prove assignable, keyed by address
    /// and type pair. Null means no graph, or a call row too short to read.
    /// </summary>
    internal static Dictionary<string, int>? Narrowings(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is null)
            return null;
        var result = new Dictionary<string, int>();
        // Locals bound to named call results take the call's type instead of the local's declared
        // type.
        var namedCallResults = NativeEmbeddedMethodConsumers.NamedCallResults(method);
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            TypeAnalysisContext? destination, replacement;
            string key;
            switch (instruction.OpCode)
            {
                case OpCode.Move when instruction.Operands.Count == 2:
                    destination = View(instruction.Operands[0]);
                    replacement = instruction.Operands[1] is LocalVariable callResultSource && namedCallResults.TryGetValue(callResultSource, out var callResult)
                        ? callResult : View(instruction.Operands[1]);
                    break;
                case OpCode.Call:
                {
                    if (instruction.Operands[0] is not MethodAnalysisContext callee)
                        continue;
                    // A resolved call with no destination operand makes the whole result null,
                    // which HardAccepted and the drivers treat as failure.
                    if (instruction.Operands.Count < 2)
                        return null;
                    destination = View(instruction.Operands[1]);
                    replacement = callee.ReturnType;
                    break;
                }
                default:
                    continue;
            }
            // Value types, unknown types and provably assignable pairs are not narrowings.
            if (destination is null || destination.IsValueType || replacement is null || replacement.IsValueType || replacement.IsAssignableTo(destination))
                continue;
            // Example: a Move at 0x1A from a System.Object local into a System.String local gives
            // "1A:System.Object->System.String". Repeats at the same address raise the count.
            key = instruction.Address.ToString("X") + ":" + replacement.FullName + "->" + destination.FullName;
            result[key] = result.GetValueOrDefault(key) + 1;
        }
        return result;
    }

    /// <summary>
    /// Every listed call row must be a two-operand CallVoid whose argument is a managed exception
    /// value. Every instruction at a listed address is checked, not just the first.
    /// </summary>
    internal static bool ValidThrows(MethodAnalysisContext method, HashSet<ulong> sites, ISet<ulong>? baselineConsumed = null)
    {
        // Address 0 means no address, so any such site fails the check.
        if (sites.Contains(0) || method.ControlFlowGraph is null || !ConstructorsRepresentable(method))
            return false;
        var remaining = new HashSet<ulong>(sites);
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            if (!sites.Contains(instruction.Address) || !instruction.IsCall)
                continue;
            if (instruction.OpCode != OpCode.CallVoid || instruction.Operands.Count != 2
                || !NativeThrowHelpers.IsExceptionType(method.AppContext, View(instruction.Operands[1]))
                || !ManagedValueSource(method, instruction.Operands[1], []))
            {
                return false;
            }
            remaining.Remove(instruction.Address);
        }
        // Sites with no call row left pass only if the baseline also consumed them and no non-Nop
        // row remains at those addresses. An empty set of sites passes.
        if (remaining.Count != 0)
            return baselineConsumed is not null && remaining.IsSubsetOf(baselineConsumed) && !method.ControlFlowGraph.Instructions.Any(row => row.OpCode != OpCode.Nop && remaining.Contains(row.Address));
        return true;
    }

    /// <summary>
    /// Decides whether a value comes from managed code: static fields, parameters, this, or locals
    /// whose every write is a construction, a compatible call result, or a copy or cast of such a
    /// value.
    /// </summary>
    internal static bool ManagedValueSource(MethodAnalysisContext method, object? value, HashSet<LocalVariable> seen)
    {
        switch (value)
        {
            case FieldAnalysisContext field:
                return field.IsStatic;
            case FieldReference field when field.IsStaticRooted:
                return true;
            case FieldReference { Local: { } owner }:
                return ManagedValueSource(method, owner, seen);
            // seen stops cycles: a local met again on the same path fails the Add and falls to
            // false.
            case LocalVariable { Type: { } expected } local when method.ControlFlowGraph is not null && seen.Add(local):
                if (local.ParameterIndex >= 0 && local.ParameterIndex < method.Parameters.Count)
                    return method.Parameters[local.ParameterIndex].ParameterType.IsAssignableTo(expected);
                if (local.IsThis && !method.IsStatic && method.DeclaringType is { } declaring)
                    return declaring.IsAssignableTo(expected);
                // A local with no writes is rejected.
                var writes = method.ControlFlowGraph.Instructions.Where(r => ReferenceEquals(r.Destination, local)).ToArray();
                // Each branch gets its own copy of seen, so two writes that share a source do not
                // block each other.
                return writes.Length > 0 && writes.All(row => row.OpCode switch
                {
                    OpCode.Call when row.Operands[0] is MethodAnalysisContext callee => row.Operands.Contains("$object-construction") || callee.ReturnType!.IsAssignableTo(expected),
                    OpCode.Newobj => true,
                    OpCode.Move when row.Operands.Count == 2 => ManagedValueSource(method, row.Operands[1], [.. seen]),
                    OpCode.AsInstance or OpCode.CastClass when row.Operands.Count >= 2 => ManagedValueSource(method, row.Operands[1], [.. seen]),
                    _ => false,
                });
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns false on the first call to an instance reference-type .ctor that is neither an
    /// object construction nor constructor chaining on this.
    /// </summary>
    internal static bool ConstructorsRepresentable(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is null)
            return false;
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            if (!instruction.IsCall)
                continue;
            if (instruction.Operands[0] is not MethodAnalysisContext callee || callee.Name != ".ctor" || callee.IsStatic
                || callee.DeclaringType is not { } target || target.IsValueType)
                continue;
            // Calls marked as object construction are allocations with initialization, so they
            // pass.
            if (instruction.OpCode == OpCode.Call && instruction.Operands.Contains("$object-construction"))
                continue;
            // The receiver sits after the marker slot in a Call row and first in other call rows.
            var thisOperand = instruction.OpCode == OpCode.Call ? 2 : 1;
            // Example: a derived type's instance .ctor calling its base .ctor on this passes.
            // Calling a .ctor on any other local fails.
            if (method.Name == ".ctor" && !method.IsStatic && method.DeclaringType is { } declaring && declaring.IsAssignableTo(target) && instruction.Operands.Count > thisOperand && instruction.Operands[thisOperand] is LocalVariable { IsThis: true })
                continue;
            return false;
        }

        return true;
    }
}
