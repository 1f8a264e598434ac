using System;
using System.Numerics;
using System.Linq;
using System.Collections.Generic;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.IO;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using ContextToTypeReference = Cpp2IL.Core.Utils.AsmResolver.ContextToTypeReference;
using ContextToTypeSignature = Cpp2IL.Core.Utils.AsmResolver.ContextToTypeSignature;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// Whether the instruction pushes an argument, a local or an array element whose type is a
        /// generic parameter.</summary>
        internal static bool PushesAGenericParameter(CilInstruction instruction, CilMethodBody body)
        {
            var type = instruction.OpCode.Code switch
            {
                var code when code is CilCode.Ldarg or CilCode.Ldarg_0 or CilCode.Ldarg_1
                    or CilCode.Ldarg_2 or CilCode.Ldarg_3 or CilCode.Ldarg_S =>
                    instruction.GetParameter(body.Owner.Parameters)?.ParameterType,
                var code when code is CilCode.Ldloc or CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2
                    or CilCode.Ldloc_3 or CilCode.Ldloc_S =>
                    instruction.GetLocalVariable(body.LocalVariables)?.VariableType,
                CilCode.Ldelem => (instruction.Operand as ITypeDefOrRef)?.ToTypeSignature(false),
                _ => null
            };

            return type is GenericParameterSignature;
        }

        /// <summary>
        /// Emits the chain of <c>ldflda</c>s leading from a value-typed slot to its leading member of
        /// the wanted type. On failure nothing is emitted.</summary>
        private static void EmitLeadingMemberAddress(
            TypeAnalysisContext slotType, TypeAnalysisContext wantedType,
            MethodAnalysisContext context, MethodDefinition method)
        {
            if (TryLeadingMemberAddressPath(slotType, wantedType, context, out var path))
                EmitMemberAddressPath(path, method);
        }

        /// <summary>
        /// Dereferences a by-ref slot type, then finds the exact path of leading fields from that
        /// whole structure to a member of <paramref name="wantedType"/>.</summary>
        internal static bool TryLeadingMemberAddressPath(
            TypeAnalysisContext slotType, TypeAnalysisContext wantedType,
            MethodAnalysisContext context, out List<FieldAnalysisContext> path)
        {
            if (slotType is ByRefTypeAnalysisContext { ElementType: { } referent })
                slotType = referent;

            path = new List<FieldAnalysisContext>();
            return slotType != null && wantedType != null
                && IsWholeStructure(slotType)
                && !SameType(slotType, wantedType)
                && TryFindLeadingMemberPath(slotType, wantedType, context, out path, true);
        }

        /// <summary>Emits one <c>ldflda</c> for each field of <c>path</c>, in order.</summary>
        private static void EmitMemberAddressPath(List<FieldAnalysisContext> path, MethodDefinition method)
        {
            var instructions = method.CilMethodBody.Instructions;
            foreach (var step in path)
            {
                instructions.Add(CilOpCodes.Ldflda,
                    ContextToFieldDescriptor.ToFieldDescriptor(step, method.DeclaringModule));
            }
        }

        /// <summary>
        /// A reference-typed leading member may stand in for a reference-typed expected type other
        /// than System.Object when it derives from it.</summary>
        private static bool IsLeadingMemberSubstitutableFor(TypeAnalysisContext member,
            TypeAnalysisContext expected, MethodAnalysisContext context)
            => !expected.IsValueType && !member.IsValueType
               && !SameType(expected, context.AppContext.SystemTypes.SystemObjectType)
               && DerivesFrom(member, expected);

        /// <summary>
        /// Follows the non-static, accessible fields at offset 0 from <paramref name="outer"/>, up to
        /// eight levels deep, until one has the expected type (or, unless <paramref name="exact"/>,
        /// a type that may substitute for it).</summary>
        internal static bool TryFindLeadingMemberPath(TypeAnalysisContext outer, TypeAnalysisContext expected,
            MethodAnalysisContext context, out List<FieldAnalysisContext> path, bool exact = false)
        {
            path = new List<FieldAnalysisContext>();
            var current = outer;
            for (var depth = 0; depth < 8; depth++)
            {
                var leading = MetadataResolver.FindFieldAtOffset(current, 0, false);
                if (leading == null || leading.IsStatic
                    || (!IsFieldVisibleFrom(leading, context)
                        && !AutoPropertyAccess.IsBackingFieldName(leading.Name)))
                {
                    path = new List<FieldAnalysisContext>();
                    return false;
                }

                path.Add(leading);
                current = leading.FieldType;
                if (SameType(current, expected) || (!exact && IsLeadingMemberSubstitutableFor(current, expected, context)))
                    return true;
                if (!IsWholeStructure(current))
                    break;
            }

            path = new List<FieldAnalysisContext>();
            return false;
        }

        /// <summary>
        /// For a field value of a whole structure type stored into <paramref name="destination"/>,
        /// the local that owns the destination as its leading member, or null.</summary>
        internal static LocalVariable WholeSlotStoredThrough(FieldReference destination, object value)
        {
            if ((value is FieldAnalysisContext or FieldReference)
                && GetOperandType(value) is { } slotType && IsWholeStructure(slotType)
                && TryWidenToLeadingOwner(destination, slotType) is LocalVariable storeThroughLocal)
                return storeThroughLocal;

            return null;
        }

        /// <summary>Returns the owner of <paramref name="read"/> when the field is that owner's leading
        /// member and the owner has the expected type: the parent reference (or its static field), or
        /// the local the field is read from. Otherwise null.</summary>
        internal static object TryWidenToLeadingOwner(FieldReference read, TypeAnalysisContext expected)
        {
            if (read.Parent is { Field.FieldType: { } ownerType })
            {
                if (!SameType(ownerType, expected) || !IsLeadingMemberOf(read.Field, ownerType))
                    return null;

                return read.Parent is { Parent: null } owner && owner.Field is { IsStatic: true }
                    ? owner.Field
                    : read.Parent;
            }

            if (read.Parent == null && read.Local is { Type: { } localType }
                && SameType(localType, expected) && IsLeadingMemberOf(read.Field, localType))
                return read.Local;

            return null;
        }

        /// <summary>Returns the by-ref local whose referent has the expected type and holds the read
        /// field as its leading member.</summary>
        internal static LocalVariable TryWidenToLeadingByRefOwner(FieldReference read, TypeAnalysisContext expected)
        {
            if (read is { Parent: null, Local: { Type: ByRefTypeAnalysisContext { ElementType: { } referent } } local }
                && SameType(referent, expected) && IsLeadingMemberOf(read.Field, referent))
                return local;
            return null;
        }

        private static bool IsLeadingMemberOf(FieldAnalysisContext field, TypeAnalysisContext type)
        {
            var leading = MetadataResolver.FindFieldAtOffset(type, 0, false);
            return leading is { IsStatic: false } && leading.Name == field.Name;
        }

        /// <summary>True unless the operand has a known type outside the integer and floating stack
        /// domains; array length reads count as numeric.</summary>
        private static bool IsNumericValued(object operand, MethodAnalysisContext context)
        {
            if (GetOperandType(operand) is { } operandType
                && !IsIntegerStackType(operandType) && !IsFloatingPointStackType(operandType))
                return operand is MemoryOperand memory && IsArrayLengthMemory(memory, context);

            return true;
        }

        /// <summary>Compares the emitted type with the analyzed one by full name.</summary>
        private static bool SameName(TypeDefinition emitted, TypeAnalysisContext expected)
            => emitted.FullName == expected.FullName;

        /// <summary>
        /// A non-enum, non-primitive value type that is neither a generic parameter nor a wrapped type.</summary>
        private static bool IsWholeStructure(TypeAnalysisContext type)
            => type is not (GenericParameterTypeAnalysisContext or WrappedTypeAnalysisContext)
               && type.IsValueType && !type.IsEnumType && !IsPrimitiveType(type);

        /// <summary>
        /// Emits a cast to <paramref name="expectedType"/> when the actual reference type must be
        /// narrowed to it and the expected type is in scope of the method.</summary>
        private static void EmitReferenceNarrowing(TypeAnalysisContext actualType,
            TypeAnalysisContext expectedType, MethodDefinition method, CilInstructionCollection instructions)
        {
            if (!NarrowsReference(actualType, expectedType) || !IsInScope(expectedType, method))
                return;
            EmitCastTo(expectedType, method, instructions);
        }

        /// <summary>
        /// Emits the `castclass`/`unbox.any` to <paramref name="targetType"/>. For a generic
        /// parameter, nothing is emitted when the previous instruction is already an `unbox.any`
        /// or pushes a generic parameter.
        /// </summary>
        private static void EmitCastTo(TypeAnalysisContext targetType, MethodDefinition method,
            CilInstructionCollection instructions)
        {
            var targetSignature = targetType.ToTypeSignature(method.DeclaringModule).ToTypeDefOrRef();
            if (targetType is GenericParameterTypeAnalysisContext)
            {
                if (instructions.Count > 0
                    && (instructions[instructions.Count - 1].OpCode.Code == CilCode.Unbox_Any
                        || CilOperandTyping.GenericParameterPushedBy(method.CilMethodBody, instructions.Count - 1) != null))
                    return;
                instructions.Add(CilOpCodes.Unbox_Any, targetSignature);
            }
            else
                instructions.Add(targetType.IsValueType ? CilOpCodes.Unbox_Any : CilOpCodes.Castclass,
                    targetSignature);
        }

        internal static bool IsInScope(TypeAnalysisContext type, MethodDefinition method)
            => type switch
            {
                GenericParameterTypeAnalysisContext gpt => gpt.Type == Il2CppTypeEnum.IL2CPP_TYPE_VAR
                    ? gpt.Index >= 0 && gpt.Index < (method.DeclaringType?.GenericParameters.Count ?? 0)
                    : gpt.Index >= 0 && gpt.Index < method.GenericParameters.Count,
                GenericInstanceTypeAnalysisContext gitt => gitt.GenericArguments.TrueForAll(argument => IsInScope(argument, method)),
                WrappedTypeAnalysisContext wt => IsInScope(wt.ElementType, method),
                _ => true //concrete (non-generic-parameter-bearing) classes are always allowed
            };

        /// <summary>
        /// Converts a call result to the type of its destination: boxing of generic parameters and
        /// reference narrowing always, numeric conversions only when stored into a local.
        /// </summary>
        internal static void EmitCallResultNarrowing(TypeAnalysisContext returnType, object destination,
            MethodAnalysisContext context, MethodDefinition method, CilInstructionCollection instructions)
        {
            if (returnType == null || GetStoreDestinationType(destination, context) is not { } expectedType)
                return;

            EmitGenericParameterBoxing(returnType, expectedType, method, instructions);
            EmitReferenceNarrowing(returnType, expectedType, method, instructions);

            if (destination is LocalVariable)
            {
                EmitNumericKindConversion(returnType, expectedType, instructions);
                EmitConversionForExpectedType(returnType, expectedType, instructions, true);
            }
        }

        /// <summary>
        /// True when a primitive call result would be stored into a destination of a whole structure type.</summary>
        internal static bool IsUnstorableCallResult(TypeAnalysisContext returnType, object destination,
            MethodAnalysisContext context)
            => returnType != null && IsPrimitiveType(returnType)
                && GetStoreDestinationType(destination, context) is { } expectedType
                && IsWholeStructure(expectedType);

        /// <summary>
        /// The type of a store destination: a local, a field, or the local a plain memory operand
        /// stores through.
        /// </summary>
        private static TypeAnalysisContext GetStoreDestinationType(object destination, MethodAnalysisContext context)
            => destination switch
            {
                LocalVariable local when local.Type is { } localType => localType,
                FieldReference field => field.Field.FieldType,
                FieldAnalysisContext field when field.FieldType is { } fieldType => fieldType,
                MemoryOperand { Base: LocalVariable { Type: { } pointeeType }, Index: null,
                    Addend: 0, Scale: 0 } => pointeeType,
                _ => null
            };

        /// <summary>
        /// Whether a plain reference value type derives from a plain reference slot type.</summary>
        internal static bool WidensTo(TypeAnalysisContext valueType, TypeAnalysisContext slotType)
        {
            if (!IsPlainReferenceType(valueType) || !IsPlainReferenceType(slotType))
                return false;

            try
            {
                return DerivesFrom(valueType, slotType);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether a plain reference value must be cast down to a different plain reference type
        /// that derives from it; System.Object always narrows to an interface.
        /// </summary>
        internal static bool NarrowsReference(TypeAnalysisContext actualType, TypeAnalysisContext expectedType)
        {
            if (actualType == null || SameType(actualType, expectedType))
                return false;
            if (!IsPlainReferenceType(actualType) || !IsPlainReferenceType(expectedType))
                return false;
            if (actualType.FullName == "System.Object" && expectedType.IsInterface)
                return true;

            try
            {
                return !DerivesFrom(actualType, expectedType) && DerivesFrom(expectedType, actualType);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the base types (and, for an interface target, the implemented interfaces) with
        /// generic arguments substituted, bounded by <c>MaxTypeHierarchyDepth</c>.
        /// </summary>
        private static bool DerivesFrom(TypeAnalysisContext derived, TypeAnalysisContext target, int depth = 0)
        {
            if (SameType(derived, target))
                return true;
            if (depth >= MaxTypeHierarchyDepth)
                return false;

            if (derived is SzArrayTypeAnalysisContext array)
                return (target is SzArrayTypeAnalysisContext targetArray
                       && !array.ElementType.IsValueType && !targetArray.ElementType.IsValueType
                       && DerivesFrom(array.ElementType, targetArray.ElementType, depth + 1))
                       || target.FullName == "System.Object";

            var (definition, genericArguments) = derived is GenericInstanceTypeAnalysisContext instance
                ? (instance.GenericType ?? derived, instance.GenericArguments)
                : (derived, null);
            if (definition.BaseType is { } baseType
                && DerivesFrom(Substitute(baseType, genericArguments), target, depth + 1))
                return true;
            if (!target.IsInterface)
                return false;

            foreach (var implemented in definition.InterfaceContexts)
                if (DerivesFrom(Substitute(implemented, genericArguments), target, depth + 1))
                    return true;
            return false;
        }

        /// <summary>
        /// Replaces type generic parameters with the receiver's generic arguments, also inside
        /// generic instances.
        /// </summary>
        private static TypeAnalysisContext Substitute(TypeAnalysisContext type,
            System.Collections.Generic.List<TypeAnalysisContext> arguments)
        {
            if (arguments == null)
                return type;
            return type switch
            {
                GenericParameterTypeAnalysisContext gpt when gpt.Type == Il2CppTypeEnum.IL2CPP_TYPE_VAR
                    => gpt.Index >= 0 && gpt.Index < arguments.Count ? arguments[gpt.Index] : type,
                GenericInstanceTypeAnalysisContext instance => instance.GenericType.MakeGenericInstanceType(
                    instance.GenericArguments.ConvertAll(argument => Substitute(argument, arguments))),
                _ => type
            };
        }

        internal static bool IsPlainReferenceType(TypeAnalysisContext type)
            => !type.IsValueType && type is not (ByRefTypeAnalysisContext or PointerTypeAnalysisContext
                or GenericParameterTypeAnalysisContext or BoxedTypeAnalysisContext
                or PinnedTypeAnalysisContext or CustomModifierTypeAnalysisContext)
               && (type is GenericInstanceTypeAnalysisContext || type.GenericParameters.Count == 0);


        /// <summary>
        /// Emits a comparison whose result is consumed only by a branch: a fused branch opcode when
        /// one applies, otherwise the comparison followed by `brfalse`.
        /// </summary>
        private static void EmitFusedComparisonBranch(Instruction instruction,
            MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            var instructions = method.CilMethodBody.Instructions;
            var comparison = (OpCode)instruction.Operands[1];
            var left = instruction.Operands[2];
            var right = instruction.Operands[3];
            var operandDomain = LoadBinaryOperands(new Instruction(instruction.Index, comparison, 0, left, right)
            {
                FloatingDomain = instruction.FloatingDomain,
                Unsigned = instruction.Unsigned
            }, context, method, locals, out var operandsAreFloating);
            var ordered = instruction.Unsigned == true;
            if (TryGetFusedBranchOpCode(comparison, left, right, operandsAreFloating, ordered) is { } branchOpCode)
            {
                instructions.Add(branchOpCode, new CilInstructionLabel());
                return;
            }
            instructions.Add(ComparisonOpCode(comparison, operandsAreFloating, ordered,
                HasFloatingOperands(operandDomain, left, right)));
            instructions.Add(CilOpCodes.Brfalse, new CilInstructionLabel());
        }

        /// <summary>The `ceq`/`cgt[.un]`/`clt[.un]` a comparison maps onto.</summary>
        internal static AsmResolver.PE.DotNet.Cil.CilOpCode ComparisonOpCode(OpCode relop,
            bool referenceOverNull, bool unsigned = false, bool floatingOperands = false,
            bool nativeFloat = false)
        {
            if (nativeFloat && relop == OpCode.CheckLessOrEqual)
                return CilOpCodes.Cgt;
            var orUnorderedFloat = referenceOverNull || unsigned;
            var floatingFlip = floatingOperands && relop is OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual;
            return relop switch
            {
                OpCode.CheckEqual or OpCode.CheckNotEqual => CilOpCodes.Ceq,
                OpCode.CheckGreater or OpCode.CheckLessOrEqual =>
                    orUnorderedFloat || floatingFlip ? CilOpCodes.Cgt_Un : CilOpCodes.Cgt,
                _ => (unsigned && !referenceOverNull) || floatingFlip ? CilOpCodes.Clt_Un : CilOpCodes.Clt
            };
        }

        /// <summary>
        /// Emits a `box` of an in-scope generic parameter operand when the last instruction pushes
        /// a generic parameter, so it can be compared against a reference.
        /// </summary>
        private static bool BoxGenericParameterForReferenceComparison(TypeAnalysisContext operandType,
            MethodDefinition method)
        {
            var body = method.CilMethodBody;
            var instructions = body.Instructions;
            if (operandType is not GenericParameterTypeAnalysisContext
                || !IsInScope(operandType, method)
                || CilOperandTyping.GenericParameterPushedBy(body, instructions.Count - 1) is null)
                return false;
            instructions.Add(CilOpCodes.Box, operandType.ToTypeSignature(method.DeclaringModule).ToTypeDefOrRef());
            return true;
        }

        /// <summary>
        /// Whether the operand domain, or failing that either operand, is in the floating stack domain.
        /// </summary>
        private static bool HasFloatingOperands(TypeAnalysisContext operandDomain, object left, object right)
            => operandDomain is not null
                ? IsFloatingPointStackType(operandDomain)
                : (GetOperandType(left) is { } leftType && IsFloatingPointStackType(leftType))
                  || (GetOperandType(right) is { } rightType && IsFloatingPointStackType(rightType));
    }
}
