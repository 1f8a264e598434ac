/*
 * Rewrites at most one duplicated method tail per Run call, editing the instruction list in place.
 * FindCandidates lazily yields a Tail for each forward conditional branch whose target arm runs
 * straight to a ret and whose fall-through arm ends with an exact copy of that whole arm. Run
 * applies Share to the first Tail that IsBaseCall accepts. Share turns the copy into a br to the
 * target and pads the rest with nops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds a conditional branch whose fall-through arm ends with an inlined copy of the instructions that close the
/// branch target's arm (up to its `ret`), and rewrites that copy into a branch to the shared tail.
///
/// Only a three-instruction tail is converted: `ldarg.0`, a direct call to the base type's method of the same name,
/// and the closing `ret`.
/// </summary>
internal static class SharedCallTailSpelling
{
    public static void Run(CilMethodBody body)
    {
        foreach (var candidate in FindCandidates(body))
        {
            if (candidate.IsBaseCall())
            {
                candidate.Share();
                // Returning right after the edit also ends the lazy candidate enumeration, whose
                // indices were computed before the body changed.
                return;
            }
        }
    }

    internal static IEnumerable<Tail> FindCandidates(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count is not 0)
            yield break;

        var rows = body.Instructions;
        var targets = new HashSet<CilInstruction>(Identity.Instance);
        foreach (var row in rows)
        {
            foreach (var label in row.Operand switch
            {
                ICilLabel single => [single],
                IList<ICilLabel> many => many,
                _ => Array.Empty<ICilLabel>()
            })
            {
                // A label that is not an instruction label, or that points outside this body, ends
                // the whole enumeration rather than skipping one branch.
                if (label is not CilInstructionLabel { Instruction: { } target } || IndexOf(body, target) < 0)
                    yield break;
                targets.Add(target);
            }
        }

        for (var split = 0; split < rows.Count; split++)
        {
            if (rows[split].OpCode.FlowControl is not CilFlowControl.ConditionalBranch || rows[split].Operand is not CilInstructionLabel { Instruction: { } start })
                continue;

            var entry = IndexOf(body, start);
            if (entry <= split)
                continue;

            var end = entry;
            while (end < rows.Count && !EndsArm(rows[end]))
                end++;

            if (end >= rows.Count || rows[end].OpCode.Code is not CilCode.Ret)
                continue;
            // Rows split+1 through entry-2 must not branch, return or throw; entry-1 is excluded
            // because it is the ret closing the copy.
            if (rows.Skip(split + 1).Take(entry - split - 2).Any(EndsArm))
                continue;
            // Apart from the target itself, nothing from split+1 through end may be jumped to, so
            // the rows later turned into nops are never entered from elsewhere.
            if (Enumerable.Range(split + 1, end - split).Any(i => i != entry && targets.Contains(rows[i])))
                continue;

            // Matches backwards from the row before the target and from the arm's ret. Example:
            // with split 4, rows 5..9 hold ldloc.0, stloc.1, ldarg.0, call, ret, and rows 10..12
            // hold ldarg.0, call, ret. Three pairs match, leaving before at 6, after at 9 and
            // count at 3.
            var before = entry - 1;
            var after = end;
            var count = 0;
            while (before > split && after >= entry && rows[before].OpCode == rows[after].OpCode && SameOperand(rows[before].Operand, rows[after].Operand))
            {
                before--;
                after--;
                count++;
            }
            // The copy must cover the whole target arm, and at least one distinct row must remain
            // after the branch.
            if (before <= split || after + 1 != entry)
                continue;
            if (!rows.Skip(before + 1).Take(count).Any(r => r.OpCode.Code is CilCode.Call or CilCode.Callvirt))
                continue;
            if (!rows[before + 1].IsLdarg() && !rows[before + 1].IsLdloc())
                continue;
            // Both the prefix and the target arm must be stack-neutral, so the new br reaches the
            // target with the stack height the arm already expects.
            if (!Balanced(body, split + 1, before + 1) || !Balanced(body, entry, end + 1))
                continue;

            yield return new Tail(body, before + 1, entry, count);
        }
    }

    private static bool EndsArm(CilInstruction row) => row.OpCode.FlowControl is
        CilFlowControl.Branch or CilFlowControl.ConditionalBranch or CilFlowControl.Return or CilFlowControl.Throw;

    private static int IndexOf(CilMethodBody body, CilInstruction target)
    {
        for (var i = 0; i < body.Instructions.Count; i++)
            if (ReferenceEquals(body.Instructions[i], target))
                return i;
        return -1;
    }

    /// <summary>
    /// Checks that the range never pops more values than it has pushed itself and leaves the stack height where it
    /// started.
    /// </summary>
    private static bool Balanced(CilMethodBody body, int start, int end)
    {
        var height = 0;
        for (var i = start; i < end; i++)
        {
            var pops = body.Instructions[i].GetStackPopCount(body);
            var pushes = body.Instructions[i].GetStackPushCount();
            if (pops > height)
                return false;
            height += pushes - pops;
        }
        return height == 0;
    }

    /// <summary>
    /// Boxed numbers need value comparison because separate boxes are never the same reference.
    /// Floats and doubles compare bit patterns, so an identical NaN matches and 0.0 differs from
    /// -0.0. Method and field references match only when they are the same object.
    /// </summary>
    private static bool SameOperand(object? left, object? right) => ReferenceEquals(left, right) || (left, right) switch
    {
        (float value, float other) => BitConverter.SingleToInt32Bits(value) == BitConverter.SingleToInt32Bits(other),
        (double value, double other) => BitConverter.DoubleToInt64Bits(value) == BitConverter.DoubleToInt64Bits(other),
        (int value, int other) => value == other,
        (long value, long other) => value == other,
        (sbyte value, sbyte other) => value == other,
        (string value, string other) => value == other,
        _ => false
    };

    internal sealed record Tail(CilMethodBody Body, int First, int Entry, int Count)
    {
        public bool IsBaseCall()
        {
            var rows = Body.Instructions;
            if (Count != 3)
                return false;

            var method = Body.Owner;
            if (method?.IsStatic is not false)
                return false;

            var baseType = method.DeclaringType?.BaseType;
            if (baseType is null || !rows[First].IsLdarg() || rows[First].GetParameter(method.Parameters) != method.Parameters.ThisParameter)
                return false;
            // Only a non-virtual call qualifies, matched against the base type by full type name
            // and by method name alone.
            return rows[First + 1].OpCode.Code is CilCode.Call && rows[First + 1].Operand is IMethodDescriptor
            {
                DeclaringType.FullName: var declaring, Name: var name
            } && declaring == baseType.FullName && name == method.Name;
        }

        public void Share()
        {
            var rows = Body.Instructions;
            // The first copied row is reused as the branch, and the others become operand-free
            // nops, so the list length and every stored index stay the same.
            rows[First].OpCode = CilOpCodes.Br;
            rows[First].Operand = new CilInstructionLabel(rows[Entry]);
            for (var i = First + 1; i < Entry; i++)
            {
                rows[i].OpCode = CilOpCodes.Nop;
                rows[i].Operand = null;
            }
            rows.ExpandMacros();
        }
    }

    /// <summary>
    /// Treats instructions as equal only when they are the same object, hashing by identity.
    /// </summary>
    private sealed class Identity : IEqualityComparer<CilInstruction>
    {
        public static readonly Identity Instance = new();

        public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);

        public int GetHashCode(CilInstruction obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
