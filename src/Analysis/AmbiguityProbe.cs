/*
 * Gathers optional diagnostics for the ambiguous-call resolver, and its own environment variable
 * switches each group on. Worker threads count into private arrays from NewLocal through Add, and
 * only Flush merges them into the shared totals with atomic adds. Elapsed ticks and candidate-set
 * mismatches go straight to shared atomics. Dump logs each enabled section at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Measurements for the call-site resolver: which arm decided each outcome and how wide the
/// candidate sets are.
/// </summary>
public static class AmbiguityProbe
{
    /// <summary>
    /// Each switch is read once, when the class initializes, and matches only the exact strings 1
    /// or true. Later environment changes, and values such as TRUE, have no effect.
    /// </summary>
    public static readonly bool Enabled = Environment.GetEnvironmentVariable("CPP2IL_AMBIG_PROBE") is "1" or "true";
    private static readonly long[] Totals = new long[(int)Counter.Count];
    public static readonly bool Verifying = Environment.GetEnvironmentVariable("CPP2IL_AMBIG_VERIFY") is "1" or "true";
    public static readonly bool Timing = Environment.GetEnvironmentVariable("CPP2IL_AMBIG_TIME") is "1" or "true";
    private static long _ticks;
    private static readonly ConcurrentDictionary<string, int> Mismatches = new();
    private static long _mismatchCount;

    public enum Counter
    {
        Invocations,
        CallInstructions,
        NumericTargets,
        SingleOrMissing,
        AmbiguousSites,
        CandidateSum,
        Candidate0Static,
        Candidate0StaticSum,
        StaticPathWalked,
        StaticResolved,
        ReturnTypeResolved,
        NoTypedReceiver,
        IndexEmptySkip,
        ExamsExact,
        Resolved,
        TooManyMatches,
        AllStaticSites,
        AllStaticCandidateSum,
        Bucket2,
        Bucket4,
        Bucket16,
        Bucket64,
        Bucket256,
        Bucket1024,
        BucketHuge,
        /// <summary>
        /// This is a sentinel rather than a counter. It equals the number of counters above it and
        /// sizes every counter array, so new counters must be declared before it.
        /// </summary>
        Count
    }

    public static long[] NewLocal() => new long[(int)Counter.Count];

    public static void Add(long[] local, Counter counter, long amount = 1) => local[(int)counter] += amount;

    /// <summary>
    /// Zero entries are skipped to avoid needless atomic adds. The local array is not reset, so
    /// flushing the same array twice counts its values twice.
    /// </summary>
    public static void Flush(long[] local)
    {
        for (int i = 0; i < local.Length; i++)
        {
            long value = local[i];
            if (value != 0)
                Interlocked.Add(ref Totals[i], value);
        }
    }

    public static void AddTicks(long ticks) => Interlocked.Add(ref _ticks, ticks);

    /// <summary>Records one candidate-set disagreement between the two lookup implementations.</summary>
    public static void RecordMismatch(string detail)
    {
        Interlocked.Increment(ref _mismatchCount);
        // Counts occurrences per distinct detail string, so identical disagreements collapse into
        // one reported shape.
        Mismatches.AddOrUpdate(detail, 1, (_, count) => count + 1);
    }

    public static void Dump()
    {
        if (Timing)
        {
            // Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000, a total of
            // 25,000,000 ticks prints as 2500ms.
            double ms = Interlocked.Read(ref _ticks) * 1000.0 / Stopwatch.Frequency;
            Logger.InfoNewline(string.Create(CultureInfo.InvariantCulture, $"[ambig] ResolveAmbiguousCalls in-body time across all threads: {ms:F0}ms"), "Perf");
        }

        if (Verifying)
        {
            long mismatches = Interlocked.Read(ref _mismatchCount);
            Logger.InfoNewline($"[ambig] indexed lookup vs full scan: {mismatches} disagreements over {Mismatches.Count} distinct shapes", "Perf");
            foreach (KeyValuePair<string, int> shape in Mismatches)
                Logger.InfoNewline($"[ambig]   {shape.Value,10:N0}x {shape.Key}", "Perf");
        }

        if (!Enabled)
            return;

        List<string> lines = new();
        // The loop stops before the Count sentinel, so it prints one line per real counter with
        // its name padded to 24 characters.
        for (int i = 0; i < (int)Counter.Count; i++)
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"  {(Counter)i,-24} {Volatile.Read(ref Totals[i]),16:N0}"));

        Logger.InfoNewline($"[ambig] ambiguous-call resolver counters:\n{string.Join("\n", lines)}", "Perf");
    }
}
