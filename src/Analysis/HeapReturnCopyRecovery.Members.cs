/*
 * Recognises a call whose result comes back through a stack buffer and is then copied by four
 * native instructions into heap memory, and rewrites the lifted rows into one whole-value store.
 * TryApply first checks the native instructions following the call, then locates the matching
 * lifted rows, and CollectTiles confirms they form exactly that copy. Only after all checks pass
 * does it mutate the call, the method's locals and the store rows. The reason out-value names the
 * last stage reached, so a caller can tell which check rejected the rewrite.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

internal static partial class HeapReturnCopyRecovery
{
    /// <summary>
    /// The call's 24-byte result, returned through a stack buffer, is copied by the native epilogue
    /// (one 16-byte and one 8-byte lane) into memory at <c>[heap + d]</c>. When the lifted lane rows
    /// are exactly that copy, the call returns into a local and its first lane store becomes one
    /// whole-value store of that local; the other lane rows go.
    /// </summary>
    private static bool TryApply(MethodAnalysisContext method, ISILControlFlowGraph graph, Dictionary<ulong, Iced.Intel.Instruction> native,
        Instruction row, ConcreteGenericMethodAnalysisContext target, LocalVariable heap, LocalVariable buffer, LocalVariable output,
        NativeReturnWriteSummary.Proof proof, out string reason)
    {
        reason = "epilogue";
        // The instruction right after the call is skipped. The four after it must be load/store
        // pairs whose stores share a base, use no index, and sit 16 bytes apart; for example,
        // [rbx+8] and [rbx+24].
        if (!native.TryGetValue(row.Address, out var call) || !native.TryGetValue(call.NextIP, out var first)
            || !native.TryGetValue(first.NextIP, out var lowLoad) || !native.TryGetValue(lowLoad.NextIP, out var lowStore)
            || !native.TryGetValue(lowStore.NextIP, out var highLoad) || !native.TryGetValue(highLoad.NextIP, out var highStore)
            || lowStore.MemoryIndex != Iced.Intel.Register.None || highStore.MemoryBase != lowStore.MemoryBase
            || (long)highStore.MemoryDisplacement64 != (long)lowStore.MemoryDisplacement64 + 16)
            return false;

        var addresses = new HashSet<ulong> { lowLoad.IP, lowStore.IP, highLoad.IP, highStore.IP };
        var rows = graph.Instructions;
        // Nops are excluded, so lane rows already cleared are never matched again.
        var sampled = rows.Where(candidate => addresses.Contains(candidate.Address) && candidate.OpCode != OpCode.Nop).ToList();
        var lowSource = sampled.FirstOrDefault(candidate => candidate.Address == lowLoad.IP && candidate.Operands.Count == 2);
        reason = "buffer";
        // The proof must cover exactly the return type's size.
        if (lowSource?.Operands[1] is not LocalVariable stack || !Offset(stack, out var start) || proof.Extent != Size(target.ReturnType))
            return false;

        if (!CollectTiles(rows, sampled, method.FrameAccessWidths, heap, start, (long)lowStore.MemoryDisplacement64,
                lowLoad.IP, lowStore.IP, highLoad.IP, highStore.IP, out var removed, out var firstStore, out reason) || firstStore == null)
            return false;

        var name = "heap_return_" + row.Index;
        var result = new LocalVariable(name, new Register(null, name, -1), target.ReturnType) { IsReturnBuffer = true };
        method.Locals.Add(result);
        row.Operands[1] = result;
        // The buffer argument sits at index 3 when the trailing-buffer flag is set, otherwise at
        // 2.
        row.Operands.RemoveAt(row.NativeTrailingReturnBuffer ? 3 : 2);
        row.ReturnBufferRecovered = true;

        var destination = (MemoryOperand)firstStore.Operands[0];
        destination.ValueSize = proof.Extent;
        destination.IsRecoveredLane = false;
        destination.IsWholeValueCopy = true;
        firstStore.Operands[0] = destination;
        firstStore.Operands[1] = result;
        // Every other collected lane becomes an operandless nop.
        foreach (var lane in removed.Where(lane => !ReferenceEquals(lane, firstStore)))
        {
            lane.OpCode = OpCode.Nop;
            lane.Operands.Clear();
        }

        reason = "applied";
        return true;
    }
}
