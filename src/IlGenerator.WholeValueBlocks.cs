using System;
using System.Buffers;
using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// Whether a block operation on the address of a typed local has, as its length, the
        /// runtime size of a different type. Such an operation does not fit the slot and is refused.
        /// </summary>
        internal static bool BlockLengthContradictsSlot(object destination, object? length, MethodAnalysisContext context)
        {
            if (destination is AddressOfOperand { Value: LocalVariable { Type: { } slotType } }
                && BlockLengthSizeOfType(length, context) is { } lengthType
                && !SameType(lengthType, slotType))
                return true;

            return false;
        }

        /// <summary>
        /// The type whose runtime size a length operand reads — the <c>actualsize</c> word of
        /// that type's class. No claim about what was measured.
        /// </summary>
        private static TypeAnalysisContext? BlockLengthSizeOfType(object? length, MethodAnalysisContext context)
        {
            if (Il2CppClassUsefulOffsets.GetActualSizeOffset(context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit) is { } actualSizeOffset
                && length is MemoryOperand
                {
                    Index: null,
                    Scale: 0,
                    Addend: var addend
                } && addend == actualSizeOffset
                && SizedTypeOfClassPointer(((MemoryOperand)length).Base) is { } type)
                return type;

            return null;
        }

        /// <summary>
        /// A block length read that can be loaded: the size of an instance of a class (the
        /// <c>actualsize</c> word of its class), or an instance field of a typed local that
        /// can itself be loaded.
        /// </summary>
        private static bool CanLoadBlockLengthRead(MemoryOperand read, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (Il2CppClassUsefulOffsets.GetActualSizeOffset(context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit) is { } actualSizeOffset
                && read is { Index: null, Scale: 0 } and var sizeRead
                && sizeRead.Addend == actualSizeOffset
                && SizedTypeOfClassPointer(sizeRead.Base) != null)
                return true;

            if (read is { Index: null, Scale: 0 }
                && read.Base is LocalVariable
                {
                    Type: { } source
                } sourceLocal
                && CanLoadLocalOrParameter(sourceLocal, method, locals)
                && MetadataResolver.FindFieldAtOffset(source, read.Addend, isStatic: false) != null)
                return true;

            return false;
        }

        // Zeroing exactly the whole width of a value-type local is the default value of that
        // type, so it is emitted as an initobj on the local's address.
        internal static bool TryZeroWholeValueTypeSlot(object destination, object? source, object? length, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (destination is AddressOfOperand { Value: LocalVariable { Type: { } slotType } destinationValue }
                && slotType.IsValueType
                && IsWholeStructure(slotType)
                && IsNullConstant(source)
                && TryGetIntegralConstant(length, out var zeroedBytes)
                && zeroedBytes == MetadataResolver.EstimateInstanceFieldSize(slotType, context.AppContext.Binary.PointerSizeBytes)
                && CanLoadLocalOrParameter(destinationValue, method, locals))
            {
                LoadLocalOrParameterAddress(destinationValue, method, locals);
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Initobj, slotType.ToTypeSignature(method.DeclaringModule).ToTypeDefOrRef());

                return true;
            }
            else 
                return false;
        }
        
    
        internal static bool TryCopyWholeValueTypeSlot(object destination, object? source, object? length, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (BlockSlotType(destination) is not { } destinationType
                || BlockSlotType(source) is not { } sourceType
                || !SameType(destinationType, sourceType)
                || !IsWholeValueOfSize(length, destinationType, context))
                return false;

            // Copying a place onto itself changes nothing.
            if (IsSameBlockAddress(destination, source))
                return true;

            var instructions = method.CilMethodBody!.Instructions;
            var instructionsBefore = instructions.Count;

            try
            {
                if (destination is LocalVariable destinationLocal)
                    LoadLocalOrParameter(destinationLocal, method, locals);

                switch (source)
                {
                    case AddressOfOperand { Value: { } addressed }:
                        LoadOperand(addressed, context, method, locals);
                        break;
                    default:
                        LoadLocalOrParameter((LocalVariable)source!, method, locals);
                        instructions.Add(CilOpCodes.Ldobj, destinationType.ToTypeSignature(method.DeclaringModule).ToTypeDefOrRef());

                        break;
                }

                switch (destination)
                {
                    case AddressOfOperand { Value: { } addressed }:
                        StoreToOperand(addressed, context, method, locals);
                        break;
                    default:
                        instructions.Add(CilOpCodes.Stobj, destinationType.ToTypeSignature(method.DeclaringModule).ToTypeDefOrRef());
                        break;
                }
            }
            catch (DecompilerException)
            {
                while (instructions.Count > instructionsBefore)
                    instructions.RemoveAt(instructions.Count - 1);

                return false;
            }

            return true;
        }

        /// <summary>
        /// The type behind a block operand where the operand names it: an address of a typed
        /// value or field, or a typed pointer.
        /// Plain integers carry no type, so byte-count remnants of a rewrite do not match.
        /// </summary>
        private static TypeAnalysisContext? BlockSlotType(object? operand)
        {
            return operand switch
            {
                AddressOfOperand { Value: var addressed and not null } => GetOperandType(addressed),
                LocalVariable
                {
                    Type: PointerTypeAnalysisContext or ByRefTypeAnalysisContext
                } pointer => ((WrappedTypeAnalysisContext)pointer.Type).ElementType,
                _ => null,
            };
        }

        /// <summary>
        /// Whether two block operands name the same address: the same addressed value, or the
        /// same field of the same local.
        /// </summary>
        private static bool IsSameBlockAddress(object? destination, object? source)
        {
            if (destination is AddressOfOperand { Value: { } destinationAddressed }
                && source is AddressOfOperand { Value: { } sourceAddressed })
            {
                if (destinationAddressed == sourceAddressed)
                    return true;

                return destinationAddressed is FieldReference destinationField
                    && sourceAddressed is FieldReference sourceField
                    && destinationField.Field == sourceField.Field
                    && destinationField.Local == sourceField.Local;
            }

            return false;
        }

        /// <summary>
        /// Whether a size operand describes the whole of a value of this type: the type's
        /// estimated size as a constant, or the size stored in its class — the
        /// <c>actualsize</c> word.
        /// </summary>
        private static bool IsWholeValueOfSize(object? length, TypeAnalysisContext type, MethodAnalysisContext context)
        {
            if (TryGetIntegralConstant(length, out var bytes))
            {
                return type is not GenericParameterTypeAnalysisContext
                    && bytes == MetadataResolver.EstimateInstanceFieldSize(type, context.AppContext.Binary.PointerSizeBytes);
            }

            return IsRuntimeSizeOf(length, type, context);
        }

        /// <summary>
        /// Whether a size operand is the runtime size of an instance of <paramref name="type"/> —
        /// its class's <c>actualsize</c> word.
        /// </summary>
        private static bool IsRuntimeSizeOf(object? length, TypeAnalysisContext type, MethodAnalysisContext context)
        {
            if (Il2CppClassUsefulOffsets.GetActualSizeOffset(context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit) is { } actualSizeOffset
                && length is MemoryOperand
                {
                    Index: null,
                    Scale: 0,
                    Addend: var addend
                } && addend == actualSizeOffset
                && SizedTypeOfClassPointer(((MemoryOperand)length).Base) is { } sizeType)
            {
                return SameType(sizeType, type);
            }

            return false;
        }

        private static bool CanLoadAsBlockAddress(object operand, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            return operand switch
            {
                AddressOfOperand { Value: LocalVariable { Type: not null } local } => CanLoadLocalOrParameter(local, method, locals),
                AddressOfOperand { Value: FieldReference } => true,
                LocalVariable
                {
                    Type: PointerTypeAnalysisContext or ByRefTypeAnalysisContext
                } pointer => CanLoadLocalOrParameter(pointer, method, locals),
                _ => false,
            };
        }

        /// <summary>
        /// Gives the result of a dropped call, where it is read, the default value of the type
        /// its slot is read as, and records that value as fabricated.
        /// </summary>
        private static void DefineDroppedCallResult(Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            NativeIcallOutRefReturns.RequireLoweredCall(context);

            if (instruction.Destination is not LocalVariable destination
                || !ResultIsRead(instruction, context))
                return;

            var instructionsBefore = method.CilMethodBody!.Instructions.Count;
            var slotType = EmittedSlotType(destination, context, locals);

            try
            {
                LoadDefaultForOperand(destination, method, slotType);
                StoreToOperand(destination, context, method, locals);
            }
            catch (DecompilerException)
            {
                // A slot that cannot take the default is left without it.
                while (method.CilMethodBody!.Instructions.Count > instructionsBefore)
                    method.CilMethodBody.Instructions.RemoveAt(method.CilMethodBody.Instructions.Count - 1);

                return;
            }

            context.AddWarning($"Result of a dropped call read as its default value: {destination}");
            _fabricatedValuesInMethod++;

            RecordFabricatedValue(method, instructionsBefore, destination.Type ?? slotType);

            FabricationCensus.Note(method, instructionsBefore, "dropped-call-result", destination.Type ?? slotType, counted: true,
                detail: instruction.OpCode.ToString());
            ValueLossCensus.Record("dropped-call-result", context, destination, method, instructionsBefore, instruction);
        }

        /// <summary>
        /// The default value for a destination: that of the local's own type, else that of the
        /// given slot type, else an int32 zero.
        /// </summary>
        private static void LoadDefaultForOperand(object destination, MethodDefinition method, TypeAnalysisContext? slotType = null)
        {
            if (destination is LocalVariable { Type: { } type })
                LoadDefaultForType(type, method);
            else if (slotType != null)
                LoadDefaultForType(slotType, method);
            else
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4_0);
        }

        /// <summary>
        /// Whether a value of this type can be stored into the emitted slot of an untyped result.
        /// A slot declared as object accepts any reference value.
        /// </summary>
        private static bool EmittedSlotAccepts(object result, TypeAnalysisContext valueType, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (result is not LocalVariable { Type: null } destination)
                return true;

            // Without an emitted local yet, only a reference value is accepted; an object-typed
            // local takes any reference value, any other local only its own type.
            if (!TryGetExistingCilLocal(destination, locals, out var cilLocal))
                return !valueType.IsValueType;

            return cilLocal.VariableType is CorLibTypeSignature { ElementType: ElementType.Object }
                ? !valueType.IsValueType
                : cilLocal.VariableType.FullName == valueType.ToTypeSignature(method.DeclaringModule).FullName;
        }

        /// <summary>
        /// The type an untyped destination is read as when its emitted local is already declared
        /// as object; otherwise none.
        /// </summary>
        internal static TypeAnalysisContext? EmittedSlotType(object destination, MethodAnalysisContext context, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (destination is LocalVariable { Type: null } slot
                && TryGetExistingCilLocal(slot, locals, out var cilLocal)
                && cilLocal.VariableType is CorLibTypeSignature { ElementType: ElementType.Object })
                return context.AppContext.SystemTypes.SystemObjectType;

            return null;
        }

        internal static void LoadDefaultForType(TypeAnalysisContext type, MethodDefinition method)
        {
            var instructions = method.CilMethodBody!.Instructions;

            if (type is GenericParameterTypeAnalysisContext)
            {
                // A type parameter's default depends on its constraints, which the initobj path handles.
                LoadDefaultViaInitobj(type, method);
                return;
            }
            else if (!type.IsValueType)
            {
                instructions.Add(CilOpCodes.Ldnull);
                NullOriginCensus.Note(instructions, "default-for-type");
                return;
            }

            switch (type.Type)
            {
                case Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN:
                case Il2CppTypeEnum.IL2CPP_TYPE_CHAR:
                case Il2CppTypeEnum.IL2CPP_TYPE_I1:
                case Il2CppTypeEnum.IL2CPP_TYPE_U1:
                case Il2CppTypeEnum.IL2CPP_TYPE_I2:
                case Il2CppTypeEnum.IL2CPP_TYPE_U2:
                case Il2CppTypeEnum.IL2CPP_TYPE_I4:
                case Il2CppTypeEnum.IL2CPP_TYPE_U4:
                case Il2CppTypeEnum.IL2CPP_TYPE_ENUM:
                    instructions.Add(CilOpCodes.Ldc_I4_0);
                    NullOriginCensus.Note(instructions, "default-for-type-i4");
                    return;
                case Il2CppTypeEnum.IL2CPP_TYPE_I8:
                case Il2CppTypeEnum.IL2CPP_TYPE_U8:
                    instructions.Add(CilOpCodes.Ldc_I8, 0L);
                    return;
                case Il2CppTypeEnum.IL2CPP_TYPE_I:
                case Il2CppTypeEnum.IL2CPP_TYPE_U:
                    LoadNativeIntZero(instructions, "default-for-type");
                    return;
                case Il2CppTypeEnum.IL2CPP_TYPE_R4:
                    instructions.Add(CilOpCodes.Ldc_R4, 0f);
                    return;
                case Il2CppTypeEnum.IL2CPP_TYPE_R8:
                    instructions.Add(CilOpCodes.Ldc_R8, 0d);
                    return;
            }

            LoadDefaultViaInitobj(type, method);
        }

        private static void LoadDefaultViaInitobj(TypeAnalysisContext type, MethodDefinition method) =>
            LoadDefaultViaInitobj(type.ToTypeSignature(method.DeclaringModule), method);

        private static void LoadDefaultViaInitobj(TypeSignature type, MethodDefinition method)
        {
            var instructions = method.CilMethodBody!.Instructions;

            if (type is GenericParameterSignature
                {
                    ParameterType: var parameterKind,
                    Index: var parameterIndex
                } genericParameter)
            {
                // A type parameter constrained to reference types defaults to null, unboxed to the parameter.
                var genericParameters = parameterKind == GenericParameterType.Method
                    ? method.GenericParameters
                    : method.DeclaringType?.GenericParameters;

                if (genericParameters is { Count: var count } && parameterIndex < count
                    && genericParameters[parameterIndex] is { HasReferenceTypeConstraint: true })
                {
                    instructions.Add(CilOpCodes.Ldnull);
                    NullOriginCensus.Note(instructions, "reference-constrained-default");
                    instructions.Add(CilOpCodes.Unbox_Any, type.ToTypeDefOrRef());
                    return;
                }
            }

            var pseudoLocal = new CilLocalVariable(type);
            method.CilMethodBody!.LocalVariables.Add(pseudoLocal);
            instructions.Add(CilOpCodes.Ldloca, pseudoLocal);
            instructions.Add(CilOpCodes.Initobj, pseudoLocal.VariableType.ToTypeDefOrRef());
            instructions.Add(CilOpCodes.Ldloc, pseudoLocal);
        }

    }
}
