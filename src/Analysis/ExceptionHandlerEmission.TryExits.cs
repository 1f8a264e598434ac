/*
 * Makes control leave each try range of an existing handler list only through instructions that
 * end control. `CloseTryRegions` walks each try with a lower-bound stack-depth estimate. It
 * rewrites unconditional branches taken on an empty stack into `leave`, records fallthrough ends
 * that need an inserted `leave`, and moves ends that sit on pending stack values. It drops
 * handlers without `endfinally` whose exits cannot be closed. `BuildTrampolines` then redirects
 * conditional exits through `CloseExit`, the `leave`s and trampolines are inserted, and
 * `InsertTryEntryPads` finally pads try starts that are branched to. The region helpers describe
 * intervals as inclusive index triples whose flag marks finally-handler intervals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Closes the exits of the recovered try ranges so control leaves them only through `leave`: branches out of
    /// a range become `leave`, a trailing fallthrough gets a `leave` of its own, a range whose end sits on a
    /// pending stack value is moved to an empty stack, and ranges that cannot be closed are dropped.
    /// </summary>
    public static void CloseTryRegions(
        CilMethodBody body,
        List<CilExceptionHandler> handlers,
        Dictionary<CilInstruction, ulong>? address = null)
    {
        // Built once, before any change to the instruction list. The walks below rely on these
        // indices, so every insertion is deferred until the walks are done.
        var index = BuildIndexMap(body);

        // Instructions at which some handler region ends. A try that falls through into one of
        // them gets no inserted `leave`.
        var throwClosed = new HashSet<CilInstruction>(ByReference.Instance);
        // Every instruction referenced by any try or handler label. Passed to
        // `ExtendUnclosableEnd` when an end is moved forward over a spill.
        var protectedBoundaries = new HashSet<CilInstruction>(ByReference.Instance);
        foreach (var handler in handlers)
        {
            if (handler.HandlerEnd is CilInstructionLabel { Instruction: { } end })
                throwClosed.Add(end);

            foreach (var boundary in new ICilLabel[]
                     {
                         handler.TryStart,
                         handler.TryEnd,
                         handler.HandlerStart,
                         handler.HandlerEnd
                     })
                if (boundary is CilInstructionLabel { Instruction: { } instruction })
                    protectedBoundaries.Add(instruction);
        }

        var branchTargets = FindBranchTargets(body);

        List<CilInstruction>? exitsClosedAt = null;

        // One entry per handler with a non-empty try: inclusive start, inclusive last index and
        // the exclusive TryEnd instruction. The entry is updated when the end moves.
        var ranges = new List<(int Start, int End, CilInstruction Exit)>(handlers.Count);

        var rangesClosedByBranch = new List<CilExceptionHandler>();

        foreach (var handler in handlers)
        {
            if (handler.TryStart is not CilInstructionLabel { Instruction: { } tryStart })
                continue;
            if (!index.TryGetValue(tryStart, out var start))
                continue;
            if (handler.TryEnd is not CilInstructionLabel { Instruction: { } tryEndInstruction })
                continue;
            if (!index.TryGetValue(tryEndInstruction, out var tryEndIndex))
                continue;

            // TryEnd is exclusive, so the last protected instruction sits one before it. A try
            // with no instructions is skipped.
            var tryLastIndex = tryEndIndex - 1;
            if (tryLastIndex < start)
                continue;

            var rangeIndex = ranges.Count;
            ranges.Add((start, tryLastIndex, tryEndInstruction));

            // A lower bound on the stack depth, clamped at 0. For example, `ldloc` gives 1 and
            // `stloc` brings it back to 0; popping more than the estimate clamps to 0.
            // `frameEmpty` records the depth before each instruction.
            var minStackAt = 0;

            for (var i = start; i <= tryLastIndex; i++)
            {
                var instruction = body.Instructions[i];
                // Other paths can reach a branch target with an unknown depth, so the estimate
                // restarts at 0 there.
                if (branchTargets.Contains(instruction))
                    minStackAt = 0;

                var frameEmpty = minStackAt == 0;
                minStackAt = Math.Max(
                    0,
                    minStackAt + instruction.GetStackPushCount() -
                    instruction.GetStackPopCount(body));

                var flow = instruction.OpCode.FlowControl;
                if (flow is CilFlowControl.Return or CilFlowControl.Throw or
                    CilFlowControl.Branch)
                    minStackAt = 0;

                if (!Leaves(instruction, index, start, tryLastIndex))
                    continue;

                // A `br` reached on an empty stack and whose target does not leave a finally
                // handler is turned into `leave` in place. Because `leave` empties the evaluation
                // stack, the empty-stack condition means no value is lost.
                if (instruction.OpCode.Code is CilCode.Br or CilCode.Br_S
                    && frameEmpty
                    && instruction.Operand is CilInstructionLabel
                    {
                        Instruction: { } brTarget
                    } &&
                    index.TryGetValue(brTarget, out var brTargetIndex) &&
                    !EscapesACleanupHandler(body, handlers, index, i, brTargetIndex))
                {
                    instruction.OpCode = CilOpCodes.Leave;
                    Interlocked.Increment(ref TryBranchesClosed);
                    continue;
                }

                var branchType = instruction.OpCode.Code;
                // `ret`, `throw`, `rethrow` and `leave` already exit on their own, and conditional
                // branches are handled by `BuildTrampolines`. Any other exiting instruction marks
                // the handler as unclosed.
                var exitsOnItsOwn = branchType is CilCode.Ret or CilCode.Throw or CilCode.Rethrow or
                    CilCode.Leave or CilCode.Leave_S;
                if (!exitsOnItsOwn &&
                    instruction.OpCode.FlowControl != CilFlowControl.ConditionalBranch)
                {
                    Interlocked.Increment(ref TryExitsLeftOpen);
                    rangesClosedByBranch.Add(handler);
                }
            }

            // If the last instruction does not return, throw or branch, control falls through into
            // the TryEnd instruction.
            var tail = body.Instructions[tryLastIndex];
            var continues = tail.OpCode.FlowControl is CilFlowControl.Return or CilFlowControl.Throw or
                CilFlowControl.Branch;
            if (!continues)
            {
                // A value is still pending at the fallthrough. Only finally handlers, and only
                // when an address map is given, may extend the end forward; otherwise, or on
                // failure, the end is pulled back to an empty-stack point.
                if (minStackAt != 0)
                {
                    // Extend the range over the spill to a point where the stack is empty.
                    var extendedEnd = address != null && ContainsEndfinally(body, index, handler)
                        ? ExtendUnclosableEnd(body, address, branchTargets, protectedBoundaries, tryEndInstruction, tryLastIndex, minStackAt)
                        : -1;

                    // Otherwise pull the range back to an empty stack inside it.
                    if (extendedEnd < 0)
                        extendedEnd = ShrinkToEmptyStack(body, start, tryLastIndex);

                    if (extendedEnd < 0)
                    {
                        Interlocked.Increment(ref TryFallthroughsLeftOpen);
                        rangesClosedByBranch.Add(handler);
                        continue;
                    }

                    // For example, with a last index of 20, a result of 17 counts as pulled back
                    // and 23 counts as extended.
                    if (extendedEnd < tryLastIndex)
                        Interlocked.Increment(ref TryEndsPulledBackOffSpill);
                    else
                        Interlocked.Increment(ref TryEndsExtendedOverSpill);

                    tryLastIndex = extendedEnd;
                    tryEndIndex = tryLastIndex + 1;
                    tryEndInstruction = body.Instructions[tryEndIndex];
                    // TryEnd and the range entry are updated together, so `BuildTrampolines` sees
                    // the moved end.
                    handler.TryEnd = new CilInstructionLabel(tryEndInstruction);
                    ranges[rangeIndex] = (start, tryLastIndex, tryEndInstruction);

                    // The moved end may already transfer control on its own.
                    var settled = body.Instructions[tryLastIndex].OpCode.FlowControl;
                    if (settled is CilFlowControl.Return or CilFlowControl.Throw
                        or CilFlowControl.Branch)
                        continue;
                }

                // A fallthrough into a handler's end, or out of a finally handler, gets no
                // `leave`. It is only counted, and the handler is kept.
                if (throwClosed.Contains(tryEndInstruction) ||
                    EscapesACleanupHandler(body, handlers, index, tryLastIndex, tryEndIndex))
                {
                    Interlocked.Increment(ref TryFallthroughsLeftOpen);
                }
                else
                {
                    // The list is kept distinct, so tries sharing one exit get one `leave`. That
                    // `leave` targets the exit and is inserted before it, so it lies inside the
                    // try, whose TryEnd label still points at the exit.
                    exitsClosedAt ??= [];
                    if (!exitsClosedAt.Contains(tryEndInstruction))
                        exitsClosedAt.Add(tryEndInstruction);
                }
            }
        }

        foreach (var handler in rangesClosedByBranch)
        {
            // Unclosed handlers are kept if they contain `endfinally`. Other unclosed handlers are
            // removed from both the caller's list and the body.
            if (!ContainsEndfinally(body, index, handler))
            {
                handlers.Remove(handler);
                body.ExceptionHandlers.Remove(handler);
                Interlocked.Increment(ref RangesRejectedUnclosableTry);
            }
        }

        // Trampolines are planned while the indices are still valid. They are inserted only after
        // the fallthrough `leave`s.
        var inserted = BuildTrampolines(body, handlers, index, ranges, exitsClosedAt);
        foreach (var exit in exitsClosedAt ?? new List<CilInstruction>())
        {
            body.Instructions.Insert(
                IndexOfSame(body, exit),
                new CilInstruction(CilOpCodes.Leave, new CilInstructionLabel(exit)));
            Interlocked.Increment(ref TryFallthroughsClosed);
        }

        foreach (var (exit, trampoline) in inserted)
        {
            body.Instructions.Insert(IndexOfSame(body, exit), trampoline);
            Interlocked.Increment(ref TryTrampolinesInserted);
        }

        // Runs last, after every insertion, because it rebuilds its own index for each try start.
        InsertTryEntryPads(body, handlers);
    }

    /// <summary>
    /// Inserts a nop in front of a try's first instruction where branches target that instruction, and redirects
    /// those branches to it.
    /// </summary>
    private static void InsertTryEntryPads(CilMethodBody body, List<CilExceptionHandler> handlers)
    {
        // Distinct try-start instructions, compared by reference, so a start shared by several
        // handlers is padded at most once.
        var starts = new List<CilInstruction>();
        foreach (var handler in handlers)
        {
            if (handler.TryStart is not CilInstructionLabel { Instruction: { } start})
                continue;
            if (!starts.Any(existing => ReferenceEquals(existing, start)))
                starts.Add(start);
        }

        foreach (var start in starts)
        {
            // Rebuilt for each start, because each pad inserted shifts the later indices.
            var index = BuildIndexMap(body);
            if (!index.TryGetValue(start, out var startIndex))
                continue;

            var regions = Regions(body, index, handlers);

            var stray = new List<CilInstruction>();
            for (var i = 0; i < body.Instructions.Count; i++)
            {
                if (!Targets(body.Instructions[i], start))
                    continue;

                var transferred = body.Instructions[i].OpCode.Code is CilCode.Leave or CilCode.Leave_S;

                // Redirected to the pad are branches that sit in exactly the regions spanning the
                // boundary before the start, and `leave`s from outside any region beginning there.
                // Any other outside branch is only counted.
                if (PadShares(regions, startIndex, i) ||
                    (transferred && !Inside(regions, startIndex, i)))
                    stray.Add(body.Instructions[i]);
                else if (!Inside(regions, startIndex, i))
                    Interlocked.Increment(ref TryEntriesLeftBranchedInto);
            }

            if (stray.Count == 0)
                continue;

            var pad = new CilInstruction(CilOpCodes.Nop);
            // The pad goes before `start`, while TryStart still points at `start`, so the pad lies
            // outside the try and falls into it.
            body.Instructions.Insert(startIndex, pad);

            foreach (var handler in handlers)
            {
                // A region whose exclusive end was `start` would now take in the pad. Its end is
                // therefore moved to the pad, which keeps that region the same.
                if (handler.TryEnd is CilInstructionLabel { Instruction: { } tryEnd } &&
                    ReferenceEquals(tryEnd, start))
                    handler.TryEnd = new CilInstructionLabel(pad);
                if (handler.HandlerEnd is CilInstructionLabel { Instruction: { } handlerEnd } &&
                    ReferenceEquals(handlerEnd, start))
                    handler.HandlerEnd = new CilInstructionLabel(pad);
            }

            foreach (var instruction in stray)
                Retarget(instruction, start, pad);
            Interlocked.Increment(ref TryEntryPadsInserted);
        }
    }

    /// <summary>
    /// Whether the instruction at <c>from</c> lies in exactly those regions that span the boundary between
    /// <c>low - 1</c> and <c>low</c>.
    /// </summary>
    private static bool PadShares(List<(int Start, int End, bool InHandler)> regions, int low, int from)
    {
        // Each region must span low-1/low exactly when it contains from. Take region 5–15 with low
        // 10: from 12 matches. For region 10–15 with low 10, the region does not span 9/10 but
        // contains 12, so the result is false.
        foreach (var (start, end, _) in regions)
            if ((start <= low - 1 && end >= low) != (from >= start && from <= end))
                return false;
        return true;
    }

    /// <summary>
    /// Whether <c>from</c> lies inside a region starting at <c>low</c>.
    /// </summary>
    private static bool Inside(List<(int Start, int End, bool InHandler)> regions, int low, int from)
    {
        // Only regions that begin exactly at low count.
        foreach (var (start, end, _) in regions)
            if (start == low && from >= start && from <= end)
                return true;
        return false;
    }

    private static bool Targets(CilInstruction instruction, CilInstruction target)
    {
        switch (instruction.Operand)
        {
            // A single-label branch compares its target by reference; a label list, as used by
            // `switch`, matches if any entry does.
            case CilInstructionLabel { Instruction: { } label }:
                return ReferenceEquals(label, target);
            case IList<ICilLabel> labels:
                foreach (var other in labels)
                    if (other is CilInstructionLabel { Instruction: { } instructionLabel } &&
                        ReferenceEquals(instructionLabel, target))
                        return true;
                return false;
            default:
                return false;
        }
    }

    private static void Retarget(CilInstruction instruction, CilInstruction from, CilInstruction to)
    {
        // In a label list, only the entries equal to `from` are replaced. Any other operand is
        // replaced whole, so callers pass only instructions for which `Targets` held.
        if (instruction.Operand is IList<ICilLabel> labels)
        {
            for (var i = 0; i < labels.Count; i++)
                if (labels[i] is CilInstructionLabel { Instruction: { } label } &&
                    ReferenceEquals(label, from))
                    labels[i] = new CilInstructionLabel(to);
        }
        else
        {
            instruction.Operand = new CilInstructionLabel(to);
        }
    }

    /// <summary>
    /// Whether the handler's instructions include an <c>endfinally</c>.
    /// </summary>
    private static bool ContainsEndfinally(
        CilMethodBody body,
        Dictionary<CilInstruction, int> index,
        CilExceptionHandler handler)
    {
        if (handler.HandlerStart is not CilInstructionLabel { Instruction: { } start } ||
            !index.TryGetValue(start, out var startIndex))
            return false;
        // When HandlerEnd is missing or not in the index, the scan runs to the end of the body.
        var endIndex = handler.HandlerEnd is CilInstructionLabel { Instruction: { } end } &&
                       index.TryGetValue(end, out var found)
            ? found
            : body.Instructions.Count;

        for (var i = startIndex; i < endIndex && i < body.Instructions.Count; i++)
            if (body.Instructions[i].OpCode.Code == CilCode.Endfinally)
                return true;
        return false;
    }

    private static List<(CilInstruction Exit, CilInstruction Trampoline)> BuildTrampolines(
        CilMethodBody body,
        List<CilExceptionHandler> handlers,
        Dictionary<CilInstruction, int> index,
        List<(int Start, int End, CilInstruction Exit)> ranges,
        List<CilInstruction>? leaveBefore)
    {
        var trampolines = new List<(CilInstruction, CilInstruction)>();
        if (ranges.Count == 0)
            return trampolines;

        var regions = Regions(body, index, handlers);
        // `made` and `guarded` are shared across all ranges and passed by reference to
        // `CloseExit`.
        Dictionary<(CilInstruction, CilInstruction), CilInstruction>? made = null;

        var guarded = new HashSet<CilInstruction>(ByReference.Instance);
        // Shortest range first.
        foreach (var (start, tryLastIndex, end) in ranges.OrderBy(range => range.End - range.Start))
        {
            // A range that falls through its last instruction is only handled when that fallthrough gets a `leave`.
            var exitFlow = body.Instructions[tryLastIndex].OpCode.FlowControl;
            // A range that falls through is processed only if `CloseTryRegions` queued a `leave`
            // at its exit.
            if (exitFlow is not (CilFlowControl.Return or CilFlowControl.Throw
                    or CilFlowControl.Branch) &&
                !(leaveBefore?.Contains(end) ?? false))
            {
                Interlocked.Increment(ref TryRangesFallingIntoTrampoline);
                continue;
            }

            if (InsideCleanupHandler(regions, tryLastIndex))
            {
                Interlocked.Increment(ref TryRangesInsideCleanup);
                continue;
            }

            // The same stack walk as in CloseTryRegions.
            var minStackAt = 0;
            // Same estimate as in `CloseTryRegions`, but without the reset at branch targets.
            for (var i = start; i <= tryLastIndex; i++)
            {
                var instruction = body.Instructions[i];
                minStackAt = Math.Max(
                    0,
                    minStackAt + instruction.GetStackPushCount() -
                    instruction.GetStackPopCount(body));

                var flow = instruction.OpCode.FlowControl;
                if (flow is CilFlowControl.Return or CilFlowControl.Throw or
                    CilFlowControl.Branch)
                    minStackAt = 0;

                if (instruction.OpCode.FlowControl != CilFlowControl.ConditionalBranch)
                    continue;

                var closeable = false;
                var beside = false;
                if (instruction.OpCode.FlowControl == CilFlowControl.ConditionalBranch)
                {
                    // `closeable` means an empty stack and the same regions as the range's last
                    // instruction. `beside` is the weaker case: an empty stack, not the last
                    // instruction, the same regions as the next instruction, and not inside a
                    // finally handler.
                    closeable = minStackAt == 0 && SharesRegions(regions, i, tryLastIndex);
                    beside = !closeable && minStackAt == 0 && i < tryLastIndex &&
                        SharesRegions(regions, i, i + 1) && !InsideCleanupHandler(regions, i);
                }

                // The leave (or null) that closes this branch's exit to a target outside the range.
                CilInstruction? closeExit(CilInstruction exit, int to) => CloseExit(exit, to, body, regions, ref made, guarded, trampolines, end, i, closeable, beside);

                if (instruction.Operand is IList<ICilLabel> labels)
                {
                    // Each out-of-range entry of a label list is redirected separately. Entries
                    // inside the range, and any that `CloseExit` refuses, are left as they are.
                    for (var j = 0; j < labels.Count; j++)
                        if (labels[j] is CilInstructionLabel { Instruction: { } label } &&
                            index.TryGetValue(label, out var targetIndex) &&
                            (targetIndex < start || targetIndex > tryLastIndex))
                        {
                            var trampoline = closeExit(label, targetIndex);
                            if (trampoline == null)
                            {
                                Interlocked.Increment(ref TryConditionalExitsLeftOpen);
                                continue;
                            }

                            labels[j] = new CilInstructionLabel(trampoline);
                            Interlocked.Increment(ref TryConditionalExitsClosed);
                        }
                }
                else if (instruction.Operand is CilInstructionLabel { Instruction: { } target } &&
                         index.TryGetValue(target, out var targetIndex) &&
                         (targetIndex < start || targetIndex > tryLastIndex))
                {
                    var trampoline = closeExit(target, targetIndex);
                    if (trampoline == null)
                    {
                        Interlocked.Increment(ref TryConditionalExitsLeftOpen);
                        continue;
                    }

                    instruction.Operand = new CilInstructionLabel(trampoline);
                    Interlocked.Increment(ref TryConditionalExitsClosed);
                }
            }
        }

        return trampolines;
    }

    private static List<(int Start, int End, bool InHandler)> Regions(
        CilMethodBody body,
        Dictionary<CilInstruction, int> index,
        List<CilExceptionHandler> handlers)
    {
        // Two entries per handler: its try interval, flagged false, and its handler interval,
        // flagged true only for finally. Catch and other handler intervals are therefore flagged
        // false.
        var regions = new List<(int, int, bool)>(handlers.Count * 2);
        foreach (var handler in handlers)
        {
            if (handler.TryStart is CilInstructionLabel { Instruction: { } tryStart } &&
                index.TryGetValue(tryStart, out var start) &&
                handler.TryEnd is CilInstructionLabel { Instruction: { } tryEndInstruction } &&
                index.TryGetValue(tryEndInstruction, out var tryEndIndex) &&
                tryEndIndex - 1 >= start)
            {
                // TryEnd is exclusive, so the stored end is its index minus one. An empty try adds
                // no entry.
                regions.Add((start, tryEndIndex - 1, false));
            }

            if (Bounds(body, index, handler, out var lo, out var hi))
                regions.Add((lo, hi, handler.HandlerType == CilExceptionHandlerType.Finally));
        }
        return regions;
    }

    /// <summary>
    /// Whether the instruction sits inside a finally handler's interval.
    /// </summary>
    private static bool InsideCleanupHandler(List<(int Start, int End, bool InHandler)> regions, int at)
    {
        foreach (var (s, e, inHandler) in regions)
            if (inHandler && at >= s && at <= e)
                return true;
        return false;
    }

    /// <summary>
    /// Whether a move from <c>from</c> to <c>to</c> enters a region that does not contain <c>from</c>.
    /// </summary>
    private static bool EntersARegion(List<(int Start, int End, bool InHandler)> regions, int from, int to)
    {
        // True when `to` lies in a region whose bounds exclude `from`.
        foreach (var (s, e, _) in regions)
            if (to >= s && to <= e && (from < s || from > e))
                return true;
        return false;
    }

    /// <summary>
    /// Whether both positions lie inside the same set of regions.
    /// </summary>
    private static bool SharesRegions(List<(int Start, int End, bool InHandler)> regions, int from, int to)
    {
        foreach (var (s, e, _) in regions)
            if ((from >= s && from <= e) != (to >= s && to <= e))
                return false;
        return true;
    }

    /// <summary>
    /// Whether a move from <c>at</c> to <c>to</c> leaves the interval of a finally handler.
    /// </summary>
    private static bool EscapesACleanupHandler(
        CilMethodBody body,
        List<CilExceptionHandler> handlers,
        Dictionary<CilInstruction, int> index,
        int at,
        int to)
    {
        foreach (var handler in handlers)
            if (handler.HandlerType is CilExceptionHandlerType.Finally && Bounds(body, index, handler, out var s, out var e) &&
                at >= s && at <= e && (to < s || to > e))
                return true;
        return false;
    }

    /// <summary>
    /// Walks back from <c>at</c> over the pure loads that supply its operands and returns where they begin, or -1
    /// when one of them is not a pure load or the walk passes <c>low</c>.
    /// </summary>
    private static int EraseOperands(CilMethodBody body, int low, int at)
    {
        // Example: a two-operand call preceded by `ldloc` and `ldc` starts with needed 2. `ldc`
        // brings it to 1 and `ldloc` to 0, so the index of `ldloc` is returned. A load that also
        // pops leaves needed unchanged, and the walk continues.
        var needed = body.Instructions[at].GetStackPopCount(body);
        var cursor = at;
        while (needed > 0)
        {
            if (--cursor < low || !IsPureLoad(body.Instructions[cursor]))
                return -1;

            needed += body.Instructions[cursor].GetStackPopCount(body) - body.Instructions[cursor].GetStackPushCount();
        }

        return cursor;
    }
}
