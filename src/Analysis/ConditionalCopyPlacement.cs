using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Moves a local-to-local copy out of a two-way conditional block onto the one
/// successor edge on which the copy's destination is live. A successor shared
/// with other predecessors gets a new one-way block on the edge. The move is
/// kept only when it gives the destination a new coalescible partner;
/// otherwise it is undone.
/// </summary>
internal static class ConditionalCopyPlacement
{
    internal static int Run(ISILControlFlowGraph graph, IEnumerable<LocalVariable>? parameters = null)
    {
        // Graphs with exceptional entries are left alone.
        if (graph.ExceptionalEntries.Count != 0)
            return 0;

        var conditionalBlocks = graph.Blocks.Where(static b => b.Successors.Count == 2
            && b.Instructions.LastOrDefault()?.OpCode == OpCode.ConditionalJump).ToArray();
        var fragments = conditionalBlocks.SelectMany(static b => b.Instructions.Where(IsCopy)
            .Select(i => (Conditional: b, Copy: i))).ToArray();

        if (fragments.Length == 0)
            return 0;

        var members = new HashSet<Block>(graph.Blocks);
        if (graph.Blocks.Any(b => b.Successors.Any(s => !members.Contains(s) || !s.Predecessors.Contains(b))
            || b.Predecessors.Any(p => !members.Contains(p) || !p.Successors.Contains(b))))
            return 0;

        var rows = graph.Instructions;
        // Phi rows, and comparison rows whose operands are not plain integers,
        // leave the whole graph untouched.
        if (rows.Any(static r => r.OpCode == OpCode.Phi) ||
            rows.Any(static r => r.OpCode is OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual &&
                (r.Operands.Count != 3 || r.FloatingDomain != null ||
                !IsIntegral(r.Operands[1]) || !IsIntegral(r.Operands[2]))))
            return 0;

        var parameterSet = new HashSet<LocalVariable>(parameters ?? []);
        var argumentBindings = ArgumentBindings(rows, parameterSet);
        var moveOperands = rows.SelectMany(static r => r.Operands).OfType<Instruction>().ToHashSet();

        // Locals whose storage is visible beyond plain moves are never moved.
        var opaque = new HashSet<LocalVariable>(CopyCoalescing.Scan(graph).Item2);
        foreach (var row in rows)
        {
            // A field reference exposes the local that owns it.
            foreach (var operand in row.Operands) FindOpaqueStorage(operand, false, opaque);

            // Arithmetic operands and call arguments expose every local they name.
            if (row.OpCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.BinaryXor)
                foreach (var operand in row.Operands) FindOpaqueStorage(operand, true, opaque);
            if (row.IsCall || row.OpCode == OpCode.IndirectCall)
            {
                if (row.Operands.Count == 0) return 0;
                FindOpaqueStorage(row.Operands[0], true, opaque);
                for (var argument = row.OpCode is OpCode.Call or OpCode.IndirectCall ? 2 : 1;
                    argument < row.Operands.Count; argument++)
                    FindOpaqueStorage(row.Operands[argument], true, opaque);
            }
        }
        // Every local joined by moves to an opaque local is opaque as well.
        ProtectCopyComponents(rows, opaque);

        var changed = 0;
        foreach (var (conditional, move) in fragments)
        {
            var destination = (LocalVariable)move.Operands[0];
            var source = (LocalVariable)move.Operands[1];

            if (opaque.Contains(destination) || argumentBindings.Contains(destination) ||
                moveOperands.Contains(move) || graph.IsRecoveryRoot(move))
                continue;

            var moveIndex = conditional.Instructions.IndexOf(move);
            if (moveIndex < 0 || !ClosedSuffix(conditional, moveIndex + 1, destination, source))
                continue;

            var block = CopyCoalescing.Scan(graph).Item3;
            var bindingKnown = block.TryGetValue(destination, out var bit);
            CopyCoalescing.BlockLiveness? live = null;
            bool Reads(Block successor) =>
                (live!.LiveIntoEntry(successor)[bit >> 6] & (1UL << (bit & 63))) != 0;
            if (!bindingKnown)
                continue;

            live = new(graph.Blocks, block);
            var successors = conditional.Successors;
            // The copy can only be placed when exactly one edge reads the destination.
            var firstReads = Reads(successors[0]);
            var secondReads = Reads(successors[1]);
            if (firstReads == secondReads)
                continue;

            var copyPredecessor = successors[firstReads ? 0 : 1];
            if (copyPredecessor == conditional) continue;

            // A successor that already uses a move as an operand is not a candidate.
            if (copyPredecessor.Instructions.OfType<Instruction>().Any(moveOperands.Contains)) continue;
            var storedDestinations = CoalesciblePartners(graph, destination, parameterSet);

            var terminator = conditional.Instructions.Last();
            if (terminator.Operands.Count != 2 || terminator.Operands[0] is not Block terminatorTarget ||
                !successors.Contains(terminatorTarget))
                continue;

            var insertion = copyPredecessor;
            // A shared successor needs a fresh OneWay block that jumps on to it.
            if (insertion.Predecessors.Count != 1)
            {
                insertion = graph.CreateBlock(BlockType.OneWay);
                insertion.Predecessors.Add(conditional);
                insertion.Successors.Add(copyPredecessor);
                insertion.Instructions.Add(new Instruction(-1, OpCode.Jump, copyPredecessor));
                // Update both ends of the edge, and the branch target if it pointed there.
                successors[successors.IndexOf(copyPredecessor)] = insertion;
                copyPredecessor.Predecessors[copyPredecessor.Predecessors.IndexOf(conditional)] = insertion;
                if (terminatorTarget == copyPredecessor)
                    terminator.Operands[0] = insertion;
            }

            conditional.Instructions.RemoveAt(moveIndex);
            insertion.Instructions.Insert(0, move);
            // Keep the placement only if it gives the destination a new
            // coalescible partner; otherwise restore the original graph.
            if (!CoalesciblePartners(graph, destination, parameterSet).Except(storedDestinations).Any())
            {
                insertion.Instructions.Remove(move);
                conditional.Instructions.Insert(moveIndex, move);
                if (insertion != copyPredecessor)
                {
                    successors[successors.IndexOf(insertion)] = copyPredecessor;
                    copyPredecessor.Predecessors[copyPredecessor.Predecessors.IndexOf(insertion)] = conditional;
                    terminator.Operands[0] = terminatorTarget;
                    graph.Blocks.Remove(insertion);
                }
                continue;
            }
            changed++;
        }

        return changed;
    }

    static bool IsIntegral(object operand) => operand is sbyte or byte or short or ushort or int or uint or long or ulong or bool or char
        || operand is LocalVariable { Type.Type: >= LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
            and <= LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U8
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U };

    /// <summary>Every local fed by a parameter copy must keep the parameter's own name.</summary>
    static HashSet<LocalVariable> ArgumentBindings(
        IEnumerable<Instruction> rows, HashSet<LocalVariable> parameters)
    {
        var protected_ = new HashSet<LocalVariable>(parameters);
        var successors = new Dictionary<LocalVariable, HashSet<LocalVariable>>();
        foreach (var row in rows)
        {
            // Parameters and the this local named in any operand are protected.
            foreach (var local in row.Operands.OfType<LocalVariable>())
                if (local.ParameterIndex >= 0 || local.IsThis)
                    protected_.Add(local);

            if (row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
                row.Operands[0] is LocalVariable destination && row.Operands[1] is LocalVariable source &&
                // Only a plain same-type move without conversion carries a binding.
                !row.CarriesASpellableConversion && row.NumericConversion == null &&
                row.WidthExtension == null && Equals(destination.Type, source.Type))
            {
                // The binding is carried in both directions of the move.
                if (!successors.TryGetValue(destination, out var bindingToDestination))
                    successors[destination] = bindingToDestination = [];
                if (!successors.TryGetValue(source, out var bindingToSource))
                    successors[source] = bindingToSource = [];
                bindingToDestination.Add(source);
                bindingToSource.Add(destination);
            }
        }

        var worklist = new Queue<LocalVariable>(protected_);
        while (worklist.Count > 0)
            if (successors.TryGetValue(worklist.Dequeue(), out var imported))
                foreach (var local in imported)
                    if (protected_.Add(local)) worklist.Enqueue(local);
        return protected_;
    }

    /// <summary>
    /// Locals that a coalescing candidate move involving the destination joins
    /// it with, without interference.
    /// </summary>
    static HashSet<LocalVariable> CoalesciblePartners(
        ISILControlFlowGraph graph, LocalVariable destination,
        HashSet<LocalVariable> parameters)
    {
        var partners = new HashSet<LocalVariable>();
        var (instructions, referenced, block, history) = CopyCoalescing.Scan(graph);
        if (instructions == null)
            return partners;

        referenced.UnionWith(parameters);
        var liveness = new CopyCoalescing.BlockLiveness(graph.Blocks, block);
        var entryLive = liveness.LiveIntoEntry(graph.EntryBlock);
        foreach (var (local, bit) in block)
            if ((entryLive[bit >> 6] & (1UL << (bit & 63))) != 0)
                referenced.Add(local);

        foreach (var instruction in instructions)
        {
            if (!CopyCoalescing.IsCandidate(instruction, referenced, history) ||
                instruction.Operands[0] is not LocalVariable moveDestination ||
                instruction.Operands[1] is not LocalVariable moveSource ||
                (moveDestination != destination && moveSource != destination))
                continue;

            if (!CopyCoalescing.Interferes(moveDestination, moveSource, history[moveSource], history[moveDestination], liveness, block))
                partners.Add(moveDestination == destination ? moveSource : moveDestination);
        }
        return partners;
    }

    /// <summary>Marks every local joined by moves to an opaque local as opaque too.</summary>
    static void ProtectCopyComponents(IEnumerable<Instruction> rows, HashSet<LocalVariable> opaque)
    {
        // Moves connect their two locals in both directions.
        var neighbors = new Dictionary<LocalVariable, HashSet<LocalVariable>>();
        foreach (var row in rows)
            if (row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
                row.Operands[0] is LocalVariable destination && row.Operands[1] is LocalVariable source)
            {
                if (!neighbors.TryGetValue(destination, out var destinationAdjacent))
                    neighbors[destination] = destinationAdjacent = [];
                if (!neighbors.TryGetValue(source, out var sourceAdjacent))
                    neighbors[source] = sourceAdjacent = [];
                destinationAdjacent.Add(source);
                sourceAdjacent.Add(destination);
            }

        var queue = new Queue<LocalVariable>(opaque);
        while (queue.Count > 0)
            if (neighbors.TryGetValue(queue.Dequeue(), out var component))
                foreach (var local in component)
                    if (opaque.Add(local)) queue.Enqueue(local);
    }

    static bool IsCopy(Instruction row) =>
        row.OpCode == OpCode.Move && row.Operands.Count == 2
        && row.Operands[0] is LocalVariable destination && row.Operands[1] is LocalVariable source
        && destination != source && !destination.IsThis && !destination.IsReturn && !destination.IsMethodInfo
        && !source.IsThis && !source.IsReturn && !source.IsMethodInfo && !destination.IsReturnBuffer
        && !source.IsReturnBuffer && destination.ByRefReferenceStorageType == null
        && source.ByRefReferenceStorageType == null && destination.ParameterIndex < 0
        && destination.Type is { } movedType
        // By-ref and pointer copies, conversions and read-timing markers are
        // not plain copies.
        && movedType is not ByRefTypeAnalysisContext
            and not PointerTypeAnalysisContext
        && Equals(destination.Type, source.Type) && !row.CarriesASpellableConversion
        && row.NumericConversion == null && row.WidthExtension == null && !row.PreservesReadTiming;

    static bool ClosedSuffix(Block block, int start, LocalVariable destination, LocalVariable source)
    {
        for (var position = start; position < block.Instructions.Count; position++)
        {
            var row = block.Instructions[position];
            if (row.OpCode == OpCode.Nop)
                continue;

            if (row.OpCode == OpCode.ConditionalJump && position == block.Instructions.Count - 1)
            {
                if (row.Operands.Any(o => Uses(o, destination)))
                    return false;
                continue;
            }

            if (IsCopy(row) && !row.Operands.Any(o => Uses(o, destination)) && row.Destination != source)
                continue;

            return false;
        }
        return true;
    }

    static bool Uses(object operand, LocalVariable local) => operand switch
    {
        LocalVariable used => used == local,
        FieldReference field => field.Local == local,
        AddressOfOperand address => Uses(address.Value, local),
        ElementReference element => Uses(element.Array, local),
        MemoryOperand memory => Uses(memory.Base, local) || Uses(memory.Index, local),
        _ => false
    };

    /// <summary>Collects the locals whose storage an operand exposes.</summary>
    static void FindOpaqueStorage(object operand, bool borrowed, HashSet<LocalVariable> opaque)
    {
        switch (operand)
        {
            case LocalVariable local when borrowed:
                opaque.Add(local); break;
            case FieldReference { Local: { } local }:
                opaque.Add(local); break;
            case AddressOfOperand address:
                FindOpaqueStorage(address.Value, true, opaque); break;
            case ElementReference element:
                FindOpaqueStorage(element.Array, true, opaque); break;
            case MemoryOperand memory:
                FindOpaqueStorage(memory.Base, borrowed, opaque);
                FindOpaqueStorage(memory.Index, borrowed, opaque); break;
        }
    }
}
