using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// <c>true</c> for the primitive scalar types: <c>bool</c>, <c>char</c>, the
    /// signed and unsigned integers of every width (including native <c>int</c>/<c>uint</c>)
    /// and the two floating-point types.
    /// </summary>
    private static bool IsPrimitiveType(TypeAnalysisContext type)
        => type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
            or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
            or Il2CppTypeEnum.IL2CPP_TYPE_I1
            or Il2CppTypeEnum.IL2CPP_TYPE_U1
            or Il2CppTypeEnum.IL2CPP_TYPE_I2
            or Il2CppTypeEnum.IL2CPP_TYPE_U2
            or Il2CppTypeEnum.IL2CPP_TYPE_I4
            or Il2CppTypeEnum.IL2CPP_TYPE_U4
            or Il2CppTypeEnum.IL2CPP_TYPE_I8
            or Il2CppTypeEnum.IL2CPP_TYPE_U8
            or Il2CppTypeEnum.IL2CPP_TYPE_R4
            or Il2CppTypeEnum.IL2CPP_TYPE_R8
            or Il2CppTypeEnum.IL2CPP_TYPE_I
            or Il2CppTypeEnum.IL2CPP_TYPE_U;

    /// <summary>
    /// Records every local an operand transitively references into <paramref name="blocked"/>,
    /// looking through address, field, element and memory encodings.
    /// </summary>
    private static void BlockLocalsIn(object operand, HashSet<LocalVariable> blocked)
    {
        switch (operand)
        {
            case LocalVariable local:
                blocked.Add(local);
                break;
            case AddressOfOperand address:
                BlockLocalsIn(address.Value, blocked);
                break;
            case FieldReference { Local: { } fieldLocal }:
                blocked.Add(fieldLocal);
                break;
            case ElementReference element:
                BlockLocalsIn(element.Array, blocked);
                break;
            case MemoryOperand memory:
                if (memory.Base != null)
                    BlockLocalsIn(memory.Base, blocked);
                if (memory.Index != null)
                    BlockLocalsIn(memory.Index, blocked);
                break;
        }
    }

    /// <summary>
    /// Folds an <c>Add</c> that computes a field address from a local plus a constant
    /// offset, and whose result is only taken by address or passed to calls, into a
    /// direct <see cref="FieldReference"/> at every use. The <c>Add</c> is replaced by a nop.
    /// </summary>
    private static void FoldResidualFieldAddresses(MethodAnalysisContext context)
    {
        var instructions = context.ControlFlowGraph!.Instructions;

        var definitions = new Dictionary<LocalVariable, Instruction?>();

        foreach (var instruction in instructions)
        {
            if (instruction.Destination is LocalVariable defined)
                definitions[defined] = definitions.ContainsKey(defined)
                    ? null
                    : instruction;
        }

        var uses = new Dictionary<LocalVariable, List<(Instruction Instruction, int OperandIndex)>>();
        var blocked = new HashSet<LocalVariable>();

        foreach (var instruction in instructions)
        {
            var destinationIndex = instruction.Destination == null ? -1 : DestinationOperandIndex(instruction);

            for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
            {
                if (operandIndex == destinationIndex)
                    continue;

                var operand = instruction.Operands[operandIndex];

                var consumed = operand switch
                {
                    AddressOfOperand { Value: LocalVariable variable } => variable,
                    LocalVariable variable when instruction.IsCall => variable,
                    _ => null
                };

                if (consumed != null)
                {
                    if (!uses.TryGetValue(consumed, out var operandUses))
                        uses[consumed] = operandUses = [];

                    operandUses.Add((instruction, operandIndex));
                }
                else
                    BlockLocalsIn(instruction.Operands[operandIndex], blocked);
            }
        }

        foreach (var (wrapper, consumers) in uses)
        {
            if (blocked.Contains(wrapper) || wrapper.Type == null)
                continue;

            if (!definitions.TryGetValue(wrapper, out var definition)
                || definition == null
                || definition.OpCode != OpCode.Add
                || definition.Operands is not { Count: 3 }
                || !TryGetIntegralConstant(definition.Operands[2], out var offset)
                || offset <= 0
                || !TryGetFieldAddressBase(definition.Operands[1], out var owner, out var ownerOffset)
                || definitions.ContainsKey(owner))
                continue;

            var owningType = UnwrapPointer(owner.Type!);
            var target = MetadataResolver.FindFieldAtOffset(owningType, ownerOffset + offset, false);
            var nested = target == null || !SameType(target.FieldType, UnwrapPointer(wrapper.Type))
                ? NestedFieldPath(owningType, ownerOffset + offset, wrapper.Type, context)
                : [];

            if (nested.Count == 0 && (target == null
                || target.IsStatic
                || !IsFieldVisibleFrom(target, context)
                || (!SameType(target.FieldType, wrapper.Type)
                    && !SameType(wrapper.Type, UnwrapPointer(owner.Type!)))))
                continue;

            foreach (var (consumer, operandIndex) in consumers)
            {
                var fieldReference = nested.Count == 0 ? new FieldReference(target!, owner, (int)(ownerOffset + offset)) : null;
                foreach (var link in nested)
                    fieldReference = new FieldReference(link, owner, (int)(ownerOffset + offset), fieldReference);

                consumer.Operands[operandIndex] = consumer.Operands[operandIndex] is AddressOfOperand
                                                  || (nested.Count != 0 && wrapper.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
                    ? new AddressOfOperand(fieldReference!)
                    : fieldReference!;
            }

            definition.OpCode = OpCode.Nop;
            definition.Operands = [];
        }
    }

    /// <summary>
    /// For each <c>Move</c> whose source and destination types differ, replaces a field
    /// reference on the source side (or, failing that, on the destination side) with a
    /// reference to the first field of the embedded struct, when that field has the
    /// other side's type.
    /// </summary>
    private static void DescendCopiesToTheirFirstField(MethodAnalysisContext context)
    {
        foreach (var instruction in context.ControlFlowGraph!.Instructions)
        {
            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2)
                continue;

            var destType = GetOperandType(instruction.Operands[0]);
            var sourceType = GetOperandType(instruction.Operands[1]);

            if (destType == null || sourceType == null || SameType(destType, sourceType))
                continue;

            if (instruction.Operands[1] is FieldReference sourceField
                && TryDescendToFirstField(sourceField, destType, context) is { } descended)
            {
                instruction.Operands[1] = descended;
                continue;
            }

            if (instruction.Operands[0] is FieldReference destField
                && TryDescendToFirstField(destField, sourceType, context) is { } descendedDest)
            {
                instruction.Operands[0] = descendedDest;
            }
        }
    }

    /// <summary>
    /// A reference to the field at offset zero of the struct <paramref name="outer"/> denotes,
    /// carrying the outer access width. Null when the embedded type is not a non-enum,
    /// non-primitive value type, or its first field is static, read-only, not visible
    /// or not of the expected type.
    /// </summary>
    private static FieldReference? TryDescendToFirstField(FieldReference outer, TypeAnalysisContext expected, MethodAnalysisContext context)
    {
        var embedded = outer.Field.FieldType;

        if (!embedded.IsValueType || embedded.IsEnumType || IsPrimitiveType(embedded))
            return null;

        var inner = MetadataResolver.FindFieldAtOffset(embedded, 0, false);

        if (inner == null
            || inner.IsStatic
            || (inner.Attributes & FieldAttributes.InitOnly) != 0
            || !IsFieldVisibleFrom(inner, context)
            || !SameType(inner.FieldType, expected))
            return null;

        return new FieldReference(inner, null, outer.Offset, outer) { NativeWidth = outer.Access?.Item2 ?? 0 };
    }

    /// <summary>
    /// Whether <paramref name="field"/> is accessible from the declaring type
    /// of <paramref name="context"/>: always from its own type, and otherwise by
    /// its public, family and assembly visibility.
    /// </summary>
    internal static bool IsFieldVisibleFrom(FieldAnalysisContext field, MethodAnalysisContext context)
    {
        if (context.DeclaringType is not { } container)
            return false;

        if (field.DeclaringType == container)
            return true;

        return field.Visibility switch
        {
            FieldAttributes.Public => true,
            FieldAttributes.Family => AccessibilityExtensions.IsAssignableTo(container, field.DeclaringType),
            FieldAttributes.FamORAssem => field.DeclaringType.DeclaringAssembly == container.DeclaringAssembly
                || AccessibilityExtensions.IsAssignableTo(container, field.DeclaringType),
            FieldAttributes.Assembly => field.DeclaringType.DeclaringAssembly == container.DeclaringAssembly,
            FieldAttributes.FamANDAssem => field.DeclaringType.DeclaringAssembly == container.DeclaringAssembly
                && AccessibilityExtensions.IsAssignableTo(container, field.DeclaringType),
            _ => false
        };
    }

    /// <summary>
    /// Emits an integer constant stored into a whole struct local as a <c>stfld</c> into
    /// the struct's leading integer field, provided the constant fits that field and no
    /// other field starts within the first pointer-sized word.
    /// </summary>
    internal static bool TryStoreConstantIntoLeadingMember(Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (instruction.Operands[0] is not LocalVariable { Type: { } whole } destination
            || !IsWholeStructure(whole)
            || !TryGetIntegralConstant(instruction.Operands[1], out var constant)
            || !CanLoadLocalOrParameter(destination, method, locals))
            return false;

        var field = MetadataResolver.FindFieldAtOffset(whole, 0, false);

        if (field == null
            || field.IsStatic
            || (field.Attributes & FieldAttributes.InitOnly) != 0
            || !IsIntegerStackType(field.FieldType)
            || !IsFieldVisibleFrom(field, context))
            return false;

        var pointerSize = context.AppContext.Binary.PointerSizeBytes;
        var slot = MetadataResolver.EstimateInstanceFieldSize(StackWidthType(field.FieldType), pointerSize);

        if (slot < 1 || slot > pointerSize || !FitsInBytes(constant, slot))
            return false;

        for (var offset = 1L; offset < pointerSize; offset++)
        {
            if (MetadataResolver.FindFieldAtOffset(whole, offset, false) != null)
                return false;
        }

        LoadLocalOrParameterAddress(destination, method, locals);
        LoadOperandForType(instruction.Operands[1], field.FieldType, context, method, locals, false);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Stfld, field.ToFieldDescriptor(method.DeclaringModule!));

        return true;
    }

    /// <summary>Whether <paramref name="value"/> fits losslessly in <paramref name="size"/> bytes, sign-extending or zero-extending as the width requires.</summary>
    private static bool FitsInBytes(long value, long size)
    {
        if (size >= 8)
            return true;

        var shift = (int)(64 - (size * 8));

        return value == (value & ((1L << (int)(size * 8)) - 1)) || value == ((value << shift) >> shift);
    }

    /// <summary>
    /// Whether <paramref name="operand"/> denotes an address inside a single local's own
    /// representation — a local variable or a top-level field reference off one — identifying
    /// the owning local and the byte offset of the addressed position within it.
    /// </summary>
    private static bool TryGetFieldAddressBase(object operand, [NotNullWhen(true)] out LocalVariable? owner, out long baseOffset)
    {
        switch (operand)
        {
            case FieldReference { Parent: null, Local: { Type: not null } local } fieldReference:
                owner = local;
                baseOffset = fieldReference.Offset;
                return true;
            case LocalVariable { Type: not null } local:
                owner = local;
                baseOffset = 0;
                return true;
            default:
                owner = null;
                baseOffset = 0;
                return false;
        }
    }

    /// <summary>The element type of a wrapped type; any other type is returned unchanged.</summary>
    private static TypeAnalysisContext UnwrapPointer(TypeAnalysisContext type)
        => type is WrappedTypeAnalysisContext wrapped ? wrapped.ElementType : type;

    /// <summary>The zero-based position of an instruction's destination operand:
    /// position 1 for calls and indirect calls, position 0 otherwise.</summary>
    private static int DestinationOperandIndex(Instruction instruction)
        => instruction.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0;

    /// <summary>
    /// For a call whose return local is also passed as one of its arguments and whose
    /// type differs from the callee's return type, gives the result a new local typed
    /// as the callee's return type and redirects later uses up to the next redefinition
    /// of the original local.
    /// </summary>
    private static void SplitConflictingCallReturnLocals(MethodAnalysisContext context)
    {
        var instructions = context.ControlFlowGraph!.Instructions;

        for (var index = 0; index < instructions.Count; index++)
        {
            var instruction = instructions[index];

            if (instruction.OpCode != OpCode.Call
                || instruction.Operands.Count < 3
                || instruction.Operands[0] is not MethodAnalysisContext calledMethod
                || instruction.Operands[1] is not LocalVariable { Type: { } } returnLocal
                || !instruction.Operands.Skip(2).Any(operand => ReferencesLocal(operand, returnLocal)))
                continue;

            var calledReturnType = GetCallReturnType(calledMethod);

            if (calledReturnType == null || SameType(returnLocal.Type, calledReturnType))
                continue;

            var splitLocal = new LocalVariable($"{returnLocal.Name}_ret{instruction.Index}", returnLocal.Register, calledReturnType)
            {
                IsReturn = returnLocal.IsReturn,
                IsMethodInfo = returnLocal.IsMethodInfo
            };
            instruction.Operands[1] = splitLocal;

            for (var consumerIndex = index + 1; consumerIndex < instructions.Count; consumerIndex++)
            {
                var consumer = instructions[consumerIndex];

                var redefines = consumer.Destination == returnLocal;
                var destinationIndex = redefines ? DestinationOperandIndex(consumer) : -1;

                for (var operandIndex = 0; operandIndex < consumer.Operands.Count; operandIndex++)
                {
                    if (operandIndex == destinationIndex)
                        continue;

                    consumer.Operands[operandIndex] = ReplaceLocal(consumer.Operands[operandIndex], returnLocal, splitLocal);
                }

                if (redefines)
                    break;
            }
        }
    }

    /// <summary>Whether an ISIL operand references <paramref name="local"/>, looking through memory, field and element encodings.</summary>
    private static bool ReferencesLocal(object? operand, LocalVariable local)
        => operand switch
        {
            LocalVariable value => value == local,
            AddressOfOperand address => ReferencesLocal(address.Value, local),
            MemoryOperand memory => ReferencesLocal(memory.Base, local) || ReferencesLocal(memory.Index, local),
            FieldReference value => value.Local == local,
            ElementReference value => ReferencesLocal(value.Array, local),
            _ => false
        };

    /// <summary>The operand with references to <paramref name="oldLocal"/> rewritten as references to <paramref name="newLocal"/>.</summary>
    private static object ReplaceLocal(object operand, LocalVariable oldLocal, LocalVariable newLocal)
        => operand switch
        {
            LocalVariable value when value == oldLocal => newLocal,
            AddressOfOperand address when ReferencesLocal(address.Value, oldLocal) => new AddressOfOperand(ReplaceLocal(address.Value, oldLocal, newLocal)),
            MemoryOperand memory => new MemoryOperand(
                memory.Base == null ? null : ReplaceLocal(memory.Base, oldLocal, newLocal),
                memory.Index == null ? null : ReplaceLocal(memory.Index, oldLocal, newLocal),
                memory.Addend, memory.Scale, memory.ValueSize),
            FieldReference value when value.Local == oldLocal => CloneFieldReference(value, newLocal),
            ElementReference value when ReferencesLocal(value.Array, oldLocal) => new ElementReference(ReplaceLocal(value.Array, oldLocal, newLocal), value.ElementType, value.Index),
            _ => operand
        };

    /// <summary>A copy of <paramref name="field"/> whose owning local is <paramref name="local"/>.</summary>
    private static FieldReference CloneFieldReference(FieldReference field, LocalVariable local)
    {
        var parent = field.Parent == null ? null : CloneFieldReference(field.Parent, local);

        return new FieldReference(field.Field, local, field.Offset, parent);
    }

    /// <summary>
    /// Infers integer types for untyped or object-typed locals defined by arithmetic,
    /// bitwise, shift, negation and phi instructions, repeating until nothing changes.
    /// </summary>
    private static void RefineIntegerExpressionLocalTypes(MethodAnalysisContext context)
    {
        var changed = true;

        while (changed)
        {
            changed = false;

            foreach (var instruction in context.ControlFlowGraph!.Instructions)
            {
                if (instruction.Destination is not LocalVariable destination)
                    continue;

                switch (instruction.OpCode)
                {
                    case OpCode.Phi or OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.Modulo or OpCode.And or OpCode.Or or OpCode.Xor when instruction.Operands.Count >= 3:
                        changed |= RefineSymmetricIntegerExpression(instruction, destination, context);
                        break;
                    case OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight when instruction.Operands.Count >= 3:
                        changed |= RefineWidthPreservingIntegerExpression(destination, instruction.Operands[1], context);
                        break;
                    case OpCode.Not or OpCode.Negate when instruction.Operands.Count >= 2:
                        changed |= RefineWidthPreservingIntegerExpression(destination, instruction.Operands[1], context);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// When any source operand is an integer, applies the common integer width of the
    /// operands and destination to the destination and to every local source operand.
    /// </summary>
    private static bool RefineSymmetricIntegerExpression(Instruction instruction, LocalVariable destination, MethodAnalysisContext context)
    {
        var operands = instruction.Operands.Skip(1).ToList();

        if (!operands.Any(operand => IsIntegerExpressionOperand(operand, context)))
            return false;

        var inferred = IntegerExpressionWidth(operands.Append(destination), context);
        var changed = SetIntegerLocalType(destination, inferred);

        foreach (var operand in operands)
        {
            if (operand is LocalVariable local)
                changed |= SetIntegerLocalType(local, inferred);
        }

        return changed;
    }

    /// <summary>
    /// Gives the destination of a width-preserving operation the integer width of its source.
    /// </summary>
    private static bool RefineWidthPreservingIntegerExpression(LocalVariable destination, object value, MethodAnalysisContext context)
    {
        if (!IsIntegerExpressionOperand(value, context))
            return false;

        return SetIntegerLocalType(destination, IntegerExpressionWidth(new[] { value }, context));
    }

    /// <summary>
    /// Returns Int64 when an operand is a local of a 64-bit stack type, and Int32 otherwise.
    /// </summary>
    private static TypeAnalysisContext IntegerExpressionWidth(IEnumerable<object> operands, MethodAnalysisContext context)
    {
        var systemTypes = context.AppContext.SystemTypes;

        foreach (var operand in operands)
        {
            if (operand is LocalVariable { Type: { } type } && IsInt64StackType(type))
                return systemTypes.SystemInt64Type;
        }

        return systemTypes.SystemInt32Type;
    }

    /// <summary>Applies an integer type when the local has no type yet or is still typed as <c>System.Object</c>.</summary>
    private static bool SetIntegerLocalType(LocalVariable local, TypeAnalysisContext inferred)
    {
        if (local.Type is { } current && !IsSystemObject(current))
            return false;

        return SetLocalType(local, inferred);
    }

    /// <summary>Assigns an inferred type to a local, reporting whether anything changed.</summary>
    private static bool SetLocalType(LocalVariable local, TypeAnalysisContext type)
    {
        if (ReferenceEquals(local.Type, type))
            return false;

        local.Type = type;

        return true;
    }

    /// <summary>Whether an operand is a local of a 32- or 64-bit integer stack type, or an array length read.</summary>
    private static bool IsIntegerExpressionOperand(object operand, MethodAnalysisContext context)
    {
        if (operand is LocalVariable { Type: { } type })
            return IsInt32StackType(type) || IsInt64StackType(type);

        return operand is MemoryOperand memory && IsArrayLengthMemory(memory, context);
    }

    /// <summary>
    /// The type a called method's result has: the declaring type for constructors and
    /// static constructors, otherwise the return type, instantiated with the arguments
    /// of a generic instance declaring type when it still contains generic parameters.
    /// </summary>
    private static TypeAnalysisContext? GetCallReturnType(MethodAnalysisContext calledMethod)
    {
        if (calledMethod.Name is ".ctor" or ".cctor")
            return calledMethod.DeclaringType;

        var returnType = calledMethod.ReturnType;

        if (calledMethod is not ConcreteGenericMethodAnalysisContext
            && GenericInstantiation.HasAnyGenericParameters(returnType)
            && calledMethod.DeclaringType is GenericInstanceTypeAnalysisContext declaring)
            return GenericInstantiation.Instantiate(returnType, declaring.GenericArguments, calledMethod.GenericParameters);

        return returnType;
    }
}
