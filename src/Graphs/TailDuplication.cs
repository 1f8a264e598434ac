/*
 * Copies short tail blocks that several blocks lead to into each of those blocks, so every path
 * ends with its own copy, then runs copy coalescing on the method. Run gives up when there is no
 * graph, or when some block's successors cannot be read from its last instruction. Otherwise it
 * repeats Pass for a few rounds while a shared clone budget lasts. Each Pass first records which
 * instructions and blocks are named as operands, then checks blocks with IsCandidate. Duplicate
 * splits each accepted block, either appending the tail to a predecessor through AbsorbInto or
 * giving that predecessor a private copy through RedirectToCopy.
 */
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Graphs;

public static class TailDuplication
{
    /// <summary>
    /// The budget counts cloned instructions, not blocks: each predecessor served costs the tail's
    /// instruction count, so with two-instruction tails 256 allows about 128 copies.
    /// </summary>
    private const int MaxClonesPerMethod = 256;
    private const int MaxTailInstructions = 2;
    private const int MaxRounds = 4;

    public static void Run(MethodAnalysisContext context)
    {
        Run(context.ControlFlowGraph, instruction => IsUnresolvedNoReturnHelper(context, instruction));
        CopyCoalescing.Run(context);
    }

    internal static void Run(ISILControlFlowGraph? graph, Func<Instruction, bool> isUnresolvedNoReturnHelper)
    {
        if (graph == null) return;

        graph.RemoveEmptyBlocks();
        graph.RemoveDuplicateEdges();

        if (HasImplicitFallThrough(graph)) return;

        var remainingClones = MaxClonesPerMethod;
        var exceptional = graph.ExceptionalEntries.Count > 0;
        // When exception entries exist, only one-instruction tails and a single round are tried.
        var maxTail = exceptional ? 1 : MaxTailInstructions;
        var rounds = exceptional ? 1 : MaxRounds;
        // A round that changes nothing ends the loop early, since a further round would see the
        // same graph.
        for (var round = 0; round < rounds && remainingClones > 0; round++)
            if (!Pass(graph, maxTail, ref remainingClones, isUnresolvedNoReturnHelper))
                break;
    }

    private static bool Pass(ISILControlFlowGraph graph, int maxTail, ref int budget, Func<Instruction, bool> isUnresolvedNoReturnHelper)
    {
        // This is rebuilt on every pass because earlier rounds add and remove blocks. namedBlocks
        // maps each block used as an operand to the blocks whose instructions name it, with one
        // entry per reference.
        var namedInstructions = new HashSet<Instruction>();
        var namedBlocks = new Dictionary<Block, List<Block>>();
        foreach (var block in graph.Blocks)
            foreach (var instruction in block.Instructions)
                foreach (var operand in instruction.Operands)
                {
                    if (operand is Instruction named)
                        namedInstructions.Add(named);
                    else if (operand is Block target)
                        (namedBlocks.TryGetValue(target, out var owners) ? owners : namedBlocks[target] = []).Add(block);
                }

        var changed = false;
        // The list is a snapshot because Duplicate can remove the emptied original from
        // graph.Blocks during this loop.
        foreach (var block in graph.Blocks.ToList())
        {
            if (budget <= 0) break;
            if (!IsCandidate(graph, block, maxTail, namedInstructions, isUnresolvedNoReturnHelper)) continue;
            var clones = Duplicate(graph, block, namedBlocks, budget);
            budget -= clones;
            changed |= clones > 0;
        }
        return changed;
    }

    /// <summary>
    /// Returns true when an inner block with successors has no instructions, or ends in a
    /// non-transfer instruction while having other than one successor. In that case edges can't be
    /// rebuilt from the instructions, so the whole method is skipped.
    /// </summary>
    private static bool HasImplicitFallThrough(ISILControlFlowGraph graph)
    {
        foreach (var block in graph.Blocks)
        {
            if (ReferenceEquals(block, graph.EntryBlock) || ReferenceEquals(block, graph.ExitBlock)) continue;
            if (block.Successors.Count == 0) continue;
            if (block.Instructions.Count == 0) return true;

            var last = block.Instructions[^1];
            var explicTransfer = last.OpCode is OpCode.Jump or OpCode.Switch or OpCode.Return or OpCode.Throw or OpCode.Leave or OpCode.EndFinally;
            if (!explicTransfer && block.Successors.Count != 1) return true;
        }
        return false;
    }

    private static bool IsCandidate(ISILControlFlowGraph graph, Block block, int maxTail, HashSet<Instruction> namedInstructions, Func<Instruction, bool> isUnresolvedNoReturnHelper)
    {
        if (ReferenceEquals(block, graph.EntryBlock) || ReferenceEquals(block, graph.ExitBlock)) return false;
        // Only short blocks reached from at least two predecessors are worth copying.
        if (block.Instructions.Count == 0 || block.Instructions.Count > maxTail || block.Predecessors.Count < 2) return false;

        foreach (var instruction in block.Instructions)
        {
            // A referenced instruction, or an operand naming a block or instruction, would point
            // at only one of the copies after cloning, so such blocks are refused.
            if (namedInstructions.Contains(instruction)) return false;
            if (instruction.Operands.Any(operand => operand is Block or Instruction)) return false;
        }

        var terminator = block.Instructions[^1];
        // A return tail is refused when a non-final call, or a move into a non-local, reads a
        // local that every predecessor assigns, and those predecessors hold only nops, jumps and
        // moves into locals. Otherwise it is accepted.
        if (terminator.OpCode == OpCode.Return)
        {
            return !block.Instructions
                .Take(block.Instructions.Count - 1)
                .Any(row =>
                    (row.IsCall || (row.OpCode == OpCode.Move && row.Destination is not LocalVariable))
                    && block.Predecessors.All(predecessor => predecessor.Instructions.All(instruction => instruction.OpCode is OpCode.Nop or OpCode.Jump || (instruction.OpCode == OpCode.Move && instruction.Destination is LocalVariable)))
                    && row.Sources.OfType<LocalVariable>().Any(value => block.Predecessors.All(predecessor => predecessor.Instructions.Any(instruction => instruction.OpCode == OpCode.Move && instruction.Destination == value))));
        }
        // A non-return tail qualifies only as a single throw or leave that the callback reports as
        // an unresolved no-return helper.
        return block.Instructions.Count == 1 && terminator.OpCode is OpCode.Throw or OpCode.Leave
            && isUnresolvedNoReturnHelper(terminator);
    }

    /// <summary>
    /// The first operand must be a ulong address; any other operand shape gives false.
    /// </summary>
    private static bool IsUnresolvedNoReturnHelper(MethodAnalysisContext context, Instruction instruction)
        => instruction.Operands.Count > 0 && instruction.Operands[0] is ulong helper
            && NativeCallUtils.IsNoReturnCallInt3Stub(context, helper);

    private static int Duplicate(ISILControlFlowGraph graph, Block block, Dictionary<Block, List<Block>> namedBlocks, int budget)
    {
        // If a block other than the tail itself or one of its predecessors names the tail in an
        // operand, that reference would be left behind, so nothing is copied.
        if (namedBlocks.TryGetValue(block, out var owners)
            && owners.Any(owner => !ReferenceEquals(owner, block) && !block.Predecessors.Contains(owner)))
            return 0;
        var clones = 0;
        foreach (var predecessor in block.Predecessors.ToList())
        {
            // The check comes before each copy, so the last copy can overshoot the budget by up to
            // the tail length minus one.
            if (clones >= budget) break;
            // Self-loops and the entry block keep their edge to the original.
            if (ReferenceEquals(predecessor, block) || ReferenceEquals(predecessor, graph.EntryBlock)) continue;

            var terminator = predecessor.Instructions.Count > 0 ? predecessor.Instructions[^1] : null;
            // Absorbing needs the predecessor to lead only here, through its last instruction, by
            // fall-through or by a jump whose first operand is this block. Any other shape gets a
            // separate copy.
            if (predecessor.Instructions.Any(instruction => !ReferenceEquals(instruction, terminator) && instruction.Operands.Any(operand => operand is Block named && ReferenceEquals(named, block)))
                || predecessor.Successors.Count != 1
                || terminator == null
                || !(terminator.IsFallThrough || (terminator.OpCode == OpCode.Jump && terminator.Operands.Count > 0 && terminator.Operands[0] is Block target && ReferenceEquals(target, block))))
            {
                RedirectToCopy(graph, predecessor, block);
            }
            else
            {
                AbsorbInto(predecessor, block, terminator);
            }
            // Either way the cost is counted in instructions; for example, a two-instruction tail
            // with three predecessors costs six.
            clones += block.Instructions.Count;
        }

        // Once no predecessor still uses the original, it is unlinked from its successors and
        // removed from the graph.
        if (block.Predecessors.Count == 0)
        {
            foreach (var successor in block.Successors)
                successor.Predecessors.Remove(block);
            block.Successors.Clear();
            graph.Blocks.Remove(block);
        }

        return clones;
    }

    private static void AbsorbInto(Block predecessor, Block block, Instruction terminator)
    {
        // The jump is dropped because the cloned tail now follows directly; a fall-through
        // terminator stays in place.
        if (terminator.OpCode == OpCode.Jump) predecessor.Instructions.RemoveAt(predecessor.Instructions.Count - 1);
        foreach (var instruction in block.Instructions)
            predecessor.Instructions.Add(Clone(instruction));

        predecessor.Successors.Remove(block);
        block.Predecessors.Remove(predecessor);
        foreach (var successor in block.Successors)
        {
            predecessor.Successors.Add(successor);
            successor.Predecessors.Add(predecessor);
        }
        // This is called after the tail's terminator has become the predecessor's last
        // instruction.
        predecessor.CalculateBlockType();
    }

    private static void RedirectToCopy(ISILControlFlowGraph graph, Block predecessor, Block block)
    {
        var copy = graph.CreateBlock(block.BlockType);
        foreach (var instruction in block.Instructions)
            copy.Instructions.Add(Clone(instruction));
        foreach (var successor in block.Successors)
        {
            copy.Successors.Add(successor);
            successor.Predecessors.Add(copy);
        }

        // The copy takes the same index in the successor list, so successor order is preserved.
        predecessor.Successors[predecessor.Successors.IndexOf(block)] = copy;
        copy.Predecessors.Add(predecessor);
        block.Predecessors.Remove(predecessor);
        // Operands that named the original are retargeted so the instructions match the new edge.
        foreach (var instruction in predecessor.Instructions)
            for (var i = 0; i < instruction.Operands.Count; i++)
                if (ReferenceEquals(instruction.Operands[i], block)) instruction.Operands[i] = copy;
    }

    /// <summary>
    /// The clone keeps the source's Index and puts its operands in a fresh array; the operand
    /// objects themselves stay shared with the original.
    /// </summary>
    private static Instruction Clone(Instruction instruction) => new(instruction.Index, instruction.OpCode, instruction.Operands.ToArray())
    {
        BoxedReceiverType = instruction.BoxedReceiverType,
        NumericConversion = instruction.NumericConversion,
        PreservesReadTiming = instruction.PreservesReadTiming,
        SyntheticStaticSnapshotGetter = instruction.SyntheticStaticSnapshotGetter,
        NativeReferenceCallTarget = instruction.NativeReferenceCallTarget,
        WidthExtension = instruction.WidthExtension,
        NarrowArithmeticBytes = instruction.NarrowArithmeticBytes,
        Unsigned = instruction.Unsigned,
        FlagOfResult = instruction.FlagOfResult,
        IntegerFlagsRead = instruction.IntegerFlagsRead,
        FloatingDomain = instruction.FloatingDomain,
        ReturnBufferRecovered = instruction.ReturnBufferRecovered,
        NativeFloatingReturnType = instruction.NativeFloatingReturnType,
        NativeTrailingReturnBuffer = instruction.NativeTrailingReturnBuffer,
        NativeLeadingReturnBufferTarget = instruction.NativeLeadingReturnBufferTarget,
        NativeLeadingReturnBufferReferenceArgumentsOnly = instruction.NativeLeadingReturnBufferReferenceArgumentsOnly,
        NativeGenericVirtualDispatch = instruction.NativeGenericVirtualDispatch,
        InlinedImport = instruction.InlinedImport,
        ImportFrameArguments = instruction.ImportFrameArguments,
        CapturedStackArguments = instruction.CapturedStackArguments,
    };
}
