/*
 * Rewrites two generated patterns in an ISIL graph into direct static-field reads, and resolves
 * numeric call targets to methods taken from RGCTX slots. RecoverRuntimeOffsetReads matches a read
 * at a static receiver base plus an offset loaded from the method's own RGCTX slot.
 * RecoverStaticFieldAddressReads removes a call to a recognised address helper and retypes every
 * dereference of its result as the field. Run replaces a call's numeric target with the method
 * read from a slot passed as an argument, with SubstitutionVerdict deciding whether method-table
 * slots are used. All three trace only locals in BuildUniqueDefinitionMap, and the first two also
 * require strict dominance, so only definitions that reach the use are followed.
 */
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Analysis;

public static partial class GenericContextMethodRecovery
{
    internal static bool RecoverRuntimeOffsetReads(ISILControlFlowGraph graph, Func<int, FieldAnalysisContext?> resolve)
    {
        var definitions = BuildUniqueDefinitionMap(graph);
        // Left null until StrictlyDominates first needs it, and computed then through the ref
        // argument.
        BlockDominators? dominators = null;
        var changed = false;

        // A link counts only if it is the local's single definition, a plain two-operand move
        // without a spellable conversion, and it strictly dominates the instruction that uses it.
        bool UniqueDefinition(LocalVariable local, Instruction use, out object? expression, out Instruction source)
        {
            expression = null;
            if (!definitions.TryGetValue(local, out source!) || source is not { OpCode: OpCode.Move, Operands.Count: 2, CarriesASpellableConversion: false }
                || !StrictlyDominates(source, use, ref dominators))
                return false;
            expression = source.Operands[1];
            return true;
        }

        foreach (var instruction in graph.Instructions)
        {
            // A return reads operand 0 and a move reads operand 1; every other opcode is skipped.
            var operandIndex = instruction.OpCode switch
            {
                OpCode.Return => 0,
                OpCode.Move => 1,
                _ => -1
            };

            if (operandIndex < 0 || instruction.Operands.Count <= operandIndex) continue;

            // A semantic conversion such as int -> long is spellable, but replacing the
            // FieldInfo with its declared width or erasing the conversion could alter it.
            if (instruction.CarriesASpellableConversion) continue;

            // Chain, each link a dominating unique move: the read is [B + O] with scale 1. B is an
            // 8-byte read at addend 152 from a local holding a generic instance type (the static
            // receiver). O is an 8-byte read at a slot addend from S, and S is an 8-byte read at
            // addend 56 from a MethodInfo local.
            if (instruction.Operands[operandIndex] is not MemoryOperand
                {
                    Base: LocalVariable firstAddressBase,
                    Index: LocalVariable offsetLocal,
                    Scale: 1,
                    Addend: 0
                } destinationAddress || !UniqueDefinition(firstAddressBase, instruction, out var typeHandleExpression, out var typeHandleSource) ||
                typeHandleExpression is not MemoryOperand
                {
                    Base: LocalVariable secondAddressBase,
                    Index: null,
                    Scale: 0,
                    ValueSize: 8,
                    Addend: 152
                } firstAddress || !UniqueDefinition(secondAddressBase, typeHandleSource, out var contextExpression, out var rgctxSource) ||
                contextExpression is not GenericInstanceTypeAnalysisContext staticReceiver || !UniqueDefinition(offsetLocal, instruction, out var offsetExpression, out var offsetSource) ||
                offsetExpression is not MemoryOperand
                {
                    Base: LocalVariable slotAddressBase,
                    Index: null,
                    Scale: 0,
                    ValueSize: 8,
                    Addend: >= 0
                } offsetAddress || offsetAddress.Addend % sizeof(ulong) != 0 || offsetAddress.Addend / sizeof(ulong) > int.MaxValue ||
                !UniqueDefinition(slotAddressBase, offsetSource, out var slotAddressExpression, out var runtimeGenericContextSource) ||
                slotAddressExpression is not MemoryOperand
                {
                    Base: LocalVariable ownContextBase,
                    Index: null,
                    Scale: 0,
                    ValueSize: 8,
                    Addend: 56
                } slotAddress || !UniqueDefinition(ownContextBase, runtimeGenericContextSource, out var ownContextExpression, out _) ||
                ownContextExpression is not LocalVariable { IsMethodInfo: true } ownContext)
                continue;

            // The MethodInfo local must never be written anywhere in the graph, which is a
            // stricter test than the single-definition links above.
            if (graph.Instructions.Any(other => other.Destination == ownContext)) continue;

            var field = resolve(checked((int)(offsetAddress.Addend / sizeof(ulong))));
            // The field must be static and declared on a generic instance with the same generic
            // definition as the receiver, and both closed types must match.
            if (field is not { IsStatic: true } ||
                field.DeclaringType is not GenericInstanceTypeAnalysisContext declaringType ||
                staticReceiver.GenericType != declaringType.GenericType ||
                !ReferenceValueProof.SameClosedType(staticReceiver, declaringType))
                continue;

            // A hidden source attribute/offset means TypeBuilder will not emit the owning
            // declaration, so do not make generated static code depend on an unreferenced member.
            if (field is { OverrideAttributes: not null } or { OverrideOffset: not null } ||
                field.OverrideFieldType is not null ||
                field.DefaultOffset < 0 ||
                field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal))
                continue;

            // ScalarFieldWidth is null for non-scalar types, so such fields never equal the read's
            // value size and are skipped.
            var fieldWidth = ScalarFieldWidth(field.FieldType);
            if (fieldWidth != destinationAddress.ValueSize) continue;

            // A destination that already has a type must have exactly the field's type; an untyped
            // destination takes the field type below.
            if (instruction.Destination is LocalVariable { Type: { } resultType } && resultType != field.FieldType) continue;

            instruction.Operands[operandIndex] = field;
            instruction.PreservesReadTiming = true;
            if (instruction.Destination is LocalVariable destination)
                destination.Type = field.FieldType;
            changed = true;
        }
        return changed;
    }

    internal static bool RecoverStaticFieldAddressReads(
        ISILControlFlowGraph graph,
        Func<ulong, bool> helper)
    {
        var definitions = BuildUniqueDefinitionMap(graph);
        BlockDominators? dominators = null;
        var changed = false;

        foreach (var call in graph.Instructions.ToList())
        {
            // Matches call(helper, result, offset, ...), where result is defined only by this
            // call. offset = Add([S + 0x80], ordinal*32), and S is a dominating move of a generic
            // instance type. The helper address is tested last, after the field and its width are
            // known.
            if (call.OpCode != OpCode.Call || call.Operands is not [ulong helperRaw, LocalVariable result, LocalVariable offset, ..]
                || !definitions.TryGetValue(result, out var resultDefinition) || resultDefinition != call
                || !definitions.TryGetValue(offset, out var offsetDefinition) || !StrictlyDominates(offsetDefinition, call, ref dominators)
                || offsetDefinition.OpCode != OpCode.Add || offsetDefinition.CarriesASpellableConversion || offsetDefinition.Operands is not [_, MemoryOperand
                {
                    Base: LocalVariable slotAddressBase,
                    Index: null,
                    Scale: 0,
                    Addend: 0x80,
                    ValueSize: 8
                }, var ordinalOperand] || !TryFieldOrdinal(ordinalOperand, out var fieldOrdinal)
                || !definitions.TryGetValue(slotAddressBase, out var slotAddressDefinition)
                || !StrictlyDominates(slotAddressDefinition, offsetDefinition, ref dominators)
                || slotAddressDefinition.OpCode != OpCode.Move || slotAddressDefinition.CarriesASpellableConversion
                || slotAddressDefinition.Operands is not [_, GenericInstanceTypeAnalysisContext receiver]
                || StaticFieldAtOrdinal(receiver, fieldOrdinal) is not { } field
                || ScalarFieldWidth(field.FieldType) is not { } fieldWidth || !helper(helperRaw))
                continue;

            // Retype all uses in one graph-wide atomic replacement.
            var uses = new List<(Instruction InstructionValue, int OperandIndex)>();
            // A single use of result that cannot be rewritten blocks the whole replacement, so the
            // call is never removed while something still reads its result.
            var escapes = false;
            foreach (var instruction in graph.Instructions)
            {
                if (instruction == call) continue;
                for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    if (instruction.Operands[operandIndex] is MemoryOperand
                        {
                            Base: LocalVariable baseLocal,
                            Index: null,
                            Scale: 0,
                            Addend: 0,
                            ValueSize: var valueSize
                        } && ReferenceEquals(baseLocal, result))
                    {
                        // A dereference qualifies only if its width matches the field, the call
                        // dominates it, it carries no conversion, its destination type is
                        // compatible, and it is a return operand 0 or a move operand 1. Any other
                        // dereference, or any other mention of result, marks an escape.
                        if (valueSize == fieldWidth && StrictlyDominates(call, instruction, ref dominators)
                            && !instruction.CarriesASpellableConversion
                            && (instruction.Destination is not LocalVariable { Type: { } existingType }
                                || existingType == field.FieldType))
                        {
                            if (instruction.OpCode == OpCode.Return && operandIndex == 0
                                || instruction.OpCode == OpCode.Move && operandIndex == 1)
                            {
                                uses.Add((instruction, operandIndex));
                                continue;
                            }
                        }
                        escapes = true;
                    }
                    else if (UsesLocal(instruction.Operands[operandIndex], result))
                    {
                        escapes = true;
                    }
                }
            }
            // When there is no escape and at least one use, every use becomes a field read and the
            // helper call becomes an operand-free Nop.
            if (!escapes && uses.Count != 0)
            {
                foreach (var (user, operandIndex) in uses)
                {
                    user.Operands[operandIndex] = field;
                    user.PreservesReadTiming = true;
                    if (user.Destination is LocalVariable destination)
                        destination.Type = field.FieldType;
                }
                call.OpCode = OpCode.Nop;
                call.Operands = [];
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Also looks through memory base and index and through address-of operands, so nested mentions
    /// of the local count as uses.
    /// </summary>
    private static bool UsesLocal(object? operand, LocalVariable local) => ReferenceEquals(operand, local) || operand switch
    {
        MemoryOperand memory => UsesLocal(memory.Base, local) || UsesLocal(memory.Index, local),
        AddressOfOperand address => UsesLocal(address.Value, local),
        _ => false
    };

    /// <summary>
    /// Accepts a non-negative int, long, uint or ulong that is a multiple of 32. For example, 96
    /// gives ordinal 3, and 48 is rejected.
    /// </summary>
    private static bool TryFieldOrdinal(object operand, out int ordinal)
    {
        ordinal = -1;
        if (operand is not (int or long or uint or ulong)) return false;
        if (operand is int signed && signed < 0 || operand is long negative && negative < 0)
            return false;

        var slotOffset = Convert.ToUInt64(operand);
        if (slotOffset % 32UL != 0 || slotOffset / 32UL > int.MaxValue)
            return false;
        ordinal = checked((int)(slotOffset / 32UL));
        return true;
    }

    internal static FieldAnalysisContext? StaticFieldAtOrdinal(GenericInstanceTypeAnalysisContext owner, int ordinal)
    {
        var definition = owner.GenericType.Definition;
        // Rejected when the generic type has no definition, when the ordinal is outside its field
        // count, when it has no first field index, or when its attributes are overridden.
        if (definition is null || ordinal < 0 || ordinal >= definition.FieldCount ||
            definition.FirstFieldIdx.IsNull || owner.GenericType.OverrideAttributes is not null)
            return null;

        // The metadata field index is the definition's first field index plus the ordinal. Exactly
        // one field of the generic type must carry it, and that field must be static, free of
        // overrides, have a non-negative offset and not be a literal.
        var shared = definition.FirstFieldIdx.Value + ordinal;
        var matches = owner.GenericType.Fields.Where(field => field.BackingData?.Field.FieldIndex.Value == shared).ToArray();
        return matches is [{ IsStatic: true, OverrideAttributes: null, OverrideOffset: null, OverrideFieldType: null, DefaultOffset: >= 0 } field]
               && !field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal)
            ? field.MakeConcreteGenericField(owner.GenericArguments)
            : null;
    }

    /// <summary>
    /// Byte width of a scalar field read. OBJECT, STRING and CLASS are counted as 8 bytes, and
    /// every other kind gives null.
    /// </summary>
    private static int? ScalarFieldWidth(TypeAnalysisContext type) => type.Type switch
    {
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I1
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CHAR or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I2
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U4
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 => 4,
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I8
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U8 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R8
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_STRING or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CLASS => 8,
        _ => null
    };

    private static bool IsStaticFieldAddressHelper(MethodAnalysisContext method, ulong address)
    {
        var binary = method.AppContext.Binary;
        // Applies only to the x86 instruction set. The address must map to a raw offset with at
        // least 16 bytes after it, and those 16 bytes are disassembled.
        if (method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet ||
            !binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0 || raw > binary.RawLength - 16)
            return false;
        var bytes = binary.GetRawBinaryArray().AsMemory((int)raw, 16);
        return IsStaticFieldAddressHelperBody(X86Utils.Disassemble(bytes, address, false));
    }

    /// <summary>
    /// Requires exactly four instructions: rdx = [rcx+0x10], rax = sign-extended 32-bit [rcx+0x18],
    /// rax += [rdx+0xB8], then return.
    /// </summary>
    internal static bool IsStaticFieldAddressHelperBody(IReadOnlyList<Iced.Intel.Instruction> body) => body.Count == 4
        && body[0].Code == Iced.Intel.Code.Mov_r64_rm64 && body[0].Op0Register == Iced.Intel.Register.RDX
        && body[0].MemoryBase == Iced.Intel.Register.RCX && body[0].MemoryIndex == Iced.Intel.Register.None
        && body[0].MemoryDisplacement64 == 0x10 && body[1].Code == Iced.Intel.Code.Movsxd_r64_rm32
        && body[1].Op0Register == Iced.Intel.Register.RAX && body[1].MemoryBase == Iced.Intel.Register.RCX
        && body[1].MemoryIndex == Iced.Intel.Register.None && body[1].MemoryDisplacement64 == 0x18
        && body[2].Code == Iced.Intel.Code.Add_r64_rm64 && body[2].Op0Register == Iced.Intel.Register.RAX
        && body[2].MemoryBase == Iced.Intel.Register.RDX && body[2].MemoryIndex == Iced.Intel.Register.None
        && body[2].MemoryDisplacement64 == 0xB8 && body[3].Code == Iced.Intel.Code.Retnq;

    internal static bool Run(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit,
        Func<int, MethodAnalysisContext?> resolveRGCTXDataMethod,
        Func<int, MethodAnalysisContext?>? resolveMethodTableMethod = null,
        MethodAnalysisContext? context = null, Func<ulong, IReadOnlyList<MethodAnalysisContext>>? nativeMethods = null)
    {
        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);
        var pointerSize = is32Bit ? 4 : 8;
        // Only calls whose target is still a numeric address are considered.
        foreach (var instruction in graph.Instructions.Where(instruction => instruction.IsCall && instruction.Operands[0].IsNumeric()))
        {
            // Arguments begin at operand 2 for Call and at operand 1 for other call opcodes.
            var firstArgument = instruction.OpCode == OpCode.Call ? 2 : 1;
            for (var operandIndex = firstArgument; operandIndex < instruction.Operands.Count; operandIndex++)
            {
                if (ResolveAlias(instruction.Operands[operandIndex], definitions) is not MemoryOperand address)
                {
                    continue;
                }
                MethodAnalysisContext? method;
                // A method from a type-table slot is used as is. A method-table slot must also sit
                // in the hidden MethodInfo position and receive the verdict "substituted".
                if (TryGetRGCTXDataIndex(address, definitions, pointerSize, metadataVersion, is32Bit, out var rgctxDataIndex))
                {
                    method = resolveRGCTXDataMethod(rgctxDataIndex);
                }
                else if (resolveMethodTableMethod is not null
                         && TryGetMethodRGCTXDataIndex(address, definitions, pointerSize, metadataVersion, is32Bit,
                             out var methodTableIndex))
                {
                    if (resolveMethodTableMethod(methodTableIndex) is { } target)
                    {
                        var hidden = IsHiddenMethodInfoArgument(target, operandIndex - firstArgument);
                        var verdict = SubstitutionVerdict(target, context);
                        // When the target's signature or declaring type is still open, the native
                        // call address must also map to the same generic definition; otherwise the
                        // verdict becomes a mismatch.
                        if (verdict == "substituted" && (IsOpen(target.ReturnType)
                                                         || target.Parameters.Any(parameter => IsOpen(parameter.ParameterType))
                                                         || IsOpen(target.DeclaringType)))
                        {
                            if (!MatchesNativeDefinition(target, instruction.Operands[0], nativeMethods))
                                verdict = "native-target-mismatch";
                        }
                        // The census only records the decision and has no effect on which method
                        // is chosen.
                        if (RgctxEmissionCensus.Enabled)
                            RgctxEmissionCensus.Record(context, instruction, firstArgument, target, hidden, verdict, definitions);
                        method = hidden && verdict == "substituted" ? target : null;
                    }
                    else
                    {
                        method = null;
                    }
                }
                else
                {
                    method = null;
                }
                if (method is not null)
                {
                    instruction.Operands[0] = method;
                    changed = true;
                    // The first argument that resolves to a method replaces the target, and the
                    // remaining arguments are not examined.
                    break;
                }
            }
        }

        return changed;
    }

    private static bool MatchesNativeDefinition(
        MethodAnalysisContext target,
        object? address,
        Func<ulong, IReadOnlyList<MethodAnalysisContext>>? nativeMethods)
    {
        // A zero or non-numeric address, or a missing lookup, gives false.
        if (address is not ulong raw || raw == 0 || nativeMethods is null)
            return false;

        // Both sides are reduced to their generic definition, so any instantiation of the same
        // method matches by reference.
        var expected = target is ConcreteGenericMethodAnalysisContext concrete
            ? concrete.BaseMethodContext
            : target;
        return nativeMethods(raw).Any(candidate =>
        {
            var normal = candidate is ConcreteGenericMethodAnalysisContext concreteCandidate
                ? concreteCandidate.BaseMethodContext
                : candidate;
            return ReferenceEquals(expected, normal);
        });
    }

    private static string SubstitutionVerdict(MethodAnalysisContext target, MethodAnalysisContext? context,
        bool allowReferenceByRef = false)
    {
        try
        {
            // Checks run in a fixed order and the first failure names the verdict. For example, a
            // constructor on an open type gives "open-constructor" before any parameter is looked
            // at.
            if (target.Name == ".ctor" && IsOpen(target.DeclaringType)) return "open-constructor";
            if (IsOpen(target.ReturnType) &&
                !IsCallerReferenceReturn(target.ReturnType, context) &&
                !IsCallerReferenceContainer(target.ReturnType, context)) return "open-return";
            // An open return combined with a non-enum value-type parameter, either plain or a
            // generic instance, is rejected as "aggregate-parameter".
            if (IsOpen(target.ReturnType) && target.Parameters.Any(parameter 
                    => parameter.ParameterType.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE
                        or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
                    && parameter.ParameterType.IsValueType && !parameter.ParameterType.IsEnumType)) return "aggregate-parameter";

            foreach (var parameter in target.Parameters)
            {
                // An open parameter is allowed only when it is a caller reference parameter or a
                // caller reference container. With allowReferenceByRef set, a by-ref to a caller
                // reference parameter is allowed too.
                if (!IsOpen(parameter.ParameterType) || IsCallerReferenceContainer(parameter.ParameterType, context)
                    || IsCallerReferenceReturn(parameter.ParameterType, context))
                    continue;

                if (allowReferenceByRef && parameter.ParameterType is ByRefTypeAnalysisContext byRef
                    && IsCallerReferenceReturn(byRef.ElementType, context))
                    continue;

                return "open-parameter";
            }

            if (target.DeclaringType != null && IsOpen(target.DeclaringType)
                                             && !IsCallerReferenceContainer(target.DeclaringType, context))
                return "open-declaring";
            return "substituted";
        }
        catch
        {
            // Any exception while inspecting the method gives "unjudgeable" rather than a pass.
            return "unjudgeable";
        }
    }

    /// <summary>
    /// A generic instance or array type that mentions one of the caller's generic parameters.
    /// </summary>
    internal static bool IsCallerReferenceContainer(TypeAnalysisContext type, MethodAnalysisContext? context)
    {
        // Null context, value types, and types that are neither generic instances nor arrays
        // return false.
        if (context is null || type is { IsValueType: true } or not (GenericInstanceTypeAnalysisContext
            or SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext)) return false;

        // Only the caller method's own generic parameters count here, not those of its declaring
        // type. Each must have no override and no not-nullable-value-type constraint.
        bool Mentions(TypeAnalysisContext candidate) => candidate switch
        {
            GenericParameterTypeAnalysisContext { OverrideType: null } parameter
                when context.GenericParameters.Contains(parameter)
                     && (parameter.DefaultAttributes
                         & System.Reflection.GenericParameterAttributes.NotNullableValueTypeConstraint) == 0 => true,
            GenericInstanceTypeAnalysisContext instance => instance.GenericArguments.Any(Mentions),
            ArrayTypeAnalysisContext array => Mentions(array.ElementType),
            SzArrayTypeAnalysisContext array => Mentions(array.ElementType),
            _ => false
        };

        return Mentions(type);
    }

    /// <summary>A generic parameter of the caller that is known to be a reference type.</summary>
    internal static bool IsCallerReferenceReturn(TypeAnalysisContext type, MethodAnalysisContext? context)
    {
        // The parameter must belong to the caller method or its declaring type and must have no
        // overridden attributes.
        if (type is not GenericParameterTypeAnalysisContext gp || context is null ||
            !(context.GenericParameters.Contains(gp) || (context.DeclaringType?.GenericParameters.Contains(gp) ?? false))
            || gp.OverrideAttributes is not null) return false;
        // A struct constraint rules the parameter out even when other bounds are present, because
        // it is checked before the class constraint.
        if (gp.DefaultAttributes.HasFlag(System.Reflection.GenericParameterAttributes.NotNullableValueTypeConstraint))
            return false;
        // An explicit class constraint is a caller-scoped reference proof.
        if (gp.DefaultAttributes.HasFlag(System.Reflection.GenericParameterAttributes.ReferenceTypeConstraint))
            return true;
        return gp.ConstraintTypes.Any(IsOrdinaryReferenceClassBound);
    }

    /// <summary>
    /// An ordinary bound is a non-referenced, non-value, non-interface type other than
    /// System.Object, System.ValueType or System.Enum.
    /// </summary>
    private static bool IsOrdinaryReferenceClassBound(TypeAnalysisContext bound) => bound
        is not ReferencedTypeAnalysisContext
        and { IsValueType: false, IsInterface: false }
        and not { DefaultNamespace: "System", DefaultName: "Object" or "ValueType" or "Enum" };
}
