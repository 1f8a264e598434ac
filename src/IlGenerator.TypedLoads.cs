using System;
using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// A field read through a nested dereference: the inner memory operand's type is
        /// searched for a field at the outer offset. The field is returned only when the
        /// access fits it and its metadata is intact.
        /// </summary>
        internal static FieldAnalysisContext ResolveNestedDerefField(MemoryOperand memory, MethodAnalysisContext context)
        {
            if (memory.Index != null || memory.Scale != 0 || memory.Addend <= 0)
                return null;
            if (!(memory.Base is MemoryOperand innerMem))
                return null;

            var declaring = GetOperandType(innerMem);
            if (declaring == null || declaring.IsValueType && declaring.IsEnumType)
                return null;

            var inner = MetadataResolver.FindFieldAtOffset(declaring, memory.Addend);
            if (inner == null)
                return null;

            if (!MetadataResolver.AccessFitsField(inner, memory.ValueSize, context))
                return null;

            var metadataIntact = inner is ConcreteGenericFieldAnalysisContext
                                 || inner.GetExtraData<FieldDefinition>("AsmResolverField") != null;
            return metadataIntact ? inner : null;
        }

        /// <summary>
        /// When placeholder memory loads are enabled, a read of an unnamed memory slot
        /// is emitted as the expected type's default value.
        /// </summary>
        internal static bool TryLoadUnnamedSlotPlaceholder(MemoryOperand memory, MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, TypeAnalysisContext expectedType = null)
        {
            if (!PlaceholderMemoryLoads || !IsUnnamedSlotPlaceholderCandidate(memory))
                return false;

            EmitUnnamedSlotPlaceholder(memory, context, method, expectedType, "unnamed-slot");
            return true;
        }

        /// <summary>
        /// A read off an untyped local whose single definition is an indirect call
        /// is emitted as the expected type's default value.
        /// </summary>
        internal static bool TryLoadDroppedCallResultSlot(MemoryOperand memory, MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, TypeAnalysisContext expectedType = null)
        {
            if (!IsUnnamedSlotPlaceholderCandidate(memory) || !(memory.Base is LocalVariable baseLocal) || baseLocal.Type != null || !(context.ControlFlowGraph is { } graph))
                return false;

            Instruction def = null;
            foreach (var instruction in graph.Instructions)
            {
                if (instruction.Destination != baseLocal)
                    continue;
                if (def != null)
                    return false; // More than one definition: no claim.
                def = instruction;
            }

            if (def?.OpCode != OpCode.IndirectCall)
                return false;

            EmitUnnamedSlotPlaceholder(memory, context, method, expectedType, "dropped-call-slot");
            return true;
        }

        /// <summary>
        /// A read at an offset that identifies the IL2CPP class pointer or points into the
        /// vtable is emitted as the expected type's default value.
        /// </summary>
        internal static bool TryLoadRuntimeStructureSlot(MemoryOperand memory, MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, TypeAnalysisContext expectedType = null)
        {
            if (memory.Index != null || memory.Scale != 0 || memory.Addend <= 0 || memory.Addend > uint.MaxValue
                || GetOperandType(memory.Base) is RuntimeClassTypeAnalysisContext)
                return false;

            var version = context.AppContext.MetadataVersion;
            var is32Bit = context.AppContext.Binary.is32Bit;
            if (!Il2CppClassUsefulOffsets.IdentifiesClassPointer((uint)memory.Addend, version, is32Bit)
                && !Il2CppClassUsefulOffsets.IsPointerIntoVtable((uint)memory.Addend, version, is32Bit))
            {
                return false;
            }

            EmitUnnamedSlotPlaceholder(memory, context, method, expectedType, "runtime-structure");
            return true;
        }

        internal static bool IsUnnamedSlotPlaceholderCandidate(MemoryOperand memory)
        {
            if (memory.Index != null || memory.Scale != 0 || memory.Addend == 0)
                return false;

            var isLocal = memory.Base is LocalVariable or FieldReference or MemoryOperand or AddressOfOperand;
            if (!isLocal)
                return false;

            if (memory.ValueSize <= 0)
                return false;

            return true;
        }

        internal static void EmitUnnamedSlotPlaceholder(MemoryOperand memory, MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, TypeAnalysisContext expectedType = null, string cause = "unnamed-slot")
        {
            Analysis.LayoutProbe.RecordFailure("memload-placeholder", memory, context);
            context.AddWarning($"Unnamed memory slot read as its default value: {memory}");
            _fabricatedValuesInMethod++;
            var il = method.CilMethodBody.Instructions;
            var mark = il.Count;
            EmitPlaceholderConstant(expectedType, il);
            RecordFabricatedValue(method, mark, expectedType);
            Analysis.FabricationCensus.Note(method, mark, cause, expectedType, true,
                $"{memory.Base?.GetType().Name ?? "-"}/{(GetOperandType(memory.Base) is { } baseType ? "typed:" + baseType.Name : "untyped")}/+{memory.Addend}");
            Analysis.ValueLossCensus.Record("unnamed-slot", context, memory, method, mark);
        }

        private static void RecordFabricatedValue(AsmResolver.DotNet.MethodDefinition method, int mark, TypeAnalysisContext expected)
        {
            var il = method.CilMethodBody.Instructions;
            if (mark >= il.Count)
                return;
            (_fabricatedSlotReads ??= new()).Add((il[mark], expected));
        }

        /// <summary>
        /// Pushes the expected type's default: <c>null</c> for a reference type, otherwise a
        /// zero of the matching stack width (int32 when the type is unknown or address-like).
        /// </summary>
        internal static void EmitPlaceholderConstant(TypeAnalysisContext expectedType, CilInstructionCollection instructions)
        {
            if (expectedType == null || expectedType is ByRefTypeAnalysisContext || expectedType is PointerTypeAnalysisContext || expectedType is GenericParameterTypeAnalysisContext)
            {
                instructions.Add(CilOpCodes.Ldc_I4_0);
                Analysis.NullOriginCensus.Note(instructions, "placeholder-i4");
                return;
            }

            if (!expectedType.IsValueType)
            {
                instructions.Add(CilOpCodes.Ldnull);
                Analysis.NullOriginCensus.Note(instructions, "placeholder-ref");
                return;
            }

            switch (StackWidthType(expectedType).Type)
            {
                case Il2CppTypeEnum.IL2CPP_TYPE_I8:
                case Il2CppTypeEnum.IL2CPP_TYPE_U8:
                    instructions.Add(CilOpCodes.Ldc_I8, 0L);
                    break;
                case Il2CppTypeEnum.IL2CPP_TYPE_R4:
                    instructions.Add(CilOpCodes.Ldc_R4, 0f);
                    break;
                case Il2CppTypeEnum.IL2CPP_TYPE_R8:
                    instructions.Add(CilOpCodes.Ldc_R8, 0d);
                    break;
                default:
                    instructions.Add(CilOpCodes.Ldc_I4_0);
                    Analysis.NullOriginCensus.Note(instructions, "placeholder-i4");
                    break;
            }
        }

        /// <summary>
        /// Loads a storage assignment's source using the destination's slot type.
        /// </summary>
        internal static void LoadOperandForStorage(object source, object destination, MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            // A null literal stored into a local that already has a reference-typed CIL local.
            if (destination is LocalVariable localDestination
                && IsNullConstant(source)
                && TryGetExistingCilLocal(localDestination, locals, out var existingLocal)
                && !existingLocal.VariableType.IsValueType)
            {
                if (existingLocal.VariableType is GenericParameterSignature genericStorage)
                {
                    // A generic-parameter slot gets its default value.
                    LoadDefaultViaInitobj(genericStorage, method);
                }
                else
                {
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Ldnull);
                    Analysis.NullOriginCensus.Note(method.CilMethodBody.Instructions, "storage-typed-local");
                }

                return;
            }

            var expectedSlotType = destination switch
            {
                LocalVariable localSlot => localSlot.Type,
                FieldReference fieldDestination => fieldDestination.Field.FieldType,
                FieldAnalysisContext fieldContext => fieldContext.FieldType,
                MemoryOperand memory => ResolveTypedFieldMemory(memory, context)?.Field.FieldType,
                _ => null,
            };

            if (destination is LocalVariable
                && expectedSlotType is GenericParameterTypeAnalysisContext or { IsEnumType: false, Type: Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE }
                && TryGetIntegralConstant(source, out var zeroLiteral)
                && zeroLiteral == 0)
            {
                LoadDefaultViaInitobj(expectedSlotType, method);
                return;
            }

            if (expectedSlotType != null)
            {
                LoadOperandForType(source, expectedSlotType, context, method, locals, destination is LocalVariable);

                // A local receives the source converted to the slot's numeric kind.
                if (destination is LocalVariable && ReadElementType(source) is { } integerSource)
                    EmitNumericKindConversion(integerSource, expectedSlotType, method.CilMethodBody.Instructions);

                return;
            }

            if (destination is LocalVariable { Type: null } storageLocal)
            {
                if (source is AddressOfOperand { Value: LocalVariable addressedStorage })
                {
                    var ownerType = addressedStorage.Type;

                    if (ownerType != null && IsPlainReferenceType(ownerType))
                    {
                        LoadLocalOrParameter(addressedStorage, method, locals);
                        return;
                    }
                }

            }

            if (destination is LocalVariable && IsNullConstant(source))
            {
                // No static storage type: store a plain null.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Ldnull);
                Analysis.NullOriginCensus.Note(method.CilMethodBody.Instructions, "storage-untyped-local");
                return;
            }

            LoadOperand(source, context, method, locals, null, EmittedSlotType(destination, context, locals));
        }

        /// <summary>
        /// Loads an operand as a value of the expected type, converting, boxing or
        /// narrowing it where needed.
        /// </summary>
        /// <remarks>
        /// <paramref name="widenNarrowIntegers"/> is passed on to the conversion emitted
        /// for the expected type.
        /// </remarks>
        private static void LoadOperandForType(object operand, TypeAnalysisContext expectedType, MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, bool widenNarrowIntegers = false)
        {
            if (expectedType == null)
            {
                LoadOperand(operand, context, method, locals);
                return;
            }

            var instructions = method.CilMethodBody.Instructions;

            if (TryLoadTypeToken(operand, expectedType, method))
                return;

            // A byref expectation of a memory operand may be a static field's address.
            if (expectedType is ByRefTypeAnalysisContext && operand is MemoryOperand memFieldAddress && TryLoadStaticFieldAddress(memFieldAddress, context, method))
                return;

            // The address of a local under a byref expectation: the local's address, stepped
            // to the leading member of the expected element type.
            if (expectedType is ByRefTypeAnalysisContext expectedByRef
                && operand is AddressOfOperand { Value: LocalVariable namedStorage })
            {
                LoadLocalOrParameterAddress(namedStorage, method, locals);
                EmitLeadingMemberAddress(namedStorage.Type, expectedByRef.ElementType, context, method);
                return;
            }

            if (IsIncomingStorageFor(operand, expectedType, context))
            {
                LoadLocalOrParameterAddress((LocalVariable)operand, method, locals);
                return;
            }

            // A byref local reaches the expected element through its leading-member path.
            if (expectedType is ByRefTypeAnalysisContext expectedElementByRef
                && operand is LocalVariable { Type: ByRefTypeAnalysisContext } byRefLocal
                && TryLeadingMemberAddressPath(byRefLocal.Type, expectedElementByRef.ElementType, context, out var leadingPath))
            {
                LoadLocalOrParameter(byRefLocal, method, locals);
                EmitMemberAddressPath(leadingPath, method);
                return;
            }

            if (operand is AddressOfOperand { Value: LocalVariable addressedStorage })
            {
                LoadLocalOrParameter(addressedStorage, method, locals);
                EmitConversionForExpectedType(addressedStorage.Type, expectedType, instructions, widenNarrowIntegers);
            }
            else if (!expectedType.IsValueType && IsNullConstant(operand))
            {
                // A reference-typed expectation takes a plain null.
                instructions.Add(CilOpCodes.Ldnull);
                Analysis.NullOriginCensus.Note(instructions, "typed-null");
            }
            else if (IsInt32StackType(expectedType) && TryGetInt32StackConstant(operand, out var int32StackConstant))
            {
                // An int32-stack expectation takes the literal directly.
                instructions.Add(CilOpCodes.Ldc_I4, int32StackConstant);
            }
            else if (TryLoadFloatingConstantForType(operand, expectedType, context, instructions))
            {
                // Typed floating-point literal already emitted.
            }
            else if (TryGetIntegralConstant(operand, out var literal) && IsInt64StackType(expectedType))
            {
                instructions.Add(CilOpCodes.Ldc_I8, literal);
            }
            else if (operand is MemoryOperand constMem && constMem.IsConstant && TryLoadConstantMemory(constMem, context, instructions, expectedType))
            {
                // Immutable constant data read directly from the binary's mapped bytes.
            }
            else if (operand is MemoryOperand genMem && TryLoadGenericParameterMemory(genMem, expectedType, method, locals))
            {
                // A memory read typed by a generic parameter, already emitted.
            }
            else if (operand is MemoryOperand mem && TryLoadUnresolvedGenericArgumentMemory(mem, expectedType, method))
            {
                // A slot whose field type is still an unresolved generic argument, already emitted.
            }
            else if (operand is LocalVariable wholeLocal && (wholeLocal.ParameterIndex >= 0 || wholeLocal.IsReturnBuffer || wholeLocal.TypeFromCallSignature) && wholeLocal.Type is { } varType
                && IsWholeStructure(varType) && !SameType(varType, expectedType) && TryFindLeadingMemberPath(varType, expectedType, context, out var inlinePath, exact: false))
            {
                LoadLocalOrParameterAddress(wholeLocal, method, locals);
                foreach (var field in inlinePath)
                    instructions.Add(CilOpCodes.Ldfld, ContextToFieldDescriptor.ToFieldDescriptor(field, method.DeclaringModule));
            }
            else if (operand is LocalVariable { IsThis: true } && IsWholeStructure(expectedType)
                     && method.DeclaringType is { IsValueType: true, GenericParameters.Count: 0 } inlineOwner && SameName(inlineOwner, expectedType))
            {
                // `this` of a non-generic struct read as the whole struct.
                instructions.Add(CilOpCodes.Ldarg_0);
                instructions.Add(CilOpCodes.Ldobj, method.DeclaringType.ToTypeSignature().ToTypeDefOrRef());
            }
            else if (operand is FieldReference { } stockField && IsWholeStructure(expectedType)
                && TryWidenToLeadingOwner(stockField, expectedType) is { } leadingOwner)
            {
                // A leading member read as its whole owning struct.
                LoadOperand(leadingOwner, context, method, locals, expectedType);
            }
            else if (operand is FieldReference { } stockLeadingMember && IsWholeStructure(expectedType)
                && TryWidenToLeadingByRefOwner(stockLeadingMember, expectedType) is { } byRefOwner)
            {
                LoadLocalOrParameter(byRefOwner, method, locals);
                instructions.Add(CilOpCodes.Ldobj, ConcurrentReferenceImporterExtensions.GetImporter(method.DeclaringModule).ImportType(ContextToTypeSignature.ToTypeSignature(expectedType, method.DeclaringModule).ToTypeDefOrRef()));
            }
            else
            {
                LoadOperand(operand, context, method, locals, expectedType);
                EmitConversionForExpectedType(GetOperandType(operand), expectedType, instructions, widenNarrowIntegers);
                EmitNumericKindConversion(operand, expectedType, instructions);
                EmitGenericParameterBoxing(GetOperandType(operand), expectedType, method, instructions);
                // A generic-parameter value pushed for a reference-typed expectation is boxed.
                if (expectedType is not GenericParameterTypeAnalysisContext and not ByRefTypeAnalysisContext and not PointerTypeAnalysisContext && !expectedType.IsValueType)
                    BoxAnEmittedGenericParameter(method, instructions);
                // Downcast ordinary reference-typed expectation produces a value of the expected type.
                EmitReferenceNarrowing(GetOperandType(operand), expectedType, method, instructions);
            }
        }

        /// <summary>
        /// Boxes a generic-parameter value pushed by the last emitted instruction when a
        /// reference-typed value is expected.
        /// </summary>
        internal static void EmitGenericParameterBoxing(TypeAnalysisContext actualType, TypeAnalysisContext expectedType, AsmResolver.DotNet.MethodDefinition method, CilInstructionCollection instructions)
        {
            if (!BoxesAGenericParameter(actualType, expectedType) || !IsInScope(actualType, method) || instructions.Count == 0)
                return;
            // Gate on the last emitted instruction.
            if (!PushesAGenericParameter(instructions[^1], method.CilMethodBody)
                && !ReturnsTheSameGenericParameter(instructions[^1], actualType))
            {
                return;
            }

            instructions.Add(CilOpCodes.Box, ContextToTypeSignature.ToTypeSignature(actualType, method.DeclaringModule).ToTypeDefOrRef());
        }

        /// <summary>
        /// Whether the instruction is a call whose return type, resolved through the callee's
        /// instantiation, is the same generic parameter as <paramref name="actualType"/>.
        /// </summary>
        internal static bool ReturnsTheSameGenericParameter(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, TypeAnalysisContext actualType)
        {
            if (instruction.OpCode.Code is not (AsmResolver.PE.DotNet.Cil.CilCode.Call or AsmResolver.PE.DotNet.Cil.CilCode.Callvirt)
                || instruction.Operand is not AsmResolver.DotNet.IMethodDescriptor method
                || method.Signature?.ReturnType is not GenericParameterSignature returnType
                || actualType is not GenericParameterTypeAnalysisContext genericActual)
            {
                return false;
            }

            TypeSignature opposite = returnType;

            if (returnType.ParameterType == GenericParameterType.Type && method.DeclaringType is TypeSpecification specification && specification.Signature is GenericInstanceTypeSignature instantiation)
                opposite = returnType.Index < instantiation.TypeArguments.Count ? instantiation.TypeArguments[returnType.Index] : null;
            else if (returnType.ParameterType == GenericParameterType.Method && method is MethodSpecification methodSpecification)
                opposite = returnType.Index < methodSpecification.Signature.TypeArguments.Count ? methodSpecification.Signature.TypeArguments[returnType.Index] : null;

            return opposite is GenericParameterSignature oppositeParameter && oppositeParameter.Index == genericActual.Index
                && (oppositeParameter.ParameterType == GenericParameterType.Type) == (genericActual.Type == Il2CppTypeEnum.IL2CPP_TYPE_VAR);
        }

        internal static void BoxAnEmittedGenericParameter(AsmResolver.DotNet.MethodDefinition method, CilInstructionCollection instructions)
        {
            if (instructions.Count == 0 || CilOperandTyping.GenericParameterPushedBy(method.CilMethodBody, instructions.Count - 1) is not GenericParameterSignature emitted || !NamesAParameterOf(emitted, method))
                return;

            instructions.Add(CilOpCodes.Box, emitted.ToTypeDefOrRef());
        }

        /// <summary>
        /// Whether the parameter's index lies within the declaring type's generic parameters
        /// (for a type parameter) or the method's own (for a method parameter).
        /// </summary>
        private static bool NamesAParameterOf(GenericParameterSignature parameter, AsmResolver.DotNet.MethodDefinition method)
        {
            if (parameter.Index < 0)
                return false;

            var parameterCount = parameter.ParameterType == GenericParameterType.Type ? method.DeclaringType?.GenericParameters.Count ?? 0 : method.GenericParameters.Count;
            return parameter.Index < parameterCount;
        }

        internal static bool BoxesAGenericParameter(TypeAnalysisContext actualType, TypeAnalysisContext expectedType) => actualType is GenericParameterTypeAnalysisContext && expectedType is not (GenericParameterTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext) && !expectedType.IsValueType;
    }
}
