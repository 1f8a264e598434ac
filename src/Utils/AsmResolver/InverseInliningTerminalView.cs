/*
 * Flips conditional guards whose forward target is an arm that runs straight into a throw, so that
 * the arm follows the guard as fall-through, and does this in both a caller body and a callee body
 * before a predicate judges the rewritten caller. View snapshots a body, rewrites it in Apply, and
 * then either puts everything back in Restore or, in RestoreOutside, returns the arms to their old
 * places. TryRecover applies both views, calls the predicate, then RestoreOutside. The callee is
 * always restored, and the caller is restored too unless every step succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static class InverseInliningTerminalView
{
    /// <summary>
    /// start is an index into the caller's rows with nops skipped, and match receives the guard's
    /// index in the same nop-free list after the rewrite.
    /// </summary>
    internal static bool TryRecover(CilMethodBody caller, MethodDefinition callee, int start, Func<int, bool> match)
    {
        var original = caller.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
        if (start < 0 || start >= original.Length || callee.CilMethodBody is not { } target)
            return false;
        var guard = original[start];
        var inside = new View(target);
        var outside = new View(caller);
        var committed = false;
        try
        {
            // The non-short-circuit | makes both views apply even when the first one finds a move;
            // the result is false only when neither body changed.
            if (!(inside.Apply() | outside.Apply()))
                return false;
            // The guard is found again by identity because moved arms shift positions. For
            // example, if an earlier guard at 1 pulls a three-row arm in after itself, a guard
            // that was at 5 lands at 8.
            var matchedPosition = Array.IndexOf(caller.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray(), guard);
            // RestoreOutside runs only after the predicate accepts, so a rejection leaves the
            // finally block to undo the whole caller.
            committed = matchedPosition >= 0 && match(matchedPosition) && outside.RestoreOutside();
            return committed;
        }
        finally
        {
            // The callee's rewrite lives only for the duration of the match call.
            inside.Restore();
            if (!committed)
                outside.Restore();
        }
    }

    /// <summary>The mutation plan for one flipped body.</summary>
    private sealed class View
    {
        private readonly CilMethodBody body;
        private readonly CilInstruction[] original;
        /// <summary>
        /// Apply mutates guard rows in place, so restoring the list alone would not undo the flips.
        /// </summary>
        private readonly (CilInstruction Row, CilOpCode Code, object? Operand)[] states;
        private readonly CilLocalVariable[] locals;
        /// <summary>
        /// Holds one entry per flipped guard, in scan order, together with the arm rows placed
        /// after that guard.
        /// </summary>
        private readonly List<(CilInstruction Guard, CilInstruction[] Source)> moves = new();

        public View(CilMethodBody body)
        {
            this.body = body;
            original = body.Instructions.ToArray();
            states = body.Instructions.Select(row => (row, row.OpCode, row.Operand)).ToArray();
            locals = body.LocalVariables.ToArray();
        }

        internal bool Apply()
        {
            // A prefix must directly precede its instruction, and handler ranges are bound to
            // rows, so moving rows in such bodies is refused.
            if (body.ExceptionHandlers.Count != 0 || original.Any(row => row.OpCode.OpCodeType == CilOpCodeType.Prefix))
                return false;
            var index = original.Select((row, i) => (row, i)).ToDictionary(p => p.row, p => p.i, InlineThrowOrigin.Identity);
            // Maps each branch target to the rows that jump to it. Any label without a concrete
            // instruction aborts the body, because the counts below would then be incomplete.
            var referrerIndex = new Dictionary<CilInstruction, List<CilInstruction>>(InlineThrowOrigin.Identity);
            foreach (var row in original)
                foreach (var label in TerminalArmSpelling.Labels(row))
                {
                    if (label is not CilInstructionLabel { Instruction: { } target })
                        return false;
                    if (!referrerIndex.TryGetValue(target, out var referrers))
                        referrerIndex[target] = referrers = new();
                    referrers.Add(row);
                }

            // `next` is the first row at or after each index whose flow does not fall through;
            // `targets` counts the branch targets that come before each index.
            var next = new int[original.Length + 1];
            next[original.Length] = original.Length;
            var targets = new int[original.Length + 1];
            // Scanning backwards lets each row reuse its successor's value. For flows Next, Call,
            // ConditionalBranch, Return the result is 2, 2, 2, 3.
            for (var i = original.Length - 1; i >= 0; i--)
                next[i] = original[i].OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Next ? next[i + 1] : i;
            // targets[b+1] minus targets[a] counts the target rows within a..b inclusive.
            for (var i = 0; i < original.Length; i++)
                targets[i + 1] = targets[i] + (referrerIndex.ContainsKey(original[i]) ? 1 : 0);

            var deadArms = new HashSet<CilInstruction>(InlineThrowOrigin.Identity);
            var restoredGuards = new Dictionary<CilInstruction, CilInstruction[]>(InlineThrowOrigin.Identity);
            for (var guardIndex = 0; guardIndex < original.Length; guardIndex++)
            {
                var guard = original[guardIndex];
                if (guard.OpCode.FlowControl != CilFlowControl.ConditionalBranch
                    || guard.Operand is not CilInstructionLabel { Instruction: { } armStart }
                    || !index.TryGetValue(armStart, out var armStartIndex) || armStartIndex <= guardIndex + 1)
                    continue;

                // From its first row, the arm must reach a throw without any branch or return in
                // between.
                var joinIndex = next[armStartIndex];
                if (joinIndex == original.Length || original[joinIndex].OpCode.Code != CilCode.Throw)
                    continue;
                // The row before the arm must not fall through into it.
                if (original[armStartIndex - 1].OpCode.FlowControl is not (CilFlowControl.Return or CilFlowControl.Throw or CilFlowControl.Branch))
                    continue;
                // Only the guard may jump to the arm, and no row inside the arm may be a target,
                // so moving the arm leaves no jump pointing at a shifted spot.
                if (referrerIndex[armStart].Count != 1 || targets[joinIndex + 1] - targets[armStartIndex] != 1)
                    continue;
                // If the fall-through side also hits a throw before the arm, both paths throw and
                // the guard is skipped.
                if (next[guardIndex + 1] < armStartIndex && original[next[guardIndex + 1]].OpCode.Code == CilCode.Throw)
                    continue;
                // If either the condition or the complementary opcode is unavailable, the guard
                // stays as it is.
                if (!TerminalArmSpelling.Condition(body, guardIndex, guard.GetStackPopCount(body), out var condition)
                    || !TerminalReturnGuardSpelling.TryComplement(body, condition, guard.OpCode.Code, out var opposite))
                    continue;

                // The arm runs from its first row to the throw inclusive, and an arm already
                // claimed by another guard is never moved twice.
                var source = original[armStartIndex..(joinIndex + 1)];
                if (source.Any(deadArms.Contains))
                    continue;
                foreach (var row in source)
                    deadArms.Add(row);
                guard.OpCode = opposite;
                // The flipped guard now jumps to what used to be its fall-through.
                guard.Operand = original[guardIndex + 1].CreateLabel();
                restoredGuards.Add(guard, source);
                moves.Add((guard, source));
            }

            if (moves.Count != 0)
            {
                // Rebuilds the list so that each arm is reinserted right after its guard. For
                // example, guard 2, rows 3 to 9 and arm 10 to 12 become 2, 10 to 12, 3 to 9, then
                // 13 onward.
                body.Instructions.Clear();
                foreach (var row in original)
                    if (!deadArms.Contains(row))
                    {
                        body.Instructions.Add(row);
                        if (restoredGuards.TryGetValue(row, out var source))
                            foreach (var add in source) body.Instructions.Add(add);
                    }
            }
            return moves.Count != 0;
        }

        internal bool RestoreOutside()
        {
            var retained = body.Instructions.ToHashSet(InlineThrowOrigin.Identity);
            var moved = moves.SelectMany(m => m.Source).ToHashSet(InlineThrowOrigin.Identity);
            // A guard and its arm must survive together or vanish together; any partial survival
            // fails the whole restore.
            foreach (var (guard, source) in moves)
                if (source.Any(retained.Contains) != source.All(retained.Contains) || retained.Contains(guard) != source.All(retained.Contains))
                    return false;
            // Later moves are undone first. Each surviving guard gets its old opcode and target
            // back, and its arm is reinserted before the first later original row that is present
            // and not in a still-moved arm, or at the end.
            foreach (var (guard, source) in moves.AsEnumerable().Reverse())
            {
                if (!retained.Contains(guard))
                    continue;
                var state = states.Single(s => s.Row == guard);
                guard.OpCode = state.Code;
                guard.Operand = state.Operand;
                foreach (var row in source)
                    body.Instructions.Remove(row);
                moved.ExceptWith(source);
                var anchor = Array.IndexOf(original, source[^1]) + 1;
                while (anchor < original.Length && (!body.Instructions.Contains(original[anchor]) || moved.Contains(original[anchor])))
                    anchor++;
                var at = anchor == original.Length ? body.Instructions.Count : body.Instructions.IndexOf(original[anchor]);
                foreach (var add in source)
                    body.Instructions.Insert(at++, add);
            }
            return true;
        }

        internal void Restore()
        {
            // Rows are rewound before the lists, so every guard regains its snapshot opcode and
            // operand.
            foreach (var (row, opCode, operand) in states)
            {
                row.OpCode = opCode;
                row.Operand = operand;
            }
            body.Instructions.Clear();
            foreach (var row in original) body.Instructions.Add(row);
            body.LocalVariables.Clear();
            foreach (var variable in locals) body.LocalVariables.Add(variable);
        }
    }
}
