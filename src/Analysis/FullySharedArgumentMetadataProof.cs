/*
 * Proves that a native call passes a fully shared generic method its metadata through R8, by
 * checking both the lifted ISIL call and the raw x86-64 instructions. Matches requires a
 * four-operand void call using rcx, rdx and r8. Registered then confirms the call address maps to
 * the canonical method and one fully shared variant, and NativeInputs confirms the native call and
 * the RIP-relative load into R8. Shape, Original and Closed limit this to a one-parameter instance
 * method on a one-parameter generic reference type, closed over a non-enum struct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class FullySharedArgumentMetadataProof
{
    internal static bool Matches(MethodAnalysisContext method, Instruction call,
        Instruction metadataLoad, MethodAnalysisContext target, ulong pointer)
    {
        if (call is not { OpCode: OpCode.CallVoid, Operands: not null } || call.Operands.Count != 4 ||
            call.Operands[1] is not LocalVariable { Register.Name: "rcx" } ||
            call.Operands[2] is not LocalVariable { Register.Name: "rdx" } ||
            call.Operands[3] is not LocalVariable { Register.Name: "r8" } ||
            !Registered(pointer, target, method.AppContext.MethodsByAddress.GetValueOrDefault(pointer) ?? [],
                type => ObjectFieldZeroRecovery.ExactSize(type, method)))
            return false;

        // Native instructions are indexed by address so the ISIL call and load map to their x86
        // counterparts. The slot read by the load must resolve to a concrete generic method
        // holding the very MethodSpec object of the target.
        return NativeInputs(Utils.X86Utils.Iterate(method).ToDictionary(row => row.IP),
            call.Address, metadataLoad.Address, pointer,
            slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot) is
                ConcreteGenericMethodAnalysisContext copied
                && target is ConcreteGenericMethodAnalysisContext closed
                && ReferenceEquals(copied.MethodRef?.MethodSpec, closed.MethodRef.MethodSpec));
    }

    /// <summary>
    /// The call must be a rel32 call straight to target, and the load a 64-bit mov into R8 from an
    /// RIP-relative address accepted by metadataAt with no segment prefix. The final check goes to
    /// FreshNativeRegister with the load and call addresses.
    /// </summary>
    internal static bool NativeInputs(IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        ulong call, ulong load, ulong target, Func<ulong, bool> metadataAt) =>
        native.TryGetValue(call, out var branch) && branch.Code == Iced.Intel.Code.Call_rel32_64 &&
        branch.NearBranchTarget == target && native.TryGetValue(load, out var copy) &&
        copy.Code == Iced.Intel.Code.Mov_r64_rm64 && copy.Op0Register == Iced.Intel.Register.R8 &&
        copy.IsIPRelativeMemoryOperand && copy.SegmentPrefix == Iced.Intel.Register.None &&
        metadataAt(copy.IPRelativeMemoryAddress) &&
        NativeAggregateLaneRecovery.FreshNativeRegister(native, load, call, Iced.Intel.Register.R8);

    internal static bool Registered(ulong pointer, MethodAnalysisContext target,
        IReadOnlyList<MethodAnalysisContext> variants, Func<TypeAnalysisContext, int?> exactSize)
    {
        // Needs a nonzero pointer and a closed, non-enum value-type argument whose exact size is
        // above 8 and at most 256: size 16 passes, while 8 or an unknown size fails.
        if (pointer == 0 || target is not ConcreteGenericMethodAnalysisContext { MethodRef: not null } canonical ||
            !Shape(canonical) || canonical.TypeGenericParameters[0] is not
            { IsValueType: true, IsEnumType: false } aggregate ||
            !Closed(aggregate) || exactSize(aggregate) is not (> 8 and <= 256))
            return false;

        ConcreteGenericMethodAnalysisContext? shared = null;
        var seenOriginal = false;
        // Each registered variant must be the canonical base method at this pointer, at most once,
        // or the first concrete generic seen; any other entry rejects, so the base plus one
        // concrete variant passes but two concrete variants fail.
        foreach (var variant in variants)
        {
            if (ReferenceEquals(variant, canonical.BaseMethodContext) && variant.UnderlyingPointer == pointer)
            {
                if (seenOriginal)
                    return false;

                seenOriginal = true;
            }
            else if (shared == null && variant is ConcreteGenericMethodAnalysisContext concrete)
                shared = concrete;
            else
                return false;
        }

        // The lone concrete variant must share pointer and base method, and its type argument must
        // be the fully shared placeholder type with a definition. An empty variant list leaves
        // shared null and fails.
        return shared != null && shared.UnderlyingPointer == pointer &&
            ReferenceEquals(shared.BaseMethodContext, canonical.BaseMethodContext) && Shape(shared) &&
            shared.TypeGenericParameters[0] is
            { DefaultNamespace: "Unity.IL2CPP.Metadata", DefaultName: "__Il2CppFullySharedGenericType", Definition: not null };
    }

    /// <summary>
    /// Requires a void instance method on a reference type with one type argument and no method
    /// type arguments. The base method's only parameter must be the declaring type's first type
    /// parameter, and the closed parameter must be the same object as the type argument.
    /// </summary>
    private static bool Shape(ConcreteGenericMethodAnalysisContext method) =>
        !method.IsStatic && method.IsVoid && method.DeclaringType is { IsValueType: false } &&
        method.TypeGenericParameters.Count == 1 && method.MethodGenericParameters.Count == 0 &&
        method.BaseMethodContext.GenericParameters.Count == 0 &&
        method.BaseMethodContext.DeclaringType?.GenericParameters.Count == 1 &&
        method.BaseMethodContext.Definition is { parameterCount: 1 } &&
        method.Parameters.Count == 1 && method.BaseMethodContext.Parameters.Count == 1 &&
        method.BaseMethodContext.Parameters[0].DefaultParameterType is GenericParameterTypeAnalysisContext
        {
            Type: Il2CppTypeEnum.IL2CPP_TYPE_VAR,
            Index: 0
        } declaration && ReferenceEquals(declaration.Owner, method.BaseMethodContext.DeclaringType) &&
        ReferenceEquals(method.Parameters[0].DefaultParameterType, method.TypeGenericParameters[0]) &&
        Original(method) && Original(method.BaseMethodContext);

    /// <summary>
    /// Rejects methods whose attributes, return type, implementation attributes, or any parameter's
    /// type or attributes are overridden.
    /// </summary>
    private static bool Original(MethodAnalysisContext method) =>
        !method.OverrideAttributes.HasValue && method.OverrideReturnType == null &&
        !method.OverrideImplAttributes.HasValue &&
        method.Parameters.All(parameter => parameter.OverrideParameterType == null &&
            !parameter.OverrideAttributes.HasValue);

    /// <summary>
    /// Returns false past 16 nested levels. A non-instance type needs a definition and no generic
    /// parameters, while an instance needs only every argument closed.
    /// </summary>
    private static bool Closed(TypeAnalysisContext type, int depth = 0) =>
        depth < 16 && (type is not GenericInstanceTypeAnalysisContext instance
        ? type is { Definition: not null, GenericParameters.Count: 0 }
        : instance.GenericArguments.All(argument => Closed(argument, depth + 1)));
}
