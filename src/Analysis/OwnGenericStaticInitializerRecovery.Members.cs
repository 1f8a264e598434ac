using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static partial class OwnGenericStaticInitializerRecovery
{
    /// <summary>
    /// The static field of <paramref name="owner"/> a shared static constructor stores at <paramref name="offset"/>,
    /// when every generic instance registered for this native body places the same field there.
    /// </summary>
    private static FieldAnalysisContext? RegisteredField(MethodAnalysisContext method, GenericInstanceTypeAnalysisContext owner,
        long offset, int pointerSize, TypeAnalysisContext allocated)
    {
        if (method.UnderlyingPointer == 0 || !method.AppContext.MethodsByAddress.TryGetValue(method.UnderlyingPointer, out var registered))
            return null;
        var registrations = new List<GenericInstanceTypeAnalysisContext>();
        foreach (var registration in registered)
        {
            if (ReferenceEquals(registration, method))
                continue;
            if (registration is not ConcreteGenericMethodAnalysisContext concrete ||
                !ReferenceEquals(concrete.BaseMethodContext, method) ||
                concrete.DeclaringType is not GenericInstanceTypeAnalysisContext instance)
                return null;
            if (!registrations.Contains(instance))
                registrations.Add(instance);
        }
        return FieldFromRegisteredOwners(owner, registrations, offset, pointerSize, allocated);
    }
}
