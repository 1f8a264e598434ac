using Cpp2IL.Core.Graphs;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeFrameValueFlow
{
    /// <summary>
    /// Follows the 16-byte frame slot at <paramref name="offset"/> (frame coordinates of the graph; an rsp-based native
    /// displacement is the slot plus <paramref name="bias"/>) through the graph. A row in <paramref name="stores"/> at
    /// this slot, and a call in <paramref name="calls"/> whose hidden return buffer is this slot, define it whole;
    /// another whole store or return buffer overlapping it, a native rsp-based write overlapping it, and a call that
    /// is neither such a return-buffer call nor <paramref name="outputOnly"/>, overwrite it with an unknown value.
    /// A row without a native instruction that names a frame local inside the slot has an unproven effect.
    /// With <paramref name="sharedVersions"/>, reachability is answered from frame versions over the same effects.
    /// </summary>
    internal NativeFrameValueFlow(ISILControlFlowGraph graph, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        int offset, long bias, IReadOnlyDictionary<ISIL.Instruction, int> stores,
        IReadOnlyDictionary<ISIL.Instruction, int> calls, Func<ISIL.Instruction, bool> outputOnly, bool sharedVersions)
    {
        this.graph = graph;
        effects = [];
        missingBefore = [];
        before = [];
        var rows = graph.Instructions;
        var info = new InstructionInfoFactory();
        var reads = new HashSet<ISIL.Instruction>();
        var groups = new Dictionary<ulong, List<ISIL.Instruction>>();
        var nonWriting = new HashSet<ISIL.Instruction>();

        foreach (var row in rows)
        {
            if (row.OpCode == ISIL.OpCode.Nop)
                continue;
            if (row.OpCode == ISIL.OpCode.Phi)
            {
                reads.Add(row);
                continue;
            }

            if (row.IsCall || row.OpCode == ISIL.OpCode.IndirectCall)
            {
                if (calls.TryGetValue(row, out var buffer))
                {
                    if (buffer == offset)
                        effects[row] = row;
                    else if (Overlaps(buffer, 16, offset))
                        effects[row] = null;
                    else
                        nonWriting.Add(row);
                }
                else if (!outputOnly(row))
                    effects[row] = null;
                else
                    nonWriting.Add(row);
                continue;
            }

            if (stores.TryGetValue(row, out var at))
            {
                if (at == offset)
                    effects[row] = row;
                else if (Overlaps(at, 16, offset))
                    effects[row] = null;
            }

            if (row.Address == 0 || !native.ContainsKey(row.Address))
            {
                if (!effects.ContainsKey(row) && row.Destination is ISIL.LocalVariable destination &&
                    ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var written) &&
                    written >= offset && written < offset + 16L)
                    missingBefore.Add(row);
                continue;
            }

            if (!groups.TryGetValue(row.Address, out var group))
                groups[row.Address] = group = [];
            group.Add(row);
        }

        // One native instruction's frame access belongs to the rows lifted from it: its reads to all of them, its
        // write to a whole store among them or else to the last one.
        foreach (var (address, group) in groups)
        {
            var n = native[address];
            if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                continue;
            bool readsSlot = false, writesSlot = false;
            foreach (var memory in info.GetInfo(n).GetUsedMemory())
            {
                if (memory.Base != Register.RSP || memory.Index != Register.None ||
                    !Overlaps((long)memory.Displacement - bias, memory.MemorySize.GetSize(), offset))
                    continue;
                if (memory.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    readsSlot = true;
                if (memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    writesSlot = true;
            }

            if (readsSlot)
                reads.UnionWith(group);
            if (writesSlot && !group.Any(effects.ContainsKey))
                effects[group[^1]] = null;
        }

        var frame = new MemoryStorage("native-frame-value");
        var location = new MemoryLocation(frame, offset, 16);
        foreach (var row in reads)
            readPoints[row] = new FrameHomeReadRequest(row, location, FrameHomeReadPosition.Before);
        foreach (var (row, value) in effects)
            if (value is not null)
                writtenPoints[row] = new FrameHomeReadRequest(row, location, FrameHomeReadPosition.After);

        // Reaching definitions of the slot; null stands for an unknown value.
        foreach (var block in graph.Blocks)
            outputs[block] = [];
        var converged = false;
        for (var iteration = 0; iteration < 1000 && !converged; iteration++)
        {
            converged = true;
            foreach (var block in graph.Blocks)
            {
                var current = Incoming(block);
                foreach (var row in block.Instructions)
                {
                    before[row] = current;
                    if (missingBefore.Contains(row))
                        current = null;
                    else if (effects.TryGetValue(row, out var definition))
                        current = definition is null ? null : [definition];
                }

                if (!Equal(outputs[block], current))
                {
                    outputs[block] = current;
                    converged = false;
                }
            }
        }

        if (!converged)
            return;

        if (sharedVersions)
        {
            var memory = new Dictionary<ISIL.Instruction, IReadOnlyList<MemoryEffect>>();
            var contracts = new Dictionary<ISIL.Instruction, FrameHomeCallEffects>();
            foreach (var (row, value) in effects)
            {
                var effect = value is null
                    ? new MemoryEffect(MemoryEffectKind.Clobber, location, null, "frame-value-overwrite")
                    : new MemoryEffect(MemoryEffectKind.Store, location, row);
                if (row.IsCall || row.OpCode == ISIL.OpCode.IndirectCall)
                {
                    // An unknown call is left without a contract: the versions clobber the whole frame there.
                    if (value is not null)
                        contracts[row] = new FrameHomeCallEffects([effect], () => true);
                }
                else
                    memory[row] = [effect];
            }

            foreach (var row in nonWriting)
                contracts[row] = new FrameHomeCallEffects([], () => true);
            foreach (var row in missingBefore)
                memory[row] = [new MemoryEffect(MemoryEffectKind.Clobber, location, null, "frame-value-unproven")];
            versions = FrameHomeVersions.Build(graph, frame, memory, readPoints.Values.Concat(writtenPoints.Values), contracts);
            if (versions.Failure is not null)
                return;
        }

        IsValid = true;
    }
}
