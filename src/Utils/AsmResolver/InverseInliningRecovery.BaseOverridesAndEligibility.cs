/*
 * Finds the base method that a virtual caller overrides, decides whether a method qualifies for
 * recovery, and wraps the body-recovery step with a max-stack update. BaseOverrideTarget walks up
 * the base types and uses HasClassSlotMapping to reject types that carry method implementations
 * not tied to an interface. Callers can pass dictionaries to cache resolved base types and mapping
 * results across calls. Eligible filters methods by signature shape, calling convention and body
 * content, and can count its checks in RunStatistics. TryRecover passes its arguments to
 * TryRecoverCore, which runs TryRecoverBody and adjusts MaxStack only when the body changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using AsmResolverOpCodes = AsmResolver.PE.DotNet.Cil.CilCode;
using AsmResolverOperandType = AsmResolver.PE.DotNet.Cil.CilOperandType;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class InverseInliningRecovery
{
    /// <summary>
    /// The single non-abstract, non-final virtual method on the nearest base type that declares a
    /// method with the same name and signature as `caller`, walking up the base types. Aborts on
    /// interfaces, non-interface method implementations, generic types declaring a method of the same
    /// name, unresolvable base types and compiler-generated members.
    /// <c>null</c> when any check fails.
    /// </summary>
    private static MethodDefinition? BaseOverrideTarget(MethodDefinition caller, Dictionary<TypeDefinition, TypeDefinition?>? parents = null, Dictionary<TypeDefinition, bool>? classMappings = null)
    {
        // A newslot method opens its own vtable slot, so only an inherited-slot instance virtual
        // can have a base target; generic methods are also rejected.
        if (!caller.IsVirtual || caller.IsNewSlot || caller.IsStatic || caller.IsAbstract || caller.GenericParameters.Count != 0
            || caller.DeclaringType is not { } start || CompilerGenerated(caller) || CompilerGenerated(start))
            return null;

        // Each visited type is added to the set, so a base chain that repeats a type ends the loop
        // and returns null instead of cycling.
        var chain = new HashSet<TypeDefinition>();
        TypeDefinition? baseType;
        for (var type = start; chain.Add(type); type = baseType)
        {
            // Since && binds tighter than ||, a generic type aborts only when it also declares a
            // method with the caller's name.
            if (type.IsInterface || HasClassSlotMapping(type, classMappings) || type.GenericParameters.Count != 0
                && type.Methods.Any(m => m.Name == caller.Name))
                return null;

            // A cached entry, including a cached null, is reused without resolving the base type
            // again.
            if (parents == null || !parents.TryGetValue(type, out baseType))
            {
                // Resolves the base type reference to its TypeDefinition; a type specification that is
                // not a generic instance aborts.
                baseType = type.BaseType as TypeDefinition;
                if (baseType == null && type.BaseType is { } markerType)
                {
                    // Only a plain reference or a generic-instance specification is resolved;
                    // other specifications stop the search.
                    if (markerType is TypeSpecification { Signature: not GenericInstanceTypeSignature })
                        return null;
                    try
                    {
                        // A resolution failure throws here and is turned into a null result.
                        markerType.Resolve(caller.DeclaringModule!.RuntimeContext, out baseType);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                // Null results are also stored, so an unresolvable base is not looked up again
                // through the same cache.
                if (parents != null)
                    parents[type] = baseType;
            }
            if (baseType == null)
                return null;

            if (baseType.GenericParameters.Count != 0 && baseType.Methods.Any(m => m.Name == caller.Name))
                return null;

            // The first base type with any same-name, same-signature instance method ends the
            // walk, whether or not that method is usable.
            var overrides = baseType.Methods.Where(m => m.Name == caller.Name && !m.IsStatic
                && SignatureComparer.Default.Equals(m.Signature, caller.Signature)).ToArray();
            // Exactly one match is required, and it must be overridable with a body; an abstract
            // or final match returns null rather than searching further up.
            if (overrides.Length != 0)
                return overrides is [{ IsVirtual: true, IsAbstract: false, IsFinal: false } target]
                       && !HasClassSlotMapping(baseType, classMappings)
                       && !CompilerGenerated(target) && !CompilerGenerated(baseType)
                    ? target : null;
        }
        return null;
    }

    /// <summary>
    /// Whether the type has a method implementation whose declaration is not a member of a
    /// resolvable interface.
    /// </summary>
    private static bool HasClassSlotMapping(TypeDefinition type, Dictionary<TypeDefinition, bool>? cache = null)
    {
        // Returns true at the first implementation whose declaration has no declaring type, fails
        // to resolve, or resolves to a non-interface type; a type with none returns false.
        bool Read()
        {
            foreach (var implementation in type.MethodImplementations)
            {
                var declaringType = ((ICustomAttributeType?)implementation.Declaration)?.DeclaringType;
                if (declaringType == null)
                    return true;
                var resolvedDeclaringType = declaringType as TypeDefinition;
                if (resolvedDeclaringType == null)
                    try
                    {
                        declaringType.Resolve(type.DeclaringModule!.RuntimeContext, out resolvedDeclaringType);
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                if (resolvedDeclaringType?.IsInterface != true)
                    return true;
            }
            return false;
        }

        // Both true and false results are cached per type.
        bool cached;
        if (cache != null && cache.TryGetValue(type, out cached))
            return cached;
        var read = Read();
        if (cache != null)
            cache[type] = read;
        return read;
    }

    private static bool Eligible(MethodDefinition method,
        RunStatistics? statistics = null, bool exactBaseTarget = false)
    {
        if (statistics != null) statistics.EligibilityChecks++;
        // A virtual method passes only as a non-abstract instance method whose target is fixed: an
        // exact base target, a final method, or a sealed declarer. The calling convention must be
        // exactly Default for static or HasThis for instance methods, with no vararg sentinel.
        if (method.IsConstructor ||
            (method.IsVirtual && !(!method.IsStatic && !method.IsAbstract
                                   && (exactBaseTarget || method.IsFinal
                                       || method.DeclaringType?.IsSealed == true))) ||
            (method.IsGetMethod || method.IsSetMethod) || method.GenericParameters.Count != 0 ||
            method.ImplAttributes != MethodImplAttributes.IL ||
            method.Signature is not { IncludeSentinel: false, SentinelParameterTypes.Count: 0,
                                   Attributes: var cc } || cc != (method.IsStatic
                ? CallingConventionAttributes.Default
                : CallingConventionAttributes.HasThis) ||
            method.DeclaringType is not { } declarer || declarer.IsValueType
            || method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body)
            return false;
        // Walks outward through enclosing types, so a method nested anywhere inside a generic type
        // is rejected.
        for (var type = declarer; type != null; type = type.DeclaringType)
        {
            if (type.GenericParameters.Count != 0)
                return false;
        }
        var rows = Rows(body);
        // Rejects thin forwarders: a body such as ldarg.0, ldarg.1, call, ret has one call and
        // only simple instructions, so it returns false unless ConstructsFromFormal holds.
        if (rows.Count(static r => r.OpCode.Code is AsmResolverOpCodes.Call or AsmResolverOpCodes.Callvirt) == 1
            && rows.All(r => r.IsLdarg() || r.IsLdcI4() || Conversion(r) ||
                             r.OpCode.Code is AsmResolverOpCodes.Ldnull or AsmResolverOpCodes.Pop or
                                 AsmResolverOpCodes.Call or AsmResolverOpCodes.Ret or
                                 AsmResolverOpCodes.Callvirt or AsmResolverOpCodes.Ldstr or
                                 AsmResolverOpCodes.Newobj)
            && !ConstructsFromFormal(rows))
            return false;

        // A void, non-generated method that touches a field and makes a call qualifies even when
        // its body is short.
        var fieldCallingAction = method.Signature!.ReturnType.ElementType == ElementType.Void
            && !CompilerGenerated(method) && !CompilerGenerated(declarer)
            && rows.Any(static r => r.Operand is IFieldDescriptor)
            && rows.Any(static r => r.OpCode.Code is AsmResolverOpCodes.Call or AsmResolverOpCodes.Callvirt);
        // For example, a three-instruction body that is neither a field-calling action nor a
        // private construction factory returns false. Otherwise a ret must be present, and every
        // instruction must be frame-independent or an argument or local access, before
        // PrivateLocals decides.
        if ((rows.Length >= 5 || fieldCallingAction || PrivateConstructionFactory(method, rows))
            && rows.Count(static r => r.OpCode.Code == AsmResolverOpCodes.Ret) >= 1
            && rows.All(r => FrameIndependent(r) || r.IsLdarg() || r.IsLdloc() || r.IsStloc()))
            return PrivateLocals(body);
        return false;
    }

    /// <summary>
    /// Entry point without prior eligibility knowledge, statistics or cached rows.
    /// </summary>
    internal static bool TryRecover(CilMethodBody body, MethodDefinition callee, int start,
        RuntimeContext? runtime = null,
        IReadOnlyDictionary<CilInstruction, MethodDefinition>? origins = null)
        => TryRecoverCore(body, callee, start, runtime, origins, false);

    private static bool TryRecoverCore(CilMethodBody body, MethodDefinition callee, int start,
        RuntimeContext? runtime, IReadOnlyDictionary<CilInstruction, MethodDefinition>? origins,
        bool knownEligible, RunStatistics? statistics = null, BodyVersion? version = null,
        bool knownBaseTarget = false,
        CilInstruction[]? sourceRows = null,
        CilInstruction[]? callerRows = null)
    {
        var changed = TryRecoverBody(body, callee, start, runtime, origins, knownEligible,
            statistics, version, knownBaseTarget, sourceRows, callerRows);
        // MaxStack is left untouched when nothing was rewritten.
        if (!changed)
            return false;
        try
        {
            // Math.Max keeps a larger existing value, so MaxStack is never lowered.
            var exactMaxStack = body.ComputeMaxStack(true);
            body.MaxStack = Math.Max(body.MaxStack, exactMaxStack);
        }
        catch (Exception)
        {
            // If exact computation throws, MaxStackBound supplies the value, still never lowering
            // the existing one.
            body.MaxStack = Math.Max(body.MaxStack, MaxStackBound.Compute(body));
        }
        return true;
    }
}
