/*
 * Retypes reference-typed local slots in a flat instruction list by comparing the types stored
 * into each slot with the types its uses demand. Shared collectors gather each slot's stored
 * types, the types required by calls and copies that read it, and the slots whose address is
 * taken. One routine widens a slot to a common base class of its stores, another narrows a slot to
 * the most general of its stored types, and another narrows a call's destination and its copies to
 * the call's return type. Each writes LocalVariable.Type in place and returns true when any slot
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Accepts only plain non-generic classes, so array, pointer, generic-instance and other
    /// wrapped type contexts never qualify as merge candidates or bases.
    /// </summary>
    static bool IsClosedReferenceClass(TypeAnalysisContext type)
        => type.Type == Il2CppTypeEnum.IL2CPP_TYPE_CLASS && !type.IsValueType && !type.IsInterface
           && type is not WrappedTypeAnalysisContext && type.GenericParameters.Count == 0;

    /// <summary>
    /// Finds the nearest closed reference class in the first input's inheritance chain
    /// that every input inherits from.
    /// </summary>
    static TypeAnalysisContext? CommonReferenceInputType(List<TypeAnalysisContext> inputs, TypeAnalysisContext? currentType)
    {
        // A single stored type gives nothing to merge, and one stored value type or interface
        // rules out a class-chain answer.
        if (inputs.Count < 2 || inputs.Any(type => !IsClosedReferenceClass(type)))
            return null;

        // The visited set stops the walk on a cyclic base chain, and its count caps it at 32
        // ancestors.
        var seenCandidates = new HashSet<TypeAnalysisContext>();
        for (TypeAnalysisContext? candidate = inputs[0];
             candidate != null && seenCandidates.Count < 32 && seenCandidates.Add(candidate);
             candidate = candidate.BaseType)
        {
            // Only the first ancestor that all inputs inherit from is considered; if the
            // current-type check rejects it, the search ends rather than moving further up the
            // chain.
            if (!IsClosedReferenceClass(candidate) || !inputs.All(type => InheritsFrom(type, candidate)))
                continue;
            //Only widen a current closed reference class that is strictly narrower than the candidate.
            if (currentType != null
                && (!IsClosedReferenceClass(currentType) || ValueTypeStackBufferRecovery.SameSnapshotType(currentType, candidate)
                    || !InheritsFrom(currentType, candidate)))
                return null;
            // For example, inputs A and B whose nearest shared base is C, with the local declared
            // as A, return C, because A inherits from C and differs from it.
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Widens a reference local to the nearest common base class of all the types stored
    /// into it, when every use of the local accepts that wider type.
    /// </summary>
    internal static bool WidenReferenceMergeSlots(List<Instruction> instructions)
    {
        // These three collections are built once before any local is retyped, so every decision in
        // the loop below sees the types as they were on entry.
        var addressed = CollectAddressedLocals(instructions);
        var memoryBases = CollectMemoryOperandBases(instructions);
        var required = CollectRequiredTypes(instructions);
        bool changed = false;
        foreach (var (local, inputs) in CollectStoredTypes(instructions))
        {
            // Slots with identity-bearing roles, address-taken slots and slots used as a memory
            // base are excluded, since retyping them would change what other code sees through the
            // same storage.
            if (local.Type == null || local.IsThis || local.IsReturn || local.IsReturnBuffer || local.ParameterIndex >= 0
                || addressed.Contains(local) || memoryBases.Contains(local)
                || CommonReferenceInputType(inputs, local.Type) is not { } common
                //Each use-site type must still accept the widened type.
                || required.GetValueOrDefault(local)?.Any(type =>
                       !ValueTypeStackBufferRecovery.SameSnapshotType(common, type)
                       && !common.IsAssignableTo(type) && !IlGenerator.WidensTo(common, type)) == true)
                continue;
            //Every read of the local must be a copy, type test, comparison or ordinary
            //call, and no field of it may be accessed.
            if (!instructions.All(row => !FrameReturnCopyRecovery.ReadsValue(row, local)
                || (!row.Operands.Any(value => value is FieldReference target && ReferenceEquals(target.Local, local))
                    && (row.OpCode is OpCode.IsInstance or OpCode.AsInstance or OpCode.CastClass
                        or OpCode.CheckEqual or OpCode.CheckNotEqual
                        || (row.OpCode is OpCode.Call or OpCode.CallVoid
                            && row.Operands[0] is MethodAnalysisContext callee
                            && !row.Operands.Contains("$object-construction")
                            && !row.ReturnBufferRecovered
                            && !row.NativeTrailingReturnBuffer
                            && row.NativeLeadingReturnBufferTarget == null
                            && !X64CallingConventionResolver.IsReturningAnOversizedStructure(callee)
                            && !X64CallingConventionResolver.UsesGenericReturnBuffer(callee))
                        || (row.OpCode == OpCode.Move && row.Operands is { Count: 2 } move
                            && move[0] is (LocalVariable or FieldReference or FieldAnalysisContext)
                            && move[1] is LocalVariable copySource
                            && ReferenceEquals(copySource, local))))))
                continue;
            // The call branch above does not check the argument's position; argument and receiver
            // types are already covered by the required-type check.
            local.Type = common;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Narrows a slot that is written more than once to the most general of its stored types, when
    /// that type is strictly narrower than the declared type, no type test on the slot concerns it,
    /// and every use accepts it.
    /// </summary>
    internal static bool NarrowMultiplyAssignedSlots(List<Instruction> instructions)
    {
        var changed = false;

        //Bounded number of passes: each pass can only narrow further from newly narrowed slots.
        Dictionary<LocalVariable, List<TypeAnalysisContext>>? storeCandidates = null;
        HashSet<LocalVariable>? memoryBases = null;
        HashSet<LocalVariable>? addressed = null;
        // Stored and required types are rebuilt on every pass so later passes read the slot types
        // set by earlier ones, while type-check operands, memory bases and addressed slots are
        // built once and reused.
        for (var pass = 0; pass < 4; pass++)
        {
            var stores = CollectStoredTypes(instructions);
            if (stores.Count == 0) return changed;

            storeCandidates ??= CollectTypeCheckOperands(instructions);

            memoryBases ??= CollectMemoryOperandBases(instructions);

            //Slots whose address is taken are not retyped from their stores.
            addressed ??= CollectAddressedLocals(instructions);

            var requiredTypes = CollectRequiredTypes(instructions);
            var anyChanged = false;
            foreach (var (local, types) in stores)
            {
                if (local.Type == null || local.IsThis || local.IsReturn
                    || local.ParameterIndex >= 0 || memoryBases.Contains(local) || addressed.Contains(local))
                    continue;

                // For example, stores of B and of its base A give A, which replaces a declared
                // Object; sibling classes with no common stored type give null and the slot is
                // left alone.
                var common = CommonStoredType(types);
                if (common == null || !IsStrictlyMoreDerived(common, local.Type)
                    || IsUnderTypeCheck(local, common, storeCandidates)
                    || !SatisfiesEveryUse(common, requiredTypes.GetValueOrDefault(local)))
                    continue;

                local.Type = common;
                anyChanged = changed = true;
            }

            // A pass that changes nothing ends the loop early; otherwise it stops after four
            // passes.
            if (!anyChanged) return changed;
        }

        return changed;
    }

    /// <summary>
    /// Maps each local destination to the types of all values stored into it, in instruction order.
    /// </summary>
    static Dictionary<LocalVariable, List<TypeAnalysisContext>> CollectStoredTypes(List<Instruction> instructions)
    {
        var candidates = new Dictionary<LocalVariable, List<TypeAnalysisContext>>();
        var disqualified = new HashSet<LocalVariable>();

        foreach (var instruction in instructions)
        {
            // Once disqualified, a local stays out, so a later reference-type store cannot bring
            // it back.
            if (instruction.Destination is not LocalVariable destination || disqualified.Contains(destination))
                continue;

            // Any instruction shape that StoredValueType does not recognise yields null here and
            // so disqualifies its destination.
            var type = StoredValueType(instruction);
            if (type == null || IsVoid(type) || type.IsValueType || type.IsInterface
                || IsUnidentifiedSlotType(type) || type is GenericParameterTypeAnalysisContext)
            {
                // For example, a local that receives an A, then an int, then a B is dropped at the
                // int and never listed again.
                disqualified.Add(destination);
                candidates.Remove(destination);
                continue;
            }

            if (!candidates.TryGetValue(destination, out var stored))
                candidates[destination] = stored = [];
            stored.Add(type);
        }

        return candidates;
    }

    /// <summary>
    /// Calls give their return type, two-operand moves give the source operand's type, and type
    /// tests with three operands give the tested type.
    /// </summary>
    static TypeAnalysisContext? StoredValueType(Instruction? instruction) => instruction switch
    {
        { IsCall: true, Operands.Count: >= 1, Operands: [MethodAnalysisContext callee, .. ] } => GetCallReturnType(callee, instruction),
        { OpCode: OpCode.Move, Operands.Count: 2, Operands: [_, var right] } => GetOperandType(right),
        { OpCode: OpCode.IsInstance or OpCode.AsInstance, Operands.Count: 3, Operands: [_, _, TypeAnalysisContext cast] } => cast,
        _ => null,
    };

    /// <summary>
    /// Checks a candidate type against the types a local's uses demand; a local with no recorded
    /// uses accepts any candidate.
    /// </summary>
    static bool SatisfiesEveryUse(TypeAnalysisContext candidate, List<TypeAnalysisContext>? required)
    {
        if (required == null) return true;

        foreach (var expected in required)
        {
            //Each use must name the same type or be assignable in one direction.
            var comparableToExpected = SameTypeName(expected, candidate);
            // Assignability in either direction is enough, so a use that demands a type derived
            // from the candidate does not block it.
            if (!comparableToExpected
                && !candidate.IsAssignableTo(expected) && !expected.IsAssignableTo(candidate)) return false;
        }
        return true;
    }

    /// <summary>
    /// Maps each local to the types its reads require: the destination type of a two-operand move
    /// that copies it, the declaring type when it is a call receiver, and the parameter type when
    /// it is a call argument.
    /// </summary>
    static Dictionary<LocalVariable, List<TypeAnalysisContext>> CollectRequiredTypes(List<Instruction> instructions)
    {
        var required = new Dictionary<LocalVariable, List<TypeAnalysisContext>>();
        // Value types, function pointers, generic parameters and unidentified types are never
        // recorded, so such uses place no constraint on the local.
        void Require(LocalVariable? local, TypeAnalysisContext? type)
        {
            if (local == null || type == null || IsVoid(type) || type.IsValueType
                || type is FunctionPointerTypeAnalysisContext || IsUnidentifiedSlotType(type)
                || type is GenericParameterTypeAnalysisContext) return;
            if (!required.TryGetValue(local, out var types)) required[local] = types = [];
            types.Add(type);
        }

        foreach (var instruction in instructions)
        {
            // The list pattern matches only moves with exactly two operands whose source is a
            // local.
            if (instruction.OpCode == OpCode.Move && instruction.Operands is [var left, LocalVariable right])
                Require(right, GetOperandType(left));
            if (!instruction.IsCall || instruction.Operands.Count == 0 || instruction.Operands[0] is not MethodAnalysisContext callee) continue;
            // Operands are laid out as method, then destination for Call, then receiver for
            // instance methods, then arguments; an instance Call therefore has its first argument
            // at 3 and a static CallVoid at 1.
            int firstParameterIndex = (callee.IsStatic ? 1 : 2) + (instruction.OpCode == OpCode.Call ? 1 : 0);

            if (!callee.IsStatic)
            {
                var receiverIndex = instruction.OpCode == OpCode.Call ? 2 : 1;
                if (instruction.Operands.Count > receiverIndex
                    && instruction.Operands[receiverIndex] is LocalVariable receiver)
                    Require(receiver, callee.DeclaringType);
            }

            for (int i = firstParameterIndex; i < instruction.Operands.Count; i++)
            {
                int parameterIndex = i - firstParameterIndex;
                // Extra trailing operands beyond the declared parameters are ignored.
                if (parameterIndex >= callee.Parameters.Count) break;
                if (instruction.Operands[i] is LocalVariable value)
                    Require(value, GetCallParameterType(callee, instruction, parameterIndex));
            }
        }

        return required;
    }

    /// <summary>
    /// Returns the first stored type that every stored type is assignable to or shares a name with,
    /// so duplicates and order do not change which type qualifies, only which equal-named one is
    /// picked; an empty list gives null.
    /// </summary>
    static TypeAnalysisContext? CommonStoredType(List<TypeAnalysisContext> types)
    {
        foreach (var candidate in types)
        {
            bool everyAssignableToCandidate = true;
            foreach (var source in types)
            {
                //Types with the same name count as the same type.
                if (SameTypeName(source, candidate)) continue;
                if (source.IsAssignableTo(candidate)) continue;
                everyAssignableToCandidate = false;
                break;
            }

            if (everyAssignableToCandidate) return candidate;
        }

        return null;
    }

    /// <summary>
    /// Collects the locals whose address is taken by any instruction operand.
    /// </summary>
    internal static HashSet<LocalVariable> CollectAddressedLocals(List<Instruction> instructions)
    {
        var addressed = new HashSet<LocalVariable>();
        foreach (var instruction in instructions)
            foreach (var operand in instruction.Operands)
                CollectAddressedLocalsFromOperand(operand, ref addressed);
        return addressed;
    }

    /// <summary>
    /// Three operand shapes count: the address of a local, a local recorded as holding a copy of an
    /// address, and the address of a member of a local. Other operand shapes, including nested
    /// ones, are not searched.
    /// </summary>
    static void CollectAddressedLocalsFromOperand(object? operand, ref HashSet<LocalVariable> addressed)
    {
        switch (operand)
        {
            case AddressOfOperand { Value: LocalVariable local }: addressed.Add(local); break;
            case LocalVariable { StoredCopyAddressSource: not null } local: addressed.Add(local); break;
            case AddressOfOperand { Value: MemberAccess { MemberReference: LocalVariable local } }: addressed.Add(local); break;
        }
    }

    /// <summary>
    /// Narrows a call's destination and all of its plain copies to the call's return type,
    /// when each of them is assigned only once and is declared with a wider type.
    /// </summary>
    internal static bool NarrowCallReturnCopies(List<Instruction> instructions)
    {
        // The copy graph, type-check operands, memory bases and addressed slots are built lazily
        // on the first qualifying call and reused for every later call, even after slots in the
        // loop have been retyped.
        var changed = false;
        Dictionary<LocalVariable, List<LocalVariable>>? copyGraph = null;
        Dictionary<LocalVariable, List<TypeAnalysisContext>>? typeChecks = null;
        HashSet<LocalVariable>? memoryBases = null;
        HashSet<LocalVariable>? addressed = null;

        foreach (var instruction in instructions)
        {
            if (!instruction.IsCall || instruction.Operands.Count == 0
                || instruction.Operands[0] is not MethodAnalysisContext callee
                || instruction.Destination is not LocalVariable destination) continue;

            // Value-type, void, generic-parameter and unidentified returns give no reference type
            // to narrow to.
            var returnType = GetCallReturnType(callee, instruction);
            if (returnType == null || IsVoid(returnType) || returnType.IsValueType
                || IsUnidentifiedSlotType(returnType) || returnType is GenericParameterTypeAnalysisContext) continue;

            //A covariant interface declared on the destination is kept in place of the return type.
            if (destination.Type is { } declared && CanWidenCovariantInterface(returnType, declared))
                returnType = declared;

            copyGraph ??= BuildCopyGraph(instructions);
            typeChecks ??= CollectTypeCheckOperands(instructions);
            memoryBases ??= CollectMemoryOperandBases(instructions);
            addressed ??= CollectAddressedLocals(instructions);

            // The whole copy group is treated together: one unsuitable member blocks narrowing for
            // all of them.
            var copies = CopyClosure(destination, copyGraph);
            // A copy declared narrower than, or unrelated to, the return type blocks the group,
            // since narrowing the rest would leave a copy the new type cannot flow into.
            if (copies.Any(local => local.Type == null
                    || !ValueTypeStackBufferRecovery.SameSnapshotType(local.Type, returnType)
                    && !IsStrictlyMoreDerived(returnType, local.Type)))
                continue;

            // A copy written by more than one instruction may hold values other than this call's
            // result, and an address-taken copy is allowed only when its address is merely read.
            if (copies.Any(local => instructions.Count(row => ReferenceEquals(row.Destination, local)) > 1
                    || addressed.Contains(local) && !OnlyReadsAddress(local, instructions)))
                continue;

            foreach (var copy in copies)
            {
                // Copies already of the return type pass the group checks above but are skipped
                // here, as are slots under a type test for that type and memory-base slots.
                if (copy.Type == null || !IsStrictlyMoreDerived(returnType, copy.Type)
                    || IsUnderTypeCheck(copy, returnType, typeChecks) || memoryBases.Contains(copy))
                    continue;

                copy.Type = returnType;
                changed = true;
            }
        }

        return changed;
    }
}
