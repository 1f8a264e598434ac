using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using System.Collections.Generic;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Folds the temporary that holds a newly constructed object back into the run of member assignments or
/// <c>Add</c> calls that initialize it.
/// <list type="bullet">
///   <item>
///   <description>When the run ends with a load of the temporary, the store of the <c>newobj</c> and that final load
///   are removed and the loads before each step become <c>dup</c>.</description>
///   </item>
///   <item>
///   <description>When the run is made of <c>Add</c> calls on a type implementing <c>IEnumerable</c> and the
///   temporary is read later, the store of the <c>newobj</c> is moved after the last call and the loads before each
///   call become <c>dup</c>.</description>
///   </item>
/// </list>
/// Nothing is folded across branch targets, pinned instructions or protected regions.
/// </summary>
public static class ObjectInitializerSpelling
{
    // The longest stretch of instructions searched for the call or field store that completes one initializer step.
    private const int MaxSetterLength = 24;

    public static void Run(CilMethodBody body)
    {
        var instructions = body.Instructions;

        if (instructions.Count < 5 || body.LocalVariables.Count == 0)
            return;

        instructions.CalculateOffsets();

        var entered = EmptyDiscardElimination.CollectBranchTargets(body);
        var pinned = EmptyDiscardElimination.CollectPinnedInstructions(body);
        var accessors = CountLocalAccesses(body);
        var protectedSpans = CollectProtectedSpans(body);

        List<CilInstruction>? removed = null;
        List<CilInstruction>? duplicated = null;
        List<(CilInstruction After, CilInstruction Instruction)>? inserted = null;

        for (var index = 0; index + 3 < instructions.Count; index++)
        {
            // Constructors of compiler-generated types (names starting with '<') are left alone.
            if (instructions[index].OpCode.Code != CilCode.Newobj
                || instructions[index].Operand is not IMethodDescriptor { DeclaringType.Name: { } } construction
                || construction.DeclaringType!.Name!.ToString().StartsWith('<')
                || !IsStore(instructions[index + 1]))
            {
                continue;
            }

            var local = LocalOf(instructions[index + 1], body);

            // The temporary has to be stored exactly once and never have its address taken.
            if (local == null
                || !accessors.TryGetValue(local, out var counts)
                || counts.Stores != 1
                || counts.LoadsForAddress != 0)
            {
                continue;
            }

            var uses = counts.Uses;
            var measured = MeasureRun(body, index, local, uses, entered, pinned, protectedSpans, ref removed, ref duplicated, ref inserted);

            if (measured > 0)
                index = measured;
        }

        if (removed == null || duplicated == null)
            return;

        foreach (var extra in duplicated)
        {
            extra.OpCode = CilOpCodes.Dup;
            extra.Operand = null;
        }

        if (inserted != null)
        {
            foreach (var (after, store) in inserted)
                instructions.Insert(instructions.IndexOf(after) + 1, store);
        }

        foreach (var instruction in removed)
            instructions.Remove(instruction);

        RedundantTemporaryElimination.RemoveUnusedDeclarations(body);
        instructions.CalculateOffsets();
    }

    private static int MeasureRun(
        CilMethodBody body,
        int index,
        CilLocalVariable slot,
        int loads,
        HashSet<CilInstruction> entered,
        HashSet<CilInstruction> pinned,
        List<(int First, int Last)> protectedSpans,
        ref List<CilInstruction>? removed,
        ref List<CilInstruction>? duplicated,
        ref List<(CilInstruction After, CilInstruction Instruction)>? inserted)
    {
        var instructions = body.Instructions;

        // The loads of the temporary that each begin one initializer step.
        var setters = new List<CilInstruction>();

        // The members assigned so far; assigning one twice ends the run.
        var keys = new HashSet<string>(System.StringComparer.Ordinal);

        // Whether the run is a collection initializer made of 'Add' calls.
        var hasAdd = false;

        var position = index + 2;

        while (position < instructions.Count && IsLoad(instructions[position], body, slot))
        {
            var end = FindSetter(body, position + 1, slot);

            if (end < 0)
                break;

            // 'Add' calls and member assignments do not mix in one run.
            if (IsAdder(instructions[end], body.Owner?.DeclaringType?.DeclaringModule))
            {
                if (keys.Count > 0)
                    break;

                hasAdd = true;
            }
            else
            {
                if (hasAdd)
                    break;

                var key = MemberOf(instructions[end]);

                if (key == null || !keys.Add(key))
                    break;
            }

            setters.Add(instructions[position]);
            position = end + 1;
        }

        if (setters.Count == 0 || position >= instructions.Count)
            return -1;

        var replacesSlot = false;
        CilInstruction? restoredStore = null;

        if (IsLoad(instructions[position], body, slot))
        {
            // The run ends on the last load of the temporary, whose value must not be read through right away.
            if (loads != setters.Count + 1 || position + 1 >= instructions.Count || ReadsThroughValue(instructions[position + 1]))
                return -1;
        }
        else
        {
            // Otherwise only a collection initializer whose temporary is still read later is folded; the store is
            // put back after the last call.
            if (!hasAdd || loads == setters.Count)
                return -1;

            position--;
            replacesSlot = true;

            // Nothing is folded across a protected region.
            if (System.Linq.Enumerable.Any(protectedSpans, range => range.First <= position && index <= range.Last))
                return -1;

            if (FoldsTheLocalForm(body, instructions[index]))
                return -1;

            restoredStore = new CilInstruction(CilOpCodes.Stloc, slot);
        }

        for (var step = index; step <= position; step++)
        {
            if (entered.Contains(instructions[step]) || pinned.Contains(instructions[step]))
                return -1;
        }

        removed ??= new List<CilInstruction>();
        duplicated ??= new List<CilInstruction>();

        removed.Add(instructions[index + 1]);
        duplicated.AddRange(setters);

        if (restoredStore != null)
            (inserted ??= new List<(CilInstruction, CilInstruction)>()).Add((instructions[position], restoredStore));
        else
            removed.Add(instructions[position]);

        return position;
    }

    private static bool FoldsTheLocalForm(CilMethodBody body, CilInstruction construction)
    {
        var method = body.Owner;

        // Constructors and compiler-generated methods or types keep their temporaries.
        if (method == null || method.IsConstructor || IsCompilerGenerated(method.CustomAttributes)
            || (method.DeclaringType is { } declaring && IsCompilerGenerated(declaring.CustomAttributes)))
        {
            return true;
        }

        var resolved = construction.Operand is IMethodDescriptor constructor ? constructor.DeclaringType : null;

        if (resolved == null)
            return false;

        var module = method.DeclaringType?.DeclaringModule;

        TypeDefinition? definition;

        try
        {
            definition = resolved as TypeDefinition;

            if (definition == null && module != null)
            {
                var reference = resolved.ToTypeDefOrRef();

                if (reference != null)
                    module.RuntimeContext.ResolveType(reference, module, out definition);
            }
        }
        catch
        {
            return true;
        }

        if (definition == null)
            return true;

        // Types with init-only setters are left alone.
        foreach (var property in definition.Properties)
        {
            if (property.SetMethod?.Signature?.ReturnType is CustomModifierTypeSignature { ModifierType.Name: { } name }
                && name.ToString() == "IsExternalInit")
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsCompilerGenerated(IList<CustomAttribute> attributes)
    {
        foreach (var attribute in attributes)
        {
            if (attribute.Constructor?.DeclaringType?.Name?.ToString() == "CompilerGeneratedAttribute")
                return true;
        }

        return false;
    }

    private static List<(int First, int Last)> CollectProtectedSpans(CilMethodBody body)
    {
        var spans = new List<(int First, int Last)>();

        foreach (var handler in body.ExceptionHandlers)
        {
            foreach (var (starts, ends) in new[]
            {
                (handler.TryStart, handler.TryEnd),
                (handler.HandlerStart, handler.HandlerEnd),
                (handler.FilterStart, handler.HandlerStart)
            })
            {
                if (starts is not CilInstructionLabel { Instruction: { } first })
                    continue;

                var last = ends is CilInstructionLabel { Instruction: { } closing }
                    ? body.Instructions.IndexOf(closing)
                    : body.Instructions.Count;

                if (body.Instructions.IndexOf(first) is var start and >= 0)
                    spans.Add((start, last < 0 ? body.Instructions.Count : last));
            }
        }

        return spans;
    }

    private static bool IsAdder(CilInstruction element, ModuleDefinition? module)
    {
        // An 'Add' taking arguments, declared on a type that implements IEnumerable.
        if (element.Operand is not IMethodDescriptor { Name: { } name, Signature.ParameterTypes.Count: > 0 } method
            || name.ToString() != "Add")
        {
            return false;
        }

        return ImplementsEnumerable(method.DeclaringType, module);
    }

    private static bool ImplementsEnumerable(ITypeDescriptor? root, ModuleDefinition? module)
    {
        if (root == null || module == null)
            return false;

        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var queue = new Queue<ITypeDescriptor>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            var next = queue.Dequeue();
            var name = next.FullName;

            if (name.StartsWith("System.Collections.IEnumerable", System.StringComparison.Ordinal)
                || name.StartsWith("System.Collections.Generic.IEnumerable", System.StringComparison.Ordinal))
            {
                return true;
            }

            if (!seen.Add(name) || seen.Count > 64)
                continue;

            TypeDefinition? definition;

            try
            {
                definition = next as TypeDefinition;

                if (definition == null)
                {
                    var reference = next.ToTypeDefOrRef();

                    if (reference != null)
                        module.RuntimeContext.ResolveType(reference, module, out definition);
                }
            }
            catch
            {
                definition = null;
            }

            if (definition == null)
                continue;

            if (definition.BaseType != null)
                queue.Enqueue(definition.BaseType);

            foreach (var implementation in definition.Interfaces)
            {
                if (implementation.Interface != null)
                    queue.Enqueue(implementation.Interface);
            }
        }

        return false;
    }

    /// <returns>
    /// The index of the field store or call that completes the initializer step beginning before
    /// <paramref name="index"/>, or -1 when there is none within reach.
    /// </returns>
    private static int FindSetter(CilMethodBody body, int index, CilLocalVariable slot)
    {
        var instructions = body.Instructions;
        var height = 1;

        for (var step = 0; step < MaxSetterLength && index < instructions.Count; step++, index++)
        {
            var instruction = instructions[index];

            // Only calls and instructions that fall through can lie inside one step.
            if (instruction.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next))
                return -1;

            // A further load of the temporary ends the step.
            if (step > 0 && IsLoad(instruction, body, slot))
                return -1;

            if (height == 2 && instruction.OpCode.Code == CilCode.Stfld)
                return index;

            // An instance call returning nothing that takes the receiver and its arguments off the stack; it takes a
            // single argument unless it is an 'Add'.
            if (instruction.OpCode.Code is CilCode.Callvirt or CilCode.Call
                && instruction.Operand is IMethodDescriptor { Signature: { } signature, Name: { } name }
                && signature.HasThis
                && !signature.ReturnsValue
                && height == signature.ParameterTypes.Count + 1
                && (signature.ParameterTypes.Count == 1 || name.ToString() == "Add"))
            {
                return index;
            }

            height += instruction.GetStackPushCount() - instruction.GetStackPopCount(body);

            if (height < 1)
                return -1;
        }

        return -1;
    }

    /// <summary>
    /// A key for the field or property a step assigns, or null when the step is neither a field store nor a property
    /// setter call.
    /// </summary>
    private static string? MemberOf(CilInstruction setter)
    {
        if (setter.OpCode.Code == CilCode.Stfld)
            return setter.Operand is IFieldDescriptor field ? "F" + field.FullName : null;

        return setter.Operand is IMethodDescriptor { Name: { } name } method && name.ToString().StartsWith("set_", System.StringComparison.Ordinal)
            ? "P" + method.FullName
            : null;
    }

    /// <summary>
    /// Whether the instruction after the final load reads a field of the value or calls a parameterless instance
    /// method on it.
    /// </summary>
    private static bool ReadsThroughValue(CilInstruction next) =>
        next.OpCode.Code is CilCode.Ldfld or CilCode.Ldflda
        || (next.OpCode.Code is CilCode.Call or CilCode.Callvirt
            && next.Operand is IMethodDescriptor { Signature.HasThis: true, Signature.ParameterTypes.Count: 0 });

    private static Dictionary<CilLocalVariable, (int Stores, int Uses, int LoadsForAddress)> CountLocalAccesses(CilMethodBody body)
    {
        var counts = new Dictionary<CilLocalVariable, (int Stores, int Uses, int LoadsForAddress)>();

        foreach (var local in body.LocalVariables)
            counts[local] = (0, 0, 0);

        foreach (var instruction in body.Instructions)
        {
            if (!IsLocalAccess(instruction.OpCode.Code))
                continue;

            var local = instruction.GetLocalVariable(body.LocalVariables);

            if (local == null || !counts.TryGetValue(local, out var tally))
                continue;

            counts[local] = instruction.OpCode.Code switch
            {
                CilCode.Ldloca or CilCode.Ldloca_S => (tally.Stores, tally.Uses, tally.LoadsForAddress + 1),
                _ when IsStore(instruction) => (tally.Stores + 1, tally.Uses, tally.LoadsForAddress),
                _ when IsLoadCode(instruction.OpCode.Code) => (tally.Stores, tally.Uses + 1, tally.LoadsForAddress),
                _ => tally
            };
        }

        return counts;
    }

    private static CilLocalVariable? LocalOf(CilInstruction instruction, CilMethodBody body) =>
        IsLocalAccess(instruction.OpCode.Code) ? instruction.GetLocalVariable(body.LocalVariables) : null;

    private static bool IsLocalAccess(CilCode code) =>
        IsLoadCode(code) || code is CilCode.Stloc or CilCode.Stloc_S or CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Ldloca or CilCode.Ldloca_S;

    private static bool IsStore(CilInstruction instruction) =>
        instruction.OpCode.Code is CilCode.Stloc or CilCode.Stloc_S or CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3;

    private static bool IsLoadCode(CilCode code) =>
        code is CilCode.Ldloc or CilCode.Ldloc_S or CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3;

    private static bool IsLoad(CilInstruction instruction, CilMethodBody body, CilLocalVariable slot) =>
        IsLoadCode(instruction.OpCode.Code) && LocalOf(instruction, body) == slot;
}
