/*
 * Infers types for the locals of lifted method bodies. UnifyMethodArgument matches a declared
 * parameter type against an argument's type to infer method generic arguments.
 * SeedByRefReferenceSlots uses that inference to type stack slots whose addresses are passed to
 * by-ref call parameters. PropagateTypesOnce runs one sweep of per-opcode rules and reports
 * whether any local gained a type, so a caller can repeat it until nothing changes. The small
 * internal helpers cover array indices, loads derived from method infos, and loads or stores
 * through by-ref and pointer locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Walks the declared type and the actual type together and records each method generic
    /// parameter (MVAR) in inferred at its index. It returns false only on a conflict. For example,
    /// with declared List&lt;T&gt; (T at index 0) and actual List&lt;string&gt;, inferred[0]
    /// becomes string. A later declared T with actual int then returns false, because string and
    /// int differ by name and int is not System.Object.
    /// </summary>
    private static bool UnifyMethodArgument(TypeAnalysisContext declared, TypeAnalysisContext actual, TypeAnalysisContext[] inferred)
    {
        switch (declared)
        {
            case GenericParameterTypeAnalysisContext { Type: Il2CppTypeEnum.MVAR } parameter:
            {
                var index = parameter.Index;
                // An out-of-range generic index is ignored rather than treated as a conflict.
                if (index < 0 || index >= inferred.Length)
                    return true;
                // Once a type other than System.Object is recorded, later arguments must match it
                // by full name. An actual of System.Object is still accepted, as a wildcard.
                if (inferred[index] != null && !IsSharedGenericArgument(inferred[index]))
                    return SameTypeName(inferred[index], actual) || IsSharedGenericArgument(actual);
                // System.Object, value types and generic parameters are never recorded. An index
                // that only sees these stays null, and the proof at the end of the local
                // SeedByRefReferenceSlots then fails.
                if (IsSharedGenericArgument(actual) || actual.IsValueType || actual is GenericParameterTypeAnalysisContext)
                    return true;
                inferred[index] = actual;
                return true;
            }
            // Recurses only when both types are instances of the same generic definition with the
            // same argument count. Any other shape falls through to the default and is accepted
            // without inferring anything.
            case GenericInstanceTypeAnalysisContext generic when actual is GenericInstanceTypeAnalysisContext actualGeneric
                                                                 && SameTypeName(generic.GenericType, actualGeneric.GenericType)
                                                                 && generic.GenericArguments.Count == actualGeneric.GenericArguments.Count:
                for (var i = 0; i < generic.GenericArguments.Count; i++)
                {
                    if (!UnifyMethodArgument(generic.GenericArguments[i], actualGeneric.GenericArguments[i], inferred))
                        return false;
                }

                return true;
            case SzArrayTypeAnalysisContext array when actual is SzArrayTypeAnalysisContext actualArray:
                return UnifyMethodArgument(array.ElementType, actualArray.ElementType, inferred);
            // Declared types that hold no generic parameter in a supported position add no
            // constraint.
            default:
                return true;
        }
    }

    /// <summary>
    /// True only for the exact System.Object instance from the type's own app context. A missing
    /// AppContext or SystemTypes yields false.
    /// </summary>
    private static bool IsSharedGenericArgument(TypeAnalysisContext type)
    {
        var system = type.AppContext?.SystemTypes;
        return system != null && ReferenceEquals(type, system.SystemObjectType);
    }

    /// <summary>
    /// Null on either side never counts as a match. Otherwise reference identity or equal FullName
    /// does.
    /// </summary>
    private static bool SameTypeName(TypeAnalysisContext? left, TypeAnalysisContext? right)
    {
        return left != null && right != null
                            && (ReferenceEquals(left, right) || left.FullName == right.FullName);
    }

    /// <summary>
    /// Finds stack slots whose address reaches a by-ref call parameter and gives each a managed
    /// reference type when every call agrees on that type. Each seeded slot's first defining move
    /// then loads constant 0. exactSharedReference may supply the exact reference type for a call
    /// and parameter index when the declared parameter is generic. Returns true if any slot was
    /// seeded.
    /// </summary>
    internal static bool SeedByRefReferenceSlots(List<Instruction> instructions, HashSet<Instruction> carryingReturnBuffer,
        IReadOnlyDictionary<(Instruction, int), int> frameAccessWidths, int pointerSize,
        Func<Instruction, int, TypeAnalysisContext>? exactSharedReference = null)
    {
        // Quick exit: nothing to do unless some call or delegate invoke targets a method with at
        // least one by-ref parameter.
        if (!instructions.Any(i =>
            {
                if (i.OpCode is OpCode.Call or OpCode.DelegateInvoke && i.Operands.Count > 0
                             && i.Operands[0] is MethodAnalysisContext m)
                    return m.Parameters.Any(p => p.ParameterType is ByRefTypeAnalysisContext);
                return false;
            }))
            return false;
        // Maps each local to all instructions that write it, in instruction order. Later code
        // treats element [0] as the slot's first definition.
        var definitions = instructions.Where(i => i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!)
            .ToDictionary(g => g.Key, g => g.ToList());
        var escaped = SsaSimplifier.CollectEscapedLocals(instructions);
        var allLocals = new HashSet<LocalVariable>();
        // Collects every local referenced anywhere, including through address-of, memory base and
        // index, and field references. A slot missing from this set disqualifies the generic
        // proof.
        void ObserveRuntimeValue(object? operand)
        {
            switch (operand)
            {
                case LocalVariable local: allLocals.Add(local); break;
                case AddressOfOperand address: ObserveRuntimeValue(address.Value); break;
                case MemoryOperand memory: ObserveRuntimeValue(memory.Base); ObserveRuntimeValue(memory.Index); break;
                case FieldReference field: ObserveRuntimeValue(field.Local); break;
            }
        }
        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands) ObserveRuntimeValue(operand);
        }

        // Follows a chain of locals that each have exactly one definition, where that definition
        // is a plain two-operand move with no numeric conversion or width extension. It stops at
        // an address-of of a stack slot. For example, with a = &slot; b = a, passing b resolves to
        // slot. The visited set ends cycles. Any other ending returns null.
        LocalVariable? LookThroughValueMoves(object? value)
        {
            var visited = new HashSet<LocalVariable>();
            while (value is LocalVariable local && visited.Add(local)
                   && definitions.TryGetValue(local, out var defs) && defs.Count == 1 && defs[0].OpCode == OpCode.Move
                   && defs[0].Operands.Count == 2 && !defs[0].NumericConversion.HasValue && !defs[0].WidthExtension.HasValue)
            {
                value = defs[0].Operands[1];
            }

            return value is AddressOfOperand address && address.Value is LocalVariable slot && IsStackSlot(slot) ? slot : null;
        }

        // proposedByCell holds one proposed element type per slot, where null means unknown or
        // conflicting. cellByProposal maps slots proven by generic inference to their call's slot
        // list. conflictedCells gathers every slot passed by reference to any call.
        var proposedByCell = new Dictionary<LocalVariable, TypeAnalysisContext?>();
        var cellByProposal = new Dictionary<LocalVariable, List<LocalVariable>>();
        var conflictedCells = new HashSet<LocalVariable>();
        foreach (var instruction in instructions)
        {
            // Calls in carryingReturnBuffer are skipped entirely.
            if (instruction.OpCode is not (OpCode.Call or OpCode.DelegateInvoke) || instruction.Operands.Count == 0 ||
                instruction.Operands[0] is not MethodAnalysisContext method || carryingReturnBuffer.Contains(instruction))
                continue;
            // Arguments start after two leading operands for Call and one for DelegateInvoke, plus
            // one more for an instance method's receiver. For example, an instance method reached
            // by Call has its first parameter at operand 3.
            var offset = (instruction.OpCode == OpCode.Call ? 2 : 1) + (!method.IsStatic ? 1 : 0);
            var proposal = new List<LocalVariable>();
            for (var i = 0; i < method.Parameters.Count && offset + i < instruction.Operands.Count; i++)
            {
                var calleeMethod = method is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : method;
                // The shape is unknown when the uninstantiated declaration of the parameter still
                // contains generic parameters.
                var parameterShapeUnknown = GenericInstantiation.HasAnyGenericParameters(calleeMethod.Parameters[i].ParameterType);
                if ((GetCallParameterType(method, instruction, i) is not ByRefTypeAnalysisContext byRef) ||
                    (LookThroughValueMoves(instruction.Operands[offset + i]) is not {} byRefSlot))
                    continue;
                // The same proposal list is later stored in cellByProposal, so it also collects
                // by-ref slots from this call's later parameters.
                proposal.Add(byRefSlot);
                conflictedCells.Add(byRefSlot);
                var elementType = byRef.ElementType;
                // A non-generic declared parameter whose element is a managed reference proposes
                // that element directly.
                var knownReferenceElement = !parameterShapeUnknown && IsManagedReference(elementType) ? elementType : null;
                if (parameterShapeUnknown && byRefSlot.Type == null &&
                    exactSharedReference?.Invoke(instruction, i) is { } exactReference && IsManagedReference(exactReference))
                    knownReferenceElement = exactReference;
                // Fallback for an untyped slot with no known element. The element must be
                // non-generic and not System.Object, and must be either a managed reference or an
                // I8, U8 or R8 on an 8-byte pointer. It is proposed only when the generic proof
                // below succeeds.
                var openShapeProposal = knownReferenceElement == null && byRefSlot.Type == null &&
                                        !GenericInstantiation.HasAnyGenericParameters(elementType) &&
                                        elementType.FullName != "System.Object" &&
                                        (IsManagedReference(elementType) ||
                                         (elementType.Type is Il2CppTypeEnum.I8 or Il2CppTypeEnum.U8 or Il2CppTypeEnum.R8 && pointerSize == 8));
                if (openShapeProposal && SeedByRefReferenceSlots(instruction, method))
                {
                    knownReferenceElement = elementType;
                    cellByProposal[byRefSlot] = proposal;
                }

                // The first proposal wins. A later proposal that is a different instance,
                // including null, collapses the slot to null so it is never seeded.
                if (proposedByCell.TryGetValue(byRefSlot, out var knownProposal) && !ReferenceEquals(knownProposal, knownReferenceElement))
                    proposedByCell[byRefSlot] = null!;
                else if (!proposedByCell.ContainsKey(byRefSlot))
                    proposedByCell[byRefSlot] = knownReferenceElement;
            }
        }

        // Local proof for one call. It unifies the base method's generic parameters in parameter
        // order and stops at the first argument that fails a check. It succeeds only if every
        // generic parameter ends up inferred as a reference type that is neither generic nor
        // System.ValueType.
        bool SeedByRefReferenceSlots(Instruction call, MethodAnalysisContext method)
        {
            // A by-ref to a bare generic parameter rules the proof out.
            if (method.Parameters.Any(p => p.ParameterType is ByRefTypeAnalysisContext { ElementType: GenericParameterTypeAnalysisContext }))
                return false;
            if (method is not ConcreteGenericMethodAnalysisContext concrete)
                return false;

            var base_ = concrete.BaseMethodContext;
            var valueType = concrete.AppContext.SystemTypes.SystemValueType;
            var systemObject = concrete.AppContext.SystemTypes.SystemObjectType;
            var callOffset = (call.OpCode == OpCode.Call ? 2 : 1) + (!method.IsStatic ? 1 : 0);
            var inferred = new TypeAnalysisContext[base_.GenericParameters.Count];
            for (var parameterIndex = 0;
                 parameterIndex < base_.Parameters.Count && callOffset + parameterIndex < call.Operands.Count;
                 parameterIndex++)
            {
                var declaredParameter = base_.Parameters[parameterIndex].ParameterType;
                if (!GenericInstantiation.HasAnyGenericParameters(declaredParameter))
                    continue;

                var parameterShapeUnknown = GenericInstantiation.HasAnyGenericParameters(concrete.Parameters[parameterIndex].ParameterType);
                // Stops at the first generic parameter whose actual type is unavailable, or whose
                // concrete type is fully instantiated without being System.Object, or whose
                // argument does not resolve to a stack slot. Because this is a break, later
                // parameters are never examined.
                if (GetCallParameterType(method, call, parameterIndex) is not { } actualParameter || !(parameterShapeUnknown || ReferenceEquals(actualParameter, systemObject)) ||
                    LookThroughValueMoves(call.Operands[callOffset + parameterIndex]) is not { } slot)
                    break;
                var storedType = slot.Type;
                int? brandedWidth = storedType?.Type == Il2CppTypeEnum.VALUETYPE ? null : frameAccessWidths.GetValueOrDefault((call, parameterIndex), 0);
                var storedValueShape = storedType != null && (MetadataResolver.IsScalarPrimitive(storedType) ||
                    (storedType.Type == Il2CppTypeEnum.VALUETYPE && escaped.Contains(slot) && brandedWidth == pointerSize && !storedType.IsValueType));
                // The slot must be referenced somewhere and not reported by CollectEscapedLocals.
                // It must also be untyped or match storedValueShape.
                if (!allLocals.Contains(slot) || escaped.Contains(slot) || (storedType != null && !storedValueShape))
                    break;
                if (!UnifyMethodArgument(declaredParameter, actualParameter, inferred))
                    break;
            }

            return inferred.Length > 0 && !inferred.Any(type => type == null || type.IsValueType || GenericInstantiation.HasAnyGenericParameters(type) ||
                                                                ReferenceEquals(type, valueType));
        }

        // Only slots with a non-null proposal can be seeded.
        var seedable = proposedByCell.Where(p => p.Value != null).Select(p => p.Key).ToHashSet();
        var changed = false;
        foreach (var (slot, proposal) in proposedByCell)
        {
            if (!seedable.Contains(slot))
                continue;
            // A slot proven through generic inference is seeded only if every by-ref slot of the
            // same call is seedable too.
            if (cellByProposal.TryGetValue(slot, out var cells))
            {
                if (!cells.All(seedable.Contains))
                    continue;
                // The slot is also skipped when its first definition copies from a local that is
                // the first-definition source of some by-ref slot left unseeded.
                if (definitions[slot][0].Operands[1] is LocalVariable zero &&
                    conflictedCells.Any(cell => !seedable.Contains(cell) && definitions.TryGetValue(cell, out var cellDefinitions) &&
                                                ReferenceEquals(cellDefinitions[0].Operands[1], zero)))
                    continue;
            }

            // Seeding types the slot, records ByRefReferenceStorageType for reference proposals,
            // marks the copied source local as DetachedSharedZero, and replaces the first
            // definition's source with 0.
            var box = definitions[slot][0];
            slot.Type = proposal;
            if (!proposal.IsValueType)
                slot.ByRefReferenceStorageType = proposal;
            if (box.Operands[1] is LocalVariable { DetachedSharedZero: false } detachedZero)
                detachedZero.DetachedSharedZero = true;
            box.Operands[1] = 0;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// One sweep over all instructions. Every helper is combined with a non-short-circuit |= so
    /// each one runs, and the result is true if any local gained a type. ResolveTypesAndFields
    /// calls this repeatedly until a sweep reports no change.
    /// </summary>
    private static bool PropagateTypesOnce(MethodAnalysisContext method, List<Instruction> instructions, HashSet<LocalVariable> readAsRuntimeClass,
        HashSet<LocalVariable> metadataGlobalMethodInfos, HashSet<LocalVariable> polymorphicZeroes, HashSet<LocalVariable> zeroDerived)
    {
        var changed = false;
        foreach (var instruction in instructions)
        {
            // Applied to every instruction regardless of opcode, because memory operands can
            // appear anywhere.
            changed |= PropagateArraySubscriptAsInteger(instruction, method.AppContext.SystemTypes.SystemInt32Type);
            switch (instruction.OpCode)
            {
                case OpCode.Move:
                    // Moves with a numeric conversion are left to SeedLiftedNumericDomains, which
                    // runs after the fixpoint loop.
                    if (!instruction.NumericConversion.HasValue)
                    {
                        changed |= PropagateArrayElementLoad(instruction, method);
                        changed |= PropagateMove(instruction, polymorphicZeroes);
                        // Locals that received a MethodAnalysisContext are excluded as bases here.
                        changed |= PropagateMethodInfoDerivedPointerType(instruction, method.AppContext.SystemTypes.SystemIntPtrType, metadataGlobalMethodInfos);
                        changed |= PropagateByRefDereference(instruction, method);
                        changed |= PropagateRuntimeClassFromObjectHeader(instruction, method, readAsRuntimeClass, null);
                    }

                    break;
                case OpCode.Phi:
                    changed |= PropagatePhi(instruction, zeroDerived, method);
                    break;
                case OpCode.Add:
                case OpCode.Subtract:
                case OpCode.Multiply:
                case OpCode.Divide:
                case OpCode.Modulo:
                case OpCode.And:
                case OpCode.Or:
                case OpCode.Xor:
                    changed |= PropagateBinaryNumericOperation(instruction);
                    break;
                case OpCode.SquareRoot:
                case OpCode.Not:
                case OpCode.Negate:
                    changed |= PropagateUnaryNumericOperation(instruction);
                    break;
                case OpCode.RotateLeft:
                    // Requires at least four operands. Both the destination and the first source
                    // are typed as UInt32.
                    if (instruction.Operands.Count >= 4 &&
                        instruction.Operands[0] is LocalVariable packedDestination &&
                        instruction.Operands[1] is LocalVariable packedSource)
                    {
                        changed |= SetTypeIfUnknown(packedDestination, method.AppContext.SystemTypes.SystemUInt32Type);
                        changed |= SetTypeIfUnknown(packedSource, method.AppContext.SystemTypes.SystemUInt32Type);
                    }
                    break;
                case OpCode.CheckEqual:
                case OpCode.CheckGreater:
                case OpCode.CheckLess:
                case OpCode.CheckNotEqual:
                case OpCode.CheckGreaterOrEqual:
                case OpCode.CheckLessOrEqual:
                {
                    // Comparisons align their operand types, and the result local becomes Boolean
                    // if still untyped.
                    changed |= PropagateBinaryOperandTypes(instruction);
                    if (instruction.Destination is LocalVariable res)
                        changed |= SetTypeIfUnknown(res, method.AppContext.SystemTypes.SystemBooleanType);

                    break;
                }
                case OpCode.IsInstance:
                {
                    if (instruction.Destination is LocalVariable res)
                        changed |= SetTypeIfUnknown(res, method.AppContext.SystemTypes.SystemBooleanType);

                    break;
                }
                case OpCode.NewDelegate:
                {
                    // The delegate type is taken from operand 1 when it is a TypeAnalysisContext.
                    if (instruction.Destination is LocalVariable dest && instruction.Operands.Count >= 2
                                                                      && instruction.Operands[1] is TypeAnalysisContext type)
                        changed |= SetTypeIfUnknown(dest, type);
                    break;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// An index local of a memory operand is typed Int32 when its scale is above 1 and its base has
    /// an array type. For example, [arr + i*8] with arr typed string[] types i. A scale of 1 is
    /// ignored.
    /// </summary>
    internal static bool PropagateArraySubscriptAsInteger(Instruction instruction, TypeAnalysisContext int32Type)
    {
        var changed = false;
        foreach (var operand in instruction.Operands)
        {
            if (operand is not MemoryOperand memoryOperand || memoryOperand.Index is not LocalVariable index || memoryOperand.Scale <= 1 ||
                memoryOperand.Base is not { } @base || GetOperandType(@base) is not (SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext))
                continue;

            changed |= SetTypeIfUnknown(index, int32Type);
        }

        return changed;
    }

    /// <summary>
    /// Handles only a plain move from memory into a local. Bases in excludedBases are skipped.
    /// </summary>
    internal static bool PropagateMethodInfoDerivedPointerType(Instruction instruction, TypeAnalysisContext intPtrType,
        HashSet<LocalVariable>? excludedBases = null)
    {
        if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2 ||
            instruction.Operands[0] is not LocalVariable destination ||
            instruction.Operands[1] is not MemoryOperand memory)
            return false;
        if (excludedBases != null && memory.Base is LocalVariable baseLocal && excludedBases.Contains(baseLocal))
            return false;

        // The destination becomes IntPtr only when IsMethodInfoDerivedMemory accepts the memory
        // operand. Short-circuiting means no type is set otherwise.
        return IsMethodInfoDerivedMemory(memory, intPtrType) && SetTypeIfUnknown(destination, intPtrType);
    }

    /// <summary>
    /// Returns the destination of every move whose source operand is a MethodAnalysisContext.
    /// </summary>
    private static HashSet<LocalVariable> FindMetadataGlobalMethodInfoLocals(List<Instruction> instructions)
    {
        var metadataGlobalLocals = new HashSet<LocalVariable>();
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode == OpCode.Move && instruction.Operands.Count >= 2 &&
                instruction.Operands[0] is LocalVariable destination &&
                instruction.Operands[1] is MethodAnalysisContext)
                metadataGlobalLocals.Add(destination);
        }

        return metadataGlobalLocals;
    }

    /// <summary>
    /// Types the result of a load from exactly [p], with no index, scale or addend, where p is a
    /// by-ref or pointer local. A value-type element is applied only for scalar primitives whose
    /// size equals the load width. For example, for ref int a 4-byte load types the destination int
    /// and an 8-byte load does nothing. A reference element needs a width of 0 or the pointer size.
    /// </summary>
    internal static bool PropagateByRefDereference(Instruction instruction, MethodAnalysisContext method)
    {
        if (instruction.Operands.Count < 2 ||
            instruction.Operands[0] is not LocalVariable destination ||
            instruction.Operands[1] is not MemoryOperand { Index: null, Scale: 0, Addend: 0 } memory ||
            memory.Base is not LocalVariable { Type: ByRefTypeAnalysisContext or PointerTypeAnalysisContext } baseLocal)
            return false;

        var elementType = ((WrappedTypeAnalysisContext)baseLocal.Type!).ElementType;
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        if (elementType.IsValueType)
        {
            return MetadataResolver.IsScalarPrimitive(elementType) &&
                   memory.ValueSize == X64CallingConventionResolver.GetValueTypeSize(elementType, pointerSize) &&
                   SetTypeIfUnknown(destination, elementType);
        }
        if (memory.ValueSize != 0 && memory.ValueSize != pointerSize)
            return false;
        return SetTypeIfUnknown(destination, elementType);
    }

    /// <summary>
    /// Mirror of PropagateByRefDereference for stores: writing a local to exactly [p] types that
    /// local with p's scalar primitive element, if the store width equals the element's size.
    /// </summary>
    internal static bool PropagateScalarStoreThroughPointer(Instruction instruction, MethodAnalysisContext method)
    {
        if (instruction.Operands.Count < 2 ||
            instruction.Operands[0] is not MemoryOperand { Index: null, Scale: 0, Addend: 0 } memory ||
            instruction.Operands[1] is not LocalVariable source ||
            memory.Base is not LocalVariable { Type: ByRefTypeAnalysisContext or PointerTypeAnalysisContext } baseLocal)
            return false;

        var elementType = ((WrappedTypeAnalysisContext)baseLocal.Type!).ElementType;
        return MetadataResolver.IsScalarPrimitive(elementType) &&
               memory.ValueSize == X64CallingConventionResolver.GetValueTypeSize(elementType, method.AppContext.Binary.PointerSizeBytes) &&
               SetTypeIfUnknown(source, elementType);
    }
}
