/*
 * Helpers for turning IL2CPP analysis into CIL: pairing state-machine fields with method
 * parameters, resolving branch targets in the ISIL control-flow graph, testing whether an operand
 * mentions certain locals, and choosing indirect load and store opcodes from a value's size and
 * type. Several enums name slot kinds and the reasons a shift or return-buffer rewrite is refused.
 * Field and stack-slot types are compared by full name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    internal sealed class LeadingReturnBufferDeclinedException(string message) : DecompilerException(message);

    /// <summary>
    /// Keys by object identity and ignores any overridden Equals or GetHashCode, so two operands
    /// with equal values stay distinct entries.
    /// </summary>
    private sealed class ReferenceIdentity : IEqualityComparer<object>
    {
        public static readonly ReferenceIdentity Instance = new();

        bool IEqualityComparer<object>.Equals(object? left, object? right) => ReferenceEquals(left, right);

        int IEqualityComparer<object>.GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
    }

    /// <summary>
    /// The implicit conversion lets a bare SlotKind stand wherever a Slot is expected, with
    /// StructType left null.
    /// </summary>
    private readonly record struct Slot(SlotKind Kind, TypeSignature? StructType = null)
    {
        public static implicit operator Slot(SlotKind kind) => new(kind);
    }

    private enum SlotKind
    {
        Unchanged,
        Reference,
        Int64,
        Single,
        Double,
        StructDefault,
    }

    internal enum LeadingReturnBufferStorage
    {
        Compatible,
        Mismatched,
        Declined,
    }

    internal static IEnumerable<(ParameterAnalysisContext parameter, FieldAnalysisContext field, int index)> MatchStateMachineParametersToFields(
        TypeAnalysisContext? stateMachineType,
        MethodAnalysisContext context)
    {
        // Records fields already claimed, so two parameters with the same name and type never bind
        // to the same field.
        HashSet<FieldAnalysisContext> used = [];

        for (int i = 0; i < context.Parameters.Count; i++)
        {
            ParameterAnalysisContext parameter = context.Parameters[i];
            // A match needs an ordinal name match and SameType; a parameter with no match is
            // skipped, and the yielded index is its position in context.Parameters.
            FieldAnalysisContext? field = GetInstanceFields(stateMachineType)
                .FirstOrDefault(f =>
                    !used.Contains(f)
                    && string.Equals(f.Name, parameter.ParameterName, StringComparison.Ordinal)
                    && SameType(f.FieldType, parameter.ParameterType));

            if (field == null)
                continue;

            used.Add(field);
            yield return (parameter, field, i);
        }
    }

    /// <summary>
    /// Only the first operand counts: a Block is returned as is, an Instruction is mapped to the
    /// block holding it, and anything else gives null.
    /// </summary>
    private static Block? GetTerminatorTarget(ISILControlFlowGraph graph, Instruction terminator) =>
        terminator.Operands.Count == 0 ? null : terminator.Operands[0] switch
        {
            Block block => block,
            Instruction target => graph.FindBlockByInstruction(target),
            _ => null,
        };

    /// <summary>
    /// Generic parameters are decided by GenericContextMethodRecovery; any other type needs to be
    /// non-null, not a value type and not a WrappedTypeAnalysisContext.
    /// </summary>
    private static bool IsReferenceReturnForMethod(
        TypeAnalysisContext? type,
        MethodAnalysisContext context) =>
        type switch
        {
            GenericParameterTypeAnalysisContext generic => GenericContextMethodRecovery.IsCallerReferenceReturn(generic, context),
            var value => value is not null &&
                !value.IsValueType &&
                value is not WrappedTypeAnalysisContext,
        };

    /// <summary>
    /// Recurses through memory bases and element arrays down to address-of operands, which are
    /// checked against each identity with MentionsLocal; any other value gives false.
    /// </summary>
    internal static bool MentionsAnyLocal(object? value, LocalVariable[] identities) =>
        value is AddressOfOperand addressOf && identities.Any(identity => MentionsLocal(addressOf.Value, identity)) ||
        value is MemoryOperand memory && (memory.Base is not null && MentionsAnyLocal(memory.Base, identities)) ||
        value is ElementReference reference && MentionsAnyLocal(reference.Array, identities);

    internal enum WideShiftCountRefusal
    {
        None,
        NotAShift,
        UnsupportedValueType,
        CountNotInt64,
        ValueSlotTypeMismatch,
        CountSlotTypeMismatch,
    }

    internal enum ConstantShiftRefusal
    {
        None,
        NativeShape,
        ConstantValue,
        DestinationType,
        DestinationSlot,
        CountType,
        CountSlot,
    }

    /// <summary>
    /// Float loads need the exact width, so an 8-byte R8 gives Ldind_R8 but a 4-byte R8 gives null;
    /// managed references must be pointer-sized.
    /// </summary>
    private static CilOpCode? GetLdindOpCode(TypeAnalysisContext? type, int valueSize, int pointerSize)
    {
        if (type is null)
            return null;

        if (valueSize == 4 && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4)
            return CilOpCodes.Ldind_R4;

        if (valueSize == 8 && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8)
            return CilOpCodes.Ldind_R8;

        if (valueSize == pointerSize && IsManagedReference(type))
            return CilOpCodes.Ldind_Ref;

        return null;
    }

    /// <summary>
    /// Maps widths of 1, 2, 4 and 8 bytes to the signed loads; any other width gives null.
    /// </summary>
    private static CilOpCode? GetIntegerLdindOpCode(int valueSize) => valueSize switch
    {
        1 => CilOpCodes.Ldind_I1,
        2 => CilOpCodes.Ldind_I2,
        4 => CilOpCodes.Ldind_I4,
        8 => CilOpCodes.Ldind_I8,
        _ => null,
    };

    /// <summary>
    /// Applies the same size and type rules as GetLdindOpCode, but for stores.
    /// </summary>
    private static CilOpCode? GetStindOpCode(TypeAnalysisContext? type, int valueSize, int pointerSize)
    {
        if (type is null)
            return null;

        if (valueSize == 4 && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4)
            return CilOpCodes.Stind_R4;

        if (valueSize == 8 && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8)
            return CilOpCodes.Stind_R8;

        if (valueSize == pointerSize && IsManagedReference(type))
            return CilOpCodes.Stind_Ref;

        return null;
    }

    /// <summary>
    /// Integer stores by width only; sizes other than 1, 2, 4 or 8 give null.
    /// </summary>
    private static CilOpCode? GetIntegerStindOpCode(int valueSize) => valueSize switch
    {
        1 => CilOpCodes.Stind_I1,
        2 => CilOpCodes.Stind_I2,
        4 => CilOpCodes.Stind_I4,
        8 => CilOpCodes.Stind_I8,
        _ => null,
    };

    internal static bool SameMemberReference(IFieldDescriptor field, ITypeDefOrRef? slot)
    {
        // Only a writable FieldDefinition qualifies: a field reference or an init-only field gives
        // false even when the type matches.
        return field is FieldDefinition { IsInitOnly: false } &&
            SameStackSlot(field.Signature?.FieldType, slot);
    }

    internal static bool SameStackSlot(TypeSignature? destination, ITypeDefOrRef? slot)
    {
        // Null on either side gives false; otherwise the two are compared as full-name strings.
        return destination is not null &&
            slot is not null &&
            destination.FullName == slot.FullName;
    }
}
