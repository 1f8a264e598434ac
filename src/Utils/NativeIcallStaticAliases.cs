/*
 * Finds, for a static method, the single static method in another type of the same assembly that
 * shares its native pointer and exact signature and that the caller may access. The first
 * TrySelect gathers the methods found at that pointer, and the second filters them. Supported
 * limits both sides to plain non-generic static managed methods with supported results and
 * arguments, in types without a type initialiser.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallStaticAliases
{
    internal static bool TrySelect(MethodAnalysisContext caller, MethodAnalysisContext certified, out MethodAnalysisContext target)
    {
        target = certified;
        // Fails when no methods are recorded at that address.
        return certified.AppContext.MethodsByAddress.TryGetValue(certified.UnderlyingPointer, out var shared)
            && TrySelect(caller, certified, shared, out target);
    }

    internal static bool TrySelect(MethodAnalysisContext caller,
        MethodAnalysisContext certified,
        IEnumerable<MethodAnalysisContext> shared,
        out MethodAnalysisContext target)
    {
        target = certified;
        // A certified method that shares the caller's own native pointer yields no alias.
        if (!Supported(certified) || caller.UnderlyingPointer == certified.UnderlyingPointer) return false;
        MethodAnalysisContext? selected = null;
        foreach (var method in shared)
        {
            // Candidates from the certified method's own type, or from another assembly, are
            // skipped.
            if (method.DeclaringType == certified.DeclaringType || method.DeclaringType?.DeclaringAssembly != certified.DeclaringType?.DeclaringAssembly) continue;
            // Return type, implementation flags and parameter count must match here. Each
            // parameter's type and attributes are then compared position by position.
            if (method.UnderlyingPointer != certified.UnderlyingPointer || !Supported(method) || method.DefaultImplAttributes != certified.DefaultImplAttributes || method.DefaultReturnType != certified.DefaultReturnType || method.Parameters.Count != certified.Parameters.Count || !NativeInlinedPInvoke.Accessible(method, caller)) continue;
            var exact = true;
            for (var i = 0; i < method.Parameters.Count; i++)
                if (method.Parameters[i].DefaultParameterType != certified.Parameters[i].DefaultParameterType
                    || method.Parameters[i].DefaultAttributes != certified.Parameters[i].DefaultAttributes) exact = false;
            if (!exact) continue;
            // Two exact matches make the choice ambiguous, so selection fails.
            if (selected != null) return false;
            selected = method;
        }
        if (selected == null) return false;
        target = selected;
        return true;
    }

    private static bool Supported(MethodAnalysisContext method)
    {
        var type = method.DeclaringType;
        // Type initialisers are excluded both by the definition's flag and by any static
        // special-name method. A type with no definition passes the flag check.
        return method.IsStatic && !method.IsVirtual && !method.IsAbstract
            && (method.DefaultAttributes & (MethodAttributes.RTSpecialName | MethodAttributes.PinvokeImpl)) == 0
            && (method.DefaultImplAttributes & (MethodImplAttributes.InternalCall | MethodImplAttributes.Native
                                                                                   | MethodImplAttributes.Unmanaged
                                                                                   | MethodImplAttributes.Runtime
                                                                                   | MethodImplAttributes.Synchronized))
            == 0 && method.UnderlyingPointer != 0 && method.GenericParameters.Count == 0
            && type is { GenericParameters.Count: 0 } && !GenericInstantiation.HasAnyGenericParameters(type)
            && type.OverrideAttributes == null && type.Definition?.HasCctor != true
            && !type.Methods.Any(m => m.IsStatic && (m.DefaultAttributes & MethodAttributes.RTSpecialName) != 0)
            && method.OverrideAttributes == null && method.OverrideImplAttributes == null
            && method.OverrideReturnType == null
            && method.Parameters.TrueForAll(p => p.OverrideAttributes == null && p.OverrideParameterType == null)
            && NativeIcallResultProof.Supported(method.DefaultReturnType)
            && NativeIcallArgumentProof.Arguments(method) != null;
    }
}
