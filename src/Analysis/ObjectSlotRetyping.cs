/*
 * Narrows the declared type of locals typed as object by matching the CIL instructions that write
 * and read each slot. Run repeats RunOnce up to three times, stopping after a pass that changes
 * nothing. A pass retypes a slot to a value-shaped type when every store takes one type from the
 * instruction just before it and every other read is consumed at once by an instruction that
 * accepts that type. ProducedType reads a loaded local's current type, so a slot retyped in one
 * pass can become the source that lets another slot be retyped later. RetypeCopiedReferences
 * separately retypes object slots filled only by copies of closed reference-typed locals or null,
 * provided each read is a null comparison or a parameterless callvirt. Both use BranchTargets to
 * reject stores that control can reach without falling through from the previous instruction.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Holds no state; every method works on the body passed in and changes only the VariableType of
/// its locals.
/// </summary>
internal static class ObjectSlotRetyping
{
    /// <summary>
    /// Bodies without locals have nothing to retype. At most three passes run, even if the third
    /// one still changed something.
    /// </summary>
    public static void Run(CilMethodBody body)
    {
        if (body.LocalVariables.Count == 0)
            return;

        for (var pass = 0; pass < 3; pass++)
        {
            if (!RunOnce(body))
                break;
        }
    }

    /// <summary>Retypes object slots that are only filled from locals of one closed reference type or from null.</summary>
    internal static void RetypeCopiedReferences(CilMethodBody body)
    {
        // Returns unchanged unless locals are zero-initialised, so a read before any store yields
        // null, which any reference type can hold.
        if (!body.InitializeLocals)
            return;

        var targets = BranchTargets(body);
        // Only slots currently typed object are candidates; assigning VariableType inside the loop
        // does not alter the local collection being enumerated.
        foreach (var local in body.LocalVariables.Where(local => IsObject(local.VariableType)))
        {
            TypeSignature? reference = null;
            // stores holds the index of each load of the slot; those loads are checked only after
            // every write has passed.
            var stores = new List<int>();
            // Here clean set to true marks the slot as rejected; each failing check sets it and
            // breaks out.
            var clean = false;
            for (var i = 0; i < body.Instructions.Count; i++)
            {
                var instruction = body.Instructions[i];
                if (Slot(body, instruction) != local)
                    continue;

                if (instruction.OpCode.Code is CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3 or CilCode.Ldloc_S or CilCode.Ldloc)
                {
                    stores.Add(i);
                    continue;
                }

                // Any other reference to the slot, such as ldloca, rejects it; so does a store at
                // index 0 or at a branch target, where the previous instruction need not be what
                // produced the stored value.
                if (instruction.OpCode.Code is not (CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc)
                    || i == 0 || targets.Contains(instruction))
                {
                    clean = true;
                    break;
                }

                // ldnull stores pass without setting reference, so a slot filled only with null
                // ends with reference null and is skipped below.
                var previous = body.Instructions[i - 1];
                if (previous.OpCode.Code == CilCode.Ldnull)
                    continue;

                // The stored value must come from another local of a closed reference type, and
                // all such sources must be equal under SignatureComparer; copies from locals of
                // two different class types reject the slot.
                if (previous.OpCode.Code is not (CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3 or CilCode.Ldloc_S or CilCode.Ldloc)
                    || Slot(body, previous) is not { } source
                    || !ClosedReference(source.VariableType)
                    || reference is not null && !SignatureComparer.Default.Equals(reference, source.VariableType))
                {
                    clean = true;
                    break;
                }

                reference = source.VariableType;
            }

            // Skipped when rejected, when only null was ever stored, or when the slot is never
            // read.
            if (clean || reference is null || stores.Count == 0)
                continue;

            foreach (var store in stores)
            {
                if (store + 1 >= body.Instructions.Count)
                {
                    clean = true;
                    break;
                }

                var next = body.Instructions[store + 1];
                // A load followed by ldnull and a short or long beq or bne.un is a null
                // comparison, which works the same for any reference type.
                var nullCheck = next.OpCode.Code == CilCode.Ldnull && store + 2 < body.Instructions.Count
                    && body.Instructions[store + 2].OpCode.Code is CilCode.Beq_S or CilCode.Bne_Un_S or CilCode.Beq or CilCode.Bne_Un;
                if (nullCheck)
                    continue;

                // A callvirt of a parameterless instance method on a type the reference is assignable to
                // can take the typed receiver.
                try
                {
                    // IsAssignableTo may have to resolve types; an exception there lands in the
                    // empty catch and the load is rejected below.
                    if (next.OpCode.Code == CilCode.Callvirt
                        && next.Operand is IMethodDescriptor method
                        && method.Signature is { HasThis: true }
                        && method.Signature.ParameterTypes is { Count: 0 }
                        && method.DeclaringType is not null
                        && reference.IsAssignableTo(
                            method.DeclaringType.ToTypeSignature(body.Owner.DeclaringModule?.RuntimeContext),
                            body.Owner.DeclaringModule?.RuntimeContext))
                    {
                        continue;
                    }
                }
                catch
                {
                }

                // Reached by every load that is neither a null check nor an accepted callvirt.
                clean = true;
                break;
            }

            // Only when every write and every read passed does the slot take the shared reference
            // type.
            if (!clean)
                local.VariableType = reference;
        }
    }

    /// <summary>
    /// Accepts a non-object reference type given as a plain type reference, or a generic instance
    /// whose arguments are all closed; generic parameters, arrays and other signature kinds fail.
    /// For example List&lt;int&gt; passes and List&lt;T&gt; does not.
    /// </summary>
    private static bool ClosedReference(TypeSignature type)
    {
        if (IsObject(type) || type.IsValueType)
            return false;
        if (type is TypeDefOrRefSignature)
            return true;
        return type is GenericInstanceTypeSignature instance && instance.TypeArguments.All(ClosedType);
    }

    /// <summary>
    /// Argument rule for generic instances: corlib types are allowed here, unlike at the top level,
    /// and nesting recurses, so Dictionary&lt;int, List&lt;int&gt;&gt; counts as closed.
    /// </summary>
    private static bool ClosedType(TypeSignature type)
    {
        return type is TypeDefOrRefSignature or CorLibTypeSignature ||
               type is GenericInstanceTypeSignature instance && instance.TypeArguments.All(ClosedType);
    }

    /// <summary>
    /// One pass over value-shaped candidates; returns true when at least one local changed, which
    /// tells Run to try another pass.
    /// </summary>
    private static bool RunOnce(CilMethodBody body)
    {
        var instructions = body.Instructions;
        // stores maps each object-typed slot to its stloc indexes, boxedAddresses to its ldloc
        // indexes, and unsafeUse marks slots whose address is taken.
        var stores = new Dictionary<CilLocalVariable, List<int>>();
        var boxedAddresses = new Dictionary<CilLocalVariable, List<int>>();
        var unsafeUse = new HashSet<CilLocalVariable>();
        var targets = BranchTargets(body);

        for (var i = 0; i < instructions.Count; i++)
        {
            var instruction = instructions[i];
            var local = Slot(body, instruction);
            // Instructions naming no local, and locals no longer typed object, for example after
            // an earlier pass retyped them, are ignored.
            if (local is null || !IsObject(local.VariableType))
                continue;

            switch (instruction.OpCode.Code)
            {
                // Address-taken locals require their existing object metadata.
                case CilCode.Ldloca_S:
                case CilCode.Ldloca:
                    unsafeUse.Add(local);
                    break;
                case CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc:
                    Add(stores, local, i);
                    break;
                // The long ldloc form is not listed here and reaches boxedAddresses through the
                // default case.
                case CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3 or CilCode.Ldloc_S:
                    Add(boxedAddresses, local, i);
                    break;
                default:
                    Add(boxedAddresses, local, i);
                    break;
            }
        }

        var changed = false;
        // Only slots written at least once are considered; a slot never stored to keeps object.
        foreach (var (local, locations) in stores)
        {
            if (unsafeUse.Contains(local))
                continue;

            TypeSignature? candidate = null;
            var clean = true;
            foreach (var location in locations)
            {
                // At index 0 or at a branch or handler target, the previous instruction may not be
                // what produced the stored value.
                if (location == 0 || targets.Contains(instructions[location]))
                {
                    clean = false;
                    break;
                }

                // For example ldc.i4.5 then stloc.0 gives Int32, and conv.r8 then stloc.0 gives
                // Double.
                var produced = ProducedType(body, instructions[location - 1]);
                // Unknown types, reference-shaped types, void, and a store whose FullName differs
                // from an earlier one reject the slot, so an accepted candidate is a value type,
                // by-ref, pointer or function pointer shared by all stores.
                if (produced is null || IsReferenceShaped(produced) || IsVoid(produced) || candidate is not null && candidate.FullName != produced.FullName)
                {
                    clean = false;
                    break;
                }

                candidate = produced;
            }

            if (!clean || candidate is null)
                continue;

            // Every other use of the slot must be followed by an instruction that accepts
            // the candidate type in place of object.
            if (boxedAddresses.TryGetValue(local, out var boxUses))
            {
                foreach (var boxUse in boxUses)
                {
                    // A load at the end of the body rejects the slot. Otherwise the next
                    // instruction must accept the candidate, or, for numeric candidates, a
                    // constant must follow and the instruction after it must pop two values and
                    // accept numbers: ldloc.0, ldc.i4.1, add passes for Int32, while ldloc.0,
                    // ldc.i4.1, stloc.1 fails.
                    if (boxUse + 1 >= instructions.Count || !AcceptsNonReference(instructions[boxUse + 1], candidate, body)
                        && !(boxUse + 2 < instructions.Count && IsNumericShaped(candidate) && PushesConstant(instructions[boxUse + 1])
                             && instructions[boxUse + 2].OpCode.StackBehaviourPop == CilStackBehaviour.Pop1_Pop1 && AcceptsNumeric(instructions[boxUse + 2])))
                    {
                        clean = false;
                        break;
                    }
                }
            }

            if (!clean)
                continue;

            // Slots visited later in this pass, and all slots in the next pass, see this new type
            // when ProducedType reads a load of this local.
            local.VariableType = candidate;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Collects the instructions control can reach other than by falling through: single and switch
    /// branch targets plus the boundary labels of each exception handler.
    /// </summary>
    private static HashSet<CilInstruction> BranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<CilInstruction>();

        // A label bound to an instruction is used directly; any other label is looked up by
        // offset, and a null label or an offset matching no instruction adds nothing.
        void Add(ICilLabel? label)
        {
            if (label is CilInstructionLabel instructionLabel && instructionLabel.Instruction is { } instruction)
                targets.Add(instruction);
            else if (label is not null && body.Instructions.GetByOffset(label.Offset) is { } byOffset)
                targets.Add(byOffset);
        }

        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Add(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var label in labels)
                        Add(label);
                    break;
            }
        }

        // Labels a handler lacks, such as an absent filter start, are null and ignored by Add.
        foreach (var handler in body.ExceptionHandlers)
        {
            Add(handler.TryStart);
            Add(handler.TryEnd);
            Add(handler.HandlerStart);
            Add(handler.HandlerEnd);
            Add(handler.FilterStart);
        }

        return targets;
    }

    private static bool IsObject(TypeSignature signature) => signature is CorLibTypeSignature { ElementType: ElementType.Object };

    private static bool IsVoid(TypeSignature signature) => signature is CorLibTypeSignature { ElementType: ElementType.Void };

    /// <summary>
    /// Corlib primitives are checked by element type; an enum resolved through
    /// AutoPropertyAccess.ResolveTypeReference is checked by its underlying type. Anything else,
    /// including a reference that does not resolve, is not numeric.
    /// </summary>
    private static bool IsNumericShaped(TypeSignature signature)
    {
        if (signature is CorLibTypeSignature corLibrary)
            return IsNumericElement(corLibrary.ElementType);

        if (signature is not TypeDefOrRefSignature { Type: { } reference } || AutoPropertyAccess.ResolveTypeReference(reference) is not { IsEnum: true } definition)
            return false;

        var underlying = definition.DeclaringModule?.CorLibTypeFactory.FromType(definition.GetEnumUnderlyingType());
        return underlying is not null && IsNumericElement(underlying.ElementType);
    }

    private static bool IsNumericElement(ElementType element)
    {
        return element is >= ElementType.Boolean and <= ElementType.R8 or ElementType.I or ElementType.U;
    }

    /// <summary>
    /// By-refs, pointers and function pointers count as non-reference; otherwise reference types
    /// and generic parameters, which could be instantiated with a reference type, count as
    /// reference-shaped.
    /// </summary>
    private static bool IsReferenceShaped(TypeSignature signature)
    {
        return (signature is not (ByReferenceTypeSignature or PointerTypeSignature or FunctionPointerTypeSignature) &&
                (!signature.IsValueType || signature is GenericParameterSignature));
    }

    private static TypeSignature? ProducedType(CilMethodBody body, CilInstruction instruction)
    {
        var types = body.Owner.DeclaringModule.CorLibTypeFactory;
        // Returns null for any instruction not listed, which rejects the store. Comparisons push
        // Int32; loads of locals, arguments, fields and call results give their declared types,
        // and ldarg gives a type only when its operand is a Parameter.
        return instruction.OpCode.Code switch
        {
            CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or CilCode.Ldc_I4_3 or
            CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or
            CilCode.Ldc_I4_8 or CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or
            CilCode.Conv_I4 or CilCode.Ldlen or
            CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un => types.Int32,
            CilCode.Conv_U4 => types.UInt32,
            CilCode.Ldc_I8 or CilCode.Conv_I8 => types.Int64,
            CilCode.Conv_U8 => types.UInt64,
            CilCode.Ldc_R4 or CilCode.Conv_R4 => types.Single,
            CilCode.Ldc_R8 or CilCode.Conv_R8 => types.Double,
            CilCode.Conv_I => types.IntPtr,
            CilCode.Conv_U => types.UIntPtr,
            CilCode.Sizeof => types.UInt32,
            CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3 or CilCode.Ldloc_S or
            CilCode.Ldloc => Slot(body, instruction)?.VariableType,
            CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3 or CilCode.Ldarg_S or
            CilCode.Ldarg => (instruction.Operand as Parameter)?.ParameterType,
            CilCode.Ldfld or CilCode.Ldsfld => (instruction.Operand as IFieldDescriptor)?.Signature?.FieldType,
            CilCode.Call or CilCode.Callvirt => (instruction.Operand as IMethodDescriptor)?.Signature?.ReturnType,
            _ => null
        };
    }

    /// <summary>
    /// pop discards any type; ret accepts only when the method's return type has the candidate's
    /// FullName; any other instruction needs a numeric candidate and a numeric consumer.
    /// </summary>
    private static bool AcceptsNonReference(CilInstruction instruction, TypeSignature candidate, CilMethodBody body)
    {
        if (instruction.OpCode.Code == CilCode.Pop)
            return true;
        if (instruction.OpCode.Code == CilCode.Ret)
            return body.Owner.Signature?.ReturnType.FullName == candidate.FullName;
        return IsNumericShaped(candidate) && AcceptsNumeric(instruction);
    }

    // A constant pushed after the slot leaves the slot's value to the two-operand instruction after it.
    private static bool PushesConstant(CilInstruction instruction) => instruction.OpCode.Code is
        CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or CilCode.Ldc_I4_3 or
        CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or
        CilCode.Ldc_I4_S or CilCode.Ldc_I4 or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8;

    /// <summary>
    /// Arithmetic, bitwise, conversion, comparison, conditional branch and switch opcodes. Unary
    /// ones such as neg and brtrue are included; the constant path in RunOnce excludes them through
    /// its two-pop check.
    /// </summary>
    private static bool AcceptsNumeric(CilInstruction instruction)
    {
        return instruction.OpCode.Code switch
        {
            CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Div_Un or CilCode.Rem or CilCode.Rem_Un or CilCode.Neg or
            CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Not or CilCode.Shl or CilCode.Shr or CilCode.Shr_Un or
            CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_I8 or CilCode.Conv_R4 or CilCode.Conv_R8 or
            CilCode.Conv_U4 or CilCode.Conv_U8 or CilCode.Conv_R_Un or CilCode.Conv_U2 or CilCode.Conv_U1 or CilCode.Conv_I or CilCode.Conv_U or
            CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un or
            CilCode.Beq or CilCode.Bge or CilCode.Bge_Un or CilCode.Bgt or CilCode.Bgt_Un or CilCode.Ble or CilCode.Ble_Un or CilCode.Blt or CilCode.Blt_Un or CilCode.Bne_Un or
            CilCode.Beq_S or CilCode.Bge_S or CilCode.Bge_Un_S or CilCode.Bgt_S or CilCode.Bgt_Un_S or CilCode.Ble_S or
            CilCode.Ble_Un_S or CilCode.Blt_S or CilCode.Blt_Un_S or CilCode.Bne_Un_S or CilCode.Brfalse or CilCode.Brtrue or
            CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Switch => true,
            _ => false
        };
    }

    /// <summary>
    /// Fixed-index short forms map to slots 0 to 3, giving null when the body has fewer locals;
    /// every other instruction yields its operand if that is a CilLocalVariable, else null.
    /// </summary>
    private static CilLocalVariable? Slot(CilMethodBody body, CilInstruction instruction)
    {
        var index = instruction.OpCode.Code switch
        {
            CilCode.Ldloc_0 or CilCode.Stloc_0 => 0,
            CilCode.Ldloc_1 or CilCode.Stloc_1 => 1,
            CilCode.Ldloc_2 or CilCode.Stloc_2 => 2,
            CilCode.Ldloc_3 or CilCode.Stloc_3 => 3,
            _ => -1
        };

        return index >= 0 ? index < body.LocalVariables.Count ? body.LocalVariables[index] : null :
            instruction.Operand as CilLocalVariable;
    }

    /// <summary>
    /// Appends value to the list for key, creating the list on first use.
    /// </summary>
    private static void Add(Dictionary<CilLocalVariable, List<int>> map, CilLocalVariable key, int value)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = new();
        list.Add(value);
    }
}
