using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

public static class CopyCoalescing
{
    internal static int CaptureNativeOutputLayouts(IEnumerable<Instruction> rows, Func<Instruction, ulong?> directTarget)
        => rows.Count(call =>
            call.OpCode == OpCode.Call
            && call.Operands.Count >= 3
            && call.Operands[0] is MethodAnalysisContext
            && call.Operands[2] is AddressOfOperand
            && CoalescedReturnBufferLayout.Capture(call, directTarget(call) ?? 0));

    private static readonly HashSet<string> Probe = new((Environment.GetEnvironmentVariable("CPP2IL_COPY_PROBE") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));

    public static void Run(MethodAnalysisContext method)
    {
        var cfg = method.ControlFlowGraph;
        if (cfg is null)
            return;
        if (method.AppContext.Binary is PE { is32Bit: false } && method.AppContext.InstructionSet is X86InstructionSet)
            CaptureNativeOutputLayouts(cfg.Instructions, call => WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var target) ? target : null);
        var merged = Run(cfg, method.ParameterLocals);
        if (CopyRefusalCensus.Enabled)
            CopyRefusalCensus.Record(cfg, method);
        if (merged.Count > 0)
            method.Locals.RemoveAll(merged.Contains);
    }

    // Bounded for nested copy chains
    private const int MaxRounds = 4;

    internal static HashSet<LocalVariable> Run(ISILControlFlowGraph cfg, List<LocalVariable> parameterLocals)
    {
        var merged = new HashSet<LocalVariable>();
        for (var round = 0; round < MaxRounds; round++)
        {
            if (!RunRound(cfg, parameterLocals, merged))
                break;
        }

        if (merged.Count == 0)
            return merged;

        // Deleting nops and self-copies makes redundant branch predicates
        // textually identical rather than SSA-value identical, where the
        // guarded side is pure and discards its result
        cfg.RemoveNops();
        cfg.RemoveEmptyBlocks();
        cfg.RemoveDuplicateEdges();
        Simplifier.RemoveRedundantConditionalBranches(cfg);
        DeadCodeEliminator.RemoveDeadStores(cfg);
        cfg.RemoveNops();
        cfg.RemoveEmptyBlocks();
        return merged;
    }

    internal static (List<Instruction> Copies, HashSet<LocalVariable> Touched, Dictionary<LocalVariable, int> Index, Dictionary<LocalVariable, List<(Instruction Instruction, Block Block)>> Defs) Scan(ISILControlFlowGraph cfg)
    {
        List<Instruction>? copies = null;
        var touched = new HashSet<LocalVariable>();
        var index = new Dictionary<LocalVariable, int>();
        var defs = new Dictionary<LocalVariable, List<(Instruction, Block)>>();

        foreach (var node in cfg.Blocks)
        foreach (var instruction in node.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                // The address of a local passed to a call counts as a
                // definition of that local
                if (instruction.Operands[i] is AddressOfOperand { Value: LocalVariable argument } address && IsCallArgument(instruction, i))
                {
                    index.TryAdd(argument, index.Count);
                    (defs.TryGetValue(argument, out var list) ? list : defs[argument] = []).Add((instruction, node));
                    continue;
                }

                ScanOperand(instruction.Operands[i], index, touched);
            }

            if (instruction.OpCode == OpCode.IndirectCall && instruction.Operands.Count > 0
                && instruction.Operands[0] is LocalVariable target)
                // A bridge stub JMPs through the pointer; renaming the
                // carrier its dispatch names would forward to the wrong
                // function
                touched.Add(target);

            if (instruction.Destination is LocalVariable destination)
                (defs.TryGetValue(destination, out var list) ? list : defs[destination] = []).Add((instruction, node));

            if (instruction.OpCode == OpCode.Move && !instruction.CarriesASpellableConversion
                && instruction.Operands[0] is LocalVariable && instruction.Operands[1] is LocalVariable)
                (copies ??= []).Add(instruction);
        }

        return (copies, touched, index, defs);
    }

    /// <summary>
    /// Liveness is recomputed from the edited graph rather than read from the
    /// per-variable reaching defs, which only count definitions and so would
    /// merge a variable whose other definition reaches it around a nominee.
    /// </summary>
    private static bool RunRound(ISILControlFlowGraph cfg, List<LocalVariable> parameterLocals,
        HashSet<LocalVariable> merged)
    {
        var blocks = cfg.Blocks;
        var (copies, touched, index, defs) = Scan(cfg);
        if (copies is null)
            return false;
        var parameters = new HashSet<LocalVariable>(parameterLocals);
        var structural = new HashSet<LocalVariable>(touched);
        structural.UnionWith(parameters);

        var candidate = false;
        foreach (var copy in copies)
        {
            if (IsCandidate(copy, structural, defs) || IsParameterCandidate(copy, structural, touched, parameters))
            {
                candidate = true;
                break;
            }
        }

        if (!candidate)
            return false;

        var liveness = new BlockLiveness(blocks, index);
        foreach (var (variable, bit) in index)
        {
            // live on entry is read before any definition
            if ((liveness.LiveIntoEntry(cfg.EntryBlock)[bit >> 6] & (1UL << (bit & 63))) != 0)
                structural.Add(variable);
        }

        var progress = false;
        foreach (var copy in copies)
        {
            if (copy.OpCode != OpCode.Move)
                continue;
            var candidateWrite = IsCandidate(copy, structural, defs);
            if (!candidateWrite && !IsParameterCandidate(copy, structural, touched, parameters))
                continue;

            var dest = (LocalVariable)copy.Operands[0];
            var source = (LocalVariable)copy.Operands[1];
            var sourceDefs = defs.TryGetValue(source, out var sd) ? sd : [];
            var destDefs = defs[dest];
            if (Interferes(dest, source, sourceDefs, destDefs, liveness, index))
                continue;

            var winner = candidateWrite ? dest : source;
            var loser = candidateWrite ? source : dest;
            var winnerDefs = candidateWrite ? destDefs : sourceDefs;

            merged.Add(loser);
            Rename(blocks, loser, winner);
            winnerDefs.AddRange(candidateWrite ? sourceDefs : destDefs);
            defs.Remove(loser);
            defs[winner] = winnerDefs;
            liveness.Substitute(index[loser], index[winner]);

            // The rename turns the copy into a self-move, which becomes a nop
            for (var i = winnerDefs.Count - 1; i >= 0; i--)
            {
                if (winnerDefs[i].Instruction is
                    { OpCode: OpCode.Move, Operands: [LocalVariable renamed, ..] } move
                    && move.Operands[1] == renamed)
                {
                    move.OpCode = OpCode.Nop;
                    move.Operands = [];
                    winnerDefs.RemoveAt(i);
                }
            }

            progress = true;
        }

        return progress;
    }

    /// <summary>
    /// Argument slots that may pass the address of a local to the callee.
    /// </summary>
    private static bool IsCallArgument(Instruction instruction, int index) => instruction.OpCode switch
    {
        OpCode.Call => index >= 2,
        OpCode.IndirectCall => index >= 2,
        OpCode.CallVoid => index >= 1,
        _ => false,
    };

    internal static bool IsCandidate(Instruction copy, HashSet<LocalVariable> ineligible,
        Dictionary<LocalVariable, List<(Instruction, Block)>> defs)
    {
        if (copy.Operands.Count < 2 || copy.Operands[0] is not LocalVariable dest || copy.Operands[1] is not LocalVariable source)
            return false;
        if (ReferenceEquals(dest, source) || dest.IsThis || dest.IsReturn || dest.IsMethodInfo
            || source.IsThis || source.IsReturn || source.IsMethodInfo)
            return false;
        if (!Probe.Contains("noversion") && (dest.Register.Version == -1 || source.Register.Version == -1))
            return false;
        if (!ineligible.Contains(dest) && !ineligible.Contains(source)
            && (Probe.Contains("typediff") || Equals(dest.Type, source.Type))
            // A source with no definition at all is read live on entry
            && (Probe.Contains("undefined") || defs.ContainsKey(source)))
            return true;
        return false;
    }

    /// <summary>
    /// The mirror image of the write case: the source is a parameter that is
    /// not otherwise structurally pinned. A parameter has a def that is not an
    /// instruction, so entry liveness is the one definition-site-free check.
    /// </summary>
    private static bool IsParameterCandidate(Instruction copy, HashSet<LocalVariable> ineligible,
        HashSet<LocalVariable> structural, HashSet<LocalVariable> parameters)
    {
        if (copy.Operands.Count < 2 || copy.Operands[0] is not LocalVariable dest || copy.Operands[1] is not LocalVariable source)
            return false;
        if (ReferenceEquals(dest, source) || dest.IsThis || dest.IsReturn || dest.IsMethodInfo
            || source.IsThis || source.IsReturn || source.IsMethodInfo)
            return false;
        if (dest.Register.Version == -1)
            return false;
        return !ineligible.Contains(dest) && parameters.Contains(source) && !structural.Contains(source)
            && Equals(dest.Type, source.Type);
    }

    /// <summary>
    /// An invalid write point on either side: a definition of one variable
    /// after which the other is still live, since once the variables are
    /// fused it would be clobbered there.
    /// </summary>
    internal static bool Interferes(LocalVariable dest, LocalVariable source,
        List<(Instruction, Block)> sourceDefs, List<(Instruction, Block)> destDefs, BlockLiveness liveness, Dictionary<LocalVariable, int> index)
    {
        if (Probe.Contains("interference"))
            return false;
        // The copy being merged is whitelisted only when it stores the one
        // variable the other is merged into, which keeps every point where
        // dest and source hold different values a refusal.
        var destBit = index[dest];
        var sourceBit = index[source];
        foreach (var (instruction, block) in sourceDefs)
        {
            if (!IsCopyBetween(instruction, source, dest) && liveness.IsLiveAfter(instruction, block, destBit))
                return true;
        }

        foreach (var (instruction, block) in destDefs)
        {
            if (!IsCopyBetween(instruction, dest, source) && liveness.IsLiveAfter(instruction, block, sourceBit))
                return true;
        }

        return false;
    }

    private static bool IsCopyBetween(Instruction instruction, LocalVariable to, LocalVariable from)
        => instruction.OpCode == OpCode.Move && instruction.Operands[0] == to && instruction.Operands[1] == from;

    /// <summary>
    /// Replaces every use of <paramref name="from"/> with <paramref name="to"/>.
    /// </summary>
    private static void Rename(List<Block> blocks, LocalVariable from, LocalVariable to)
    {
        foreach (var block in blocks)
            foreach (var instruction in block.Instructions)
                CoalescedReturnBufferLayout.RecordRename(instruction, from, to);

        foreach (var block in blocks)
        foreach (var instruction in block.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                switch (instruction.Operands[i])
                {
                    case LocalVariable local when local == from:
                        instruction.Operands[i] = to;
                        break;
                    case FieldReference { Local: LocalVariable owner } field when owner == from:
                        field.Local = to;
                        break;
                    case AddressOfOperand { Value: LocalVariable value } address when value == from:
                        address.Value = to;
                        break;
                    case MemoryOperand memory:
                        var changed = false;
                        if (memory.Base == from) { memory.Base = to; changed = true; }
                        if (memory.Index == from) { memory.Index = to; changed = true; }
                        // MemoryOperand is a value type
                        if (changed) instruction.Operands[i] = memory;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Records every local the operand mentions into the caller's sets,
    /// recursing through memory operands.
    /// </summary>
    private static void ScanOperand(object? operand, Dictionary<LocalVariable, int> index, HashSet<LocalVariable> ineligible)
    {
        switch (operand)
        {
            case LocalVariable local:
                index.TryAdd(local, index.Count);
                break;
            case FieldReference { Local: { } owner }:
                index.TryAdd(owner, index.Count);
                break;
            case AddressOfOperand { Value: LocalVariable referent } address:
                // A local whose address is taken must not be merged
                if (!Probe.Contains("addrof"))
                    ineligible.Add(referent);
                index.TryAdd(referent, index.Count);
                break;
            case MemoryOperand { Base: var @base, Index: var indexOperand } memory:
                if (@base is LocalVariable baseLocal)
                {
                    if (!Probe.Contains("memop"))
                        ineligible.Add(baseLocal);
                    index.TryAdd(baseLocal, index.Count);
                }

                if (indexOperand is LocalVariable indexLocal)
                {
                    if (!Probe.Contains("memop"))
                        ineligible.Add(indexLocal);
                    index.TryAdd(indexLocal, index.Count);
                }

                // Non-local address operands are walked for the nested
                // references they hold
                if (@base is not LocalVariable) ScanOperand(@base, index, ineligible);
                if (indexOperand is not LocalVariable) ScanOperand(indexOperand, index, ineligible);
                break;
        }
    }

    /// <summary>
    /// Backward liveness solved once over the edited graph, with dense bit
    /// vectors over a method's variables, so one application is a few 64-bit
    /// operations.
    /// </summary>
    internal sealed class BlockLiveness
    {
        private readonly Dictionary<LocalVariable, int> _index;
        private readonly int _words;
        private readonly Dictionary<Block, ulong[]> _liveOut = new();

        public BlockLiveness(List<Block> blocks, Dictionary<LocalVariable, int> index)
        {
            _index = index;
            _words = (index.Count + 63) / 64;
            // Block local set is owned by the framework, so they are kept
            // off to the side rather than painted onto the nodes
            var use = new Dictionary<Block, ulong[]>();
            var def = new Dictionary<Block, ulong[]>();
            var @in = new Dictionary<Block, ulong[]>();

            foreach (var block in blocks)
            {
                var useBits = new ulong[_words];
                var defBits = new ulong[_words];

                foreach (var instruction in block.Instructions)
                {
                    var slot = DestinationSlot(instruction);
                    for (var i = 0; i < instruction.Operands.Count; i++)
                    {
                        if (i == slot && instruction.Operands[i] is LocalVariable)
                            continue;
                        AddUses(instruction.Operands[i], useBits, defBits);
                    }

                    // After the operands: a use before its def in the same
                    // instruction is still live across that instruction
                    if (instruction.Destination is LocalVariable definedLocal)
                    {
                        var bit = _index[definedLocal];
                        defBits[bit >> 6] |= 1UL << (bit & 63);
                    }
                }

                use[block] = useBits;
                def[block] = defBits;
                @in[block] = new ulong[_words];
                _liveOut[block] = new ulong[_words];
            }

            // Every block is pushed in reverse order first, so nearly all
            // live sets are settled within a single pass.
            var worklist = new Queue<Block>();
            var queued = new HashSet<Block>();
            for (var i = blocks.Count - 1; i >= 0; i--)
            {
                worklist.Enqueue(blocks[i]);
                queued.Add(blocks[i]);
            }

            while (worklist.Count > 0)
            {
                var block = worklist.Dequeue();
                queued.Remove(block);

                var outBits = _liveOut[block];
                for (var w = 0; w < _words; w++)
                {
                    ulong a = 0;
                    foreach (var successor in block.Successors)
                        a |= @in[successor][w];
                    outBits[w] = a;
                }

                var inBits = @in[block];
                var useBits = use[block];
                var defBits = def[block];
                var changed = false;
                for (var w = 0; w < _words; w++)
                {
                    var next = useBits[w] | (outBits[w] & ~defBits[w]);
                    if (next != inBits[w])
                    {
                        inBits[w] = next;
                        changed = true;
                    }
                }

                if (changed)
                {
                    foreach (var predecessor in block.Predecessors)
                    {
                        if (queued.Add(predecessor))
                            worklist.Enqueue(predecessor);
                    }
                }
            }
        }

        public bool IsLiveAfter(Instruction definition, Block block, int bit)
        {
            var current = (ulong[])_liveOut[block].Clone();
            var instructions = block.Instructions;
            for (var i = instructions.Count - 1; i >= 0; i--)
            {
                var instruction = instructions[i];
                if (ReferenceEquals(instruction, definition))
                    return (current[bit >> 6] & (1UL << (bit & 63))) != 0;
                ApplyBackwards(instruction, current);
            }

            // A definition the block no longer contains is treated as live
            return true;
        }

        /// <summary>
        /// Nothing executes before the entry block's prologue, so this is
        /// exactly the read-before-any-definition set.
        /// </summary>
        public ulong[] LiveIntoEntry(Block entry)
        {
            var current = (ulong[])_liveOut[entry].Clone();
            var instructions = entry.Instructions;
            for (var i = instructions.Count - 1; i >= 0; i--)
                ApplyBackwards(instructions[i], current);
            return current;
        }

        public void Substitute(int fromBit, int toBit)
        {
            foreach (var live in _liveOut.Values)
            {
                if ((live[fromBit >> 6] & (1UL << (fromBit & 63))) != 0)
                    live[toBit >> 6] |= 1UL << (toBit & 63);
            }
        }

        private void ApplyBackwards(Instruction instruction, ulong[] current)
        {
            if (instruction.Destination is LocalVariable defined)
            {
                var bit = _index[defined];
                current[bit >> 6] &= ~(1UL << (bit & 63));
            }

            var slot = DestinationSlot(instruction);
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (i == slot && instruction.Operands[i] is LocalVariable)
                    continue;
                AddUses(instruction.Operands[i], current, null);
            }
        }

        /// <summary>
        /// The operand position carrying the defined variable, or -1.
        /// </summary>
        private static int DestinationSlot(Instruction instruction) => instruction.OpCode switch
        {
            OpCode.Move or OpCode.Phi or OpCode.NewDelegate or OpCode.Add or OpCode.Subtract
                or OpCode.Multiply or OpCode.Divide or OpCode.Modulo or OpCode.SquareRoot
                or OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.And
                or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Negate or OpCode.IsInstance
                or OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess
                or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual => 0,
            OpCode.Call or OpCode.IndirectCall when instruction.Operands.Count >= 2 => 1,
            _ => -1,
        };

        private void AddUses(object? operand, ulong[] use, ulong[]? def)
        {
            switch (operand)
            {
                case LocalVariable local:
                    Record(local, use, def);
                    break;
                case FieldReference { Local: { } receiver }:
                    Record(receiver, use, def);
                    break;
                case AddressOfOperand { Value: LocalVariable referent }:
                    Record(referent, use, def);
                    break;
                case MemoryOperand { Base: var @base, Index: var indexOperand } memory:
                    AddUses(@base, use, def);
                    AddUses(indexOperand, use, def);
                    break;
            }
        }

        private void Record(LocalVariable local, ulong[] use, ulong[]? def)
        {
            var bit = _index[local];
            if (def is null || (def[bit >> 6] & (1UL << (bit & 63))) == 0)
                use[bit >> 6] |= 1UL << (bit & 63);
        }
    }
}
