using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class AsyncKickoffRefolding
{
    public static int SitesRefolded { get; private set; }

    private const string StateField = "<>1__state";

    private const string CompilerServices = "System.Runtime.CompilerServices";
    private const int MaxSeedValueLength = 4;

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        SitesRefolded = 0;

        foreach (var module in modules)
        {
            var plans = IndexKickoffs(module);
            if (plans.Count == 0)
                continue;

            foreach (var type in module.GetAllTypes())
            foreach (var method in type.Methods)
                if (method.CilMethodBody is { } body)
                    Refold(body, method, plans);
        }
    }

    /// <summary>
    /// Every app async kickoff, keyed by the state machine it starts. Kickoffs are recognised by their
    /// [AsyncStateMachine] attribute.
    /// </summary>
    private static Dictionary<TypeDefinition, Plan> IndexKickoffs(ModuleDefinition module)
    {
        var plans = new Dictionary<TypeDefinition, Plan>();
        foreach (var type in module.GetAllTypes())
        {
            foreach (var method in type.Methods)
            {
                var attribute = method.CustomAttributes.FirstOrDefault(a => a.Constructor?.DeclaringType?.Name?.ToString() == "AsyncStateMachineAttribute");
                var machineRef = attribute?.Signature?.FixedArguments.FirstOrDefault()?.Element;
                if (machineRef is not ITypeDescriptor named || type.NestedTypes.FirstOrDefault(t => t.Name?.ToString() == named.Name?.ToString()) is not { } machine || plans.ContainsKey(machine))
                    continue;

                if (PlanFor(method, machine) is { } plan)
                    plans[machine] = plan;
            }
        }
        return plans;
    }

    private static Plan? PlanFor(MethodDefinition kickoff, TypeDefinition machine)
    {
        if (kickoff.CilMethodBody is not { } body || kickoff.Signature is null)
            return null;

        var args = kickoff.Parameters.Count + (kickoff.IsStatic ? 0 : 1);
        var mapping = new string?[args];

        var instructions = body.Instructions;
        for (var i = 0; i < instructions.Count; i++)
        {
            if (!instructions[i].IsLdarg())
                continue;

            var index = ArgumentIndex(instructions[i]);
            if (index < 0 || index >= args)
                return null;

            // Every load of an argument must be the first step of seeding a field.
            if (i + 1 >= instructions.Count || instructions[i + 1].OpCode.Code != CilCode.Stfld
                || instructions[i + 1].Operand is not IFieldDescriptor field || field.DeclaringType?.Name?.ToString() != machine.Name?.ToString() || field.Name?.ToString() is not { } fieldName)
                return null;

            if (mapping[index] != null)
                return null;
            mapping[index] = fieldName;
        }

        // An argument nothing is seeded from means the wrapper computes it, and refolding would drop it.
        return mapping.Any(f => f == null) ? null : new Plan(kickoff, mapping!);
    }

    private static void Refold(CilMethodBody body, MethodDefinition method, Dictionary<TypeDefinition, Plan> plans)
    {
        var instructions = body.Instructions;
        var maxStackGrew = 0;
        for (var i = 0; i < instructions.Count; i++)
        {
            if (StartedMachine(instructions[i]) is not { } machine || !plans.TryGetValue(machine, out var plan))
                continue;

            // The kickoff itself, and the state machine's own methods, must both stay put.
            if (plan.Kickoff == method || method.DeclaringType == machine)
                continue;

            if (!TryReadWindow(instructions, i, machine, out var head, out var machineLocal, out var builderLocals, out var seeds))
                continue;

            // A kickoff always sets <>1__state, so a missing field means this is not one.
            if (!seeds.ContainsKey(StateField))
                continue;

            var pushes = new List<(CilOpCode OpCode, object? Operand)>();
            var hoistable = true;
            var multiPush = false;
            var lastStart = -1;
            var inOrder = true;
            foreach (var fieldName in plan.FieldForArgument)
            {
                if (!seeds.TryGetValue(fieldName, out var run) || !IsHoistableRun(instructions, run))
                {
                    hoistable = false;
                    break;
                }

                multiPush |= run.Count > 1;
                inOrder &= run.Start > lastStart;
                lastStart = run.Start;
                for (var index = 0; index < run.Count; index++)
                    pushes.Add((instructions[run.Start + index].OpCode, instructions[run.Start + index].Operand));
            }

            // Every seeded field other than the state must come from an argument.
            if (!hoistable || seeds.Count != plan.FieldForArgument.Length + 1)
                continue;

            // Seed values of more than one instruction are only moved when they keep their order.
            if (multiPush && !inOrder)
                continue;

            if (!OnlyUsedInside(instructions, head, i, machineLocal, builderLocals, out var taskAt, out var fetchAt))
                continue;

            // A branch into the window past its head would skip the arguments the new call evaluates.
            if (!EnteredOnlyAtHead(body, head, i, fetchAt, taskAt))
                continue;

            var returnType = plan.Kickoff.Signature!.ReturnType;
            var returnsTask = returnType.FullName != "System.Void";
            if (taskAt >= 0 && !(returnsTask && returnType.FullName == TaskTypeAt(instructions, taskAt)))
                continue;

            CilLocalVariable? savedTask = null;
            if (taskAt >= 0)
            {
                savedTask = new CilLocalVariable(returnType);
                body.LocalVariables.Add(savedTask);
            }

            var replacement = pushes.Count + 1 + (returnsTask ? 1 : 0);
            if (replacement > i - head + 1)
                continue;

            if (taskAt >= 0)
            {
                // The later fetch of the builder's task reads the kickoff's returned task instead.
                for (var n = fetchAt; n < taskAt; n++)
                {
                    instructions[n].OpCode = CilOpCodes.Nop;
                    instructions[n].Operand = null;
                }
                instructions[taskAt].OpCode = CilOpCodes.Ldloc;
                instructions[taskAt].Operand = savedTask;
            }

            var at = head;
            foreach (var (opCode, operand) in pushes)
            {
                instructions[at].OpCode = opCode;
                instructions[at].Operand = operand;
                at++;
            }

            instructions[at].OpCode = CilOpCodes.Call;
            instructions[at].Operand = InlinedKickoffRefolding.SelfReference(plan.Kickoff);
            at++;

            if (returnsTask)
            {
                instructions[at].OpCode = savedTask is not null ? CilOpCodes.Stloc : CilOpCodes.Pop;
                instructions[at].Operand = savedTask;
                at++;
            }

            for (var s = i; s >= at; s--)
                instructions.RemoveAt(s);

            instructions.CalculateOffsets();
            maxStackGrew = Math.Max(maxStackGrew, plan.FieldForArgument.Length - 2 + (multiPush ? 1 : 0));
            SitesRefolded++;

            // Continue right after the new call.
            i = at - 1;
        }

        if (maxStackGrew > 0)
            body.MaxStack += maxStackGrew;
    }

    /// <summary>
    /// Reads backwards from the Start call through the field seeds and the builder's setup, to where the inlined
    /// window begins.
    /// </summary>
    /// <returns>Whether any field seed was found; <paramref name="head"/> is the window's first instruction.</returns>
    private static bool TryReadWindow(CilInstructionCollection target, int startAt, TypeDefinition machine, out int head, out CilLocalVariable? machineLocal, out List<CilLocalVariable> builderLocals, out Dictionary<string, SeedRun> seeds)
    {
        head = -1;
        machineLocal = null;
        builderLocals = [];
        seeds = new Dictionary<string, SeedRun>(StringComparer.Ordinal);

        if (startAt < 2 || !IsAddressOf(target[startAt - 1], out var machineTaken) || machineTaken is null || machineTaken.VariableType?.Name?.ToString() != machine.Name?.ToString())
            return false;

        machineLocal = machineTaken;
        var cursor = startAt - 2;
        // Start is called on a builder local of its own, or on the machine's builder field.
        if (IsAddressOf(target[cursor], out var builderTaken) && builderTaken is not null)
            builderLocals.Add(builderTaken);
        else if (cursor >= 1 && IsBuilderField(target[cursor], CilCode.Ldflda, machine) && IsAddressOf(target[cursor - 1], out var owner) && owner == machineLocal)
            cursor--;
        else
            return false;
        while (true)
        {
            // The builder field seeded from Create(), straight or through a local Create() set.
            if (cursor >= 3 && IsBuilderField(target[cursor - 1], CilCode.Stfld, machine) && IsAddressOf(target[cursor - 3], out var seeded) && seeded == machineLocal
                && (IsBuilderCreate(target[cursor - 2]) || target[cursor - 2].IsLdloc() && target[cursor - 2].Operand is CilLocalVariable))
            {
                if (target[cursor - 2].Operand is CilLocalVariable created)
                    builderLocals.Add(created);
                cursor -= 3;
                continue;
            }

            if (MatchSeed(target, cursor, machineLocal, machine, seeds, out var consumed))
            {
                cursor -= consumed;
                continue;
            }

            if (cursor >= 2 && target[cursor - 1].OpCode.Code == CilCode.Initobj && IsAddressOfLocal(target[cursor - 2], builderLocals))
            {
                cursor -= 2;
                continue;
            }

            if (cursor >= 2 && target[cursor - 1].IsStloc() && target[cursor - 1].Operand is CilLocalVariable builderCopy && IsBuilderCreate(target[cursor - 2]))
            {
                builderLocals.Add(builderCopy);
                cursor -= 2;
                continue;
            }

            if (cursor >= 3 && target[cursor - 1].IsStloc() && target[cursor - 1].Operand is CilLocalVariable copiedBuilder && builderLocals.Contains(copiedBuilder))
            {
                var create = target[cursor - 2].OpCode.Code;
                if (create is CilCode.Ldfld or CilCode.Ldflda && IsAddressOfLocal(target[cursor - 3], builderLocals))
                {
                    cursor -= 3;
                    continue;
                }
            }

            if (!MatchSeed(target, cursor, machineLocal, machine, seeds, out consumed))
                break;
            cursor -= consumed;
        }

        head = cursor;
        return seeds.Count > 0;
    }

    private static bool MatchSeed(CilInstructionCollection target, int end, CilLocalVariable machineLocal, TypeDefinition machine, Dictionary<string, SeedRun> seeds, out int consumed)
    {
        consumed = 0;
        if (end < 3 || target[end - 1].OpCode.Code != CilCode.Stfld || target[end - 1].Operand is not IFieldDescriptor field
            || field.DeclaringType?.Name?.ToString() != machine.Name?.ToString() || field.Name?.ToString() is not { } fieldName)
            return false;

        for (var distance = 1; distance <= MaxSeedValueLength && end - 2 - distance >= 0; distance++)
        {
            if (!IsAddressOf(target[end - 2 - distance], out var taken) || taken != machineLocal)
                continue;

            var run = new SeedRun(end - 1 - distance, distance);
            if (!IsHoistableRun(target, run))
                return false;

            consumed = distance + 2;
            return seeds.TryAdd(fieldName, run);
        }
        return false;
    }

    private static bool IsHoistableRun(CilInstructionCollection target, SeedRun run) => run.Count >= 1 && IsSideEffectFreePush(target[run.Start]) && Enumerable.Range(run.Start + 1, run.Count - 1).All(i => target[i].OpCode.Code is CilCode.Ldfld or CilCode.Ldflda);

    /// <summary>
    /// Whether the machine and builder locals the window uses are left alone outside it, apart from one later fetch
    /// of the builder's task or a fresh setup of the builder local, and no machine field is touched outside it.
    /// </summary>
    /// <param name="taskAt">The index of the builder's <c>get_Task</c> call, or -1 if there is none.</param>
    /// <param name="fetchAt">The index of the fetch's first instruction (the builder's address).</param>
    private static bool OnlyUsedInside(CilInstructionCollection target, int head, int startAt, CilLocalVariable machineLocal, List<CilLocalVariable> builderLocals, out int taskAt, out int fetchAt)
    {
        taskAt = fetchAt = -1;
        var taskCrossesMultiPush = false;
        for (var i = 0; i < target.Count; i++)
        {
            if (i >= head && i <= startAt)
                continue;

            // Or fetching the task of the machine's builder field.
            if (i + 2 < target.Count && i > startAt && taskAt < 0 && !taskCrossesMultiPush && IsAddressOf(target[i], out var owner) && owner == machineLocal
                && IsBuilderField(target[i + 1], CilCode.Ldflda, machineLocal.VariableType) && IsBuilderGetTask(target[i + 2]))
            {
                fetchAt = i;
                taskAt = i += 2;
                continue;
            }

            if (target[i].Operand is IFieldDescriptor field && field.DeclaringType?.Name?.ToString() == machineLocal.VariableType?.Name?.ToString())
                return false;

            if (target[i].Operand is not CilLocalVariable local || (local != machineLocal && !builderLocals.Contains(local)))
                continue;

            if (local == machineLocal)
                return false;

            // The one use allowed after the window: fetching the builder's task.
            if (i + 1 < target.Count && IsBuilderGetTask(target[i + 1]) && taskAt < 0 && !taskCrossesMultiPush && i > startAt)
            {
                fetchAt = i;
                taskAt = i + 1;
                continue;
            }

            if (i < head)
                return false;

            // The builder local set up afresh for another kickoff; later uses belong to that one.
            if (SeedsBuilder(target, i))
            {
                taskCrossesMultiPush = true;
                continue;
            }

            if (!taskCrossesMultiPush)
                return false;
        }

        return true;
    }

    private static string? TaskTypeAt(CilInstructionCollection target, int taskAt) => (target[taskAt].Operand as IMethodDescriptor)?.Signature?.ReturnType?.FullName;

    private static bool SeedsBuilder(CilInstructionCollection target, int at)
    {
        if (target[at].OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca)
        {
            // The builder cleared in place, or its address handed to another Start call.
            if (at + 1 < target.Count && target[at + 1].OpCode.Code == CilCode.Initobj)
                return true;

            if (at + 2 < target.Count && IsAddressOf(target[at + 1], out _) && StartedMachine(target[at + 2]) is not null)
                return true;
        }

        return target[at].IsStloc() && at >= 1 && IsBuilderCreate(target[at - 1]);
    }

    /// <summary>Whether <paramref name="instruction"/> is <paramref name="code"/> on the machine's async method builder field.</summary>
    private static bool IsBuilderField(CilInstruction instruction, CilCode code, ITypeDescriptor machine) => instruction.OpCode.Code == code
        && instruction.Operand is IFieldDescriptor field && field.Signature?.FieldType.Namespace?.ToString() == CompilerServices && field.DeclaringType?.Name?.ToString() == machine.Name?.ToString();

    private static bool IsBuilderCreate(CilInstruction instruction) => instruction.OpCode.Code == CilCode.Call && instruction.Operand is IMethodDescriptor { Name.Value: "Create" } method && method.DeclaringType?.Namespace?.ToString() == CompilerServices;

    private static bool IsBuilderGetTask(CilInstruction instruction) => instruction.OpCode.Code == CilCode.Call && instruction.Operand is IMethodDescriptor { Name.Value: "get_Task" } method && method.DeclaringType?.Namespace?.ToString() == CompilerServices;

    private static bool IsAddressOf(CilInstruction instruction, out CilLocalVariable? local) => (local = instruction.Operand as CilLocalVariable) != null && instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S;

    private static bool IsAddressOfLocal(CilInstruction instruction, List<CilLocalVariable> locals) => IsAddressOf(instruction, out var local) && local is not null && locals.Contains(local);

    /// <summary>
    /// The state machine a builder starts, read from <c>Start&lt;TStateMachine&gt;(ref builder)</c>.
    /// </summary>
    private static TypeDefinition? StartedMachine(CilInstruction instruction)
    {
        if (instruction.OpCode.Code != CilCode.Call || instruction.Operand is not IMethodDescriptor { Name.Value: "Start" } method || method.DeclaringType?.Namespace?.ToString() != CompilerServices)
            return null;

        return (method as MethodSpecification)?.Signature?.TypeArguments.FirstOrDefault()?.GetUnderlyingTypeDefOrRef() as TypeDefinition;
    }

    private static bool IsSideEffectFreePush(CilInstruction instruction) => instruction.IsLdloc() || instruction.IsLdarg() || instruction.OpCode.Code is >= CilCode.Ldnull and <= CilCode.Ldc_R8 or CilCode.Ldstr;

    private static int ArgumentIndex(CilInstruction load) => load.OpCode.Code switch
    {
        CilCode.Ldarg_0 => 0,
        CilCode.Ldarg_1 => 1,
        CilCode.Ldarg_2 => 2,
        CilCode.Ldarg_3 => 3,
        CilCode.Ldarg or CilCode.Ldarg_S => (load.Operand as Parameter)?.MethodSignatureIndex ?? -1,
        _ => -1
    };

    /// <summary>
    /// Whether no branch or exception handler boundary lands inside the window past its head, or on the task fetch
    /// that follows it.
    /// </summary>
    private static bool EnteredOnlyAtHead(CilMethodBody body, int head, int startAt, int fetchAt, int taskAt)
    {
        var instructions = body.Instructions;
        instructions.CalculateOffsets();

        var start = instructions[head].Offset;
        var end = instructions[startAt].Offset;
        var tailStart = taskAt >= 0 ? instructions[fetchAt].Offset : -1;
        var tailEnd = taskAt >= 0 ? instructions[taskAt].Offset : -1;

        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in (ICilLabel?[])[handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart])
                if (label is not null && ((label.Offset >= start && label.Offset <= end) || (tailStart >= 0 && label.Offset > tailStart && label.Offset <= tailEnd)))
                    return false;

        // A branch onto the head itself is fine; any target further inside the window is not.
        var interior = instructions[head + 1].Offset;
        for (var i = 0; i < instructions.Count; i++)
        {
            if (i >= head && i <= startAt)
                continue;
            var operand = instructions[i].Operand;
            if (operand is ICilLabel one
                ? Inside(one, interior, end, tailStart, tailEnd)
                : operand is IList<ICilLabel> many && many.Any(l => Inside(l, interior, end, tailStart, tailEnd)))
                return false;
        }

        return true;
    }

    private static bool Inside(ICilLabel label, int interior, int end, int tailStart, int tailEnd) => label.Offset >= interior && label.Offset <= end || (tailStart >= 0 && label.Offset > tailStart && label.Offset <= tailEnd);

    private sealed record Plan(MethodDefinition Kickoff, string[] FieldForArgument) { }

    private readonly record struct SeedRun(int Start, int Count) { }
}
