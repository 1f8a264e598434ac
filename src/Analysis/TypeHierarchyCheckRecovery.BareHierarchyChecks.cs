using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognition of inlined class hierarchy checks, rewritten as instance checks.
/// </summary>
public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>
    /// Recovers hierarchy checks left as a bare compare of an object's class hierarchy entry at the
    /// target's depth with the target class, or as a subtraction of the two whose result is only ever
    /// tested against zero, and rewrites each as an instance check. Returns whether any was recovered.
    /// </summary>
    private static bool RecoverBareHierarchyChecks(ISILControlFlowGraph graph,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, TypeAnalysisContext booleanType,
        long typeHierarchyOffset, long typeHierarchyDepthOffset, int pointerSize)
    {
        var recovered = false;
        var nextLocal = 0;
        var aliasLocals = new List<LocalVariable>();

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];
                if (instruction.OpCode is not (OpCode.Subtract or OpCode.CheckEqual or OpCode.CheckNotEqual))
                    continue;

                if (instruction.Operands is not { Count: 3 } operands)
                    continue;

                //The destination first, then the two compared sides.
                if (operands[0] is not LocalVariable destination)
                    continue;
                var entrySide = operands[1];
                var typeSide = operands[2];

                //A subtraction which is only ever a zero test is an equality compare and is folded
                //in too. A subtraction that is read in any other way is arithmetic, and is left alone.
                var subtraction = instruction.OpCode is OpCode.Subtract
                    ? CollectZeroTests(graph, destination, instruction)
                    : null;
                if (instruction.OpCode is OpCode.Subtract && subtraction is null)
                    continue;

                if (!TryMatchBareHierarchyCheck(entrySide, typeSide, definitions, typeHierarchyOffset,
                        typeHierarchyDepthOffset, pointerSize, out var instance, out var targetType)
                    && !TryMatchBareHierarchyCheck(typeSide, entrySide, definitions, typeHierarchyOffset,
                        typeHierarchyDepthOffset, pointerSize, out instance, out targetType))
                    continue;

                CollectAliasLocals(entrySide, definitions, aliasLocals);
                CollectAliasLocals(typeSide, definitions, aliasLocals);

                if (subtraction is not null)
                {
                    instruction.OpCode = OpCode.IsInstance;
                    instruction.Operands = [destination, instance, targetType];
                    destination.Type = booleanType;

                    foreach (var test in subtraction)
                        test.OpCode = test.OpCode == OpCode.CheckEqual ? OpCode.CheckNotEqual : OpCode.CheckEqual;
                }
                else
                {
                    //The compare keeps its destination and instead tests a fresh boolean holding the
                    //instance check.
                    var result = new LocalVariable($"bareHierarchy_{nextLocal}", new Register(null, $"bare_hierarchy_{nextLocal++}", -1))
                    {
                        Type = booleanType
                    };

                    block.Instructions.Insert(index++, new Instruction(instruction.Index, OpCode.IsInstance, result,
                        instance, targetType));

                    instruction.OpCode = instruction.OpCode == OpCode.CheckEqual
                        ? OpCode.CheckNotEqual
                        : OpCode.CheckEqual;

                    instruction.Operands = [destination, result, 0];
                }

                recovered = true;
            }
        }

        if (recovered)
            DropUnreadDefinitions(graph, aliasLocals, definitions);

        return recovered;
    }

    /// <summary>
    /// Every zero test of the value outside its own definition, or null when the value is read in
    /// any other way.
    /// </summary>
    private static List<Instruction>? CollectZeroTests(ISILControlFlowGraph graph, LocalVariable value,
        Instruction definition)
    {
        var tests = new List<Instruction>();

        foreach (var instruction in graph.Instructions)
        {
            if (ReferenceEquals(instruction, definition))
                continue;

            var uses = false;

            foreach (var operand in instruction.Operands)
            {
                switch (operand)
                {
                    case LocalVariable local when ReferenceEquals(local, value):
                        uses = true;
                        continue;
                    case MemoryOperand memory
                        when ReferenceEquals(memory.Base, value) || ReferenceEquals(memory.Index, value):
                    case FieldReference { Local: LocalVariable fieldLocal } fieldReference
                        when ReferenceEquals(fieldLocal, value):
                    case AddressOfOperand { Value: LocalVariable referenced } when ReferenceEquals(referenced, value):
                        return null;
                }
            }

            if (!uses)
                continue;

            if (instruction.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual)
                || instruction.Operands.Count != 3
                || ReferenceEquals(instruction.Operands[0], value)
                || !TestsAgainstNull(instruction, value))
                return null;

            tests.Add(instruction);
        }

        return tests;
    }

    /// <summary>
    /// Matches one side of the comparison as the hierarchy entry one below the indexed depth, read
    /// off the class of an object, and the other as a class resolved from metadata which is neither
    /// an interface nor a value type.
    /// </summary>
    private static bool TryMatchBareHierarchyCheck(object entrySide, object typeSide,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, long typeHierarchyOffset,
        long typeHierarchyDepthOffset, int pointerSize, out LocalVariable instance, out TypeAnalysisContext targetType)
    {
        instance = null!;
        targetType = null!;

        //The entry is a pointer-size read, indexed by the depth at pointer-size scale.
        if (Raw(entrySide, definitions) is not MemoryOperand { Base: { } inner, Index: { } index } entry
            || entry.Scale != pointerSize
            || entry.ValueSize != pointerSize
            || !IsNegativePointerSize(entry.Addend, pointerSize)
            || ResolveTargetClass(typeSide, definitions) is not { IsInterface: false, IsValueType: false } targetClass
            || targetClass is RuntimeClassTypeAnalysisContext or GenericParameterTypeAnalysisContext)
            return false;

        //The hierarchy array: *(klass + typeHierarchyOffset)
        if (Raw(inner, definitions) is not MemoryOperand
            {
                Base: { } base0,
                Index: null
            } hierarchy
            || hierarchy.Addend != typeHierarchyOffset)
            return false;

        //The class: *(instance + 0)
        if (Raw(base0, definitions) is not MemoryOperand
            {
                Base: LocalVariable meta,
                Addend: 0,
                Index: null,
                Scale: 0,
                ValueSize: var metaSize
            }
            || metaSize != pointerSize)
            return false;

        if (meta.Type is not null && !CarriesObjectHeader(meta.Type))
            return false;

        if (!IndexesTypeDepth(index, targetClass, definitions, typeHierarchyDepthOffset))
            return false;

        instance = meta;
        targetType = targetClass;
        return true;
    }

    /// <summary>
    /// Whether the hierarchy index is the depth of the type: either the depth read off the same type,
    /// or a constant equal to it.
    /// </summary>
    private static bool IndexesTypeDepth(object? index, TypeAnalysisContext type,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, long typeHierarchyDepthOffset)
    {
        var depth = Raw(index, definitions);
        if (depth is MemoryOperand
            {
                Addend: var depthOffset,
                Index: null,
                Base: { } depthBase
            } && depthOffset == typeHierarchyDepthOffset
              && ResolveTargetClass(depthBase, definitions) is { } depthType)
            return ReferenceEquals(depthType, type);

        return depth switch
        {
            int value => value == IlGenerator.GetTypeHierarchyDepth(type),
            uint value => value == IlGenerator.GetTypeHierarchyDepth(type),
            long value => value == IlGenerator.GetTypeHierarchyDepth(type),
            ulong value => value == (ulong)IlGenerator.GetTypeHierarchyDepth(type),
            _ => false
        };
    }

    /// <summary>
    /// Whether nothing but the comparison itself reads the operand.
    /// </summary>
    private static bool IsOnlyReadHere(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<LocalVariable, int> reads)
    {
        var seen = new HashSet<LocalVariable>();

        while (operand is LocalVariable local && seen.Add(local))
        {
            if (reads.GetValueOrDefault(local) > 1)
                return false;

            if (!definitions.TryGetValue(local, out var definition) || definition.OpCode is not OpCode.Move)
                break;

            operand = definition.Operands[1];
        }

        return true;
    }

    /// <summary>
    /// How many operands in the method read each local.
    /// </summary>
    private static Dictionary<LocalVariable, int> CountLocalReads(ISILControlFlowGraph graph)
    {
        var counts = new Dictionary<LocalVariable, int>();

        void Count(LocalVariable local) => counts[local] = counts.GetValueOrDefault(local) + 1;

        foreach (var instruction in graph.Instructions)
        {
            var destination = instruction.Destination;

            foreach (var operand in instruction.Operands)
            {
                switch (operand)
                {
                    case LocalVariable value when !ReferenceEquals(value, destination):
                        Count(value);
                        break;
                    case MemoryOperand memory:
                        if (memory.Base is LocalVariable baseLocal)
                            Count(baseLocal);
                        if (memory.Index is LocalVariable indexLocal)
                            Count(indexLocal);
                        break;
                }
            }
        }

        return counts;
    }

    /// <summary>
    /// Every local on the chain of copies leading to an operand, collected so that copies left
    /// unread once the operand is rewritten can be dropped.
    /// </summary>
    private static void CollectAliasLocals(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        List<LocalVariable> into)
    {
        while (operand is LocalVariable local && !into.Contains(local) && definitions.TryGetValue(local, out var definition) &&
               definition.OpCode is OpCode.Move)
        {
            into.Add(local);
            operand = definition.Operands[1];
        }
    }

    /// <summary>
    /// Drops candidates' definitions whose values nothing reads once this pass has rewritten them
    /// out of the method.
    /// </summary>
    private static void DropUnreadDefinitions(ISILControlFlowGraph graph, List<LocalVariable> candidates,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (candidates.Count == 0)
            return;

        //A read only counts when it is not in a definition being dropped, so a chain of unread
        //copies goes together.
        var unread = new Dictionary<LocalVariable, Instruction>();

        foreach (var candidate in candidates)
        {
            if (definitions.TryGetValue(candidate, out var definition) && definition.OpCode is OpCode.Move)
                unread[candidate] = definition;
        }

        if (unread.Count == 0)
            return;

        bool someDropped;

        do
        {
            var before = unread.Count;

            var definedHere = new HashSet<Instruction>(unread.Values);

            foreach (var instruction in graph.Instructions)
            {
                if (definedHere.Contains(instruction))
                    continue;

                foreach (var operand in instruction.Operands)
                {
                    switch (operand)
                    {
                        case LocalVariable local:
                            unread.Remove(local);
                            break;
                        case FieldReference { Local: LocalVariable fieldLocal }:
                            unread.Remove(fieldLocal);
                            break;
                        case AddressOfOperand { Value: LocalVariable referenced }:
                            unread.Remove(referenced);
                            break;
                        case MemoryOperand memory:
                            if (memory.Base is LocalVariable baseLocal)
                                unread.Remove(baseLocal);
                            if (memory.Index is LocalVariable indexLocal)
                                unread.Remove(indexLocal);
                            break;
                    }
                }
            }

            someDropped = unread.Count != before;
        } while (someDropped && unread.Count > 0);

        foreach (var dead in unread.Values)
        {
            dead.OpCode = OpCode.Nop;
            dead.Operands = [];
        }
    }

    /// <summary>
    /// Matches an exact class compare: one side the class pointer read at offset zero of an object,
    /// the other a sealed class from metadata, for which class identity is the same as an instance check.
    /// </summary>
    internal static bool TryMatchExactClassCheck(object classSide, object typeSide,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, IReadOnlyDictionary<LocalVariable, int> reads,
        int pointerSize, out LocalVariable instance, out TypeAnalysisContext targetType)
    {
        instance = null!;
        targetType = null!;

        if (ResolveAlias(classSide, definitions) is not MemoryOperand
            {
                Base: LocalVariable inner,
                Index: null,
                Scale: 0,
                Addend: 0,
                ValueSize: var classSize
            }
            || classSize != pointerSize
            || ResolveAlias(typeSide, definitions) is not TypeAnalysisContext { IsSealed: true, IsInterface: false } targetClass
            || targetClass is RuntimeClassTypeAnalysisContext or GenericParameterTypeAnalysisContext)
            return false;

        if (inner.Type is not null && !CarriesObjectHeader(inner.Type))
            return false;

        //A value type is only matched when the comparison is the sole reader of its operand.
        if (targetClass.IsValueType && !IsOnlyReadHere(typeSide, definitions, reads))
            return false;

        //An object that is itself loaded straight from memory is not matched.
        if (definitions.TryGetValue(inner, out var definition) && definition is { OpCode: OpCode.Move } &&
            definition.Operands is [_, MemoryOperand])
            return false;

        instance = inner;
        targetType = targetClass;
        return true;
    }

    /// <summary>
    /// Whether a value of this type physically begins with <c>Il2CppObject::klass</c>, which is what
    /// makes reading its class at offset zero mean anything.
    /// </summary>
    private static bool CarriesObjectHeader(TypeAnalysisContext type) => type switch
    {
        RuntimeClassTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext => false,
        GenericParameterTypeAnalysisContext parameter => ConstrainedToReferenceType(parameter),
        _ => !type.IsValueType
    };

    /// <summary>
    /// Whether a type parameter is constrained to reference types, either by the class constraint or
    /// by a constraint on a class which is neither a value type, an interface nor another type parameter.
    /// </summary>
    private static bool ConstrainedToReferenceType(GenericParameterTypeAnalysisContext parameter) =>
        (parameter.Attributes & GenericParameterAttributes.ReferenceTypeConstraint) != 0 ||
        parameter.ConstraintTypes.Any(constraint =>
            constraint is not GenericParameterTypeAnalysisContext && constraint is
            {
                IsValueType: false, IsInterface: false
            });

    /// <summary>
    /// The single definition of each local, for tracing aliasing copies back to what they alias.
    /// Multiply-defined locals are dropped rather than traced.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var unique = new Dictionary<LocalVariable, Instruction>();
        var multiple = new HashSet<LocalVariable>();

        foreach (var block in graph.GetBreadthFirstOrder())
        {
            foreach (var instruction in block.Instructions)
            {
                if (instruction.Destination is not LocalVariable local || multiple.Contains(local))
                    continue;

                if (!unique.Remove(local))
                    unique.Add(local, instruction);
                else
                    multiple.Add(local);
            }
        }

        return unique;
    }

    /// <summary>
    /// The shape recognised here is:
    /// <c>guard        : jump if depth &lt; n ? depthFailure : comparison</c>
    /// <c>comparison   : jump if hierarchyEntry == / != class ? comparisonTrue : other</c>
    /// where the comparison block has the guard as its only predecessor and the successor it reaches
    /// when the class does not match is the guard's failure block. Both are folded into one instance
    /// check on the guard, which then jumps to the matching successor or to the failure block.
    /// </summary>
    private static bool TryRecoverLegacy(Block guardBlock, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        long typeHierarchyOffset, long typeHierarchyDepthOffset)
    {
        var guard = guardBlock.Instructions.LastOrDefault();
        if (guard?.OpCode is not OpCode.ConditionalJump ||
            guard.Operands is not [Block depthFailure, LocalVariable guardCondition] ||
            !definitions.TryGetValue(guardCondition, out var depthComparison) ||
            depthComparison.OpCode is not OpCode.CheckLess)
            return false;

        var comparisonEdge = guardBlock.Successors.FirstOrDefault(successor => successor != depthFailure);
        if (comparisonEdge is not { Predecessors.Count: 1 } ||
            comparisonEdge.Instructions.LastOrDefault() is not
            {
                OpCode: OpCode.ConditionalJump, Operands: [Block comparisonTrue, LocalVariable comparisonCondition]
            } ||
            !definitions.TryGetValue(comparisonCondition, out var hierarchyCheck) ||
            hierarchyCheck.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
            return false;

        var depthContinue = comparisonEdge.Successors.FirstOrDefault(successor => successor != comparisonTrue);
        if (depthContinue == null ||
            !TryMatchDepthComparison(depthComparison, definitions, typeHierarchyDepthOffset,
                out var instance, out var targetType, out var classRead, out var depthRead) ||
            !MatchesHierarchyComparison(hierarchyCheck, definitions, classRead, depthRead, targetType,
                typeHierarchyOffset))
            return false;

        //Which successor the comparison reaches when the class matches, and which when it does not.
        var hierarchyMatches = hierarchyCheck.OpCode is OpCode.CheckEqual ? comparisonTrue : depthContinue;
        var hierarchyFails = hierarchyCheck.OpCode is OpCode.CheckEqual ? depthContinue : comparisonTrue;

        if (!ReferenceEquals(hierarchyFails, depthFailure) ||
            ReferenceEquals(hierarchyMatches, depthFailure))
            return false;

        depthComparison.OpCode = OpCode.IsInstance;
        depthComparison.Operands = [guardCondition, instance, targetType];

        guard.Operands = [hierarchyMatches, guardCondition];

        foreach (var successor in guardBlock.Successors) successor.Predecessors.Remove(guardBlock);
        guardBlock.Successors.Clear();
        AddEdge(guardBlock, depthFailure);
        AddEdge(guardBlock, hierarchyMatches);
        guardBlock.CalculateBlockType();

        return true;
    }
}
