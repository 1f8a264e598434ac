/*
 * Emits the CIL that pushes the value or address of an ISIL operand. LoadOperand dispatches on the
 * operand kind. Constants become ldc or ldstr. Locals and parameters go through the locals map.
 * Field references load their owner and then ldfld. Methods become ldftn. Memory operands pass
 * through a fixed chain of specialised loaders, and the first one that accepts wins. The resolvers
 * turn memory reads into typed instance fields or a single static field. LoadReceiverOperand
 * chooses between value and address for the receiver of an instance call. Operands that cannot be
 * lowered throw, after a LayoutProbe failure is recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;
using Cpp2IL.Core.OutputFormats;
using AssetRipper.CIL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using LibCpp2IL.Reflection;
using Cpp2IL.Core.Analysis;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// expectedType guides pointer, by-reference and address-of loads. slotType is only a fallback
    /// for the final slot loaders. Every case emits onto the end of the body and returns, or
    /// throws.
    /// </summary>
    private static void LoadOperand(object operand, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, TypeAnalysisContext? expectedType = null, TypeAnalysisContext? slotType = null)
    {
        var instructions = method.CilMethodBody!.Instructions;
        var module = method.DeclaringModule!;
        var importer = module.GetImporter();

        switch (operand)
        {
            // A zero is noted in NullOriginCensus because the same 0 may later turn out to stand
            // for null.
            case int i32:
                instructions.Add(CilOpCodes.Ldc_I4, i32);
                if (i32 == 0)
                    Cpp2IL.Core.Analysis.NullOriginCensus.Note(instructions, "isil-zero-operand");
                return;
            case uint u32:
                // The cast keeps the bit pattern, so 0xFFFFFFFF loads as -1, the same 32 bits on
                // the evaluation stack.
                instructions.Add(CilOpCodes.Ldc_I4, (int)u32);
                if (u32 == 0)
                    Cpp2IL.Core.Analysis.NullOriginCensus.Note(instructions, "isil-zero-operand");
                return;
            case short i16:
                instructions.Add(CilOpCodes.Ldc_I4, i16);
                return;
            case ushort u16:
                instructions.Add(CilOpCodes.Ldc_I4, u16);
                return;
            case byte u8:
                instructions.Add(CilOpCodes.Ldc_I4, u8);
                return;
            case sbyte i8:
                instructions.Add(CilOpCodes.Ldc_I4, (int)i8);
                return;
            case long i64:
                instructions.Add(CilOpCodes.Ldc_I8, i64);
                return;
            case ulong u64:
                // Reinterpreted the same way: ulong.MaxValue loads as -1L.
                instructions.Add(CilOpCodes.Ldc_I8, (long)u64);
                return;
            case float f32:
                instructions.Add(CilOpCodes.Ldc_R4, f32);
                return;
            case double f64:
                instructions.Add(CilOpCodes.Ldc_R8, f64);
                return;
            case bool b:
                instructions.Add(CilOpCodes.Ldc_I4, b ? 1 : 0);
                return;
            case string s when operand is string:
                instructions.Add(CilOpCodes.Ldstr, s);
                return;
            case LocalVariable isilLocal:
                LoadLocalOrParameter(isilLocal, method, locals);
                return;
            case FieldReference fieldReference:
                // A field holding a delegate's runtime pointer is given its own load before the
                // ordinary owner-plus-ldfld path.
                if (TryLoadDelegateRuntimePointer(fieldReference, context, instructions))
                    return;
                LoadFieldValueOwner(fieldReference, context, method, locals);
                instructions.Add(CilOpCodes.Ldfld, fieldReference.Field.ToFieldDescriptor(module));
                return;
            case MethodAnalysisContext methodAnalysisContext:
                instructions.Add(CilOpCodes.Ldftn, importer.ImportMethod(methodAnalysisContext.ToMethodDescriptor(module)));
                return;
            case FieldAnalysisContext fieldAnalysisContext:
                // Only static field metadata can be pushed as a value. An instance
                // FieldAnalysisContext has no owner here, so it throws.
                if (!fieldAnalysisContext.IsStatic)
                    throw Unsupported($"Field metadata operand cannot be emitted as a runtime value yet: {fieldAnalysisContext.DeclaringType!.FullName}.{fieldAnalysisContext.Name}");

                instructions.Add(CilOpCodes.Ldsfld, fieldAnalysisContext.ToFieldDescriptor(module));
                return;
            case MemoryOperand memory:
                // Loaders are tried in order, so a read that more than one could handle goes to
                // the earliest. Constant memory is read only when it has a positive size.
                if (memory is { IsConstant: true, ValueSize: > 0 } && TryLoadConstantMemory(memory, context, instructions)) return;
                if (TryLoadRuntimeClassMetadata(memory, context, method)) return;
                if (TryLoadObjectClassInterfaceMetadata(memory, context, instructions)) return;
                if (TryLoadInterfaceOffsetTableEntry(memory, context, instructions)) return;
                if (TryLoadArrayMetadata(memory, context, method, locals)) return;
                if (TryLoadArrayElementSize(memory, context, method)) return;
                if (TryLoadRuntimeInstanceSize(memory, context, method)) return;
                if (TryLoadStringCharacter(memory, context, method, locals)) return;
                if (TryLoadArrayElement(memory, context, method, locals)) return;
                if (TryLoadPointerElement(memory, context, method, locals, expectedType)) return;
                if (TryLoadGenericParameterMemory(memory, GetOperandType(memory.Base), method, locals)) return;
                if (TryLoadDelegateRuntimePointer(memory, context, instructions)) return;
                if (TryLoadOpaqueNativePointerMemory(memory, context, method, instructions)) return;
                if (TryLoadTypedFieldMemory(memory, context, method, locals)) return;
                if (TryLoadAddressedSlotMemory(memory, context, method, locals)) return;
                if (TryLoadNestedDerefFieldMemory(memory, context, method, locals)) return;
                if (TryLoadOpaqueArrayLength(memory, context, method, locals)) return;
                if (TryLoadOpaqueArrayElement(memory, context, method, locals)) return;
                // A declared by-reference parameter is dereferenced here, before the simple-cell
                // rule below, which would otherwise load the parameter itself.
                if (IsDeclaredByRefParameter(memory.Base, context) && TryLoadByRefElement(memory, context, method, locals, expectedType)) return;
                // A simple cell (no index/displacement) over a base that holds no address loads the base as its value.
                if (memory.Index == null && memory.Addend == 0 && memory.Scale == 0 && memory.Base is (LocalVariable or FieldReference or MemoryOperand) && !HoldsAnAddress(memory.Base))
                {
                    LoadOperand(memory.Base, context, method, locals);
                    return;
                }
                // The remaining by-reference element loads run only after the simple-cell rule has
                // declined.
                if (TryLoadByRefElement(memory, context, method, locals, expectedType)) return;
                // The slot loaders prefer the caller's expected type and fall back to the
                // destination slot type.
                if (TryLoadDroppedCallResultSlot(memory, context, method, expectedType ?? slotType)) return;
                if (TryLoadUnnamedSlotPlaceholder(memory, context, method, expectedType ?? slotType)) return;
                if (TryLoadRuntimeStructureSlot(memory, context, method, expectedType ?? slotType)) return;
                LayoutProbe.RecordFailure("memload", operand, context);
                throw Unsupported($"Unresolved unmanaged memory load: {memory}");
            case TypeAnalysisContext typeContext:
                LoadSystemType(typeContext, method);
                return;
            case AddressOfOperand { Value: LocalVariable { Type: not null } addressOfIsilLocal }:
                LoadLocalOrParameterAddress(addressOfIsilLocal, method, locals);
                // After pushing the local's address, the address may be moved to a member whose
                // type is the element of an expected by-reference type.
                EmitLeadingMemberAddress(addressOfIsilLocal.Type!, (expectedType as ByRefTypeAnalysisContext)?.ElementType, context, method);
                return;
            case AddressOfOperand { Value: FieldReference addressOfFieldReference }:
                // A static field reached with no parent needs no owner and uses ldsflda. Every
                // other case loads the owner first and uses ldflda.
                if (addressOfFieldReference.Parent != null || !addressOfFieldReference.Field.IsStatic)
                    LoadFieldOwner(addressOfFieldReference, method, locals);

                instructions.Add(addressOfFieldReference.Parent == null && addressOfFieldReference.Field.IsStatic ? CilOpCodes.Ldsflda : CilOpCodes.Ldflda, addressOfFieldReference.Field.ToFieldDescriptor(module));
                EmitLeadingMemberAddress(addressOfFieldReference.Field.FieldType, (expectedType as ByRefTypeAnalysisContext)?.ElementType, context, method);
                return;
            // The element address is built from the array, a constant index, and ldelema with the
            // element type.
            case AddressOfOperand { Value: ElementReference element }:
                LoadOperand(element.Array, context, method, locals);
                instructions.Add(CilOpCodes.Ldc_I4, element.Index);
                instructions.Add(CilOpCodes.Ldelema, element.ElementType.ToTypeSignature(module).ToTypeDefOrRef());
                return;
            default:
                // When probing, every ISIL instruction that takes the address of this unresolved
                // local is logged, to show what consumes it.
                if (LayoutProbe.Enabled && operand is AddressOfOperand { Value: LocalVariable unknownHome } && context.ControlFlowGraph is { } graph)
                {
                    foreach (var instruction in graph.Instructions.Where(row => row.Operands.Any(value => value is AddressOfOperand address && address.Value == unknownHome)))
                        LayoutProbe.RecordNote("unnamed-address-consumer", context.CustomAttributeAssembly.Name, context.FullNameWithSignature, unknownHome.ToString(), instruction.Address.ToString("X"), instruction.ToString());
                }
                LayoutProbe.RecordFailure("unknownoperand", operand, context);
                // The address of an untyped local throws AddressRefusedException rather than the
                // generic unsupported error, so callers can catch it separately.
                if (operand is AddressOfOperand { Value: LocalVariable })
                    throw new NativeFrameAddressLowering.AddressRefusedException(operand);
                throw Unsupported($"Unknown operand: {operand}");
        }
    }

    /// <summary>
    /// True when the expected by-reference element type equals a value-type local's own type, and
    /// that type's by-value size is not 1, 2, 4 or 8. The local must also be a return buffer, a
    /// parameter, or, in a method returning an oversized structure, an unversioned register
    /// matching the first incoming register. For example, a 16-byte struct parameter qualifies and
    /// an 8-byte one does not.
    /// </summary>
    internal static bool IsIncomingStorageFor(object? operand, TypeAnalysisContext? expectedType, MethodAnalysisContext context)
        => expectedType is ByRefTypeAnalysisContext { ElementType: var expected } &&
           operand is LocalVariable storage && storage.Type is { IsValueType: true } actual && SameType(actual, expected) &&
           Cpp2IL.Core.Utils.X64CallingConventionResolver.GetByValueSize(actual) is not (1 or 2 or 4 or 8) &&
           (storage.IsReturnBuffer || storage.ParameterIndex >= 0 ||
            // A method returning an oversized structure may receive that storage as its first incoming register
            // rather than as an ISIL return-buffer variable.
            (storage.Register.Version == -1 && Cpp2IL.Core.Utils.X64CallingConventionResolver.IsReturningAnOversizedStructure(context) &&
             context.ParameterOperands is { Count: >=1 } incoming && incoming[0] is Register register && register.Number == storage.Register.Number));

    internal static bool AddressesForeignSlot(Instruction call, MethodAnalysisContext import)
    {
        // For Call, arguments start at operand 2. Otherwise they start at operand 1.
        var operandIndex = call.OpCode == OpCode.Call ? 2 : 1;
        // Pairs parameters with operands until either list runs out. It returns true at the first
        // local address passed to a by-reference parameter whose local is untyped, was not typed
        // from a call signature, or does not match the parameter's element type.
        for (var parameterIndex = 0; parameterIndex < import.Parameters.Count && operandIndex + parameterIndex < call.Operands.Count; parameterIndex++)
            if (call.Operands[operandIndex + parameterIndex] is AddressOfOperand { Value: LocalVariable local } &&
                import.Parameters[parameterIndex].ParameterType is ByRefTypeAnalysisContext expected &&
                (local.Type is not { } localType || !local.TypeFromCallSignature ||
                 !ValueTypeStackBufferRecovery.SameSnapshotType(localType, expected.ElementType)))
                return true;
        return false;
    }

    /// <summary>
    /// Probe-only record of a value-type operand used as the receiver of a method declared on a
    /// reference type. The shape tags note boxing, recovered dispatch and a missing address.
    /// </summary>
    private static void RecordValueReceiver(object? operand, MethodAnalysisContext targetMethod, Instruction instruction, MethodAnalysisContext context)
    {
        var localType = operand is LocalVariable local ? local.Type :
            operand is FieldReference field ? field.Field.FieldType :
            operand is AddressOfOperand { Value: LocalVariable addressed } ? addressed.Type : null;
        if (localType is not { IsValueType: true } || targetMethod.DeclaringType is not { IsValueType: false }) return;
        var shape = instruction.BoxedReceiverType != null ? "boxed" : "-";
        if (instruction.Operands.Contains("$recovered-dispatch")) shape += ",recovered-dispatch";
        if (instruction.Address == 0) shape += ",no-address";
        ValueReceiverProbe.Record($"{context.DeclaringType?.FullName}::{context.Name}", instruction.Address,
            targetMethod.DeclaringType!.FullName ?? "?", operand?.GetType().Name ?? "null", localType.FullName ?? "?", shape);
    }

    /// <summary>
    /// If boxAs is given, the operand is loaded as that type and boxed. Otherwise, a method
    /// declared on a value type gets an address as its receiver. The options are a static field
    /// through ldsflda, a local's address, or a field address through ldflda. Any other receiver is
    /// loaded as a value of the declaring type.
    /// </summary>
    private static void LoadReceiverOperand(object? operand, MethodAnalysisContext targetMethod, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, TypeAnalysisContext? boxAs = null)
    {
        if (boxAs != null)
        {
            LoadOperandForType(operand, boxAs, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Box, boxAs.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
            return;
        }

        if (targetMethod.DeclaringType is { IsValueType: true })
        {
            if (operand is MemoryOperand metadata &&
                ResolveStaticValueReceiver(metadata, targetMethod.DeclaringType, context, out _) is { } metadataStatic)
            {
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldsflda, metadataStatic.ToFieldDescriptor(method.DeclaringModule!));
                return;
            }

            if (operand is AddressOfOperand { Value: LocalVariable addressedLocal })
            {
                LoadLocalOrParameterAddress(addressedLocal, method, locals);
                EmitLeadingMemberAddress(addressedLocal.Type, targetMethod.DeclaringType, context, method);
                return;
            }

            // Even a plain value local is passed by address, because an instance method on a value
            // type takes its receiver by reference.
            if (operand is LocalVariable valueLocal)
            {
                LoadLocalOrParameterAddress(valueLocal, method, locals);
                EmitLeadingMemberAddress(valueLocal.Type, targetMethod.DeclaringType, context, method);
                return;
            }

            if (operand is FieldReference fieldReference)
            {
                LoadFieldOwner(fieldReference, method, locals);
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldflda, fieldReference.Field.ToFieldDescriptor(method.DeclaringModule!));
                EmitLeadingMemberAddress(fieldReference.Field.FieldType, targetMethod.DeclaringType, context, method);
                return;
            }
        }

        LoadOperandForType(operand, targetMethod.DeclaringType!, context, method, locals);
    }

    /// <summary>Resolves the single static field at offset zero that a value-type receiver reads through a class's static fields pointer.</summary>
    internal static FieldAnalysisContext? ResolveStaticValueReceiver(MemoryOperand memory, TypeAnalysisContext receiverType,
        MethodAnalysisContext context, out string refusal)
    {
        // The refusal is updated as each stage is passed, so on null it names the stage that
        // failed, and on success it is "accepted".
        refusal = "pointer-shape";
        // The read must be a pointer-sized load at a constant displacement that fits in uint, with
        // no index or scale. That displacement must be the class structure's static-fields-pointer
        // offset for this metadata version and bitness.
        if (!receiverType.IsValueType || memory.Index != null || memory.Scale != 0 ||
            memory.ValueSize != context.AppContext.Binary.PointerSizeBytes || memory.Addend is < 0 or > uint.MaxValue ||
            !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)memory.Addend, context.AppContext.MetadataVersion,
                context.AppContext.Binary.is32Bit))
            return null;
        // The base is a runtime-class local, which is replaced by the type it represents, or a
        // type context used directly.
        var type = memory.Base switch
        {
            LocalVariable { Type: RuntimeClassTypeAnalysisContext runtime } => runtime.RepresentedType,
            TypeAnalysisContext typeContext => typeContext,
            _ => null
        };
        if (type == null)
            return null;
        refusal = "layout";
        if (Cpp2IL.Core.Analysis.GenericFieldLayout.NeedsComputedLayout(type)) return null;
        // Candidates are static, non-literal fields at offset 0. Anything other than exactly one
        // is refused as ambiguous.
        var candidates = type.Fields.Where(field => field.IsStatic && field.Offset == 0 && !field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal)).ToList();
        if (candidates.Count != 1) {
            refusal = "ambiguous-field";
            return null;
        }
        var field = candidates[0];
        // A readonly field is refused only when the base is a type context used directly.
        if (memory.Base is TypeAnalysisContext && field.Attributes.HasFlag(System.Reflection.FieldAttributes.InitOnly)) { refusal = "readonly"; return null; }
        refusal = "receiver-type";
        // The field's type must match the receiver by full name and come from the same assembly.
        if (field.FieldType.FullName != receiverType.FullName || !ReferenceEquals(field.FieldType.DeclaringAssembly, receiverType.DeclaringAssembly)) return null;
        refusal = "access";
        // The field must be declared on the calling method's own type, or be public.
        if (!ReferenceEquals(field.DeclaringType, context.DeclaringType) && field.Visibility != FieldAttributes.Public) return null;
        refusal = "accepted";
        return field;
    }

    /// <summary>
    /// Resolves only plain base-plus-displacement reads, and narrows the displacement to int. An
    /// incoming generic method-info local and locals typed as native int, native uint or enum are
    /// refused. The field is looked up first among observed generic fields, then by layout. It must
    /// be nameable through the receiver for a load or a store, as isStore says.
    /// </summary>
    internal static FieldReference? ResolveTypedFieldMemory(MemoryOperand memory, MethodAnalysisContext context, bool isStore = false)
    {
        if (memory.Index != null || memory.Scale != 0)
            return null;

        if (memory.Base is LocalVariable { IsMethodInfo: true } incomingMethodInfo && MetadataResolver.IsIncomingGenericMethodInfo(incomingMethodInfo, context, context.ControlFlowGraph!.Instructions))
            return null;
        switch (memory.Base)
        {
            case LocalVariable { Type: { } localType } receiver:
                if (localType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U or Il2CppTypeEnum.IL2CPP_TYPE_ENUM)
                    return null;
                // A caller's reference-class bound may describe the receiver more precisely than LocalVariable.Type.
                // It applies to a direct LocalVariable but not to a derived FieldReference type.
                var boundType = Cpp2IL.Core.Analysis.GenericContextMethodRecovery.CallerReferenceClassBound(localType, context) ?? localType;
                var candidate = MetadataResolver.FindObservedGenericFieldAtOffset(context, boundType, memory.Addend) ??
                                MetadataResolver.FindFieldAtOffset(boundType, memory.Addend, false);
                // The whole of a value-type local, read from its start, is the local, not its first field.
                if (candidate != null && memory.Addend == 0 && localType.IsValueType && memory.ValueSize > 0 && !MetadataResolver.AccessFitsField(candidate, memory.ValueSize, context)
                    && memory.ValueSize == Cpp2IL.Core.Utils.X64CallingConventionResolver.GetValueTypeSize(localType))
                    return null;
                return candidate != null && MetadataResolver.CanNameGenericBoundField(candidate, receiver, context, isStore)
                    ? new FieldReference(candidate, receiver, (int)memory.Addend)
                    : null;
            // With a field-reference base, a nonzero displacement into a non-enum field type
            // selects a nested field and chains it to that parent. A displacement of zero returns
            // null.
            case FieldReference { Field.FieldType: var baseType } parent when memory.Addend != 0 && baseType.Type != Il2CppTypeEnum.IL2CPP_TYPE_ENUM &&
                MetadataResolver.FindFieldAtOffset(baseType, memory.Addend, false) is { } field:
                return new FieldReference(field, parent: parent, offset: (int)memory.Addend);
            default:
                return null;
        }
    }

    private static bool TryLoadTypedFieldMemory(MemoryOperand memory, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var fieldReference = ResolveTypedFieldMemory(memory, context);
        if (fieldReference == null)
            return false;

        // The owner of the resolved field is pushed first, so ldfld reads from the receiver local
        // or from the parent field chain.
        LoadFieldOwner(fieldReference, method, locals);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldfld, fieldReference.Field.ToFieldDescriptor(method.DeclaringModule!));
        return true;
    }

    internal static bool TryLoadAddressedSlotMemory(MemoryOperand memory, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // A cell over a local's address with no index, scale or displacement is that local itself,
        // so it loads as its value.
        if (memory.Index != null || memory.Scale != 0 || memory.Addend != 0 ||
            memory.Base is not AddressOfOperand { Value: { } cell })
            return false;
        LoadOperand(cell, context, method, locals);
        return true;
    }

    internal static bool TryLoadNestedDerefFieldMemory(MemoryOperand memory, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // Unlike the typed case, the base is loaded as a whole value, and the resolved field is
        // then read from it with ldfld.
        var fieldAnalysisContext = ResolveNestedDerefField(memory, context);
        if (fieldAnalysisContext == null)
            return false;

        var descriptor = fieldAnalysisContext.ToFieldDescriptor(method.DeclaringModule!);
        LoadOperand(memory.Base!, context, method, locals);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldfld, descriptor);
        return true;
    }
}
