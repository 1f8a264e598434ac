using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// The fields from <paramref name="owningType"/> down to the field of an embedded struct that starts at
    /// <paramref name="offset"/> and is of the type <paramref name="addressType"/> addresses (a by-ref argument
    /// <c>ref this.b.y</c>, <c>lea rdx, [rcx+10h]</c>); where several start there, the outermost of that type. Empty
    /// when there is none, a field on the way is not visible from <paramref name="context"/>, or the field is the
    /// owner's own (one step). A struct taken as itself (a call's receiver) may be a field no code of the owner's can name.
    /// </summary>
    private static IReadOnlyList<FieldAnalysisContext> NestedFieldPath(TypeAnalysisContext owningType, long offset, TypeAnalysisContext? addressType,
        MethodAnalysisContext context)
    {
        if (addressType == null || !MetadataResolver.TryFindLeafFieldPath(owningType, offset, 0, context, out var found))
            return [];

        var element = UnwrapPointer(addressType);
        var path = found.ToList();
        while (path.Count is > 0 and < 16 && !SameType(path[^1].FieldType, element) && path[^1].FieldType is { IsValueType: true, IsEnumType: false } embedded
               && MetadataResolver.FindValueFieldAtExactOffset(embedded, 0) is { IsStatic: false } first)
            path.Add(first);

        // The last may be an inner struct the code reaches only as its own type (an outer struct's inlined forwarder to it,
        // such as a builder's to its inner builder, which AsyncBuilderForwarding folds back), visible or not.
        return path.Count > 1 && SameType(path[^1].FieldType, element) && path.All(field => !field.IsStatic)
               && path.SkipLast(addressType is not (ByRefTypeAnalysisContext or PointerTypeAnalysisContext) && IsWholeStructure(element) ? 1 : 0)
                   .All(field => IsFieldVisibleFrom(field, context)) ? path : [];
    }

    /// <summary>The block a block's closing branch targets, whether the branch names a block, a row or an address.</summary>
    private static Block? ResolveTargetBlock(Block block, ISILControlFlowGraph graph)
    {
        if (block.Instructions.Count == 0)
            return null;

        return block.Instructions[^1].Operands.FirstOrDefault() switch
        {
            Block target => target,
            Instruction target => graph.FindBlockByInstruction(target),
            ulong address => graph.Blocks.FirstOrDefault(candidate => candidate.Instructions.Count > 0 && candidate.Instructions[0].Address == address),
            _ => null
        };
    }

    /// <summary>
    /// Whether <c>initobj</c> through the field's address writes what the store of the defaulted local
    /// did: the field is of exactly the initialised type.
    /// </summary>
    private static bool RetractionSafeFieldWrite(IFieldDescriptor field, ITypeDefOrRef? fieldType)
        => fieldType != null && field.Signature?.FieldType is { } stored && stored.FullName == fieldType.FullName;

    /// <summary>Whether <c>initobj</c> through the local's address writes what the store of the defaulted local did.</summary>
    private static bool RetractionSafeLocalWrite(TypeSignature? variableType, ITypeDefOrRef? fieldType)
        => fieldType != null && variableType != null && variableType.FullName == fieldType.FullName;

    /// <summary>
    /// Whether a stack operand's type is a generic parameter the method may compare by reference: one
    /// constrained to reference types, or any other type that is itself a reference type.
    /// </summary>
    private static bool HasUnrestrictedGenericReferenceType(TypeAnalysisContext? type, MethodAnalysisContext context)
        => type switch
        {
            null => false,
            GenericParameterTypeAnalysisContext parameter => (parameter.Attributes & System.Reflection.GenericParameterAttributes.ReferenceTypeConstraint) != 0
                                                             && (context.GenericParameters.Contains(parameter) || context.DeclaringType?.GenericParameters.Contains(parameter) == true),
            _ => !type.IsValueType
        };

    /// <summary>
    /// The indirect store for a value of the given kind, when that kind is exactly
    /// <paramref name="valueSize"/> bytes wide; null otherwise.
    /// </summary>
    private static CilOpCode? SizedStoreOpCode(TypeEnumValue value, int valueSize, int pointerSize)
        => (value, valueSize) switch
        {
            (TypeEnumValue.i1 or TypeEnumValue.ui1, 1) => CilOpCodes.Stind_I1,
            (TypeEnumValue.i2 or TypeEnumValue.ui2, 2) => CilOpCodes.Stind_I2,
            (TypeEnumValue.i4 or TypeEnumValue.ui4, 4) => CilOpCodes.Stind_I4,
            (TypeEnumValue.i8 or TypeEnumValue.ui8, 8) => CilOpCodes.Stind_I8,
            (TypeEnumValue.r4, 4) => CilOpCodes.Stind_R4,
            (TypeEnumValue.r8, 8) => CilOpCodes.Stind_R8,
            (TypeEnumValue.native_int or TypeEnumValue.native_unsigned_int, _) when valueSize == pointerSize => CilOpCodes.Stind_I,
            _ => null
        };

    /// <summary>
    /// The method's parameters that the state machine stores in a field of the same name and type,
    /// with that field and the parameter's position.
    /// </summary>
    private static IEnumerable<(ParameterAnalysisContext Parameter, FieldAnalysisContext Field, int Index)> GetArgumentPassingParametersWithFields(
        TypeAnalysisContext machineType, MethodAnalysisContext context)
    {
        for (var index = 0; index < context.Parameters.Count; index++)
        {
            var parameter = context.Parameters[index];
            if (GetInstanceFields(machineType).FirstOrDefault(field => string.Equals(field.Name, parameter.ParameterName, System.StringComparison.Ordinal)
                                                                       && SameType(field.FieldType, parameter.ParameterType)) is { } field)
                yield return (parameter, field, index);
        }
    }
}
