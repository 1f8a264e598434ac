using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Code.Native;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.OutputFormats;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MethodAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes;
using OpCodes = Cpp2IL.Core.ISIL.OpCode;
using PlatformInvokeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.ImplementationMapAttributes;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;
using ElementType = AsmResolver.PE.DotNet.Metadata.Tables.ElementType;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Runs the same checks as ResolveHelperField and TryGenerateInstanceFieldLoad and returns a
    /// "field:" reason for the first one that fails, or "field:reached:" with the field and
    /// destination type names. The order here differs: the exact-offset check comes before the
    /// header check. For example, a 4-byte helper load at offset 0x10 whose field there is Int64
    /// yields "field:width:Int64:8!=4".
    /// </summary>
    private static string FieldLoadRefusal(ulong targetAddress, Instruction instruction, MethodAnalysisContext context)
    {
        if (!FabricationCensus.Enabled)
            return "-";

        if (instruction.OpCode != OpCodes.Call
            || !NativeCallUtils.TryGetInstanceFieldLoad(context, targetAddress, out var targetOffset,
                out var targetWidth, out var loadsFloat, out _))
            return "field:not-a-field-load";

        if (instruction.Operands.Count < 3)
            return "field:no-receiver";

        // Taking the value behind an AddressOfOperand means a local and the address of that local
        // resolve to the same receiver type.
        var receiver = instruction.Operands[2] is AddressOfOperand addr ? addr.Value : instruction.Operands[2];
        var receiverTypeCtx = receiver switch
        {
            FieldReference fr => fr.Field.FieldType,
            LocalVariable lv => lv.Type,
            _ => null
        };

        if (receiverTypeCtx == null)
            return "field:untyped-receiver:" + receiver.GetType().Name;

        // By-reference and pointer receivers are unwrapped because the helper's offset lies inside
        // the pointed-to type, not inside the wrapper.
        if (receiverTypeCtx is WrappedTypeAnalysisContext { ElementType: not null } wrapped && wrapped is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
            receiverTypeCtx = wrapped.ElementType;

        var helperField = MetadataResolver.FindFieldAtOffset(receiverTypeCtx, targetOffset);
        if (helperField == null)
            return "field:no-field-at-offset:" + receiverTypeCtx.Name + "+" + targetOffset.ToString("X");

        var fieldWidth = FieldLoadWidth(helperField.FieldType, context);
        if (fieldWidth != targetWidth)
            return "field:width:" + helperField.FieldType.Name + ":" + fieldWidth + "!=" + targetWidth;

        var fieldIsFloat = helperField.FieldType is { Namespace: "System", Name: "Single" or "Double" };
        if (loadsFloat != fieldIsFloat)
            return "field:kind:" + helperField.FieldType.Name;

        var destinationType = (instruction.Operands[1] as LocalVariable)?.Type;
        if (!RecordsOffsetExactly(helperField, targetOffset))
            return "field:synthetic-layout:" + receiverTypeCtx.Name;

        // For a reference type, the first two pointer-sized slots are not looked up as fields. On
        // a 64-bit binary any offset below 16 is refused.
        if (!receiverTypeCtx.IsValueType && targetOffset < 2 * context.AppContext.Binary.PointerSizeBytes)
            return "field:in-header:" + receiverTypeCtx.Name;

        if (!IsFieldVisibleFrom(helperField, context))
            return "field:invisible:" + helperField.FieldType.Name;

        if (!SlotTakesFieldValue(destinationType, helperField.FieldType))
            return "field:slot-rejects:" + helperField.FieldType.Name + "->" + destinationType?.Name;

        return "field:reached:" + helperField.FieldType.Name + ":" + (destinationType?.Name ?? "untyped");
    }

    /// <summary>
    /// Gives the byte width a load of the type would have, for comparison with the width the helper
    /// reads. Enums are measured by their underlying type, and every reference type is one pointer
    /// wide. Value types outside the listed primitives, such as user structs, give -1. For example,
    /// an enum over Int16 gives 2, and String on a 64-bit binary gives 8.
    /// </summary>
    private static int FieldLoadWidth(TypeAnalysisContext type, MethodAnalysisContext context)
    {
        if (type.IsEnumType && type.EnumUnderlyingType != null)
            type = type.EnumUnderlyingType;

        if (!type.IsValueType)
            return context.AppContext.Binary.PointerSizeBytes;

        return type switch
        {
            { Namespace: "System", Name: "Boolean" or "Byte" or "SByte" } => 1,
            { Namespace: "System", Name: "Char" or "Int16" or "UInt16" } => 2,
            { Namespace: "System", Name: "Int32" or "UInt32" or "Single" } => 4,
            { Namespace: "System", Name: "Int64" or "Double" or "UInt64" } => 8,
            { Namespace: "System", Name: "IntPtr" or "UIntPtr" } => context.AppContext.Binary.PointerSizeBytes,
            _ => -1
        };
    }

    /// <summary>
    /// Repeats the checks of TryGenerateArgumentEqualityTest as reason strings, with two
    /// differences. Each side is tested with CanLoadManagedOperand on its own, without the constant
    /// fallback of EqualityOperandsAreLoadable. Whether the result is read is not checked. A call
    /// with three operands, for example, reports "operands:3".
    /// </summary>
    private static string ArgumentEqualityRefusal(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (!FabricationCensus.Enabled)
            return "-";

        if (!NativeCallUtils.TryGetArgumentEqualityTest(context, targetAddress, out _))
            return "not-an-equality-test";

        if (instruction.OpCode != OpCodes.Call)
            return "not-a-call";

        if (instruction.Operands.Count < 4)
            return "operands:" + instruction.Operands.Count;

        if (!CanLoadManagedOperand(instruction.Operands[2], method, locals))
            return "unloadable-left:" + instruction.Operands[2].GetType().Name + ":" + (GetOperandType(instruction.Operands[2])?.Name ?? "untyped");

        if (!CanLoadManagedOperand(instruction.Operands[3], method, locals))
            return "unloadable-right:" + instruction.Operands[3].GetType().Name + ":" + (GetOperandType(instruction.Operands[3])?.Name ?? "untyped");

        // A typed destination must have an Int32 stack type, because ceq pushes an int32 that is
        // then stored there.
        if (instruction.Operands[1] is LocalVariable { Type: { } destinationType } && !IsInt32StackType(destinationType))
            return "result-type:" + destinationType.Name;

        return "reached";
    }

    /// <summary>
    /// Reports why a helper that returns its first argument unchanged could not be replaced by that
    /// argument. Helpers that also write through that argument are set apart as "fills-the-buffer".
    /// If the argument can be loaded directly, the result is "reached". Otherwise an
    /// address-of-local argument goes through the "buffer:" checks, and anything else reports
    /// "unloadable:" with the operand kind.
    /// </summary>
    private static string ArgumentReturnerRefusal(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (!FabricationCensus.Enabled)
            return "-";

        if (!NativeCallUtils.ReturnsFirstArgumentUnchanged(context, targetAddress))
            return "not-a-returner";

        if (NativeCallUtils.WritesThroughFirstArgument(context, targetAddress))
            return "fills-the-buffer";

        if (instruction.OpCode != OpCodes.Call)
            return "not-a-call";

        if (instruction.Operands.Count <= 2)
            return "no-argument";

        if (!ArgumentCanStandForResult(instruction.Operands[1], instruction.Operands[2]))
        {
            var destinationType = (instruction.Operands[1] as LocalVariable)?.Type;
            var argumentType = GetOperandType(instruction.Operands[2]);

            // The reason also records whether a conversion operator exists between the two types
            // and whether the argument can be loaded, so a type mismatch that an operator could
            // bridge can be told apart from one that nothing can bridge.
            return "argument-type:" + destinationType?.Name + "<-" + argumentType?.Name
                + (destinationType != null && argumentType != null && FindConversionOperator(destinationType, argumentType) != null ? ":operator" : ":no-operator")
                + (CanLoadManagedOperand(instruction.Operands[2], method, locals) ? ":loadable" : ":unloadable")
                + ":" + instruction.Operands[2].GetType().Name;
        }

        if (CanLoadConversionArgument(instruction.Operands[2], context, method, locals))
            return "reached";

        // When the argument is a local's address, the result can only be that same address, so the
        // local must be typed, match the destination, fit the emitted slot and be loadable.
        if (instruction.Operands[2] is AddressOfOperand { Value: var address } addressed)
        {
            if (address is not LocalVariable local)
                return "buffer:not-a-local:" + address.GetType().Name;

            if (local.Type is not { } localType)
                return "buffer:untyped:" + ((instruction.Operands[1] as LocalVariable)?.Type?.Name ?? "result-untyped");

            if (!ArgumentCanStandForResult(instruction.Operands[1], local))
                return "buffer:mismatch:" + (instruction.Operands[1] as LocalVariable)?.Type?.Name + "<-" + localType.Name;

            if (!EmittedSlotAccepts(instruction.Operands[1], localType, method, locals))
                return "buffer:slot-rejects:" + localType.Name;

            if (!CanLoadLocalOrParameter(local, method, locals))
                return "buffer:unloadable";

            return "buffer:reached";
        }

        return "unloadable:" + instruction.Operands[2].GetType().Name;
    }

    /// <summary>
    /// Maps the runtime type of a constant to the matching system type and returns true only when
    /// the destination is a local whose type is the same. For example, int 5 into an Int32 local
    /// gives true, and into an Int64 local gives false. An untyped destination, or a constant of an
    /// unlisted type such as char, gives false.
    /// </summary>
    private static bool ConstantStandsForResult(object argument, object result, MethodAnalysisContext context)
    {
        var systemTypes = context.AppContext.SystemTypes;

        TypeAnalysisContext? argumentType = argument switch
        {
            bool => systemTypes.SystemBooleanType,
            sbyte => systemTypes.SystemSByteType,
            byte => systemTypes.SystemByteType,
            short => systemTypes.SystemInt16Type,
            ushort => systemTypes.SystemUInt16Type,
            int => systemTypes.SystemInt32Type,
            uint => systemTypes.SystemUInt32Type,
            long => systemTypes.SystemInt64Type,
            ulong => systemTypes.SystemUInt64Type,
            float => systemTypes.SystemSingleType,
            double => systemTypes.SystemDoubleType,
            string => systemTypes.SystemStringType,
            _ => null
        };

        if (argumentType != null && result is LocalVariable { Type: { } resultType })
            return SameType(resultType, argumentType);

        return false;
    }

    /// <summary>
    /// An untyped destination accepts any argument, and an argument whose type is unknown is
    /// accepted too. Only two known types that differ under SameType make this false.
    /// </summary>
    private static bool ArgumentCanStandForResult(object result, object argument)
    {
        if (result is not LocalVariable { Type: { } destinationType })
            return true;

        var argumentType = GetOperandType(argument);
        return argumentType == null || SameType(destinationType, argumentType);
    }

    /// <summary>
    /// If both sides can be loaded, returns true with fromConstant false. If neither can, returns
    /// false. If exactly one can, fromConstant becomes true even when the method then returns
    /// false, and the other side must be an integral constant. Against a value type, any constant
    /// value passes if the loadable side's type passes IsIntegerStackType. Against a reference
    /// type, only 0 passes, which is a null comparison. For example, a String local against 0 gives
    /// true, and the same local against 1 gives false.
    /// </summary>
    internal static bool EqualityOperandsAreLoadable(object left, object right, MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals, out bool fromConstant)
    {
        fromConstant = false;

        var leftLoadable = CanLoadManagedOperand(left, method, locals);
        var rightLoadable = CanLoadManagedOperand(right, method, locals);

        if (leftLoadable && rightLoadable)
            return true;

        if (leftLoadable == rightLoadable)
            return false;

        fromConstant = true;

        var referenceType = GetOperandType(leftLoadable ? left : right);
        if (referenceType == null || !TryGetIntegralConstant(leftLoadable ? right : left, out var constant))
            return false;

        if (referenceType.IsValueType)
            return IsIntegerStackType(referenceType);

        return constant == 0;
    }

    /// <summary>
    /// True for an untyped ISIL local that already has a CIL local declared as object. The equality
    /// generator refuses a constant comparison into such a slot, because it would store an int32
    /// there.
    /// </summary>
    internal static bool IsReferenceTypedSlot(object? destination, Dictionary<LocalVariable, CilLocalVariable> locals)
        => destination is LocalVariable { Type: null } local
           && TryGetExistingCilLocal(local, locals, out var cilLocal)
           && cilLocal.VariableType is CorLibTypeSignature { ElementType: ElementType.Object };

    /// <summary>
    /// Emits both operands, then ceq, then a store into operand 1. Operand loading goes through
    /// LoadBinaryOperands by way of a synthetic CheckEqual instruction, so the call's arguments are
    /// loaded the same way ISIL comparisons are.
    /// </summary>
    private static bool TryGenerateArgumentEqualityTest(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.OpCode != OpCodes.Call || instruction.Operands.Count < 4
            || !EqualityOperandsAreLoadable(instruction.Operands[2], instruction.Operands[3], method, locals, out var fromConstant))
            return false;

        // If nothing reads the result, nothing is emitted, and the call counts as handled whenever
        // the helper is an equality test.
        if (!ResultIsRead(instruction, context))
            return NativeCallUtils.TryGetArgumentEqualityTest(context, targetAddress, out _);

        if (instruction.Operands[1] is LocalVariable { Type: { } destinationType } && !IsInt32StackType(destinationType))
            return false;

        if (fromConstant && IsReferenceTypedSlot(instruction.Operands[1], locals))
            return false;

        if (!NativeCallUtils.TryGetArgumentEqualityTest(context, targetAddress, out var inverted))
            return false;

        var bodyInstructions = method.CilMethodBody!.Instructions;
        var countBeforeProbe = bodyInstructions.Count;

        try
        {
            // The synthetic instruction keeps the call's index, so anything the loader records
            // against it lines up with the original call.
            LoadBinaryOperands(new Instruction(instruction.Index, OpCodes.CheckEqual, 0, instruction.Operands[2], instruction.Operands[3]), context, method, locals);
        }
        catch (DecompilerException)
        {
            while (bodyInstructions.Count > countBeforeProbe)
                bodyInstructions.RemoveAt(bodyInstructions.Count - 1);

            return false;
        }

        bodyInstructions.Add(CilOpCodes.Ceq);

        // An inverted helper turns ceq's 0 or 1 into its opposite by comparing it with 0. Equal
        // operands give ceq 1, then 1 == 0 gives 0.
        if (inverted)
        {
            bodyInstructions.Add(CilOpCodes.Ldc_I4_0);
            bodyInstructions.Add(CilOpCodes.Ceq);
        }

        StoreToOperand(instruction.Operands[1], context, method, locals);
        return true;
    }

    /// <summary>
    /// Replaces a field-loading helper call with owner load, ldfld and a store. Unlike the
    /// constant-result path, an unread result returns false here, so the call is not dropped.
    /// </summary>
    private static bool TryGenerateInstanceFieldLoad(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.OpCode != OpCodes.Call || instruction.Operands.Count < 3
            || !NativeCallUtils.TryGetInstanceFieldLoad(context, targetAddress, out var targetOffset,
                out var targetWidth, out var loadsFloat, out _)
            || !ResultIsRead(instruction, context))
            return false;

        if (ResolveHelperField(instruction, context, targetOffset, targetWidth, loadsFloat) is not { } helperField)
            return false;

        var destination = instruction.Operands[1];
        // The field type must be accepted both by the CIL slot already emitted for the destination
        // and by the destination's ISIL type.
        if (!EmittedSlotAccepts(destination, helperField.Field.FieldType, method, locals)
            || !SlotTakesFieldValue((destination as LocalVariable)?.Type, helperField.Field.FieldType))
            return false;

        if (!TryLoadHelperField(helperField, method, locals))
            return false;

        StoreToOperand(destination, context, method, locals);
        return true;
    }

    /// <summary>
    /// The receiver, seen through an optional AddressOfOperand, must be a FieldReference or a
    /// LocalVariable with a known type. By-reference and pointer types are unwrapped, and header
    /// offsets of reference types are refused. The field found at the offset must record exactly
    /// that offset, be visible from the method, and match the helper's width and its floating-point
    /// kind. The returned FieldReference is owned by the local, or chained to the parent field
    /// reference. The offset is narrowed to int.
    /// </summary>
    private static FieldReference? ResolveHelperField(Instruction instruction, MethodAnalysisContext context, long offset, int width, bool isFloat)
    {
        var receiverOperand = instruction.Operands[2];
        var receiver = receiverOperand is AddressOfOperand addr ? addr.Value : receiverOperand;

        var wrappedField = receiver as FieldReference;
        var localField = receiver as LocalVariable;

        if (wrappedField == null && localField == null)
            return null;

        var receiverType = wrappedField?.Field.FieldType ?? localField!.Type;

        if (receiverType == null)
            return null;

        if (receiverType is WrappedTypeAnalysisContext wrapped && wrapped.ElementType != null && wrapped is (ByRefTypeAnalysisContext or PointerTypeAnalysisContext))
            receiverType = wrapped.ElementType;

        if (!receiverType.IsValueType && offset < 2L * context.AppContext.Binary.PointerSizeBytes)
            return null;

        var resolved = MetadataResolver.FindFieldAtOffset(receiverType, offset);
        if (resolved == null || !RecordsOffsetExactly(resolved, offset) || !IsFieldVisibleFrom(resolved, context) || FieldLoadWidth(resolved.FieldType, context) != width || isFloat != resolved.FieldType is { Namespace: "System", Name: "Single" or "Double" })
            return null;

        if (wrappedField == null)
            return new FieldReference(resolved, localField, (int)offset, null);

        return new FieldReference(resolved, null, (int)offset, wrappedField);
    }

    private static bool TryLoadHelperField(FieldReference reference, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var fieldDescriptor = reference.Field.ToFieldDescriptor(method.DeclaringModule!);
        var bodyInstructions = method.CilMethodBody!.Instructions;
        var countBeforeLoad = bodyInstructions.Count;

        try
        {
            LoadFieldOwner(reference, method, locals);
        }
        catch (DecompilerException)
        {
            while (bodyInstructions.Count > countBeforeLoad)
                bodyInstructions.RemoveAt(bodyInstructions.Count - 1);

            return false;
        }

        bodyInstructions.Add(CilOpCodes.Ldfld, fieldDescriptor);
        return true;
    }

    /// <summary>
    /// Field.Offset can throw, so the backing metadata offset is used instead. Without backing data
    /// the comparison is against null and gives false. Equality must be exact, so any field whose
    /// recorded offset differs from the requested one is refused.
    /// </summary>
    private static bool RecordsOffsetExactly(FieldAnalysisContext field, long offset)
    {
        try
        {
            return field.Offset == offset;
        }
        catch
        {
            return (long?)field.BackingData?.FieldOffset == offset;
        }
    }

    /// <summary>
    /// An untyped slot takes any field, and identical types always match. When either side is a
    /// value type, both must share a stack class: both pass IsInt32StackType, or both pass
    /// IsInt64StackType. Two reference types need the field type to be assignable to the slot type,
    /// and an exception from that check counts as not assignable.
    /// </summary>
    private static bool SlotTakesFieldValue(TypeAnalysisContext? slotType, TypeAnalysisContext fieldType)
    {
        if (slotType == null)
            return true;

        if (SameType(slotType, fieldType))
            return true;

        if (slotType.IsValueType || fieldType.IsValueType)
            return IsInt32StackType(slotType) && IsInt32StackType(fieldType)
                   || IsInt64StackType(slotType) && IsInt64StackType(fieldType);

        try
        {
            return fieldType.IsAssignableTo(slotType);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles helpers whose result NativeCallUtils knows as a constant. If the result is unread,
    /// the method returns true and emits nothing, which drops the call. A constant of zero loads
    /// the default value for the destination's emitted slot type, which covers reference,
    /// floating-point and integer slots alike. A nonzero constant is emitted only into a typed
    /// local with an Int32 stack type, narrowed to int. For example, 1 into an Int32 local emits
    /// ldc.i4 1.
    /// </summary>
    private static bool TryGenerateConstantResult(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.OpCode != OpCodes.Call || !NativeCallUtils.TryGetConstantResult(context, targetAddress, out var final))
            return false;

        if (!ResultIsRead(instruction, context))
            return true;

        var destination = instruction.Operands[1];

        // The census entry is written before emission. It records the helper address, the constant
        // and the merge-site description, keyed to the current instruction count.
        if (FabricationCensus.Enabled)
            FabricationCensus.Note(method, method.CilMethodBody!.Instructions.Count, "constant-result",
                destination is LocalVariable { Type: { } destinationType } ? destinationType : null,
                false, targetAddress.ToString("X") + "/" + final.ToString(CultureInfo.InvariantCulture) + "/" + NativeCallUtils.DescribeMergeSite(context, targetAddress, instruction), null);

        if (final == 0)
        {
            LoadDefaultForOperand(destination, method, EmittedSlotType(destination, context, locals));
        }
        else
        {
            if (destination is not LocalVariable { Type: { } constantDestinationType } || !IsInt32StackType(constantDestinationType))
                return false;

            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)final);
        }

        StoreToOperand(destination, context, method, locals);
        return true;
    }

    /// <summary>
    /// Operands 2, 3 and 4 are the array, the index and the value. The index is loaded as Int32 and
    /// the value as the array's element type, and stelem uses that element type's token. The array
    /// must be loadable and its element type resolvable before anything is emitted.
    /// </summary>
    private static bool TryGenerateArrayElementStore(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.Operands.Count < 5 || !NativeCallUtils.IsArrayElementStoreHelper(context, targetAddress))
            return false;

        var arrayOperand = instruction.Operands[2];
        var elementType = ResolveArrayElementType(arrayOperand);

        if (elementType == null || !CanLoadManagedOperand(arrayOperand, method, locals))
            return false;

        var bodyInstructions = method.CilMethodBody!.Instructions;
        var countBeforeWrite = bodyInstructions.Count;

        try
        {
            LoadOperand(arrayOperand, context, method, locals);
            LoadOperandForType(instruction.Operands[3], context.AppContext.SystemTypes.SystemInt32Type, context, method, locals, false);
            LoadOperandForType(instruction.Operands[4], elementType, context, method, locals, false);
        }
        catch (DecompilerException)
        {
            while (bodyInstructions.Count > countBeforeWrite)
                bodyInstructions.RemoveAt(bodyInstructions.Count - 1);

            return false;
        }

        bodyInstructions.Add(CilOpCodes.Stelem, elementType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
        return true;
    }

    /// <summary>
    /// A fill helper becomes initblk with the stack order destination, value, length. A copy helper
    /// becomes cpblk with destination, source, length. Before emitting, the method validates every
    /// operand and refuses lengths that contradict the destination slot. It then tries
    /// whole-value-type shortcuts, and treats a copy onto the same address as a no-op.
    /// </summary>
    private static bool TryGenerateBlockOperation(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.Operands.Count < 5)
            return false;

        var isFill = NativeCallUtils.IsBlockFillHelper(context, targetAddress);

        if (!isFill && !NativeCallUtils.IsBlockCopyHelper(context, targetAddress))
            return false;

        var destinationAddress = instruction.Operands[2];
        var sourceOrFillValue = instruction.Operands[3];
        var lengthOperand = instruction.Operands[4];

        // A fill value must be a numeric constant, while a copy source must be loadable as an
        // address just like the destination.
        if (!CanLoadAsBlockAddress(destinationAddress, method, locals)
            || (!isFill && !CanLoadAsBlockAddress(sourceOrFillValue, method, locals))
            || (isFill && !sourceOrFillValue.IsNumeric())
            || !CanLoadBlockLength(lengthOperand, context, method, locals))
            return false;

        if (BlockLengthContradictsSlot(destinationAddress, lengthOperand, context))
            return false;

        var bodyInstructions = method.CilMethodBody!.Instructions;
        var countBeforeBlock = bodyInstructions.Count;

        if (isFill && TryZeroWholeValueTypeSlot(destinationAddress, sourceOrFillValue, lengthOperand, context, method, locals))
            return true;

        if (!isFill && TryCopyWholeValueTypeSlot(destinationAddress, sourceOrFillValue, lengthOperand, context, method, locals))
            return true;

        // Copying a block onto itself changes nothing, so only the helper's return value, the
        // destination address, is produced when it is read.
        if (!isFill && IsSameBlockAddress(destinationAddress, sourceOrFillValue))
        {
            if (ResultIsRead(instruction, context) && CanLoadAsBlockAddress(destinationAddress, method, locals))
            {
                LoadOperand(destinationAddress, context, method, locals);
                StoreToOperand(instruction.Operands[1], context, method, locals);
            }

            return true;
        }

        try
        {
            LoadOperand(destinationAddress, context, method, locals);
            LoadOperand(sourceOrFillValue, context, method, locals);
            // The length is loaded as UInt32 because initblk and cpblk take an unsigned int32 byte
            // count.
            LoadOperandForType(lengthOperand, context.AppContext.SystemTypes.SystemUInt32Type, context, method, locals, false);
        }
        catch (DecompilerException)
        {
            while (bodyInstructions.Count > countBeforeBlock)
                bodyInstructions.RemoveAt(bodyInstructions.Count - 1);

            return false;
        }

        bodyInstructions.Add(isFill ? CilOpCodes.Initblk : CilOpCodes.Cpblk);

        // The helper's result is taken to be the destination address, which is how memset and
        // memcpy return, and it is stored only when read.
        if (ResultIsRead(instruction, context) && CanLoadAsBlockAddress(destinationAddress, method, locals))
        {
            LoadOperand(destinationAddress, context, method, locals);
            StoreToOperand(instruction.Operands[1], context, method, locals);
        }

        return true;
    }

    /// <summary>
    /// Accepts a numeric constant, or a typed local that can be loaded. Any other operand is
    /// accepted only if it is a memory operand that CanLoadBlockLengthRead accepts, so an untyped
    /// local is refused.
    /// </summary>
    private static bool CanLoadBlockLength(object length, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (!length.IsNumeric())
        {
            if (length is not LocalVariable { Type: not null } variable || !CanLoadLocalOrParameter(variable, method, locals))
                return length is MemoryOperand memory && CanLoadBlockLengthRead(memory, context, method, locals);
        }

        return true;
    }
}
