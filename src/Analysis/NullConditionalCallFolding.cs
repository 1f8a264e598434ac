/*
 * Folds a null test on a receiver read, when that read is repeated to feed one void instance call,
 * into a form that reads the receiver once and keeps a copy on the stack. Run walks the
 * instructions backwards and considers only brfalse instructions that the caller placed in
 * singleReadTests. RepeatedReadLength measures the read chain before the test and confirms that an
 * identical copy follows it. ReachesOneVoidCallAndMerges then tracks stack depth forward to
 * confirm that the copy is consumed as the receiver of a void call which flows on to the branch's
 * exit. Branch targets, pinned instructions and exception-region boundaries, all collected up
 * front, block any match that touches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rewrites a null test whose receiver read is repeated right after the branch and then feeds
/// a single void instance call into the shape <c>read; dup; brtrue call; pop; br exit; call: ...</c>,
/// so the receiver is read only once.
/// </summary>
public static class NullConditionalCallFolding
{
    /// <summary>
    /// Bounds how many instructions the forward scan examines between the repeated read and the
    /// call.
    /// </summary>
    private const int MaxArgumentInstructions = 48;

    public static void Run(CilMethodBody body, HashSet<CilInstruction> singleReadTests)
    {
        var list = body.Instructions;
        if (list.Count < 4 || singleReadTests.Count == 0)
            return;

        list.CalculateOffsets();
        var branchTargets = EmptyDiscardElimination.CollectBranchTargets(body);
        var pinned = EmptyDiscardElimination.CollectPinnedInstructions(body);
        var boundaries = CollectRegionBoundaries(body);
        var changed = false;

        // Iterating backwards means the removals and insertions at and after i never shift indices
        // that are still to be visited.
        for (var i = list.Count - 1; i >= 1; i--)
        {
            if (list[i].OpCode.Code is not (CilCode.Brfalse or CilCode.Brfalse_S)
                || !singleReadTests.Contains(list[i])
                || list[i].Operand is not CilInstructionLabel { Instruction: { } exit })
                continue;

            // Match only a receiver whose root read is repeated right after the test.
            var repeat = RepeatedReadLength(body, i, branchTargets, pinned, boundaries);
            if (repeat == 0)
                continue;

            // Captured before the duplicate read is removed, because it starts the argument code
            // and becomes the brtrue target.
            var done = list[i + repeat + 1];
            if (!ReachesOneVoidCallAndMerges(body, i + repeat + 1, exit, branchTargets))
                continue;

            for (var duplicate = 0; duplicate < repeat; duplicate++)
                list.RemoveAt(i + 1);

            // The test instruction itself becomes the dup, so labels already pointing at it land
            // on the start of the new sequence. The non-null copy jumps to the arguments, while
            // the null copy is popped and control goes to exit.
            list[i].OpCode = CilOpCodes.Dup;
            list[i].Operand = null;
            list.Insert(i + 1, new CilInstruction(CilOpCodes.Brtrue, new CilInstructionLabel(done)));
            list.Insert(i + 2, new CilInstruction(CilOpCodes.Pop));
            list.Insert(i + 3, new CilInstruction(CilOpCodes.Br, new CilInstructionLabel(exit)));
            changed = true;
        }

        if (changed)
            list.CalculateOffsets();
    }

    private static int RepeatedReadLength(CilMethodBody body, int index, HashSet<CilInstruction> branchTargets,
        HashSet<CilInstruction> pinned, HashSet<CilInstruction> boundaries)
    {
        var list = body.Instructions;
        // Steps back over a chain of ldfld to the root load. For example, ldarg.0; ldfld a; ldfld
        // b; brfalse at index 3 gives root 0 and length 3, so the copy must occupy indices 4 to 6.
        var root = index - 1;
        while (root > 0 && list[root].OpCode.Code == CilCode.Ldfld)
            --root;
        if (root >= index || !IsRootRead(list[root]))
            return 0;

        // The tested value's type must be known and must not be a value type. ProducedType yields
        // null for anything but a field, argument or local load.
        var first = ProducedType(body, list[index - 1]);
        if (first is null || first.IsValueType)
            return 0;

        var length = index - root;
        // Ensures an instruction exists after the copy to serve as the brtrue target.
        if (index + length + 1 >= list.Count)
            return 0;

        for (var i = 0; i < length; i++)
        {
            var left = list[root + i];
            var right = list[index + 1 + i];
            if (left.OpCode.Code != right.OpCode.Code || !Equals(left.Operand, right.Operand))
                return 0;

            // A second receiver value is a join from somewhere else, not part of this swap.
            if (branchTargets.Contains(right) || pinned.Contains(right) || boundaries.Contains(right))
                return 0;
        }

        // Neither the test nor the first instruction after the copy may be an exception-region
        // boundary.
        return boundaries.Contains(list[index]) || boundaries.Contains(list[index + length + 1])
            ? 0 : length;
    }

    private static bool ReachesOneVoidCallAndMerges(CilMethodBody body, int index,
        CilInstruction exit, HashSet<CilInstruction> branchTargets)
    {
        var list = body.Instructions;
        // The receiver is the first pending value.
        var pending = 1;
        // pending counts values pushed since the receiver copy. A call matches when it is an
        // instance call taking exactly those values. For example, a receiver plus two pushed
        // arguments gives 3, which matches an instance method with two parameters.
        for (var steps = 0; steps < MaxArgumentInstructions && index < list.Count; steps++, index++)
        {
            var instruction = list[index];
            // A jump into the argument code would arrive with a different stack, so only the first
            // instruction may be a target.
            if (steps > 0 && branchTargets.Contains(instruction))
                return false;

            if (instruction.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.ConditionalBranch
                or CilFlowControl.Return or CilFlowControl.Throw)
                return false;

            if (instruction.OpCode.Code is CilCode.Call or CilCode.Callvirt
                && instruction.Operand is IMethodDescriptor { Signature: { } signature }
                && signature.HasThis
                && pending == signature.ParameterTypes.Count + 1)
                return !signature.ReturnsValue
                    && index + 1 < list.Count && Merges(body, list[index + 1], exit);

            // Calls whose arity does not match count as ordinary stack effects. Dropping below 1
            // means something else consumed the receiver.
            pending += instruction.GetStackPushCount() - instruction.GetStackPopCount(body);
            if (pending < 1)
                return false;
        }

        return false;
    }

    /// <summary>
    /// The call's successor joins the null path if it is exit itself, an unconditional br to exit,
    /// or a ret when exit is also a ret and the method returns no value.
    /// </summary>
    private static bool Merges(CilMethodBody body, CilInstruction next, CilInstruction exit)
        => ReferenceEquals(next, exit)
            || next.OpCode.Code is CilCode.Br or CilCode.Br_S
                && next.Operand is CilInstructionLabel { Instruction: { } target }
                && ReferenceEquals(target, exit)
            || (next.OpCode.Code is CilCode.Ret && exit.OpCode.Code is CilCode.Ret)
                && body.Owner?.Signature is { ReturnsValue: false };

    // Factor exactly the receiver expressions Roslyn places in the common producer.
    private static bool IsRootRead(CilInstruction instruction)
        => instruction.OpCode.Code is CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2
            or CilCode.Ldarg_3 or CilCode.Ldarg_S or CilCode.Ldarg or CilCode.Ldloc_0 or CilCode.Ldloc_1
            or CilCode.Ldloc_2 or CilCode.Ldloc_3 or CilCode.Ldloc_S or CilCode.Ldloc
            or CilCode.Ldsfld;

    private static TypeSignature? ProducedType(CilMethodBody body, CilInstruction instruction)
        => instruction.OpCode.Code switch
        {
            CilCode.Ldsfld or CilCode.Ldfld => (instruction.Operand as IFieldDescriptor)?.Signature?.FieldType,
            CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3 or CilCode.Ldarg
                or CilCode.Ldarg_S => body.Owner?.Parameters is { } p
                    ? instruction.GetParameter(p)?.ParameterType : null,
            CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3
                or CilCode.Ldloc or CilCode.Ldloc_S
                => instruction.GetLocalVariable(body.LocalVariables)?.VariableType,
            _ => null,
        };

    /// <summary>
    /// Collects the instructions that try, handler and filter labels resolve to, keyed by the
    /// ExceptionHandlerEmission.ByReference comparer. Labels that are not instruction labels are
    /// ignored.
    /// </summary>
    private static HashSet<CilInstruction> CollectRegionBoundaries(CilMethodBody body)
    {
        var boundaries = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);

        void Add(AsmResolver.PE.DotNet.Cil.ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } instruction })
                boundaries.Add(instruction);
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Add(handler.TryStart);
            Add(handler.TryEnd);
            Add(handler.HandlerStart);
            Add(handler.HandlerEnd);
            Add(handler.FilterStart);
        }

        return boundaries;
    }
}
