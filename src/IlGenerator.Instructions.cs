/*
 * Helpers for emitting CIL from analysed ISIL. They decide and emit the conversion and signed or
 * unsigned arithmetic opcodes that make each operand's value match the type the next instruction
 * expects. Operand types come from GetOperandType and the producer helpers, which read locals,
 * fields and a few recognised memory shapes. The Is…StackType predicates then sort those types
 * into int32, int64, float and double buckets, first collapsing enums to their underlying type.
 * Emitters append conv opcodes to the end of an instruction collection, so the value must already
 * have been loaded when they run. CensusUnsignedRefusal only records diagnostic notes and emits
 * nothing.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Adjusts the width of an already-loaded value so it matches expectedType, adding at most one
    /// opcode. An unknown actual type or an identical type emits nothing. Int64 to int32 always
    /// narrows. Int32 to int64 widens only when widenNarrowIntegers is set, and never for booleans.
    /// Conversions between int and float are left to EmitNumericKindConversion.
    /// </summary>
    internal static void EmitConversionForExpectedType(TypeAnalysisContext? actualType, TypeAnalysisContext expectedType, CilInstructionCollection instructions, bool widenNarrowIntegers = false)
    {
        if (actualType == null || SameType(actualType, expectedType))
            return;

        if (IsInt32StackType(expectedType) && IsInt64StackType(actualType))
        {
            instructions.Add(CilOpCodes.Conv_I4);
            return;
        }

        // Example: a uint source widened for an Int64 slot gets conv.u8. An int source gets
        // conv.i8. Byte and short sources are not U4 or U8, so they also take conv.i8.
        if (widenNarrowIntegers && IsInt64StackType(expectedType) && IsInt32StackType(actualType) && !IsBooleanType(StackWidthType(actualType)))
        {
            instructions.Add(IsUnsignedIntegerStackType(actualType) ? CilOpCodes.Conv_U8 : CilOpCodes.Conv_I8);
            return;
        }

        if (IsSingleStackType(expectedType) && IsDoubleStackType(actualType))
        {
            instructions.Add(CilOpCodes.Conv_R4);
            return;
        }

        if (IsDoubleStackType(expectedType) && IsSingleStackType(actualType))
            instructions.Add(CilOpCodes.Conv_R8);
    }

    /// <summary>
    /// Emits a numeric-stack-type conversion (<c>conv.r4</c> / <c>conv.r8</c> / <c>conv.i4</c> / <c>conv.i8</c>) that makes an integer value fit a floating-point
    /// domain (or a floating-point value fit an integer domain).
    /// </summary>
    internal static void EmitNumericKindConversion(object operand, TypeAnalysisContext expectedType, CilInstructionCollection instructions)
    {
        // Only a local with a known type can be converted. Constants, fields and memory operands
        // fall through with nothing emitted.
        if (operand is not LocalVariable { Type: { } actualType })
            return;

        EmitNumericKindConversion(actualType, expectedType, instructions);
    }

    /// <summary>
    /// Crosses between the integer and floating-point kinds and does nothing when both sides share
    /// a kind. Integer-to-float uses the source's signedness. Float-to-integer uses the target's
    /// width and signedness. Example: a ulong to Single emits conv.r.un then conv.r4, while a
    /// double to UInt32 emits conv.u4.
    /// </summary>
    private static void EmitNumericKindConversion(TypeAnalysisContext actualType, TypeAnalysisContext expectedType, CilInstructionCollection instructions)
    {
        if (IsFloatingPointStackType(expectedType) && IsIntegerStackType(actualType))
        {
            // conv.r.un first: a plain conv.r4 treats the value as signed, so a value whose sign bit is SET comes out negative.
            if (IsUnsignedIntegerStackType(actualType))
                instructions.Add(CilOpCodes.Conv_R_Un);

            instructions.Add(IsSingleStackType(expectedType) ? CilOpCodes.Conv_R4 : CilOpCodes.Conv_R8);
        }
        else if (IsIntegerStackType(expectedType) && IsFloatingPointStackType(actualType))
        {
            // Truncation toward zero. Must match the stack WIDTH (i4/i8), and preserve signedness.
            instructions.Add(IsInt64StackType(expectedType)
                ? (IsUnsignedIntegerStackType(expectedType) ? CilOpCodes.Conv_U8 : CilOpCodes.Conv_I8)
                : (IsUnsignedIntegerStackType(expectedType) ? CilOpCodes.Conv_U4 : CilOpCodes.Conv_I4));
        }
    }

    /// <summary>
    /// Converts a value of type <paramref name="source"/> to the numeric kind, the integer width and the floating-point width of <paramref name="destination"/>.
    /// </summary>
    internal static void EmitLiftedNumericConversion(TypeAnalysisContext source, TypeAnalysisContext destination, CilInstructionCollection instructions)
    {
        // The order matters: the kind conversion runs first, and the width step only fires when
        // both sides are integers. Example: long to int gives just conv.i4, and uint to double
        // gives conv.r.un then conv.r8. The last step handles float-to-float width, such as Single
        // to Double giving conv.r8.
        EmitNumericKindConversion(source, destination, instructions);
        EmitIntegerWidthConversion(source, destination, instructions);

        if (IsFloatingPointStackType(source) && IsFloatingPointStackType(destination))
            EmitConversionForExpectedType(source, destination, instructions, false);
    }

    /// <summary>
    /// Integer-to-integer width change between the 32-bit and 64-bit stack widths. It does nothing
    /// when both sides already share a width. The source's signedness picks the opcode, so
    /// extending a uint zero-fills (conv.u8) and extending an int sign-fills (conv.i8).
    /// </summary>
    private static void EmitIntegerWidthConversion(TypeAnalysisContext actualType, TypeAnalysisContext expectedType, CilInstructionCollection instructions)
    {
        if (!IsIntegerStackType(actualType) || !IsIntegerStackType(expectedType) || IsInt64StackType(actualType) == IsInt64StackType(expectedType))
            return;

        instructions.Add(IsInt64StackType(expectedType)
            ? (IsUnsignedIntegerStackType(actualType) ? CilOpCodes.Conv_U8 : CilOpCodes.Conv_I8)
            : (IsUnsignedIntegerStackType(actualType) ? CilOpCodes.Conv_U4 : CilOpCodes.Conv_I4));
    }

    private static bool IsUnsignedIntegerStackType(TypeAnalysisContext type)
    {
        // Only 32- and 64-bit unsigned types count, after enum collapse; byte, ushort and char are
        // reported as not unsigned.
        return StackWidthType(type).Type is Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_U8;
    }

    internal static CilOpCode DivisionOpCode(OpCode opCode, bool unsigned)
    {
        // Any opcode other than Modulo is treated as a division.
        if (opCode == OpCode.Modulo)
            return unsigned ? CilOpCodes.Rem_Un : CilOpCodes.Rem;

        return unsigned ? CilOpCodes.Div_Un : CilOpCodes.Div;
    }

    internal static CilOpCode ShiftRightOpCode(bool unsigned)
    {
        return unsigned ? CilOpCodes.Shr_Un : CilOpCodes.Shr;
    }

    internal static bool MetadataAgreesUnsigned(object left, object right)
    {
        // True when neither side is typed as a signed integer and at least one side is typed
        // unsigned. Untyped operands such as constants never block the result. Example: a uint
        // local against the constant 5 is unsigned, but a uint against an int local is not.
        return !IsSignedIntegerStackType(GetOperandType(left)) && !IsSignedIntegerStackType(GetOperandType(right)) && (MetadataAgreesUnsigned(left) || MetadataAgreesUnsigned(right));
    }

    internal static bool MetadataAgreesUnsigned(object operand)
    {
        var type = GetOperandType(operand);
        return type != null && IsUnsignedIntegerStackType(type);
    }

    /// <summary>
    /// Recognises the range-check shape where a local is computed as value plus a negative constant
    /// (or minus a positive one) and then compared greater-than or less-or-equal against a
    /// non-negative constant. Example: t = x - 10; t &gt; 5. The scan over the whole instruction
    /// list requires the local to be written exactly once and to appear in operand slots exactly
    /// twice. The defining instruction must also have three operands with the bias as the third.
    /// </summary>
    internal static bool IsBiasedRangeTest(OpCode relop, object left, object right, IEnumerable<Instruction> instructions)
    {
        if (relop is not (OpCode.CheckGreater or OpCode.CheckLessOrEqual) || left is not LocalVariable || !TryGetIntegralConstant(right, out var bound) || bound < 0)
            return false;

        Instruction? definition = null;
        var definitionCount = 0;
        var useCount = 0;
        foreach (var instruction in instructions)
        {
            if (ReferenceEquals(instruction.Destination, left))
            {
                definition = instruction;
                definitionCount++;
            }

            foreach (var operand in instruction.Operands)
            {
                if (ReferenceEquals(operand, left))
                    useCount++;
            }
        }

        // definition is non-null here because definitionCount was checked to be 1.
        if (definitionCount != 1 || useCount != 2 || definition!.Operands.Count != 3 || !TryGetBiasConstant(definition.Operands[2], out var bias))
            return false;

        return definition.OpCode switch
        {
            OpCode.Add => bias < 0,
            OpCode.Subtract => bias > 0,
            _ => false
        };
    }

    private static bool TryGetBiasConstant(object? operand, out long value)
    {
        // ulong constants above long.MaxValue are reinterpreted as their two's-complement long, so
        // ulong.MaxValue - 9 reads as -10. TryGetIntegralConstant would reject them.
        if (operand is ulong unsignedValue && unsignedValue > long.MaxValue)
        {
            value = unchecked((long)unsignedValue);
            return true;
        }

        return TryGetIntegralConstant(operand, out value);
    }

    private static bool IsSignedIntegerStackType(TypeAnalysisContext? type)
    {
        // Null and non-integer types are not signed, so they never block an unsigned decision.
        return type != null && IsIntegerStackType(type) && !IsUnsignedIntegerStackType(type);
    }

    private static void CensusUnsignedRefusal(string site, MethodAnalysisContext context, params object[] operands)
    {
        // This is a no-op unless the layout probe is enabled. When enabled, it records the site,
        // each operand's description joined by " | ", and Type::Method, with "-" when there is no
        // declaring type.
        if (!LayoutProbe.Enabled)
            return;

        LayoutProbe.RecordNote("unsigned", new[]
        {
            site,
            string.Join(" | ", operands.Select(o => DescribeUnsignedOperand(o, context))),
            (context.DeclaringType?.Name ?? "-") + "::" + context.Name
        });
    }

    /// <summary>
    /// Moves the tail of the collection, from start to the end, into a list that keeps the original
    /// order. Removal runs from the last index backwards so earlier indices stay valid. A start at
    /// or past Count returns an empty list and removes nothing.
    /// </summary>
    private static List<CilInstruction> TakeInstructions(CilInstructionCollection instructions, int start)
    {
        var taken = new List<CilInstruction>();
        for (var i = start; i < instructions.Count; i++)
            taken.Add(instructions[i]);

        for (var i = instructions.Count - 1; i >= start; i--)
            instructions.RemoveAt(i);

        return taken;
    }

    private static string DescribeUnsignedOperand(object? operand, MethodAnalysisContext context)
    {
        var type = GetOperandType(operand);

        // Arm order matters: this and parameters are matched before the general local arm.
        // Constants, including large ulongs via the bias reader, print as k=value.
        var kind = operand switch
        {
            LocalVariable { IsThis: true } => "this",
            LocalVariable { ParameterIndex: >= 0 } => "param",
            LocalVariable local => "local:" + DescribeUnsignedProducer(local, context),
            FieldReference or FieldAnalysisContext => "field",
            MemoryOperand => "memory",
            null => "null",
            _ => TryGetBiasConstant(operand, out var constant) ? "k=" + constant : "raw:" + operand.GetType().Name
        };

        // Enum types show their underlying type, for example enum(UInt32), because that decides
        // unsignedness.
        var typeName = type == null ? "untyped" : type.IsEnumType ? "enum(" + StackWidthType(type).Name + ")" : type.Name;
        return kind + "/" + typeName;
    }

    private static string DescribeUnsignedProducer(LocalVariable local, MethodAnalysisContext context)
    {
        var graph = context.ControlFlowGraph;
        if (graph == null)
            return "nograph";

        // Reports only the first instruction that writes the local, along with its constant third
        // operand when there is one. A local that is never written gives "nodef".
        foreach (var instruction in graph.Instructions)
        {
            if (!ReferenceEquals(instruction.Destination, local))
                continue;

            return instruction.Operands.Count == 3 && TryGetBiasConstant(instruction.Operands[2], out var bias)
                ? instruction.OpCode + " " + bias
                : instruction.OpCode.ToString();
        }

        return "nodef";
    }

    private static TypeAnalysisContext? GetStackOperandType(object operand, MethodAnalysisContext context)
    {
        // An array-length read is reported as Int32 even though the memory operand itself has no
        // metadata type.
        if (operand is MemoryOperand memory && IsArrayLengthMemory(memory, context))
            return context.AppContext.SystemTypes.SystemInt32Type;

        return GetOperandType(operand);
    }

    private static TypeAnalysisContext? GetOperandType(object? operand)
    {
        // Memory through a local typed as a wrapped type (pointer, by-ref or array) yields the
        // element type, regardless of offset or index. Other memory and all constants yield null.
        return operand switch
        {
            LocalVariable local => local.Type,
            FieldReference fieldReference => fieldReference.Field.FieldType,
            FieldAnalysisContext field => field.FieldType,
            MemoryOperand { Base: LocalVariable { Type: WrappedTypeAnalysisContext wrapped } } => wrapped.ElementType,
            _ => null
        };
    }

    private static void LoadArrayLengthOperand(object operand, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // Constants that fit in 32 bits load directly as ldc.i4. Anything else is loaded normally
        // and then truncated with conv.i4.
        if (TryGetIntegralConstant(operand, out var constant) && constant is >= int.MinValue and <= int.MaxValue)
        {
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)constant);
            return;
        }

        LoadOperand(operand, context, method, locals, null, null);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Conv_I4);
    }

    private static bool IsInt32Producer(object operand, MethodAnalysisContext context)
    {
        var type = GetIntegerProducerType(operand, context);
        return type != null && IsInt32StackType(type);
    }

    private static bool IsInt64Producer(object operand, MethodAnalysisContext context)
    {
        var type = GetIntegerProducerType(operand, context);
        return type != null && IsInt64StackType(type);
    }

    private static bool IsNativeIntProducer(object operand, MethodAnalysisContext context)
    {
        // Memory operands are judged by their shape through IsOpaqueNativePointerMemory, not by a
        // resolved type.
        if (operand is MemoryOperand memory)
            return IsOpaqueNativePointerMemory(memory, context);

        var type = GetIntegerProducerType(operand, context);
        return type != null && IsNativeIntStackType(type);
    }

    private static bool IsNativeIntStackType(TypeAnalysisContext type)
    {
        // No enum collapse here: only pointer, IntPtr and UIntPtr types match.
        return type.Type is Il2CppTypeEnum.IL2CPP_TYPE_PTR or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U;
    }

    private static TypeAnalysisContext? GetIntegerProducerType(object operand, MethodAnalysisContext context)
    {
        if (operand is MemoryOperand memory)
            return IsArrayLengthMemory(memory, context) ? context.AppContext.SystemTypes.SystemInt32Type : ScalarDereferenceType(memory);

        return GetOperandType(operand);
    }

    internal static TypeAnalysisContext? ScalarDereferenceType(MemoryOperand memory)
    {
        // Accepts only a bare [local] access with no index and no offset, through a local typed as
        // a pointer or by-ref. The cast below relies on both of those being wrapped types.
        if (memory.Index != null || memory.Addend != 0 || memory.Base is not LocalVariable { Type: ByRefTypeAnalysisContext or PointerTypeAnalysisContext } local)
            return null;

        var elementType = ((WrappedTypeAnalysisContext)local.Type).ElementType;
        if (elementType == null || !MetadataResolver.IsScalarPrimitive(elementType))
            return null;

        // The read size must equal the element's size. Example: a 4-byte read through int* gives
        // Int32, but an 8-byte read through the same pointer gives null.
        if (X64CallingConventionResolver.GetValueTypeSize(elementType) != memory.ValueSize)
            return null;

        return elementType;
    }

    private static bool IsArrayLengthMemory(MemoryOperand memory, MethodAnalysisContext context)
    {
        // The addend must be the length-field offset that Il2CppArrayUtils reports for this
        // binary. The uint cast turns a negative addend into a large value.
        return memory is { Index: null, Scale: 0, Base: LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } }
               && Il2CppArrayUtils.IsIl2cppLengthAccessor((uint)memory.Addend, context.AppContext.Binary);
    }

    private static bool IsNullConstant(object operand)
    {
        // Any zero-valued integral constant counts, including 0u and false.
        return TryGetIntegralConstant(operand, out var constant) && constant == 0;
    }

    private static bool TryGetIntegralConstant(object? operand, out long value)
    {
        // Widens every integer and bool literal to long. char, floating-point values and ulong
        // values above long.MaxValue are rejected with value 0.
        switch (operand)
        {
            case sbyte sbyteValue:
                value = sbyteValue;
                return true;
            case byte byteValue:
                value = byteValue;
                return true;
            case short shortValue:
                value = shortValue;
                return true;
            case ushort ushortValue:
                value = ushortValue;
                return true;
            case int intValue:
                value = intValue;
                return true;
            case uint uintValue:
                value = uintValue;
                return true;
            case long longValue:
                value = longValue;
                return true;
            case ulong ulongValue when ulongValue <= long.MaxValue:
                value = (long)ulongValue;
                return true;
            case bool boolValue:
                value = boolValue ? 1 : 0;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static bool IsInt32StackType(TypeAnalysisContext type)
    {
        // The element-type range from Boolean to U4 covers bool, char and every 8-, 16- and 32-bit
        // integer. An enum whose underlying type could not be resolved still counts as int32.
        return StackWidthType(type).Type is >= Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN and <= Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_ENUM;
    }

    private static bool IsInt64StackType(TypeAnalysisContext type)
    {
        return StackWidthType(type).Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8;
    }

    private static TypeAnalysisContext StackWidthType(TypeAnalysisContext type)
    {
        if (type.Type != Il2CppTypeEnum.IL2CPP_TYPE_ENUM)
            return type;

        // EnumUnderlyingType may be null or throw; in either case the enum itself is returned, and
        // the int32 check then accepts it.
        try
        {
            return type.EnumUnderlyingType ?? type;
        }
        catch
        {
            return type;
        }
    }

    private static bool IsSingleStackType(TypeAnalysisContext type)
    {
        return type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4;
    }

    private static bool IsDoubleStackType(TypeAnalysisContext type)
    {
        return type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8;
    }

    private static bool IsIntegerStackType(TypeAnalysisContext type)
    {
        return IsInt32StackType(type) || IsInt64StackType(type);
    }

    private static bool IsFloatingPointStackType(TypeAnalysisContext type)
    {
        return IsSingleStackType(type) || IsDoubleStackType(type);
    }

    private static void LoadInProvenDomain(object operand, TypeAnalysisContext domain, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // mark records where this load starts, so EmittedStackType can inspect only the
        // instructions this call adds.
        var instructions = method.CilMethodBody!.Instructions;
        var mark = instructions.Count;
        LoadOperandForType(operand, domain, context, method, locals, false);

        // Locals are left exactly as LoadOperandForType emitted them, with no extra kind
        // conversion.
        if (operand is LocalVariable)
            return;

        // Metadata type is preferred. If none exists, the type is inferred from the last opcode
        // just emitted. If neither is known, no conversion is added.
        var operandType = GetOperandType(operand) ?? EmittedStackType(instructions, mark, context);

        if (operandType is not null)
            EmitNumericKindConversion(operandType, domain, instructions);
    }

    /// <summary>The stack type pushed by the last instruction emitted after <paramref name="mark"/>, or null if nothing was emitted or the instruction isn't recognised.</summary>
    private static TypeAnalysisContext? EmittedStackType(CilInstructionCollection instructions, int mark, MethodAnalysisContext context)
    {
        if (instructions.Count <= mark) return null;
        var binary = context.AppContext.SystemTypes;
        // Only the listed opcodes are recognised. The byte, short and unsigned element loads all
        // map to Int32, matching their 32-bit stack slot.
        return instructions[^1].OpCode.Code switch
        {
            CilCode.Ldc_I4_S or CilCode.Ldc_I4 or CilCode.Conv_I4 or CilCode.Ldlen or CilCode.Ldelem_I1 or CilCode.Ldelem_U1 or CilCode.Ldelem_I2
                or CilCode.Ldelem_U2 or CilCode.Ldelem_I4 or CilCode.Ldelem_U4 => binary.SystemInt32Type,
            CilCode.Ldc_I8 or CilCode.Conv_I8 or CilCode.Ldelem_I8 => binary.SystemInt64Type,
            CilCode.Ldc_R4 or CilCode.Conv_R4 or CilCode.Ldelem_R4 => binary.SystemSingleType,
            CilCode.Ldc_R8 or CilCode.Conv_R8 or CilCode.Ldelem_R8 => binary.SystemDoubleType,
            _ => null,
        };
    }

    private static TypeAnalysisContext? ReadElementType(object source)
    {
        return source switch
        {
            FieldReference or FieldAnalysisContext => GetOperandType(source),
            MemoryOperand { Base: { } baseOperand } => ResolveArrayElementType(baseOperand),
            _ => null
        };
    }

    private static bool AgreesOnNumericKind(TypeAnalysisContext? operandType, TypeAnalysisContext domain)
    {
        // Any non-float type agrees with an integer domain, but an unknown type never agrees.
        return operandType != null && IsFloatingPointStackType(operandType) == IsFloatingPointStackType(domain);
    }

    private static bool IsIntegerStackOperand(object operand, TypeAnalysisContext? type)
    {
        // Untyped operands count as integers only when they are integral literals, bool included.
        if (type == null)
            return TryGetIntegralConstant(operand, out _);

        return IsIntegerStackType(type);
    }

    private static bool CanLoadInNumericDomain(object operand)
    {
        // Locals, float and double literals, constant memory operands and integral literals can
        // all be loaded directly into a numeric domain.
        return operand is LocalVariable or float or double or MemoryOperand { IsConstant: true } || TryGetIntegralConstant(operand, out _);
    }

    private static bool DisagreesOnNumericKind(TypeAnalysisContext? operandType, TypeAnalysisContext resultType)
    {
        // This is not the negation of AgreesOnNumericKind. Unknown or non-numeric types return
        // false here, so both checks are false for them.
        if (operandType == null || !(IsIntegerStackType(operandType) || IsFloatingPointStackType(operandType)))
            return false;

        return IsFloatingPointStackType(operandType) != IsFloatingPointStackType(resultType);
    }

    private static bool IsBooleanType(TypeAnalysisContext? type)
    {
        // This compares the raw type with no enum collapse, so an enum is never treated as
        // Boolean.
        return type != null && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN;
    }

    private static bool IsBooleanOperand(object operand)
    {
        return operand is bool || IsBooleanType(GetOperandType(operand));
    }
}
