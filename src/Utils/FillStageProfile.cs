/*
 * Measures CPU time, wall time and allocated bytes per named stage on each thread. It writes the
 * merged totals to the path in the environment variable when the process exits. Begin records only
 * while a StartPhase scope is open. Each thread keeps its own stack of open frames and its own
 * totals. A closed frame adds its cost minus its nested frames' cost to its name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cpp2IL.Core.Utils;

internal static class FillStageProfile
{
    private static readonly string? Output = Environment.GetEnvironmentVariable("CPP2IL_FILL_STAGE_PROFILE");
    private static readonly ThreadLocal<State> States = new(() => new(), true);
    /// <summary>
    /// Count of open phase scopes, changed with Interlocked so that any thread can open or close a
    /// phase.
    /// </summary>
    private static int Phase;

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadTimes(nint thread, out long creation, out long exit, out long kernel,
        out long user);

    public static PhaseScope StartPhase()
    {
        Interlocked.Increment(ref Phase);
        return default;
    }

    /// <summary>
    /// Kernel plus user time of the calling thread, in the 100-nanosecond units that GetThreadTimes
    /// reports.
    /// </summary>
    private static long Cpu()
    {
        if (!GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user))
            throw new InvalidOperationException("Thread CPU counter unavailable");
        return kernel + user;
    }

    static FillStageProfile()
    {
        if (Output is not null)
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
    }

    public static Scope Begin(string name)
    {
        // With no output path or no open phase, returns the default Scope, whose Dispose does
        // nothing.
        if (Output is null || Volatile.Read(in Phase) == 0) return default;
        var state = States.Value!;
        // Stack height before the push, which Dispose returns the stack to.
        var depth = state.Stack.Count;
        state.Stack.Add(new()
        {
            Name = name, Allocation = GC.GetAllocatedBytesForCurrentThread(), Wall = Stopwatch.GetTimestamp(),
            Cpu = Cpu()
        });
        return new(depth);
    }

    public readonly struct PhaseScope : IDisposable
    {
        public void Dispose() => Interlocked.Decrement(ref Phase);
    }

    private static void Finish(State state)
    {
        var cpu = Cpu();
        var wall = Stopwatch.GetTimestamp();
        var alloc = GC.GetAllocatedBytesForCurrentThread();
        var index = state.Stack.Count - 1;
        var frame = state.Stack[index];
        state.Stack.RemoveAt(index);
        var totalCpu = cpu - frame.Cpu;
        var totalWall = wall - frame.Wall;
        var totalAlloc = alloc - frame.Allocation;
        if (!state.Totals.TryGetValue(frame.Name, out var total))
            state.Totals.Add(frame.Name, total = new());
        // Exclusive cost: a stage taking 10 units around a nested stage of 4 adds 6 to its own
        // total, while the nested stage adds its 4.
        total.Cpu += totalCpu - frame.ChildCpu;
        total.Wall += totalWall - frame.ChildWall;
        total.Allocation += totalAlloc - frame.ChildAllocation;
        total.Calls++;
        if (index > 0)
        {
            var parent = state.Stack[index - 1];
            parent.ChildCpu += totalCpu;
            parent.ChildWall += totalWall;
            parent.ChildAllocation += totalAlloc;
            // Frame is a struct, so the updated copy must be written back into the list.
            state.Stack[index - 1] = parent;
        }
    }

    private struct Frame
    {
        public string Name;
        public long Cpu, Wall, Allocation;
        public long ChildCpu, ChildWall, ChildAllocation;
    }

    private sealed class State
    {
        public readonly List<Frame> Stack = [];
        public readonly Dictionary<string, Counter> Totals = [];
    }

    private sealed class Counter
    {
        public long Cpu, Wall, Allocation, Calls;
    }

    public readonly struct Scope : IDisposable
    {
        private readonly int _depth;
        private readonly bool _active;

        internal Scope(int depth)
        {
            _depth = depth;
            _active = true;
        }

        /// <summary>
        /// Closes frames down to the recorded height, so inner frames still open are closed too.
        /// </summary>
        public void Dispose()
        {
            if (!_active) return;
            var state = States.Value!;
            while (state.Stack.Count > _depth) Finish(state);
        }
    }

    private static void Write()
    {
        var totals = new Dictionary<string, Counter>();
        // Sums every thread's totals by stage name. This works because the ThreadLocal was created
        // with value tracking.
        foreach (var state in States.Values)
        foreach (var entry in state.Totals)
        {
            if (!totals.TryGetValue(entry.Key, out var total))
                totals.Add(entry.Key, total = new());
            total.Cpu += entry.Value.Cpu;
            total.Wall += entry.Value.Wall;
            total.Allocation += entry.Value.Allocation;
            total.Calls += entry.Value.Calls;
        }

        using var output = new StreamWriter(Output!);
        output.WriteLine("stage\tcalls\tcpu_seconds\tthread_wall_seconds\tallocated_bytes");
        // Rows are sorted by CPU, highest first. Tabs and line breaks in names become spaces to
        // keep the layout, and CPU divided by 1e7 gives seconds.
        foreach (var entry in totals.OrderByDescending(p => p.Value.Cpu))
            output.WriteLine(FormattableString.Invariant($"{entry.Key.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ')}\t{entry.Value.Calls}\t{entry.Value.Cpu / 1e7:F6}\t{(double)entry.Value.Wall / Stopwatch.Frequency:F6}\t{entry.Value.Allocation}"));
    }
}
