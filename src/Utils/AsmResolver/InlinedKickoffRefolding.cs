using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Finds spans where a compiler generated state machine's kickoff method has been inlined into a
/// caller: the machine is constructed, the arguments are copied onto it and the result is stored
/// in a local.
/// <para>
/// Every such span is rewritten into a call of the kickoff method itself plus a retyping of the
/// result local to the kickoff's return type.
/// </para>
/// <para>
/// Every precondition is checked before anything is mutated; a span that fails one is left
/// alone.
/// </para>
/// </summary>
public static class InlinedKickoffRefolding
{
    private const string StateField = "<>1__state";

    public static int SitesRefolded { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        IteratorYieldStateOrdering.Run(modules);
        IteratorInterfaceForwarding.Run(modules);
        AsyncNullGuardRefolding.Run(modules);
        AsyncAwaitPreludeOrdering.Run(modules);
        AsyncSingleAwaitOrdering.Run(modules);
        SitesRefolded = 0;
        foreach (var module in modules)
        {
            var kickoffs = IndexKickoffs(module);
            if (kickoffs.Count == 0)
                continue;

            foreach (var type in module.GetAllTypes())
            foreach (var method in type.Methods)
                if (method.CilMethodBody is { } body)
                    Refold(body, method, kickoffs);
        }
    }

    /// <summary>
    /// Every compiler generated kickoff method, keyed by the machine type it constructs.
    /// The kickoff is the only method in a generated type's parent that builds its own machine.
    /// </summary>
    private static Dictionary<TypeDefinition, KickoffPlan> IndexKickoffs(ModuleDefinition module)
    {
        var result = new Dictionary<TypeDefinition, KickoffPlan>();

        foreach (var type in module.GetAllTypes())
        foreach (var machine in type.NestedTypes)
        {
            if (!machine.Fields.Any(f => f.Name?.Value == StateField))
                continue;

            MethodDefinition? maker = null;
            var unique = true;

            foreach (var method in type.Methods)
                if (ConstructsAndReturns(method, machine))
                {
                    if (maker is not null)
                    {
                        // Two builders for the same machine: cannot attribute spans by type alone.
                        unique = false;
                        break;
                    }
                    maker = method;
                }

            if (unique && maker is not null && PlanFor(maker) is { } plan)
                result[machine] = plan;
        }

        return result;
    }

    private static KickoffPlan? PlanFor(MethodDefinition kickoff)
    {
        var source = kickoff.CilMethodBody!.Instructions;
        var receiverAt = -1;
        var argumentAt = new int[kickoff.Parameters.Count];
        Array.Fill(argumentAt, -1);

        for (var i = 0; i < source.Count; i++)
        {
            if (!source[i].IsLdarg())
                continue;

            var index = ArgumentIndex(source[i]);
            if (index < 0)
                return null;

            // For an instance kickoff, argument 0 is `this` — when one is copied on, that is
            // the receiver, not a parameter value.
            if (!kickoff.IsStatic && index == 0)
            {
                if (receiverAt >= 0)
                    return null;
                receiverAt = i;
                continue;
            }

            var parameterIndex = kickoff.IsStatic ? index : index - 1;
            if (parameterIndex >= argumentAt.Length || argumentAt[parameterIndex] >= 0)
                return null;

            // Only a copy straight into the machine's field of the same type is a copy of this
            // argument — anything else here is not a kickoff.
            if (i + 1 >= source.Count
                || source[i + 1].OpCode.Code != CilCode.Stfld
                || source[i + 1].Operand is not IFieldDescriptor field
                || field.Signature?.FieldType?.FullName != kickoff.Parameters[parameterIndex].ParameterType?.FullName)
            {
                return null;
            }

            argumentAt[parameterIndex] = i;
        }

        // An instance kickoff with no `this` argument cannot construct a machine at all.
        if (!kickoff.IsStatic && receiverAt < 0)
            return null;

        // Every parameter has to be copied, or a span might rely on whatever the target local
        // left in an uncopied field.
        return argumentAt.Any(a => a < 0) ? null : new KickoffPlan(kickoff, receiverAt, argumentAt);
    }

    private static int ArgumentIndex(CilInstruction load) => load.OpCode.Code switch
    {
        CilCode.Ldarg_0 => 0,
        CilCode.Ldarg_1 => 1,
        CilCode.Ldarg_2 => 2,
        CilCode.Ldarg_3 => 3,
        CilCode.Ldarg_S or CilCode.Ldarg => (load.Operand as Parameter)?.MethodSignatureIndex ?? -1,
        _ => -1,
    };

    /// <summary>
    /// A construct/fill/return kickoff: stores only its own machine's fields and returns what the
    /// construction produced. Checked structurally because kickoffs have no name to match on.
    /// </summary>
    private static bool ConstructsAndReturns(MethodDefinition method, TypeDefinition machine)
    {
        var source = method.CilMethodBody?.Instructions;
        if (source is null || source.Count < 4)
            return false;
        if (source[^1].OpCode.Code != CilCode.Ret || !source[^2].IsLdloc())
            return false;

        var constructions = 0;
        foreach (var instruction in source)
        {
            switch (instruction.OpCode.Code)
            {
                case CilCode.Newobj:
                    if (Constructed(instruction.Operand as IMethodDescriptor) != machine)
                        return false;
                    constructions++;
                    break;

                case CilCode.Stfld or CilCode.Ldfld:
                    if ((instruction.Operand as IFieldDescriptor)?.DeclaringType?.Name != machine.Name)
                        return false;
                    break;

                case CilCode.Nop:
                case >= CilCode.Ldc_I4_M1 and <= CilCode.Ldc_I4:
                case CilCode.Dup:
                case CilCode.Ret:
                    break;

                default:
                    // Locals and arguments. Anything else — a call, a branch, arithmetic — is real
                    // method logic, which is not how a kickoff is shaped.
                    if (!instruction.IsLdloc() && !instruction.IsStloc() && !instruction.IsLdarg())
                        return false;
                    break;
            }
        }

        // One construction and no handlers.
        return constructions == 1 && method.CilMethodBody!.ExceptionHandlers.Count == 0;
    }

    private static void Refold(CilMethodBody body, MethodDefinition method, Dictionary<TypeDefinition, KickoffPlan> kickoffs)
    {
        var target = body.Instructions;
        var widest = 0;

        for (var head = 0; head < target.Count; head++)
        {
            if (target[head].OpCode.Code != CilCode.Newobj)
                continue;
            if (Constructed(target[head].Operand as IMethodDescriptor) is not { } type
                || !kickoffs.TryGetValue(type, out var plan))
            {
                continue;
            }

            var kickoff = plan.Kickoff;
            // The kickoff itself and the machine's own methods are never rewritten.
            if (kickoff == method || method.DeclaringType == type)
                continue;

            var source = kickoff.CilMethodBody!.Instructions;
            var created = IndexOfNewobj(source);
            var length = source.Count - 2;
            // Where the span extends to backwards, over the argument copies.
            var start = head - created;
            if (created < 0 || start < 0 || start + length > target.Count)
                continue;

            // The span has exactly the kickoff's shape and its bindings are consistent.
            if (!Matches(target, start, source, length, plan,
                         out var fed, out var argumentAt, out var caught))
                continue;

            // A receiver must be loaded from something of the kickoff's own type.
            if (fed >= 0 && !IsReceiverFor(target[fed], method, kickoff))
                continue;

            // Rewriting a span that is also entered a second way — from a branch into its middle,
            // or from an exception handler — would hand that entry a changed push discipline.
            // The pass declines to touch anything it cannot account for completely.
            if (TouchesMachineOutside(target, start, length, type))
                continue;
            if (caught < 0 || !EnteredOnlyAtHead(body, start, length))
                continue;

            var local = target[caught].Operand as CilLocalVariable;
            if (local is null || local.VariableType?.Name != type.Name)
                continue;

            var returned = kickoff.Signature?.ReturnType;
            if (returned is null || !CanRetypeConstructionLocal(body, local, returned, start, length))
                continue;

            // Retype the construction local to the kickoff's result type, so the local holds the
            // call's result directly.
            var replacement = new List<(CilOpCode Opcode, object? Operand)>();
            if (fed >= 0)
                replacement.Add((target[fed].OpCode, target[fed].Operand));
            foreach (var at in argumentAt)
                replacement.Add((target[at].OpCode, target[at].Operand));

            var store = target[caught].OpCode;
            var storeOperand = target[caught].Operand;
            if (replacement.Count + 2 > length || replacement.Any(p => ReferenceEquals(p.Operand, storeOperand)))
                continue;

            var write = 0;
            foreach (var (opcode, operand) in replacement)
            {
                target[start + write].OpCode = opcode;
                target[start + write].Operand = operand;
                write++;
            }
            target[start + write].OpCode = CilOpCodes.Call;
            target[start + write].Operand = SelfReference(kickoff);
            write++;
            target[start + write].OpCode = store;
            target[start + write].Operand = storeOperand;
            write++;

            local.VariableType = returned;

            for (var i = start + length - 1; i >= start + write; i--)
                target.RemoveAt(i);
            target.CalculateOffsets();

            widest = Math.Max(widest, replacement.Count - 2);
            SitesRefolded++;
            // Resume scanning right after the rewritten span.
            head = start + write - 1;
        }

        if (widest > 0)
        {
            // The rewritten shape may push more values at once than the original span did.
            body.MaxStack += widest;
        }
    }

    /// <summary>
    /// Whether a construction span is an instance of the kickoff's whole shape and its bindings
    /// are consistent, walking both shapes in lock-step.
    /// </summary>
    private static bool Matches(CilInstructionCollection target, int head, CilInstructionCollection source,
        int length, KickoffPlan plan, out int receiverAt, out int[] argumentAt, out int storeAt)
    {
        receiverAt = -1;
        argumentAt = new int[plan.ArgumentAt.Length];
        storeAt = -1;

        for (var i = 0; i < length; i++)
        {
            var wanted = source[i];
            var actual = target[head + i];

            if (i == plan.ReceiverAt)
            {
                // A receiver may be a local, an incoming argument or `this`.
                if (!actual.IsLdloc() && !actual.IsLdarg())
                    return false;
                receiverAt = head + i;
                continue;
            }

            var copy = Array.IndexOf(plan.ArgumentAt, i);
            if (copy >= 0)
            {
                // An argument push is whatever the caller computed, but it must be a pure
                // load or constant.
                if (!IsSideEffectFreePush(actual))
                    return false;
                argumentAt[copy] = head + i;
                continue;
            }

            // An argument load the plan does not account for means the span is not this kickoff.
            if (wanted.IsLdarg())
                return false;

            if (wanted.IsStloc())
            {
                if (!actual.IsStloc() || storeAt >= 0)
                    return false;
                storeAt = head + i;
                continue;
            }

            if (wanted.IsLdloc())
            {
                // The kickoff reloads its own machine; the caller may reload any local.
                if (!actual.IsLdloc())
                    return false;
                continue;
            }

            if (wanted.OpCode.Code != actual.OpCode.Code)
                return false;

            // The same instruction, but with a different constructor or field: this is what keeps
            // an unrelated construction from being attributed to this kickoff.
            if (wanted.OpCode.Code is CilCode.Newobj or CilCode.Stfld
                && $"{wanted.Operand}" != $"{actual.Operand}")
            {
                return false;
            }
            // Inline integer constants must agree as well.
            if (wanted.OpCode.Code is CilCode.Ldc_I4_S or CilCode.Ldc_I4
                && $"{wanted.Operand}" != $"{actual.Operand}")
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsSideEffectFreePush(CilInstruction instruction) => instruction.IsLdloc()
        || instruction.IsLdarg()
        || instruction.OpCode.Code is >= CilCode.Ldnull and <= CilCode.Ldc_R8
            or CilCode.Ldstr;

    /// <summary>
    /// Whether anything outside the span refers to the machine type directly.
    /// </summary>
    private static bool TouchesMachineOutside(CilInstructionCollection target, int head, int length, TypeDefinition machine)
    {
        for (var i = 0; i < target.Count; i++)
        {
            if (i >= head && i < head + length)
                continue;

            switch (target[i].Operand)
            {
                case IFieldDescriptor f when f.DeclaringType?.Name == machine.Name:
                case IMethodDescriptor m when m.DeclaringType?.Name == machine.Name:
                case ITypeDescriptor t when t.Name == machine.Name:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether <paramref name="load"/> loads the kickoff's receiver rather than a copied value:
    /// a local of exactly the kickoff's type, an instance parameter of that type, or
    /// <c>this</c> in an instance method of that type.
    /// </summary>
    private static bool IsReceiverFor(CilInstruction load, MethodDefinition method, MethodDefinition kickoff)
    {
        var type = kickoff.DeclaringType?.Name?.Value;
        if (type is null)
            return false;

        if (load.Operand is CilLocalVariable local)
            return local.VariableType?.Name == type;

        if (load.Operand is Parameter parameter)
            return parameter.ParameterType?.Name == type;

        // Ldarg_0 is `this` only in an instance method.
        return load.OpCode.Code == CilCode.Ldarg_0 && !method.IsStatic && method.DeclaringType?.Name?.Value == type;
    }

    /// <summary>
    /// Whether the span can only be entered at its first instruction: no branch outside it targets
    /// any of its interior, and no handler region boundary falls inside it.
    /// </summary>
    private static bool EnteredOnlyAtHead(CilMethodBody body, int at, int count)
    {
        var instructions = body.Instructions;
        instructions.CalculateOffsets();
        var begin = instructions[at].Offset;
        var end = instructions[at + count - 1].Offset;

        foreach (var handler in body.ExceptionHandlers)
        {
            foreach (ICilLabel boundary in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
            {
                if (boundary is not null && boundary.Offset >= begin && boundary.Offset <= end)
                    return false;
            }
        }

        var interiorStart = instructions[at + 1].Offset;
        for (var i = 0; i < instructions.Count; i++)
        {
            if (i >= at && i < at + count)
                continue;

            switch (instructions[i].Operand)
            {
                case ICilLabel label when label.Offset >= interiorStart && label.Offset <= end:
                case IList<ICilLabel> { } labels when labels.Any(l => l.Offset >= interiorStart && l.Offset <= end):
                    return false;
            }
        }

        return true;
    }

    private static int IndexOfNewobj(CilInstructionCollection source)
    {
        for (var i = 0; i < source.Count; i++)
            if (source[i].OpCode.Code == CilCode.Newobj)
                return i;

        return -1;
    }

    private static TypeDefinition? Constructed(IMethodDescriptor? method)
    {
        if (method?.DeclaringType is TypeSpecification { Signature: GenericInstanceTypeSignature generic })
            return generic.GenericType as TypeDefinition;

        return method?.DeclaringType as TypeDefinition;
    }

    /// <summary>
    /// The kickoff as a call target: on a generic declaring type it is referenced through an
    /// instantiation with positional generic parameter signatures. Non-generic kickoffs — the
    /// common case — are returned directly.
    /// </summary>
    internal static IMethodDefOrRef SelfReference(MethodDefinition kickoff)
    {
        var type = kickoff.DeclaringType!;
        if (type.GenericParameters.Count == 0)
            return kickoff;

        var parameters = type.GenericParameters
            .Select((_, index) => (TypeSignature)new GenericParameterSignature(GenericParameterType.Type, index))
            .ToArray();

        return new MemberReference(
            new GenericInstanceTypeSignature(type, type.IsValueType, parameters).ToTypeDefOrRef(),
            kickoff.Name!,
            kickoff.Signature!);
    }

    /// <summary>
    /// Whether the local can be retyped to the kickoff's return type: outside the span it is never
    /// stored to or addressed, and every read of it flows straight into a place that accepts the
    /// new type and is not itself a branch target.
    /// </summary>
    internal static bool CanRetypeConstructionLocal(CilMethodBody body, CilLocalVariable local, TypeSignature returnType, int head, int length)
    {
        if (SignatureComparer.Default.Equals(local.VariableType, returnType))
            return true;

        // Retyping is only considered between reference types.
        if (returnType.IsValueType || local.VariableType.IsValueType)
            return false;

        var target = body.Instructions;
        var targets = new HashSet<int>();
        target.CalculateOffsets();
        foreach (var instruction in target)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    targets.Add(label.Offset);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var label in labels)
                        targets.Add(label.Offset);
                    break;
            }
        }
        foreach (var handler in body.ExceptionHandlers)
        {
            foreach (var label in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
            {
                if (label is not null)
                    targets.Add(label.Offset);
            }
        }

        for (var i = 0; i < target.Count; i++)
        {
            // Inside the refolded span the local is rewritten anyway.
            if (i >= head && i < head + length)
                continue;

            var instruction = target[i];
            if (!instruction.IsLdloc() && !instruction.IsStloc()
                && instruction.OpCode.Code is not (CilCode.Ldloca_S or CilCode.Ldloca))
            {
                continue;
            }
            if (instruction.GetLocalVariable(body.LocalVariables) != local)
                continue;

            // Outside the span the local may only be read, never stored to or addressed.
            if (!instruction.IsLdloc() || i + 1 >= target.Count)
                return false;

            var follower = target[i + 1];
            // A consumer that is also reached by a branch cannot be followed.
            if (targets.Contains(follower.Offset))
                return false;

            if (follower.IsStloc())
            {
                if (!Copes(follower.GetLocalVariable(body.LocalVariables)?.VariableType))
                    return false;

                continue;
            }

            switch (follower.OpCode.Code)
            {
                case CilCode.Pop:
                case CilCode.Brfalse_S:
                case CilCode.Brtrue_S:
                case CilCode.Brfalse:
                case CilCode.Brtrue:
                    continue;

                case CilCode.Ret:
                    if (!Copes(body.Owner.Signature?.ReturnType))
                        return false;

                    continue;

                case CilCode.Call or CilCode.Callvirt:
                    if (follower.Operand is not IMethodDescriptor { Signature: { } forwarded } callee)
                        return false;

                    // The value feeds the call's last parameter, or its receiver when it takes none.
                    TypeSignature? receiver;
                    if (forwarded.ParameterTypes.Count == 0)
                    {
                        receiver = forwarded.HasThis ? callee.DeclaringType?.ToTypeSignature(body.Owner.DeclaringModule?.RuntimeContext) : null;
                    }
                    else
                    {
                        receiver = forwarded.ParameterTypes[forwarded.ParameterTypes.Count - 1];
                    }

                    try
                    {
                        receiver = receiver?.InstantiateGenericTypes(GenericContext.FromMethod(callee));
                    }
                    catch
                    {
                        return false;
                    }

                    if (!Copes(receiver))
                        return false;

                    continue;

                default:
                    return false;
            }
        }

        return true;

        bool Copes(TypeSignature? destination)
        {
            if (destination is null)
                return false;
            if (SignatureComparer.Default.Equals(returnType, destination))
                return true;
            try
            {
                return returnType.IsAssignableTo(destination, body.Owner.DeclaringModule?.RuntimeContext);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The kickoff a construction span replaces, with the index of its <c>this</c> load (-1 for a
    /// static kickoff) and the index of the <c>ldarg</c> each parameter is copied from.
    /// </summary>
    private sealed record KickoffPlan(MethodDefinition Kickoff, int ReceiverAt, int[] ArgumentAt);
}
