/*
 * Checks that a generic method instance was registered at exactly one expected native address. The
 * context overload rejects instances with rewritten signatures, looks up the registrations for the
 * base method and hands them to the pointer check.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

internal static class ExactGenericMethodRegistration
{
    internal static bool Matches(MethodAnalysisContext target, ulong nativeTarget)
    {
        // Any override on the instance or its base method means it no longer matches the
        // registered signature, so it counts as no match.
        if (target is not ConcreteGenericMethodAnalysisContext
                { MethodRef: { } methodRef, OverrideReturnType: null } concrete ||
            target.OverrideAttributes != null ||
            target.Parameters.Any(p => p.OverrideParameterType != null) ||
            concrete.BaseMethodContext.OverrideReturnType != null ||
            concrete.BaseMethodContext.OverrideAttributes != null ||
            concrete.BaseMethodContext.Parameters.Any(p => p.OverrideParameterType != null) ||
            !target.AppContext.Binary.ConcreteGenericMethods.TryGetValue(methodRef.BaseMethod, out var registrations))
            return false;

        return Matches(methodRef, nativeTarget, registrations);
    }

    internal static bool Matches(Cpp2IlMethodRef captured, ulong nativeTarget,
        IEnumerable<Cpp2IlMethodRef> registrations)
    {
        if (nativeTarget == 0 || captured.GenericVariantPtr != 0 || captured.AdjustorThunkPtr != 0)
            return false;
        var matched = false;

        foreach (var registration in registrations)
        {
            // Specs are compared by reference, so only registrations sharing this exact spec
            // instance are considered.
            if (!ReferenceEquals(registration.MethodSpec, captured.MethodSpec))
                continue;
            // Every same-spec registration must point at the target with no thunk. For example,
            // with registrations at 0x1000 and 0x2000 and a target of 0x1000, the second one
            // returns false.
            if (registration.GenericVariantPtr != nativeTarget || registration.AdjustorThunkPtr != 0)
                return false;
            matched = true;
        }

        return matched;
    }
}
