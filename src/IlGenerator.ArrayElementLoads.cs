/*
 * Translates native memory accesses into typed CIL: reads of IL2CPP array elements or of fields
 * inside value-type elements, and writes through pointer or byref operands. Each Try method first
 * checks that every operand can be loaded and that the element or field layout fits the access,
 * then appends to method.CilMethodBody, returning false without emitting when a check fails. Array
 * accesses subtract the first-item offset from the addend and split the rest into an element index
 * and an in-element byte offset, which EmitArrayElementIndex turns into the int32 index CIL
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Emits a load of one array element, or of a field inside a value-type element, for an access
    /// [base + index*scale + addend]. Returns false before emitting anything when the base is not a
    /// typed array, an operand can't be loaded or the element size is unknown.
    /// </summary>
    internal static bool TryLoadArrayElement(MemoryOperand memory, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(memory.Base is null)
            return false;

        var elementType = ResolveArrayElementType(memory.Base);
        if(elementType is null || GetOperandType(memory.Base) is not WrappedTypeAnalysisContext arrayType)
            return false;

        // Checked before any instruction is added, so a rejected access leaves the body unchanged.
        if(!CanLoadManagedOperand(memory.Base, method, locals))
            return false;

        var firstItemOffset = Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
        // Without an index register the constant addend alone must reach the elements; e.g. with a
        // first-item offset of 32, an addend of 16 lies in the array header, not in an element.
        if(memory.Index is null && memory.Addend < firstItemOffset)
            return false;

        // A size of zero or less means the layout is unknown and no index can be derived from a
        // byte offset.
        var elementSize = GetArrayElementSize(elementType, context);
        if(elementSize <= 0)
            return false;

        var byteOffset = memory.Addend - firstItemOffset;
        var readsOneFieldInPlace = ReadsOneElementField(memory, elementType, elementSize, context.AppContext.Binary.PointerSizeBytes);
        // A remainder means the access lands inside an element, e.g. 8-byte elements at byte
        // offset 20 give element 2, byte 4. This goes to the field loader when the element index
        // can be derived, which needs no index register or a scale equal to the element size;
        // otherwise control falls through to the element path below.
        if(byteOffset % elementSize != 0)
        {
            if(memory.Index is null || memory.Scale == elementSize)
                return TryLoadArrayElementField(memory, arrayType, elementType, byteOffset, elementSize, context, method, locals);
        }

        // For a read of a single field, a field load limited by referenceFieldOnly is tried first;
        // if it declines, the whole element is loaded instead.
        if(readsOneFieldInPlace && TryLoadArrayElementField(memory, arrayType, elementType, byteOffset, elementSize, context, method, locals, referenceFieldOnly: true))
            return true;

        // The field loader checks the index on its own; this path checks it here, before the base
        // is pushed.
        if(memory.Index is not null && !CanLoadManagedOperand(memory.Index, method, locals))
            return false;

        LoadOperandForType(memory.Base, arrayType, context, method, locals);

        // A constant-only access gets a constant index, e.g. byteOffset 24 with 8-byte elements
        // gives ldc.i4 3.
        if(memory.Index is null)
        {
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)(byteOffset / elementSize));
        }
        else
        {
            LoadOperandForType(memory.Index, context.AppContext.SystemTypes.SystemInt32Type, context, method, locals);
            // A scale equal to the element size means the register already counts elements, so
            // only the constant element count is added to it.
            if(memory.Scale == elementSize)
            {
                if(byteOffset != 0)
                {
                    method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)(byteOffset / elementSize));
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Add);
                }
            }
            else
            {
                // Otherwise the register is taken as a byte count: index*scale + byteOffset is
                // divided by the element size, e.g. scale 1, byteOffset 8 and 4-byte elements give
                // (index + 8) / 4.
                if(memory.Scale > 1)
                {
                    method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, memory.Scale);
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Mul);
                }

                if(byteOffset != 0)
                {
                    method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)byteOffset);
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Add);
                }

                if(elementSize != 1)
                {
                    method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, elementSize);
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Div);
                }
            }
        }

        // Signed and unsigned integers of one width share an opcode because ldelem.i4 and
        // ldelem.i8 read the same bits; every other type, such as a struct or reference, uses the
        // typed ldelem.
        switch(elementType.Type)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN:
            case Il2CppTypeEnum.IL2CPP_TYPE_U1:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_U1);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I1:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_I1);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_CHAR:
            case Il2CppTypeEnum.IL2CPP_TYPE_U2:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_U2);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I2:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_I2);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_U4:
            case Il2CppTypeEnum.IL2CPP_TYPE_I4:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_I4);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_U8:
            case Il2CppTypeEnum.IL2CPP_TYPE_I8:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_I8);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_R4:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_R4);
                break;
            case Il2CppTypeEnum.IL2CPP_TYPE_R8:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem_R8);
                break;
            default:
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldelem, elementType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                break;
        }

        return true;
    }

    /// <summary>
    /// Loads a field of a value-type array element through ldelema then ldfld, so the element is
    /// read in place rather than copied. With referenceFieldOnly set, the nested path is skipped
    /// and a value-typed field is accepted only for an exact-width read at offset 0.
    /// </summary>
    internal static bool TryLoadArrayElementField(MemoryOperand memory, TypeAnalysisContext arrayType, TypeAnalysisContext elementType, long byteOffset, int elementSize, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, bool referenceFieldOnly = false)
    {
        if(!elementType.IsValueType)
            return false;

        if(memory.Index is not null && !CanLoadManagedOperand(memory.Index, method, locals))
            return false;

        var module = method.DeclaringModule!;
        var body = method.CilMethodBody!.Instructions;
        // The nested path is tried first; it can name a field inside a field, emitting one ldfld
        // per step after the element address.
        if(!referenceFieldOnly && ElementFieldPathAt(memory, elementType, byteOffset, elementSize, context) is (var elementIndex, var fieldPath))
        {
            LoadOperandForType(memory.Base!, arrayType, context, method, locals);
            // elementIndex * elementSize is the element's start in bytes, used when the index
            // register has a different scale.
            EmitArrayElementIndex(memory, elementSize, (int)elementIndex, elementIndex * elementSize, context, method, locals);
            body.Add(CilOpCodes.Ldelema, elementType.ToTypeSignature(module).ToTypeDefOrRef());
            foreach(var pathField in fieldPath)
                body.Add(CilOpCodes.Ldfld, pathField.ToFieldDescriptor(module));
            return true;
        }

        // Rejected before taking the remainder because C# % keeps the sign, e.g. -4 % 8 is -4,
        // which is no field offset.
        if(byteOffset < 0)
            return false;

        var fieldOffset = byteOffset % elementSize;
        var field = MetadataResolver.FindFieldAtOffset(elementType, fieldOffset);
        if(field is null)
            return false;
        if(referenceFieldOnly && field.FieldType.IsValueType)
        {
            if(!memory.IsExactWidthView || fieldOffset != 0)
                return false;
        }

        // At offset 0 the access could cover the whole element, so the first field is used only
        // when its estimated size equals the access width.
        if(fieldOffset == 0 && MetadataResolver.EstimateFieldSize(field, context.AppContext.Binary.PointerSizeBytes) != memory.ValueSize)
            return false;

        // e.g. byteOffset 20 with 8-byte elements gives index 2 and fieldOffset 4, and byteOffset
        // - fieldOffset = 16 is the element's start in bytes.
        var index = (int)(byteOffset / elementSize);
        LoadOperandForType(memory.Base!, arrayType, context, method, locals);
        EmitArrayElementIndex(memory, elementSize, index, byteOffset - fieldOffset, context, method, locals);
        body.Add(CilOpCodes.Ldelema, elementType.ToTypeSignature(module).ToTypeDefOrRef());
        body.Add(CilOpCodes.Ldfld, field.ToFieldDescriptor(module));
        return true;
    }

    /// <summary>
    /// Finds a nameable chain of fields at the in-element offset together with the element index.
    /// Returns null for offset 0, which the single-field and whole-element paths handle, and for an
    /// index outside int range; a negative constant index is kept only with an index register,
    /// whose value is added to it.
    /// </summary>
    private static (long ElementIndex, List<FieldAnalysisContext> FieldPath)? ElementFieldPathAt(MemoryOperand memory, TypeAnalysisContext elementType, long byteOffset, int elementSize, MethodAnalysisContext context)
    {
        // An index register scaled differently from the element size mixes bytes into the lane, so
        // no path is built.
        if(memory.Index is not null && memory.Scale != elementSize)
            return null;

        var (elementIndex, elementOffset) = ElementFieldPath.Split(byteOffset, elementSize);
        if(elementOffset == 0 || elementIndex > int.MaxValue || elementIndex < (memory.Index is null ? 0 : int.MinValue))
            return null;

        return ElementFieldPath.FindNameable(elementType, elementOffset, memory.ValueSize, context) is { } path
            ? (elementIndex, path)
            : null;
    }

    /// <summary>
    /// Pushes the int32 index for ldelema or ldelem. elementIndex is used when the register counts
    /// elements; elementBytes when it counts bytes, giving (index*scale + elementBytes) /
    /// elementSize, e.g. scale 2, elementBytes 16 and 4-byte elements give (index*2 + 16) / 4.
    /// </summary>
    private static void EmitArrayElementIndex(MemoryOperand memory, int elementSize, int elementIndex, long elementBytes, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var body = method.CilMethodBody!.Instructions;
        if(memory.Index is null)
        {
            body.Add(CilOpCodes.Ldc_I4, elementIndex);
            return;
        }

        LoadOperandForType(memory.Index, context.AppContext.SystemTypes.SystemInt32Type, context, method, locals);
        if(memory.Scale == elementSize)
        {
            if(elementIndex != 0)
            {
                body.Add(CilOpCodes.Ldc_I4, elementIndex);
                body.Add(CilOpCodes.Add);
            }

            return;
        }

        if(memory.Scale > 1)
        {
            body.Add(CilOpCodes.Ldc_I4, memory.Scale);
            body.Add(CilOpCodes.Mul);
        }

        if(elementBytes != 0)
        {
            body.Add(CilOpCodes.Ldc_I4, (int)elementBytes);
            body.Add(CilOpCodes.Add);
        }

        if(elementSize != 1)
        {
            body.Add(CilOpCodes.Ldc_I4, elementSize);
            body.Add(CilOpCodes.Div);
        }
    }
    /// <summary>
    /// Stores through a pointer-typed base, with the pointee as the storage type.
    /// </summary>
    private static bool TryStorePointerElement(MemoryOperand memory, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(GetOperandType(memory.Base) is not PointerTypeAnalysisContext pointer)
            return false;

        return TryStoreIndirectElement(memory, pointer.ElementType, source, context, method, locals);
    }

    internal static bool TryStoreByRefElement(MemoryOperand memory, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(GetOperandType(memory.Base) is not ByRefTypeAnalysisContext byRef)
            return false;

        return TryStoreIndirectElement(memory, byRef.ElementType, source, context, method, locals);
    }

    /// <summary>
    /// Emits a store of source through a pointer or byref address. The choice is, in order, a whole
    /// struct copy with stobj, a sized primitive store opcode, a struct type found by width, and
    /// last a zero fill that succeeds only for a null constant.
    /// </summary>
    private static bool TryStoreIndirectElement(MemoryOperand memory, TypeAnalysisContext elementType, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(memory.Base is null || !CanLoadManagedOperand(memory.Base, method, locals) || (memory.Index is not null && !CanLoadManagedOperand(memory.Index, method, locals)))
            return false;

        // An array-length read is typed as int32 rather than by the operand's own type.
        TypeAnalysisContext? sourceType = source is null
            ? null
            : source is MemoryOperand sourceMemory && IsArrayLengthMemory(sourceMemory, context)
                ? context.AppContext.SystemTypes.SystemInt32Type
                : GetOperandType(source);
        var pointerSize = context.AppContext.Binary.PointerSizeBytes;
        // A whole-struct copy needs scalar value mode, a non-enum, non-primitive struct source
        // whose snapshot type matches the storage type, and a computed size equal to the access
        // width.
        var wholeValueCopy = (context.AppContext.ValueModel & ValueModelMode.Scalar) != 0
                             && memory.IsWholeValueCopy
                             && memory.PreserveWholeCopyOnAlias
                             && sourceType is { IsValueType: true, IsEnumType: false }
                             && !MetadataResolver.IsScalarPrimitive(sourceType)
                             && ValueTypeStackBufferRecovery.SameSnapshotType(sourceType, elementType)
                             && X64CallingConventionResolver.GetValueTypeSize(sourceType) == memory.ValueSize
                ? sourceType
                : null;
        var opCode = wholeValueCopy is null ? PointerStoreOpCode(memory.ValueSize, sourceType, elementType, pointerSize) : null;
        // With no primitive opcode, a struct of the access width taken from the source or storage
        // type is copied with stobj.
        wholeValueCopy ??= opCode is null ? FirstMatchingStructType(memory.ValueSize, new[] { sourceType, elementType }) : null;
        if(opCode is null && wholeValueCopy is null)
            return TryZeroFillIndirect(memory, source, context, method, locals);

        // Storing a null constant into a struct slot clears it with initobj, so no value is
        // loaded.
        if(wholeValueCopy is not null && source is not null && IsNullConstant(source))
        {
            EmitPointerAddress(memory, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Initobj, method.DeclaringModule!.GetImporter().ImportType(wholeValueCopy.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef()));
            return true;
        }

        // The source's own type is kept when it alone yields the same opcode; otherwise the value
        // is loaded as the storage type.
        var valueStackType = wholeValueCopy ?? (sourceType is not null && PointerStoreOpCode(memory.ValueSize, sourceType, null, pointerSize) == opCode ? sourceType : elementType);
        var body = method.CilMethodBody!.Instructions;
        CilLocalVariable? valueSpill = null;
        // A null source means the value is already on the evaluation stack; stind and stobj need
        // the address beneath the value, so it is spilled to a new local and reloaded after the
        // address.
        if(source is null)
        {
            valueSpill = new(valueStackType.ToTypeSignature(method.DeclaringModule!));
            method.CilMethodBody.LocalVariables.Add(valueSpill);
            body.Add(CilOpCodes.Stloc, valueSpill);
        }

        EmitPointerAddress(memory, context, method, locals);
        if(valueSpill is not null)
            body.Add(CilOpCodes.Ldloc, valueSpill);
        else
            LoadOperandForType(source, valueStackType, context, method, locals);

        if(wholeValueCopy is not null)
            body.Add(CilOpCodes.Stobj, method.DeclaringModule!.GetImporter().ImportType(wholeValueCopy.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef()));
        else
            body.Add(opCode!.Value);

        return true;
    }

    /// <summary>
    /// Copies a block larger than a pointer between two pointer or byref addresses with cpblk,
    /// whose stack order is destination, source, byte count; both access sizes must be equal.
    /// </summary>
    internal static bool TryBlockCopy(Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(instruction.Operands.Count < 2 || instruction.Operands[0] is not MemoryOperand destination || instruction.Operands[1] is not MemoryOperand source || destination.ValueSize != source.ValueSize || destination.ValueSize <= context.AppContext.Binary.PointerSizeBytes || !CanEmitIndirectAddress(destination, method, locals) || !CanEmitIndirectAddress(source, method, locals))
            return false;

        EmitPointerAddress(destination, context, method, locals);
        EmitPointerAddress(source, context, method, locals);
        var body = method.CilMethodBody!.Instructions;
        body.Add(CilOpCodes.Ldc_I4, destination.ValueSize);
        body.Add(CilOpCodes.Cpblk);
        return true;
    }

    /// <summary>
    /// Requires a pointer or byref base and loadable base and index operands.
    /// </summary>
    private static bool CanEmitIndirectAddress(MemoryOperand memory, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        => memory.Base is not null && GetOperandType(memory.Base) is PointerTypeAnalysisContext or ByRefTypeAnalysisContext
            && CanLoadManagedOperand(memory.Base, method, locals) && (memory.Index is null || CanLoadManagedOperand(memory.Index, method, locals));

    /// <summary>
    /// Stores a null constant that has no typed opcode by writing ValueSize zero bytes with
    /// initblk, pushed as address, value 0, count.
    /// </summary>
    private static bool TryZeroFillIndirect(MemoryOperand memory, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(source is null || memory.ValueSize <= 0 || !IsNullConstant(source))
            return false;

        EmitPointerAddress(memory, context, method, locals);
        var body = method.CilMethodBody!.Instructions;
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Ldc_I4, memory.ValueSize);
        body.Add(CilOpCodes.Initblk);
        return true;
    }

    /// <summary>
    /// Picks a primitive store opcode from the value's type, then from the storage type, then
    /// stind.ref when the width is a reference's and a reference can be materialized for this
    /// pointer size; null means no opcode fits.
    /// </summary>
    private static CilOpCode? PointerStoreOpCode(int valueSize, TypeAnalysisContext? valueType, TypeAnalysisContext? storageType, int pointerSize)
    {
        bool IsPointerValue(TypeEnumValue value) => value is >= TypeEnumValue.i1 and <= TypeEnumValue.ui8 or TypeEnumValue.r4 or TypeEnumValue.r8 or TypeEnumValue.native_int or TypeEnumValue.native_unsigned_int;

        CilOpCode? OpCodeFor(TypeAnalysisContext? type)
            => LoadOperandHelper.GetTypeEnumValue(type) is { } value && IsPointerValue(value) ? SizedStoreOpCode(value, valueSize, pointerSize) : null;

        CilOpCode? ReferenceStoreOpCode()
        {
            var universal = !NativeReferenceValueType.IsReferenceWidth(valueSize) || !NativeReferenceValueType.CanMaterialize(pointerSize);

            return universal ? null : CilOpCodes.Stind_Ref;
        }

        return OpCodeFor(valueType) ?? OpCodeFor(storageType) ?? ReferenceStoreOpCode();
    }

    /// <summary>
    /// Writes a field inside a value-type array element: a nested field path first, otherwise the
    /// field at byteOffset % elementSize through ldelema and stfld.
    /// </summary>
    internal static bool TryStoreArrayElementField(MemoryOperand memory, TypeAnalysisContext elementType, int elementSize, object? source, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if(!elementType.IsValueType)
            return false;

        var firstItemOffset = Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
        var byteOffset = memory.Addend - firstItemOffset;
        if(TryStoreArrayElementFieldPath(memory, elementType, elementSize, byteOffset, source, context, method, locals))
            return true;

        var fieldOffset = byteOffset % elementSize;
        // A negative offset lies in the header; C# % keeps the sign, so this also rules out
        // negative field offsets.
        if(byteOffset < 0)
            return false;
        // At offset 0 only a partial write narrower than the element counts as a field store; a
        // whole-value copy or a full-width write is left to the element store.
        var wholeValueStore = fieldOffset == 0;
        if(wholeValueStore && (memory.IsWholeValueCopy || memory.ValueSize <= 0 || memory.ValueSize >= elementSize))
            return false;

        if(memory.Index is not null && !CanLoadManagedOperand(memory.Index, method, locals))
            return false;

        var field = MetadataResolver.FindFieldAtOffset(elementType, fieldOffset);
        // The field must carry an emitted FieldDefinition to reference and must be writable from
        // this method.
        if(field is null || field.GetExtraData<FieldDefinition>("AsmResolverField") is null || !CanStoreToField(field, context))
            return false;

        // A narrow write at offset 0 must match the first field's size, e.g. a 4-byte write into a
        // struct whose first field is 8 bytes is rejected.
        if(wholeValueStore && MetadataResolver.EstimateFieldSize(field, context.AppContext.Binary.PointerSizeBytes) != memory.ValueSize)
            return false;

        var module = method.DeclaringModule!;
        var body = method.CilMethodBody!.Instructions;
        var index = (int)(byteOffset / elementSize);

        // A null source is a value already on the stack, spilled so the array, index and element
        // address can be pushed beneath it.
        CilLocalVariable? valueSpill = null;
        if(source is null)
        {
            valueSpill = new(field.FieldType.ToTypeSignature(module));
            method.CilMethodBody.LocalVariables.Add(valueSpill);
            body.Add(CilOpCodes.Stloc, valueSpill);
        }

        LoadOperandForType(memory.Base!, GetOperandType(memory.Base), context, method, locals);
        EmitArrayElementIndex(memory, elementSize, index, byteOffset - fieldOffset, context, method, locals);
        body.Add(CilOpCodes.Ldelema, elementType.ToTypeSignature(module).ToTypeDefOrRef());
        if(valueSpill is not null)
            body.Add(CilOpCodes.Ldloc, valueSpill);
        else
            LoadOperandForType(source, field.FieldType, context, method, locals);
        body.Add(CilOpCodes.Stfld, field.ToFieldDescriptor(module));
        return true;
    }
}
