using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Source-language access checks for direct method addresses produced by delegate construction.
/// </summary>
internal static class NativeDelegateAccess
{
    /// <summary>
    /// Accepts targets that pass the P/Invoke access check. Otherwise the target must be public or assembly-visible
    /// within the caller's assembly, and its declaring type must be accessible from a type that encloses the
    /// caller's type.
    /// </summary>
    internal static bool Accessible(MethodAnalysisContext target, MethodAnalysisContext caller)
    {
        if (target is ConcreteGenericMethodAnalysisContext concrete)
            target = concrete.BaseMethodContext;
        if (caller is ConcreteGenericMethodAnalysisContext concreteCaller)
            caller = concreteCaller.BaseMethodContext;
        if (NativeInlinedPInvoke.Accessible(target, caller))
            return true;

        var access = target.Attributes & MethodAttributes.MemberAccessMask;
        bool openAccess = access == MethodAttributes.Assembly || access == MethodAttributes.Public;
        if (
            !openAccess ||
            target.DeclaringType is not { } owner ||
            caller.DeclaringType is not { } useSite ||
            (access == MethodAttributes.Assembly && !ReferenceEquals(owner.DeclaringAssembly, useSite.DeclaringAssembly))
        )
            return false;

        // Walk the caller's type and the types enclosing it.
        var enclosing = new HashSet<TypeAnalysisContext>();
        for (var context = useSite; context is not null && enclosing.Add(context); context = context.DeclaringType)
        {
            if (owner.IsAccessibleTo(context))
                return true;
        }

        return false;
    }
}
