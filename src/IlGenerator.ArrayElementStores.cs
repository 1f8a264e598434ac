/*
 * Writes values into array elements and into fields of value-type elements, and handles some
 * delegate and native-pointer reads. TryStoreArrayElement tries, in order, a field store, a
 * single-scalar-field copy between arrays, a store into a leading reference field, and last a
 * whole-element stelem. Reads of a delegate's runtime pointer slots, or through MethodInfo and
 * IntPtr/UIntPtr locals, emit a native int zero. TryGenerateDelegateInvoke recognises a call
 * through a delegate's invoker slot and emits callvirt Invoke with arguments matched to its
 * parameters by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Stores into a nested field of an element: ldelema, then ldflda for each field but the last,
    /// then stfld on the last, so the write lands in the array element and not in a copy. Every
    /// field on the path must be writable.
    /// </summary>
    private static bool TryStoreArrayElementFieldPath(MemoryOperand memory, TypeAnalysisContext elementType, int elementSize, long byteOffset, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (ElementFieldPathAt(memory, elementType, byteOffset, elementSize, context) is not ({ } lane, { } path)
            || !path.TrueForAll(@field => CanStoreToField(@field, context))
            || memory.Index is not null && !CanLoadManagedOperand(memory.Index, method, locals))
            return false;

        var module = method.DeclaringModule!;
        var body = method.CilMethodBody!.Instructions;
        var final = path[^1];

        // A null source is a value already on the stack, spilled so the element address can be
        // pushed beneath it.
        CilLocalVariable? storedLocal = null;
        if (source is null)
        {
            storedLocal = new CilLocalVariable(final.FieldType.ToTypeSignature(module));
            method.CilMethodBody.LocalVariables.Add(storedLocal);
            body.Add(CilOpCodes.Stloc, storedLocal);
        }

        LoadOperandForType(memory.Base, GetOperandType(memory.Base), context, method, locals);
        // lane * elementSize is the element's start in bytes, used when the index register counts
        // bytes.
        EmitArrayElementIndex(memory, elementSize, (int)lane, lane * elementSize, context, method, locals);
        body.Add(CilOpCodes.Ldelema, elementType.ToTypeSignature(module).ToTypeDefOrRef());

        for (var index = 0; index < path.Count - 1; index++)
            body.Add(CilOpCodes.Ldflda, path[index].ToFieldDescriptor(module));

        if (storedLocal is not null)
            body.Add(CilOpCodes.Ldloc, storedLocal);
        else
            LoadOperandForType(source, final.FieldType, context, method, locals);

        body.Add(CilOpCodes.Stfld, final.ToFieldDescriptor(module));
        return true;
    }

    /// <summary>
    /// A readonly field accepts writes only from a constructor or static constructor of its
    /// declaring type, as CIL requires for initonly fields; every other field is writable.
    /// </summary>
    private static bool CanStoreToField(FieldAnalysisContext field, MethodAnalysisContext context)
    {
        var writable = (field.Attributes & System.Reflection.FieldAttributes.InitOnly) == 0;
        if (!writable)
        {
            writable = (context.Name is ".ctor" or ".cctor") && context.DeclaringType == field.DeclaringType;
        }

        return writable;
    }

    /// <summary>
    /// Stores a reference-typed source into the reference field at offset 0 of a value-type
    /// element. The offset must be element-aligned, e.g. byteOffset 24 with 8-byte elements is lane
    /// 3; the field must be writable and visible here, and the source type must derive from the
    /// field's type.
    /// </summary>
    internal static bool TryStoreArrayElementLeadingReference(MemoryOperand memory, TypeAnalysisContext elementType, int elementSize, object source, TypeAnalysisContext sourceType, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var byteOffset = memory.Addend - Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
        if (byteOffset < 0 || byteOffset % elementSize != 0)
            return false;

        var field = MetadataResolver.FindFieldAtOffset(elementType, 0);
        if (field is not { FieldType.IsValueType: false } || field.GetExtraData<FieldDefinition>("AsmResolverField") is null
            || !CanStoreToField(field, context)
            || !IsFieldVisibleFrom(field, context)
            || !DerivesFrom(sourceType, field.FieldType, 0)
            || memory.Index is not null && !CanLoadManagedOperand(memory.Index, method, locals))
            return false;

        var module = method.DeclaringModule!;
        var body = method.CilMethodBody!.Instructions;
        var lane = (int)(byteOffset / elementSize);

        LoadOperandForType(memory.Base, GetOperandType(memory.Base), context, method, locals);
        // Since the offset is aligned, byteOffset itself is the element's start in bytes.
        EmitArrayElementIndex(memory, elementSize, lane, byteOffset, context, method, locals);
        body.Add(CilOpCodes.Ldelema, elementType.ToTypeSignature(module).ToTypeDefOrRef());

        LoadOperandForType(source, field.FieldType, context, method, locals);
        body.Add(CilOpCodes.Stfld, field.ToFieldDescriptor(module));
        return true;
    }

    /// <summary>
    /// Copies between arrays whose element struct holds exactly one scalar instance field at offset
    /// 0 filling the whole element, writing a source element into the destination element's field
    /// with stfld. reason names the check that returned false, or is accepted on success.
    /// </summary>
    internal static bool TryStoreSingleScalarArrayField(MemoryOperand destination,
        TypeAnalysisContext elementType,
        int elementSize,
        object source,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals,
        out string reason)
    {
        reason = "source-array";
        if (source is not MemoryOperand fromArray
            || fromArray.Base is not LocalVariable { Type: SzArrayTypeAnalysisContext sourceArray })
            return false;

        reason = "element-layout";
        var pointerSize = context.AppContext.Binary.PointerSizeBytes;
        if (!elementType.IsValueType
            || elementType.IsEnumType
            || elementType is GenericInstanceTypeAnalysisContext
            || elementType.HasAnyGenericParameters()
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(elementType, pointerSize, 0, false, out var exactSize, out _)
            || exactSize != elementSize)
            return false;

        reason = "field-layout";
        // Take(2) is enough to tell one instance field from several; the pattern then needs
        // exactly one, at offset 0.
        var instanceFields = elementType.Fields.Where(field => !field.IsStatic).Take(2).ToArray();
        if (instanceFields is not [{ Offset: 0 } field]
            || !MetadataResolver.IsScalarPrimitive(field.FieldType)
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, pointerSize, 0, false, out var fieldSize, out _)
            || fieldSize != exactSize)
            return false;

        reason = "source-type";
        // The source array's element type must match the field's type.
        if (!ValueTypeStackBufferRecovery.SameSnapshotType(sourceArray.ElementType, field.FieldType))
            return false;

        reason = "access-width";
        // Both reads must be exactly one element wide and neither a whole-value copy nor a
        // recovered lane.
        if (destination.ValueSize != exactSize
            || fromArray.ValueSize != exactSize
            || destination.IsWholeValueCopy || fromArray.IsWholeValueCopy
            || destination.IsRecoveredLane || fromArray.IsRecoveredLane)
            return false;

        reason = "alignment";
        var itemOffset = Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
        // An access is aligned when its addend is past the header, its offset is a whole number of
        // elements and any index register counts elements; e.g. size 4 and first-item offset 32
        // accept addend 40 but not 42.
        bool Aligned(MemoryOperand memory)
            => memory.Addend >= itemOffset
                && (memory.Addend - itemOffset) % exactSize == 0
                && (memory.Index is null || memory.Scale == exactSize);
        if (!Aligned(destination) || !Aligned(fromArray))
            return false;

        reason = "field-access";
        if (field.GetExtraData<FieldDefinition>("AsmResolverField") is null
            || !CanStoreToField(field, context)
            || !IsFieldVisibleFrom(field, context))
            return false;

        reason = "operands";
        if (destination.Base is null || !CanLoadManagedOperand(destination.Base, method, locals)
            || !CanLoadManagedOperand(fromArray.Base, method, locals)
            || destination.Index is not null && !CanLoadManagedOperand(destination.Index, method, locals)
            || fromArray.Index is not null && !CanLoadManagedOperand(fromArray.Index, method, locals))
            return false;

        var module = method.DeclaringModule!;
        TryLoadArrayBaseAndIndex(destination, exactSize, context, method, locals);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelema, elementType.ToTypeSignature(module).ToTypeDefOrRef());
        // Loading fromArray as the field's type reads the source element as the scalar to store.
        LoadOperandForType(fromArray, field.FieldType, context, method, locals);
        method.CilMethodBody.Instructions.Add(CilOpCodes.Stfld, field.ToFieldDescriptor(module));
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Entry point for array stores: cheap checks come first, then each specialised store is tried
    /// before the generic stelem.
    /// </summary>
    internal static bool TryStoreArrayElement(MemoryOperand memory, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (memory.Base is null)
            return false;

        var elementType = ResolveArrayElementType(memory.Base);
        if (elementType is null)
            return false;

        if (!CanLoadManagedOperand(memory.Base, method, locals))
            return false;

        var elementSize = GetArrayElementSize(elementType, context);
        if (elementSize <= 0)
            return false;

        if (TryStoreArrayElementField(memory, elementType, elementSize, source, context, method, locals))
            return true;

        if (TryStoreSingleScalarArrayField(memory, elementType, elementSize, source, context, method, locals, out _))
            return true;

        // A reference written into a value-type element can only target its leading reference
        // field, so that attempt's result is final.
        if (elementType.IsValueType && source is not null
            && GetOperandType(source) is { IsValueType: false } sourceType)
            return TryStoreArrayElementLeadingReference(memory, elementType, elementSize, source, sourceType, context, method, locals);

        // Partial scalar-lane stores are only valid through the explicit field-path projection above.
        if (memory.IsRecoveredLane && memory.ValueSize != elementSize)
            return false;

        // Checked apart from emission so a rejected store adds nothing to the body.
        if (!CanLoadArrayBaseAndIndex(memory, elementSize, context, method, locals))
            return false;

        // A null source is a value already on the stack, spilled so the array and index can be
        // pushed beneath it.
        CilLocalVariable? storedLocal = null;
        if (source is null)
        {
            storedLocal = new CilLocalVariable(elementType.ToTypeSignature(method.DeclaringModule!));
            method.CilMethodBody!.LocalVariables.Add(storedLocal);
            method.CilMethodBody.Instructions.Add(CilOpCodes.Stloc, storedLocal);
        }

        TryLoadArrayBaseAndIndex(memory, elementSize, context, method, locals);

        if (storedLocal is not null)
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldloc, storedLocal);
        else
            LoadOperandForType(source, elementType, context, method, locals);

        // Enums are stored through their underlying type; one whose underlying type can't be found
        // keeps its own type.
        var arrayElementType = elementType.IsEnumType ? elementType.TryGetEnumUnderlyingType() ?? elementType : elementType;

        // stelem.i1, i2 and i4 keep only their width's low bits, so signed and unsigned of one
        // size share an opcode, as do bool with bytes and char with shorts.
        switch (arrayElementType.Type)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_I1:
            case Il2CppTypeEnum.IL2CPP_TYPE_U1:
            case Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem_I1);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I2:
            case Il2CppTypeEnum.IL2CPP_TYPE_U2:
            case Il2CppTypeEnum.IL2CPP_TYPE_CHAR:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem_I2);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I4:
            case Il2CppTypeEnum.IL2CPP_TYPE_U4:
            case Il2CppTypeEnum.IL2CPP_TYPE_ENUM:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem_I4);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I8:
            case Il2CppTypeEnum.IL2CPP_TYPE_U8:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem_I8);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_R4:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem_R4);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_R8:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem_R8);
                break;
            default:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Stelem, elementType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                break;
        }

        return true;
    }

    /// <summary>
    /// Reads through a MethodInfo local or an IntPtr/UIntPtr local at a constant offset emit a
    /// native int zero; the census label is built only when the census is enabled.
    /// </summary>
    internal static bool TryLoadOpaqueNativePointerMemory(MemoryOperand memory, MethodAnalysisContext context, MethodDefinition method, CilInstructionCollection instructions)
    {
        if (!IsOpaqueNativePointerMemory(memory, context))
            return false;

        LoadFabricatedNativeIntZero(instructions, method, "opaque-native-pointer",
            NativeZeroCensus.Enabled ? OpaqueNativePointerArm(memory, context) : null);
        return true;
    }

    private static string OpaqueNativePointerArm(MemoryOperand memory, MethodAnalysisContext context)
    {
        var local = (LocalVariable)memory.Base!;
        var kind = local.IsMethodInfo ? "methodinfo"
            : local.Type == context.AppContext.SystemTypes.SystemIntPtrType ? "intptr"
            : "uintptr";
        // e.g. an 8-byte read at 0x18 from a MethodInfo local gives
        // opaque-native-pointer/methodinfo/18/8.
        return $"opaque-native-pointer/{kind}/{memory.Addend:X}/{memory.ValueSize}";
    }

    /// <summary>
    /// A constant offset means no index register and a zero scale.
    /// </summary>
    private static bool IsOpaqueNativePointerMemory(MemoryOperand memory, MethodAnalysisContext context)
        => memory.Index is null && memory.Scale == 0 && memory.Base is LocalVariable local &&
           (local.IsMethodInfo || local.Type == context.AppContext.SystemTypes.SystemIntPtrType || local.Type == context.AppContext.SystemTypes.SystemUIntPtrType);

    /// <summary>
    /// A pointer-sized read at a delegate runtime-pointer offset from a delegate-typed base emits a
    /// native int zero.
    /// </summary>
    private static bool TryLoadDelegateRuntimePointer(MemoryOperand memory, MethodAnalysisContext context, CilInstructionCollection instructions)
    {
        if (memory.Index is not null || memory.Scale != 0 || memory.ValueSize != context.AppContext.Binary.PointerSizeBytes)
            return false;

        if (!Il2CppRuntimeLayout.IsDelegateRuntimePointer(memory.Addend, context.AppContext.Binary.is32Bit))
            return false;

        if (memory.Base is not { } baseOperand || GetOperandType(baseOperand) is not { } baseType)
            return false;

        if (!IsDelegateType(baseType))
            return false;

        LoadNativeIntZero(instructions, "delegate-runtime-pointer");
        return true;
    }

    /// <summary>
    /// Same rule for a field reference with no parent, owned by a delegate-typed local.
    /// </summary>
    private static bool TryLoadDelegateRuntimePointer(FieldReference field, MethodAnalysisContext context, CilInstructionCollection instructions)
    {
        if (field is not { Parent: null, Local: { } local })
            return false;

        if (!Il2CppRuntimeLayout.IsDelegateRuntimePointer(field.Offset, context.AppContext.Binary.is32Bit))
            return false;

        if (GetOperandType(local) is not { } localType || !IsDelegateType(localType))
            return false;

        LoadNativeIntZero(instructions, "delegate-runtime-field");
        return true;
    }

    /// <summary>
    /// Walks base types, starting from the generic definition of an instance, until System.Delegate
    /// or System.MulticastDelegate is found; a null base type ends the walk with false.
    /// </summary>
    private static bool IsDelegateType(TypeAnalysisContext type)
    {
        if (type is GenericInstanceTypeAnalysisContext generic)
            type = generic.GenericType;

        for (var current = type; current is not null; current = current.BaseType)
            if (current.Namespace == "System" && current.Name is "Delegate" or "MulticastDelegate")
                return true;

        return false;
    }

    /// <summary>
    /// Rebuilds a call through a delegate's invoker slot as callvirt Invoke. Operand 0 is the call
    /// target, resolved through unique-definition aliases to the slot read; operand 1 receives any
    /// result. A parameter with no matching operand is loaded as its type's default, with a
    /// warning, so the call still fits Invoke's signature.
    /// </summary>
    private static bool TryGenerateDelegateInvoke(Instruction instruction, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.Operands.Count < 2)
            return false;

        var definitions = BuildUniqueDefinitionMap(context.ControlFlowGraph);
        var resolvedTarget = ResolveAlias(instruction.Operands[0], definitions);
        if (GetInlinedDelegateInvokerOwner(resolvedTarget, context.AppContext.Binary.is32Bit) is not { } delegateOperand)
            return false;

        if (GetInlinedDelegateType(resolvedTarget, delegateOperand) is not { } delegateType)
            return false;

        var invokeMethod = FindMethodOnType(delegateType, "Invoke", false);
        // A non-void Invoke needs a local to receive its result; this is checked before any
        // instruction is emitted.
        if (invokeMethod is null || !invokeMethod.IsVoid && instruction.Operands[1] is not LocalVariable)
            return false;

        var providedArguments = BuildDelegateInvokeArguments(
            instruction,
            delegateOperand,
            invokeMethod,
            definitions,
            context.AppContext.Binary.is32Bit);

        var module = method.DeclaringModule!;
        var importer = module.GetImporter();

        LoadOperandForType(delegateOperand, delegateType, context, method, locals);

        // Arguments follow the delegate instance on the stack in parameter order.
        for (var i = 0; i < invokeMethod.Parameters.Count; i++)
        {
            var parameterType = invokeMethod.Parameters[i].ParameterType;
            var argument = providedArguments[i];
            if (argument is not null)
            {
                LoadOperandForType(argument, parameterType, context, method, locals);
            }
            else
            {
                // before marks where the default value's instructions start, so the census can
                // record them.
                var before = method.CilMethodBody!.Instructions.Count;
                LoadDefaultForType(parameterType, method);
                context.AddWarning($"Delegate invocation argument {i} read as its default value: {instruction}");
                _fabricatedValuesInMethod++;
                FabricationCensus.Note(method, before, "delegate-argument", parameterType, true, i.ToString());
            }
        }

        method.CilMethodBody!.Instructions.Add(CilOpCodes.Callvirt, importer.ImportMethod(invokeMethod.ToMethodDescriptor(module)));

        if (!invokeMethod.IsVoid)
        {
            if (instruction.Operands[1] is not LocalVariable)
                return false;

            StoreToOperand(instruction.Operands[1], context, method, locals);
        }

        return true;
    }

    /// <summary>
    /// Collects candidates from operands after the first two, dropping the result slot, reads of
    /// this delegate's runtime pointers, call markers and MethodInfo locals, then assigns them
    /// greedily: each parameter takes the first remaining operand of unknown or identical type,
    /// else null. e.g. parameters (int, string) with candidates [string s, int x] give [x, s].
    /// </summary>
    private static List<object?> BuildDelegateInvokeArguments(Instruction instruction,
        object delegateOperand, MethodAnalysisContext invokeMethod,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, bool is32Bit)
    {
        var remaining = instruction.Operands
            .Skip(2)
            .Where(operand => operand != instruction.Operands[1])
            .Where(operand => !IsDelegateInvokeRuntimeOperand(operand, delegateOperand, definitions, is32Bit))
            .Where(operand => !IsInternalCallMarker(operand))
            .Where(operand => operand is not LocalVariable { IsMethodInfo: true })
            .Distinct()
            .ToList();

        var provided = new List<object?>();
        foreach (var parameter in invokeMethod.Parameters)
        {
            var compatibleIndex = remaining.FindIndex(candidate
                => GetOperandType(candidate) is not { } candidateType || SameType(candidateType, parameter.ParameterType));
            provided.Add(compatibleIndex < 0 ? null : remaining[compatibleIndex]);
            if (compatibleIndex >= 0)
                remaining.RemoveAt(compatibleIndex);
        }

        return provided;
    }

    /// <summary>
    /// Returns the object whose invoker slot the target reads, from [base + invokerOffset] with no
    /// index or from a parentless field reference on a local at that offset; otherwise null.
    /// </summary>
    private static object? GetInlinedDelegateInvokerOwner(object resolvedTarget, bool is32Bit)
    {
        var invokerOffset = Il2CppRuntimeLayout.DelegateInvokerOffset(is32Bit);
        if (resolvedTarget is MemoryOperand { Base: { } memoryBase, Index: null, Scale: 0 } memory
            && memory.Addend == invokerOffset)
        {
            return memoryBase;
        }

        if (resolvedTarget is FieldReference { Parent: null, Local: { } fieldOwner } field
            && field.Offset == invokerOffset)
        {
            return fieldOwner;
        }

        return null;
    }

    /// <summary>
    /// Placeholder strings in an operand list that mark a kind of call rather than a value.
    /// </summary>
    internal static bool IsInternalCallMarker(object? operand)
        => operand is "$interface-dispatch-candidate"
            or "$tail-call-candidate"
            or "$object-construction"
            or "$recovered-dispatch";

    /// <summary>
    /// The delegate type comes from the owner's own type, else from the type the slot's field
    /// reference was resolved against.
    /// </summary>
    private static TypeAnalysisContext? GetInlinedDelegateType(object invokerSlot, object delegateOperand)
    {
        var operandType = GetOperandType(delegateOperand);
        if (operandType is not null && IsDelegateType(operandType))
            return operandType;

        if (invokerSlot is FieldReference { ResolvedAgainst: { } resolvedType } && IsDelegateType(resolvedType))
            return resolvedType;

        return null;
    }

    private static bool IsDelegateInvokeRuntimeOperand(object operand, object delegateOperand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, bool is32Bit)
        => IsDelegateInvokeRuntimeMemory(ResolveAlias(operand, definitions), delegateOperand, is32Bit);

    /// <summary>
    /// True for a read at a delegate runtime-pointer offset whose base or owner is this same
    /// delegate operand, so slots of other delegates stay as arguments.
    /// </summary>
    private static bool IsDelegateInvokeRuntimeMemory(object operand, object delegateOperand, bool is32Bit)
        => operand is MemoryOperand { Base: { } memoryBase, Index: null, Scale: 0 } memory
            ? Il2CppRuntimeLayout.IsDelegateRuntimePointer(memory.Addend, is32Bit)
              && Equals(memoryBase, delegateOperand)
            : operand is FieldReference { Parent: null, Local: { } fieldOwner } field
                && Il2CppRuntimeLayout.IsDelegateRuntimePointer(field.Offset, is32Bit)
                && Equals(fieldOwner, delegateOperand);
}
