using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Folds single-use temporaries of an emitted body back into the expression that consumes them:
/// <c>E; stloc t; M; ldloc t</c> becomes <c>M; E</c> when <c>t</c> is stored and loaded exactly once and never
/// addressed, <c>E</c> is a pure expression that cannot throw (constants, arguments, locals, arithmetic and
/// conversions), <c>M</c> writes none of the arguments or locals <c>E</c> reads, and no branch target or exception
/// handler boundary lies inside the moved range. Evaluating <c>E</c> later then yields the same value at the same
/// stack position.
/// </summary>
public static class ExpressionInliner
{
    /// <summary>Name of the method being processed, for <see cref="LayoutProbe"/> notes; null when probing is off.</summary>
    public static string? ProbeMethod { get; set; }

    private const int MaxExpressionLength = 16;
    private const int MaxDistance = 64;

    public static void Run(CilMethodBody body, bool hasExceptionHandlers)
    {
        var instructions = body.Instructions;
        var folded = 0;

        bool changed;
        do
        {
            changed = false;
            var stores = new Dictionary<CilLocalVariable, int>();
            var loads = new Dictionary<CilLocalVariable, int>();
            var addressed = new HashSet<CilLocalVariable>();
            foreach (var instruction in instructions)
            {
                if (Local(instruction, body) is not { } local)
                    continue;
                if (instruction.IsStloc())
                    stores[local] = stores.GetValueOrDefault(local) + 1;
                else if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                    addressed.Add(local);
                else
                    loads[local] = loads.GetValueOrDefault(local) + 1;
            }

            var protectedInstructions = Boundaries(body, hasExceptionHandlers);

            for (var store = 1; store < instructions.Count; store++)
            {
                if (!instructions[store].IsStloc() || Local(instructions[store], body) is not { } temporary ||
                    stores.GetValueOrDefault(temporary) != 1 || loads.GetValueOrDefault(temporary) != 1 || addressed.Contains(temporary))
                    continue;

                var load = -1;
                for (var i = store + 1; i < instructions.Count && i <= store + MaxDistance; i++)
                {
                    if (instructions[i].IsLdloc() && Local(instructions[i], body) == temporary)
                    {
                        load = i;
                        break;
                    }

                    if (instructions[i].OpCode.FlowControl is not (CilFlowControl.Next or CilFlowControl.Call))
                        break;
                }

                // Adjacent pairs are left to the store/load pair elimination.
                if (load <= store + 1 || ExpressionStart(instructions, store, body) is not { } start)
                    continue;

                if (!CanMove(instructions, body, start, store, load, protectedInstructions))
                    continue;

                var expression = instructions.Skip(start).Take(store - start).ToList();
                instructions.RemoveAt(load);
                instructions.InsertRange(load, expression);
                instructions.RemoveRange(start, store - start + 1);
                folded++;
                changed = true;
                break;
            }
        } while (changed);

        if (folded > 0)
        {
            instructions.CalculateOffsets();
            if (ProbeMethod != null && LayoutProbe.Enabled)
                LayoutProbe.RecordNote("expression-inliner", ProbeMethod, folded.ToString());
        }
    }

    /// <summary>The start of the pure expression that pushes the single value stored at <paramref name="store"/>.</summary>
    private static int? ExpressionStart(IList<CilInstruction> instructions, int store, CilMethodBody body)
    {
        var needed = 1;
        for (var i = store - 1; i >= 0 && store - i <= MaxExpressionLength; i--)
        {
            var instruction = instructions[i];
            if (!IsPure(instruction))
                return null;

            needed -= instruction.GetStackPushCount();
            needed += instruction.GetStackPopCount(body);
            if (needed == 0)
                return i;
            if (needed < 0)
                return null;
        }

        return null;
    }

    private static bool CanMove(IList<CilInstruction> instructions, CilMethodBody body, int start, int store, int load, HashSet<CilInstruction> boundaries)
    {
        // Nothing may jump into the moved range or between the store and the load.
        for (var i = start; i <= load; i++)
            if (boundaries.Contains(instructions[i]))
                return false;

        var readLocals = new HashSet<CilLocalVariable>();
        var readArguments = new HashSet<object>();
        for (var i = start; i < store; i++)
        {
            if (instructions[i].IsLdloc() && Local(instructions[i], body) is { } local)
                readLocals.Add(local);
            else if (instructions[i].IsLdarg() && instructions[i].Operand is { } argument)
                readArguments.Add(argument);
            else if (instructions[i].IsLdarg())
                readArguments.Add(instructions[i].OpCode.Code);
        }

        for (var i = store + 1; i < load; i++)
        {
            var instruction = instructions[i];
            if (instruction.IsStloc() && Local(instruction, body) is { } written && readLocals.Contains(written))
                return false;
            if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && instruction.Operand is CilLocalVariable taken && readLocals.Contains(taken))
                return false;
            if (instruction.OpCode.Code is CilCode.Starg or CilCode.Starg_S or CilCode.Ldarga or CilCode.Ldarga_S && readArguments.Count > 0)
                return false;
        }

        return true;
    }

    /// <summary>Instructions that are branch targets or start or end an exception handling region.</summary>
    private static HashSet<CilInstruction> Boundaries(CilMethodBody body, bool hasExceptionHandlers)
    {
        var result = new HashSet<CilInstruction>(ReferenceEqualityComparer.Instance);

        void Add(ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } target })
                result.Add(target);
            else if (label != null && body.Instructions.GetByOffset(label.Offset) is { } byOffset)
                result.Add(byOffset);
        }

        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Add(label);
                    break;
                case IEnumerable<ICilLabel> labels:
                    foreach (var label in labels)
                        Add(label);
                    break;
            }
        }

        if (hasExceptionHandlers || body.ExceptionHandlers.Count > 0)
        {
            foreach (var handler in body.ExceptionHandlers)
            {
                Add(handler.TryStart);
                Add(handler.TryEnd);
                Add(handler.HandlerStart);
                Add(handler.HandlerEnd);
                Add(handler.FilterStart);
            }
        }

        return result;
    }

    /// <summary>Pushes a value computed only from its inputs, with no side effect and no exception.</summary>
    private static bool IsPure(CilInstruction instruction)
    {
        if (instruction.IsLdcI4() || instruction.IsLdloc() || instruction.IsLdarg())
            return true;

        return instruction.OpCode.Code is CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or CilCode.Ldnull
            or CilCode.Ldstr or CilCode.Ldtoken or CilCode.Ldftn
            or CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.And or CilCode.Or or CilCode.Xor
            or CilCode.Shl or CilCode.Shr or CilCode.Shr_Un or CilCode.Neg or CilCode.Not
            or CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un
            or CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_I8
            or CilCode.Conv_U1 or CilCode.Conv_U2 or CilCode.Conv_U4 or CilCode.Conv_U8
            or CilCode.Conv_I or CilCode.Conv_U or CilCode.Conv_R4 or CilCode.Conv_R8 or CilCode.Conv_R_Un;
    }

    private static CilLocalVariable? Local(CilInstruction instruction, CilMethodBody body)
    {
        if (!instruction.IsLdloc() && !instruction.IsStloc() && instruction.OpCode.Code is not (CilCode.Ldloca or CilCode.Ldloca_S))
            return null;

        return instruction.Operand as CilLocalVariable ?? instruction.GetLocalVariable(body.LocalVariables);
    }
}
