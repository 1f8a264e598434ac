using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static class Simplifier
{
    public static void Simplify(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        var instructions = graph.Instructions;
        var metaVer = method.AppContext.MetadataVersion;
        var is32Bit = method.AppContext.Binary.is32Bit;
        var occupancy = LocalOccupancy.Build(graph);

        InlineLocals(graph, instructions, occupancy);
        //Do constant expression folding and inlining until we're done, then do a final attempt at inlining constants (e.g. results of folding)
        while (FoldConstantExpressions(instructions))
            InlineConstants(graph, instructions, metaVer, is32Bit, occupancy);

        InlineConstants(graph, instructions, metaVer, is32Bit, occupancy);

        //Lastly, clean up anything now unused or inconsequential (e.g. inlining a constant means the Move instructions are redundant)
        InlineLocals(graph, instructions, occupancy);

        graph.RemoveNops();
        graph.RemoveEmptyBlocks();
        RemoveRedundantConditionalBranches(graph);
        graph.RemoveNops();
        graph.RemoveEmptyBlocks();
    }

    internal static void RemoveRedundantConditionalBranches(ISILControlFlowGraph graph)
    {
        foreach (var block in graph.Blocks)
        {
            if (block.Successors.Count > 1)
                continue;

            var terminator = block.Instructions.LastOrDefault();
            if (terminator is not null && terminator.OpCode == OpCode.ConditionalJump)
            {
                //Convert to a nop, as we can't remove it from the block without breaking the block's internal consistency
                terminator.OpCode = OpCode.Nop;
                terminator.Operands = new();
                block.CalculateBlockType();
            }
        }
    }

    internal static bool FoldConstantExpressions(ISILControlFlowGraph graph) => FoldConstantExpressions(graph.Instructions);

    private static bool FoldConstantExpressions(List<Instruction> instructions)
    {
        var changed = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Operands.Count == 0 || instruction.Operands[0] is not LocalVariable)
                continue;

            if (!TryEvaluateConstantExpression(instruction, out var result))
                continue;

            instruction.OpCode = OpCode.Move;
            instruction.Operands = [instruction.Operands[0], result!];
            changed = true;
        }

        return changed;
    }

    private static bool TryEvaluateConstantExpression(Instruction instruction, out object? value)
    {
        value = null;

        switch (instruction.OpCode)
        {
            case OpCode.CheckEqual:
            case OpCode.CheckGreater:
            case OpCode.CheckLess:
            case OpCode.CheckNotEqual:
            case OpCode.CheckGreaterOrEqual:
            case OpCode.CheckLessOrEqual:
                {
                    if (instruction.Operands.Count < 3)
                        return false;

                    if (!TryGetComparableConstant(instruction.Operands[1], out var left) || !TryGetComparableConstant(instruction.Operands[2], out var right))
                        return false;

                    // Negative operands have no unsigned interpretation; an unsigned comparison of a
                    // negative value must never fold at analysis time.
                    if (instruction.Unsigned && (left < 0 || right < 0))
                        return false;

                    var comparison = instruction.Operands[1] is not ulong && instruction.Operands[2] is not ulong
                                     && TryGetIntegerConstant(instruction.Operands[1], out var leftExact) && TryGetIntegerConstant(instruction.Operands[2], out var rightExact)
                        ? leftExact.CompareTo(rightExact)
                        : instruction.Operands[1] is ulong leftUnsigned && instruction.Operands[2] is ulong rightUnsigned
                            ? leftUnsigned.CompareTo(rightUnsigned)
                            : left.CompareTo(right);
                    value = instruction.OpCode switch
                    {
                        OpCode.CheckEqual => comparison == 0,
                        OpCode.CheckNotEqual => comparison != 0,
                        OpCode.CheckGreater => comparison > 0,
                        OpCode.CheckGreaterOrEqual => comparison >= 0,
                        OpCode.CheckLess => comparison < 0,
                        OpCode.CheckLessOrEqual => comparison <= 0,
                        _ => false
                    };

                    return true;
                }
            case OpCode.Not:
                {
                    if (instruction.Operands.Count < 2 || instruction.Operands[1] is not bool input)
                        return false;

                    value = !input;
                    return true;
                }
            case OpCode.And:
            case OpCode.Or:
                {
                    if (instruction.Operands.Count < 3)
                        return false;

                    var leftOperand = instruction.Operands[1];
                    var rightOperand = instruction.Operands[2];

                    if (TryGetIntegerConstant(leftOperand, out var leftInteger) && TryGetIntegerConstant(rightOperand, out var rightInteger))
                    {
                        var result = instruction.OpCode == OpCode.And ? leftInteger & rightInteger : leftInteger | rightInteger;
                        value = result is >= int.MinValue and <= int.MaxValue ? (int)result : result;
                        return true;
                    }

                    if (TryGetBooleanConstant(leftOperand, out var leftBoolean) && LicensesLogicalIdentity(leftOperand, leftBoolean) && IsBooleanExpressionOperand(rightOperand))
                    {
                        value = instruction.OpCode == OpCode.And
                            ? (leftBoolean ? rightOperand : false)
                            : (leftBoolean ? true : rightOperand);
                        return true;
                    }

                    if (TryGetBooleanConstant(rightOperand, out var rightBoolean) && LicensesLogicalIdentity(rightOperand, rightBoolean) && IsBooleanExpressionOperand(leftOperand))
                    {
                        value = instruction.OpCode == OpCode.And
                            ? (rightBoolean ? leftOperand : false)
                            : (rightBoolean ? true : leftOperand);
                        return true;
                    }

                    return false;
                }
            default:
                return false;
        }
    }

    // IL2CPP compiles && and || to bitwise instructions. A proven bool fact may license
    // bitwise-to-logical simplification; integers provide no such truthiness proof.
    private static bool LicensesLogicalIdentity(object constant, bool value)
    {
        return constant is bool || !value;
    }

    private static bool TryGetIntegerConstant(object operand, out long value)
    {
        switch (operand)
        {
            case bool unused:
                value = unused ? 1 : 0;
                return true;
            case sbyte unused:
                value = unused;
                return true;
            case byte unused:
                value = unused;
                return true;
            case short unused:
                value = unused;
                return true;
            case ushort unused:
                value = unused;
                return true;
            case int unused:
                value = unused;
                return true;
            case uint unused:
                value = unused;
                return true;
            case long unused:
                value = unused;
                return true;
            case ulong unused:
                value = unchecked((long)unused);
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static bool IsBooleanExpressionOperand(object operand)
    {
        return operand is bool || operand is LocalVariable { Type.Type: Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN };
    }

    internal static bool TryGetComparableConstant(object operand, out double value)
    {
        switch (operand)
        {
            case bool unused:
                value = unused ? 1 : 0;
                return true;
            case sbyte unused:
                value = unused;
                return true;
            case byte unused:
                value = unused;
                return true;
            case short unused:
                value = unused;
                return true;
            case ushort unused:
                value = unused;
                return true;
            case int unused:
                value = unused;
                return true;
            case uint unused:
                value = unused;
                return true;
            case long unused:
                value = unused;
                return true;
            case ulong unused:
                value = unused;
                return true;
            case float unused:
                value = unused;
                return true;
            case double unused:
                value = unused;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static bool TryGetBooleanConstant(object operand, out bool value)
    {
        if (operand is bool booleanValue)
        {
            value = booleanValue;
            return true;
        }

        if (TryGetComparableConstant(operand, out var numericValue) && numericValue is 0 or 1)
        {
            value = numericValue == 1;
            return true;
        }

        value = false;
        return false;
    }

    ///<summary>
    /// Inlines the sources of single-definition local moves into the later uses of their destination, until it is reassigned.
    ///
    /// If metadataVersion and is32Bit are provided, moves of static fields pointer accesses are left in place.
    /// </summary>
    internal static void InlineConstants(ISILControlFlowGraph graph, float metadataVersion = 0, bool is32Bit = false) => InlineConstants(graph, graph.Instructions, metadataVersion, is32Bit, LocalOccupancy.Build(graph));

    private static void InlineConstants(ISILControlFlowGraph graph, List<Instruction> instructions, float metadataVersion, bool is32Bit, LocalOccupancy occupancy)
    {
        var definitions = CountDefinitions(instructions);
        var managedSnapshotReads = SharedFieldReadTiming.Find(instructions);
        var escaped = SsaSimplifier.CollectEscapedLocals(instructions);
        var referenceHomes = FindManagedByRefReferenceHomes(graph);

        var blocks = new HashSet<Block>();
        var worklist = new Queue<Block>();

        worklist.Enqueue(graph.EntryBlock);
        blocks.Add(graph.EntryBlock);

        while (worklist.Count > 0)
        {
            var block = worklist.Dequeue();

            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var instruction = block.Instructions[i];
                if (instruction.OpCode != OpCode.Move)
                    continue;
                if (instruction.Operands[0] is not LocalVariable destination || !definitions.TryGetValue(destination, out var definitionCount) || definitionCount != 1)
                    continue;
                if (instruction.CarriesASpellableConversion || instruction.PreservesReadTiming)
                    continue;
                //By-ref reference homes keep their moves
                if (referenceHomes.Contains(destination))
                    continue;
                if (managedSnapshotReads?.Contains(destination) == true)
                    continue;
                if (escaped.Contains(destination) && (HasByRefReferenceStorageProof(destination) || IsUntypedOrScalar(destination)))
                    continue;
                var source = instruction.Operands[1];
                //A value-type block buffer's snapshot must not be fused into a source that is defined more than once
                //while the snapshot is still read after the source has been rewritten.
                if (source is LocalVariable possibleSource && (definitions.GetValueOrDefault(possibleSource) > 1 && !possibleSource.IsThis))
                {
                    var type = possibleSource.Type;
                    if (type != null && ValueTypeStackBufferRecovery.IsBlockBufferType(type) && SnapshotOutlivesSource(block, i + 1, destination, possibleSource))
                        continue;
                }

                //Moves of a static fields pointer are left in place.
                if (instruction.Operands[1] is MemoryOperand sideOperands && sideOperands.Base is TypeAnalysisContext && sideOperands.Index is null && sideOperands.Scale == 0 && sideOperands.Addend >= 0 && Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)sideOperands.Addend, metadataVersion, is32Bit))
                    continue;

                var usedAfter = IsLocalUsedAfterInstruction(block, i + 1, destination, occupancy, out var usedByMemory);

                //Only a destination that is still used afterwards, and never by address or through memory, is fused
                if (usedAfter && !usedByMemory)
                    ReplaceLocalsUntilReassignment(block, i + 1, destination, instruction.Operands[1], occupancy);
            }

            foreach (var successor in block.Successors)
            {
                if (!blocks.Contains(successor))
                {
                    worklist.Enqueue(successor);
                    blocks.Add(successor);
                }
            }
        }
    }

    //Equality of two field chains: the same offset and the same field layout at every level.
    internal static bool AliasingPathsEqual(FieldReference? left, FieldReference? right)
    {
        for (; left != null && right != null; left = left.Parent, right = right.Parent)
        {
            if (left.Offset != right.Offset || !FieldsDenoteSameLayout(left.Field, right.Field))
                return false;
        }

        return left == null && right == null;
    }

    // Two concrete generic fields denote the same layout when they share their base field and their declaring
    // types are the same snapshot type; a concrete generic field never equals a non-generic one. Non-generic
    // pairs are compared by name.
    internal static bool FieldsDenoteSameLayout(FieldAnalysisContext left, FieldAnalysisContext right)
    {
        if (left is ConcreteGenericFieldAnalysisContext || right is ConcreteGenericFieldAnalysisContext)
        {
            return left is ConcreteGenericFieldAnalysisContext leftConcrete
                   && right is ConcreteGenericFieldAnalysisContext rightConcrete
                   && ReferenceEquals(leftConcrete.BaseFieldContext, rightConcrete.BaseFieldContext)
                   && ValueTypeStackBufferRecovery.SameSnapshotType(leftConcrete.DeclaringType, rightConcrete.DeclaringType);
        }

        return left.Name == right.Name;
    }

    /// <summary>
    /// Replaces single-definition locals that are copies of other locals with their source, where no aliasing prevents it.
    /// </summary>
    internal static void InlineLocals(ISILControlFlowGraph graph) => InlineLocals(graph, graph.Instructions, LocalOccupancy.Build(graph));

    private static void InlineLocals(ISILControlFlowGraph graph, List<Instruction> instructions, LocalOccupancy occupancy)
    {
        var definitions = CountDefinitions(instructions);
        var escaped = SsaSimplifier.CollectEscapedLocals(instructions);
        var referenceHomes = FindManagedByRefReferenceHomes(graph);
        var blocks = new HashSet<Block>();
        var worklist = new Queue<Block>();

        worklist.Enqueue(graph.EntryBlock);
        blocks.Add(graph.EntryBlock);

        while (worklist.Count > 0)
        {
            var block = worklist.Dequeue();

            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var instruction = block.Instructions[i];
                if (instruction.OpCode != OpCode.Move || instruction.Operands[0] is not LocalVariable destination || instruction.Operands[1] is not LocalVariable source)
                    continue;
                if (!definitions.TryGetValue(destination, out var definitionCount) || definitionCount != 1)
                    continue;
                if (instruction.CarriesASpellableConversion || instruction.PreservesReadTiming)
                    continue;
                //By-ref reference homes keep their moves
                if (referenceHomes.Contains(destination))
                    continue;

                # region Preserve block-value snapshots alive longer than their source.
                if (source is LocalVariable possibleSource && (definitions.GetValueOrDefault(possibleSource) > 1 && !possibleSource.IsThis) && possibleSource.Type is { } sourceType && ValueTypeStackBufferRecovery.IsBlockBufferType(sourceType) && SnapshotOutlivesSource(block, i + 1, destination, possibleSource))
                    continue;
                # endregion

                //An escaped source may be changed through an alias, so it is never fused
                if (escaped.Contains(source))
                    continue;

                //An escaped destination is only fused when it is a typed non-scalar without a by-ref storage proof,
                //and not a block buffer copied from anything but `this`
                if (escaped.Contains(destination))
                {
                    if (HasByRefReferenceStorageProof(destination) || IsUntypedOrScalar(destination))
                        continue;

                    if (!source.IsThis && destination.Type is { } destinationType && ValueTypeStackBufferRecovery.IsBlockBufferType(destinationType))
                        continue;
                }

                ReplaceLocalsUntilReassignment(block, i + 1, destination, source, occupancy); //Replace any instance of this local with the RHS until it's reassigned, so long as the two locals don't alias (i.e. no escapes are possible with stolen references or the like)
            }

            foreach (var successor in block.Successors)
            {
                if (!blocks.Contains(successor))
                {
                    worklist.Enqueue(successor);
                    blocks.Add(successor);
                }
            }
        }
    }

    private static bool SnapshotOutlivesSource(Block block, int index, LocalVariable snapshot, LocalVariable source)
    {
        var worklist = new Queue<(Block Block, int Index, bool SourceWritten)>();
        var visited = new HashSet<(Block Block, int Index, bool SourceWritten)>();
        worklist.Enqueue((block, index, false));

        while (worklist.TryDequeue(out var position))
        {
            if (!visited.Add(position))
                continue;

            var sourceWritten = position.SourceWritten;
            var redefined = false;

            for (var i = position.Index; i < position.Block.Instructions.Count; i++)
            {
                var instruction = position.Block.Instructions[i];
                if (instruction.Destination == snapshot)
                {
                    redefined = true;
                    break;
                }

                if (sourceWritten && (instruction.Sources.Contains(snapshot) || instruction.Operands.Any(operand =>
                        operand is FieldReference { Local: var local } && local == snapshot
                        || operand is MemoryOperand memory && (memory.Base == snapshot || memory.Index == snapshot)
                        || operand is AddressOfOperand { Value: var addressed } && (addressed == snapshot || Contains(addressed)))))
                    return true;

                if (instruction.Destination == source)
                    sourceWritten = true;
            }

            if (redefined)
                continue;

            foreach (var successor in position.Block.Successors)
                worklist.Enqueue((successor, 0, sourceWritten));
        }

        return false;

        bool Contains(object? operand)
        {
            return operand is FieldReference { Local: var local } && local == snapshot
                   || operand is MemoryOperand memory && (memory.Base == snapshot || memory.Index == snapshot)
                   || operand is AddressOfOperand { Value: var addressed } && (addressed == snapshot || Contains(addressed));
        }
    }

    ///<summary>
    /// Finds the locals whose address is passed, through a chain of dominating identity moves, as a by-ref argument
    /// of a closed reference type to a known call target. Each verdict is reported per call and parameter
    /// ("arity", "parameter", "graph", "address", "storage-type" or "accepted").
    /// </summary>
    internal static HashSet<LocalVariable> FindManagedByRefReferenceHomes(ISILControlFlowGraph graph, Action<Instruction, int, string>? report = null)
    {
        //A reference type without generic parameters that is not a wrapped type, arrays excepted
        static bool ClosedReference(TypeAnalysisContext type)
            => !type.IsValueType && !GenericInstantiation.HasAnyGenericParameters(type) && (type is not WrappedTypeAnalysisContext || type is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext);

        var homes = new HashSet<LocalVariable>();
        var rows = graph.Instructions;
        Dictionary<LocalVariable, List<Instruction>>? definitions = null;
        DominatorInfo? dominance = null;

        foreach (var call in rows)
        {
            if (call.OpCode is not (OpCode.Call or OpCode.CallVoid) || call.Operands.Count == 0)
                continue;

            //A target given as an address rather than a method takes an extra operand
            var targetIsAddress = call.Operands[0] is not MethodAnalysisContext;
            var callee = call.Operands[0] as MethodAnalysisContext ?? ResolveSharedCallTarget(call);
            if (callee == null)
                continue;

            var argumentBase = (call.OpCode == OpCode.Call ? 2 : 1) + (!callee.IsStatic ? 1 : 0);
            if (call.Operands.Count != argumentBase + callee.Parameters.Count + (targetIsAddress ? 1 : 0))
            {
                report?.Invoke(call, -1, "arity");
                continue;
            }

            for (var i = 0; i < callee.Parameters.Count; i++)
            {
                if (callee.Parameters[i].ParameterType is not ByRefTypeAnalysisContext byRef || !ClosedReference(byRef.ElementType))
                {
                    report?.Invoke(call, i, "parameter");
                    continue;
                }

                //Dominance built on first need
                if (!TryBuildDominance())
                {
                    report?.Invoke(call, i, "graph");
                    continue;
                }

                var argument = call.Operands[argumentBase + i];
                var chainPredecessor = call;
                var chain = new HashSet<LocalVariable>();
                var identityMoves = true;
                while (argument is LocalVariable option)
                {
                    if (!chain.Add(option) || !definitions!.TryGetValue(option, out var writes) || writes.Count != 1 || writes[0].OpCode != OpCode.Move || writes[0].Operands.Count != 2 || writes[0].NumericConversion is not null || writes[0].WidthExtension is not null || !Dominates(writes[0], chainPredecessor))
                    {
                        identityMoves = false;
                        break;
                    }

                    chainPredecessor = writes[0];
                    argument = chainPredecessor.Operands[1];
                }

                if (!identityMoves || argument is not AddressOfOperand { Value: LocalVariable home })
                {
                    report?.Invoke(call, i, "address");
                    continue;
                }

                if (home.Type is not { } storageType || !ClosedReference(storageType))
                {
                    report?.Invoke(call, i, "storage-type");
                    continue;
                }

                homes.Add(home);
                report?.Invoke(call, i, "accepted");
            }
        }

        return homes;

        bool TryBuildDominance()
        {
            if (definitions != null)
                return true;

            //The graph's edges must be consistent in both directions before dominance can be trusted
            var blocks = graph.Blocks.ToHashSet();
            if (!blocks.Contains(graph.EntryBlock) || blocks.Any(block =>
                    block.Predecessors.Any(p => !blocks.Contains(p) || !p.Successors.Contains(block))
                    || block.Successors.Any(s => !blocks.Contains(s) || !s.Predecessors.Contains(block))))
                return false;

            definitions = rows
                .Where(row => row.Destination is LocalVariable)
                .GroupBy(row => (LocalVariable)row.Destination!)
                .ToDictionary(group => group.Key, group => group.ToList());
            dominance = new DominatorInfo(graph);
            return true;
        }

        bool Dominates(Instruction definition, Instruction use)
        {
            var definitionBlock = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(use);
            if (definitionBlock == null || useBlock == null)
                return false;

            if (definitionBlock != useBlock)
                return dominance!.Dominates(definitionBlock, useBlock);

            return definitionBlock.Instructions.IndexOf(definition) < definitionBlock.Instructions.IndexOf(use);
        }

        //Resolves a call by address whose last operand is a shared generic method, reached through dominating identity moves
        MethodAnalysisContext? ResolveSharedCallTarget(Instruction call)
        {
            if (call.OpCode != OpCode.Call || call.Operands.Count < 4 || call.Operands[0] is not ulong address || address == 0 || !TryBuildDominance())
                return null;

            var target = call.Operands[^1];
            var predecessor = call;
            var chain = new HashSet<LocalVariable>();
            while (target is LocalVariable local)
            {
                if (!chain.Add(local) || chain.Count > 16 || !definitions!.TryGetValue(local, out var writes) || writes.Count != 1
                    || writes[0] is not { OpCode: OpCode.Move, Operands: { Count: 2 } } write
                    || write.NumericConversion is not null || write.WidthExtension is not null || !Dominates(writes[0], predecessor))
                    return null;

                predecessor = writes[0];
                target = predecessor.Operands[1];
            }

            if (target is not ConcreteGenericMethodAnalysisContext method || method.MethodRef is null)
                return null;

            var binary = method.AppContext.Binary;
            if (binary is not LibCpp2IL.PE.PE || binary.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet
                || !method.AppContext.MethodsByAddress.TryGetValue(address, out var candidates)
                || !NativeMethodInfoArgumentProof.IsRegisteredSharedTarget(address, method, candidates))
                return null;

            return method;
        }
    }

    private static bool IsUntypedOrScalar(LocalVariable local)
        => local.Type is null || MetadataResolver.IsScalarPrimitive(local.Type);

    private static bool HasByRefReferenceStorageProof(LocalVariable local)
        => local.ByRefReferenceStorageType is not null && ReferenceEquals(local.Type, local.ByRefReferenceStorageType);

    private static Dictionary<LocalVariable, int> CountDefinitions(List<Instruction> instructions)
    {
        var ret = new Dictionary<LocalVariable, int>();

        foreach (var instruction in instructions)
        {
            if (instruction.Destination is not LocalVariable destination)
                continue;

            ret.TryGetValue(destination, out var count);
            ret[destination] = count + 1;
        }

        return ret;
    }

    ///<summary>
    /// Replaces all uses of the given local, starting at the given index in the given block and following
    /// its successors, until the local is reassigned.
    /// </summary>
    internal static void ReplaceLocalsUntilReassignment(Block block, int startIndex, LocalVariable local, object replacement) => ReplaceLocalsUntilReassignment(block, startIndex, local, replacement, null);

    private static bool IsNumericConstant(object? value) => value is bool or char or sbyte or byte or short or ushort or int or uint or long or ulong or nint or nuint or float or double;

    internal static void ReplaceLocalsUntilReassignment(Block block, int startIndex, LocalVariable local, object replacement, LocalOccupancy? occupancy)
    {
        var blocksWithLocal = occupancy?.BlocksContaining(local);
        var stopsAtClobber = ReadsAnElement(local, replacement);
        var movedSlot = replacement as FieldReference;

        //A replacement that reads memory forces the scan through blocks not containing the
        //local (their memory writes can sit between): an element clobber or a write to the
        //moved slot stops the inline without renaming the clobbering instruction.
        var scansSkippedBlocks = stopsAtClobber || movedSlot != null;

        bool IsClobberingInstruction(Instruction instruction)
        {
            return stopsAtClobber && ClobbersAnElement(instruction)
                   || movedSlot != null && WritesSlot(instruction, movedSlot);
        }

        var visited = new HashSet<(Block Block, int Index)>();

        void Search(Block currentBlock, int index)
        {
                //For now, not handling loops well. Should really find a way around this, but idk
                //how to handle it efficiently. This is a very quick and efficient way of handling it,
                //but might silently break cases that require visiting a block twice.
                if (!visited.Add((currentBlock, index)))
                    return;

                //A block not containing the local holds no occurrence of it, so its rows are
                //skipped - but a replacement that reads memory still stops at a clobber there.
                if (blocksWithLocal != null && !blocksWithLocal.Contains(currentBlock))
                {
                    if (scansSkippedBlocks)
                        for (var j = index; j < currentBlock.Instructions.Count; j++)
                        {
                            if (IsClobberingInstruction(currentBlock.Instructions[j]))
                                return;
                        }

                    foreach (var successor in currentBlock.Successors)
                        Search(successor, 0);
                    return;
                }

                occupancy?.Record(currentBlock, replacement);

                for (var i = index; i < currentBlock.Instructions.Count; i++)
                {
                    var instruction = currentBlock.Instructions[i];

                    //We can stop if the local is assigned to, since it was overwritten
                    if (instruction.Destination is LocalVariable dest && dest == local)
                        return;

                    var clobbers = IsClobberingInstruction(instruction);
                    //An indexed memory replacement is only substituted into moves
                    if (replacement is MemoryOperand { Index: not null } && instruction.OpCode != OpCode.Move)
                    {
                        if (clobbers)
                            return;
                        continue;
                    }

                    for (var j = 0; j < instruction.Operands.Count; j++)
                    {
                        var operand = instruction.Operands[j];

                        //So long as it's used as an operand (USED, not ASSIGNED), we can replace it with the replacement
                        if (operand is LocalVariable opLocal && opLocal == local)
                        {
                            //If this is a direct move to a local with null type (i.e. %var = load %var2), we can make the types match
                            //so the C# generator is happy
                            if (instruction.OpCode == OpCode.Move && j == 1 && instruction.Operands[0] is LocalVariable { Type: null } dest2)
                            {
                                //A zero constant does not carry a reference type onto the destination
                                var isZeroConstant = replacement is 0 or 0L or 0u or 0ul;
                                if (!isZeroConstant || local.Type is not { IsValueType: false })
                                    dest2.Type = local.Type;
                            }
                            instruction.Operands[j] = replacement;
                        }

                        if (operand is FieldReference fieldReference && fieldReference.Local == local)
                        {
                            if (replacement is LocalVariable refLocalVar)
                            {
                                occupancy?.StopFiltering(refLocalVar);
                                fieldReference.Local = refLocalVar;
                            }
                        }

                        //A plain dereference of the local is replaced as a whole
                        if (operand is MemoryOperand opt && opt is { Index: null, Addend: 0, Scale: 0 } && opt.Base is LocalVariable pointerLocal && pointerLocal == local)
                            instruction.Operands[j] = replacement;

                        if (operand is MemoryOperand operand1)
                        {
                            var changed = false;

                            if (operand1.Base is LocalVariable baseLocal && baseLocal == local && !IsNumericConstant(replacement))
                            {
                                operand1.Base = replacement;
                                changed = true;
                            }

                            if (operand1.Index is LocalVariable idxLocal && idxLocal == local && (replacement is not MemoryOperand))
                            {
                                operand1.Index = replacement;
                                changed = true;
                            }

                            if (changed)
                                instruction.Operands[j] = operand1;
                        }
                    }

                    if (clobbers)
                        return;
                }

                foreach (var successor in currentBlock.Successors)
                    Search(successor, 0);
        }

        Search(block, startIndex);
    }

    //Whether the replacement reads an array element of the local's type (or of object, for an untyped local)
    private static bool ReadsAnElement(LocalVariable local, object replacement) => replacement is MemoryOperand { Index: not null } memory && ElementTypeOf(memory.Base) is { } element && (ReferenceEquals(element, local.Type) || local.Type == null && ReferenceEquals(element, element.AppContext.SystemTypes.SystemObjectType));

    private static TypeAnalysisContext? ElementTypeOf(object? arrayOperand) => arrayOperand switch
    {
        LocalVariable { Type: SzArrayTypeAnalysisContext array } => array.ElementType,
        LocalVariable { Type: ArrayTypeAnalysisContext array } => array.ElementType,
        FieldReference { Field.FieldType: SzArrayTypeAnalysisContext array } => array.ElementType,
        FieldReference { Field.FieldType: ArrayTypeAnalysisContext array } => array.ElementType,
        _ => null
    };

    private static bool WritesSlot(Instruction instruction, FieldReference slot)
    {
        var owner = slot.Local;

        //A value-type owner is overwritten by a write to the owner itself or by passing its address
        if (owner != null && owner.Type is { IsValueType: true })
        {
            if (instruction.Destination == owner || instruction.Operands.Any(operand => operand is AddressOfOperand address && address.Value == owner))
                return true;
        }

        if (instruction.Destination is FieldReference destination && Overlaps(destination))
            return true;

        foreach (var operand in instruction.Operands)
        {
            if (operand is AddressOfOperand { Value: FieldReference addressed } && Overlaps(addressed))
                return true;
        }

        return false;

        //A field chain on the same local overlaps the slot when one of the two is a prefix of the other
        bool Overlaps(FieldReference other)
        {
            if (other.Local != slot.Local || !ValueTypeStackBufferRecovery.SameSnapshotType(other.Root.Field.DeclaringType, slot.Root.Field.DeclaringType))
                return false;

            for (var current = other; current != null; current = current.Parent)
            {
                if (AliasingPathsEqual(current, slot))
                    return true;
            }

            for (var current = slot.Parent; current != null; current = current.Parent)
            {
                if (AliasingPathsEqual(other, current))
                    return true;
            }

            return false;
        }
    }

    //A call, an indirect call or a write through an indexed memory operand may overwrite an array element.
    private static bool ClobbersAnElement(Instruction instruction) => instruction.IsCall || instruction.OpCode == OpCode.IndirectCall || instruction.Destination is MemoryOperand { Index: not null };

    /// <summary>
    /// Determines whether a given local is used in any way (passed by address, etc) after
    /// the given instruction index in the given block.
    /// </summary>
    private static bool IsLocalUsedAfterInstruction(Block block, int startIndex, LocalVariable local, LocalOccupancy? occupancy, out bool usedByMemory)
    {
        var blocksWithLocal = occupancy?.BlocksContaining(local);
        var visited = new HashSet<(Block Block, int Index)>();

        bool Search(Block currentBlock, int index, out bool usedByMemory2)
        {
            usedByMemory2 = false;

            if (!visited.Add((currentBlock, index)))
                return false;

            //A block not containing the local holds no use of it
            if (blocksWithLocal != null && !blocksWithLocal.Contains(currentBlock))
            {
                foreach (var successor in currentBlock.Successors)
                {
                    if (Search(successor, 0, out usedByMemory2))
                        return true;
                }

                return false;
            }

            for (var i = index; i < currentBlock.Instructions.Count; i++)
            {
                var instruction = currentBlock.Instructions[i];
                var foundDestination = false;

                foreach (var operand in instruction.Operands)
                {
                    if (operand is AddressOfOperand { Value: LocalVariable opLocal } && opLocal == local)
                    {
                        usedByMemory2 = true;
                        return true;
                    }

                    foundDestination |= operand == local;
                }

                if (foundDestination && instruction.Sources.Contains(local))
                    return true;

                foreach (var operand in instruction.Operands)
                {
                    if (operand is FieldReference { Local: var opLocal } && opLocal == local)
                    {
                        usedByMemory2 = true;
                        return true;
                    }

                    if (operand is MemoryOperand { Base: LocalVariable b } && b == local)
                    {
                        usedByMemory2 = true;
                        return true;
                    }

                    if (operand is MemoryOperand { Index: LocalVariable idx } && idx == local)
                    {
                        usedByMemory2 = true;
                        return true;
                    }
                }
            }

            foreach (var successor in currentBlock.Successors)
            {
                if (Search(successor, 0, out usedByMemory2))
                    return true;
            }

            return false;
        }

        return Search(block, startIndex, out usedByMemory);
    }

    internal static bool AnyUseSurvives(List<Instruction> instructions, LocalVariable local)
    {
        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (operand is LocalVariable l && (ReferenceEquals(l, local)))
                    return true;
                if (operand is FieldReference fr && (ReferenceEquals(fr.Local, local)))
                    return true;
                if (operand is AddressOfOperand { Value: LocalVariable al } && (ReferenceEquals(al, local)))
                    return true;
                if (operand is MemoryOperand mo && (Equals(mo.Base, local) || Equals(mo.Index, local)))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps each local to the blocks whose instructions reference it, so that searches may skip blocks
    /// that cannot hold it. A local absent from the map occurs in no block; a local whose filtering
    /// was stopped is searched without filtering.
    /// </summary>
    internal sealed class LocalOccupancy
    {
        public static LocalOccupancy Build(ISILControlFlowGraph graph) => Build(graph.Blocks);
        public static LocalOccupancy Build(IEnumerable<Block> blocks)
        {
            var occupancy = new LocalOccupancy();
            foreach (var block in blocks)
            foreach (var instruction in block.Instructions)
            foreach (var operand in instruction.Operands)
                occupancy.Record(block, operand);

            return occupancy;
        }

        private readonly Dictionary<LocalVariable, HashSet<Block>> _blocksByLocal = new();

        private static readonly HashSet<Block> NoBlock = new();

        ///<summary>The blocks whose instructions reference this local, an empty set when it is referenced
        /// nowhere, or null when filtering was stopped for it.</summary>
        public HashSet<Block>? BlocksContaining(LocalVariable local)
        {
            return _blocksByLocal.TryGetValue(local, out var blocks) ? blocks == Unfiltered ? null : blocks : NoBlock;
        }

        //After this, searches for the local no longer skip any block.
        public void StopFiltering(LocalVariable local) => _blocksByLocal[local] = Unfiltered;

        /// <summary>
        /// Tracks a new use in the given block.
        /// </summary>
        public void Record(Block block, object? operand)
        {
            switch (operand)
            {
                case LocalVariable local:
                    Add(block, local);
                    break;
                case AddressOfOperand address:
                    Record(block, address.Value);
                    break;
                case FieldReference fieldRef when fieldRef.Local is { } backingLocal:
                    Add(block, backingLocal);
                    break;
                case MemoryOperand memory:
                    Record(block, memory.Base);
                    Record(block, memory.Index);
                    break;
            }
        }

        private void Add(Block block, LocalVariable local)
        {
            if (_blocksByLocal.TryGetValue(local, out var blocks)) //the sentinel blocks no insert (filtering stopped is permanent - nothing ever re-indexes a key)
            {
                if (!ReferenceEquals(blocks, Unfiltered))
                    blocks.Add(block);
            }
            else
                _blocksByLocal[local] = [block];
        }

        static readonly HashSet<Block> Unfiltered = new();
    }
}
