/*
 * Replaces the tail of method bodies that repeats, instruction for instruction, the body of a
 * public parameterless non-virtual instance void method with an equivalent call to that method.
 * For each module, Run pairs each body with candidate callees taken from the types of its locals.
 * TryRecover then runs a chain of guards and, only if all pass, rewrites the body in place.
 * HasClosedVoidStack, IsFrameIndependent and SameOperand support those guards by checking stack
 * balance, an allowed opcode set and operand equality.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Recovers only exact sequence equalities: a body that should call a public parameterless void helper followed by byte-for-byte the helper body.
/// </summary>
public static class ExactInlinedSuffixRecovery
{
    /// <summary>
    /// Bodies are edited in place, and each body is rewritten at most once per call.
    /// </summary>
    public static void Run(IEnumerable<ModuleDefinition> modules)
    {
        foreach (var module in modules)
        {
            // Methods without a CIL body are kept here so that they are still indexed as callees
            // below.
            var methods = module.GetAllTypes().SelectMany(t => t.Methods).ToArray();
            // Keyed by declaring type full name because candidates are looked up by the full name
            // of a local's type.
            var byType = methods
                .Where(m => m.DeclaringType != null)
                .GroupBy(m => m.DeclaringType!.FullName)
                .ToDictionary(g => g.Key, g => g.ToArray());

            // Ascending instruction count puts callees first, since a callee must be strictly
            // shorter than its caller; a callee's own inlined tail is therefore collapsed before
            // callers are compared against it.
            foreach (var body in methods.OrderBy(m => m.CilMethodBody?.Instructions.Count ?? 0))
            {
                if (body.CilMethodBody is not { } b)
                    continue;
                var matched = false;
                // Candidates come only from local types because the receiver that replaces ldarg.0
                // must be a local of the callee's declaring type.
                foreach (var t in b.LocalVariables.Select(l => l.VariableType.FullName).Distinct())
                {
                    if (byType.TryGetValue(t, out var targets))
                    {
                        foreach (var target in targets)
                            if (TryRecover(b, target, out _))
                            {
                                matched = true;
                                break;
                            }
                        // After a match the body has been rewritten, so no further candidates are
                        // tried for it.
                        if (matched) break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// `reason` is set before each stage and keeps the name of the check that failed, or "matched"
    /// on success.
    /// </summary>
    internal static bool TryRecover(CilMethodBody body, MethodDefinition callee, out string reason)
    {
        reason = "signature";
        // The owner must also return void, because the rewrite ends its body with a bare ret after
        // the call.
        if (callee == body.Owner ||
            callee is not { IsPublic: true, IsStatic: false, IsVirtual: false, IsConstructor: false, GenericParameters.Count: 0 } targetMethod ||
            targetMethod.Signature is not { ParameterTypes.Count: 0 } targetSignature ||
            targetSignature.ReturnType.FullName != "System.Void" ||
            body.Owner.Signature?.ReturnType.FullName != "System.Void")
            return false;

        reason = "calling-convention";
        // The callee must use plain HasThis with no vararg sentinel; the owner's convention must
        // agree with its own static flag.
        if (targetSignature.Attributes != CallingConventionAttributes.HasThis ||
            targetSignature.IncludeSentinel ||
            targetSignature.SentinelParameterTypes.Count != 0 ||
            body.Owner.Signature is not { } bodySignature ||
            bodySignature.Attributes != (body.Owner.IsStatic ? CallingConventionAttributes.Default : CallingConventionAttributes.HasThis) ||
            bodySignature.IncludeSentinel ||
            bodySignature.SentinelParameterTypes.Count != 0)
            return false;

        reason = "implementation";
        if (targetMethod.ImplAttributes != MethodImplAttributes.IL || body.Owner.ImplAttributes != MethodImplAttributes.IL)
            return false;
        reason = "body";
        // At least three instructions are needed for ldarg.0, ldfld and ret. Being strictly
        // shorter leaves a prefix of at least one instruction; for example, a callee of 5 and an
        // owner of 8 give offset 3.
        if (targetMethod.CilMethodBody is not { } target ||
            target.Instructions.Count < 3 ||
            target.Instructions.Count >= body.Instructions.Count)
            return false;
        reason = "handlers";
        // Protected regions are not compared, so any handler on either side rejects the pair.
        if (target.ExceptionHandlers.Count != 0 || body.ExceptionHandlers.Count != 0)
            return false;
        reason = "local-initialization";
        if (target.InitializeLocals != body.InitializeLocals)
            return false;

        reason = "type-access";
        // Walks outward from the callee's type through its enclosing types; top-level types are
        // not checked. A level that is not nested-public, nested-assembly or
        // nested-family-or-assembly is accepted only if the owner lies somewhere inside that
        // level's enclosing type.
        for (var declaring = targetMethod.DeclaringType; declaring?.DeclaringType != null; declaring = declaring.DeclaringType)
        {
            var access = declaring.Attributes & TypeAttributes.VisibilityMask;
            var accessible = access is TypeAttributes.NestedPublic or TypeAttributes.NestedAssembly or
                TypeAttributes.NestedFamilyOrAssembly;
            if (!accessible)
            {
                bool nestedAccess = false;
                for (var owner = body.Owner.DeclaringType; owner != null; owner = owner.DeclaringType)
                {
                    if (owner == declaring.DeclaringType)
                    {
                        nestedAccess = true;
                    }
                }

                if (!nestedAccess)
                {
                    return false;
                }
            }
        }

        var targetInstructions = target.Instructions;
        var ownerInstructions = body.Instructions;
        var offset = ownerInstructions.Count - targetInstructions.Count;

        reason = "receiver";
        var type = targetMethod.DeclaringType;
        // The tail must start with ldloc of a local whose type is exactly the callee's reference
        // type from the same module; that local plays the role of `this`.
        if (type != null && !type.IsValueType &&
            type.DeclaringModule == body.Owner.DeclaringModule &&
            ownerInstructions[offset].IsLdloc() &&
            ownerInstructions[offset].GetLocalVariable(body.LocalVariables) is { } receiver &&
            SignatureComparer.Default.Equals(receiver.VariableType, type.ToTypeSignature()))
        {
        }
        else
        {
            return false;
        }
        // A callee declared in, or nested in, a generic type is rejected.
        for (var owner = type; owner != null; owner = owner.DeclaringType)
        {
            if (owner.GenericParameters.Count != 0)
            {
                return false;
            }
        }

        reason = "type-initialization";
        // Without BeforeFieldInit, a type with a static constructor has its initializer timing
        // tied to method calls, so inserting a call could change when it runs.
        if ((type.Attributes & TypeAttributes.BeforeFieldInit) == 0 &&
            type.Methods.Any(m => m.IsConstructor && m.IsStatic))
            return false;

        reason = "first-field";
        // The callee must begin by reading an instance field of its own receiver.
        if (targetInstructions[0].OpCode.Code != CilCode.Ldarg_0 ||
            targetInstructions[1].OpCode.Code != CilCode.Ldfld ||
            targetInstructions[1].Operand is not IFieldDescriptor targetField)
            return false;
        reason = "private-field";
        // That field must be a private instance field of the callee's type, and the owner must
        // belong to another type.
        if (type == body.Owner.DeclaringType ||
            !type.Fields.Any(f => f.IsPrivate && !f.IsStatic && SignatureComparer.Default.Equals(f, targetField)))
            return false;

        reason = "terminal-return";
        if (targetInstructions[^1].OpCode.Code != CilCode.Ret)
            return false;
        // Offsets are needed for the branch-target comparison below and for HasClosedVoidStack.
        targetInstructions.CalculateOffsets();
        ownerInstructions.CalculateOffsets();

        // localMap pairs callee locals with owner locals, and used prevents two callee locals from
        // sharing one owner local.
        var localMap = new Dictionary<CilLocalVariable, CilLocalVariable>();
        var used = new HashSet<CilLocalVariable>();
        for (var i = 0; i < targetInstructions.Count; i++)
        {
            var t = targetInstructions[i];
            var o = ownerInstructions[offset + i];
            reason = "receiver-use";
            // Within the tail, the receiver must keep the value it had at the tail start.
            // Therefore any address-of-local and any store to the receiver rejects the match.
            if (o.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S ||
                (o.IsStloc() && o.GetLocalVariable(body.LocalVariables) == receiver))
                return false;
            // Each ldarg.0 in the callee must line up with a reload of the same receiver local.
            if (t.OpCode.Code == CilCode.Ldarg_0)
            {
                if (!o.IsLdloc() || o.GetLocalVariable(body.LocalVariables) != receiver)
                    return false;
                continue;
            }

            reason = "argument";
            // The callee has no parameters, so any other argument access cannot be mapped.
            if (t.OpCode.Code is CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3 or
                CilCode.Ldarg_S or CilCode.Ldarga_S or CilCode.Starg_S or
                CilCode.Ldarg or CilCode.Ldarga or CilCode.Starg)
                return false;
            reason = "context-opcode";
            if (!IsFrameIndependent(t))
                return false;
            reason = "opcode";
            if (t.OpCode != o.OpCode)
                return false;
            reason = "local-bijection";
            // Example: if callee V_0 first pairs with owner V_3, then a later V_0 against V_4
            // fails, and so does V_1 against V_3 through `used`.
            if (t.IsLdloc() || t.IsStloc())
            {
                var sourceLocal = t.GetLocalVariable(target.LocalVariables);
                var targetLocal = o.GetLocalVariable(body.LocalVariables);
                if (sourceLocal == null || targetLocal == null || targetLocal == receiver ||
                    !SignatureComparer.Default.Equals(sourceLocal.VariableType, targetLocal.VariableType))
                    return false;
                if (localMap.TryGetValue(sourceLocal, out var previous))
                {
                    if (previous != targetLocal)
                        return false;
                }
                else
                {
                    if (!used.Add(targetLocal))
                        return false;
                    localMap.Add(sourceLocal, targetLocal);
                }
                continue;
            }
            reason = "branch-topology";
            // Branches must keep the same relative target. With offset 3, a callee branch to index
            // 4 must match an owner branch to owner index 7. Targets outside the callee body fail.
            if (t.Operand is ICilLabel label)
            {
                var targetIndex = targetInstructions.ToList().FindIndex(x => x.Offset == label.Offset);
                if (targetIndex >= 0 && o.Operand is ICilLabel ownerLabel && ownerLabel.Offset == ownerInstructions[offset + targetIndex].Offset)
                    continue;
                return false;
            }
            reason = "operand";
            // All remaining operands go through SameOperand; operand types it does not handle
            // reject the pair.
            if (!SameOperand(t.Operand, o.Operand))
                return false;
        }

        reason = "stack-shape";
        if (!HasClosedVoidStack(target))
            return false;

        reason = "unused-local";
        // Every callee local must occur in the tail, so the mapping covers them all.
        if (localMap.Count != target.LocalVariables.Count)
            return false;

        reason = "prefix";
        // The prefix is straight-line code with no branches, switches or exits, and it does not
        // take local addresses or touch locals mapped from the tail. The stack must be empty when
        // the tail starts, because the new call consumes only the receiver.
        var stack = 0;
        for (var i = 0; i < offset; i++)
        {
            var instruction = ownerInstructions[i];
            if (!IsFrameIndependent(instruction) || instruction.Operand is ICilLabel or IEnumerable<ICilLabel> ||
                instruction.OpCode.Code is CilCode.Ret or CilCode.Jmp or CilCode.Throw or CilCode.Rethrow ||
                instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S ||
                ((instruction.IsLdloc() || instruction.IsStloc()) && used.Contains(instruction.GetLocalVariable(body.LocalVariables))))
            {
                return false;
            }

            try
            {
                // Any exception from stack-effect computation is treated as a rejection rather
                // than propagated.
                var pop = instruction.GetStackPopCount(body);
                if (pop < 0 || stack < pop)
                    return false;
                stack = stack - pop + instruction.GetStackPushCount();
            }
            catch (Exception)
            {
                return false;
            }
        }
        if (stack != 0)
        {
            return false;
        }

        // Truncates to the prefix and appends ldloc receiver, call, ret; the mapped locals stay
        // declared but unused.
        while (ownerInstructions.Count > offset)
            ownerInstructions.RemoveAt(ownerInstructions.Count - 1);
        ownerInstructions.Add(new CilInstruction(CilOpCodes.Ldloc, receiver));
        ownerInstructions.Add(new CilInstruction(CilOpCodes.Call, callee));
        ownerInstructions.Add(new CilInstruction(CilOpCodes.Ret));
        reason = "matched";
        return true;
    }

    /// <summary>
    /// Follows control flow from index 0 at depth 0 through a breadth-first worklist. Each
    /// instruction must always be reached at the same depth, every ret must leave an empty stack,
    /// and falling past the last instruction fails.
    /// </summary>
    private static bool HasClosedVoidStack(CilMethodBody body)
    {
        var instructions = body.Instructions;
        // Relies on offsets already calculated by the caller, so labels can be resolved to
        // indices.
        var offsets = instructions.Select((instruction, index) => (instruction.Offset, index)).ToDictionary(pair => pair.Offset, pair => pair.index);
        var stack = new Dictionary<int, int>();
        var work = new Queue<(int Index, int Depth)>();
        work.Enqueue((0, 0));

        while (work.TryDequeue(out var current))
        {
            if (current.Index >= instructions.Count)
                return false;
            if (stack.TryGetValue(current.Index, out var seen))
            {
                if (seen != current.Depth)
                    return false;
                continue;
            }
            stack.Add(current.Index, current.Depth);
            var instruction = instructions[current.Index];
            int depth;
            try
            {
                var pop = instruction.GetStackPopCount(body);
                if (pop < 0 || current.Depth < pop)
                    return false;
                depth = current.Depth - pop + instruction.GetStackPushCount();
            }
            catch (Exception)
            {
                return false;
            }
            if (instruction.OpCode.Code == CilCode.Ret)
            {
                if (depth != 0)
                    return false;
                continue;
            }
            // A labelled branch queues its target; every instruction except an unconditional br
            // also queues the next index.
            if (instruction.Operand is ICilLabel label)
            {
                if (!offsets.TryGetValue(label.Offset, out var next))
                    return false;
                work.Enqueue((next, depth));
            }
            if (instruction.OpCode.Code is not (CilCode.Br or CilCode.Br_S))
                work.Enqueue((current.Index + 1, depth));
        }

        // Unreachable instructions are never recorded, which makes the count smaller and the
        // result false.
        return stack.Count == instructions.Count;
    }

    /// <summary>
    /// This allowlist permits ldarg.0 as the only argument access and has no address-of-local
    /// opcodes. It also leaves out switch, throw and jmp.
    /// </summary>
    private static bool IsFrameIndependent(CilInstruction instruction)
    {
        return instruction.IsLdloc() || instruction.IsStloc() ||
            instruction.OpCode.Code is
                CilCode.Nop or CilCode.Ldarg_0 or CilCode.Ldnull or CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or
                CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or
                CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or
                CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or CilCode.Dup or CilCode.Pop or CilCode.Call or
                CilCode.Ret or CilCode.Br_S or CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Beq_S or
                CilCode.Bge_S or CilCode.Bgt_S or CilCode.Ble_S or CilCode.Blt_S or CilCode.Bne_Un_S or
                CilCode.Bge_Un_S or CilCode.Bgt_Un_S or CilCode.Ble_Un_S or CilCode.Blt_Un_S or CilCode.Br or
                CilCode.Brfalse or CilCode.Brtrue or CilCode.Beq or CilCode.Bge or CilCode.Bgt or CilCode.Ble or
                CilCode.Blt or CilCode.Bne_Un or CilCode.Bge_Un or CilCode.Bgt_Un or CilCode.Ble_Un or
                CilCode.Blt_Un or CilCode.Callvirt or CilCode.Ldstr or CilCode.Newobj or CilCode.Castclass or
                CilCode.Isinst or CilCode.Ldfld or CilCode.Stfld;
    }

    /// <summary>
    /// Metadata operands compare by signature, integers and strings by value, and floats by bit
    /// pattern, so identical NaN bits match while 0.0 and -0.0 differ.
    /// </summary>
    private static bool SameOperand(object? a, object? b)
    {
        return a switch
        {
            null => b == null,
            IFieldDescriptor fa when b is IFieldDescriptor fb => SignatureComparer.Default.Equals(fa, fb),
            IMethodDescriptor ma when b is IMethodDescriptor mb => SignatureComparer.Default.Equals(ma, mb),
            ITypeDefOrRef ta when b is ITypeDefOrRef tb => SignatureComparer.Default.Equals(ta, tb),
            int ia when b is int ib => ia == ib,
            sbyte ba when b is sbyte bb => ba == bb,
            long la when b is long lb => la == lb,
            float fa when b is float fb => BitConverter.SingleToInt32Bits(fa) == BitConverter.SingleToInt32Bits(fb),
            double da when b is double db => BitConverter.DoubleToInt64Bits(da) == BitConverter.DoubleToInt64Bits(db),
            string sa when b is string sb => sa == sb,
            _ => false,
        };
    }
}
