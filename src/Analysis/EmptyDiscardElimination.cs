using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes empty discard runs: a run of instructions that push values and do nothing observable, closed by a pop,
/// so the run and the pop as a whole leave the stack as they found it.
/// </summary>
public static class EmptyDiscardElimination
{
    /// <summary>The longest run examined in front of a pop.</summary>
    private const int MaxRunLength = 8;

    /// <param name="guardsExceptions">
    /// True when exception guards may wrap the body; only a lone discarded push is then removed.
    /// </param>
    public static void Run(CilMethodBody body, bool guardsExceptions)
    {
        var instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        instructions.CalculateOffsets();

        var pinned = CollectPinnedInstructions(body);
        var lastPinnedOffset = -1;
        foreach (var pinnedInstruction in pinned)
        {
            if (pinnedInstruction.Offset > lastPinnedOffset)
                lastPinnedOffset = pinnedInstruction.Offset;
        }

        var branchTargets = CollectBranchTargets(body);
        Dictionary<CilInstruction, CilInstruction> removed = null;

        for (var index = instructions.Count - 1; index >= 1; index--)
        {
            if (instructions[index].OpCode.Code != CilCode.Pop || index + 1 >= instructions.Count)
                continue;

            var length = EmptyRunLength(body, index, branchTargets, pinned, guardsExceptions);
            if (length is 0)
                continue;

            // A run in front of an instruction named by offset would move that offset away from it.
            if (instructions[index - length].Offset < lastPinnedOffset)
                continue;

            var nextInstruction = instructions[index + 1];
            removed ??= new();
            for (var removedIndex = 0; removedIndex <= length; removedIndex++)
                removed[instructions[index - length + removedIndex]] = nextInstruction;

            for (var removedIndex = 0; removedIndex <= length; removedIndex++)
                instructions.RemoveAt(index - length);

            index -= length;
        }

        if (removed is null)
            return;

        RepairLabels(body, removed);
        instructions.CalculateOffsets();
    }

    /// <returns>The number of instructions the run discards, zero if <paramref name="popIndex"/>'s instruction closes none.</returns>
    private static int EmptyRunLength(CilMethodBody body, int popIndex, HashSet<CilInstruction> branchTargets,
        HashSet<CilInstruction> pinned, bool guardsExceptions)
    {
        var instructions = body.Instructions;

        // A pop that is branched to, or pinned, also discards values pushed on other paths.
        if (branchTargets.Contains(instructions[popIndex]) || pinned.Contains(instructions[popIndex]))
            return 0;

        // One side-effect-free push, dropped at once.
        if (!pinned.Contains(instructions[popIndex - 1]) && PushesNothing(instructions[popIndex - 1]))
            return 1;

        // Under exception guards only that lone push is taken.
        if (guardsExceptions)
            return 0;

        // typeof(T) discarded whole: ldtoken, GetTypeFromHandle, pop.
        if (IsDiscardedTypeHandleLoad(instructions, popIndex, branchTargets, pinned))
            return 2;

        // A compare right before the pop closes no run.
        if (Compares(instructions[popIndex - 1]))
            return 0;

        // The run must end in its own push, so the first instruction examined is the pop's predecessor and
        // the run grows backward from there.
        var depth = 1;
        var evaluatesConstant = false;
        var introducesValue = false;
        var everyNonConstantIsReturn = true;

        for (var steps = 1; steps <= MaxRunLength; steps++)
        {
            var candidateIndex = popIndex - steps;
            if (candidateIndex < 0)
                return 0;

            var candidate = instructions[candidateIndex];

            if (!EvaluatesAConstant(candidate) || pinned.Contains(candidate))
                return 0;

            evaluatesConstant |= candidate.OpCode.Code is CilCode.Conv_I or CilCode.Conv_U;
            introducesValue |= candidate.OpCode.Code == CilCode.Ldnull;

            everyNonConstantIsReturn &= candidate.OpCode.Code is CilCode.Ldnull or CilCode.Add or CilCode.Sub
                || PushesNothing(candidate);

            depth += candidate.GetStackPopCount(body) - candidate.GetStackPushCount();
            if (depth < 0)
                return 0;

            if (depth == 0)
            {
                if (!evaluatesConstant && !(introducesValue && everyNonConstantIsReturn))
                    return 0;

                return steps;
            }

            // A branch into the middle of the run reaches it with another stack.
            if (branchTargets.Contains(candidate))
                return 0;
        }

        return 0;
    }

    /// <returns>
    /// True when <paramref name="popIndex"/>'s instruction discards <c>typeof(T)</c>: an <c>ldtoken T</c> followed
    /// by a call to <c>System.Type.GetTypeFromHandle</c>, where T is also mentioned by some other instruction.
    /// </returns>
    private static bool IsDiscardedTypeHandleLoad(CilInstructionCollection instructions, int popIndex,
        HashSet<CilInstruction> branchTargets, HashSet<CilInstruction> pinned)
    {
        if (popIndex < 2)
            return false;

        var getTypeFromHandle = instructions[popIndex - 1];
        var load = instructions[popIndex - 2];

        if (getTypeFromHandle.OpCode.Code != CilCode.Call || getTypeFromHandle.Operand is not IMethodDescriptor method
                                                          || method.Name?.Value != "GetTypeFromHandle"
                                                          || method.DeclaringType?.FullName != "System.Type")
            return false;

        if (load.OpCode.Code != CilCode.Ldtoken || load.Operand is not ITypeDefOrRef typeReference)
            return false;

        // Nothing may branch to the call, and neither instruction may be pinned.
        if (branchTargets.Contains(getTypeFromHandle)
            || pinned.Contains(getTypeFromHandle) || pinned.Contains(load))
            return false;

        return MentionsTypeOutsideRun(instructions, popIndex, typeReference.FullName);
    }

    /// <returns>True when any instruction other than the bundle's own three mentions the type by name.</returns>
    private static bool MentionsTypeOutsideRun(CilInstructionCollection instructions, int popIndex, string name)
    {
        for (var index = 0; index < instructions.Count; index++)
        {
            if (index >= popIndex - 2 && index <= popIndex)
                continue;

            var mentionsType = instructions[index].Operand switch
            {
                ITypeDefOrRef type => type.FullName == name,
                TypeSignature typeSignature => typeSignature.FullName == name,
                IFieldDescriptor field => field.DeclaringType?.FullName == name,
                IMethodDescriptor innerMethod => innerMethod.DeclaringType?.FullName == name,
                _ => false,
            };
            if (mentionsType)
                return true;
        }

        return false;
    }

    /// <returns>True when <paramref name="instruction"/> computes a value from literals and its operands alone.</returns>
    private static bool EvaluatesAConstant(CilInstruction instruction) => instruction.OpCode.Code switch
    {
        // Literals.
        >= CilCode.Ldnull and <= CilCode.Ldc_R8 => true,
        // Arithmetic, bitwise operations and conversions, leaving out division and remainder.
        CilCode.Add or CilCode.Sub or CilCode.Mul => true,
        >= CilCode.And and <= CilCode.Conv_U8 => true,
        CilCode.Conv_R_Un or CilCode.Conv_U2 or CilCode.Conv_U1 or CilCode.Conv_I or CilCode.Conv_U => true,
        // Comparisons.
        >= CilCode.Ceq and <= CilCode.Clt_Un => true,
        CilCode.Sizeof => true,
        _ => false,
    };

    /// <returns>True when <paramref name="instruction"/> is a comparison, which pops two operands and pushes a value.</returns>
    private static bool Compares(CilInstruction instruction) => instruction.OpCode.Code is >= CilCode.Ceq and <= CilCode.Clt_Un;

    /// <returns>
    /// True when <paramref name="instruction"/> does nothing but push one value: an argument, a local, the address
    /// of either, a literal or a string.
    /// </returns>
    private static bool PushesNothing(CilInstruction instruction) => instruction.OpCode.Code is
        >= CilCode.Ldarg_0 and <= CilCode.Ldloc_3
        or CilCode.Ldarg_S or CilCode.Ldarga_S or CilCode.Ldloc_S or CilCode.Ldloca_S
        or >= CilCode.Ldnull and <= CilCode.Ldc_R8
        or CilCode.Ldstr
        or CilCode.Ldarg or CilCode.Ldarga or CilCode.Ldloc or CilCode.Ldloca;

    /// <summary>Every instruction a branch or exception handler label names, compared by reference.</summary>
    internal static HashSet<CilInstruction> CollectBranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);

        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    AddTarget(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var entry in labels)
                        AddTarget(entry);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            AddTarget(handler.TryStart);
            AddTarget(handler.TryEnd);
            AddTarget(handler.HandlerStart);
            AddTarget(handler.HandlerEnd);
            AddTarget(handler.FilterStart);
        }

        return targets;

        void AddTarget(ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } target })
                targets.Add(target);
        }
    }

    /// <summary>
    /// Repoints any label that named a removed instruction at the instruction that replaced it, so no branch or
    /// handler is left referring to one no longer in the body.
    /// </summary>
    private static void RepairLabels(CilMethodBody body, Dictionary<CilInstruction, CilInstruction> removed)
    {
        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Redirect(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var entry in labels)
                        Redirect(entry);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Redirect(handler.TryStart);
            Redirect(handler.TryEnd);
            Redirect(handler.HandlerStart);
            Redirect(handler.HandlerEnd);
            Redirect(handler.FilterStart);
        }

        void Redirect(ICilLabel? label)
        {
            if (label is not CilInstructionLabel { Instruction: { } target } instructionLabel || !removed.ContainsKey(target))
                return;

            // A replacement may itself have been removed; follow the chain to the instruction that remains.
            while (removed.TryGetValue(target, out var replacement))
                target = replacement;

            // Re-point the label itself, so every branch sharing it follows.
            instructionLabel.Instruction = target;
        }
    }

    /// <summary>
    /// Every instruction named by a label that refers to an offset rather than to an instruction, compared by
    /// reference.
    /// </summary>
    internal static HashSet<CilInstruction> CollectPinnedInstructions(CilMethodBody body)
    {
        var pinned = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);

        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    PinLabel(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var entry in labels)
                        PinLabel(entry);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            PinLabel(handler.TryStart);
            PinLabel(handler.TryEnd);
            PinLabel(handler.HandlerStart);
            PinLabel(handler.HandlerEnd);
            PinLabel(handler.FilterStart);
        }

        return pinned;

        void PinLabel(ICilLabel? label)
        {
            if (label is null || label is CilInstructionLabel)
                return;

            var target = body.Instructions.GetByOffset(label.Offset);
            if (target is not null)
                pinned.Add(target);
        }
    }
}
