using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes any branch whose target is the very next instruction. A branch to the instruction that already
/// follows it transfers control nowhere, stops nothing, and behaves identically whether it is taken or
/// falls through, so deleting it is safe whatever else the method does.
/// </summary>
public static class FallThroughBranchElimination
{
    private const int MaxRounds = 4;

    /// <summary>
    /// A conditional branch to the next instruction still consumes its operands, so it is turned into one
    /// pop per operand instead of being removed. Methods with exception handlers, or with any label not bound
    /// to an instruction, are left alone.
    /// </summary>
    public static void RunConditional(CilMethodBody body, bool guardsExceptions)
    {
        if (guardsExceptions || body.ExceptionHandlers.Count != 0)
            return;

        var instructions = body.Instructions;

        foreach (var instruction in instructions)
        {
            if (instruction.Operand is ICilLabel and not CilInstructionLabel)
                return;

            if (instruction.Operand is System.Collections.Generic.IList<ICilLabel> switchTargets)
                foreach (var label in switchTargets)
                    if (label is not CilInstructionLabel)
                        return;
        }

        instructions.CalculateOffsets();
        var pinned = CollectPinnedInstructions(body);

        for (var index = instructions.Count - 2; index >= 0; index--)
        {
            var instruction = instructions[index];
            var operands = instruction.OpCode.Code switch
            {
                CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brtrue => 1,
                >= CilCode.Beq_S and <= CilCode.Blt_Un_S or >= CilCode.Beq and <= CilCode.Blt_Un => 2,
                _ => 0,
            };

            if (operands == 0)
                continue;

            if (instruction.Operand is not CilInstructionLabel { Instruction: { } target })
                continue;

            if (!ReferenceEquals(target, instructions[index + 1]))
                continue;

            if (pinned.Contains(instruction) || pinned.Contains(target))
                continue;

            instruction.OpCode = CilOpCodes.Pop;
            instruction.Operand = null;

            if (operands == 2)
                instructions.Insert(index + 1, new CilInstruction(CilOpCodes.Pop));
        }

        instructions.CalculateOffsets();
    }

    /// <summary>
    /// Deleting one branch can leave the branch that triggered it pointing at the instruction it just became
    /// adjacent to, so they are removed in rounds until nothing moves, up to MaxRounds.
    /// </summary>
    public static void Run(CilMethodBody body)
    {
        var instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        instructions.CalculateOffsets();
        var pinned = CollectPinnedInstructions(body);
        Dictionary<CilInstruction, CilInstruction>? removed = null;

        for (var round = 0; round < MaxRounds; round++)
        {
            var changed = 0;

            //Walking backwards means replacing an instruction whose neighbour was already looked at, so the
            //scan only ever moves onto instructions it has not yet inspected and never skips one.
            for (var index = instructions.Count - 2; index >= 0; index--)
            {
                var instruction = instructions[index];
                if (instruction.OpCode.Code is not (CilCode.Br or CilCode.Br_S))
                    continue;

                if (instruction.Operand is not CilInstructionLabel { Instruction: { } target })
                    continue;

                if (!ReferenceEquals(target, instructions[index + 1]))
                    continue;

                if (pinned.Contains(instruction) || pinned.Contains(target))
                    continue;

                instructions.RemoveAt(index);
                (removed ??= new())[instruction] = target;
                changed++;
            }

            if (changed == 0)
                break;

            RepairLabels(body, removed!);
            instructions.CalculateOffsets();
        }
    }

    /// <summary>
    /// A label that pointed at a removed branch would point at nothing. A label is only ever
    /// a branch operand or part of an exception-handler range, so repointing it at the surviving instruction -
    /// following further removals if the target was itself one - keeps both behaving as before.
    /// </summary>
    private static void RepairLabels(CilMethodBody body, Dictionary<CilInstruction, CilInstruction> removed)
    {
        void Repair(ICilLabel? label)
        {
            if (label is not CilInstructionLabel { Instruction: { } target })
                return;

            if (!removed.ContainsKey(target))
                return;

            while (removed.TryGetValue(target, out var replacement))
                target = replacement;

            ((CilInstructionLabel)label).Instruction = target;
        }

        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Repair(label);
                    break;
                case System.Collections.Generic.IList<ICilLabel> switchTargets:
                    foreach (var label in switchTargets)
                        Repair(label);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Repair(handler.TryStart);
            Repair(handler.TryEnd);
            Repair(handler.HandlerStart);
            Repair(handler.HandlerEnd);
            Repair(handler.FilterStart);
        }
    }

    private static HashSet<CilInstruction> CollectPinnedInstructions(CilMethodBody body)
    {
        var pinned = new HashSet<CilInstruction>();

        void Pin(ICilLabel? label)
        {
            if (label is null)
                return;

            var instruction = CilInstructionCollectionExtensions.GetByOffset(body.Instructions, label.Offset);
            if (instruction is not null)
                pinned.Add(instruction);
        }

        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case null or CilInstructionLabel:
                    break;
                case ICilLabel label:
                    Pin(label);
                    break;
                case System.Collections.Generic.IList<ICilLabel> switchTargets:
                    foreach (var label in switchTargets)
                        if (label is not CilInstructionLabel)
                            Pin(label);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Pin(handler.TryStart);
            Pin(handler.TryEnd);
            Pin(handler.HandlerStart);
            Pin(handler.HandlerEnd);
            Pin(handler.FilterStart);
        }

        return pinned;
    }
}
