using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds loads that stage a struct value into a local and marks them as whole-value copies when that local is only ever forwarded, unchanged, into locations
/// that can hold the whole value.
/// </summary>
public static class WholeValueCopySurvey
{
    public static void Run(MethodAnalysisContext method) => Run(method, null);

    /// <param name="speculative">Instructions whose frame accesses are ignored when measuring the width of each frame slot.</param>
    public static void Run(MethodAnalysisContext method, HashSet<Instruction>? speculative)
    {
        NativeWholeValuePhiCopyRecovery.Run(method);

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var staged = new Dictionary<LocalVariable, Instruction>();
        var survivors = new HashSet<LocalVariable>();
        var slotWidths = NarrowestFrameAccesses(method, speculative);

        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            var isMove = instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2;

            for (var i = 0; i < instruction.Operands!.Count; i++)
            {
                switch (instruction.Operands[i])
                {
                    case MemoryOperand memory:
                        if (memory.Base is LocalVariable baseLocal)
                            survivors.Add(baseLocal);
                        if (memory.Index is LocalVariable indexLocal)
                            survivors.Add(indexLocal);

                        if (isMove && i == 1 && memory.Addend == 0 && memory.Index == null && memory.ValueSize >= pointerSize
                            && instruction.Operands[0] is LocalVariable loaded && !staged.TryAdd(loaded, instruction))
                            //Staged twice, so it is kept.
                            survivors.Add(loaded);

                        break;
                    case LocalVariable local:
                        if (isMove && i == 0)
                            //Written rather than read - defining it does not use the value it replaces.
                            break;

                        if (isMove && i == 1 && KeepsWholeValue(instruction.Operands[0], StagedWidth(staged, local), pointerSize, slotWidths))
                            //Forwarded into a location that holds the whole value, so the value survives intact.
                            break;

                        survivors.Add(local);
                        break;
                }
            }
        }

        foreach (var (local, instruction) in staged)
        {
            if (survivors.Contains(local))
                continue;

            //The staged value is only ever copied whole, so mark its load as a whole-value copy.
            if (instruction.Operands[1] is MemoryOperand source)
            {
                source.IsWholeValueCopy = true;
                instruction.Operands[1] = source;
            }
        }
    }

    /// <summary>
    /// Whether a copy into the given destination keeps the staged value intact: a frame slot unless it is known to be accessed at a narrower width than the
    /// value, or a memory location at least as wide as the value.
    /// </summary>
    private static bool KeepsWholeValue(object destination, int stagedWidth, int pointerSize, Dictionary<string, int> slotWidths)
        => destination switch
        {
            LocalVariable { Register.Name: { } name } when name.StartsWith("stack_") => !slotWidths.TryGetValue(name, out var width) || width >= stagedWidth,
            MemoryOperand memory => stagedWidth > 0 && memory.ValueSize >= stagedWidth,
            _ => false,
        };

    /// <summary>The narrowest width at which each register-named local appears in the method's recorded frame accesses, skipping speculative instructions.</summary>
    private static Dictionary<string, int> NarrowestFrameAccesses(MethodAnalysisContext method, HashSet<Instruction>? speculative)
    {
        var widths = new Dictionary<string, int>();

        foreach (var ((instruction, operandIndex), width) in method.FrameAccessWidths)
        {
            if (speculative != null && speculative.Contains(instruction))
                continue;

            if (operandIndex < instruction.Operands!.Count)
                switch (instruction.Operands[operandIndex])
                {
                    case LocalVariable { Register.Name: { } slot }:
                        Commit(slot, width);
                        break;
                }
        }

        return widths;

        void Commit(string name, int width) => widths[name] = widths.TryGetValue(name, out var existing) ? Math.Min(existing, width) : width;
    }

    private static int StagedWidth(Dictionary<LocalVariable, Instruction> staged, LocalVariable local)
        => (staged.TryGetValue(local, out var instruction) && instruction.Operands![1] is MemoryOperand { } source ? source.ValueSize : 0);
}
