/*
 * Collects process-wide performance counters and writes them to the Logger under the "Perf"
 * category. Report and ReportEnvironment print only when CPP2IL_PERF_STATS is "1", "true" or
 * "TRUE". Callers take a Snapshot before and after a phase, subtract the two with the minus
 * operator, and pass the difference to Report, which derives parallelism and
 * allocation-per-collection figures from it. ConcurrencyProbe wraps work items passed to Run, uses
 * a background thread to sample how many are inside at once, and logs its summary on Dispose
 * whether or not Enabled is set. ProcessClock is shared, so every snapshot's wall time has the
 * same zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Threading;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Always compiled in, enabled at runtime with CPP2IL_PERF_STATS=1. Reports GC and CPU
/// numbers that explain wall-clock behaviour.
/// </summary>
public static class PerfStats
{
    /// <summary>
    /// Set once by the static constructor and false for any other value, including "True" or an
    /// unset variable.
    /// </summary>
    public static readonly bool Enabled;

    /// <summary>
    /// Starts when the class initializes, so a raw Snapshot.Wall is time since then; only the
    /// difference between two snapshots is a useful duration.
    /// </summary>
    private static readonly Stopwatch ProcessClock = Stopwatch.StartNew();

    /// <summary>
    /// Called once at startup so the GC configuration is visible alongside the timings.
    /// </summary>
    public static void ReportEnvironment()
    {
        if (!Enabled)
            return;

        // When the switch is absent from the runtime config, the runtime default is reported as
        // text rather than read.
        var concurrent = AppContext.TryGetSwitch("System.GC.Concurrent", out var c) ? c.ToString() : "default(true)";
        var gen0Raw = Environment.GetEnvironmentVariable("DOTNET_GCgen0size");
        // An empty value counts as unset. Otherwise the raw text is shown with a 0x prefix,
        // because DOTNET_ GC settings are read as hexadecimal.
        var gen0 = gen0Raw is { Length: > 0 } ? $"0x{gen0Raw} (env)" : "default";
        Logger.InfoNewline(
            $"[perf] env: cores {Environment.ProcessorCount} serverGc {GCSettings.IsServerGC} " +
            $"latencyMode {GCSettings.LatencyMode} concurrentGc {concurrent} gen0size {gen0}",
            "Perf");
    }

    static PerfStats()
    {
        var raw = Environment.GetEnvironmentVariable("CPP2IL_PERF_STATS");
        // The comparison is case-sensitive.
        Enabled = raw is "1" or "true" or "TRUE";
    }

    /// <summary>
    /// Cheap to take. Everything in it is a number the runtime was already tracking.
    /// </summary>
    public readonly struct Snapshot
    {
        public readonly TimeSpan Wall;
        public readonly TimeSpan Cpu; 
        /// <summary>
        /// Passing precise: false gives a cheaper, approximate running total.
        /// </summary>
        public readonly long AllocatedBytes;
        public readonly int Gen0;
        public readonly int Gen1;
        public readonly int Gen2;
        public readonly TimeSpan GcPause;
        public readonly long LockContentions;
        public readonly long CompletedWorkItems;

        private Snapshot(TimeSpan wall, TimeSpan cpu, long allocatedBytes, int gen0, int gen1, int gen2, TimeSpan gcPause, long lockContentions, long completedWorkItems)
        {
            Wall = wall;
            Cpu = cpu;
            AllocatedBytes = allocatedBytes;
            Gen0 = gen0;
            Gen1 = gen1;
            Gen2 = gen2;
            GcPause = gcPause;
            LockContentions = lockContentions;
            CompletedWorkItems = completedWorkItems;
        }

        public static Snapshot Take()
        {
            TimeSpan cpu;
            try
            {
                // The Process object is disposed straight after reading. If reading CPU time
                // throws, Cpu becomes zero for this snapshot.
                using var process = Process.GetCurrentProcess();
                cpu = process.TotalProcessorTime;
            }
            catch
            {
                cpu = TimeSpan.Zero;
            }

         
            return new Snapshot(
                ProcessClock.Elapsed,
                cpu,
                GC.GetTotalAllocatedBytes(precise: false),
                GC.CollectionCount(0),
                GC.CollectionCount(1),
                GC.CollectionCount(2),
                GC.GetTotalPauseDuration(),
                Monitor.LockContentionCount,
                ThreadPool.CompletedWorkItemCount);
        }

        /// <summary>
        /// Every field is a cumulative counter, so subtracting each one gives the amount for the
        /// interval. Swapping the operands yields negative values.
        /// </summary>
        public static Snapshot operator -(Snapshot later, Snapshot earlier)
        {
            return new Snapshot(
                later.Wall - earlier.Wall,
                later.Cpu - earlier.Cpu,
                later.AllocatedBytes - earlier.AllocatedBytes,
                later.Gen0 - earlier.Gen0,
                later.Gen1 - earlier.Gen1,
                later.Gen2 - earlier.Gen2,
                later.GcPause - earlier.GcPause,
                later.LockContentions - earlier.LockContentions,
                later.CompletedWorkItems - earlier.CompletedWorkItems);
        }
    }

    public static void Report(string label, Snapshot delta)
    {
        if (!Enabled)
            return;

        var cores = Environment.ProcessorCount;
        var wallMs = delta.Wall.TotalMilliseconds;
        // If 4000ms of CPU ran over 1000ms of wall time, this gives 4.00x; on 8 cores, placeholder
        // 5 then prints 50%.
        var parallelism = wallMs > 0 ? delta.Cpu.TotalMilliseconds / wallMs : 0;
        // For example, 512MB allocated over 4 gen0 collections gives 128MB each. The value stays 0
        // when no gen0 collection ran, which avoids dividing by zero.
        var bytesPerGen0 = delta.Gen0 > 0 ? (delta.AllocatedBytes / (1024.0 * 1024) / delta.Gen0) : 0;
        
        // Placeholder 13 is passed last but printed in the middle, next to the gc counts.
        Logger.InfoNewline(
            string.Format(CultureInfo.InvariantCulture,
                "[perf] {0}: wall {1:F0}ms cpu {2:F0}ms " +
                "parallelism {3:F2}x of {4} ({5:P0}) " +
                "| alloc {6:F0}MB " +
                "gc {7}/{8}/{9} ({13:F0}MB per gen0) gcpause {10:F0}ms " +
                "| lockContention {11} workItems {12}",
                label, wallMs, delta.Cpu.TotalMilliseconds,
                parallelism, cores, parallelism / cores,
                delta.AllocatedBytes / 1024.0 / 1024,
                delta.Gen0, delta.Gen1, delta.Gen2, delta.GcPause.TotalMilliseconds,
                delta.LockContentions, delta.CompletedWorkItems,
                bytesPerGen0),
            "Perf");

        // Any exception while reading the memory figures is swallowed, so only this second line is
        // lost.
        try
        {
            using var process = Process.GetCurrentProcess();
            Logger.InfoNewline(
                string.Format(CultureInfo.InvariantCulture,
                    "[perf] {0}: peak working set {1:F0}MB, " +
                    "current {2:F0}MB, managed heap {3:F0}MB",
                    label,
                    process.PeakWorkingSet64 / 1024.0 / 1024,
                    process.WorkingSet64 / 1024.0 / 1024,
                    System.GC.GetTotalMemory(false) / 1024.0 / 1024),
                "Perf");
        }
        catch
        {
        }
    }


    /// <summary>
    /// Samples how many items are inside the instrumented body at any moment, and
    /// records the items that took longest.
    /// </summary>
    public sealed class ConcurrencyProbe : IDisposable
    {
        private readonly string _label;
        private readonly Thread _sampler;
        private readonly ManualResetEventSlim _stop = new(false);
        /// <summary>
        /// Only the sampler thread writes to this list; Dispose reads it after stopping that
        /// thread.
        /// </summary>
        private readonly List<int> _samples = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Counts the bodies running right now, changed only through Interlocked.
        /// </summary>
        private int _active;
        private int _completed;
        private long _busyTicks;
        private readonly object _slowestLock = new();
        /// <summary>
        /// Holds only items over 250ms and is guarded by _slowestLock.
        /// </summary>
        private readonly List<(double ms, string name)> _slowest = new();

        public ConcurrencyProbe(string label, int sampleIntervalMs = 10)
        {
            _label = label;
            _sampler = new Thread(() =>
            {
                // Wait returns true once _stop is set, which ends the loop; each timeout appends
                // the current _active count.
                while (!_stop.Wait(sampleIntervalMs))
                    _samples.Add(Volatile.Read(in _active));
            })
            {
                // Runs as a background thread, so a probe that is never disposed does not keep the
                // process alive.
                IsBackground = true,
                Name = "cpp2il-perf-sampler"
            };
            _sampler.Start();
        }

        /// <summary>
        /// Run may be called from many threads at once. nameFactory is called only for slow items,
        /// so fast items never pay to build a name.
        /// </summary>
        public void Run(Func<string> nameFactory, Action body)
        {
            Interlocked.Increment(ref _active);
            var start = _clock.ElapsedTicks;
            try
            {
                body();
            }
            finally
            {
                // Running this in finally means a throwing body still leaves _active and counts as
                // completed, and the exception still propagates.
                var elapsed = _clock.ElapsedTicks - start;
                Interlocked.Decrement(ref _active);
                Interlocked.Increment(ref _completed);
                Interlocked.Add(ref _busyTicks, elapsed);

                // For example, at a Frequency of 10,000,000, 3,000,000 ticks is 300ms, which is
                // over the threshold and gets recorded.
                var ms = elapsed * 1000.0 / Stopwatch.Frequency;
                if (ms > 250)
                {
                    lock (_slowestLock)
                        _slowest.Add((ms, nameFactory()));
                }
            }
        }

        public void Dispose()
        {
            _stop.Set();
            // Waits up to one second for the sampler to exit before _samples is read.
            _sampler.Join(1000);

            var wallMs = _clock.Elapsed.TotalMilliseconds;
            // In-body time is summed across threads, so it can exceed wall time; occupancy is
            // their ratio.
            var busyMs = _busyTicks * 1000.0 / Stopwatch.Frequency;
            var cores = Environment.ProcessorCount;
            var meanActive = _samples.Count > 0 ? _samples.Average() : 0;
            var occupancy = wallMs > 0 ? busyMs / wallMs : 0;

            Logger.InfoNewline(
                $"[perf] {_label}: {_completed} items, wall {wallMs:F0}ms, in-body time {busyMs:F0}ms, " +
                $"mean concurrency {meanActive:F2} (occupancy {occupancy:F2}x of {cores} cores = {occupancy / cores:P0})", "Perf");

            if (_samples.Count > 0)
            {
                // The tail is where a serial dependency at the end of the pass shows up.
                var belowHalf = _samples.Count(s => s < cores / 2);
                var belowOne = _samples.Count(s => s <= 1);
                Logger.InfoNewline(
                    $"[perf] {_label}: samples {_samples.Count}, " +
                    $"below-half-cores {belowHalf} ({((double)belowHalf / _samples.Count):P1}), " +
                    $"at-most-one-active {belowOne} ({((double)belowOne / _samples.Count):P1}), " +
                    $"max {_samples.Max()}",
                    "Perf");

                // With 250 samples the tail starts at index 225 and covers the last 25.
                var tailStart = (int)(_samples.Count * 0.9);
                var tail = _samples.Skip(tailStart).ToList();
                if (tail.Count > 0)
                    Logger.InfoNewline($"[perf] {_label}: mean concurrency over final 10% of wall time: {tail.Average():F2}", "Perf");
            }

            lock (_slowestLock)
            {
                // Only the 15 longest items are printed, but the summary below counts and totals
                // every recorded one.
                foreach (var (ms, name) in _slowest.OrderByDescending(x => x.ms).Take(15))
                    Logger.InfoNewline($"[perf] {_label}: slow item {ms:F0}ms {name}", "Perf");
                if (_slowest.Count > 0)
                    Logger.InfoNewline($"[perf] {_label}: {_slowest.Count} items over 250ms, totalling {_slowest.Sum(x => x.ms):F0}ms of in-body time", "Perf");
            }

            // Disposed last, after the sampler thread has been signalled and joined.
            _stop.Dispose();
        }
    }
}
