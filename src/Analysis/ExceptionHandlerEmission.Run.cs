/*
 * Builds CIL exception-handler regions for one translated method from the exceptional entries of
 * its native control-flow graph. It first runs the guard-snapshot pass, which needs no handler
 * data. It then groups the entries by handler start, maps each handler's native blocks to a CIL
 * interval and tries the group's protected ranges as candidate try intervals. Each attempt runs a
 * fixed chain of rejection tests, each one counted and recorded with a probe reason. Survivors
 * become `Candidate`s, which are narrowed by `SelectCompatible` and by an entry-branch test before
 * `Emit`. Several steps, including the post-emission cleanup passes, run only when the value model
 * is neither `None` nor `Verifiable`.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Collections;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using SysMethodAttributes = System.Reflection.MethodAttributes;

namespace Cpp2IL.Core.Analysis;

/// <summary>Owns native exceptional successors through CIL handler regions.</summary>
public static partial class ExceptionHandlerEmission
{
    public static void Run(
        MethodAnalysisContext context,
        MethodDefinition definition,
        CilMethodBody body,
        Dictionary<Instruction, List<CilInstruction>> instructionMap,
        List<(CilInstruction Instruction, TypeAnalysisContext Type)>? fabricatedSlotReads = null)
    {
        // The guard proofs and the barrier-and-edge invariant are independent of the
        // protected-region bookkeeping below. They run ahead of the emptiness returns
        // because the two cases coexist: a method can contain both native CATCH edges
        // and a finally redirect against one shared static, and the early return must
        // not skip the GC repair.
        NativeReferenceGuardSnapshots.Run(context, body, instructionMap);

        // The graph is read only after the snapshot pass. A null graph, no exceptional entries or
        // an empty body ends the method here.
        var graph = context.ControlFlowGraph;

        if (graph == null || graph.ExceptionalEntries.Count == 0 || body.Instructions.Count == 0)
            return;

        // Maps each CIL instruction to a native address. Below, a value of 0 from
        // `GetValueOrDefault` is read as no address, and that is the second predicate handed to
        // `FindRange`.
        var address = BuildAddressMap(instructionMap);

        // First pre-pass, only for richer value models: for each handler-start group, the dispatch
        // snapshot is restored over all of that group's native protected ranges together.
        if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable))
            foreach (var group in graph.ExceptionalEntries.GroupBy(e => e.Entry.HandlerStart))
                RestoreDispatchSnapshot(body, address, group.Select(e => (e.Entry.ProtectedStart, e.Entry.ProtectedEnd)).ToList());

        // Keyed by the handler (the second item of an exceptional entry). Any group whose handler
        // has no entry here is skipped in both loops below.
        var handlerBlocks = FindExceptionOnlyBlocks(graph);

        if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable))
            foreach (var group in graph.ExceptionalEntries.GroupBy(e => e.Entry.HandlerStart))
            {
                if (!handlerBlocks.TryGetValue(group.First().Item2, out var blocks))
                    continue;

                // The handler's CIL is the union of the translations of every instruction in its
                // blocks. It is compared by reference, because distinct instructions can look
                // equal.
                var handlerIl = blocks
                    .SelectMany(b => b.Instructions)
                    .Where(instructionMap.ContainsKey)
                    .SelectMany(i => instructionMap[i])
                    .ToHashSet(ByReference.Instance);

                var handlerRange = FindRange(body, i => handlerIl.Contains(body.Instructions[i]), i => address.GetValueOrDefault(body.Instructions[i]) != 0);

                var groupTryRange = ProtectedRegionLayout.ExpandBridges(graph,
                    context.DeclaringType,
                    group.Select(e => (e.Entry.ProtectedStart, e.Entry.ProtectedEnd)).ToList(), context.AppContext.ValueModel);

                var groupRange = RangeOver(body, address, groupTryRange);

                // Re-entries are moved only when both the merged try interval and the handler
                // interval were found (Low >= 0) and each is one contiguous run (not Split).
                if (groupRange is { Split: false, Low: >= 0 } && handlerRange is { Split: false, Low: >= 0 })
                    RelocateSyntheticCopyReentries(body, address, groupRange.Low, groupRange.High, handlerRange.Low, handlerRange.High);
            }

        var candidates = new List<Candidate>();
        // These three caches are built lazily on first need and then reused for every later group
        // and pass. They reflect the body as it stands during candidate collection.
        Dictionary<CilInstruction, int>? instructionIndexes = null;
        List<(int From, int To)>? branchTargets = null;
        HashSet<CilInstruction>? branchTargetSet = null;
        // Allocated only when probing is enabled. It gathers the handler CIL of every group for
        // the census after the loop.
        HashSet<CilInstruction>? exceptionRegionCil =
            ExceptionRegionProbe.Enabled ? new HashSet<CilInstruction>(ByReference.Instance) : null;

        foreach (var group in graph.ExceptionalEntries.GroupBy(entry => entry.Entry.HandlerStart))
        {
            // All entries in a group share one HandlerStart, so the first entry's handler stands
            // for the group.
            var handler = group.First().Item2;

            if (!handlerBlocks.TryGetValue(handler, out var blocks))
                continue;

            var handlerIl = new HashSet<CilInstruction>(ByReference.Instance);
            foreach (var block in blocks)
                foreach (var instruction in block.Instructions)
                    if (instructionMap.TryGetValue(instruction, out var translated))
                        handlerIl.UnionWith(translated);

            exceptionRegionCil?.UnionWith(handlerIl);

            var handlerRange = FindRange(body, index => handlerIl.Contains(body.Instructions[index]), index => address.GetValueOrDefault(body.Instructions[index]) != 0);

            // A handler must end where its leave-chain rejoins the carrier. When it does not, the
            // carrier value is still live at the handler's end and the copy run that spills it
            // follows the handler contiguously, so claim that run: it is part of the handler and
            // is never reachable from the method's own flow once the handler no longer ends at a
            // leave.
            if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable) && handlerRange is { Split: false, Low: >= 0 })
                handlerRange.High = ExtendOverSyntheticHandlerExit(body, address, handlerRange.Low, handlerRange.High);

            // A group counts as cleanup if any of its entries is cleanup, so a mixed group is
            // treated as cleanup. `cleanupHasNormalSuccessor` is never changed here and reaches
            // every `Candidate` as false.
            var cleanup = group.Any(entry => entry.Entry.Cleanup);
            var cleanupHasNormalSuccessor = false;
            // Take the protected bounds before applying the body's branch and source-overlap
            // rules. An already-protected distributed continuation remains its own rule candidate.
            var groupRanges = group.Select(entry => (entry.Entry.ProtectedStart, entry.Entry.ProtectedEnd)).ToList();
            // Diagnostic dump of every handler instruction still in the body. It runs only when
            // the probe's detail filter is a substring of "DeclaringType::Name".
            if (ExceptionRegionProbe.Enabled && ExceptionRegionProbe.DetailMethod is { } probeDetailMethod &&
                $"{context.DeclaringType?.FullName}::{context.Name}".Contains(probeDetailMethod, StringComparison.Ordinal))
                foreach (var instruction in handlerIl.Where(i => body.Instructions.Contains(i)))
                    ExceptionRegionProbe.RecordRefusal(context,
                        $"handler-member\t{body.Instructions.IndexOf(instruction)}\t{address.GetValueOrDefault(instruction):X}\t{instruction.OpCode.Code}\t{instruction.Operand}");

            // `ExpandBridges` may return the very list it was given. The reference check in the
            // pass loop relies on that to detect that nothing was expanded.
            var tryRanges = ProtectedRegionLayout.ExpandBridges(graph, context.DeclaringType, groupRanges, context.AppContext.ValueModel);
            
            // This starts as the shared map. It is replaced by a private copy only when bridges
            // must be remapped, so the bridge addresses never leak into `address`.
            var tryAddress = address;

            if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable))
            {
                // Blocks of every handler, not just this group's. Synthetic bridges are searched
                // only among the remaining blocks.
                var handlerOnly = handlerBlocks.Values
                    .SelectMany(v => v.Select(b => b))
                    .ToHashSet();
                
                var syntheticBridges = ProtectedRegionLayout.SyntheticBridges(graph.Blocks.Where(b => !handlerOnly.Contains(b)), tryRanges, context.DeclaringType);

                if (syntheticBridges.Count > 0)
                {
                    // Each bridge's CIL is given the first try range's start address, so the range
                    // lookups that use `tryAddress` place those instructions inside the protected
                    // span.
                    tryAddress = new Dictionary<CilInstruction, ulong>(address, ByReference.Instance);
                    foreach (var bridge in syntheticBridges)
                        foreach (var il in bridge.Instructions
                                     .Where(instructionMap.ContainsKey)
                                     .SelectMany(i => instructionMap[i]))
                            tryAddress[il] = tryRanges[0].Start;
                }
            }

            if (ExceptionRegionProbe.Enabled && tryRanges.Count > 1)
                ExceptionRegionProbe.RecordMergedGroup(context, body, address, tryRanges);

            // Run protected-range discovery to a fixed point: one expansion changes the IL range
            // under which an enclosing protected boundary is re-discovered.
            var initialCandidateCount = candidates.Count;
            // At most two passes. Pass 0 uses the expanded ranges with `tryAddress`; pass 1 uses
            // the raw group ranges with `address`. Pass 1 runs only if pass 0 added no candidate,
            // the expansion returned a different list, and the range count changed.
            for (var expansionPass = 0; expansionPass < 2; expansionPass++)
            {
                if (expansionPass != 0 && (candidates.Count != initialCandidateCount || ReferenceEquals(tryRanges, groupRanges) || tryRanges.Count == groupRanges.Count))
                    break;

                // Every range group is tried on its own. Each test below ends with `continue`,
                // which moves on to the next range group, not to the next handler group.
                foreach (var rangeGroup in RangeGroups(body, expansionPass == 0 ? tryAddress : address, expansionPass == 0 ? tryRanges : groupRanges))
                {
                var tryRange = RangeOver(body, expansionPass == 0 ? tryAddress : address, rangeGroup);
                // The probe suffix is built only when probing is on, so the refusal calls
                // otherwise receive a bare reason.
                var probe = ExceptionRegionProbe.Enabled
                    ? $"\tt{tryRange.Low}-{tryRange.High}{(tryRange.Split ? "!" : "")}\th{handlerRange.Low}-{handlerRange.High}{(handlerRange.Split ? "!" : "")}\tn{body.Instructions.Count}\tp{rangeGroup.Count}\t{(cleanup ? "cleanup" : "catch")}"
                    : "";

                // A negative Low means no CIL instruction matched the range. This test must come
                // first, because the later tests index the body with these bounds.
                if (tryRange.Low < 0 || handlerRange.Low < 0)
                {
                    Interlocked.Increment(ref RangesRejectedNoIl);
                    ExceptionRegionProbe.RecordRefusal(context, "no-il" + probe);
                    continue;
                }

                if (tryRange.Split)
                {
                    Interlocked.Increment(ref RangesRejectedTrySplit);
                    ExceptionRegionProbe.RecordRefusal(context, "try-split" + probe);
                    continue;
                }

                if (handlerRange.Split)
                {
                    Interlocked.Increment(ref RangesRejectedHandlerSplit);
                    ExceptionRegionProbe.RecordRefusal(context, "handler-split" + probe);
                    continue;
                }

                // Returns a try start with an empty evaluation stack, or a negative value when
                // none can be found. The result replaces Low before the overlap test uses it.
                var widenedTryLow = EmptyStackTryStart(body, tryRange.Low, false);
                if (widenedTryLow < 0)
                {
                    ExceptionRegionProbe.RecordRefusal(context, "try-entry-stack" + probe);
                    continue;
                }

                tryRange.Low = widenedTryLow;
                // An empty protected range cannot be emitted even when two boundary labels are
                // distinct. Fall through for handler-first layouts; reject only the true overlap.
                if (tryRange.Low <= handlerRange.High && handlerRange.Low <= tryRange.High)
                {
                    Interlocked.Increment(ref RangesRejectedOverlap);
                    ExceptionRegionProbe.RecordRefusal(context, "overlap" + probe);
                    continue;
                }

                // The handler's last instruction must end control itself. Under richer value
                // models, `CanCloseHandlerBranch` can still accept a handler whose last
                // instruction falls through.
                var handlerFallsOut = body.Instructions[handlerRange.High].OpCode.Code is not (
                    CilCode.Ret or CilCode.Throw or
                    CilCode.Endfinally or CilCode.Leave or
                    CilCode.Leave_S or CilCode.Rethrow);
                if (handlerFallsOut && context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable) && CanCloseHandlerBranch(body, handlerRange.Low, handlerRange.High))
                    handlerFallsOut = false;
                if (handlerFallsOut)
                {
                    Interlocked.Increment(ref RangesRejectedHandlerFallsOut);
                    ExceptionRegionProbe.RecordRefusal(context, "handler-falls-out" + probe + "\t" + body.Instructions[handlerRange.High].OpCode.Code);
                    continue;
                }

                branchTargetSet ??= FindBranchTargets(body);
                if (!CanCloseTryRange(body, address, branchTargetSet, tryRange.Low, tryRange.High, cleanup))
                {
                    Interlocked.Increment(ref RangesRejectedUnclosableTry);
                    ExceptionRegionProbe.RecordRefusal(context, "unclosable-try" + probe);
                    continue;
                }

                instructionIndexes ??= BuildIndexMap(body);
                branchTargets ??= BuildBranchTargets(body, instructionIndexes);
                // A try that is not fallen into from the previous instruction is accepted only
                // under richer value models, and only when an entry pad can be used.
                if (!FallsInto(body, tryRange.Low))
                {
                    if (context.AppContext.ValueModel is ValueModelMode.None or ValueModelMode.Verifiable || !CanUseTryEntryPad(body, tryRange.Low, tryRange.High))
                    {
                        Interlocked.Increment(ref RangesRejectedTryNotEntered);
                        ExceptionRegionProbe.RecordRefusal(context, "try-not-entered" + probe + "\t" + body.Instructions[tryRange.Low - 1].OpCode.Code);
                        continue;
                    }
                }
                // The try end may grow past tryRange.High. The grown end `tryHigh` is used by
                // every later test and by the candidate.
                var tryHigh = ExtendOverBranchesBackIn(body, branchTargets, instructionIndexes, address,
                    tryRange.Low, tryRange.High, handlerRange.Low, handlerRange.High, context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable));

                // A branch into the span between the source and its protected code crosses a try boundary
                // the emitted region would not have. Both boundaries are egress points: a source block also
                // ends at its handler-entry edge, so the inbound test cannot check that edge alone.
                if (BranchedIntoFromOutside(branchTargets, instructionIndexes, tryRange.Low, tryHigh, false)
                    || BranchedIntoFromOutside(branchTargets, instructionIndexes, handlerRange.Low, handlerRange.High, true))
                {
                    Interlocked.Increment(ref RangesRejectedBranchedInto);
                    ExceptionRegionProbe.RecordRefusal(context, "branched-into" + probe);
                    if (ExceptionRegionProbe.DetailMethod is { } branchIntoDetailMethod &&
                        $"{context.DeclaringType?.FullName}::{context.Name}".Contains(branchIntoDetailMethod, StringComparison.Ordinal))
                        foreach (var edge in branchTargets.Where(e =>
                                     (e.To > tryRange.Low && e.To <= tryHigh && (e.From < tryRange.Low || e.From > tryHigh)) ||
                                     (e.To >= handlerRange.Low && e.To <= handlerRange.High && (e.From < handlerRange.Low || e.From > handlerRange.High))))
                            ExceptionRegionProbe.RecordRefusal(context,
                                $"entry-edge {edge.From}->{edge.To} native={address.GetValueOrDefault(body.Instructions[edge.From]):X}->{address.GetValueOrDefault(body.Instructions[edge.To]):X} {body.Instructions[edge.From].OpCode.Code}->{body.Instructions[edge.To].OpCode.Code}");
                    continue;
                }

                // Every native edge of this shared protected range must terminate at the chosen
                // handler. A catch handler sees the exception before a `finally`, and a request
                // to continue in the method must never be attributed to the catch.
                if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable) && !CoversNativeGroup(body, address, groupRanges, tryRange.Low, tryHigh))
                {
                    ExceptionRegionProbe.RecordRefusal(context,
                        "partial-group" + probe);
                    continue;
                }
                if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable) && IsBuilderAwaitOnlyRange(body, tryRange.Low, tryHigh))
                {
                    ExceptionRegionProbe.RecordRefusal(context, "builder-only-fragment" + probe);
                    continue;
                }
                // Catch groups pass the fabricated exception reads and bind the exception. A
                // cleanup group that fails gets a second chance through
                // `HasProvenClosedCleanupLocals` with a proven dispatch.
                if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable) && !HasProvenCatchLocals(body, tryRange.Low, tryHigh, handlerRange.Low, handlerRange.High,
                        cleanup ? null : FindExceptionReads(fabricatedSlotReads),
                        bindException: !cleanup))
                {
                    if (!cleanup || !HasProvenClosedCleanupLocals(graph, definition, body, instructionMap,
                            context.ConvertedIsil, tryRange.Low, tryHigh, handlerRange.Low, handlerRange.High,
                            ProvenCleanupDispatch(context, groupRanges, group.Key, body, instructionMap,
                                handlerRange.Low, handlerRange.High)))
                    {
                        ExceptionRegionProbe.RecordRefusal(context,
                            "handler-live-in" + probe);
                        continue;
                    }
                }
                // The caught class is set only when every entry in the group names the same class
                // (a distinct list of exactly one); otherwise it is null.
                candidates.Add(new Candidate(tryRange.Low, tryHigh, handlerRange.Low, handlerRange.High, cleanup, cleanupHasNormalSuccessor,
                    group.Select(entry => entry.Entry.CaughtClass).Distinct().ToList() is [var caught] ? caught : null));
                }
            }
        }

        // Runs before the empty-candidate return, so the census also covers methods that emit
        // nothing.
        CensusFabricationsInHandlerCode(exceptionRegionCil, fabricatedSlotReads);

        if (candidates.Count == 0)
            return;

        var selected = SelectCompatible(candidates);
        // Every selected candidate adds two intervals: its try interval and its handler interval.
        // `PadShares` compares branch sources against these.
        var regions = selected
            .SelectMany(c => new[] { (c.TryLow, c.TryHigh, c.Cleanup), (c.HandlerLow, c.HandlerHigh, c.Cleanup) })
            .ToList();
        var finalTargets = BuildBranchTargets(body, BuildIndexMap(body));
        // A selected try that is not fallen into is dropped when a branch from outside its
        // interval targets TryLow. The exception is a source lying in exactly the regions that
        // span the boundary just before TryLow.
        selected.RemoveAll(c => !FallsInto(body, c.TryLow) && finalTargets.Any(edge =>
            edge.To == c.TryLow &&
            (edge.From < c.TryLow || edge.From > c.TryHigh) &&
            !PadShares(regions, c.TryLow, edge.From)));
        if (selected.Count < candidates.Count)
            ExceptionRegionProbe.RecordRefusal(context,
                $"select-dropped\t{candidates.Count}\t{selected.Count}");
        if (selected.Count == 0)
            return;

        Emit(definition, body, selected, fabricatedSlotReads, address);

        if (context.AppContext.ValueModel is not (ValueModelMode.None or ValueModelMode.Verifiable))
        {
            // These cleanup passes run only after `Emit`, because they read back
            // `body.ExceptionHandlers`. Each later pass gets a fresh snapshot of that list.
            TrimSharedCleanupReturns(graph, body, instructionMap, context.ConvertedIsil);
            EraseRedundantCleanupTests(body, body.ExceptionHandlers.ToList());
            SkipDuplicatedNormalCleanup(body, body.ExceptionHandlers.ToList(), address, definition);
            // A finally-only body whose cleanup ends by faulting or returning does not fall
            // through, so its trailing normal-completion continuation is unreachable: close it
            // with the CLR's own no-successor convention instead of an empty paired return.
            if (!NormalizeNonReturningCleanup(body))
                NormalizeCoincidentPureFault(body);
        }
    }
}
