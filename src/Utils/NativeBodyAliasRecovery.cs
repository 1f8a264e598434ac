/*
 * Maps a native address that is not a known method entry point to one managed method whose machine
 * code is equivalent, on 64-bit PE binaries only. Known method addresses are grouped by function
 * length, and an address is compared only against methods of the same length. The outcome for each
 * address is memoized in a per-application cache. TryFindCandidate and TryResolveFloating add
 * signature filters on top of that shared lookup; the floating variant also checks the unwind
 * range and stack inputs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils;

internal static class NativeBodyAliasRecovery
{
    /// <summary>
    /// One known entry address together with every method that shares it.
    /// </summary>
    private sealed record Candidate(ulong Address, List<MethodAnalysisContext> Methods);
    private sealed record Resolution(MethodAnalysisContext Method);
    private sealed class Index
    {
        /// <summary>
        /// Built once, on the first lookup that reaches it, and keyed by function length.
        /// </summary>
        internal readonly Lazy<Dictionary<ulong, List<Candidate>>> Candidates;
        /// <summary>
        /// Wrapping each result in Lazy makes concurrent lookups of one address run the comparison
        /// only once; a null method is stored too, so a failure is not recomputed.
        /// </summary>
        internal readonly ConcurrentDictionary<ulong, Lazy<Resolution>> Results = new();
        internal readonly ConcurrentDictionary<ulong, bool> FloatingFrames = new();
        public Index(ApplicationAnalysisContext app) => Candidates = new(() => BuildIndex(app));
    }
    /// <summary>
    /// Ties each index to its application context, so the cache entry lives no longer than the
    /// context does.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ApplicationAnalysisContext, Index> Cache = new();
    internal static bool TryResolve(MethodAnalysisContext caller, ulong callAddress, ulong address,
        out MethodAnalysisContext method) => NativeAliasReplay.TryResolve(caller, callAddress, address, out method,
            out _);
    private static bool TryFindEquivalentCandidate(ApplicationAnalysisContext app, ulong address,
        out MethodAnalysisContext method)
    {
        method = null!;
        // Addresses that are already method starts need no alias, and a missing length key means
        // no candidate group can match.
        if (app.Binary.is32Bit || app.Binary is not PE || app.MethodsByAddress.ContainsKey(address) ||
            !TryKey(app, address, out var key)) return false;
        var index = Cache.GetValue(app, static a => new(a));
        var result = index.Results.GetOrAdd(address, _ => new(() =>
        {
            if (!index.Candidates.Value.TryGetValue(key, out var candidates)) return new((MethodAnalysisContext?)null);
            MethodAnalysisContext? owner = null;
            foreach (var candidate in candidates)
            {
                if (!NativeBodyEquivalence.TryCompare(app, address, candidate.Address, out string _)) continue;
                // Ambiguity gives no answer: a second equivalent candidate, or one address shared
                // by several methods, returns null even after an owner was found.
                if (owner != null || candidate.Methods.Count != 1) return new((MethodAnalysisContext?)null);
                var candidateMethod = candidate.Methods[0];
                // Abstract or generic methods, and methods on generic or instantiated types, are
                // rejected outright rather than skipped.
                if (candidateMethod.Definition == null || candidateMethod.IsAbstract ||
                    candidateMethod.GenericParameters.Count > 0) return new((MethodAnalysisContext?)null);
                var declaringType = candidateMethod.DeclaringType;
                if (declaringType?.Definition == null || declaringType is GenericInstanceTypeAnalysisContext ||
                    declaringType.GenericParameters.Count > 0) return new((MethodAnalysisContext?)null);
                owner = candidateMethod;
            }
            return new(owner);
        })).Value;
        if (result.Method == null) return false;
        method = result.Method;
        return true;
    }
    internal static bool TryFindCandidate(ApplicationAnalysisContext app, ulong address, out MethodAnalysisContext method)
    {
        if (!TryFindEquivalentCandidate(app, address, out method)) return false;
        // Only instance, parameterless methods on value types that return System.Single qualify.
        return !method.IsStatic && method.Parameters.Count == 0 &&
               method.DeclaringType?.IsValueType == true &&
               ReferenceEquals(method.ReturnType, app.SystemTypes.SystemSingleType);
    }
    internal static bool TryResolveFloating(MethodAnalysisContext caller, ulong address,
        out MethodAnalysisContext method)
    {
        method = null!;
        // Scalar value modelling must be on; the frame test is cached per address in
        // FloatingFrames.
        if ((caller.AppContext.ValueModel & ValueModelMode.Scalar) == 0 ||
            !TryFindEquivalentCandidate(caller.AppContext, address, out var candidate) ||
            !FloatingScalarSignature(candidate) ||
            caller.DeclaringType == null || !candidate.DeclaringType!.IsAccessibleTo(caller.DeclaringType) ||
            !Cache.GetValue(caller.AppContext, static app => new(app)).FloatingFrames.GetOrAdd(address,
                at => NativeUnwindFunctionOwnership.TryGetRange(caller.AppContext.Binary, at, out var start,
                          out var end, true) &&
                      start == at && NativeBodyEquivalence.TryReadBody(caller.AppContext.Binary, at, out var body) &&
                      end - start == (ulong)body.Length &&
                      NativeFloatingCallAbiProof.NoStackInputs(X86Utils.Disassemble(body, at))))
            return false;
        // Each of argument indices 0 through 3 must be reported unused for this caller and
        // address, otherwise nothing is resolved.
        for (var i = 0; i < 4; i++)
            if (!WriteBarrierRecovery.IncomingArgumentIsUnused(caller, address, i))
                return false;
        method = candidate;
        return true;
    }

    internal static bool FloatingScalarSignature(MethodAnalysisContext method)
    {
        // Requires a public static non-generic method whose recorded pointer equals its
        // definition's method pointer.
        if (!method.IsStatic || !method.Attributes.HasFlag(MethodAttributes.Public) || method.Definition == null ||
            method.UnderlyingPointer == 0 || method.Definition.MethodPointer != method.UnderlyingPointer ||
            method is ConcreteGenericMethodAnalysisContext || method.GenericParameters.Count > 0) return false;
        var type = method.DeclaringType;
        // The type must be a non-generic definition; there must be 1 to 4 parameters, each float
        // or double and owned by this method, and the return type must have a primitive width.
        return type?.Definition != null && type.GenericParameters is { Count: 0 } &&
               type is not GenericInstanceTypeAnalysisContext &&
               method.Definition.parameterCount == method.Parameters.Count &&
               CallFrameOutputRecovery.HasOriginalSignature(method) && method.Parameters.Count is > 0 and <= 4 &&
               method.Parameters.TrueForAll(p => ReferenceEquals(p.DeclaringMethod, method) &&
                                                 p.ParameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4
                                                     or Il2CppTypeEnum.IL2CPP_TYPE_R8) &&
               AggregateValueModel.PrimitiveWidth(method.ReturnType.Type) > 0;
    }
    private static Dictionary<ulong, List<Candidate>> BuildIndex(ApplicationAnalysisContext app)
    {
        var index = new Dictionary<ulong, List<Candidate>>();
        // Addresses without a usable length key are left out of the index.
        foreach (var(address,methods) in app.MethodsByAddress)
            if (TryKey(app, address, out var key))
            {
                if (!index.TryGetValue(key, out var candidates)) index[key] = candidates = [];
                candidates.Add(new(address, methods));
            }
        return index;
    }
    private static bool TryKey(ApplicationAnalysisContext app, ulong address, out ulong key)
    {
        key = 0;
        // The address must be exactly a function start, and the length must fall between 8 and
        // 4096 inclusive.
        if (!app.Binary.TryGetFunctionStart(address, out var start) || start != address ||
            !app.Binary.TryGetFunctionEnd(address, out var end) || end <= address || end - address is < 8 or > 4096)
            return false;
        // For example, a function from 0x1000 to 0x1040 gets key 0x40, which is 64.
        key = end - address; return true;
    }
}
