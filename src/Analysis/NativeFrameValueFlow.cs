/*
 * Answers whether a value held in a stack-frame slot still reaches a later read, over an ISIL
 * control-flow graph. Per-block output sets hold the defining instructions live at block end, with
 * null meaning unknown, and Incoming merges them as a union across predecessors. Reaches uses the
 * FrameHomeVersions model when it is present and otherwise falls back to a dominator-guided
 * backward walk. ProvesFramePhi checks that each incoming value of a phi is the lone definition
 * reaching its edge for one frame offset. Every query returns false while IsValid is not set.
 */
namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeFrameValueFlow
{
    private readonly Graphs.ISILControlFlowGraph graph;
    private readonly Dictionary<ISIL.Instruction, ISIL.Instruction?> effects;
    private readonly HashSet<ISIL.Instruction> missingBefore;
    private readonly Dictionary<Graphs.Block, HashSet<ISIL.Instruction>?> outputs = [];
    private readonly Dictionary<ISIL.Instruction, HashSet<ISIL.Instruction>?> before;
    private readonly Dictionary<ISIL.Instruction, FrameHomeReadRequest> readPoints = [];
    private readonly Dictionary<ISIL.Instruction, FrameHomeReadRequest> writtenPoints = [];
    private FrameHomeVersions? versions;
    internal bool IsValid { get; private set; }

    /// <summary>
    /// Each pinned source must arrive by a normal edge and supply a local at exactly the given
    /// stack offset. That local's definition must be the only member of the source block's output
    /// set and record itself as its own effect. Only then does the phi's recorded before-state
    /// decide the answer.
    /// </summary>
    internal bool ProvesFramePhi(ISIL.Instruction phi, IReadOnlyDictionary<ISIL.LocalVariable, ISIL.Instruction> definitions,
        int offset)
    {
        var block = graph.FindBlockByInstruction(phi);
        if (!IsValid || block is null || !EarlyCapturedReturnRecovery.TryGetPinnedSources(phi, block, out var sources)) return false;
        foreach (var (source, operand) in sources)
        {
            if (graph.IsExceptionalEdge(source, block)) return false;
            if (phi.Operands[operand] is not ISIL.LocalVariable local ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var actual) || actual != offset ||
                !definitions.TryGetValue(local, out var definition) || outputs[source] is not { Count: 1 } values ||
                !values.Contains(definition) || !effects.TryGetValue(definition, out var effect) ||
                !ReferenceEquals(effect, definition))
                return false;
        }

        return before[phi] is not null;
    }

    internal bool Reaches(ISIL.Instruction value, ISIL.Instruction read, Graphs.DominatorInfo dominators)
    {
        if (versions is null) return LegacyReaches(value, read, dominators);
        if (!IsValid || missingBefore.Contains(read) || !readPoints.TryGetValue(read, out var request))
            return false;
        // A phi is looked up among read points because it stands for the merged value at its own
        // position, while other values are looked up by the point they wrote.
        var written = value.OpCode is ISIL.OpCode.Phi ? readPoints : writtenPoints;
        if (!written.TryGetValue(value, out var valueRead) ||
            !versions.TryRead(valueRead, out var memoryRead) || !memoryRead.IsFullyDefined)
            return false;
        // For a plain store, the memory read must resolve to one unique store produced by this
        // very instruction, so another store reaching the same slot rejects the match.
        if (value.OpCode is not ISIL.OpCode.Phi &&
            (!versions.TryGetUniqueStore(valueRead, out var store, 250000) ||
             !ReferenceEquals(store.Definition.Producer, value)))
            return false;
        return versions.CanForward(valueRead, request, 250000);
    }

    private bool LegacyReaches(ISIL.Instruction value, ISIL.Instruction read, Graphs.DominatorInfo dominators)
    {
        if (!IsValid || before.GetValueOrDefault(read) is null || missingBefore.Contains(read)) return false;
        var first = graph.FindBlockByInstruction(value);
        var last = graph.FindBlockByInstruction(read);
        // The value's block must dominate the read's block, so every path into the read passes
        // through the value.
        if (first is null || last is null || !dominators.Dominates(first, last)) return false;
        var visiting = new HashSet<Graphs.Block>();
        var accepted = new HashSet<Graphs.Block>();

        // Walks backward from the read, scanning each block's instructions before end for a
        // recorded effect or a missing state, and stops at the value's block, where scanning
        // begins just after the value. visiting catches cycles that never reach the value's block,
        // and accepted remembers blocks already proven. Reaching a block with no predecessors
        // means some path bypassed the value.
        bool Walk(Graphs.Block block, int end)
        {
            var start = ReferenceEquals(block, first) ? block.Instructions.IndexOf(value) + 1 : 0;
            // This can only happen in the value's own block: if the read comes before the value
            // there, start exceeds end, and if the read directly follows the value, start equals
            // end and nothing is scanned.
            if (start > end) return false;
            for (var position = start; position < end; position++)
                if (effects.ContainsKey(block.Instructions[position]) || missingBefore.Contains(block.Instructions[position]))
                    return false;
            if (ReferenceEquals(block, first)) return true;
            if (accepted.Contains(block)) return true;
            if (!visiting.Add(block) || block.Predecessors.Count == 0) return false;
            foreach (var predecessor in block.Predecessors)
                if (graph.IsExceptionalEdge(predecessor, block) || !Walk(predecessor, predecessor.Instructions.Count))
                    return false;
            visiting.Remove(block);
            accepted.Add(block);
            return true;
        }

        return Walk(last, last.Instructions.IndexOf(read));
    }

    private HashSet<ISIL.Instruction>? Incoming(Graphs.Block block)
    {
        // Entry and orphan blocks have no known incoming state, and a single unknown predecessor
        // makes the whole merge unknown.
        if (ReferenceEquals(block, graph.EntryBlock) || block.Predecessors.Count == 0 ||
            block.Predecessors.Any(p => outputs[p] is null)) return null;
        return new HashSet<ISIL.Instruction>(block.Predecessors.SelectMany(p => outputs[p]!));
    }

    /// <summary>
    /// Null matches only null, so an unknown state never equals a known empty set.
    /// </summary>
    private static bool Equal(HashSet<ISIL.Instruction>? a, HashSet<ISIL.Instruction>? b) =>
        a is null ? b is null : b is not null && a.SetEquals(b);

    /// <summary>
    /// Tests [start, start+width) against the 16-byte window [offset, offset+16), and a
    /// non-positive width counts as open-ended upward. E.g. start 8, width 8, offset 16 gives 16
    /// &lt; 16, which fails, so there is no overlap; with width 16 they overlap.
    /// </summary>
    private static bool Overlaps(long start, int width, int offset) => width > 0
        ? start < offset + 16L && offset < start + width
        : start < offset + 16L;
}
