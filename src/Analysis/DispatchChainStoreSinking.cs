using System.Collections.Generic;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Pushes a dispatch chain's constant store into the slot down to the single place that reads it.
/// </summary>
/// <remarks>
/// The pattern handled is <c>ldc.i4 v; stloc slot; ldloc selector; ldc.i4 k; b(eq|ne.un)[.s] target</c>,
/// where the target loads the slot. When the slot is not needed on the way, the constant store is moved to
/// the target, or the target's load of the slot is replaced by the constant when it is followed by a return.
/// </remarks>
public static class DispatchChainStoreSinking {
    public static void Run(CilMethodBody body, bool guardsExceptions = false) {
        if(guardsExceptions || body.ExceptionHandlers.Count > 0)
            return;

        var instructions = body.Instructions;
        if(instructions.Count < 6)
            return;

        Dictionary<CilInstruction, int>? entries = null;

        for(var i = 0; i + 4 < instructions.Count; i++){
            if(!TryConstant(instructions[i], out var selectorValue))
                continue;
            if(!instructions[i + 1].IsStloc())
                continue;
            if(instructions[i + 1].GetLocalVariable(body.LocalVariables) is not { } slot)
                continue;
            if(!instructions[i + 2].IsLdloc() || instructions[i + 2].GetLocalVariable(body.LocalVariables) is not { } selector)
                continue;
            if(selector.VariableType.ElementType != ElementType.I4)
                continue;
            if(!TryConstant(instructions[i + 3], out _))
                continue;

            var exitOpCode = instructions[i + 4].OpCode.Code;
            if(exitOpCode is not (CilCode.Beq_S or CilCode.Bne_Un_S or CilCode.Beq or CilCode.Bne_Un))
                continue;
            if(instructions[i + 4].Operand is not ICilLabel exitLabel)
                continue;

            entries ??= CountEntries(body);

            var selectorSingleEntry = entries.GetValueOrDefault(instructions[i]) == 0;
            if(!selectorSingleEntry && !IsComparedFallThrough(body, i, selector, slot, exitLabel))
                continue;
            if(entries.GetValueOrDefault(instructions[i + 1]) > 0
               || entries.GetValueOrDefault(instructions[i + 2]) > 0
               || entries.GetValueOrDefault(instructions[i + 3]) > 0
               || entries.GetValueOrDefault(instructions[i + 4]) > 0)
                continue;
            if(!IsDispatchSelector(body, selector))
                continue;
            if(instructions.GetByOffset(exitLabel.Offset) is not { } terminal)
                continue;
            if(entries.GetValueOrDefault(terminal) != 1)
                continue;
            if(FallsInto(instructions, terminal))
                continue;
            if(!CanDoWithoutTheStore(body, start: i + 5, slot))
                continue;

            var constantLoad = instructions[i];
            var slotStore = instructions[i + 1];
            var exitBranch = instructions[i + 4];
            var selectorLoadOpCode = instructions[i].OpCode;
            var selectorLoadOperand = instructions[i].Operand;
            foreach(var sequence in instructions)
                if(sequence.Operand is ICilLabel targetLabel && instructions.GetByOffset(targetLabel.Offset) == instructions[i])
                    // Branches to the constant now land on the selector load.
                    sequence.Operand = new CilInstructionLabel(instructions[i + 2]);

            if(selectorSingleEntry){
                instructions.RemoveAt(i + 1);
                instructions.RemoveAt(i);
            } else {
                instructions[i].OpCode = CilOpCodes.Nop;
                instructions[i].Operand = null;
                instructions[i + 1].OpCode = CilOpCodes.Nop;
                instructions[i + 1].Operand = null;
            }

            var terminalIndex = instructions.IndexOf(terminal);
            if(terminal.IsLdloc() && terminal.GetLocalVariable(body.LocalVariables) == slot && terminalIndex + 1 < instructions.Count
               && instructions[terminalIndex + 1].OpCode.FlowControl == CilFlowControl.Return){
                // The terminal reads the slot and returns: load the constant directly instead.
                terminal.OpCode = selectorLoadOpCode;
                terminal.Operand = selectorLoadOperand;
            } else {
                instructions.Insert(terminalIndex, slotStore);
                instructions.Insert(terminalIndex, constantLoad);
                // The exit branch is the terminal's one entry: it now lands on the moved store.
                exitBranch.Operand = new CilInstructionLabel(constantLoad);
            }

            if(!selectorSingleEntry)
                instructions.ExpandMacros();
            instructions.CalculateOffsets();
            entries = null;
            // Look at this position again after the change.
            i--;
        }
    }

    /// <summary>
    /// Reads the value pushed by an <c>ldc.i4</c> instruction in any of its forms.
    /// </summary>
    private static bool TryConstant(CilInstruction instruction, out int value) {
        value = 0;
        switch(instruction.OpCode.Code){
            case >= CilCode.Ldc_I4_0 and <= CilCode.Ldc_I4_8:
                value = instruction.OpCode.Code - CilCode.Ldc_I4_0;
                return true;
            case CilCode.Ldc_I4_M1:
                value = -1;
                return true;
            case CilCode.Ldc_I4_S:
                value = (sbyte)instruction.Operand!;
                return true;
            case CilCode.Ldc_I4:
                value = (int)instruction.Operand!;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True when the chain is preceded by a load of the selector and an equality branch, the slot is a
    /// boolean or 32-bit integer, the exit loads the slot and returns, and the address of neither local is taken.
    /// </summary>
    private static bool IsComparedFallThrough(CilMethodBody body, int index, CilLocalVariable selector, CilLocalVariable slot,
        ICilLabel exit) {
        var instructions = body.Instructions;

        if(index < 3 || !instructions[index - 3].IsLdloc() || instructions[index - 3].GetLocalVariable(body.LocalVariables) != selector
           || instructions[index - 1].OpCode.Code is not (CilCode.Beq_S or CilCode.Beq))
            return false;

        if(slot.VariableType.ElementType is not (ElementType.Boolean or ElementType.I4))
            return false;

        var exitInstruction = instructions.GetByOffset(exit.Offset);
        var exitIndex = exitInstruction == null ? -1 : instructions.IndexOf(exitInstruction);
        if(exitIndex < 0 || !exitInstruction!.IsLdloc() || exitInstruction.GetLocalVariable(body.LocalVariables) != slot
           || exitIndex + 1 >= instructions.Count || instructions[exitIndex + 1].OpCode.Code != CilCode.Ret)
            return false;

        foreach(var prologueSite in instructions)
            if(prologueSite.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca
               && (prologueSite.GetLocalVariable(body.LocalVariables) == selector || prologueSite.GetLocalVariable(body.LocalVariables) == slot))
                return false; // The address of one of the locals is taken.

        return true;
    }

    /// <summary>
    /// True when the selector is stored exactly once and every load of it is followed by a constant and an
    /// equality branch, with at least two such loads.
    /// </summary>
    private static bool IsDispatchSelector(CilMethodBody body, CilLocalVariable selector) {
        var instructions = body.Instructions;
        var stores = 0;
        var comparesReadingAConstant = 0;
        for(var s = 0; s < instructions.Count; s++){
            if(instructions[s].IsStloc() && instructions[s].GetLocalVariable(body.LocalVariables) == selector)
                stores++;

            if(!instructions[s].IsLdloc() || instructions[s].GetLocalVariable(body.LocalVariables) != selector)
                continue;

            if(s + 2 >= instructions.Count || !TryConstant(instructions[s + 1], out _)
               || instructions[s + 2].OpCode.Code is not (CilCode.Beq_S or CilCode.Bne_Un_S or CilCode.Beq or CilCode.Bne_Un))
                return false;
            comparesReadingAConstant++;
        }

        return stores == 1 && comparesReadingAConstant >= 2;
    }

    /// <summary>True when, walking on from <paramref name="start"/>, the slot is overwritten or the method
    /// returns or throws before the slot is read.</summary>
    /// <remarks>
    /// Only calls and plain fall-through instructions are walked over; any other control flow ends the walk
    /// with a negative result.
    /// </remarks>
    private static bool CanDoWithoutTheStore(CilMethodBody body, int start, CilLocalVariable slot) {
        var instructions = body.Instructions;

        for(var sequence = start; sequence < instructions.Count; sequence++){
            var current = instructions[sequence];
            if((current.IsLdloc() || current.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
               && current.GetLocalVariable(body.LocalVariables) == slot)
                return false; // A read, or an address a call reads the slot through.

            if(current.IsStloc() && current.GetLocalVariable(body.LocalVariables) == slot)
                return true;

            if(current.OpCode.FlowControl is CilFlowControl.Return or CilFlowControl.Throw)
                return true;

            if(current.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next))
                return false;
        }

        return false;
    }

    private static bool FallsInto(CilInstructionCollection instructions, CilInstruction target) {
        var index = instructions.IndexOf(target);
        if(index <= 0)
            return true;

        return instructions[index - 1].OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.ConditionalBranch or CilFlowControl.Next;
    }

    /// <summary>
    /// How many times each instruction is referenced as a target: by a branch, a switch, a <c>leave</c>, or
    /// an exception handler boundary.
    /// </summary>
    private static Dictionary<CilInstruction, int> CountEntries(CilMethodBody body) {
        var entries = new Dictionary<CilInstruction, int>();

        void Count(ICilLabel? label){
            if(label?.Offset is not {} offset)
                return;

            var target = body.Instructions.GetByOffset(offset);
            if(target != null)
                entries[target] = entries.GetValueOrDefault(target) + 1;
        }

        foreach(var instruction in body.Instructions)
            switch(instruction.Operand){
                case ICilLabel label:
                    Count(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach(var label in labels)
                        Count(label);
                    break;
            }

        foreach(var handler in body.ExceptionHandlers){
            Count(handler.TryStart);
            Count(handler.TryEnd);
            Count(handler.HandlerStart);
            Count(handler.HandlerEnd);
            Count(handler.FilterStart);
        }

        return entries;
    }
}
