using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes locals that only cache a chain of field loads read from argument 0 inside a compiler-generated
/// nested class.
///
/// <para>The copy looks like:</para>
/// <code>
///   ldarg.0
///   ldfld &lt;field&gt;    // one or more, each typed as another compiler-generated nested class
///   stloc l
/// </code>
///
/// <para>and is removed only when <c>l</c> is stored exactly once, its address is never taken, no load of
/// <c>l</c> can be reached without passing the store, and none of the fields in the chain is stored in the
/// body. Every load of <c>l</c> is replaced by <c>ldarg.0</c> followed by the same field loads.</para>
/// </summary>
public static class CapturedScopeCopyElimination
{
    public static void Run(CilMethodBody body)
    {
        if (body.Owner is not { IsStatic: false, DeclaringType: { } owner } method || !IsClosure(owner))
            return;

        if (body.Instructions.Any(static i => i.OpCode.Code is CilCode.Ldarga_S or CilCode.Starg_S
                                                               or CilCode.Ldarga or CilCode.Starg))
            return;

        //Fields stored anywhere in this body can change between loads, so a load of one of them is not
        //a stable link in the chain.
        var written = body.Instructions
                          .Where(static i => i.OpCode.Code is CilCode.Stfld or CilCode.Stsfld
                                                           && i.Operand is IFieldDescriptor)
                          .Select(static i => ((IFieldDescriptor) i.Operand!).FullName)
                          .ToHashSet();

        var module = method.DeclaringModule;

        while (TryRewriteOne(body, written, module))
        {
        }
    }

    private static bool TryRewriteOne(CilMethodBody body, HashSet<string> written, ModuleDefinition? module)
    {
        var instructions = body.Instructions;

        //A local only qualifies if it is stored exactly once and its address is never taken.
        var storeCount = new Dictionary<CilLocalVariable, int>();
        var addressed = new HashSet<CilLocalVariable>();
        for (var i = 0; i < instructions.Count; i++)
        {
            var instruction = instructions[i];

            if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S
                                        && instruction.Operand is CilLocalVariable addressedLocal)
            {
                addressed.Add(addressedLocal);
                continue;
            }

            if (!instruction.IsStloc())
                continue;

            var local = instruction.GetLocalVariable(body.LocalVariables);
            storeCount[local] = storeCount.ContainsKey(local) ? -1 : i;
        }

        var targets = BranchTargets(body);

        foreach (var (local, store) in storeCount)
        {
            if (store < 0 || addressed.Contains(local))
                continue;

            //Walk back over the chain of field loads that feeds the store.
            var start = store - 1;
            while (start > 0 && IsClosureLink(instructions[start], written, module))
                start--;

            if (start == store - 1 || store + 1 >= instructions.Count)
                continue;

            //The chain must start from argument 0.
            if (instructions[start].OpCode.Code is not CilCode.Ldarg_0)
                continue;

            //Nothing may branch into the middle of the run being removed.
            if (Enumerable.Range(start + 1, store - start).Any(i => targets.Contains(instructions[i])))
                continue;

            if (Enumerable.Range(start, store - start + 1).Any(i => IsHandlerBoundary(body, instructions[i])))
                continue;

            //Each load of the local is replaced by the field chain read again from argument 0.
            var loads = instructions
                        .Where(i => i.IsLdloc() && i.GetLocalVariable(body.LocalVariables) == local)
                        .ToList();

            if (loads.Count == 0 || ReachableAround(body, instructions[store], loads))
                continue;

            var capturedFields = Enumerable.Range(start + 1, store - start - 1)
                                           .Select(i => instructions[i].Operand)
                                           .ToList();

            var head = instructions[start];
            var next = instructions[store + 1];

            foreach (var load in loads)
            {
                load.OpCode = CilOpCodes.Ldarg_0;
                load.Operand = null;

                var position = instructions.IndexOf(load);
                for (var k = 0; k < capturedFields.Count; k++)
                    instructions.Insert(position + 1 + k, new CilInstruction(CilOpCodes.Ldfld, capturedFields[k]));
            }

            //Branches to the first instruction of the run now land on the instruction after it.
            foreach (var label in AllLabels(body).Where(l => l.Instruction == head))
                label.Instruction = next;

            var index = instructions.IndexOf(next) - (store - start + 1);
            for (var k = 0; k <= store - start; k++)
                instructions.RemoveAt(index);

            instructions.CalculateOffsets();
            return true;
        }

        return false;
    }

    private static bool IsClosureLink(CilInstruction instruction, HashSet<string> written, ModuleDefinition? module)
    {
        if (instruction.OpCode.Code != CilCode.Ldfld || instruction.Operand is not IFieldDescriptor field)
            return false;

        if (written.Contains(field.FullName))
            return false;

        var declaring = field.Signature?.FieldType.GetUnderlyingTypeDefOrRef();
        if (declaring is null)
            return false;

        TypeDefinition? target = declaring as TypeDefinition;
        try
        {
            if (target is null && module is not null)
                module.RuntimeContext.ResolveType(declaring, module, out target);
        }
        catch
        {
            return false;
        }

        return target != null && IsClosure(target);
    }

    private static bool IsClosure(TypeDefinition type)
    {
        //A nested, compiler-generated reference type that implements no interfaces.
        return type is { IsValueType: false, DeclaringType: { } } &&
               type.Interfaces.Count == 0 &&
               type.CustomAttributes.Any(static a => a.Constructor?.DeclaringType?.Name == "CompilerGeneratedAttribute");
    }

    /// <summary>
    /// Whether a load of the local can be reached from the method entry or a handler entry without
    /// passing through the store.
    /// </summary>
    private static bool ReachableAround(CilMethodBody body, CilInstruction store, List<CilInstruction> loads)
    {
        var instructions = body.Instructions;
        var index = new Dictionary<CilInstruction, int>();
        for (var i = 0; i < instructions.Count; i++)
            index[instructions[i]] = i;

        var pending = new Stack<int>();
        pending.Push(0);
        //Exception handlers become reachable implicitly, so their entry points are roots in their own right.
        foreach (var handler in body.ExceptionHandlers)
        {
            if (handler.HandlerStart is CilInstructionLabel { Instruction: { } handlerStart } && index.TryGetValue(handlerStart, out var h))
                pending.Push(h);
            if (handler.FilterStart is CilInstructionLabel { Instruction: { } filterStart } && index.TryGetValue(filterStart, out var f))
                pending.Push(f);
        }

        var visited = new HashSet<int>();
        var loadSet = loads.ToHashSet();

        while (pending.Count > 0)
        {
            var at = pending.Pop();
            if (at >= instructions.Count || !visited.Add(at))
                continue;

            var instruction = instructions[at];
            if (loadSet.Contains(instruction))
                return true;
            if (instruction == store)
                continue;

            foreach (var label in Labels(instruction.Operand))
                if (label.Instruction is { } target && index.TryGetValue(target, out var targetIndex))
                    pending.Push(targetIndex);

            if (instruction.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Throw
                                                       or CilFlowControl.Return))
                pending.Push(at + 1);
        }

        return false;
    }

    private static HashSet<CilInstruction> BranchTargets(CilMethodBody body)
    {
        return AllLabels(body).Where(static l => l.Instruction != null)
                              .Select(static l => l.Instruction!)
                              .ToHashSet();
    }

    private static IEnumerable<CilInstructionLabel> AllLabels(CilMethodBody body)
    {
        return body.Instructions.SelectMany(static i => Labels(i.Operand));
    }

    private static IEnumerable<CilInstructionLabel> Labels(object? operand)
    {
        return operand switch
        {
            CilInstructionLabel single => [single],
            IEnumerable<ICilLabel> items => items.OfType<CilInstructionLabel>(),
            _ => []
        };
    }

    private static bool IsHandlerBoundary(CilMethodBody body, CilInstruction instruction)
    {
        return body.ExceptionHandlers.Any(h =>
        {
            ICilLabel?[] boundaries = [h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart];
            return boundaries.Any(l => l is CilInstructionLabel { Instruction: { } i } && i == instruction);
        });
    }
}
