/*
 * Graph and operand predicates used by interface dispatch recovery. TryFindSearchStart finds the
 * block where a receiver's class pointer is loaded and its interface-offset count is read. It
 * matches the receiver through ResolveAlias and relates that block to the call block with
 * CanReach, Dominates and ReachableBefore. It also scans compares on the way to the call for the
 * interface tag. Most other members are stateless tests on operands, parameter types and integer
 * literals; CollectCopies and IsZeroLiteral back the two shared-zero checks, and AddEdge alone
 * changes a graph.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Succeeds on the first block, in graph order, holding a read at offset interfaceOffsetsCount
    /// from a local that was loaded in that same block from offset 0 of the receiver. That block
    /// must also reach the call, and the blocks before the call must both read at offset
    /// interfaceOffsets and compare against interfaceType.
    /// </summary>
    private static bool TryFindSearchStart(ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions, object receiver, TypeAnalysisContext interfaceType, Block callBlock, long interfaceOffsetsCount, long interfaceOffsets, bool requireDominance, out Block searchBlock, out int firstDispatchInstruction, Func<ulong, bool>? returnsClass = null, bool genericMetadata = false)
    {
        // These out values are left in place whenever the method returns false.
        searchBlock = null!;
        firstDispatchInstruction = -1;
        foreach (var block in graph.Blocks)
        for (var index = 0; index < block.Instructions.Count; index++)
        {
            // Only a memory operand whose addend is exactly interfaceOffsetsCount counts, and only
            // when its base is a local; a register or constant base yields null and the
            // instruction is skipped.
            var baseRead = block.Instructions[index].Operands.OfType<MemoryOperand>().Where(memory => memory.Addend == interfaceOffsetsCount).Select(memory => memory.Base).FirstOrDefault() as LocalVariable;
            if (baseRead == null || !definitions.TryGetValue(baseRead, out var interfaceLoad) || interfaceLoad.OpCode != OpCode.Move)
                continue;
            // The local must come from a plain load at offset 0 with no index, i.e. the first
            // pointer of an object whose alias chain ends at the same operand as the receiver's.
            if (interfaceLoad.Operands[1] is not MemoryOperand { Base: { } interfaceBase, Index: null, Addend: 0 } loadedBase ||
                !Equals(ResolveAlias(interfaceBase, definitions), ResolveAlias(receiver, definitions)))
                continue;
            // Generic metadata dispatch also needs the two operands to agree under the generic
            // alias rule, on top of the plain alias match above.
            if (genericMetadata && !Equals(GenericVirtualDispatchRecovery.Alias(interfaceBase, definitions, true), GenericVirtualDispatchRecovery.Alias(receiver, definitions, true)))
                continue;
            // requireDominance is also passed as CanReach's stopAtIndirectCalls, so a dominance
            // search also refuses paths that run through a block containing an indirect call.
            if (!CanReach(block, callBlock, requireDominance) || (requireDominance && !Dominates(graph, block, callBlock)))
                continue;

            // The sequence is lazy and is built from blocks reachable from this block, the block
            // itself included, without entering the call block. The call block's own instructions
            // are therefore never searched.
            var beforeCall = ReachableBefore(block, callBlock).SelectMany(candidate => candidate.Instructions).SelectMany(candidate => candidate.Operands).OfType<MemoryOperand>();
            var hasInterfaceSlotLoad = beforeCall.Any(memory => memory.Addend == interfaceOffsets);
            var hasTag = ReachableBefore(block, callBlock).SelectMany(candidate => candidate.Instructions)
                .Where(candidate => candidate.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual)
                .SelectMany(candidate => candidate.Operands)
                .Any(operand => (genericMetadata ? GenericVirtualDispatchRecovery.MetadataValue(operand, definitions) : ResolveAlias(operand, definitions)) == interfaceType || (!genericMetadata && ResolveInitializedInterface(operand, definitions, returnsClass) == interfaceType));
            // IndexOf gives -1 when the defining load sits in another block, which rejects the
            // candidate even when every other check passed.
            var firstInstruction = block.Instructions.IndexOf(interfaceLoad);
            if (!hasInterfaceSlotLoad || !hasTag || firstInstruction < 0)
                continue;
            searchBlock = block;
            // For generic metadata the search starts at the count read itself; otherwise it starts
            // at the earlier class-pointer load.
            firstDispatchInstruction = genericMetadata ? index : firstInstruction;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Walks depth-first from the entry block with the dominator already marked visited, so paths
    /// through it are cut off. Reaching the block any other way disproves dominance. A block that
    /// cannot be reached from entry at all is reported as dominated.
    /// </summary>
    private static bool Dominates(ISILControlFlowGraph graph, Block dominator, Block block)
    {
        if (ReferenceEquals(dominator, block))
            return true;
        var visited = new HashSet<Block> { dominator };
        var worklist = new Stack<Block>();
        worklist.Push(graph.EntryBlock);
        while (worklist.Count > 0)
        {
            var current = worklist.Pop();
            if (ReferenceEquals(current, block))
                return false;
            if (!visited.Add(current))
                continue;
            foreach (var successor in current.Successors)
                worklist.Push(successor);
        }

        return true;
    }
    /// <summary>
    /// Breadth-first and lazy, yielding each block once. The stop block is neither yielded nor
    /// expanded, so blocks beyond it are only returned if another path reaches them.
    /// </summary>
    private static IEnumerable<Block> ReachableBefore(Block start, Block stop)
    {
        var queue = new Queue<Block>();
        var visited = new HashSet<Block>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var block = queue.Dequeue();
            if (ReferenceEquals(block, stop) || !visited.Add(block))
                continue;
            yield return block;
            foreach (var successor in block.Successors)
                queue.Enqueue(successor);
        }
    }
    /// <summary>
    /// The target is tested before the visited check, so start equal to target is true at once.
    /// With stopAtIndirectCalls, a block containing an indirect call, including start itself, is
    /// not expanded.
    /// </summary>
    private static bool CanReach(Block start, Block target, bool stopAtIndirectCalls = false)
    {
        var queue = new Queue<Block>();
        var visited = new HashSet<Block>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var block = queue.Dequeue();
            if (ReferenceEquals(block, target))
                return true;
            if (!visited.Add(block))
                continue;
            if (stopAtIndirectCalls && block.Instructions.Any(row => row.OpCode == OpCode.IndirectCall))
                continue;
            foreach (var successor in block.Successors)
                queue.Enqueue(successor);
        }

        return false;
    }
    /// <summary>
    /// Follows unique Move definitions until a non-local or a local without such a definition is
    /// reached. For example, a = b and b = [rcx] resolves a to the memory operand [rcx].
    /// </summary>
    private static object? ResolveAlias(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var seenLocals = new HashSet<LocalVariable>();
        // The seen set ends the walk on a cycle of moves, returning the local at which the cycle
        // closed.
        while (operand is LocalVariable local && seenLocals.Add(local) && definitions.TryGetValue(local, out var definition) && definition.OpCode == OpCode.Move)
            operand = definition.Operands[1];
        return operand;
    }

    /// <summary>
    /// Flags a memory read that no field name can express. With an unknown base type, any
    /// index-free read at a nonzero offset counts. With an interface base, any offset or index
    /// counts. With another type, it counts only when no field sits at that offset.
    /// </summary>
    private static bool IsUnnameableFieldRead(object argument)
    {
        if (argument is not MemoryOperand memory)
            return false;

        var baseType = OperandType(memory.Base);
        if (baseType == null)
            return memory is { Index: null, Addend: not 0 };
        if (baseType.IsInterface)
            return memory.Addend != 0 || memory.Index != null;

        // For example, [obj+0x18] on a class with no field at 0x18 is unnameable, while an indexed
        // read on that class is not.
        return memory is { Index: null, Addend: not 0 } && MetadataResolver.FindFieldAtOffset(baseType, memory.Addend, false) == null;
    }

    private static TypeAnalysisContext? OperandType(object operand) => operand switch
    {
        LocalVariable local => local.Type,
        FieldReference field => field.Field.FieldType,
        FieldAnalysisContext field => field.FieldType,
        _ => null,
    };
    /// <summary>
    /// Looks for a by-ref parameter of primitive element type whose argument is the address of a
    /// stack local. That local's zero initialiser must also be carried into a local used as the
    /// base of a field access.
    /// </summary>
    private static bool HasSharedZeroByRefBuffer(MethodAnalysisContext targetMethod, List<object> arguments, ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Argument i + 1 matches parameter i because argument 0 is not a declared parameter; the
        // loop stops at whichever list runs out first.
        for (var i = 0; i < targetMethod.Parameters.Count && i + 1 < arguments.Count; i++)
        {
            if (targetMethod.Parameters[i].ParameterType is not ByRefTypeAnalysisContext { ElementType: { } parameterType } || !IsPrimitive(parameterType))
                continue;

            if (arguments[i + 1] is not AddressOfOperand { Value: LocalVariable buffer }
                || !buffer.Register.Name.StartsWith("stack_", StringComparison.Ordinal)
                || !ClearingZeroReachesFieldBase(buffer, graph, definitions))
                continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks for a primitive by-value parameter passed in a stack local that was copied from a
    /// local holding a zero literal. That zero must also reach some other local not derived from
    /// the stack local.
    /// </summary>
    private static bool HasSharedZeroValueArgument(MethodAnalysisContext targetMethod, List<object> arguments, ISILControlFlowGraph graph)
    {
        for (var i = 0; i < targetMethod.Parameters.Count && i + 1 < arguments.Count; i++)
        {
            if (targetMethod.Parameters[i].ParameterType is ByRefTypeAnalysisContext || !IsPrimitive(targetMethod.Parameters[i].ParameterType))
                continue;

            if (arguments[i + 1] is not LocalVariable shared
                || !shared.Register.Name.StartsWith("stack_", StringComparison.Ordinal))
                continue;

            foreach (var instruction in graph.Instructions)
            {
                if (!ReferenceEquals(instruction.Destination, shared)
                    || instruction is not { OpCode: OpCode.Move, Operands: [_, var zeroOperand] }
                    || zeroOperand is not LocalVariable zero)
                    continue;

                // The zero local must have exactly one write in the whole graph, a Move of an
                // integer zero; several writes or a non-zero source rule it out.
                var definitions = graph.Instructions.Where(row => ReferenceEquals(row.Destination, zero)).ToList();
                if (definitions is not [{ OpCode: OpCode.Move, Operands: [_, var zeroSource] }] || !IsZeroLiteral(zeroSource))
                    continue;

                // Copies of the zero local, minus the local itself and anything downstream of the
                // shared local. Any copy left means the zero is also in use elsewhere.
                var zeroCopies = CollectCopies(zero, graph.Instructions);
                zeroCopies.Remove(zero);
                zeroCopies.ExceptWith(CollectCopies(shared, graph.Instructions));
                if (zeroCopies.Count > 0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Needs the buffer to be a Move from a temporary that is itself a Move of an integer zero. It
    /// then asks whether any other copy of that temporary serves as the base of an offset or
    /// indexed memory operand.
    /// </summary>
    private static bool ClearingZeroReachesFieldBase(LocalVariable buffer, ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (!definitions.TryGetValue(buffer, out var bufferWrite)
            || bufferWrite.OpCode != OpCode.Move
            || bufferWrite.Operands.Count != 2
            || bufferWrite.Operands[1] is not LocalVariable temporary
            || !definitions.TryGetValue(temporary, out var zeroWrite)
            || zeroWrite.OpCode != OpCode.Move
            || zeroWrite.Operands.Count != 2
            || !IsZeroLiteral(zeroWrite.Operands[1]))
            return false;

        var instructions = graph.Instructions;
        // The temporary and the buffer are removed so that only other carriers of the zero count.
        var carriers = CollectCopies(temporary, instructions);
        carriers.Remove(temporary);
        carriers.Remove(buffer);
        return instructions.Any(instruction => instruction.Operands.Any(operand => operand is MemoryOperand { Base: LocalVariable address } memory && (memory.Addend != 0 || memory.Index != null) && carriers.Contains(address)));
    }

    /// <summary>
    /// Transitive closure over Move and RegisterSizedMove instructions: each operand-0 local
    /// written from a collected value is added. The seed is always in the result, and the set stops
    /// any cycle.
    /// </summary>
    private static HashSet<LocalVariable> CollectCopies(LocalVariable seed, List<Instruction> instructions)
    {
        var copies = new HashSet<LocalVariable>();
        var worklist = new Queue<LocalVariable>();
        worklist.Enqueue(seed);

        while (worklist.Count > 0)
        {
            var value = worklist.Dequeue();
            if (!copies.Add(value))
                continue;

            foreach (var instruction in instructions)
            {
                // A value anywhere after operand 0 counts, so a move with several sources
                // propagates from each of them.
                if (instruction.OpCode is not OpCode.Move and not OpCode.RegisterSizedMove || instruction.Operands.Count < 2 || instruction.Operands[0] is not LocalVariable destination || !instruction.Operands.Skip(1).Any(operand => ReferenceEquals(operand, value)))
                    continue;
                worklist.Enqueue(destination);
            }
        }

        return copies;
    }

    /// <summary>
    /// Only boxed integer types match, so a float or double 0 is not treated as a zero literal.
    /// </summary>
    private static bool IsZeroLiteral(object operand) => operand switch
    {
        byte value => value == 0, sbyte value => value == 0, short value => value == 0, ushort value => value == 0,
        int value => value == 0, uint value => value == 0, long value => value == 0, ulong value => value == 0,
        _ => false,
    };

    private static bool IsPrimitive(TypeAnalysisContext type) => type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;
    /// <summary>
    /// An untyped local, and any operand that is neither a local nor a field reference, falls
    /// through to true and may still be a receiver.
    /// </summary>
    private static bool CanBeReceiver(object operand) => operand switch
    {
        LocalVariable { Type: { } type } => !IsPrimitive(type),
        FieldReference field => !IsPrimitive(field.Field.FieldType),
        _ => true,
    };
    private static bool IsFloatingPoint(TypeAnalysisContext type) => type.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;
    private static bool IsVoid(MethodAnalysisContext method) => method.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
    private static bool IsInteger(object operand) => operand is byte or sbyte or short or ushort or int or uint or long or ulong;
    /// <summary>
    /// Accepts only integers in 0 to int.MaxValue. For example, int -1 converts and then fails the
    /// final check, and long 2^31 falls to default.
    /// </summary>
    private static bool TryGetSlot(object operand, out int slot)
    {
        slot = -1;
        switch (operand)
        {
            case byte or sbyte or short or ushort or int:
                slot = Convert.ToInt32(operand);
                break;
            case uint value when value <= int.MaxValue:
                slot = (int)value;
                break;
            case long value when value is >= 0 and <= int.MaxValue:
                slot = (int)value;
                break;
            case ulong value when value <= int.MaxValue:
                slot = (int)value;
                break;
            default:
                return false;
        }

        return slot >= 0;
    }
    /// <summary>
    /// Adds each direction only if missing, so repeating a call leaves the edge lists unchanged.
    /// </summary>
    private static void AddEdge(Block from, Block to)
    {
        if (!from.Successors.Contains(to))
            from.Successors.Add(to);
        if (!to.Predecessors.Contains(from))
            to.Predecessors.Add(from);
    }
}
