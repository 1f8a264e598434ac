/*
 * Emits the CIL that pushes the two inputs of a binary ISIL instruction, and reports the numeric
 * type the operation works in. The inputs are Operands[1] and Operands[2], and the reported type
 * is null when none is chosen. LoadBinaryOperands tries a fixed series of cases in order: boxed
 * generic equality, array-length comparison, reference against null, a proven floating domain, a
 * destination-typed domain, and typed constants beside int32, int64, native-int, boolean or shift
 * operands. If none applies, a default load may narrow a 64-bit zero to match its peer.
 * TryGetFusedBranchOpCode turns a comparison opcode into one CIL branch opcode, and the shift
 * helpers report the first check that failed through a refusal value.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.IO;
using AsmResolver.PE;
using AsmResolver.PE.DotNet;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using MethodAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes;
using ParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.ParameterAttributes;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Returns null when no single CIL branch expresses the comparison. For example, CheckLess
    /// unsigned gives blt.un. CheckGreaterOrEqual and CheckLessOrEqual give signed bge and ble only
    /// when an operand is floating-point or both are integers.
    /// </summary>
    internal static CilOpCode? TryGetFusedBranchOpCode(
        OpCode relop,
        object left,
        object right,
        bool referenceOverNull = false,
        bool unsigned = false)
    {
        // Reference comparisons against null never use the unsigned forms.
        unsigned &= !referenceOverNull;

        return relop switch
        {
            OpCode.CheckEqual => CilOpCodes.Beq,
            OpCode.CheckNotEqual => CilOpCodes.Bne_Un,
            OpCode.CheckLess => unsigned ? CilOpCodes.Blt_Un : CilOpCodes.Blt,
            // A reference greater than null is simply a non-null reference.
            OpCode.CheckGreater => referenceOverNull ? CilOpCodes.Bne_Un : unsigned ? CilOpCodes.Bgt_Un : CilOpCodes.Bgt,
            OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual =>
                unsigned
                    ? relop == OpCode.CheckGreaterOrEqual ? CilOpCodes.Bge_Un : CilOpCodes.Ble_Un
                    : GetOperandType(left) is { } a && IsFloatingPointStackType(a)
                      || GetOperandType(right) is { } b && IsFloatingPointStackType(b)
                        ? relop == OpCode.CheckGreaterOrEqual ? CilOpCodes.Bge : CilOpCodes.Ble
                        : GetOperandType(left) is { } leftOperandType && IsIntegerStackType(leftOperandType)
                          && GetOperandType(right) is { } rightOperandType && IsIntegerStackType(rightOperandType)
                            ? relop == OpCode.CheckGreaterOrEqual ? CilOpCodes.Bge : CilOpCodes.Ble
                        : null,
            _ => null,
        };
    }

    /// <summary>
    /// Overload that discards the reference-over-null flag.
    /// </summary>
    internal static TypeAnalysisContext LoadBinaryOperands(
        ISIL.Instruction instruction,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<ISIL.LocalVariable, CilLocalVariable> locals)
        => LoadBinaryOperands(instruction, context, method, locals, out _);

    /// <summary>
    /// Appends the loads to the method body in left-then-right stack order and returns the
    /// operation's domain type. Null means the operands were loaded as references or booleans, by a
    /// helper that handles its own typing, or with no known domain.
    /// </summary>
    internal static TypeAnalysisContext LoadBinaryOperands(
        ISIL.Instruction instruction,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<ISIL.LocalVariable, CilLocalVariable> locals,
        out bool referenceOverNull)
    {
        referenceOverNull = false;
        // Operands[0] is the destination, so the inputs start at index 1.
        var leftRaw = instruction.Operands[1];
        var rightRaw = instruction.Operands[2];
        var leftType = GetStackOperandType(leftRaw, context);
        var rightType = GetStackOperandType(rightRaw, context);

        // Generic operands may be value types at runtime, so equality between
        // them boxes both operands first.  This must precede the ordinary
        // managed-reference null handling below.
        if (TryLoadGenericReferenceEquality(instruction, context, method, locals))
        {
            return null;
        }

        // The array-length helper emits both operands itself, so no domain is reported.
        if (TryLoadArrayLengthComparisonOperands(instruction, context, method, locals))
        {
            return null;
        }

        // Known managed-reference comparisons must use the managed null constant. ldc.i4.0 is invalid for an object-reference stack type in stricter verifiers.
        if (leftType is { IsValueType: false } && IsNullConstant(rightRaw))
        {
            // The left operand is emitted before ldnull, which keeps the source order.
            LoadOperand(leftRaw, context, method, locals);

            // Record whether the operand just loaded is a managed reference.
            referenceOverNull = CilOperandTyping.KindPushedBy(
                method.CilMethodBody!,
                method.CilMethodBody!.Instructions.Count - 1) == CilOperandKind.Reference;

            // Generic operands may still be value types at runtime; box them.
            referenceOverNull |= BoxGenericParameterForReferenceComparison(leftType, method);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldnull);
            NullOriginCensus.Note(method.CilMethodBody.Instructions, "binary-null-compare");
            return null;
        }

        // Mirror of the case above with null on the left. Here the flag comes only from boxing a
        // generic operand.
        if (rightType is { IsValueType: false } && IsNullConstant(leftRaw))
        {
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldnull);
            NullOriginCensus.Note(method.CilMethodBody.Instructions, "binary-null-compare");
            LoadOperand(rightRaw, context, method, locals);
            referenceOverNull = BoxGenericParameterForReferenceComparison(rightType, method);
            return null;
        }

        // Translation metadata can prove that an operation is floating-point
        // even when an operand has no source type.  Prefer that proof when an
        // operand disagrees with it.
        var provenFloatType = instruction.FloatingDomain;
        // For example, if FloatingDomain is Double and the left operand is typed Int32, both
        // operands load through LoadInProvenDomain as Double, and Double is returned.
        if (provenFloatType != null && (!AgreesOnNumericKind(leftType, provenFloatType) || !AgreesOnNumericKind(rightType, provenFloatType)))
        {
            LoadInProvenDomain(leftRaw, provenFloatType, context, method, locals);
            LoadInProvenDomain(rightRaw, provenFloatType, context, method, locals);
            return provenFloatType;
        }

        // Local types are authoritative for ISIL allocator temporaries: load
        // both operands in the destination's numeric domain when they disagree.
        if (instruction.OpCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide
            && instruction.Operands[0] is ISIL.LocalVariable { Type: { } localFloatType }
            && (IsFloatingPointStackType(localFloatType) || IsIntegerStackType(localFloatType))
            && (DisagreesOnNumericKind(leftType, localFloatType) || DisagreesOnNumericKind(rightType, localFloatType)))
        {
            // The arithmetic destination's type is used only if both operands can be loaded in a
            // numeric domain. Otherwise nothing is emitted and later cases are tried.
            if (CanLoadInNumericDomain(leftRaw) && CanLoadInNumericDomain(rightRaw))
            {
                LoadOperandForType(leftRaw, localFloatType, context, method, locals, false);
                LoadOperandForType(rightRaw, localFloatType, context, method, locals, false);
                return localFloatType;
            }
        }

        // A floating constant on the left is emitted in the right operand's type, and that type
        // becomes the domain.
        if (TryLoadFloatingConstantForType(leftRaw, rightType, context, method.CilMethodBody!.Instructions))
        {
            LoadOperand(rightRaw, context, method, locals);
            return rightType;
        }

        // Records the body length so the constant's instructions emitted by the probe can be cut
        // out again.
        var before = method.CilMethodBody!.Instructions.Count;
        if (TryLoadFloatingConstantForType(rightRaw, leftType, context, method.CilMethodBody.Instructions))
        {
            // The constant must still be loaded after the left operand.
            var rightSetup = TakeInstructions(method.CilMethodBody.Instructions, before);
            LoadOperand(leftRaw, context, method, locals);
            foreach (var item in rightSetup)
            {
                method.CilMethodBody.Instructions.Add(item);
            }
            return leftType;
        }

        // A boolean operand compared with a constant true or false loads the constant as ldc.i4.1
        // or ldc.i4.0, with no domain reported.
        if (TryLoadBooleanComparisonOperands(leftRaw, rightRaw, leftType, rightType, context, method, locals))
        {
            return null;
        }

        // Shift counts are int32.
        if (instruction.OpCode is OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.UnsignedShiftRight
            && TryGetInt32StackConstant(rightRaw, out int intConstant))
        {
            // The constant count is pushed as an int32 literal after the value, and the value's
            // type is the domain.
            LoadOperand(leftRaw, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, intConstant);
            return leftType;
        }

        if (TryLoadWideShiftCount(instruction, context, method, locals, out var wideShiftDomain, out _))
        {
            return wideShiftDomain;
        }

        if (TryLoadNativeConstantShift(instruction, context, method, locals, out var nativeShiftDomain))
        {
            return nativeShiftDomain;
        }

        // An int32-producing operand beside an integer constant takes an ldc.i4 constant, with
        // operand order kept in both directions.
        if (IsInt32Producer(leftRaw, context) && TryGetInt32StackConstant(rightRaw, out var intRight))
        {
            LoadOperand(leftRaw, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, intRight);
            return leftType;
        }

        if (IsInt32Producer(rightRaw, context) && TryGetInt32StackConstant(leftRaw, out var intLeft))
        {
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, intLeft);
            LoadOperand(rightRaw, context, method, locals);
            return rightType;
        }

        // An int64-producing operand takes an ldc.i8 constant. For example, comparing a long with
        // 5 emits ldc.i8 5 on that side.
        if (IsInt64Producer(leftRaw, context) && TryGetIntegralConstant(rightRaw, out var signedRight))
        {
            LoadOperand(leftRaw, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I8, signedRight);
            return leftType;
        }

        if (IsInt64Producer(rightRaw, context) && TryGetIntegralConstant(leftRaw, out var signedLeft))
        {
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I8, signedLeft);
            LoadOperand(rightRaw, context, method, locals);
            return rightType;
        }

        // A native-int producer gets its constant through LoadNativeIntComparisonConstant.
        if (IsNativeIntProducer(leftRaw, context) && TryGetIntegralConstant(rightRaw, out var unsignedRight))
        {
            LoadOperand(leftRaw, context, method, locals);
            LoadNativeIntComparisonConstant(method.CilMethodBody!.Instructions, unsignedRight);
            return leftType;
        }

        if (IsNativeIntProducer(rightRaw, context) && TryGetIntegralConstant(leftRaw, out var unsignedLeft))
        {
            LoadNativeIntComparisonConstant(method.CilMethodBody!.Instructions, unsignedLeft);
            LoadOperand(rightRaw, context, method, locals);
            return rightType;
        }

        // Default evaluation.
        var defaultLeftStart = method.CilMethodBody!.Instructions.Count;
        LoadOperand(leftRaw, context, method, locals);

        var defaultRightStart = method.CilMethodBody.Instructions.Count;
        LoadOperand(rightRaw, context, method, locals);

        var defaultRightEnd = method.CilMethodBody.Instructions.Count;

        // In equality outside a floating domain, a literal zero beside an untyped, non-constant
        // operand is rewritten to suit that operand. For example, if the left operand's last
        // instruction is ldnull, an ldc.i8 0 on the right becomes ldnull.
        if (instruction.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual
            && instruction.FloatingDomain == null)
        {
            long rightEqualityZero;
            long leftEqualityZero;
            if (leftType == null
                && TryGetIntegralConstant(rightRaw, out rightEqualityZero)
                && rightEqualityZero == 0
                && !TryGetIntegralConstant(leftRaw, out leftEqualityZero))
            {
                AdaptUnknownEqualityZero(
                    method.CilMethodBody.Instructions,
                    defaultRightStart,
                    defaultRightEnd,
                    defaultRightStart - 1);
            }
            else if (rightType == null
                && TryGetIntegralConstant(leftRaw, out leftEqualityZero)
                && leftEqualityZero == 0
                && !TryGetIntegralConstant(rightRaw, out rightEqualityZero))
            {
                AdaptUnknownEqualityZero(
                    method.CilMethodBody.Instructions,
                    defaultLeftStart,
                    defaultRightStart,
                    defaultRightEnd - 1);
            }
        }

        // A floating-point operand decides the domain of the operation.
        if (leftType != null && IsFloatingPointStackType(leftType))
        {
            return leftType;
        }

        if (rightType != null && IsFloatingPointStackType(rightType))
        {
            return rightType;
        }

        // When both operands count as integer stack values, System.Int32 is reported as the
        // domain.
        if (IsIntegerStackOperand(leftRaw, leftType) && IsIntegerStackOperand(rightRaw, rightType))
        {
            return context.AppContext.SystemTypes.SystemInt32Type;
        }

        return null;
    }

    /// <summary>
    /// Handles equality outside a floating domain where at least one side has a generic parameter
    /// type. Both sides must pass HasUnrestrictedGenericReferenceType, and each is then loaded and
    /// boxed in left-then-right order.
    /// </summary>
    internal static bool TryLoadGenericReferenceEquality(ISIL.Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<ISIL.LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || instruction.FloatingDomain != null)
        {
            return false;
        }

        var leftRaw = instruction.Operands[1];
        var rightRaw = instruction.Operands[2];
        var leftType = GetStackOperandType(leftRaw, context);
        var rightType = GetStackOperandType(rightRaw, context);

        if (leftType is not GenericParameterTypeAnalysisContext && rightType is not GenericParameterTypeAnalysisContext)
        {
            return false;
        }

        if (!HasUnrestrictedGenericReferenceType(leftType, context) || !HasUnrestrictedGenericReferenceType(rightType, context))
        {
            return false;
        }

        LoadOperand(leftRaw, context, method, locals);
        BoxGenericParameterForReferenceComparison(leftType, method);
        LoadOperand(rightRaw, context, method, locals);
        BoxGenericParameterForReferenceComparison(rightType, method);
        return true;
    }

    /// <summary>
    /// Rewrites one ldc.i8 0 at zeroStart to match the instruction at valueEnd. The zero range must
    /// be exactly one instruction. On false the body is left unchanged.
    /// </summary>
    internal static bool AdaptUnknownEqualityZero(CilInstructionCollection instructions, int zeroStart, int zeroEnd, int valueEnd)
    {
        if (zeroEnd != zeroStart + 1 || valueEnd < 0 || valueEnd >= instructions.Count)
        {
            return false;
        }

        var zero = instructions[zeroStart];
        if (zero.OpCode.Code != CilCode.Ldc_I8 || zero.Operand is not long value || value != 0)
        {
            return false;
        }

        var valueOpcode = instructions[valueEnd].OpCode.Code;
        switch (valueOpcode)
        {
            // An int32 constant peer takes an int32 zero.
            case CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2
                or CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6
                or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or CilCode.Ldc_I4_S or CilCode.Ldc_I4:
                zero.OpCode = CilOpCodes.Ldc_I4_0;
                zero.Operand = null;
                return true;
            // A native-int peer takes a native-int zero.
            case CilCode.Conv_I or CilCode.Conv_U:
                // ldc.i4.0 followed by an inserted conv.i gives a native-int zero. The body grows
                // by one instruction, so when the zero is on the left, the right operand's
                // instructions shift up by one.
                zero.OpCode = CilOpCodes.Ldc_I4_0;
                zero.Operand = null;
                instructions.Insert(zeroStart + 1, new CilInstruction(CilOpCodes.Conv_I));
                return true;
            case CilCode.Ldnull:
                zero.OpCode = CilOpCodes.Ldnull;
                zero.Operand = null;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Looks up the x86 instruction at this ISIL address by walking the native instructions in
    /// order, stopping once it passes the address. The refusal reason is discarded.
    /// </summary>
    static bool TryLoadNativeConstantShift(
        ISIL.Instruction instruction,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<ISIL.LocalVariable, CilLocalVariable> locals,
        out TypeAnalysisContext? domain)
    {
        domain = null;
        if (instruction.OpCode != OpCode.ShiftLeft
            || !TryGetIntegralConstant(instruction.Operands[1], out var bitCount)
            || bitCount is < 0 or > int.MaxValue
            || instruction.Operands[2] is not ISIL.LocalVariable
            || instruction.Address == 0
            || context.AppContext?.InstructionSet is not InstructionSets.X86InstructionSet)
        {
            return false;
        }

        foreach (var native in X86Utils.Iterate(context))
        {
            if (native.IP == instruction.Address)
            {
                return TryLoadNativeConstantShift(instruction, native, context, method, locals, out domain, out _);
            }

            if (native.IP > instruction.Address)
            {
                break;
            }
        }

        return false;
    }

    // Lowers `constant << count` where the native code shifts a register by cl.
    internal static bool TryLoadNativeConstantShift(
        ISIL.Instruction instruction,
        Iced.Intel.Instruction native,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<ISIL.LocalVariable, CilLocalVariable> locals,
        out TypeAnalysisContext? domain,
        out ConstantShiftRefusal refusal)
    {
        // The refusal is set before each check, so a false return names the check that failed;
        // None is set only on success.
        domain = null;
        refusal = ConstantShiftRefusal.NativeShape;
        // The native instruction must be shl or sal of a register by cl at this exact address, and
        // the ISIL must be ShiftLeft.
        if (instruction.Address == 0
            || native.IP != instruction.Address
            || native.Op0Kind != Iced.Intel.OpKind.Register
            || native.Op1Kind != Iced.Intel.OpKind.Register
            || native.Op1Register != Iced.Intel.Register.CL
            || instruction.OpCode != OpCode.ShiftLeft
            || (native.Mnemonic != Iced.Intel.Mnemonic.Shl && native.Mnemonic != Iced.Intel.Mnemonic.Sal))
        {
            return false;
        }

        // The shifted register's size in bytes must be 4 or 8.
        var width = Iced.Intel.RegisterExtensions.GetSize(native.Op0Register);
        if (width != 4 && width != 8)
        {
            return false;
        }

        refusal = ConstantShiftRefusal.ConstantValue;
        if (!TryGetIntegralConstant(instruction.Operands[1], out var bitCount) || bitCount is < 0 or > int.MaxValue)
        {
            return false;
        }

        refusal = ConstantShiftRefusal.DestinationType;
        if (instruction.Operands[0] is not ISIL.LocalVariable { Type: { } destinationType } destination || PrimitiveIntegerWidth(destinationType) != width)
        {
            return false;
        }

        refusal = ConstantShiftRefusal.DestinationSlot;
        // The destination's existing slot width is checked only when CanLoadLocalOrParameter
        // accepts the destination.
        if (CanLoadLocalOrParameter(destination, method, locals) && LoadedLocalIntegerWidth(destination, method, locals) != width)
        {
            return false;
        }

        refusal = ConstantShiftRefusal.CountType;
        if (instruction.Operands[2] is not ISIL.LocalVariable { Type: { } countType } countLocal
            || PrimitiveIntegerWidth(countType) is not (4 or 8))
        {
            return false;
        }

        var count = PrimitiveIntegerWidth(countType);
        refusal = ConstantShiftRefusal.CountSlot;
        if (LoadedLocalIntegerWidth(countLocal, method, locals) != count)
        {
            return false;
        }

        // The constant is pushed in the destination's width, then the count; a 64-bit count is
        // narrowed with conv.i4. For example, width 4, constant 1 and an Int64 count emit ldc.i4
        // 1, the count load, then conv.i4.
        var instructions = method.CilMethodBody!.Instructions;
        if (width == 8)
        {
            instructions.Add(CilOpCodes.Ldc_I8, bitCount);
        }
        else
        {
            instructions.Add(CilOpCodes.Ldc_I4, (int)bitCount);
        }

        LoadOperand(countLocal, context, method, locals);

        if (count == 8)
        {
            instructions.Add(CilOpCodes.Conv_I4);
        }

        domain = destinationType;
        refusal = ConstantShiftRefusal.None;
        return true;
    }

    /// <summary>
    /// Width in bytes for 32- and 64-bit integer types; any other type gives 0, which fails every
    /// width check that uses it.
    /// </summary>
    static int PrimitiveIntegerWidth(TypeAnalysisContext type)
        => type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 ? 4
            : type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 ? 8
            : 0;

    /// <summary>
    /// Lowers a shift of a 32- or 64-bit local by an Int64 count local. The value, then the count,
    /// is pushed, and the count is narrowed with conv.i4. The value's type is the domain.
    /// </summary>
    internal static bool TryLoadWideShiftCount(
        ISIL.Instruction instruction,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<ISIL.LocalVariable, CilLocalVariable> locals,
        out TypeAnalysisContext? domain,
        out WideShiftCountRefusal refusal)
    {
        domain = null;
        refusal = WideShiftCountRefusal.NotAShift;
        if (instruction.OpCode is not (OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.UnsignedShiftRight))
        {
            return false;
        }

        refusal = WideShiftCountRefusal.UnsupportedValueType;
        if (instruction.Operands[1] is not ISIL.LocalVariable { Type.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4
            or Il2CppTypeEnum.IL2CPP_TYPE_U4
            or Il2CppTypeEnum.IL2CPP_TYPE_I8
            or Il2CppTypeEnum.IL2CPP_TYPE_U8 } valueLocal)
        {
            return false;
        }
        var value = valueLocal.Type;

        refusal = WideShiftCountRefusal.CountNotInt64;
        if (instruction.Operands[2] is not ISIL.LocalVariable { Type.Type: Il2CppTypeEnum.IL2CPP_TYPE_I8
            or Il2CppTypeEnum.IL2CPP_TYPE_U8 } countLocal)
        {
            return false;
        }

        refusal = WideShiftCountRefusal.ValueSlotTypeMismatch;
        // The emitted slot must match the value's type: 8 bytes for an int64 stack type, 4
        // otherwise.
        var expectedValueWidth = IsInt64StackType(value) ? 8 : 4;
        if (LoadedLocalIntegerWidth(valueLocal, method, locals) != expectedValueWidth)
        {
            return false;
        }

        refusal = WideShiftCountRefusal.CountSlotTypeMismatch;
        if (LoadedLocalIntegerWidth(countLocal, method, locals) != 8)
        {
            return false;
        }

        LoadOperand(instruction.Operands[1], context, method, locals);
        LoadOperand(instruction.Operands[2], context, method, locals);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Conv_I4);
        domain = value;
        refusal = WideShiftCountRefusal.None;
        return true;
    }

    static int LoadedLocalIntegerWidth(
        ISIL.LocalVariable local,
        MethodDefinition method,
        Dictionary<ISIL.LocalVariable, CilLocalVariable> locals)
    {
        // Uses a method parameter with the same name first, then an existing CIL local, skipping
        // this. For example, a CIL local of type int64 gives 8, and no slot or a non-integer slot
        // gives 0.
        AsmResolver.DotNet.Signatures.TypeSignature? loadedType =
            method.Parameters.FirstOrDefault(p => p.Name == local.Name)?.ParameterType
            ?? (!local.IsThis && TryGetExistingCilLocal(local, locals, out var loadedLocal)
                ? loadedLocal!.VariableType
                : null);

        return loadedType?.ElementType switch
        {
            ElementType.I4 or ElementType.U4 => 4,
            ElementType.I8 or ElementType.U8 => 8,
            _ => 0,
        };
    }

    /// <summary>
    /// The boolean constant is emitted on its own side, so the left-then-right stack order is kept.
    /// </summary>
    static bool TryLoadBooleanComparisonOperands(object left, object right, TypeAnalysisContext? leftType, TypeAnalysisContext? rightType, MethodAnalysisContext context, MethodDefinition method, Dictionary<ISIL.LocalVariable, CilLocalVariable> locals)
    {
        if (IsBooleanType(leftType) && TryGetBooleanConstant(right, out bool rightBoolean))
        {
            LoadOperand(left, context, method, locals);
            method.CilMethodBody!.Instructions.Add(rightBoolean ? CilOpCodes.Ldc_I4_1 : CilOpCodes.Ldc_I4_0);
            return true;
        }

        if (IsBooleanType(rightType) && TryGetBooleanConstant(left, out bool leftBoolean))
        {
            method.CilMethodBody!.Instructions.Add(leftBoolean ? CilOpCodes.Ldc_I4_1 : CilOpCodes.Ldc_I4_0);
            LoadOperand(right, context, method, locals);
            return true;
        }

        return false;
    }
}
