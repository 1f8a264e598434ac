/*
 * Recovers the bodies of the output modules' methods. It resets shared marker state, then runs
 * analysis and IL emission for each method through a parallel helper, falling back to retries and
 * finally to a throwing body. After that, application-wide finishers, module-level passes,
 * statistics and diagnostic flushes follow in a fixed order. Recover and Retry share the method's
 * attribute snapshot and its analyze and emit closures, and FinishBody is handed both to Recover
 * and to the finishers. The tallies are updated with Interlocked because Recover is run
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.OutputFormats;

/// <summary>
/// The body recovery of the output format: every method with native code is analysed and emitted through the
/// emission envelope (<see cref="NativeAliasReplay.AnalyzeAndEmit"/>), with the retries the code's failure paths
/// offer; a body that still fails keeps the throwing body. Then the application-level finishers, the module passes
/// and the flushes of the diagnostics.
/// </summary>
public partial class AsmResolverDllOutputFormatIlRecovery
{
    /// <summary>
    /// Per-run tallies: they are zeroed at the start of RecoverBodies and then changed only through
    /// Interlocked by the workers.
    /// </summary>
    private int _recovered;
    private int _failed;

    private void RecoverBodies(ApplicationAnalysisContext context, List<ModuleDefinition> modules, RuntimeContext runtime, string outputRoot)
    {
        // Static state survives between runs in the same process.
        InjectedMark.Reset();
        SlotWidthMarker.Reset();
        UnnamedSlotMarker.Reset();
        FabricatedValueMarker.Reset();
        _recovered = _failed = 0;

        // Both probes see the application before any body is analysed.
        MethodAttributionProbe.Dump(context);
        SharedEnumProbe.Survey(context);

        // A generic definition has no pointer of its own: its body is the fully shared instance's.
        foreach (var method in context.Assemblies.SelectMany(a => a.Types).SelectMany(t => t.Methods))
            if (method.UnderlyingPointer == 0 && method.Definition is { } definition
                && context.Binary.ConcreteGenericMethods.TryGetValue(definition, out var instances))
                method.SharedBodyPointer = GenericMethodBodySelection.FullySharedBody(definition, instances);

        // Only methods that have native code and an AsmResolver definition already holding a CIL
        // body are recovered; any other method is left as it is.
        var methods = context.Assemblies.SelectMany(a => a.Types).SelectMany(t => t.Methods)
            .Where(m => m.UnderlyingPointer != 0 && m.GetExtraData<MethodDefinition>("AsmResolverMethod") is { CilMethodBody: not null })
            .ToList();

        // Profiles are prepared once, over the whole set of methods, before the parallel phase
        // starts.
        ObjectConstructionRecovery.PrepareProfiles(context, methods.ToHashSet());
        // Disposing the phase closes it only after ExecuteParallel has returned, so it spans the
        // whole parallel run.
        using (FillStageProfile.StartPhase())
            MiscUtils.ExecuteParallel(methods, method => Recover(method.GetExtraData<MethodDefinition>("AsmResolverMethod")!, method));
        Logger.InfoNewline($"Recovered {_recovered} method bodies, {_failed} kept a throwing body, {RetriedWithoutExceptionHandlers} retried without exception handlers", Source);

        // Application-level finishers, once every body exists.
        NativeEmbeddedArgumentReplay.CompleteCallEmission(context, Recover);
        // The finishers receive Recover and FinishBody as callbacks, so they can re-run a method's
        // recovery or finishing; they must stay after the parallel phase.
        NativeEmbeddedArgumentReplay.CompleteEmitted(context, Recover);
        NativeFinalReadReplay.Finish(context, Recover, FinishBody);
        IcallFieldAccessRefold.Finish(context, FinishBody);
        ScheduledBitmapAccessorRetry.Finish(context);
        ScheduledBitmapConstructorRecovery.Finish(context);
        NativeExactGetterEmissionRecovery.Finish(context);

        // The module passes see the bodies after the finishers have adjusted them; statistics and
        // diagnostics report last.
        RunModulePasses(context, modules, runtime, methods);
        ReportStatistics();
        FlushDiagnostics(context, outputRoot);
    }

    /// <summary>
    /// Analyses and emits one method. Emission failures go through the replays the code offers (frame-address and
    /// instruction lowering), then, for a method with exception regions, one more attempt without its exceptional
    /// edges; a method that still fails keeps <see cref="ThrowingBody"/>.
    /// </summary>
    private void Recover(MethodDefinition definition, MethodAnalysisContext method)
    {
        // The snapshot is taken before any emission, so both the retry and the throwing-body
        // fallback can restore the attributes the definition had on entry, whatever emission added
        // or removed.
        var attributes = definition.CustomAttributes.ToArray();
        // Analyze is used only by the replay in Retry; the first attempt calls AnalyzeAndEmit with
        // Emit alone.
        void Analyze() => NativeAliasReplay.Analyze(method);
        void Emit()
        {
            IlGenerator.GenerateIl(method, definition);
            NativeIcallInputArguments.CertifyEmission(method, definition.CilMethodBody!);
        }

        // Stays null on success; otherwise it holds the latest exception from the first attempt or
        // the retries, and that decides the branch below.
        Exception? failure = null;
        try
        {
            NativeAliasReplay.AnalyzeAndEmit(method, definition, Emit);
        }
        catch (Exception e)
        {
            failure = Retry(method, definition, e, attributes, Analyze, Emit);
        }

        try
        {
            if (failure is null)
            {
                // Only a body that emitted is finished, captured for the bitmap constructor
                // recovery and deferred for the final-read replay.
                FinishBody(definition.CilMethodBody!);
                ScheduledBitmapConstructorRecovery.Capture(method, definition);
                NativeFinalReadReplay.Defer(method);
                Interlocked.Increment(ref _recovered);
            }
            else
            {
                // The attributes are restored before the body is replaced, so a failed method
                // keeps none of the partial emission's attributes. Its message names the exception
                // type and text, as in "...: InvalidOperationException: ...".
                RestoreAttributes(definition, attributes);
                definition.CilMethodBody = ThrowingBody(definition, $"The body of this method could not be recovered: {failure.GetType().Name}: {failure.Message}");
                Interlocked.Increment(ref _failed);
                Logger.WarnNewline($"Could not recover {method.FullNameWithSignature}: {failure.GetType().Name}: {failure.Message}", Source);
            }
        }
        finally
        {
            // What the analysis dropped or invented (AddWarning) reaches the user in the log, before the data goes.
            foreach (var warning in method.AnalysisWarnings.Distinct())
                Logger.WarnNewline($"{method.FullNameWithSignature}: {warning}", Source);
            // Runs in finally, so the analysis data is dropped even when finishing or the fallback
            // throws. The warnings are read and logged first, and Distinct turns a repeated
            // warning into one line.
            method.ReleaseAnalysisData();
        }
    }

    /// <summary>
    /// Tries the instruction-lowering replay first, then a single re-run without exceptional edges.
    /// It returns null when either of them emits, and otherwise the latest exception.
    /// </summary>
    private Exception? Retry(MethodAnalysisContext method, MethodDefinition definition, Exception failure, CustomAttribute[] attributes,
        Action analyze, Action emit)
    {
        // A refused bitmap emission is recorded for ScheduledBitmapAccessorRetry before anything
        // else, even if a later step succeeds.
        if (failure is ScheduledBitmapEmissionProof.RefusedException refusal)
            ScheduledBitmapAccessorRetry.Capture(method, definition, refusal);

        if (NativeInstructionLoweringAdmission.TryReplay(method, definition, failure, analyze, emit, out var replayFailure))
            return null;
        // A failure from the replay replaces the original one, so the reported reason is the most
        // recent.
        failure = replayFailure ?? failure;

        // A set SuppressExceptionalEdges flag means the edge-free attempt has already been made,
        // so it runs at most once per method; without exception regions there are no edges to
        // drop.
        if (method.SuppressExceptionalEdges || !HasExceptionRegions(method))
            return failure;

        // The flag is set before the analysis is reset so the re-run sees it. The attributes and a
        // new empty body replace whatever the failed attempt left.
        method.SuppressExceptionalEdges = true;
        method.ResetAnalysis();
        RestoreAttributes(definition, attributes);
        definition.CilMethodBody = new CilMethodBody();
        try
        {
            NativeAliasReplay.AnalyzeAndEmit(method, definition, emit);
            // Counted only when the edge-free attempt emits.
            Interlocked.Increment(ref _retriedWithoutExceptionHandlers);
            return null;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    /// <summary>
    /// Only a PE binary exposes exception regions; any other binary reports none. The range runs
    /// from the method's start to start plus its byte length: 0x1000 with 0x40 bytes asks for
    /// regions from 0x1000 to 0x1040.
    /// </summary>
    private static bool HasExceptionRegions(MethodAnalysisContext method)
        => method.AppContext.Binary is PE pe
           && pe.ExceptionRegions.GetRegionsInRange(method.UnderlyingPointer, method.UnderlyingPointer + (ulong)method.RawBytes.Length).Count != 0;

    /// <summary>
    /// Clears and then re-adds the snapshot, so the collection holds exactly the entry attributes,
    /// in their original order.
    /// </summary>
    private static void RestoreAttributes(MethodDefinition definition, CustomAttribute[] attributes)
    {
        definition.CustomAttributes.Clear();
        foreach (var attribute in attributes)
            definition.CustomAttributes.Add(attribute);
    }

    /// <summary>The spelling passes over an emitted body; the Late* ones last.</summary>
    private static void FinishBody(CilMethodBody body)
    {
        // Null when the owner has no declaring module; the passes that take the runtime then
        // receive null.
        var runtime = body.Owner.DeclaringModule?.RuntimeContext;
        // Read before any pass runs, so both unsigned-comparison renderings see whether the
        // emitted body had handlers.
        var guardsExceptions = body.ExceptionHandlers.Count != 0;

        CilConstantLocalSpelling.Run(body);
        CilLocalCopyCoalescing.Run(body);
        ArrayElementSpelling.Run(body);
        BooleanExpressionArmSpelling.Run(body);
        DenseReturnSwitchSpelling.Run(body);
        DisposableCallSpelling.Run(body, runtime);
        ForwardJoinArmSpelling.Run(body);
        InitialValueDispatchSpelling.Run(body);
        IntegerOffsetSpelling.Run(body);
        IntegerScaleSpelling.Run(body);
        LoopHeaderSpelling.Run(body);
        NestedReferenceInitializerSpelling.Run(body);
        NullCheckDereferenceSpelling.Run(body);
        NullCoalescingSpelling.Run(body);
        PureReturnChoiceSpelling.Run(body);
        ReferenceResultArmSpelling.Run(body);
        ReferenceStackSpelling.RunScalarCalls(body);
        ReferenceStackSpelling.RunScalarExpressions(body);
        ReturnTemporarySpelling.Run(body);
        SelectedCallTailRecovery.Run(body);
        SelectedCallTailRecovery.RunSharedTail(body);
        SharedCallTailSpelling.Run(body);
        SharedVoidReturnSpelling.Run(body);
        ShortTerminalGuardSpelling.Run(body);
        SignedRangeGuardSpelling.Run(body, runtime);
        StructLiteralSpelling.Run(body, runtime);
        StructResultSpillSpelling.Run(body);
        TerminalArmSpelling.Run(body);
        TerminalReturnGuardSpelling.Run(body);
        TypeTestArmSpelling.Run(body);
        TypeTestReturnSpelling.Run(body);
        UnsignedComparisonRendering.Run(body, guardsExceptions);
        UnsignedComparisonRendering.RenderSignedIntervals(body, guardsExceptions);
        // Retyping runs after all the other spellings and before the three Late* passes.
        ObjectSlotRetyping.RetypeCopiedReferences(body);
        LateArgumentSpillSpelling.Run(body);
        LateArithmeticDiscardSpelling.Run(body);
        LateDiscardSpelling.Run(body);
    }

    /// <summary>
    /// The passes over the finished modules. The state machine attributes come first (the async and iterator passes find
    /// machines through them); derived accessors index before constructor stores; the passes that re-analyse native
    /// helpers get the method contexts; the cosmetic coalescing of returns is last.
    /// </summary>
    private static void RunModulePasses(ApplicationAnalysisContext context, List<ModuleDefinition> modules, RuntimeContext runtime,
        List<MethodAnalysisContext> sources)
    {
        // Every module's assembly gets its state machine attributes before any of the passes below
        // reads them.
        foreach (var module in modules)
            StateMachineAttributeRecovery.AddTo(module.Assembly!);
        StateMachineDeclaration.Run(modules);
        AsyncBuilderForwarding.Run(modules);
        AsyncKickoffRefolding.Run(modules);
        InlinedKickoffRefolding.Run(modules);
        IteratorDisposeOutlining.Run(modules);

        AutoPropertyAccess.RunWithDerivedAccessors(modules, runtime);
        AutoPropertyAccess.RunConstructorStores(modules);
        AutoPropertyDeclaration.Run(modules, runtime);

        FrameworkInliningRecovery.Run(modules);
        FrameworkOperatorInliningRecovery.Run(modules, sources);
        FrameworkPredicateInliningRecovery.Run(modules, sources);
        FrameworkConstructedForwarderRecovery.Run(sources);
        InverseInliningRecovery.Run(modules, runtime, sources);
        ExactInlinedSuffixRecovery.Run(modules);

        BaseConstructorChain.Run(modules, runtime);
        ConstructedTypeFromStore.Run(modules, runtime);
        NullBranchValueRecovery.Run(modules);
        OptionalArgumentTrim.Run(modules, runtime);
        RuntimeStringLengthRecovery.Run(modules, runtime);
        AdjacentReturnCoalescing.Run(modules);
    }

    private static void ReportStatistics()
    {
        // Reports static counters of the emission and module passes; the InjectedMark and
        // SlotWidthMarker figures count from the reset at the top of RecoverBodies.
        Logger.InfoNewline($"Methods with fabricated values: {IlGenerator.MethodsWithFabricatedValues}; null dereferences marked: {NullDereferenceMarker.Marked} " +
                           $"({NullDereferenceMarker.Sites} sites); slot widths marked: {SlotWidthMarker.Marked} (retracted {SlotWidthMarker.Retracted}); " +
                           $"injected marks relocated: {InjectedMark.Relocated}", Source);
        Logger.InfoNewline($"State machines marked: {StateMachineDeclaration.MachinesMarked}; builder sites refolded: {AsyncBuilderForwarding.SitesRefolded}; " +
                           $"kickoffs refolded: {AsyncKickoffRefolding.SitesRefolded} + {InlinedKickoffRefolding.SitesRefolded} inlined", Source);
    }

    /// <summary>The diagnostics that write at the end of a run (each does nothing unless its switch is on).</summary>
    private static void FlushDiagnostics(ApplicationAnalysisContext context, string outputRoot)
    {
        CallTargetProbe.DumpTable(context);
        CallTargetProbe.Flush();
        UnresolvedIndirectCallCensus.Complete(context);
        AmbiguityProbe.Dump();
        AsyncKickoffProbe.Flush();
        AsyncRegionCensus.Write();
        BoxProbe.Save();
        ByRefSlotCensus.Save();
        CopyRefusalCensus.Dump();
        DroppedParameterCensus.Write();
        DuplicatedStoreCensus.Write();
        EscapedFrameSlotAliasing.ReportStores();
        FabricationCensus.Write();
        ForwardingGraphProbe.Write();
        FrameRootCensus.Write();
        FrameSlotAnchorCensus.Write();
        ImplicitRuntimeCheckRecovery.DumpRefusals();
        InterfaceScanCensus.Flush();
        LayoutProbe.Save();
        NativeZeroCensus.Write();
        NullOriginCensus.Write();
        NullGuardedStoreFolding.Report();
        // Unlike most calls here, this one is gated at the call site by the probe's Enabled flag.
        if (ParallelCopyProbe.Enabled)
            ParallelCopyProbe.Report();
        ProtectedBlockProbe.Dump();
        ReceiverProbe.Write();
        RgctxEmissionCensus.Flush();
        RgctxEntryCensus.Flush();
        ScaffoldReadCensus.Flush();
        SharedCanonicalProbe.Write();
        SharedEnumProbe.Write();
        SlotWidthCensus.Dump();
        StackBoxProbe.Save();
        SynthesisedBodyCensus.Write();
        UndefinedLocalProbe.Save();
        ValueReceiverProbe.Save();
        ValueTypeStackBufferRecovery.ReportComposedFills();
        WidthExtensionProbe.Write();
        if (ValueLossCensus.Enabled)
        {
            // The census is stopped before it is written, so the output covers everything recorded
            // up to this point; it alone is written under outputRoot.
            ValueLossCensus.Stop();
            ValueLossCensus.Write(outputRoot);
        }
    }
}
