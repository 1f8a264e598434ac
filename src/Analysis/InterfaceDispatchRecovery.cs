/*
 * Finds indirect calls reached from a load of the IL2CPP class field that counts interface
 * offsets, tags them, and then rewrites them. CaptureStackArguments and MarkCandidates both get
 * their calls from ScanReachedCalls. They append marker strings, each followed by a payload
 * operand, onto the call's own operand list. Those markers carry the gathered facts into Run. Run
 * tries recovery on every indirect call, strips leftover candidate and stack-capture markers, and,
 * if anything was emitted, prunes unreachable blocks and runs the helper and return-slice passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Placed in a call's operand list directly before a captured vector register.
    /// </summary>
    private const string VectorCaptureMarker = "$interface-vector-capture";
    /// <summary>
    /// Placed in a call's operand list directly before the captured StackOffset; StackCaptures and
    /// ClearStackCaptures read and remove these pairs.
    /// </summary>
    internal const string StackCaptureMarker = "$interface-stack-capture";
    /// <summary>
    /// True only when the variable is exactly "1"; any other value, or none, leaves it false.
    /// </summary>
    internal static readonly bool DelegateTargetProbe = Environment.GetEnvironmentVariable("CPP2IL_DELEGATE_TARGET_PROBE") == "1";
    /// <summary>
    /// Weak keys let these entries go away with their instructions instead of keeping them alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Instruction, object> DelegateTargetLookups = new();
    private static readonly ConditionalWeakTable<Instruction, string> Declines = new();

    /// <summary>
    /// Preserves stack arguments for concrete whole-IL2CPP calls.
    ///
    /// <para>Only 64-bit PE binaries are handled. The stack slots written before each reached
    /// indirect call are recorded on that call for the Windows x64 argument positions after the
    /// four register arguments, starting at `[rsp+0x20]`.</para>
    /// </summary>
    public static void CaptureStackArguments(MethodAnalysisContext method)
    {
        // The property pattern rejects non-PE binaries as well as 32-bit PE binaries.
        if (method.AppContext.Binary is not PE { is32Bit: false })
            return;
        // The offset depends on metadata version and bitness; a null result means it is unknown,
        // and the pass does nothing.
        var metadataOffset = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
        if (metadataOffset is not { } interfaceOffsetsCount)
            return;
        CaptureStackArguments(method.ControlFlowGraph!, interfaceOffsetsCount);
    }

    internal static void CaptureStackArguments(ISILControlFlowGraph graph, long interfaceOffsetsCount)
    {
        foreach (var (block, indirectCall) in ScanReachedCalls(graph, interfaceOffsetsCount))
        {
            // Keyed by stack offset; TryAdd during the backward scan keeps the write nearest the
            // call for each slot.
            var stackCaptures = new Dictionary<int, StackOffset>();
            for (var i = block.Instructions.IndexOf(indirectCall) - 1; i >= 0; i--)
            {
                var instruction = block.Instructions[i];
                // Writes before an earlier call or a stack shift belong to another call or to a
                // different stack base, so the scan stops there.
                if (instruction.IsCall || instruction.OpCode is OpCode.IndirectCall or OpCode.ShiftStack)
                    break;
                // Only two-operand moves whose destination is a stack slot count as argument
                // stores.
                if (instruction is { OpCode: OpCode.Move, Operands: { Count: 2 } operands }
                    && operands[0] is StackOffset stackCapture)
                    stackCaptures.TryAdd(stackCapture.Offset, stackCapture);
            }

            // Without a store to [rsp+0x20], the fifth argument, nothing is recorded for this
            // call.
            if (!stackCaptures.ContainsKey(StackArgumentOffset(4)))
                continue;
            // Slots must be contiguous: stores at 0x20, 0x28 and 0x38 record only 0x20 and 0x28,
            // because 0x30 is missing.
            for (var position = 4; stackCaptures.TryGetValue(StackArgumentOffset(position), out var stackCapture); position++)
            {
                indirectCall.Operands.Add(StackCaptureMarker);
                indirectCall.Operands.Add(stackCapture);
            }
        }
    }

    /// <summary>
    /// Position 4 maps to 0x20, and position 6 maps to 0x20 + 2*8 = 0x30.
    /// </summary>
    private static int StackArgumentOffset(int position) => 0x20 + (position - 4) * 8;

    private static List<object> StackCaptures(Instruction indirectCall)
    {
        var captures = new List<object>();
        // The i + 1 bound ignores a marker in the last slot that has no payload; results come back
        // in operand order, which is argument-position order.
        for (var i = 0; i + 1 < indirectCall.Operands.Count; i++)
        {
            if (Equals(indirectCall.Operands[i], StackCaptureMarker))
                captures.Add(indirectCall.Operands[i + 1]);
        }

        return captures;
    }

    private static void ClearStackCaptures(Instruction indirectCall)
    {
        // Walking backward keeps RemoveRange from shifting indices that are still to be visited.
        for (var i = indirectCall.Operands.Count - 2; i >= 0; i--)
        {
            if (Equals(indirectCall.Operands[i], StackCaptureMarker))
                indirectCall.Operands.RemoveRange(i, 2);
        }
    }

    private static List<(Block Block, Instruction IndirectCall)> ScanReachedCalls(ISILControlFlowGraph graph, long interfaceOffsetsCount)
    {
        var reachedCalls = new List<(Block Block, Instruction IndirectCall)>();
        // A block qualifies if any memory operand's addend equals the count offset, whatever its
        // base register.
        var metadataBlocks = graph.Blocks.Where(block => block.Instructions.SelectMany(instruction => instruction.Operands).OfType<MemoryOperand>().Any(memory => memory.Addend == interfaceOffsetsCount)).ToList();
        // Shared across every seed block, so a call reached from two metadata blocks is reported
        // once.
        var emitted = new HashSet<Instruction>();

        foreach (var metadataBlock in metadataBlocks)
        {
            // Follow successors until a block holding an indirect call is reached.
            var pending = new Queue<Block>();
            // Tracked per seed, which ends the walk on cycles.
            var reachable = new HashSet<Block>();
            pending.Enqueue(metadataBlock);
            while (pending.Count > 0)
            {
                var block = pending.Dequeue();
                if (!reachable.Add(block))
                    continue;

                // Only indirect calls with at least two operands count, and the seed block itself
                // may hold them.
                var searchableCalls = block.Instructions.Where(instruction => instruction.OpCode == OpCode.IndirectCall && instruction.Operands.Count >= 2).ToList();
                if (searchableCalls.Count > 0)
                {
                    foreach (var indirectCall in searchableCalls)
                    {
                        if (emitted.Add(indirectCall))
                            reachedCalls.Add((block, indirectCall));
                    }

                    // Successors of a block holding such a call are not followed.
                    continue;
                }

                foreach (var successor in block.Successors)
                    pending.Enqueue(successor);
            }
        }

        return reachedCalls;
    }

    /// <summary>
    /// Marks concrete indirect calls behind a proven IL2CPP interface-metadata load.
    ///
    /// <para>Successors are followed only until a block holding an indirect call, and the
    /// backward scan for vector argument registers stops at every call.</para>
    /// </summary>
    public static void MarkCandidates(MethodAnalysisContext method)
    {
        // Unlike CaptureStackArguments, there is no PE or bitness guard here.
        var metadataOffset = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
        if (metadataOffset is not { } interfaceOffsetsCount)
            return;
        MarkCandidates(method.ControlFlowGraph!, interfaceOffsetsCount);
    }

    internal static void MarkCandidates(ISILControlFlowGraph graph, long interfaceOffsetsCount)
    {
        foreach (var (block, indirectCall) in ScanReachedCalls(graph, interfaceOffsetsCount))
        {
            // Per call, only the first write found backward for each register, which is its latest
            // write, is recorded.
            var seen = new HashSet<string>();
            for (var i = block.Instructions.IndexOf(indirectCall) - 1; i >= 0; i--)
            {
                var instruction = block.Instructions[i];
                if (instruction.IsCall)
                    break;
                // The Contains check skips a register that is already an operand of the call,
                // whether as an argument or from an earlier capture.
                if (instruction.Destination is Register { Name: "xmm0" or "xmm1" or "xmm2" or "xmm3" } vectorRegister
                    && seen.Add(vectorRegister.Name)
                    && !indirectCall.Operands.Contains(vectorRegister))
                {
                    // Record the written vector argument register on the call instruction itself.
                    indirectCall.Operands.Add(VectorCaptureMarker);
                    indirectCall.Operands.Add(vectorRegister);
                }
            }

            // Added once per reached call, even when no vector register was captured.
            if (!indirectCall.Operands.Contains("$interface-dispatch-candidate"))
                indirectCall.Operands.Add("$interface-dispatch-candidate");
        }
    }

    /// <summary>
    /// Rewrites proven calls into signed lookups and typed direct calls.
    ///
    /// <para>Returns whether a typed call was emitted. Unresolved candidate markers are removed
    /// only after this method has scanned every reached candidate.</para>
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary.is32Bit)
            return false;
        var metadataOffset = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
        var arrayOffset = Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
        // Both the count offset and the array offset are needed; if either is unknown, nothing is
        // rewritten.
        if (metadataOffset is not { } interfaceOffsetsCount || arrayOffset is not { } interfaceOffsets)
            return false;
        var emitted = SplitInterfaceTailRecovery.Run(method);
        // The graph pass is evaluated before the OR, so it always runs even when the split-tail
        // pass already emitted.
        return Run(method.ControlFlowGraph!, interfaceOffsetsCount, interfaceOffsets, method) || emitted;
    }

    internal static bool Run(ISILControlFlowGraph graph, long interfaceOffsetsCount,
        long interfaceOffsets = 176,
        MethodAnalysisContext? method = null,
        Func<ulong, bool>? returnsClass = null,
        Func<ulong, bool>? genericLookup = null)
    {
        // Without a method context, the default predicate always answers false.
        returnsClass ??= address => method != null && NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(method, address);
        var emitted = false;
        // Filled by TryRecover with the calls whose return values need the later slice pass.
        var helperSinks = new List<(Instruction IndirectCall, Block Block)>();
        // Collect the seeds before splicing helpers, so freshly inserted calls
        // are not reprocessed in the same pass.
        var indirectCalls = graph.Instructions.Where(instruction => instruction.OpCode == OpCode.IndirectCall).ToList();
        foreach (var instruction in indirectCalls)
        {
            if (TryRecover(graph, instruction, interfaceOffsetsCount, interfaceOffsets, method, helperSinks, returnsClass, genericLookup))
                emitted = true;
        }

        // The opcode is checked again because recovery may have rewritten some of these
        // instructions; only calls still indirect and still tagged lose the marker.
        foreach (var instruction in indirectCalls.Where(instruction => instruction.OpCode == OpCode.IndirectCall && instruction.Operands.Contains("$interface-dispatch-candidate")))
            ClearUnresolvedCandidate(instruction);
        // Stack captures are dropped from every remaining indirect call, recovered or not.
        foreach (var instruction in indirectCalls.Where(instruction => instruction.OpCode == OpCode.IndirectCall))
            ClearStackCaptures(instruction);

        if (emitted)
        {
            // Drop blocks left unreachable by the rewrites.
            graph.RemoveUnreachableBlocks();
            // The standalone helper pass runs only when helpers were spliced in.
            if (method != null && helperSinks.Count > 0)
                RunStandaloneHelperCalls(method, null, null);
            if (method != null)
            {
                foreach (var (instruction, block) in helperSinks)
                {
                    // When LayoutProbe is enabled, each sink's decline reason is logged, using the
                    // sink's first operand as the called method's context.
                    InterfaceReturnSliceRecovery.Run(method, instruction, block, out var decline);
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("interface-return-slice", decline, ((MethodAnalysisContext)instruction.Operands[0]).Name, method.DeclaringType?.Name ?? "-", method.Name);
                }
            }
        }

        return emitted;
    }
}
