using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.Logging;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Folds the single store to a field of a value-type local into the later reads of that field,
/// when the store reaches every read with nothing in between writing the field or using the
/// local whole, and then removes the store.
/// </summary>
public static class PrivateFieldStoreForwarding
{
    /// <summary>
    /// Instructions the forward walk examines before it gives up on a store.
    /// </summary>
    private const int SearchLimit = 256;

    public static bool Run(MethodAnalysisContext method)
    {
        var cfg = method.ControlFlowGraph;
        return cfg != null && Run(cfg, method.FullName);
    }

    /// <param name="name">
    /// The method being folded, for the probe's attribution only: the fold never reads it.
    /// </param>
    public static bool Run(ISILControlFlowGraph graph, string? name = null)
    {
        var exposed = DeadCodeEliminator.FindAddressExposedLocals(graph.Instructions);
        var roots = CollectRoots(graph, exposed);
        if (roots.Count == 0)
            return false;

        DominatorInfo? dominators = null;
        List<HandlerRegion>? handlerRegions = null;
        EdgeDominance? dominance = null;
        EdgeDominance? normalDominance = null;
        bool changed = false;

        foreach (var (root, slots) in roots)
        {
            foreach (var (path, slot) in slots)
            {
                if (slot.Stores.Count != 1 || slot.Reads.Count == 0)
                    continue;
                var store = slot.Stores[0];
                if (store.Instruction.OpCode != OpCode.Move
                    || store.Instruction.Operands.Count != 2
                    || !IsForwardableValue(store.Instruction.Operands[1], store.Instruction))
                    continue;

                dominators ??= new DominatorInfo(graph);
                handlerRegions ??= CollectHandlerRegions(graph, dominators);
                dominance ??= EdgeDominance.Semantic(graph);

                var verdict = Evaluate(graph, dominance.Dominates, handlerRegions, store, slot,
                                       root, path, out var reached);
                if (ForwardingGraphProbe.Enabled)
                {
                    normalDominance ??= EdgeDominance.Normal(graph);
                    var normalVerdict = Evaluate(graph, dominators.Dominates, handlerRegions, store, slot,
                                                 root, path, out var normalReach);
                    var normalOrderVerdict = Evaluate(graph, normalDominance.Dominates, handlerRegions, store, slot,
                                                      root, path, out var normalOrderReach);
                    ForwardingGraphProbe.Record(
                        name ?? "?", path, handlerRegions.Count,
                        normalVerdict, normalOrderVerdict, verdict,
                        normalReach.Count, normalOrderReach.Count, reached.Count, slot.Reads.Count);
                }
                if (verdict != Verdict.Accept)
                    continue;

                var value = store.Instruction.Operands[1];
                foreach (var read in slot.Reads)
                    Substitute(read.Instruction, root, path, value);
                store.Instruction.OpCode = OpCode.Nop;
                store.Instruction.Operands = [];
                changed = true;
            }
        }

        return changed;
    }

    private enum Verdict
    {
        Accept,
        Dominance,
        Killed,
        SoleReader,
        ValueRejected,
    }

    /// <summary>
    /// Every acceptance question for one store, in the order that names a decline.
    /// </summary>
    private static Verdict Evaluate(
        ISILControlFlowGraph graph,
        Func<Block, Block, bool> dominates,
        List<HandlerRegion> handlers,
        Occurrence store,
        Slot slot,
        LocalVariable root,
        string path,
        out List<HandlerRegion> reached)
    {
        reached = ReachableHandlers(dominates, handlers, store);
        if (!DominatesEveryRead(dominates, reached, store, slot.Reads))
            return Verdict.Dominance;
        if (!ReachesEveryReadUnkilled(store, reached, root, path, slot.Reads))
            return Verdict.Killed;
        if (!RootIsReadElsewhere(graph, root, path))
            return Verdict.SoleReader;
        if (!ReadsAcceptTheValue(store.Instruction.Operands[1], slot.Reads))
            return Verdict.ValueRejected;
        return Verdict.Accept;
    }

    /// <summary>
    /// Root -> field path -> slot, with the reads and writes in instruction order. A root reached
    /// through a parent field, a static root, or a root that is not an owned slot is dropped whole.
    /// </summary>
    private static Dictionary<LocalVariable, Dictionary<string, Slot>> CollectRoots(
        ISILControlFlowGraph graph,
        HashSet<LocalVariable> exposed)
    {
        var roots = new Dictionary<LocalVariable, Dictionary<string, Slot>>();
        var wholeValue = new HashSet<LocalVariable>();

        foreach (var block in graph.Blocks)
        for (var i = 0; i < block.Instructions.Count; i++)
        {
            var instruction = block.Instructions[i];
            if (instruction.OpCode == OpCode.Nop)
                continue;

            var destination = instruction.Destination;
            foreach (var operand in instruction.Operands)
            {
                if (operand is not FieldReference fieldReference)
                    continue;
                var root = fieldReference.Local;
                if (root == null)
                    continue;
                if (fieldReference.Parent != null || fieldReference.IsStaticRooted || !IsOwnedSlot(root, exposed))
                {
                    wholeValue.Add(root);
                    continue;
                }

                if (!roots.TryGetValue(root, out var slots))
                    roots[root] = slots = new Dictionary<string, Slot>(StringComparer.Ordinal);
                var fieldPath = DeadCodeEliminator.FieldPath(fieldReference);
                if (!slots.TryGetValue(fieldPath, out var slot))
                    slots[fieldPath] = slot = new Slot();
                if (ReferenceEquals(operand, destination))
                    slot.Stores.Add(new Occurrence(block, i, instruction));
                else
                    slot.Reads.Add(new Occurrence(block, i, instruction));
            }
        }

        foreach (var root in wholeValue)
            roots.Remove(root);
        return roots;
    }

    /// <summary>
    /// A local other than <c>this</c> whose type is a value type (neither by-ref nor pointer) and
    /// whose address is never exposed.
    /// </summary>
    private static bool IsOwnedSlot(LocalVariable root, HashSet<LocalVariable> exposed)
    {
        var isSlotType = !root.IsThis
                         && root.Type is { IsValueType: true }
                         && root.Type is not ByRefTypeAnalysisContext
                             and not PointerTypeAnalysisContext;
        return isSlotType && !exposed.Contains(root);
    }

    /// <summary>
    /// What a store is allowed to put where a reader will read it: the value, or the address of
    /// a local stored to a value-type field. Everything else is one this analysis cannot follow
    /// forward.
    /// </summary>
    private static bool IsForwardableValue(object value, Instruction store)
    {
        return value switch
        {
            AddressOfOperand { Value: LocalVariable } =>
                store.Destination is FieldReference { Field.FieldType.IsValueType: true },
            AddressOfOperand => false,
            LocalVariable or MemoryOperand or FieldReference or Instruction => false,
            _ => true,
        };
    }

    /// <summary>
    /// An address is forwarded only into reads that are all calls; any other value is accepted.
    /// </summary>
    private static bool ReadsAcceptTheValue(object value, List<Occurrence> reads)
    {
        if (value is not AddressOfOperand)
            return true;

        foreach (var read in reads)
        {
            if (!read.Instruction.IsCall)
                return false;
        }

        return true;
    }

    private sealed record Occurrence(Block Block, int Index, Instruction Instruction);

    private sealed class Slot
    {
        public readonly List<Occurrence> Stores = new();
        public readonly List<Occurrence> Reads = new();
    }

    // ----- reachability through explicit handlers ---------------------------------------

    /// <summary>
    /// A handler entry, the protected block its exceptional edge leaves from, and the blocks the
    /// handler dominates.
    /// </summary>
    private sealed record HandlerRegion(Block Handler, Block Protected, HashSet<Block> Body);

    /// <summary>
    /// One region per exceptional entry whose protected block can be found; the body is the
    /// handler and every block it dominates.
    /// </summary>
    private static List<HandlerRegion> CollectHandlerRegions(ISILControlFlowGraph graph, DominatorInfo dominators)
    {
        var regions = new List<HandlerRegion>();
        foreach (var entry in graph.ExceptionalEntries)
        {
            var handler = entry.Item2;
            var protection = HandlerLiveInRecovery.FindProtectedBlock(graph, entry.Item1);
            if (protection == null)
                continue;

            var body = new HashSet<Block> { handler };
            foreach (var candidate in graph.Blocks)
            {
                if (dominators.Dominates(handler, candidate))
                    body.Add(candidate);
            }

            regions.Add(new HandlerRegion(handler, protection, body));
        }

        return regions;
    }

    /// <summary>The handlers whose body does not hold the store and whose protected block is
    /// another block that the store's block dominates.</summary>
    private static List<HandlerRegion> ReachableHandlers(
        Func<Block, Block, bool> dominates,
        List<HandlerRegion> handlers,
        Occurrence store)
    {
        var reached = new List<HandlerRegion>();
        foreach (var region in handlers)
        {
            if (region.Body.Contains(store.Block))
                continue;
            if (!ReferenceEquals(region.Protected, store.Block) && dominates(store.Block, region.Protected))
                reached.Add(region);
        }

        return reached;
    }

    /// <summary>
    /// Every read either follows the store in its own block, sits in a block the store's block
    /// dominates, or lies in the body of a reached handler.
    /// </summary>
    private static bool DominatesEveryRead(
        Func<Block, Block, bool> dominates,
        List<HandlerRegion> reached,
        Occurrence store,
        List<Occurrence> reads)
    {
        foreach (var read in reads)
        {
            if (ReferenceEquals(read.Block, store.Block))
            {
                if (read.Index <= store.Index)
                    return false;
                continue;
            }

            if (!dominates(store.Block, read.Block) && !InAnyRegion(reached, read.Block))
                return false;
        }

        return true;
    }

    private static bool InAnyRegion(List<HandlerRegion> regions, Block block)
    {
        foreach (var region in regions)
        {
            if (region.Body.Contains(block))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks forward from the store and from the reached handlers. Any write to the path, any use
    /// of the root whole, a path back into the store's block, or running past
    /// <see cref="SearchLimit"/> declines; otherwise every read must have been met.
    /// </summary>
    private static bool ReachesEveryReadUnkilled(
        Occurrence store,
        List<HandlerRegion> reached,
        LocalVariable root,
        string path,
        List<Occurrence> reads)
    {
        var needed = new HashSet<Instruction>();
        foreach (var read in reads)
            needed.Add(read.Instruction);

        var work = new Stack<(Block Block, int Start)>();
        var entered = new HashSet<Block>();
        var satisfied = new HashSet<Instruction>();
        var budget = SearchLimit;

        work.Push((store.Block, store.Index + 1));
        foreach (var region in reached)
            work.Push((region.Handler, 0));

        while (work.Count > 0)
        {
            var (block, start) = work.Pop();
            if (start == 0)
            {
                if (ReferenceEquals(block, store.Block))
                    return false; // a cycle back through the store
                if (!entered.Add(block))
                    continue;
            }

            for (var i = start; i < block.Instructions.Count; i++)
            {
                if (--budget < 0)
                    return false;

                var instruction = block.Instructions[i];
                if (instruction.OpCode == OpCode.Nop)
                    continue;

                var destination = instruction.Destination;
                foreach (var operand in instruction.Operands)
                {
                    var isPath = operand is FieldReference fieldReference
                                 && ReferenceEquals(fieldReference.Local, root)
                                 && DeadCodeEliminator.FieldPath(fieldReference) == path;
                    if (!isPath && !ReferenceEquals(operand, root))
                        continue;

                    if (ReferenceEquals(operand, destination) || !isPath)
                        return false;
                    satisfied.Add(instruction);
                }
            }

            foreach (var successor in block.Successors)
                work.Push((successor, 0));
        }

        return satisfied.Count == needed.Count;
    }

    /// <summary>
    /// Whether any instruction uses the root whole, or one of its other field paths, as an
    /// operand other than its destination.
    /// </summary>
    private static bool RootIsReadElsewhere(ISILControlFlowGraph graph, LocalVariable root, string path)
    {
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode == OpCode.Nop)
                continue;
            var destination = instruction.Destination;
            foreach (var operand in instruction.Operands)
            {
                if (operand == destination)
                    continue;
                if (ReferenceEquals(operand, root))
                    return true;
                if (operand is FieldReference fieldReference
                    && ReferenceEquals(fieldReference.Local, root)
                    && DeadCodeEliminator.FieldPath(fieldReference) != path)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces every operand of the instruction that refers to the path with the value, taking a
    /// fresh <see cref="AddressOfOperand"/> for each address.
    /// </summary>
    private static void Substitute(Instruction instruction, LocalVariable root, string path, object value)
    {
        for (var i = 0; i < instruction.Operands.Count; i++)
        {
            if (instruction.Operands[i] is FieldReference fieldReference
                && ReferenceEquals(fieldReference.Local, root)
                && DeadCodeEliminator.FieldPath(fieldReference) == path)
            {
                instruction.Operands[i] = value is AddressOfOperand addressOfOperand
                    ? new AddressOfOperand(addressOfOperand.Value)
                    : value;
            }
        }
    }
}
