/*
 * Records a method's analysis results and hands back an action that writes them back onto the same
 * method. Save reads each analysis property into a local: some are kept as the references the
 * method holds, while dictionaries, lists and sets are copied into new collections. The returned
 * closure assigns every local back to its property. It then runs the restore action captured from
 * the embedded-argument replay.
 */
using System;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>Whole-value restoration for repeating the same analysis on a method, without rebuilding its IL.</summary>
internal static class CompletedAnalysisSnapshot
{
    /// <summary>Captures every analysis fact of a completed method and returns an action that puts them back.
    /// Collections are copied so that later changes to the method do not alter the snapshot.</summary>
    internal static Action Save(MethodAnalysisContext method)
    {
        // These seven values, and the ones on the lines after InitialMemorySsa, keep the method's
        // own references, so restoring puts back those same objects rather than copies.
        var converted = method.ConvertedIsil;
        var graph = method.ControlFlowGraph;
        var dominance = method.DominatorInfo;
        var locals = method.Locals;
        var parameters = method.ParameterLocals;
        var operands = method.ParameterOperands;
        var warnings = method.AnalysisWarnings;
        // Copies are shallow: entries added or removed after Save are not seen on restore, but the
        // keys and values themselves are shared.
        var widths = method.FrameAccessWidths.ToDictionary(p => p.Key, p => p.Value);
        var scratch = method.ReturnScratchNativeWrites.ToDictionary(p => p.Key, p => p.Value);
        var stores = method.ClaimedReturnCopyStores.ToList();
        var zeroCaptures = method.NativeZeroArgumentCaptures.ToDictionary(p => p.Key, p => p.Value);
        var staticCaptures = method.NativeStaticReturnCaptures.ToDictionary(p => p.Key, p => p.Value);
        var reads = method.NativeCallFrameReads.ToDictionary(p => p.Key, p => p.Value);
        var zeroFrame = method.ZeroFilledFrame.ToList();
        var memory = method.InitialMemorySsa;
        // The null-conditional keeps a null collection null on restore, not empty.
        var icallReceivers = method.DeferredNativeIcallReceivers?.ToHashSet();
        var recoveredIcall = method.HasRecoveredNativeIcall;
        var floats = method.FloatArgumentSurvey;
        var boxed = method.BoxedGenericThis;
        var probeStores = method.ProbeFrameStores?.ToHashSet();
        var probeSources = method.ProbeFrameStoreSources?.ToDictionary(p => p.Key, p => p.Value);
        // Each value list is copied as well, so the snapshot shares no inner list with the method.
        var probeTargets = method.ProbeFrameStoreTargets?.ToDictionary(p => p.Key,
            p => p.Value.ToList());
        var probeEntry = method.ProbeEntryVersionReads?.ToDictionary(p => p.Key, p => p.Value);
        var probeComposed = method.ProbeComposedRefusals?.ToDictionary(p => p.Key, p => p.Value);
        var probeFills = method.ProbeFillRefusals?.ToDictionary(p => p.Key, p => p.Value);
        var invented = method.InventedUnnameableValue;
        var refill = method.NamedArgumentRefill;
        var usedBitmap = method.UsedScheduledBitmapRegions;
        var usedInstructionLowering = method.UsedNewInstructionLowering;
        var usedFrameAddresses = method.UsedFrameAddressLowering;
        var atomicAdds = method.HasNativeAtomicAdds;
        // The embedded-argument completion state is captured at the same moment as the properties
        // and supplies its own restore action.
        var completion = NativeEmbeddedArgumentReplay.SaveCompletion(method);
        // Restoring assigns the captured instances directly and copies nothing again, so the
        // method then holds the snapshot's collections.
        return () =>
        {
            method.ConvertedIsil = converted;
            method.ControlFlowGraph = graph;
            method.DominatorInfo = dominance;
            method.Locals = locals;
            method.ParameterLocals = parameters;
            method.ParameterOperands = operands;
            method.AnalysisWarnings = warnings;
            // The snapshot's dictionary itself becomes the method's, so later edits through the
            // method change this captured copy.
            method.FrameAccessWidths = widths;
            method.ReturnScratchNativeWrites = scratch;
            method.ClaimedReturnCopyStores = stores;
            method.NativeZeroArgumentCaptures = zeroCaptures;
            method.NativeStaticReturnCaptures = staticCaptures;
            method.NativeCallFrameReads = reads;
            method.ZeroFilledFrame = zeroFrame;
            method.InitialMemorySsa = memory;
            method.DeferredNativeIcallReceivers = icallReceivers;
            method.HasRecoveredNativeIcall = recoveredIcall;
            method.FloatArgumentSurvey = floats;
            method.BoxedGenericThis = boxed;
            method.ProbeFrameStores = probeStores;
            method.ProbeFrameStoreSources = probeSources;
            method.ProbeFrameStoreTargets = probeTargets;
            method.ProbeEntryVersionReads = probeEntry;
            method.ProbeComposedRefusals = probeComposed;
            method.ProbeFillRefusals = probeFills;
            method.InventedUnnameableValue = invented;
            method.NamedArgumentRefill = refill;
            method.UsedScheduledBitmapRegions = usedBitmap;
            method.UsedNewInstructionLowering = usedInstructionLowering;
            method.UsedFrameAddressLowering = usedFrameAddresses;
            method.HasNativeAtomicAdds = atomicAdds;
            // Runs last, after every property above has been put back.
            completion();
        };
    }
}
