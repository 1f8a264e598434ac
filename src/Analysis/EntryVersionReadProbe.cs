/*
 * Builds a diagnostic map from stack offset to a comma-joined list of flags describing where reads
 * of version -1 stack locals sit relative to stores to the same offset. One pass over the
 * control-flow graph collects the blocks that store to each offset and every instruction that
 * reads one. Handler reachability is computed next, then each read is classified by whether it is
 * a phi operand, its position relative to the stores, and whether it lies in a handler region.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class EntryVersionReadProbe
{
    public static Dictionary<int, string> Classify(MethodAnalysisContext method)
    {
        var result = new Dictionary<int, string>();
        var cfg = method.ControlFlowGraph;
        if (cfg == null)
            return result;
        var stores = new Dictionary<int, HashSet<Block>>();
        var reads = new Dictionary<int, List<(Block Block, Instruction Instruction)>>();
        foreach (var block in cfg.Blocks)
            foreach (var instruction in block.Instructions)
            {
                // A store is a two-operand Move into a local whose register version is not -1 and
                // whose stack offset resolves; only its block is kept.
                if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2 && instruction.Operands[0] is LocalVariable localStore && localStore.Register.Version != -1 && ValueTypeStackBufferRecovery.TryGetStackOffset(localStore, out var storeOffset))
                    (stores.TryGetValue(storeOffset, out var blocks) ? blocks : stores[storeOffset] = []).Add(block);
                for (var i = 0; i < instruction.Operands.Count; i++)
                {
                    // A Move's destination is a write, so it is skipped; other operands count as
                    // reads directly, through a memory base or as an address-of target.
                    if (i == 0 && instruction.OpCode == OpCode.Move)
                        continue;
                    var operand = instruction.Operands[i] switch
                    {
                        LocalVariable lv => lv,
                        MemoryOperand mo => mo.Base as LocalVariable,
                        AddressOfOperand ao => ao.Value as LocalVariable,
                        _ => null
                    };
                    if (operand is { Register.Version: -1 } && ValueTypeStackBufferRecovery.TryGetStackOffset(operand, out var readOffset))
                        (reads.TryGetValue(readOffset, out var list) ? list : reads[readOffset] = []).Add((block, instruction));
                }
            }
        var handlers = new HashSet<Block>();
        foreach (var entry in cfg.ExceptionalEntries.Select(e => e.Item2))
            handlers.Add(entry);
        // Reachable leaves out its starting blocks, so the handler entry blocks are added back
        // separately.
        var handlerReachable = Reachable(handlers);
        foreach (var (entry, block) in cfg.ExceptionalEntries)
            handlerReachable.Add(block);
        foreach (var (offset, readList) in reads)
        {
            // An offset that is read but stored in no block gets only noStore.
            if (!stores.TryGetValue(offset, out var storeBlocks))
            {
                result[offset] = "noStore";
                continue;
            }
            // Store blocks appear here only if reached again through a cycle.
            var reachable = Reachable(storeBlocks);
            var flags = new SortedSet<string>();
            foreach (var (block, instr) in readList)
            {
                var phi = instr.OpCode == OpCode.Phi;
                // Location flags are tested in order: the entry block wins, then strict dominance
                // by any store block, then plain reachability. A read in a store's own block with
                // no loop back becomes unreachableFromStore, since dominance ignores equal blocks
                // and reachability skips start blocks.
                flags.Add((phi ? "phiOperand" : "realUse") + (block == cfg.EntryBlock ? "|entryBlock" : storeBlocks.Any(s => Dominates(method, s, block)) ? "|dominatedByStore" : reachable.Contains(block) ? "|reachableNotDominated" : "|unreachableFromStore") + (handlerReachable.Contains(block) ? "|inHandler" : ""));
            }
            // The sorted set removes duplicates and orders the flags, giving for example
            // phiOperand|entryBlock,realUse|dominatedByStore.
            result[offset] = string.Join(",", flags);
        }
        return result;
    }

    /// <summary>
    /// Answers false when dominator info is missing, when the blocks are equal, or when the
    /// dominance query throws.
    /// </summary>
    private static bool Dominates(MethodAnalysisContext method, Block a, Block b)
    {
        var dom = method.DominatorInfo;
        if (dom == null)
            return false;
        try
        {
            return a != b && dom.Dominates(a, b);
        }
        catch
        {
            return false;
        }
    }

    private static HashSet<Block> Reachable(HashSet<Block> from)
    {
        var seen = new HashSet<Block>();
        var work = new Queue<Block>(from);
        while (work.Count > 0)
            foreach (var successor in work.Dequeue().Successors)
                if (seen.Add(successor))
                    work.Enqueue(successor);
        return seen;
    }
}
