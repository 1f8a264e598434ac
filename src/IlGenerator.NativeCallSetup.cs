/*
 * Helpers consulted while ISIL instructions are turned into CIL. They rewrite an ordering
 * comparison between an array-typed local and a null constant, when a read of that array's length
 * sits just before it, into a comparison of the length with 0, or fold it to a constant. They also
 * load floating-point and 32-bit constants at the width a slot expects, and detect address
 * arithmetic or moves whose result only feeds native or indirect calls, recording such locals in
 * _erasedCallArguments. Unreadable generic-parameter values get a default that is counted in
 * _fabricatedValuesInMethod and FabricationCensus. Several helpers scan context.ControlFlowGraph's
 * flat instruction list, which must already be built, and the width helpers report to
 * WidthExtensionProbe.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Pushes the two compared values when one side is an array-typed local, the other a null
    /// constant, and a recent instruction read that array's length: the length memory stands in for
    /// the array and ldc.i4.0 for the null, in the original left-to-right order. Returns false with
    /// nothing emitted otherwise, so the caller must load the operands itself.
    /// </summary>
    private static bool TryLoadArrayLengthComparisonOperands(
        Instruction instruction,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // Only ordering comparisons qualify; equality tests keep ordinary operand loading.
        if (instruction.OpCode is not (OpCode.CheckGreater or OpCode.CheckLess or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual))
            return false;

        // Operands[0] is the destination (the folding variant below stores into it), so the
        // compared values are at 1 and 2.
        var leftOperand = instruction.Operands[1];
        var rightOperand = instruction.Operands[2];

        if (leftOperand is LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } leftArray
            && IsNullConstant(rightOperand)
            && TryFindRecentArrayLengthMemory(instruction, leftArray, context, out var leftLengthMemory))
        {
            LoadOperand(leftLengthMemory, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4_0);
            return true;
        }

        if (rightOperand is LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } rightArray
            && IsNullConstant(leftOperand)
            && TryFindRecentArrayLengthMemory(instruction, rightArray, context, out var rightLengthMemory))
        {
            // Zero is pushed first here because the array sat on the right, so the comparison's
            // direction is kept.
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4_0);
            LoadOperand(rightLengthMemory, context, method, locals);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks back over the last few non-nop instructions before the given one for a memory operand
    /// that reads the length of the given array.
    /// </summary>
    private static bool TryFindRecentArrayLengthMemory(
        Instruction instruction,
        LocalVariable arrayLocal,
        MethodAnalysisContext context,
        out MemoryOperand lengthMemory)
    {
        // IndexOf returns -1 for an instruction absent from the list, which makes the loop below
        // run zero times and the search fail.
        var instructions = context.ControlFlowGraph!.Instructions;
        var instructionIndex = instructions.IndexOf(instruction);
        var inspected = 0;

        // The window is four non-Nop instructions; Nops are skipped without being counted, so the
        // scan may cross more list entries than that.
        for (var i = instructionIndex - 1; i >= 0 && inspected < 4; i--)
        {
            var previousInstruction = instructions[i];

            if (previousInstruction.OpCode == OpCode.Nop)
                continue;

            inspected++;

            // Operand 0 is skipped as the destination, so only values the earlier instruction
            // reads are searched.
            foreach (var operand in previousInstruction.Operands.Skip(1))
            {
                if (TryGetArrayLengthMemory(operand, arrayLocal, context, out lengthMemory))
                    return true;
            }
        }

        // The out value is a default placeholder on failure; callers must check the return value
        // before using it.
        lengthMemory = default;
        return false;
    }

    /// <summary>
    /// Searches one operand for a memory read of the array's length: a memory operand based
    /// directly on the array local that IsArrayLengthMemory accepts, or, recursively, such a read
    /// nested in a memory operand's Base or Index. Non-memory operands, including the bare local,
    /// never match.
    /// </summary>
    private static bool TryGetArrayLengthMemory(object? operand, LocalVariable arrayLocal, MethodAnalysisContext context, out MemoryOperand lengthMemory)
    {
        if (operand is MemoryOperand memoryOperand)
        {
            if (memoryOperand.Base == arrayLocal && IsArrayLengthMemory(memoryOperand, context))
            {
                lengthMemory = memoryOperand;
                return true;
            }

            if (TryGetArrayLengthMemory(memoryOperand.Base, arrayLocal, context, out lengthMemory)
                || TryGetArrayLengthMemory(memoryOperand.Index, arrayLocal, context, out lengthMemory))
            {
                return true;
            }
        }

        lengthMemory = default;
        return false;
    }

    /// <summary>
    /// Stores the fixed result of comparing an array's length against zero, since a length is never negative.
    /// </summary>
    private static bool TryStoreArrayLengthNonNegativeComparison(
        Instruction instruction,
        MethodAnalysisContext context,
        MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // Folds the comparison to a constant when its result follows from a length never being
        // negative; it uses the same array and null-constant matching as the operand loader above
        // but emits no operand loads.
        if (instruction.OpCode is not (OpCode.CheckGreater or OpCode.CheckLess or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual))
            return false;

        var leftOperand = instruction.Operands[1];
        var rightOperand = instruction.Operands[2];
        bool? nonNegative = default;

        if (leftOperand is LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } leftArray
            && IsNullConstant(rightOperand)
            && TryFindRecentArrayLengthMemory(instruction, leftArray, context, out _))
        {
            // Array on the left: length < 0 is always false and length >= 0 always true; length >
            // 0 and length <= 0 depend on the value, so they stay null and the method returns
            // false.
            nonNegative = instruction.OpCode switch
            {
                OpCode.CheckLess => false,
                OpCode.CheckGreaterOrEqual => true,
                _ => null
            };
        }
        else if (rightOperand is LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } rightArray
            && IsNullConstant(leftOperand)
            && TryFindRecentArrayLengthMemory(instruction, rightArray, context, out _))
        {
            // Array on the right the cases mirror: 0 > length is always false, 0 <= length always
            // true, and the other two are left unfolded.
            nonNegative = instruction.OpCode switch
            {
                OpCode.CheckGreater => false,
                OpCode.CheckLessOrEqual => true,
                _ => null
            };
        }

        if (nonNegative == null)
            return false;

        // Only the constant is stored to the destination; neither compared operand is loaded.
        method.CilMethodBody!.Instructions.Add(nonNegative.Value ? CilOpCodes.Ldc_I4_1 : CilOpCodes.Ldc_I4_0);
        StoreToOperand(instruction.Operands[0], context, method, locals);
        return true;
    }

    /// <summary>
    /// Loads an operand as a float or double constant at the width the expected type's stack slot
    /// needs. Float and double literals are converted across widths, and a double narrowed to float
    /// loses precision. Constant memory is delegated, and other integral constants go through
    /// ReinterpretInt32AsSingle or ReinterpretInt64AsDouble. Returns false when nothing fits.
    /// </summary>
    private static bool TryLoadFloatingConstantForType(
        object? operand,
        TypeAnalysisContext? expectedType,
        MethodAnalysisContext context,
        CilInstructionCollection instructions)
    {
        // Without an expected type no width can be chosen, so the caller keeps its own loading
        // path.
        if (expectedType == null)
            return false;

        if (IsSingleStackType(expectedType))
        {
            switch (operand)
            {
                case float singleValue:
                    instructions.Add(CilOpCodes.Ldc_R4, singleValue);
                    return true;
                case double doubleValue:
                    instructions.Add(CilOpCodes.Ldc_R4, (float)doubleValue);
                    return true;
            }
        }

        if (IsDoubleStackType(expectedType))
        {
            switch (operand)
            {
                case double doubleValue:
                    instructions.Add(CilOpCodes.Ldc_R8, doubleValue);
                    return true;
                case float singleValue:
                    instructions.Add(CilOpCodes.Ldc_R8, (double)singleValue);
                    return true;
            }
        }

        // Constant memory operands are handed to TryLoadConstantMemory, whose answer is returned
        // as is.
        if (operand is MemoryOperand { IsConstant: true } memory)
            return TryLoadConstantMemory(memory, context, instructions, expectedType);

        if (!TryGetIntegralConstant(operand, out var integralValue))
            return false;

        if (IsSingleStackType(expectedType))
        {
            instructions.Add(CilOpCodes.Ldc_R4, ReinterpretInt32AsSingle(integralValue));
            return true;
        }

        if (IsDoubleStackType(expectedType))
        {
            instructions.Add(CilOpCodes.Ldc_R8, ReinterpretInt64AsDouble(integralValue));
            return true;
        }

        // An integral constant with a non-floating expected type is left to the caller.
        return false;
    }

    /// <summary>
    /// Detects a move from offset memory into a local that, until it is overwritten, is used only by indirect calls.
    /// </summary>
    private static bool IsUnresolvedIndirectCallSetupMove(Instruction instruction, MethodAnalysisContext context)
    {
        // Only a move into a local from a memory operand with a nonzero addend can be call setup.
        if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2 || instruction.Destination is not LocalVariable destination)
            return false;

        if (instruction.Operands[1] is not MemoryOperand { Addend: not 0 })
            return false;

        var foundIndirectCall = false;
        // Walks later instructions by Index in list order, not along branches, up to the first one
        // that rewrites the local. The result is true only when at least one IndirectCall reads it
        // and nothing else does: a move followed by an IndirectCall using the local gives true, a
        // Compare reading it first gives false.
        foreach (var later in context.ControlFlowGraph!.Instructions.Where(later => later.Index > instruction.Index))
        {
            if (later.Destination == destination)
                break;

            if (later.Operands.Any(operand => ReferencesLocal(operand, destination)))
            {
                if (later.OpCode == OpCode.IndirectCall)
                    foundIndirectCall = true;
                else
                    return false;
            }
        }

        return foundIndirectCall;
    }

    /// <summary>
    /// Finds an add or subtract on an address-of operand whose local, until rewritten, is read only
    /// by Call or IndirectCall instructions targeting a raw address; the scan works like the one
    /// above.
    /// </summary>
    private static bool IsSkippedNativeCallAddressSetup(Instruction instruction, MethodAnalysisContext context)
    {
        if (instruction.OpCode is not (OpCode.Add or OpCode.Subtract) || instruction.Operands.Count < 3 ||
            instruction.Destination is not LocalVariable destination || instruction.Operands[1] is not AddressOfOperand)
        {
            return false;
        }

        var foundIndirectCall = false;
        foreach (var later in context.ControlFlowGraph!.Instructions.Where(later => later.Index > instruction.Index))
        {
            if (later.Destination == destination)
                break;

            if (later.Operands.Any(operand => ReferencesLocal(operand, destination)))
            {
                // A ulong in operand 0 is the call target given as an address rather than a
                // resolved method.
                if (later.OpCode is OpCode.Call or OpCode.IndirectCall
                    && later.Operands[0] is ulong)
                {
                    foundIndirectCall = true;
                }
                else
                {
                    return false;
                }
            }
        }

        return foundIndirectCall;
    }

    /// <summary>
    /// Records the local of an address-offset instruction that addresses an already named field slot
    /// and whose value only feeds native calls.
    /// </summary>
    private static void NoteErasedNativeCallArgument(
        Instruction instruction,
        MethodAnalysisContext context,
        Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // Every test must pass, and the local must already be mapped, because the set holds the
        // CIL locals; _erasedCallArguments is created on first use.
        if (instruction.Destination is not LocalVariable destination ||
            !locals.TryGetValue(destination, out var local) ||
            !OffsetsAnAddress(instruction, context) ||
            !AddressesAnAlreadyNamedSlot(instruction, context) ||
            !OnlyFeedsErasedNativeCalls(instruction, context))
        {
            return;
        }

        (_erasedCallArguments ??= []).Add(local);
    }

    /// <summary>The destination is exactly the address of a named field of the operand type, by offset.</summary>
    internal static bool AddressesAnAlreadyNamedSlot(Instruction instruction, MethodAnalysisContext context)
    {
        // Needs a typed base local and a constant offset; any other operand shape is not a field
        // slot.
        if (instruction.Operands[1] is not LocalVariable baseLocal ||
            GetOperandType(baseLocal) is not { } declaringType ||
            !TryGetIntegralConstant(instruction.Operands[2], out var offset))
        {
            return false;
        }

        // Subtracting a constant addresses the negative offset: a subtract of 8 from the base
        // looks up offset -8.
        if (instruction.OpCode == OpCode.Subtract)
            offset = -offset;

        // A field seen at this offset for a generic instantiation takes precedence over the
        // declared layout lookup.
        var field = MetadataResolver.FindObservedGenericFieldAtOffset(context, declaringType, offset)
                    ?? MetadataResolver.FindFieldAtOffset(declaringType, offset, false);
        if (field == null)
            return false;

        // The slot counts as already named only if some other instruction refers to the same field
        // object on the same base local, as a field reference or as memory that
        // ResolveTypedFieldMemory resolves; reference equality is used for both.
        foreach (var later in context.ControlFlowGraph!.Instructions)
        {
            if (ReferenceEquals(later, instruction))
                continue;

            foreach (var operand in later.Operands)
            {
                var reference = operand switch
                {
                    FieldReference fieldReference => fieldReference,
                    MemoryOperand memory => ResolveTypedFieldMemory(memory, context, false),
                    _ => null
                };

                if (reference == null)
                    continue;

                if (ReferenceEquals(reference.Field, field) && ReferenceEquals(reference.Local, baseLocal))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for a constant add or subtract whose base has a known type that is neither an integer
    /// nor a floating-point stack type; an unknown base type gives false.
    /// </summary>
    internal static bool OffsetsAnAddress(Instruction instruction, MethodAnalysisContext context)
    {
        if (instruction.OpCode is not (OpCode.Add or OpCode.Subtract) || instruction.Operands.Count != 3 || !TryGetIntegralConstant(instruction.Operands[2], out _))
            return false;

        var operandDomain = GetOperandType(instruction.Operands[1]);
        return operandDomain is not null && !IsIntegerStackType(operandDomain) && !IsFloatingPointStackType(operandDomain);
    }

    /// <summary>True only when the destination is never reassigned and every use of it, directly or by address, is an operand of a native call.</summary>
    internal static bool OnlyFeedsErasedNativeCalls(Instruction instruction, MethodAnalysisContext context)
    {
        // Unlike the forward scans above, this one covers the whole list, earlier instructions
        // too, so any second write of the destination anywhere rejects it.
        if (instruction.Destination is not LocalVariable destination)
            return false;

        var feedsNativeCall = false;
        foreach (var later in context.ControlFlowGraph!.Instructions)
        {
            if (ReferenceEquals(later, instruction))
                continue;

            if (later.Destination == destination)
                return false;

            // An address-of operand is unwrapped, so taking the local's address counts as a use
            // that must also be a native call.
            if (later.Operands.Any(operand => ReferencesLocal(operand is AddressOfOperand address ? address.Value : operand, destination)))
            {
                if (later.OpCode is OpCode.Call or OpCode.IndirectCall
                    && later.Operands[0] is ulong)
                {
                    feedsNativeCall = true;
                }
                else
                {
                    return false;
                }
            }
        }

        return feedsNativeCall;
    }

    /// <summary>
    /// Reads a value through a slot whose base is typed as a generic parameter and has no index or
    /// scale. It loads the base itself when the addend is 0, the expected type is that parameter or
    /// object, and the base is a local or field reference; otherwise it loads a default and counts
    /// it. Either way it returns true once the base matches.
    /// </summary>
    private static bool TryLoadGenericParameterMemory(
        MemoryOperand memory,
        TypeAnalysisContext? expectedType,
        MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (memory.Index != null || memory.Scale != 0 || memory.Base == null ||
            GetOperandType(memory.Base) is not GenericParameterTypeAnalysisContext genericType)
        {
            return false;
        }

        // TryLoadManagedGenericOperand is last in the condition, so it emits only when the earlier
        // checks pass; when it fails it has emitted nothing and the default follows.
        if (memory.Addend != 0 ||
            (expectedType != null && !SameType(genericType, expectedType) && !IsSystemObject(expectedType)) ||
            !TryLoadManagedGenericOperand(memory.Base, method, locals))
        {
            // The position is taken before the default is emitted, so the census entry points at
            // its first instruction.
            var fabricationSitePosition = method.CilMethodBody!.Instructions.Count;
            LoadDefaultForType(expectedType ?? genericType, method);
            _fabricatedValuesInMethod++;
            FabricationCensus.Note(method, fabricationSitePosition, "generic-parameter-slot", expectedType ?? genericType, counted: true, detail: memory.Addend == 0 ? "addend0" : "addendN");
        }

        return true;
    }

    /// <summary>
    /// Loads a local or parameter directly, or a field through its owner and ldfld; any other
    /// operand emits nothing and gives false.
    /// </summary>
    private static bool TryLoadManagedGenericOperand(
        object? operand,
        MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        switch (operand)
        {
            case LocalVariable local:
                LoadLocalOrParameter(local, method, locals);
                return true;
            case FieldReference field:
                LoadFieldOwner(field, method, locals);
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldfld, field.Field.ToFieldDescriptor(method.DeclaringModule!));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Loads a default value for a read of a generic-parameter-typed value through a memory slot whose base
    /// has a known type, and counts it as a fabricated value. An element of an array of that parameter is resolved:
    /// the array element load reads it.
    /// </summary>
    private static bool TryLoadUnresolvedGenericArgumentMemory(
        MemoryOperand memory,
        TypeAnalysisContext? expectedType,
        MethodDefinition method)
    {
        // Fabricates only for a generic-parameter expected type read through a plain typed base;
        // when the base is an array of that parameter, the element load handles it instead.
        if (expectedType is not GenericParameterTypeAnalysisContext ||
            memory.Index != null || memory.Scale != 0 || memory.Base == null ||
            GetOperandType(memory.Base) == null || SameType(ResolveArrayElementType(memory.Base), expectedType))
        {
            return false;
        }

        var fabricationSitePosition = method.CilMethodBody!.Instructions.Count;
        LoadDefaultForType(expectedType, method);
        _fabricatedValuesInMethod++;
        FabricationCensus.Note(method, fabricationSitePosition, "unresolved-generic-argument", expectedType, counted: true, detail: "-");
        return true;
    }

    /// <summary>
    /// Reads a constant that fits a 32-bit stack slot, accepting unsigned 32-bit values and sign-extended 64-bit values.
    /// </summary>
    private static bool TryGetInt32StackConstant(object? operand, out int value)
    {
        switch (operand)
        {
            case sbyte signedByte:
                value = signedByte;
                return true;
            case byte unsignedByte:
                value = unsignedByte;
                return true;
            case short signedShort:
                value = signedShort;
                return true;
            case ushort unsignedShort:
                value = unsignedShort;
                return true;
            case int signedInt:
                value = signedInt;
                return true;
            case uint unsignedInt:
                // Unsigned values wrap to the same bits, so 0xFFFFFFFF becomes -1.
                value = unchecked((int)unsignedInt);
                return true;
            // Accepts longs from int.MinValue to uint.MaxValue: -5 stays -5, 4294967295 becomes
            // -1, and 4294967296 is rejected.
            case long signedLong when signedLong is >= int.MinValue and <= uint.MaxValue:
                value = unchecked((int)signedLong);
                return true;
            // Besides values up to uint.MaxValue, accepts sign-extended negative 32-bit values:
            // 0xFFFFFFFFFFFFFFFF becomes -1 and 0xFFFFFFFF80000000 becomes int.MinValue.
            case ulong unsignedLong when unsignedLong <= uint.MaxValue || unsignedLong is >= 0xFFFFFFFF80000000UL and <= ulong.MaxValue:
                value = unchecked((int)unsignedLong);
                return true;
            case bool booleanValue:
                value = booleanValue ? 1 : 0;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    /// <summary>
    /// Emits nothing: it classifies a two-operand instruction carrying a WidthExtension and reports
    /// it to WidthExtensionProbe. Widening from under 8 bytes is narrowing-to-int32. From 8 bytes,
    /// an int32 destination is lost, an int64 destination fed by an int32 source is carried,
    /// another int64 destination is collapsed-wide, and an unknown width is unjudgeable.
    /// </summary>
    private static void RecordWidthExtension(Instruction instruction, MethodAnalysisContext context)
    {
        if (instruction.WidthExtension is not (var treatment, var fromBytes, var toBytes))
            return;
        if (instruction.Operands.Count != 2)
            return;

        var operand = GetStoreDestinationType(instruction.Operands[0], context);
        var source = GetOperandType(instruction.Operands[1]);
        var treated = RecoveredWidth(operand);
        var carried = RecoveredWidth(source);
        var outcome = fromBytes < 8 ? "narrowing-to-int32" : treated == 0 || carried == 0 ? "unjudgeable" : treated switch
        {
            4 => "lost",
            8 when carried == 4 => "carried",
            8 => "collapsed-wide",
            _ => "unjudgeable",
        };
        WidthExtensionProbe.RecordEmitted(treatment, fromBytes, toBytes, outcome, operand?.Name ?? "-", source?.Name ?? "-", instruction.Operands[0].GetType().Name, instruction.Operands[1].GetType().Name, context, instruction.Address);
    }

    /// <summary>
    /// 8 for a 64-bit integer stack type, 4 for a 32-bit one, and 0 for null or anything else,
    /// which the caller treats as unjudgeable.
    /// </summary>
    private static int RecoveredWidth(TypeAnalysisContext? type)
        => type is null ? 0 : IsInt64StackType(type) ? 8 : IsInt32StackType(type) ? 4 : 0;

    /// <summary>
    /// Emits the conversion that truncates the result of a narrow integer arithmetic instruction to the
    /// declared width of its destination.
    /// </summary>
    /// <param name="operandDomain">The operands' stack type, used to leave floating-point arithmetic alone.</param>
    internal static void EmitNarrowingTruncation(Instruction instruction, TypeAnalysisContext? operandDomain, MethodAnalysisContext context, CilInstructionCollection instructions)
    {
        // Only add, subtract, multiply and shift-left with a recorded narrow machine width and
        // integer operands get a truncation.
        if (instruction.NarrowArithmeticBytes is not { } machineBytes ||
            instruction.OpCode is not (OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.ShiftLeft) ||
            HasFloatingOperands(operandDomain, instruction.Operands[1], instruction.Operands[2]))
        {
            return;
        }

        // The destination's declared type, reduced to its stack-width type, chooses the
        // conversion: a byte destination with a one-byte machine width gets conv.u1.
        var type = GetStoreDestinationType(instruction.Operands[0], context);
        var stackType = type == null ? null : StackWidthType(type);
        var truncation = NarrowingConversion(stackType, machineBytes);

        if (WidthExtensionProbe.Enabled)
        {
            // width-disagrees marks a one- or two-byte destination whose machine width is the
            // other narrow size, so no conversion is emitted.
            var outcome = type == null ? "no-destination-type"
                : truncation != null ? "truncated"
                : NarrowingConversion(stackType, 1) != null || NarrowingConversion(stackType, 2) != null ? "width-disagrees"
                : "not-narrow-type";
            WidthExtensionProbe.RecordArithmetic(instruction.OpCode.ToString(), machineBytes, outcome, type?.Name ?? "-", instruction.Operands[0].GetType().Name, context, instruction.Address);
        }

        // The conversion is appended to the collection after whatever the caller already emitted
        // for the arithmetic.
        if (truncation is { } truncate)
            instructions.Add(truncate);
    }

    /// <summary>
    /// The conversion that truncates a value to the declared width of a one- or two-byte type, or null
    /// when the type and the machine width do not call for one.
    /// </summary>
    internal static CilOpCode? NarrowingConversion(TypeAnalysisContext? type, int machineBytes) => (type?.Type) switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_U1 when machineBytes == 1 => CilOpCodes.Conv_U1,
        Il2CppTypeEnum.IL2CPP_TYPE_I1 when machineBytes == 1 => CilOpCodes.Conv_I1,

        Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_U2 when machineBytes == 2 => CilOpCodes.Conv_U2,
        Il2CppTypeEnum.IL2CPP_TYPE_I2 when machineBytes == 2 => CilOpCodes.Conv_I2,

        _ => null,
    };
}
