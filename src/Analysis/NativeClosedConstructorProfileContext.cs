/*
 * Builds an alternate method context for a closed generic constructor whose native code is shared
 * with a canonical instantiation. Create asks CertifiedBody for a pointer, and CertifiedBody gives
 * one only when three checks pass. OriginalSignature must accept the method, its method spec must
 * appear in the metadata, and the registered pointer must also map to a canonical context with
 * matching signature and ABI. That canonical's generic arguments may differ only by System.Object
 * standing in for reference types. Both lookups are cached in weak tables keyed by the application
 * and by the method, and a zero pointer means no context is built.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

// Reference shares keep the closed owner's proven ABI even though their type arguments don't
// satisfy value-type-only constraints.
internal sealed class NativeClosedConstructorProfileContext : ConcreteGenericMethodAnalysisContext
{
    /// <summary>
    /// The method this profile stands for, kept because this context's method ref is rebuilt from
    /// its method spec with the certified pointer.
    /// </summary>
    internal readonly ConcreteGenericMethodAnalysisContext Origin;

    /// <summary>
    /// Per application, the set of metadata method specs, built once and kept while the application
    /// context lives.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, HashSet<Il2CppMethodSpec>> Specifications = new();
    /// <summary>
    /// Per method, the pointer decision, including a zero for rejection, so a method is judged once
    /// while it lives.
    /// </summary>
    private static readonly ConditionalWeakTable<ConcreteGenericMethodAnalysisContext, Body> Bodies = new();

    /// <summary>
    /// Wraps the pointer because weak-table values must be reference types.
    /// </summary>
    private sealed record Body(ulong Pointer);

    private NativeClosedConstructorProfileContext(ConcreteGenericMethodAnalysisContext origin, ulong body)
        : base(new Cpp2IlMethodRef(origin.MethodRef.MethodSpec) { GenericVariantPtr = body }, origin.AppContext)
    {
        Origin = origin;
        // Raw bytes are re-read for this context after the base has taken the method ref whose
        // GenericVariantPtr holds the certified body.
        rawMethodBody = AppContext.InstructionSet.GetRawBytesForMethod(this, false);
    }

    internal static bool OriginalSignature(ConcreteGenericMethodAnalysisContext method)
    {
        var b = method.BaseMethodContext;
        // Only plain instance constructors in 64-bit PE x86 code qualify: IL-coded, not P/Invoke,
        // returning void, with no adjustor thunk, no method-level generics, no by-ref or open
        // parameter types, and no overridden name, attributes or return type.
        if (method.AppContext.Binary is not LibCpp2IL.PE.PE || method.AppContext.Binary.is32Bit ||
            method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet ||
            method.MethodRef is null || method.MethodRef.AdjustorThunkPtr != 0 ||
            b.Definition is null || b.DefaultName != ".ctor" ||
            b.Definition.parameterCount != method.Parameters.Count ||
            b.Parameters.Count != method.Parameters.Count || method.IsStatic || method.IsAbstract ||
            method.IsPartialInstantiation || b.OverrideName != null ||
            b.OverrideAttributes.HasValue || b.OverrideImplAttributes.HasValue ||
            b.OverrideReturnType != null || method.OverrideReturnType != null ||
            method.GenericParameters.Count != 0 || method.MethodGenericParameters.Count != 0 ||
            b.GenericParameters.Count != 0 ||
            !method.Parameters.All(p => !p.IsRef && p.OverrideParameterType == null &&
                !p.ParameterType.HasAnyGenericParameters()) ||
            !b.Parameters.All(p => p.OverrideParameterType == null && !p.OverrideAttributes.HasValue) ||
            method.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID ||
            (method.ImplAttributes & System.Reflection.MethodImplAttributes.CodeTypeMask) != 0 ||
            method.Attributes.HasFlag(System.Reflection.MethodAttributes.PinvokeImpl))
        {
            return false;
        }

        // The owner must be a closed, concrete reference class instantiated from the constructor's
        // own generic definition, with as many arguments as that definition has parameters.
        if (method.DeclaringType is not GenericInstanceTypeAnalysisContext owner ||
            owner.IsValueType || owner.IsAbstract || owner.IsInterface || owner.IsDelegate ||
            owner.GenericType.Definition is null || owner.HasAnyGenericParameters() ||
            !NativeBoundConstructorRecovery.ClosedOwner(owner) ||
            !ReferenceEquals(owner.GenericType, b.DeclaringType) ||
            owner.GenericArguments.Count != owner.GenericType.GenericParameters.Count ||
            method.TypeGenericParameters.Count != owner.GenericArguments.Count)
        {
            return false;
        }

        // Each type argument the method carries must be the same snapshot type as the owner's
        // argument at that index.
        return !method.TypeGenericParameters.Where((t, i) =>
            !ValueTypeStackBufferRecovery.SameSnapshotType(t, owner.GenericArguments[i])).Any();
    }

    // Cache is authenticated against the metadata's method specifications.
    internal static ulong CertifiedBody(ConcreteGenericMethodAnalysisContext method)
    {
        // A method whose spec is not among the metadata's specs gets 0 before any pointer lookup
        // or caching in Bodies.
        if (!OriginalSignature(method) ||
            !Specifications.GetValue(method.AppContext, app =>
                new(app.LibCpp2IlContext.Metadata.methodSpecs)).Contains(method.MethodRef!.MethodSpec))
        {
            return 0;
        }
        // The registered pointer is kept only if some concrete generic context already at that
        // address matches this one's metadata signature and ABI and differs from it only by
        // reference sharing.
        var cached = Bodies.GetValue(method, m =>
        {
            var cachedBody = NativeEmbeddedMethodInfoRecovery.RegisteredPointer(m.AppContext, m);
            return new(cachedBody != 0 && m.AppContext.MethodsByAddress.TryGetValue(cachedBody, out var canonicals) &&
                    canonicals.OfType<ConcreteGenericMethodAnalysisContext>().Any(canonical =>
                        NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(canonical, m) &&
                        ReferenceSharingOnly(canonical, m))
                ? cachedBody : 0);
        }).Pointer;
        // A method that already has a different pointer of its own is refused: cached 0x1000 with
        // UnderlyingPointer 0x2000 returns 0, while UnderlyingPointer 0 accepts 0x1000.
        if (cached == 0 || (method.UnderlyingPointer != 0 && method.UnderlyingPointer != cached))
            return 0;
        return cached;
    }

    // Arguments compare exactly, or the canonical shares System.Object for a closed reference argument.
    internal static bool ReferenceSharingOnly(ConcreteGenericMethodAnalysisContext canonical, ConcreteGenericMethodAnalysisContext origin) =>
        Arguments(canonical.TypeGenericParameters, origin.TypeGenericParameters) &&
        Arguments(canonical.MethodGenericParameters, origin.MethodGenericParameters);

    /// <summary>
    /// Counts must be equal. For canonical List&lt;object&gt; against origin List&lt;string&gt;,
    /// the Object entry passes if ClosedOwner accepts string; against List&lt;int&gt; it fails
    /// because int is a value type.
    /// </summary>
    private static bool Arguments(IReadOnlyList<TypeAnalysisContext> canonical, IReadOnlyList<TypeAnalysisContext> origin) =>
        canonical.Count == origin.Count && !canonical.Where((argument, i) =>
            !ValueTypeStackBufferRecovery.SameSnapshotType(argument, origin[i]) &&
            (!ReferenceEquals(argument, argument.AppContext.SystemTypes.SystemObjectType) ||
             origin[i].IsValueType || !NativeBoundConstructorRecovery.ClosedOwner(origin[i]))).Any();

    internal static NativeClosedConstructorProfileContext? Create(ConcreteGenericMethodAnalysisContext origin)
    {
        var body = CertifiedBody(origin);
        // Returns null for a zero pointer, so no profile is ever built without a certified body.
        return body == 0 ? null : new(origin, body);
    }
}
