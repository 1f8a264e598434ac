using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    // The value type an instruction's result is unboxed to: its runtime-class operand when
    // that is a value type, otherwise the value type its destination local holds.
    private static TypeAnalysisContext UnboxedValueType(Instruction instruction)
    {
        if (instruction.Operands.Count >= 4)
            if (GetRuntimeClassOperandType(instruction.Operands[3]) is { IsValueType: true } runtimeClass)
                return runtimeClass;

        // Peel one level of pointer or by-ref from the destination's type.
        TypeAnalysisContext valueType = instruction.Destination is LocalVariable { Type: not null } variable
            ? variable.Type is PointerTypeAnalysisContext { ElementType: var pointee }
                ? pointee
                : variable.Type is ByRefTypeAnalysisContext { ElementType: var referee }
                    ? referee
                    : variable.Type
            : null;

        return valueType is { IsValueType: true } and not GenericParameterTypeAnalysisContext
            ? valueType
            : null;
    }

    internal static TypeAnalysisContext GetRuntimeClassOperandType(object operand)
    {
        return operand switch
        {
            RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
            LocalVariable { Type: RuntimeClassTypeAnalysisContext { RepresentedType: { } represented } } => represented,
            TypeAnalysisContext type => type,
            _ => null
        };
    }

    // A memory operand that is just a local holding a value (not an address):
    // a store into it writes the local itself.
    internal static bool WritesIntoTheSlotItself(MemoryOperand memory)
    {
        return memory.Index == null
               && memory.Addend == 0
               && memory.Scale == 0
               && memory.Base is LocalVariable
               && !HoldsAnAddress(memory.Base);
    }

    internal static bool HoldsAnAddress(object operand)
    {
        return operand is LocalVariable { Type: ByRefTypeAnalysisContext or PointerTypeAnalysisContext };
    }

    // Storing null into a static field whose type is a generic parameter: ldnull is not valid
    // for an arbitrary type argument, so the pending ldnull is replaced by ldsflda + initobj.
    private static bool TryClearGenericParameterField(FieldAnalysisContext field, MethodDefinition method, CilInstructionCollection instructions, ModuleDefinition module)
    {
        if (field.FieldType.ToTypeSignature(module) is not GenericParameterSignature signature)
            return false;

        if (instructions.Count == 0 || instructions[^1].OpCode.Code != CilCode.Ldnull)
            return false;

        instructions.RemoveAt(instructions.Count - 1);
        instructions.Add(CilOpCodes.Ldsflda, field.ToFieldDescriptor(module));
        instructions.Add(CilOpCodes.Initobj, signature.ToTypeDefOrRef());
        return true;
    }

    internal static void StoreToOperand(object operand, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var instructions = method.CilMethodBody!.Instructions;
        var module = method.DeclaringModule!;

        switch (operand)
        {
            case LocalVariable local:
            {
                //Parameter - starg
                if (!local.IsThis && method.Parameters.FirstOrDefault(p => p.Name == local.Name) is { } parameter)
                {
                    instructions.Add(CilOpCodes.Starg, parameter);
                    break;
                }

                instructions.Add(CilOpCodes.Stloc, GetOrCreateCilLocal(local, method, locals));
                break;
            }
            case FieldReference fieldReference:
            {
                //Instance field - stash the value, load the owner, then stfld
                var newLocal = new CilLocalVariable(fieldReference.Field.FieldType.ToTypeSignature(module!));
                method.CilMethodBody.LocalVariables.Add(newLocal);
                instructions.Add(CilOpCodes.Stloc, newLocal);
                LoadFieldOwner(fieldReference, method, locals);
                instructions.Add(CilOpCodes.Ldloc, newLocal);
                instructions.Add(CilOpCodes.Stfld, fieldReference.Field.ToFieldDescriptor(module));
                break;
            }
            case FieldAnalysisContext field:
            {
                if (TryClearGenericParameterField(field, method, instructions, module))
                    break;

                instructions.Add(CilOpCodes.Stsfld, field.ToFieldDescriptor(module));
                break;
            }
            // Method and type operands can't be stored into; discard the value.
            case MethodAnalysisContext or TypeAnalysisContext:
                instructions.Add(CilOpCodes.Pop);
                break;
            // A memory operand that is just a plain local is a store into that local.
            case MemoryOperand memoryOperand:
            {
                if (WritesIntoTheSlotItself(memoryOperand) && memoryOperand.Base is LocalVariable selfSlot)
                {
                    instructions.Add(CilOpCodes.Stloc, GetOrCreateCilLocal(selfSlot, method, locals));
                    break;
                }

                if (TryStoreArrayElement(memoryOperand, null, context, method, locals)
                    || TryStorePointerElement(memoryOperand, null, context, method, locals)
                    || TryStoreOpaqueArrayElement(memoryOperand, null, context, method, locals)
                    || TryStoreByRefElement(memoryOperand, null, context, method, locals))
                    break;

                if (ResolveTypedFieldMemory(memoryOperand, context, true) is { } typedMemberStore)
                {
                    var newLocal = new CilLocalVariable(typedMemberStore.Field.FieldType.ToTypeSignature(module!));
                    method.CilMethodBody.LocalVariables.Add(newLocal);
                    instructions.Add(CilOpCodes.Stloc, newLocal);
                    LoadFieldOwner(typedMemberStore, method, locals);
                    instructions.Add(CilOpCodes.Ldloc, newLocal);
                    instructions.Add(CilOpCodes.Stfld, typedMemberStore.Field.ToFieldDescriptor(module));
                    break;
                }

                Analysis.LayoutProbe.RecordFailure("memstore", operand, context);
                context.AddWarning($"Unresolved unmanaged memory store, write dropped: {operand}");
                instructions.Add(CilOpCodes.Pop);
                break;
            }
            default:
                throw Unsupported($"Store into unknown operand: {operand}");
        }
    }

    private static bool CanStoreMemoryOperand(MemoryOperand memory) =>
        memory.Index == null
            && memory.Addend == 0
            && memory.Scale == 0
            && memory.Base is LocalVariable;

    private static void LoadLocalOrParameter(LocalVariable local, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var instructions = method.CilMethodBody!.Instructions;

        // Parameter
        if (method.Parameters.FirstOrDefault(p => p.Name == local.Name) is { } parameter)
        {
            instructions.Add(CilOpCodes.Ldarg, parameter);
            return;
        }

        if (local.IsThis)
        {
            instructions.Add(CilOpCodes.Ldarg_0);
            return;
        }

        //If it's a local and we've already created it
        if (locals.TryGetValue(local, out var existingCilLocal))
        {
            instructions.Add(CilOpCodes.Ldloc, existingCilLocal);
            return;
        }

        // Same register+name via a different LocalVariable instance than the one whose store
        // made it.
        if (TryFindEquivalentLocal(local, locals, out var equivalentLocal))
        {
            instructions.Add(CilOpCodes.Ldloc, equivalentLocal);
            return;
        }

        //Local that hasn't been created & is a normal local - create
        instructions.Add(CilOpCodes.Ldloc, GetOrCreateCilLocal(local, method, locals));
    }

    internal static void LoadLocalOrParameterAddress(LocalVariable local, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var instructions = method.CilMethodBody!.Instructions;

        if (method.Parameters.FirstOrDefault(p => p.Name == local.Name) is { } parameter)
        {
            // A by-reference parameter already holds an address, so it is loaded as is;
            // value parameters get their address taken.
            instructions.Add(parameter.ParameterType is ByReferenceTypeSignature ? CilOpCodes.Ldarg : CilOpCodes.Ldarga, parameter);
            return;
        }

        if (local.IsThis && method.DeclaringType?.IsValueType == true)
        {
            instructions.Add(CilOpCodes.Ldarg_0);
            return;
        }

        if (local.IsThis)
        {
            instructions.Add(CilOpCodes.Ldarga, method.Parameters.ThisParameter!);
            return;
        }

        var cilLocal = GetOrCreateCilLocal(local, method, locals);
        // Same for locals: a by-reference local already holds an address.
        instructions.Add(cilLocal.VariableType is ByReferenceTypeSignature ? CilOpCodes.Ldloc : CilOpCodes.Ldloca, cilLocal);
    }

    internal static void LoadFieldValueOwner(FieldReference field, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // In aggregate value mode, a public field of a value-type parameter is read from the
        // argument itself when the parameter still has the field's declaring type.
        if (context.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates)
            && field.Field.DeclaringType.IsValueType && field.Field.Visibility == System.Reflection.FieldAttributes.Public
            && field.Parent == null
            && field.Local is { IsThis: false } owner
            && owner.ParameterIndex >= 0 && owner.ParameterIndex < context.Parameters.Count
            && context.Parameters[owner.ParameterIndex] is { Definition: not null, OverrideParameterType: null } ownerContext
            && ownerContext.ParameterType.FullName == field.Field.DeclaringType.FullName
            && method.Parameters.FirstOrDefault(p => p.Name == owner.Name) is { } ownerParameter
            && ownerParameter.ParameterType.FullName == ownerContext.ParameterType.FullName)
        {
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldarg, ownerParameter);
            return;
        }

        LoadFieldOwner(field, method, locals);
    }

    private static void LoadFieldOwner(FieldReference field, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        switch (field)
        {
            //Parent field also supplying this one
            case { Parent: not null }:
            {
                if (field.Parent.Field.IsStatic)
                    method.CilMethodBody!.Instructions.Add(field.Parent.Field.FieldType.IsValueType ? CilOpCodes.Ldsflda : CilOpCodes.Ldsfld, field.Parent.Field.ToFieldDescriptor(method.DeclaringModule!));
                else
                {
                    LoadFieldOwner(field.Parent, method, locals);
                    method.CilMethodBody!.Instructions.Add(
                        field.Parent.Field.FieldType.IsValueType ? CilOpCodes.Ldflda : CilOpCodes.Ldfld,
                        field.Parent.Field.ToFieldDescriptor(method.DeclaringModule!));
                }

                break;
            }
            //No parent field, but a local as an owner
            case { Local: { } local }:
            {
                var fieldDeclaringType = field.Field.DeclaringType;

                if (fieldDeclaringType.IsValueType)
                {
                    //Ldloca/Ldarga doesn't apply if the local already contains a reference to the value type (as opposed to the actual value itself)
                    if (local.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
                    {
                        LoadLocalOrParameter(local, method, locals);
                    }
                    else
                    {
                        LoadLocalOrParameterAddress(local, method, locals);
                    }
                }
                else
                {
                    LoadLocalOrParameter(local, method, locals);

                    // A generic parameter owner may need boxing before it is used as a reference.
                    BoxGenericParameterForReferenceComparison(local.Type, method);

                    // No cast is needed when the local's type is already assignable to the
                    // field's declaring type.
                    var localType = local.Type;
                    if (localType != null)
                    {
                        try
                        {
                            if (localType.IsAssignableTo(fieldDeclaringType))
                                break;
                        }
                        catch
                        {
                            // Assignability could not be determined; fall back to the cast.
                        }
                    }

                    method.CilMethodBody!.Instructions.Add(CilOpCodes.Castclass,
                        GenericFieldOwnerCastType(localType, fieldDeclaringType, method).ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                }

                break;
            }
            default:
                throw Unsupported("Field access has no owner to load: " + field.Field.DeclaringType.FullName + "." + field.Field.Name);
        }
    }

    // The type to cast a field owner to: for a generic parameter of this very method, the
    // caller's reference class bound when that bound is assignable to the declaring type;
    // otherwise the declaring type itself.
    internal static TypeAnalysisContext GenericFieldOwnerCastType(TypeAnalysisContext localType, TypeAnalysisContext declaringType, MethodDefinition method)
    {
        if (localType is GenericParameterTypeAnalysisContext { Owner: MethodAnalysisContext ownerMethod }
            && ReferenceEquals(ownerMethod.GetExtraData<MethodDefinition>("AsmResolverMethod"), method)
            && Analysis.GenericContextMethodRecovery.CallerReferenceClassBound(localType, ownerMethod) is { } callerBound
            && callerBound.IsAssignableTo(declaringType))
        {
            return callerBound;
        }

        return declaringType;
    }

    private static bool CanLoadLocalOrParameter(LocalVariable local, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals) =>
        local.IsThis || method.Parameters.Any(p => p.Name == local.Name) || locals.ContainsKey(local) || TryFindEquivalentLocal(local, locals, out _);

    // Finds the CIL local already created for a LocalVariable, falling back to one registered
    // under a different instance with the same name and register.
    private static bool TryGetExistingCilLocal(LocalVariable local, Dictionary<LocalVariable, CilLocalVariable> locals, out CilLocalVariable cilLocal) =>
        locals.TryGetValue(local, out cilLocal) || TryFindEquivalentLocal(local, locals, out cilLocal);

    private static CilLocalVariable GetOrCreateCilLocal(LocalVariable local, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (locals.TryGetValue(local, out var exisitingLocal))
            return exisitingLocal;

        if (TryFindEquivalentLocal(local, locals, out exisitingLocal))
            return exisitingLocal;

        var assemblyResolver = method.DeclaringModule!;
        var created = new CilLocalVariable(local.Type?.ToTypeSignature(assemblyResolver) ?? assemblyResolver.CorLibTypeFactory.Object);
        method.CilMethodBody!.LocalVariables.Add(created);
        locals.Add(local, created);

        return created;
    }

    private static bool TryFindEquivalentLocal(LocalVariable local, Dictionary<LocalVariable, CilLocalVariable> locals, out CilLocalVariable cilLocal)
    {
        foreach (var (registered, frame) in locals)
            if (registered.Name == local.Name && registered.Register == local.Register)
            {
                cilLocal = frame;
                return true;
            }

        cilLocal = null;
        return false;
    }

    private static bool IsIgnoredIl2CppHelperCall(string helperName)
    {
        return helperName is "il2cpp_codegen_initialize_method"
            or "il2cpp_codegen_initialize_runtime_metadata"
            or "il2cpp_runtime_class_init_export"
            or "il2cpp_runtime_class_init_actual";
    }

    private static DecompilerException Unsupported(string message)
    {
        return new DecompilerException(message);
    }
}
