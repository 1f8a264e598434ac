using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Graphs;

/// <summary>
/// Folds an inlined parameterless reset back into a call to the collection's own reset method. The inlined shape
/// is a counter increment, a second field of the same receiver set to zero, and optionally a count test guarding
/// a static void call on another field of the receiver.
/// </summary>
public static class InlinedResetRefolding
{
    // Probe instrumentation for the derivation and guard rejections. Diagnostic only.
    private static readonly bool Probe = Environment.GetEnvironmentVariable("CPP2IL_RESET_PROBE") is "1" or "2" or "true",
        ProbeBodies = Environment.GetEnvironmentVariable("CPP2IL_RESET_PROBE") == "2";

    /// Set on this thread while a candidate's body is analyzed for derivation, so the pass does not run inside it.
    [ThreadStatic]
    private static bool _recovering;

    /// The method currently folding, for probe output.
    [ThreadStatic]
    private static string? _probeMethod;

    /// <summary>
    /// Per collection type, the one void parameterless instance method whose body holds a matching reset site.
    /// Null when there is none, or when two methods match and the type is ambiguous.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<TypeAnalysisContext, MethodAnalysisContext?> FoldTargets = new();

    /// <summary>
    /// Per collection type, the blanking call made by the derived fold target's own reset site, or null.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<TypeAnalysisContext, MethodAnalysisContext?> FoldTails = new();

    public static bool Run(MethodAnalysisContext context)
    {
        if (_recovering || context.ControlFlowGraph is not { } graph) return false;
        if (Probe) _probeMethod = context.FullName;

        return Run(graph, (collection, tail) => ResolveFoldTarget(collection, tail) is { } target && Definition(target) != Definition(context) ? target : null,
            Probe ? delegate(string reason) { Logger.InfoNewline($"reject {reason} @{_probeMethod}", "ResetRefold"); } : null);
    }

    internal static bool Run(ISILControlFlowGraph graph,
        Func<TypeAnalysisContext, MethodAnalysisContext?, MethodAnalysisContext?> resolveFoldTarget,
        Action<string>? snapshotRefused = null)
    {
        var changed = false;
        foreach (var head in graph.Blocks.ToList())
            while (graph.Blocks.Contains(head))
            {
                var match = TryMatch(graph, head, strict: true, snapshotRefused);
                if (match is null) break;

                // Without a resolved target the inlined reset stays as it is.
                if (resolveFoldTarget(match.Collection, match.Tail) is not { } foldTarget)
                {
                    if (Probe) Logger.InfoNewline($"reject target @{_probeMethod}#{head.ID}", "ResetRefold");
                    break;
                }

                if (Probe) Logger.InfoNewline($"folded {(match.Arm is null ? "plain" : "blanking")} @{_probeMethod}", "ResetRefold");
                Fold(graph, match, foldTarget);
                changed = true;
            }

        return changed;
    }

    private sealed record Site(Block Head, LocalVariable Receiver, TypeAnalysisContext Collection,
        List<Instruction> Removed, MethodAnalysisContext? Tail, Block? Arm, Block? Join);

    private sealed record CounterRaise(LocalVariable Receiver, FieldAnalysisContext Field);

    private readonly record struct BlankingTail(MethodAnalysisContext? Call, Block? Arm, Block? Join, bool Refused);

    private readonly record struct DerivedReset(MethodAnalysisContext Tail);

    /// <summary>The first reset site in <paramref name="head"/>, or null.</summary>
    private static Site? TryMatch(ISILControlFlowGraph graph, Block head, bool strict,
        Action<string>? snapshotRefused = null)
    {
        if (head == graph.EntryBlock || head == graph.ExitBlock) return null;

        for (var counterIndex = 0; counterIndex < head.Instructions.Count; counterIndex++)
        {
            if (MatchCounterRaise(head.Instructions[counterIndex]) is not { } counter) continue;
            var zeroIndex = NextEffectful(head, counterIndex);
            if (zeroIndex < 0) continue;

            // A copy into a local may sit between the increment and the zeroing.
            Instruction? snapshot = null;
            if (head.Instructions[zeroIndex] is { OpCode: OpCode.Move, Operands.Count: 2 } copy
                && copy.Destination is LocalVariable)
            {
                snapshot = copy;
                zeroIndex = NextEffectful(head, zeroIndex);
                if (zeroIndex < 0)
                {
                    snapshotRefused?.Invoke("snapshot-zero");
                    continue;
                }
            }

            // Another field of the same receiver is set to zero.
            if (head.Instructions[zeroIndex] is not ({ OpCode: OpCode.Move, Operands.Count: 2 } zero)
                || zero.Operands[0] is not FieldReference field || field.Parent is not null
                || field.Local != counter.Receiver || SameField(field.Field, counter.Field)
                || !IsZero(zero.Operands[1]))
                continue;

            if (snapshot is not null && !snapshot.CarriesASpellableConversion
                && snapshot.Operands[1] is FieldReference { Parent: null } limit
                && limit.Local == counter.Receiver && SameField(limit.Field, field.Field) && limit.Offset == field.Offset
                && ValueTypeStackBufferRecovery.SameSnapshotType(limit.Field.DeclaringType, field.Field.DeclaringType)
                && ValueTypeStackBufferRecovery.SameSnapshotType(counter.Field.DeclaringType, field.Field.DeclaringType)
                && head.Instructions[counterIndex].Operands[1] is FieldReference readBack
                && readBack.Offset == ((FieldReference)head.Instructions[counterIndex].Operands[0]).Offset
                && ValueTypeStackBufferRecovery.SameSnapshotType(readBack.Field.DeclaringType, counter.Field.DeclaringType)
                && SoleDefinition(graph, (LocalVariable)snapshot.Destination) == snapshot)
            { }
            else if (snapshot is not null)
            {
                snapshotRefused?.Invoke("snapshot-definition");
                continue;
            }

            // Folding needs the receiver's type to find the collection's reset method.
            if (strict && counter.Receiver.Type is null) continue;

            var removed = new List<Instruction> { head.Instructions[counterIndex], zero };
            if (snapshot is not null)
                removed.Add(snapshot);

            // The optional guarded blanking call that follows the zeroing.
            var blanking = MatchBlankingTail(graph, head, zeroIndex, counter.Receiver, field.Field, removed);
            if (blanking.Refused)
            {
                if (snapshot is not null) snapshotRefused?.Invoke("snapshot-tail");
                continue;
            }

            // A snapshot must belong to the reset alone: only its guard and its blanking call may read it.
            if (snapshot is not null && !OwnsSnapshotTail(graph, snapshot, blanking, removed, out var snapshotReason))
            {
                snapshotRefused?.Invoke(snapshotReason);
                continue;
            }

            return new Site(head, counter.Receiver, counter.Receiver.Type, removed, blanking.Call, blanking.Arm, blanking.Join);
        }

        return null;
    }

    /// <summary>
    /// Whether the snapshot is only the argument of the blanking call and the operand of its guard, and the guard
    /// branches to the arm or skips it as its comparison requires. <paramref name="refusal"/> names the failed check.
    /// </summary>
    private static bool OwnsSnapshotTail(ISILControlFlowGraph graph, Instruction snapshot, BlankingTail tail,
        List<Instruction> removed, out string refusal)
    {
        refusal = "snapshot-tail";
        if (tail.Arm is null || tail.Join is null || tail.Call is null
            || SoleEffectful(tail.Arm) is not { Operands.Count: 4 } mutation
            || tail.Call.Parameters.Count != 3 || !IsVoid(tail.Call)
            || mutation.Operands[1] is not FieldReference tailWrapper
            || !ValueTypeStackBufferRecovery.SameSnapshotType(tailWrapper.Field.DeclaringType, ((FieldReference)snapshot.Operands[1]).Field.DeclaringType)
            || !IsZero(mutation.Operands[2]) || mutation.Operands[3] != snapshot.Destination)
            return false;

        var comparison = removed.FirstOrDefault(instruction => instruction.OpCode is >= OpCode.CheckLess and <= OpCode.CheckGreaterOrEqual
            or OpCode.CheckLessOrEqual);
        var guard = removed.FirstOrDefault(instruction => instruction.OpCode == OpCode.ConditionalJump);

        refusal = "snapshot-guard";
        if (comparison is null || comparison.Unsigned || (guard?.Operands[0] as Block) is not { } guardTrue
            || comparison.Operands.Count != 3
            || comparison.Destination is not LocalVariable condition
            || SoleDefinition(graph, condition) != comparison)
            return false;

        var drainedLeft = comparison.Operands[1] == snapshot.Destination && IsZero(comparison.Operands[2]);
        var drainedRight = comparison.Operands[2] == snapshot.Destination && IsZero(comparison.Operands[1]);
        var inverted = drainedLeft && comparison.OpCode == OpCode.CheckGreater
            || drainedRight && comparison.OpCode == OpCode.CheckLess;
        var equivalent = drainedLeft && comparison.OpCode == OpCode.CheckLessOrEqual
            || drainedRight && comparison.OpCode == OpCode.CheckGreaterOrEqual;
        if ((!inverted || guardTrue != tail.Arm) && (!equivalent || guardTrue != tail.Join))
            return false;

        // The snapshot and the condition are read nowhere else.
        refusal = "snapshot-use";
        foreach (var instruction in graph.Instructions)
        {
            if (instruction != snapshot && instruction != comparison && instruction != mutation
                && instruction.Operands.Any(o => References(o, (LocalVariable)snapshot.Destination))
                || instruction != comparison && instruction != guard
                && instruction.Operands.Any(o => References(o, condition)))
                return false;
        }

        // Collapsing exception instructions into the head would change whether any protected region covers them.
        refusal = "snapshot-eh";
        if (graph.ExceptionalEntries.Count != 0
            && removed.Concat(tail.Arm.Instructions).Any(r => r.OpCode != OpCode.Nop && r.Address == 0))
            return false;

        List<Instruction> collapsed = [.. removed, .. tail.Arm.Instructions];
        if (!SameProtection(graph, collapsed))
            return false;
        refusal = "";
        return true;
    }

    private static CounterRaise? MatchCounterRaise(Instruction instruction)
    {
        if (instruction is not { OpCode: OpCode.Add, Operands.Count: 3 })
            return null;

        if (instruction.Operands[0] is not FieldReference { Parent: null } destination || destination.Local is null)
            return null;

        return instruction.Operands[1] is FieldReference { Parent: null } source && source.Local == destination.Local && SameField(source.Field, destination.Field)
            && IsOne(instruction.Operands[2])
            ? new CounterRaise(destination.Local, destination.Field)
            : null;
    }

    // The guard after the zeroing: a test of the count field against zero, a conditional jump ending the block,
    // and an arm whose one effect is a static void call on another field of the receiver, rejoining the other
    // successor. No guard at all is a plain reset; a guard that reads the receiver in any other shape is refused.
    private static BlankingTail MatchBlankingTail(ISILControlFlowGraph graph, Block head, int zeroIndex,
        LocalVariable receiver, FieldAnalysisContext countField, List<Instruction> removed)
    {
        BlankingTail Refuse(string reason)
        {
            if (Probe) Logger.InfoNewline($"reject tail-{reason} @{_probeMethod}#{head.ID}" +
                (ProbeBodies ? "\n      " + string.Join("\n      ", head.Instructions.Where(instruction => instruction.OpCode != OpCode.Nop)) : ""),
                "ResetRefold");
            return new BlankingTail(null, null, null, true);
        }

        var resume = NextEffectful(head, zeroIndex);

        if (resume < 0)
        {
            var join = head.Successors is [var only] ? only : null;
            var arriving = join?.Predecessors is { Count: 1 } ? SoleEffectful(join) : null;
            return arriving is not null && arriving.ReadsCollectionState(receiver) ? Refuse("past-block") : default;
        }

        var test = head.Instructions[resume];
        if (!IsCountTest(graph, test, receiver, countField))
            return test.ReadsCollectionState(receiver)
                ? Refuse("unguarded")
                : default;

        var branch = NextEffectful(head, resume);
        if (branch < 0 || branch != LastEffectful(head))
            return Refuse("branch-not-last");

        var conditional = head.Instructions[branch];
        if (conditional.OpCode != OpCode.ConditionalJump || conditional.Operands.Count < 2
            || conditional.Operands[1] != test.Destination || head.Successors.Count != 2)
            return Refuse("branch");

        foreach (var arm in head.Successors)
        {
            if (head.Successors.FirstOrDefault(successor => successor != arm) is not { } join
                || arm == graph.EntryBlock || arm == graph.ExitBlock || arm == head
                || arm.Predecessors.Count != 1 || arm.Predecessors[0] != head
                || arm.Successors.Count != 1 || !arm.Rejoins(graph, join))
                continue;

            if (SoleEffectful(arm) is not { OpCode: OpCode.CallVoid, Operands.Count: >= 2 } call
                || call.Operands[0] is not MethodAnalysisContext { IsStatic: true } method
                || call.Operands[1] is not FieldReference { Parent: null } wrapper
                || wrapper.Local != receiver || SameField(wrapper.Field, countField)
                || test.Destination is not LocalVariable condition
                || ReadsOutside(graph, condition, [head, arm], [test, conditional])) continue;
            var collapsed = new List<Instruction> { test, conditional };
            collapsed.AddRange(removed);
            collapsed.AddRange(arm.Instructions);
            if (!SameProtection(graph, collapsed)) return Refuse("eh");

            removed.Add(test);
            removed.Add(conditional);
            return new BlankingTail(method, arm, join, false);
        }

        // No successor has the shape of the blanking arm.
        return Refuse("arm");
    }

    private static bool SameProtection(ISILControlFlowGraph graph, List<Instruction> collapsed)
    {
        foreach (var (handler, _) in graph.ExceptionalEntries)
        {
            bool? protection = null;
            foreach (var instruction in collapsed)
            {
                if (instruction.Address == 0) continue;
                var inside = instruction.Address >= handler.ProtectedStart && instruction.Address < handler.ProtectedEnd;
                if (protection is { } expected && expected != inside) return false;
                protection = inside;
            }
        }

        return true;
    }

    /// <summary>A comparison of the receiver's count field, read directly or through a copy, against zero.</summary>
    private static bool IsCountTest(ISILControlFlowGraph graph, Instruction instruction, LocalVariable receiver, FieldAnalysisContext countField) =>
        instruction is { OpCode: >= OpCode.CheckLess and <= OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual, Operands.Count: 3 }
            && instruction.Destination is LocalVariable
            && (IsCountRead(graph, instruction.Operands[1], receiver, countField) && IsZero(instruction.Operands[2])
                || IsCountRead(graph, instruction.Operands[2], receiver, countField) && IsZero(instruction.Operands[1]));

    private static bool IsCountRead(ISILControlFlowGraph graph, object operand, LocalVariable receiver, FieldAnalysisContext countField)
    {
        if (operand is LocalVariable local)
            return SoleDefinition(graph, local) is { OpCode: OpCode.Move, Operands.Count: 2 } move
                && IsCountRead(graph, move.Operands[1], receiver, countField);

        return operand is FieldReference { Parent: null } field && field.Local == receiver && SameField(field.Field, countField);
    }

    /// <summary>
    /// The only instruction in the graph that writes <paramref name="local"/>, or null when there is none or more
    /// than one.
    /// </summary>
    private static Instruction? SoleDefinition(ISILControlFlowGraph graph, LocalVariable local)
    {
        Instruction? found = null;
        foreach (var instruction in graph.Instructions)
            if (instruction.Destination is LocalVariable destination && destination == local)
            {
                if (found is not null) return null;
                found = instruction;
            }

        return found;
    }

    private static bool ReadsCollectionState(this Instruction instruction, LocalVariable receiver) =>
        instruction.Operands.Any(operand => operand is FieldReference { Parent: null } field && field.Local == receiver);

    private static void Fold(ISILControlFlowGraph graph, Site site, MethodAnalysisContext foldTarget)
    {
        var first = site.Removed[0];

        var write = new Instruction(first.Index, OpCode.CallVoid, foldTarget, site.Receiver) { Address = first.Address };
        var at = site.Head.Instructions.IndexOf(first);

        foreach (var instruction in site.Removed)
            site.Head.Instructions.Remove(instruction);

        site.Head.Instructions.Insert(Math.Clamp(at, 0, site.Head.Instructions.Count), write);

        // With a guarded blanking call, the arm goes and the head continues at the join.
        if (site.Arm is null || site.Join is null)
            return;

        site.Head.Successors.Clear();
        site.Head.Successors.Add(site.Join);

        site.Join.Predecessors.Remove(site.Arm);
        if (!site.Join.Predecessors.Contains(site.Head))
            site.Join.Predecessors.Add(site.Head);

        site.Arm.Predecessors.Clear();
        foreach (var successor in site.Arm.Successors)
            successor.Predecessors.Remove(site.Arm);
        site.Arm.Successors.Clear();
        graph.Blocks.Remove(site.Arm);

        // A join that the head alone now reaches is merged into the head; otherwise the head jumps to it.
        if (site.Join.Predecessors.Count == 1 && site.Join != graph.ExitBlock)
        {
            foreach (var instruction in site.Join.Instructions)
                site.Head.Instructions.Add(instruction);

            site.Head.Successors.Clear();
            foreach (var continuation in site.Join.Successors)
            {
                site.Head.Successors.Add(continuation);
                continuation.Predecessors.Remove(site.Join);
                if (!continuation.Predecessors.Contains(site.Head))
                    continuation.Predecessors.Add(site.Head);
            }

            site.Join.Predecessors.Clear();
            site.Join.Successors.Clear();
            graph.Blocks.Remove(site.Join);
        }
        else
            site.Head.Instructions.Add(new Instruction(first.Index, OpCode.Jump, site.Join) { Address = first.Address });

        site.Head.CalculateBlockType();
    }

    /// <summary>
    /// The collection's fold target, closed over its generic arguments. When the site has a blanking call, it must
    /// be the same call the target's own reset makes.
    /// </summary>
    private static MethodAnalysisContext? ResolveFoldTarget(TypeAnalysisContext collection,
        MethodAnalysisContext? siteTail)
    {
        if (collection is null) return null;

        var generic = collection as GenericInstanceTypeAnalysisContext;
        var owner = generic is not null ? generic.GenericType : collection;
        if (!FoldTargets.TryGetValue(owner, out var resolved))
        {
            // Derivation analyzes the type's methods; the lock keeps it to one thread at a time.
            lock (ForeignBodyProbe.Gate)
                if (!FoldTargets.TryGetValue(owner, out resolved))
                    FoldTargets[owner] = resolved = DeriveFoldTarget(owner);
        }

        if (resolved is null) return null;

        // The site's blanking call must be the one the target's own reset makes.
        if (siteTail is not null && (!FoldTails.TryGetValue(owner, out var tail) || tail is null || Definition(siteTail) != Definition(tail)))
            return null;

        return generic is not null
            ? new ConcreteGenericMethodAnalysisContext(resolved, generic.GenericArguments, [])
            : resolved;
    }

    private static MethodAnalysisContext? DeriveFoldTarget(TypeAnalysisContext collection)
    {
        MethodAnalysisContext? found = null;
        MethodAnalysisContext? foundTail = null;
        foreach (var candidate in collection.Methods)
        {
            if (candidate.IsStatic || candidate.IsAbstract || !candidate.IsVoid()
                || candidate.GenericParameters.Count > 0 || candidate.Parameters.Count > 0
                || !candidate.IsCallableFromOutside()
                || !ForeignBodyProbe.OwnsBody(candidate)) continue;

            if (ResetIn(candidate) is not { } reset) continue;
            if (found is not null)
            {
                FoldTails[collection] = null;
                return null;
            }

            found = candidate;
            foundTail = reset.Tail;
        }

        FoldTails[collection] = foundTail;
        if (Probe) Logger.InfoNewline($"fold-target {collection.FullName} -> {found?.FullName ?? "(none)"} tail {foundTail?.Name ?? "(none)"}", "ResetRefold");
        return found;
    }

    /// <summary>
    /// Analyzes the candidate's body and returns the blanking call of its reset site, or null when the body has no
    /// such site, has exception handlers, or fails to analyze. Analysis data that was not there before is released.
    /// </summary>
    private static DerivedReset? ResetIn(MethodAnalysisContext candidate)
    {
        var wasAnalyzed = candidate.ConvertedIsil is not null;
        _recovering = true;
        try
        {
            if (candidate.RawBytes.Length == 0) return null;
            candidate.Analyze();
            if (candidate.ControlFlowGraph is not { ExceptionalEntries.Count: 0 } graph) return null;
            foreach (var head in graph.Blocks)
                if (TryMatch(graph, head, strict: false) is { } site)
                    return new DerivedReset(site.Tail!);
            if (ProbeBodies)
                Logger.InfoNewline("    body " + candidate.FullName + ":\n      "
                    + string.Join("\n      ", graph.Blocks.SelectMany(b => b.Instructions).Where(i => i.OpCode != OpCode.Nop)), "ResetRefold");
            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            _recovering = false;
            if (!wasAnalyzed) candidate.ReleaseAnalysisData();
        }
    }

    private static MethodAnalysisContext Definition(MethodAnalysisContext method) => method is ConcreteGenericMethodAnalysisContext concrete
        ? concrete.BaseMethodContext
        : method;

    private static bool IsVoid(this MethodAnalysisContext method) =>
        method.ReturnType is { Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID };

    // Family, family-or-assembly and public methods.
    private static bool IsCallableFromOutside(this MethodAnalysisContext method) =>
        (method.Attributes & MethodAttributes.MemberAccessMask) is MethodAttributes.Family or MethodAttributes.FamORAssem or MethodAttributes.Public;

    private static int NextEffectful(Block block, int after)
    {
        for (var index = after + 1; index < block.Instructions.Count; index++)
            if (block.Instructions[index].OpCode != OpCode.Nop)
                return index;
        return -1;
    }

    private static int LastEffectful(Block block)
    {
        for (var index = block.Instructions.Count - 1; index >= 0; index--)
            if (block.Instructions[index].OpCode != OpCode.Nop)
                return index;
        return -1;
    }

    /// The block's one instruction other than nops, jumps and a return following it.
    private static Instruction? SoleEffectful(Block block)
    {
        Instruction? found = null;
        foreach (var instruction in block.Instructions)
            if (instruction.OpCode is not (OpCode.Nop or OpCode.Jump)
                && (instruction.OpCode != OpCode.Return || found is null))
            {
                if (found is not null) return null;
                found = instruction;
            }

        return found;
    }

    private static bool Rejoins(this Block arm, ISILControlFlowGraph graph, Block join) =>
        arm.Successors[0] == join
        || (arm.Successors[0] == graph.ExitBlock && SharedReturn(arm, join));

    /// <summary>Whether both blocks end in returns of the same values.</summary>
    private static bool SharedReturn(Block arm, Block join)
    {
        var armLast = LastEffectful(arm);
        var joinLast = LastEffectful(join);
        if (armLast < 0 || joinLast < 0) return false;

        var left = arm.Instructions[armLast];
        var right = join.Instructions[joinLast];
        return left.OpCode == OpCode.Return && right.OpCode == OpCode.Return
            && left.Operands.Count == right.Operands.Count
            && !left.Operands.Where((operand, index) => !SameValue(operand, right.Operands[index])).Any();
    }

    private static bool SameValue(object? a, object? b) =>
        a == b || (a is int or uint or long or ulong or float or double or bool or string && a.Equals(b));

    /// <summary>
    /// Whether both fields are the same definition, looking through concrete generic instantiations.
    /// </summary>
    private static bool SameField(FieldAnalysisContext a, FieldAnalysisContext b)
        => Underlying(a) == Underlying(b);

    private static FieldAnalysisContext Underlying(FieldAnalysisContext field)
        => field is ConcreteGenericFieldAnalysisContext concrete ? Underlying(concrete.BaseFieldContext) : field;

    /// <summary>
    /// Whether <paramref name="local"/> is referenced outside the given blocks by an instruction not in
    /// <paramref name="removed"/>.
    /// </summary>
    private static bool ReadsOutside(ISILControlFlowGraph graph, LocalVariable local, List<Block> inside, List<Instruction> removed)
    {
        foreach (var block in graph.Blocks)
            if (!inside.Contains(block))
                foreach (var instruction in block.Instructions)
                    if (!removed.Contains(instruction))
                        foreach (var operand in instruction.Operands)
                            if (References(operand, local))
                                return true;

        return false;
    }

    private static bool References(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable other => other == local,
        FieldReference field => field.Local == local,
        MemoryOperand memory => References(memory.Base, local) || References(memory.Index, local),
        AddressOfOperand address => References(address.Value, local),
        _ => false
    };

    private static bool IsOne(object operand) => operand switch
    {
        int value => value == 1,
        long value => value == 1,
        uint value => value == 1U,
        ulong value => value == 1UL,
        _ => false
    };

    private static bool IsZero(object operand) => operand switch
    {
        int value => value == 0,
        long value => value == 0,
        uint value => value == 0U,
        ulong value => value == 0UL,
        _ => false
    };
}
