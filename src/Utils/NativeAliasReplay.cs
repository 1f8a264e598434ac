/*
 * Runs a method's analysis in up to three passes so that calls through native aliases can be
 * resolved to certified managed targets, and falls back to plain analysis when that evidence
 * cannot be kept. Per-method State lives in a weak table only while AnalyzeAliases runs. Survey,
 * Complete, TryResolve, PreserveComponentArithmetic, ValidateFinal and Trace all branch on that
 * state's Surveying flag. The first pass surveys candidates and certifies calls. If any candidate
 * was found, the method is reset and replayed with those certificates, and a refused replay
 * triggers a final run without aliases. A second weak table marks methods that are inside an
 * emission transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils;

internal static class NativeAliasReplay
{
    /// <summary>
    /// Only the presence of a key matters here; the stored object is never read.
    /// </summary>
    internal static bool IsEmitting(MethodAnalysisContext method) => EmissionTransactions.TryGetValue(method, out _);

    internal static void Analyze(MethodAnalysisContext method)
    {
        NativeEmbeddedArgumentReplay.Analyze(method, () =>
        {
            AnalyzeAliases(method);
        });
    }

    /// <summary>
    /// Alias analysis runs innermost, after embedded-argument replay and inside the throw-argument
    /// replay, all within one emission transaction.
    /// </summary>
    internal static void AnalyzeAndEmit(MethodAnalysisContext method, global::AsmResolver.DotNet.MethodDefinition definition, Action emit)
    {
        RunEmissionTransaction(method, definition, () =>
        {
            NativeThrowArgumentReplay.AnalyzeAndEmit(method, definition, () =>
            {
                NativeEmbeddedArgumentReplay.Analyze(method, () => AnalyzeAliases(method));
            }, emit);
        });
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws if the key is already present, so this must not be
    /// re-entered for the same method while a transaction is open.
    /// </summary>
    internal static void RunEmissionTransaction(MethodAnalysisContext method, global::AsmResolver.DotNet.MethodDefinition definition,
        Action transaction)
    {
        EmissionTransactions.Add(method, new());
        try
        {
            // Min/max emission wraps finite-field emission, which in turn wraps the caller's
            // transaction.
            ScalarMinMaxEmission.Generate(method, definition, () =>
                FiniteScalarFieldEmission.Generate(method, definition, transaction));
        }
        finally
        {
            // Runs in finally so the emitting mark is cleared even when emission throws.
            _ = EmissionTransactions.Remove(method);
        }
    }

    /// <summary>
    /// Unlike the parameterless overload, this wraps the caller's analyze action and performs no
    /// alias analysis.
    /// </summary>
    internal static void Analyze(MethodAnalysisContext method, Action analyze)
    {
        NativeThrowArgumentReplay.Analyze(method, () =>
            NativeEmbeddedArgumentReplay.Analyze(method, analyze));
    }

    private static void AnalyzeAliases(MethodAnalysisContext method)
    {
        // Setting the variable to "0" skips the alias state entirely, so every State-based query
        // sees no entry for this method.
        if (Environment.GetEnvironmentVariable("CPP2IL_NATIVE_ALIAS_PROOF") == "0")
        {
            method.Analyze();
            return;
        }
        var state = new State();
        States.Add(method, state);
        try
        {
            RunAnalyses(state, method.Analyze, method.ResetAnalysis, exception =>
            {
                Logger.WarnNewline($"Native alias evidence analysis refused for {method.FullName}: {exception.GetType().Name}; retrying without aliases.");
                LayoutProbe.RecordNote("native-alias-analysis-refused", method.FullName, exception.GetType().Name);
            });
        }
        finally
        {
            // Frames may still be undisposed if a pass threw before Complete disposed them.
            foreach (var captured in state.ReplayFrames) captured.Dispose();
            _ = States.Remove(method);
        }
    }

    /// <summary>
    /// First pass: Surveying is true, so Survey collects candidates and Complete certifies calls.
    /// If this pass throws after a candidate was retained, the evidence is dropped and the method
    /// is analyzed once more with Surveying off and no certificates. If no candidate was retained,
    /// the exception propagates unchanged.
    /// </summary>
    internal static void RunAnalyses(State state, Action analyze, Action reset, Action<Exception> reportRefusal)
    {
        try { analyze(); }
        catch (Exception exception) when (state.Retained)
        {
            state.Certificates.Clear();
            state.Evidence.Clear();
            state.Surveying = false;
            reportRefusal(exception);
            reset();
            analyze();
            return;
        }
        // Leaving survey mode before the next pass is what switches Survey and Complete into
        // capture and validation behaviour.
        state.Surveying = false;
        // With zero candidates the first pass already stands, so no replay is done.
        if (!state.Retained) return;
        reset();
        // Replay pass: certificates from the survey now resolve calls through TryResolve. For
        // example, if Complete finds a refusal reason and throws ReplayRefusedException, the
        // handler below clears everything and a third analyze runs in which TryResolve finds no
        // certificate.
        try
        {
            analyze();
        }
        catch (Exception exception) when (exception is ReplayRefusedException || state.ReplayFrames.Count != 0)
        {
            foreach (var captured in state.ReplayFrames) captured.Dispose();
            state.ReplayFrames.Clear();
            state.Evidence.Clear();
            state.Certificates.Clear();
            state.ReplayRefusal = null;
            reportRefusal(exception);
            reset();
            analyze();
        }
    }

    /// <summary>
    /// Returns a proof only in survey mode. In replay mode it instead tries to capture a frame for
    /// each certified call and returns null.
    /// </summary>
    internal static NativeAliasReceiverProof? Survey(MethodAnalysisContext method)
    {
        if (!States.TryGetValue(method, out var state)) return null;
        if (!state.Surveying)
        {
            foreach (var evidence in state.Evidence)
            {
                if (NativeAliasReplayFrame.TryCapture(method.ControlFlowGraph!, method.FrameAccessWidths,
                        evidence, out var captured, out var reason)) state.ReplayFrames.Add(captured);
                else state.ReplayRefusal = reason;
                LayoutProbe.RecordNote("native-alias-replay-capture", method.FullName, evidence.CallAddress.ToString("X"), reason);
            }
            return null;
        }
        var proof = NativeAliasReceiverProof.Survey(method, address =>
        {
            if (!NativeBodyAliasRecovery.TryFindCandidate(method.AppContext, address, out var candidate)) return null;
            return candidate;
        });
        // Retained reflects the latest survey's candidate count, and it decides whether
        // RunAnalyses replays.
        state.Retained = proof.CandidateCount != 0;
        LayoutProbe.RecordNote("native-alias-survey", method.FullName, proof.CandidateCount.ToString());
        return proof;
    }

    /// <summary>
    /// In replay mode this validates and disposes the captured frames, throwing if any capture or
    /// validation refused. In survey mode it turns proven receivers into certificates.
    /// </summary>
    internal static void Complete(MethodAnalysisContext method, NativeAliasReceiverProof? proof)
    {
        if (!States.TryGetValue(method, out var state)) return;
        if (!state.Surveying)
        {
            foreach (var captured in state.ReplayFrames)
            {
                if (!captured.Validate(out var reason)) state.ReplayRefusal = reason;
                LayoutProbe.RecordNote("native-alias-replay-validation", method.FullName, reason);
                captured.Dispose();
            }
            if (state.ReplayRefusal is not null) throw new ReplayRefusedException(state.ReplayRefusal);
            return;
        }
        if (proof is null) return;
        foreach (var certificate in proof.ProveAll((call, reason) =>
                     LayoutProbe.RecordNote("native-alias-receiver-proof", method.FullName, call.ToString("X"), reason)))
        {
            // A receiver proof alone is not enough: the call's scalar return must also be proven
            // before the certificate is kept.
            if (!NativeScalarReturnProof.TryProve(method, certificate.CallAddress,
                    certificate.NativeTarget, out var reason))
            {
                LayoutProbe.RecordNote("native-alias-return-refused", method.FullName, certificate.CallAddress.ToString("X"), reason);
                continue;
            }
            // Keyed by call site and native target, so a repeated pair overwrites the earlier
            // candidate while Evidence still keeps both entries.
            state.Certificates[(certificate.CallAddress, certificate.NativeTarget)] = certificate.CandidateMethod;
            state.Evidence.Add(certificate);
            LayoutProbe.RecordNote("native-alias-certified", method.FullName, certificate.CallAddress.ToString("X"), certificate.CandidateMethod.FullName);
        }
    }

    /// <summary>
    /// True only during a replay that has at least one certificate.
    /// </summary>
    internal static bool PreserveComponentArithmetic(MethodAnalysisContext method)
        => States.TryGetValue(method, out var state) && !state.Surveying && state.Certificates.Count != 0;

    internal static void ValidateFinal(MethodAnalysisContext method)
    {
        if (!States.TryGetValue(method, out var state) || state.Surveying) return;
        foreach (var captured in state.ReplayFrames)
        {
            var valid = captured.ValidateFinal(out var reason);
            LayoutProbe.RecordNote("native-alias-final-validation", method.FullName, reason);
            // Throws on the first frame that fails, without checking the rest.
            if (!valid) throw new ReplayRefusedException(reason);
        }
    }

    internal static void Trace(MethodAnalysisContext method, string stage)
    {
        // Diagnostic only. It does nothing unless probing is enabled and a replay with evidence
        // and a built graph is in progress.
        if (!LayoutProbe.Enabled || !States.TryGetValue(method, out var state)
            || state.Surveying || state.Evidence.Count == 0 || method.ControlFlowGraph is null) return;
        var rows = method.ControlFlowGraph.Instructions.ToList();
        if (stage.StartsWith("post-", StringComparison.Ordinal))
            foreach (var (row, index) in rows.Take(512).Select((row, index) => (row, index)))
                LayoutProbe.RecordNote("native-alias-replay-graph", method.FullName, stage, $"{index:D4} {row.Address:X} {row}");
        foreach (var evidence in state.Evidence)
        {
            // The set removes duplicate addresses, so each instruction address of interest is
            // reported once per evidence entry.
            foreach (var address in evidence.Writes.Select(w => w.Store.Address)
                         .Append(evidence.CallAddress).Append(evidence.LeftSourceAddress).Append(evidence.RightSourceAddress).ToHashSet())
            {
                var rendered = rows.Select((row, index) => (Row: row, Index: index))
                    .Where(pair => pair.Row.Address == address).ToList();
                if (rendered.Count == 0) LayoutProbe.RecordNote("native-alias-replay-stage", method.FullName, stage, $"{address:X} missing frame={evidence.FrameOffset}");
                foreach (var (row, displayIndex) in rendered)
                    LayoutProbe.RecordNote("native-alias-replay-stage", method.FullName,
                        stage, $"{address:X} row={displayIndex} {row} widths={string.Join(",", Enumerable.Range(0, row.Operands.Count).Select(i => method.FrameAccessWidths.GetValueOrDefault((row, i))))}");
            }
        }
    }

    /// <summary>
    /// controlled reports whether alias state exists for the method at all, even when no
    /// certificate matches. result is left null unless a replay certificate for the exact (call,
    /// target) pair is found.
    /// </summary>
    internal static bool TryResolve(MethodAnalysisContext method, ulong call, ulong target, out MethodAnalysisContext? result, out bool controlled)
    {
        result = null;
        controlled = States.TryGetValue(method, out var state);
        return controlled && !state.Surveying && state.Certificates.TryGetValue((call, target), out result);
    }

    /// <summary>
    /// Weak tables keyed by the method context, so an entry does not keep a method alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MethodAnalysisContext, State> States = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MethodAnalysisContext, object> EmissionTransactions = new();

    internal sealed class State
    {
        /// <summary>
        /// Set by Survey when at least one candidate was found.
        /// </summary>
        internal bool Retained;
        /// <summary>
        /// Starts true for the survey pass and is cleared by RunAnalyses before any replay.
        /// </summary>
        internal bool Surveying = true;
        /// <summary>
        /// Holds the last capture or validation failure reason; cleared when a refused replay is
        /// discarded.
        /// </summary>
        internal string? ReplayRefusal;
        internal readonly List<NativeAliasReceiverProof.Certificate> Evidence = [];
        internal readonly List<NativeAliasReplayFrame> ReplayFrames = [];
        /// <summary>
        /// Maps a call site and native target to the certified candidate method consumed by
        /// TryResolve.
        /// </summary>
        internal readonly Dictionary<(ulong Call, ulong Target), MethodAnalysisContext> Certificates = [];
    }

    /// <summary>
    /// Signals a refused replay so that RunAnalyses discards the replay and reruns without aliases.
    /// </summary>
    internal sealed class ReplayRefusedException(string reason) : Exception(reason);
}
