/*
 * Records, per call instruction, a snapshot proving that the call binds a leading native return
 * buffer, and rechecks that snapshot before it is used. Capture checks the call shape and the
 * target signature, then stores a Proof keyed by the instruction. Matches looks the proof up and
 * revalidates it against the instruction's present state. RecordRename carries a proof across a
 * variable rename, or drops it if it is no longer current. The weak table does not keep
 * instructions alive, so proofs disappear with their instructions.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A self-checking leading-return-buffer binding. The call
/// shape alone is insufficient proof: generated native code may legitimately
/// have an ordinary pointer-like first parameter and two ordinary value
/// arguments. A retained proof must also describe the output
/// variable and the exact current target signature.
/// </summary>
internal static class CoalescedReturnBufferLayout
{
    /// <summary>
    /// Keyed by instruction identity; an entry goes away when its instruction is collected, so
    /// nothing clears it explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<Instruction, Proof> Proofs = new();

    internal static bool Capture(Instruction call, ulong nativeTarget)
    {
        // A fresh analysis pass may revisit the same instruction; never extend
        // a proof created by an older call shape.
        Proofs.Remove(call);
        // Operand 0 must be the target method, operand 1 the local receiving the result, and
        // operand 2 an address-of a local with a recoverable stack offset. Any failed check
        // returns false with no proof stored, since the old one was already removed.
        if (call.Operands.Count < 3 ||
            call.Operands[0] is not MethodAnalysisContext target ||
            !OriginalSignature(target, nativeTarget) ||
            !IlGenerator.HasProvenLeadingReturnBufferLayout(
                call, target, nativeTarget,
                X64CallingConventionResolver.IsReturningAnOversizedStructure(target), false) ||
            call.Operands[1] is not LocalVariable result ||
            call.Operands[2] is not AddressOfOperand output ||
            output.Value is not LocalVariable homeLocal ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(homeLocal, out _))
            return false;

        // The return type and parameter types are stored as references so that Current can detect
        // a later replacement by reference comparison.
        Proofs.Add(call, new Proof(
            target, nativeTarget, call.Address, call.Index, target.ReturnType,
            target.Parameters.Select(p => p.ParameterType).ToArray(),
            result, output, homeLocal, call.Operands.Count,
            call.NativeLeadingReturnBufferTarget,
            call.NativeLeadingReturnBufferReferenceArgumentsOnly));
        return true;
    }

    internal static bool Matches(Instruction call, MethodAnalysisContext target,
                                 ulong nativeTarget, bool nativeReturnsThroughBuffer)
    {
        // A false nativeReturnsThroughBuffer returns before any lookup. The target and native
        // pointer must equal the captured ones, and then every recorded field is revalidated.
        return nativeReturnsThroughBuffer &&
               Proofs.TryGetValue(call, out var proof) &&
               ReferenceEquals(proof.Target, target) &&
               proof.NativeTarget == nativeTarget &&
               Current(call, proof);
    }

    internal static void RecordRename(Instruction call, LocalVariable from,
                                      LocalVariable to)
    {
        if (!Proofs.TryGetValue(call, out var proof))
            return;

        // Removed before revalidation so that a stale proof is discarded; only a proof that is
        // still current is added back.
        Proofs.Remove(call);
        if (!Current(call, proof))
            return;

        // Only a reference equal to from is swapped; if Result is from but Home is not, only
        // Result becomes to.
        var result = ReferenceEquals(proof.Result, from) ? to : proof.Result;
        var home = ReferenceEquals(proof.Home, from) ? to : proof.Home;
        Proofs.Add(call, proof with { Result = result, Home = home });
    }

    private static bool Current(Instruction call, Proof proof)
    {
        // Compares each captured field with the instruction. A recovered or trailing buffer, a
        // changed opcode, address, index or arity, or any replaced operand, dispatch target or
        // signature type invalidates the proof.
        if (call.OpCode != OpCode.Call || call.ReturnBufferRecovered ||
            call.NativeTrailingReturnBuffer || call.Address != proof.Address ||
            call.Index != proof.Index || call.Operands.Count != proof.Arity ||
            !ReferenceEquals(call.Operands[0], proof.Target) ||
            !ReferenceEquals(call.Operands[1], proof.Result) ||
            !ReferenceEquals(call.Operands[2], proof.Output) ||
            !ReferenceEquals(proof.Output.Value, proof.Home) ||
            !ReferenceEquals(call.NativeLeadingReturnBufferTarget, proof.DispatchTarget) ||
            call.NativeLeadingReturnBufferReferenceArgumentsOnly !=
                proof.ReferencesOnly ||
            !OriginalSignature(proof.Target, proof.NativeTarget) ||
            !ReferenceEquals(proof.Target.ReturnType, proof.ReturnType) ||
            proof.Result.Type is not { } resultType ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(resultType, proof.ReturnType) ||
            proof.Target.Parameters.Count != proof.Parameters.Length)
            return false;

        // Uses a structural comparison rather than reference equality, so a by-ref, pointer or
        // array type rebuilt around the same element still matches.
        for (var i = 0; i < proof.Parameters.Length; i++)
        {
            if (!SameOriginalParameterType(
                    proof.Target.Parameters[i].ParameterType, proof.Parameters[i]))
                return false;
        }

        // Even with everything else unchanged, the proof holds only while the resolver still
        // reports an oversized structure return.
        return X64CallingConventionResolver.IsReturningAnOversizedStructure(proof.Target);
    }

    internal static bool SameOriginalParameterType(
        TypeAnalysisContext current, TypeAnalysisContext captured, int depth = 0)
    {
        // Identical references match at once. Beyond eight levels of nesting, or when the runtime
        // classes differ, the result is false.
        if (ReferenceEquals(current, captured))
            return true;
        if (depth >= 8 || current.GetType() != captured.GetType())
            return false;

        // Only by-ref, pointer, single-dimension array and array wrappers recurse, and arrays must
        // also share a rank. Any other non-identical pair yields false.
        return current switch
        {
            ByRefTypeAnalysisContext currentByRef when captured is
                ByRefTypeAnalysisContext capturedByRef =>
                SameOriginalParameterType(
                    currentByRef.ElementType, capturedByRef.ElementType, depth + 1),
            PointerTypeAnalysisContext currentPointer when captured is
                PointerTypeAnalysisContext capturedPointer =>
                SameOriginalParameterType(
                    currentPointer.ElementType, capturedPointer.ElementType, depth + 1),
            SzArrayTypeAnalysisContext currentSzArray when captured is
                SzArrayTypeAnalysisContext capturedSzArray =>
                SameOriginalParameterType(
                    currentSzArray.ElementType, capturedSzArray.ElementType, depth + 1),
            ArrayTypeAnalysisContext currentArray when captured is
                ArrayTypeAnalysisContext capturedArray =>
                currentArray.Rank == capturedArray.Rank &&
                SameOriginalParameterType(
                    currentArray.ElementType, capturedArray.ElementType, depth + 1),
            _ => false
        };
    }

    private static bool OriginalSignature(MethodAnalysisContext target, ulong pointer)
    {
        var definition = target.Definition;
        // Rejects any target whose signature may differ from metadata: a zero or mismatched
        // pointer, concrete generics, any override, abstract, generic or P/Invoke methods,
        // wrapped, generic-instance or generic-parameter declaring types, an unsupported return
        // layout, or a parameter count that differs from the definition.
        if (pointer == 0 || definition is null || definition.MethodPointer != pointer ||
            target.UnderlyingPointer != pointer || target is ConcreteGenericMethodAnalysisContext ||
            target.OverrideAttributes is not null || target.OverrideImplAttributes is not null ||
            target.OverrideReturnType is not null || target.IsAbstract ||
            target.GenericParameters.Count != 0 ||
            (target.DefaultAttributes & MethodAttributes.PinvokeImpl) != 0 ||
            target.DeclaringType is not { Definition: not null } declaringType ||
            declaringType.OverrideAttributes is not null ||
            declaringType.OverrideBaseType is not null ||
            declaringType is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext ||
            GenericInstantiation.HasAnyGenericParameters(declaringType) ||
            !OriginalReturnLayout(target.DefaultReturnType) ||
            target.Parameters.Count != definition.parameterCount)
            return false;

        // Every parameter must have a metadata definition and no overridden attributes or type.
        return target.Parameters.All(parameter =>
            parameter.Definition is not null &&
            parameter.OverrideAttributes is null &&
            parameter.OverrideParameterType is null);
    }

    internal static bool OriginalReturnLayout(
        TypeAnalysisContext? returned)
    {
        // Because && binds tighter than ||, the check passes in two cases: a metadata-backed,
        // non-overridden, non-generic value type, or any type for which ReferenceField returns
        // non-null.
        return returned is { Definition: not null, IsValueType: true,
                            OverrideAttributes: null,
                            OverrideBaseType: null } &&
               !GenericInstantiation.HasAnyGenericParameters(returned) ||
               NativeReferenceSliceRecovery.ReferenceField(returned) is not null;
    }

    /// <summary>
    /// Home is typed object because it is compared by reference with AddressOfOperand.Value. Arity
    /// is the operand count at capture time.
    /// </summary>
    private sealed record Proof(
        MethodAnalysisContext Target,
        ulong NativeTarget,
        ulong Address,
        int Index,
        TypeAnalysisContext ReturnType,
        TypeAnalysisContext[] Parameters,
        LocalVariable Result,
        AddressOfOperand Output,
        object Home,
        int Arity,
        MethodAnalysisContext DispatchTarget,
        bool ReferencesOnly);
}
