/*
 * Drops the null arm of a two-way branch when one arm stores zero or null into a slot and the
 * other stores the tested local into that same slot, so only the store of the local is left. Run
 * calls TryFold on each block still in the graph and tidies the graph once at the end. TryFold
 * matches the guard's conditional jump and its equality test against zero, then walks each arm to
 * its single effect. The static counter totals folds across every call to Run, and Report logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
///     Drops null-guarded stores that change nothing. Code of the form
///     <c>if (x == null) { slot = null; } else { slot = x; }</c> is the same as the bare store
///     <c>slot = x</c>. The null arm is therefore unlinked from the guard.
/// </summary>
public static class NullGuardedStoreFolding
{
    /// <summary>
    /// Shared by all graphs and threads, so it is only touched through Interlocked and Volatile;
    /// nothing here resets it.
    /// </summary>
    private static int _folded;

    public static void Report() =>
        Logger.InfoNewline(
            $"Null-guarded store folding: {Volatile.Read(ref _folded)} arms dropped",
            "NullGuardedStores"
            );

    public static bool Run(ISILControlFlowGraph graph)
    {
        if (graph == null)
            return false;

        var changed = false;
        // Iterates over a copy of the block list, and the Contains check skips any block that is
        // no longer in the graph.
        foreach (var candidate in graph.Blocks.ToList())
            if (graph.Blocks.Contains(candidate) && TryFold(candidate))
            {
                Interlocked.Increment(ref _folded);
                changed = true;
            }

        if (changed)
        {
            // The unlinked null arm has lost its edge from the guard, and the jump may now be a
            // Nop, so these passes remove what the folds left behind.
            graph.RemoveUnreachableBlocks();
            graph.RemoveNops();
            graph.RemoveEmptyBlocks();
        }

        return changed;
    }

    private static bool TryFold(Block guard)
    {
        // The guard must end in a conditional jump whose operands are its target block and a
        // condition local; other is the remaining successor.
        if (guard is not { Successors.Count: 2 }
            || guard.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump } jump
            || jump.Operands is not { Count: 2 } operands
            || operands[0] is not Block taken
            || operands[1] is not LocalVariable condition
            || guard.Successors.FirstOrDefault(successor => successor != taken) is not Block other)
            return false;

        // The condition must be written exactly once in the guard, by an equality or inequality
        // test.
        if (SoleDefinitionIn(guard, condition) is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } test
            || test.Operands is not { Count: >= 3 })
            return false;

        // Whichever operand is zero, the other one must be a local. For example, CheckEqual c, x,
        // 0 gives x. If both operands are zero, the pick is not a local and the match fails.
        if ((IsZero(test.Operands[2]) ? test.Operands[1] : IsZero(test.Operands[1]) ? test.Operands[2] : null) is not LocalVariable scrutinee)
            return false;

        // With CheckEqual the jump is taken when the scrutinee is zero, so the taken arm is the
        // null arm; CheckNotEqual reverses this.
        var nullArm = test.OpCode == OpCode.CheckEqual ? taken : other;
        var keepArm = ReferenceEquals(nullArm, taken) ? other : taken;

        // Both arms must reach distinct effect blocks, neither of them the guard, and each effect
        // block must have one successor, a shared merge block other than those three.
        if (WalkThrough(nullArm, guard) is not { } spin || WalkThrough(keepArm, guard) is not { } done || ReferenceEquals(spin, done)
            || ReferenceEquals(spin, guard) || ReferenceEquals(done, guard)
            || spin.Successors is not { Count: 1 } nullMerges || done.Successors is not { Count: 1 } keepMerges
            || !ReferenceEquals(nullMerges[0], keepMerges[0])
            || ReferenceEquals(nullMerges[0], spin) || ReferenceEquals(nullMerges[0], done) || ReferenceEquals(nullMerges[0], guard))
            return false;

        // The null arm must be Move slot, 0 (or null), and the keep arm must be Move slot,
        // scrutinee, on the same slot.
        if (SoleEffectIn(spin) is not { OpCode: OpCode.Move } nullOp || nullOp.Operands is not { Count: 2 } nullMove
            || !IsZero(nullMove[1]) || SoleEffectIn(done) is not { OpCode: OpCode.Move } keepOp || keepOp.Operands is not { Count: 2 } keepMove
            || !Equals(keepMove[1], scrutinee) || !SameSlot(nullMove[0], keepMove[0]))
            return false;

        // If the jump went to the null arm, it becomes a Nop so control falls through to the keep
        // arm. Otherwise it becomes an unconditional jump to the keep arm.
        if (jump.Operands is [ Block conditionTarget, .. ] && ReferenceEquals(conditionTarget, nullArm))
        {
            jump.OpCode = OpCode.Nop;
            jump.Operands = [ ];
        }
        else
        {
            jump.OpCode = OpCode.Jump;
            jump.Operands = [ keepArm ];
        }

        // Both directions of the edge are removed; the guard's type is then recomputed for its
        // single successor.
        guard.Successors.Remove(nullArm);
        nullArm.Predecessors.Remove(guard);
        guard.CalculateBlockType();
        return true;
    }

    /// <summary>
    /// Follows at most four hops through blocks holding only Nop or Jump. Each block must have one
    /// predecessor and must not be the guard, or the result is null.
    /// </summary>
    private static Block? WalkThrough(Block start, Block guard)
    {
        var at = start;
        for (var hop = 0; hop < 4; hop++)
        {
            if (ReferenceEquals(at, guard) || at.Predecessors.Count != 1)
                return null;

            if (at.Instructions.Any(i => i.OpCode is not (OpCode.Nop or OpCode.Jump)))
                return at;

            if (at.Successors is not { Count: 1 } hops)
                return null;

            at = hops[0];
        }

        return null;
    }

    /// <summary>
    /// Null when the block has no instruction other than Nop or Jump, or has more than one.
    /// </summary>
    private static Instruction? SoleEffectIn(Block block)
    {
        Instruction? effect = null;
        foreach (var instruction in block.Instructions)
            if (instruction.OpCode is not (OpCode.Nop or OpCode.Jump))
            {
                if (effect != null)
                    return null;
                effect = instruction;
            }

        return effect;
    }

    /// <summary>
    /// Returns the single non-jump instruction whose first operand is the local, or null if there
    /// is none or there are several.
    /// </summary>
    private static Instruction? SoleDefinitionIn(Block block, LocalVariable local)
    {
        Instruction? definition = null;
        foreach (var instruction in block.Instructions)
            if (instruction.OpCode is not (OpCode.Jump or OpCode.ConditionalJump) && instruction.Operands.Count > 0 && Equals(instruction.Operands[0], local))
            {
                if (definition != null)
                    return null;
                definition = instruction;
            }

        return definition;
    }

    /// Fields compare by identity, ISIL field references by their path.
    private static bool SameSlot(object? left, object? right) => left switch
    {
        FieldAnalysisContext leftField when right is FieldAnalysisContext rightField => ReferenceEquals(leftField, rightField),
        ISIL.FieldReference leftSlot when right is ISIL.FieldReference rightSlot => SameFieldPath(leftSlot, rightSlot),
        _ => false,
    };

    /// <summary>
    /// Paths match when the fields are identical at every level and both end at the same non-null
    /// local.
    /// </summary>
    private static bool SameFieldPath(ISIL.FieldReference left, ISIL.FieldReference right) =>
        ReferenceEquals(left.Field, right.Field) && (left.Parent != null
                                                         ? right.Parent != null && SameFieldPath(left.Parent, right.Parent)
                                                         : right.Parent == null && left.Local != null && Equals(left.Local, right.Local));

    /// <summary>
    /// Only zero of these four integer types, or a null operand, counts as zero. A zero of any
    /// other type does not.
    /// </summary>
    private static bool IsZero(object? operand) => operand switch
    {
        int intValue => intValue == 0,
        long longValue => longValue == 0,
        uint uintValue => uintValue == 0,
        ulong ulongValue => ulongValue == 0,
        null => true,
        _ => false,
    };
}
