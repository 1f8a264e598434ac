/*
 * Rewrites a pointer-sized load from owner + index*scale + addend, where the index traces back to
 * a boolean, into a two-way branch in which each side loads one resolved field and the two results
 * meet in a phi. RunReads does the work, while Run and RunCaptured only supply the field resolver.
 * RunCaptured also supplies a proof that the owner is a captured receiver and a hook that keeps
 * its getters. IndexChoice follows the index back through copies and additions to the boolean and
 * returns the two byte offsets. The graph is changed in place: the guard block is split, three
 * blocks are added, and successor predecessor and phi lists are pointed at the new join.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class BooleanFieldAddressRecovery
{
    /// <summary>
    /// Fields are resolved against the owner's own declared type. With no capture hook, owners must
    /// be this or a parameter that is never changed.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph is { } graph && Run(graph, method.Locals, method.AppContext.Binary.PointerSizeBytes,
            (owner, offset) => owner.Type is { } type ? GuardedReferenceFieldRecovery.ResolveReferenceField(method, type,
                new MemoryOperand(owner, null, offset, 0, method.AppContext.Binary.PointerSizeBytes)) : null);
    }

    /// <summary>
    /// Adapts a plain offset-to-field resolver to RunReads by wrapping each found field in a Read.
    /// The type argument is ignored.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph,
        List<LocalVariable> locals,
        int pointerSize,
        Func<LocalVariable, long, FieldAnalysisContext?> resolve)
    {
        return RunReads(graph, locals, pointerSize, (owner, offset, _) => resolve(owner, offset) is { } field
            ? new GuardedReferenceFieldRecovery.Read(field)
            : null);
    }

    /// <summary>
    /// Resolves against the type proven by CapturedReferenceFieldOwner rather than the owner's
    /// type, so every candidate needs a proof.
    /// </summary>
    internal static bool RunCaptured(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph is { } graph && RunReads(graph, method.Locals,
            method.AppContext.Binary.PointerSizeBytes,
            (owner, offset, type) => type is { }
                ? GuardedReferenceFieldRecovery.ResolveRead(method, type,
                    new MemoryOperand(owner, null, offset, 0, method.AppContext.Binary.PointerSizeBytes))
                : null,
            (owner, read) => CapturedReferenceFieldOwner.Prove(method, owner, read),
            (owner, type) => CapturedScalarGetterRecovery.Run(method, owner, type));
    }

    /// <summary>
    /// Returns true if at least one read was rewritten. A candidate that fails any check is left as
    /// it was.
    /// </summary>
    internal static bool RunReads(ISILControlFlowGraph graph,
        List<LocalVariable> locals, int pointerSize,
        Func<LocalVariable, long, TypeAnalysisContext?, GuardedReferenceFieldRecovery.Read?> resolve,
        Func<LocalVariable, Instruction, CapturedReferenceFieldOwner.Proof?>? capture = null,
        Action<LocalVariable, TypeAnalysisContext?>? preserveGetters = null)
    {
        if (graph.ExceptionalEntries.Count != 0)
            return false;
        bool recovered = false;
        // A snapshot keeps the loop stable while blocks and instructions are added. Loads created
        // here use field references, so they never match again.
        foreach (var instruction in graph.Instructions.ToArray())
        {
            // Accepts only an unconverted move whose value size and scale equal the pointer size,
            // for example dest = [owner + idx*8 + 16] on a 64-bit binary. The addend bound keeps
            // addend + pointerSize within int.
            if (instruction is not
                {
                    OpCode: OpCode.Move,
                    Operands: [LocalVariable destination, MemoryOperand { Base: LocalVariable owner } read] operands
                } || instruction.CarriesASpellableConversion || graph.IsRecoveryRoot(instruction) ||
                read is not { IsRecoveredLane: false, ValueSize: var valueSize } ||
                valueSize != pointerSize || read.Scale != pointerSize || read.Addend < 0 ||
                read.Addend > int.MaxValue - pointerSize)
                continue;
            if (read.Index is not LocalVariable indexVariable) continue;
            var block = graph.FindBlockByInstruction(instruction);
            if (block is null) continue;

            var instructions = graph.Instructions;
            var captured = capture?.Invoke(owner, instruction);
            // With a capture hook, the proof replaces the ownership test. Without one, the owner
            // must be this or a parameter that is never assigned and never has its address taken,
            // so both new loads see the same object as the original read.
            if (capture is not null)
            {
                if (captured is null) continue;
            }
            else if (!owner.IsThis && owner.ParameterIndex < 0 || instructions.Any(candidate =>
                         candidate.Destination == owner || candidate.Operands.Any(operand =>
                             ConditionalFieldAddressRecovery.AddressOfOwner(operand, owner)))) continue;
            LocalVariable currentCondition = indexVariable;
            // IndexChoice returns the boolean and the byte offsets reached when the index is 0
            // (low) or 1 (high).
            if (!IndexChoice(graph, currentCondition, instruction, block, read.Addend, pointerSize,
                    out var condition, out long low, out long high)) continue;
            var lowField = resolve(owner, low, captured?.Type);
            var highField = resolve(owner, high, captured?.Type);
            if (lowField is null || highField is null) continue;
            // Both sides feed one phi, so both fields must have the same type. The destination is
            // later given that type.
            if (lowField.Field.FieldType != highField.Field.FieldType) continue;
            if (captured is not null && lowField.Field.FieldType.IsValueType) continue;

            var successors = block.Successors.Distinct().ToArray();
            // Rewiring replaces exactly one edge from block with an edge from join. A successor
            // that lists block more than once, or a phi that names it zero or several times,
            // cannot be patched, so the read is skipped.
            bool hasLoopPhi = successors.Any(successor => successor.Predecessors.Count(p => p == block) is not 1
                || successor.Instructions.Where(phi => phi.OpCode == OpCode.Phi).Any(phi =>
                    phi.PhiPredecessors is null || phi.PhiPredecessors.Count(p => p == block) is not 1));
            
            if (hasLoopPhi)
            {
                continue;
            }

            var lowBlock = graph.CreateBlock(BlockType.OneWay);
            var highBlock = graph.CreateBlock(BlockType.OneWay);
            var join = graph.CreateBlock(block.BlockType);

            // Split the guard block before the indexed field is materialized.
            int split = block.Instructions.IndexOf(instruction);
            // Join begins at the read itself, which stays behind the phi as a Nop. Everything
            // before the read remains in the guard block, ahead of the new jump.
            join.Instructions = block.Instructions.Skip(split).ToList();
            block.Instructions = block.Instructions.Take(split).ToList();
            
            // The receiver is cast once to the proven type in the guard block, and both loads then
            // use that cast local as owner.
            if (captured is not null)
            {
                preserveGetters?.Invoke(owner, captured.Type);
                captured.Capture.PreservesReadTiming = true;
                // Names combine the instruction index and the current local count, so each
                // generated local is distinct.
                string selectedName = $"selected_receiver_{instruction.Index}_{locals.Count}";
                var selected = new LocalVariable(selectedName, new Register(null, selectedName, -1), captured.Type);
                locals.Add(selected);
                block.Instructions.Add(new Instruction(instruction.Index, OpCode.CastClass, selected, owner, captured.Type)
                    { Address = instruction.Address });
                owner = selected;
            }
            
            block.Instructions.Add(new Instruction(instruction.Index, OpCode.ConditionalJump, highBlock, condition)
                { Address = instruction.Address });
            block.BlockType = BlockType.TwoWay;
            join.Successors = block.Successors;
            // Join inherits block's original exits. Block becomes a two-way guard whose successors
            // are listed low first, then high.
            block.Successors = [lowBlock, highBlock];
            lowBlock.Predecessors = [block];
            highBlock.Predecessors = [block];
            highBlock.Successors = [join];
            lowBlock.Successors = [join];
            join.Predecessors = [lowBlock, highBlock];

            foreach (var successor in successors)
            {
                successor.Predecessors[successor.Predecessors.IndexOf(block)] = join;
                // Phi predecessor lists are deduplicated by reference because phis can share one
                // list. Patching a shared list twice would find no block the second time.
                foreach (var phiPredecessors in successor.Instructions.Where(candidate => candidate.OpCode == OpCode.Phi)
                             .Select(candidate => candidate.PhiPredecessors).Distinct())
                    phiPredecessors[phiPredecessors.IndexOf(block)] = join;
            }

            var values = new List<LocalVariable>();
            foreach (var (candidateBlock, choice, offset) in new[]
                     {
                         (lowBlock, lowField, low),
                         (highBlock, highField, high)
                     })
            {
                var field = choice.Field;
                var value = new LocalVariable($"indexed_field_{instruction.Index}_{locals.Count}",
                    new Register(null, $"indexed_field_{locals.Count}", -1), field.FieldType);
                locals.Add(value);
                values.Add(value);
                var custom = choice.Getter;
                // A Read with a Getter becomes a call on the owner. Otherwise it becomes a direct
                // field reference whose offset, narrowed to int, is kept in range by the earlier
                // bounds.
                var load = custom is null
                    ? new Instruction(instruction.Index, OpCode.Move, value,
                        new FieldReference(field, owner, (int)offset) { NativeWidth = pointerSize, ResolvedAgainst = owner.Type })
                    : new Instruction(instruction.Index, OpCode.Call, custom, value, owner);
                load.Address = instruction.Address;
                load.PreservesReadTiming = true;
                candidateBlock.Instructions = [load, new Instruction(-1, OpCode.Jump, join)];
            }

            var joinInstructions = join.Instructions;
            // values[0] comes from lowBlock and values[1] from highBlock, in the order built
            // above. The phi goes first in join, ahead of the old read.
            var phi = new Instruction(-1, OpCode.Phi, destination, values[0], values[1])
            {
                PhiPredecessors = [lowBlock, highBlock]
            };
            joinInstructions.Insert(0, phi);
            destination.Type = lowField.Field.FieldType;
            instruction.OpCode = OpCode.Nop;
            instruction.Operands = [];
            recovered = true;
        }

        return recovered;
    }

    /// <summary>
    /// Walks definitions backward from the read's index. Copies are followed, adding a constant
    /// moves low by scale times that constant, and adding a variable to itself doubles scale. For
    /// example, with pointer size 8 and addend 16, index = b + 1 gives low 24 and high 32, while
    /// index = b + b gives scale 16, low 16 and high 32.
    /// </summary>
    private static bool IndexChoice(ISILControlFlowGraph graph,
        LocalVariable index, Instruction read, Block block, long addend, int pointerSize,
        out LocalVariable condition, out long low, out long high)
    {
        condition = index;
        low = addend;
        high = 0;
        long scale = pointerSize;
        var useSite = read;
        var useBlock = block;
        var instructions = graph.Instructions;
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        while (true)
        {
            var current = condition;
            // A variable whose address is taken could be written indirectly, so its definitions
            // cannot be relied on.
            if (instructions.Any(candidate => candidate.Operands.Any(operand =>
                    ConditionalFieldAddressRecovery.AddressOfOwner(operand, current)))) return false;
            var definitions = instructions.Where(candidate => candidate.Destination == current).ToArray();
            if (current.ParameterIndex >= 0)
            {
                // A parameter ends the walk only if the body never assigns it.
                if (definitions.Length == 0) break;
                return false;
            }
            // Exactly one definition is required. It must be in a block that dominates the current
            // use, and earlier than the use when both share a block, so it is the only value that
            // reaches the read.
            if (definitions is not [var definition] ||
                graph.FindBlockByInstruction(definition) is not { } definitionBlock ||
                !dominators.Dominates(definitionBlock, useBlock) ||
                ReferenceEquals(definitionBlock, useBlock) &&
                useBlock.Instructions.IndexOf(definition) >= useBlock.Instructions.IndexOf(useSite))
                return false;
            if (definition is { OpCode: OpCode.Move, Operands: [_, LocalVariable variable] } &&
                !definition.CarriesASpellableConversion)
            {
                condition = variable;
                useSite = definition;
                useBlock = definitionBlock;
                continue;
            }
            if (definition.Operands.Count != 3) return false;
            // An equality check yields the boolean directly and ends the walk. Its type is still
            // checked after the loop.
            if (definition.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual) break;
            // Additions must be in the read's own block and carry no numeric conversion.
            if (definition is not
                {
                    OpCode: OpCode.Add,
                    Operands: [_, LocalVariable indexTerm, var scaleTerm],
                    NumericConversion: null
                } || !ReferenceEquals(definitionBlock, block)) return false;
            var multiplied = indexTerm;
            if (!ReferenceEquals(scaleTerm, multiplied))
            {
                // Only an int constant, or a ulong up to int.MaxValue, is accepted as the added
                // term. A negative or other value fails.
                long factor = scaleTerm switch
                {
                    int value => value,
                    ulong value when value <= int.MaxValue => (long)value,
                    _ => -1,
                };
                if (factor < 0) return false;
                low = low + scale * factor;
            }
            else scale *= 2;
            // Keeps high = low + scale within int for the cast in RunReads.
            if (low + scale > int.MaxValue) return false;
            condition = multiplied;
            useSite = definition;
        }

        var variableType = condition.Type;
        // A boolean condition ensures the index is 0 or 1, so the two offsets cover every case.
        if (variableType is null || variableType.Type != Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN) return false;
        high = low + scale;
        return true;
    }
}
