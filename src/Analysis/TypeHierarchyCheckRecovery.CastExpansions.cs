using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers casts and type tests from the type-test diamonds native code spells them as: a conditional
/// jump on a type test, one arm carrying the tested value and the other zero, joined by a phi.
/// </summary>
public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>
    /// Resolves the class an <c>isinst</c> tests against, following moves. A local holding a runtime
    /// class yields the type it represents; a type context is returned as it is.
    /// </summary>
    private static TypeAnalysisContext? ResolveTargetClass(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var value = ResolveAlias(operand, definitions);

        return value switch
        {
            LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClass } => runtimeClass.RepresentedType,
            TypeAnalysisContext type => type,
            _ => null
        };
    }

    private static object ResolveAlias(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var visited = new HashSet<LocalVariable>();

        while (operand is LocalVariable variable
               && visited.Add(variable)
               && definitions.TryGetValue(variable, out var definition)
               && definition.OpCode == OpCode.Move)
            operand = definition.Operands[1];

        return operand;
    }

    private static object Raw(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var value = ResolveAlias(operand, definitions);

        if (value is FieldReference { Origin: { } memory })
            return memory;

        return value;
    }

    private static bool SameMemory(MemoryOperand left, MemoryOperand right) =>
        Equals(left.Base, right.Base)
        && Equals(left.Index, right.Index)
        && left.Addend == right.Addend
        && left.Scale == right.Scale
        && left.ValueSize == right.ValueSize;

    internal static bool RecoverCastExpansions(ISILControlFlowGraph graph, Func<ulong, bool> raisesInvalidCast, IReadOnlyCollection<LocalVariable>? parameterLocals = null)
    {
        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);

        foreach (var merge in graph.Blocks.ToList())
        {
            if (!graph.Blocks.Contains(merge))
                continue;

            if (TryDropNullGuardEdge(merge, definitions))
                changed = true;

            foreach (var phi in merge.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi).ToList())
            {
                if (!TryMatchTypeTestDiamond(merge, phi, definitions, out var diamond))
                    continue;

                if (TryFoldCastExpansion(graph, merge, phi, in diamond, definitions, raisesInvalidCast, parameterLocals)
                    || TryFoldTypeTestAssignment(graph, merge, phi, in diamond, definitions, parameterLocals))
                {
                    changed = true;
                    break;
                }
            }
        }

        if (changed)
            graph.RemoveUnreachableBlocks();

        return changed;
    }

    /// <summary>
    /// Drops the edge from a null test straight to the merge when the non-null side runs a type test
    /// of the same value whose miss also reaches the merge, and every phi of the merge carries null
    /// on both of those edges. Returns <see langword="true"/> when the edge was dropped.
    /// </summary>
    private static bool TryDropNullGuardEdge(Block merge, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (merge.Predecessors.Count != 3)
            return false;

        foreach (var guard in merge.Predecessors.ToList())
        {
            if (guard == merge || guard.Successors.Count != 2)
                continue;

            if (guard.Instructions.LastOrDefault() is not
                {
                    OpCode: OpCode.ConditionalJump,
                    Operands: [Block { } guardTaken, LocalVariable guardCondition]
                } guardBranch)
            {
                continue;
            }

            var guardFallsThrough = guard.Successors.FirstOrDefault(successor => successor != guardTaken);
            if (guardFallsThrough == null || !definitions.TryGetValue(guardCondition, out var guardDefinition) ||
                !guard.Instructions.Contains(guardDefinition))
            {
                continue;
            }

            if (guardDefinition.OpCode != OpCode.CheckEqual && guardDefinition.OpCode != OpCode.CheckNotEqual)
                continue;
            if (guardDefinition.Operands.Count < 3)
                continue;

            var guardedValue = NullTestedValue(guardDefinition) as LocalVariable;
            if (guardedValue == null)
                continue;

            var branchTaken = guardDefinition.OpCode == OpCode.CheckEqual ? guardTaken : guardFallsThrough;
            var test = branchTaken == guardTaken ? guardFallsThrough : guardTaken;
            if (branchTaken != merge || test == merge)
                continue;

            if (test.Predecessors is not [var sole] || sole != guard)
                continue;
            if (!merge.Predecessors.Contains(test) || test.Successors.Count != 2)
                continue;

            var typeBranch = test.Instructions.LastOrDefault();
            if (typeBranch == null || typeBranch.OpCode != OpCode.ConditionalJump)
                continue;
            if (typeBranch.Operands is not
                [Block { } typeTaken, LocalVariable typeCondition])
            {
                continue;
            }

            var typeFallsThrough = test.Successors.FirstOrDefault(successor => successor != typeTaken);
            if (typeFallsThrough == null || !TryGetTypeTest(typeCondition, definitions, out var typeTest, out var branchOnHit))
                continue;
            if (typeTest.Operands.Count < 3 ||
                !Equals(ResolveAlias(typeTest.Operands[1], definitions), ResolveAlias(guardedValue, definitions)))
            {
                continue;
            }

            var hit = branchOnHit ? typeTaken : typeFallsThrough;
            var miss = branchOnHit ? typeFallsThrough : typeTaken;
            if (miss != merge || hit == merge)
                continue;

            if (hit.Predecessors is not [var hitPredecessor] || hitPredecessor != test)
                continue;
            if (hit.Successors is not [var hitSuccessor] || hitSuccessor != merge)
                continue;
            if (!IsDiscardableArm(hit))
                continue;

            if (test.Instructions.Any(instruction => instruction != typeBranch && instruction != typeTest))
                continue;

            var guardPhis = merge.Instructions
                .Where(instruction => instruction.OpCode == OpCode.Phi).ToList();
            if (guardPhis.Any(other => !CarriesNullOnBothEdges(other, merge, guard, test, guardedValue, definitions)))
                continue;

            foreach (var phi in guardPhis)
                SsaForm.RemovePhiSource(phi, merge, guard);

            RedirectSoleSuccessor(guard, guardBranch, merge, test);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a phi of the merge carries zero on the edge from the null guard and null or the
    /// guarded value itself on the edge from the type test.
    /// </summary>
    private static bool CarriesNullOnBothEdges(
        Instruction phi,
        Block merge,
        Block guard,
        Block test,
        LocalVariable guardedValue,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var zeroIndex = SsaForm.PhiSourceIndex(phi, merge, guard);
        var subjectIndex = SsaForm.PhiSourceIndex(phi, merge, test);
        if (zeroIndex < 0 || subjectIndex < 0)
            return false;

        return IsZeroConstant(ResolveAlias(phi.Operands[zeroIndex], definitions))
            && IsNullForNullSubject(phi.Operands[subjectIndex], guardedValue, definitions);
    }

    /// <summary>
    /// Whether an operand is null whenever the subject is: the literal zero or an alias of the subject.
    /// </summary>
    private static bool IsNullForNullSubject(
        object operand,
        LocalVariable subject,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var value = ResolveAlias(operand, definitions);
        return IsZeroConstant(value) || Equals(value, ResolveAlias(subject, definitions));
    }

    /// <summary>
    /// Matches the <c>value as T</c> diamond: a conditional jump on a type test of a value, one arm
    /// carrying the value and the other zero, and a phi joining them at the merge. Each phi source
    /// that is zero is tried as the null edge.
    /// </summary>
    private static bool TryMatchTypeTestDiamond(
        Block merge,
        Instruction phi,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        out TypeTestDiamond diamond)
    {
        diamond = default;

        if (merge.Predecessors.Count != 2)
            return false;
        if (phi.Operands is not [LocalVariable castResult, ..])
            return false;
        if (phi.Operands.Count != 3)
            return false;
        if (!definitions.TryGetValue(castResult, out var producer) || producer != phi)
            return false;

        for (var nullEdge = 0; nullEdge < 2; nullEdge++)
        {
            if (IsZeroConstant(ResolveAlias(phi.Operands[1 + nullEdge], definitions))
                && TryMatchAtNullEdge(merge, phi, definitions, nullEdge, castResult, out diamond))
                return true;
        }

        return false;
    }

    private static bool TryMatchAtNullEdge(
        Block merge,
        Instruction phi,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        int nullEdge,
        LocalVariable castResult,
        out TypeTestDiamond diamond)
    {
        diamond = default;

        var nullArm = merge.Predecessors[nullEdge];
        var valueArm = merge.Predecessors[1 - nullEdge];

        // The match is only meaningful if the two arms are different blocks.
        if (nullArm == valueArm || nullArm == merge || valueArm == merge)
            return false;

        var guard = FindGuard(nullArm, valueArm);
        if (guard == null || guard.Successors.Count != 2 || guard == merge)
            return false;

        // Each arm that is not the guard itself is one discardable block fed by the guard and feeding the merge.
        foreach (var candidate in new[] { nullArm, valueArm })
        {
            if (candidate == guard)
                continue;

            if (candidate.Predecessors is not [var feed] || feed != guard)
                return false;
            if (candidate.Successors is not [var continuation] || continuation != merge)
                return false;
            if (!IsDiscardableArm(candidate))
                return false;
        }

        if (guard.Instructions.LastOrDefault() is not
            {
                OpCode: OpCode.ConditionalJump,
                Operands: [Block { } taken, LocalVariable condition]
            } guardTest)
        {
            return false;
        }

        if (!guard.Successors.Contains(taken))
            return false;

        var fallsThrough = guard.Successors.FirstOrDefault(successor => successor != taken);
        if (fallsThrough == null)
            return false;
        if (!TryGetTypeTest(condition, definitions, out var typeTest, out var branchOnHit))
            return false;
        if (typeTest.Operands.Count < 3 || typeTest.Operands[1] is not LocalVariable instance)
            return false;

        var hit = branchOnHit ? taken : fallsThrough;
        var missed = branchOnHit ? fallsThrough : taken;

        // The miss reaches the merge through the null arm and the hit through the value arm.
        if (hit != (valueArm == guard ? merge : valueArm) || missed != (nullArm == guard ? merge : nullArm))
            return false;

        // The edge carrying the value must carry the tested value itself, possibly through moves.
        if (!CopiesValue(phi.Operands[2 - nullEdge], instance, definitions))
            return false;

        // Other phis of the merge would be lost when the diamond is collapsed.
        if (merge.Instructions.Any(other => other.OpCode == OpCode.Phi && other != phi))
            return false;

        diamond = new TypeTestDiamond(guard, nullArm, valueArm, guardTest, typeTest, instance, castResult);
        return true;
    }

    /// <summary>
    /// Whether an operand is the type test's own value or a move of it.
    /// </summary>
    private static bool CopiesValue(
        object operand,
        LocalVariable value,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var visited = new HashSet<LocalVariable>();

        while (operand is LocalVariable local && visited.Add(local))
        {
            if (local == value)
                return true;

            if (!definitions.TryGetValue(local, out var definition) || definition.OpCode != OpCode.Move)
                break;

            operand = definition.Operands[1];
        }

        return operand is not (null or int or uint or long or ulong) && Equals(operand, ResolveAlias(value, definitions));
    }

    private static bool TryFoldCastExpansion(
        ISILControlFlowGraph graph,
        Block merge,
        Instruction phi,
        in TypeTestDiamond diamond,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<ulong, bool> raisesInvalidCast,
        IReadOnlyCollection<LocalVariable>? parameterLocals)
    {
        var instance = diamond.Instance;

        // Only a cast to a plain reference type that is the instance's own declared type, on a local
        // that is neither `this` nor a parameter.
        if (merge.Successors.Count != 2)
            return false;
        if (diamond.CastResult.Type is not { } targetType || !Equals(targetType, instance.Type) ||
            diamond.TypeTest.Operands[2] is not TypeAnalysisContext targetClass ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(targetClass, targetType) ||
            !IlGenerator.IsPlainReferenceType(targetType) ||
            instance.IsThis || (parameterLocals?.Contains(instance) ?? false))
        {
            return false;
        }

        // The merge ends in a null test of the cast result.
        if (merge.Instructions.LastOrDefault() is not
            {
                OpCode: OpCode.ConditionalJump,
                Operands: [Block { } nullTaken, LocalVariable nullCondition]
            } nullBranch)
        {
            return false;
        }

        if (!merge.Successors.Contains(nullTaken))
            return false;

        var continuation = merge.Successors.FirstOrDefault(successor => successor != nullTaken);
        if (continuation == null || !definitions.TryGetValue(nullCondition, out var nullTest) ||
            !merge.Instructions.Contains(nullTest))
        {
            return false;
        }

        if (nullTest.OpCode != OpCode.CheckEqual && nullTest.OpCode != OpCode.CheckNotEqual)
            return false;
        if (nullTest.Operands.Count < 3 || !TestsAgainstNull(nullTest, diamond.CastResult))
            return false;

        var branchTaken = nullTest.OpCode == OpCode.CheckEqual ? nullTaken : continuation;
        var branchFallsThrough = branchTaken == nullTaken ? continuation : nullTaken;

        // The arm taken on null must be the invalid cast throw.
        if (branchFallsThrough == graph.ExitBlock || !IsInvalidCastThrow(branchTaken, raisesInvalidCast))
            return false;

        // The type test becomes a plain move of the instance into the cast result.
        diamond.TypeBranch.OpCode = OpCode.Move;
        diamond.TypeBranch.Operands = [diamond.CastResult, instance];

        CollapseDiamond(in diamond, merge, phi);

        // The null test goes; the merge continues on the other arm only.
        if (branchFallsThrough == continuation)
        {
            nullBranch.OpCode = OpCode.Nop;
            nullBranch.Operands = [];
        }
        else
        {
            nullBranch.OpCode = OpCode.Jump;
            nullBranch.Operands = [branchFallsThrough];
        }

        foreach (var successor in merge.Successors)
            successor.Predecessors.Remove(merge);
        merge.Successors.Clear();
        AddEdge(merge, branchFallsThrough);
        merge.CalculateBlockType();
        return true;
    }

    /// <summary>
    /// Folds a type-test diamond whose cast result is only tested against null, or is kept as
    /// <c>var x = value as T</c>.
    /// </summary>
    private static bool TryFoldTypeTestAssignment(
        ISILControlFlowGraph graph,
        Block merge,
        Instruction phi,
        in TypeTestDiamond diamond,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyCollection<LocalVariable>? parameterLocals)
    {
        var target = diamond.CastResult;

        // When every read of the cast result is a null test, each test can read the type test's
        // own result instead, and the diamond goes.
        var reads = CollectValueReads(graph, target, phi);
        if (reads is not null && reads.TrueForAll(read =>
                read.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual && read.Operands.Count >= 3 &&
                TestsAgainstNull(read, target)))
        {
            if (diamond.TypeTest.Operands[0] is LocalVariable typeOrigin)
            {
                foreach (var read in reads)
                {
                    read.Operands = [read.Operands[0], typeOrigin, 0];
                }

                diamond.TypeBranch.OpCode = OpCode.Nop;
                diamond.TypeBranch.Operands = [];
                CollapseDiamond(in diamond, merge, phi);
                return true;
            }
        }

        // Otherwise, when the tested type widens to the result's type, the diamond is `value as T`.
        if (diamond.TypeTest.Operands[2] is TypeAnalysisContext tested
            && target.Type is { } expected
            && IlGenerator.WidensTo(tested, expected))
        {
            diamond.TypeBranch.OpCode = OpCode.AsInstance;
            diamond.TypeBranch.Operands = [target, diamond.Instance, tested];

            if (!target.IsThis && !target.IsReturn && target.ParameterIndex < 0
                && !(parameterLocals?.Contains(target) ?? false)
                && !graph.Instructions.Any(instruction =>
                    instruction.Operands.Any(operand => ExposesAddress(operand, target))))
            {
                // A plain local whose address is never taken takes the tested type.
                target.Type = tested;
            }

            CollapseDiamond(in diamond, merge, phi);
            return true;
        }

        return false;
    }
}
