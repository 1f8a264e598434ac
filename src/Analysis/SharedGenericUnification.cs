using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the exact arguments for native calls to a shared generic method body from recorded call evidence.
/// </summary>
public static class SharedGenericUnification
{
    public enum Outcome
    {
        NoCanonical,
        NoEvidence,
        CanonicalEvidence,
        Conflict,
        Rejected,
        Recovered,
    }

    public static bool IsSharedCanonical(TypeAnalysisContext? type) => type is { Namespace: "System", Name: "Object" }
        || SharedGenericInstantiation.NamesAnEnumPlaceholder(type, default);

    public static TypeAnalysisContext? TypeOf(object? operand) => operand switch
    {
        LocalVariable local => local.Type,
        FieldReference field => field.Field.FieldType,
        TypeAnalysisContext type => type,
        _ => null,
    };

    /// <summary>
    /// The concrete instantiation of <paramref name="shared"/> that an observed argument list implies.
    /// </summary>
    /// <returns><see langword="null"/> unless at least one shared canonical parameter is bound to another type and the
    /// result is accepted as a real instantiation of the method.</returns>
    public static ConcreteGenericMethodAnalysisContext? Recover(
        ConcreteGenericMethodAnalysisContext shared,
        IReadOnlyList<TypeAnalysisContext?> argumentTypes,
        out Outcome outcome)
    {
        outcome = Outcome.NoCanonical;
        var sharedSlots = shared.MethodGenericParameters;
        if (sharedSlots.Count == 0 || !sharedSlots.Any(IsSharedCanonical))
            return null;

        var bindings = new TypeAnalysisContext?[sharedSlots.Count];
        var parameters = shared.BaseMethodContext.Parameters;
        for (var i = 0; i < parameters.Count && i < argumentTypes.Count; i++)
        {
            var observed = argumentTypes[i];
            if (observed != null && !Unify(parameters[i].ParameterType, observed, bindings))
            {
                outcome = Outcome.Conflict;
                return null;
            }
        }

        var recovered = new TypeAnalysisContext[sharedSlots.Count];
        var anyResolved = false;
        for (var i = 0; i < sharedSlots.Count; i++)
        {
            var binding = bindings[i];
            recovered[i] = sharedSlots[i];
            if (!IsSharedCanonical(sharedSlots[i]) || binding == null || IsSharedCanonical(binding))
                continue;

            if (binding.FullName != sharedSlots[i].FullName)
            {
                recovered[i] = binding;
                anyResolved = true;
            }
        }

        if (!anyResolved)
        {
            outcome = bindings.Any(binding => binding != null) ? Outcome.CanonicalEvidence : Outcome.NoEvidence;
            return null;
        }

        ConcreteGenericMethodAnalysisContext concrete;
        try
        {
            concrete = new ConcreteGenericMethodAnalysisContext(shared.BaseMethodContext, shared.TypeGenericParameters, recovered);
        }
        catch
        {
            outcome = Outcome.Rejected;
            return null;
        }

        if (!SharedGenericInstantiation.IsInstantiationOf(shared, concrete))
        {
            outcome = Outcome.Rejected;
            return null;
        }

        outcome = Outcome.Recovered;
        return concrete;
    }

    /// <summary>
    /// Binds the shared generic parameters named by <paramref name="declared"/> to the concrete type the argument
    /// actually has, by walking the shape of the declared parameter type against the shape of the argument type.
    /// Slots already bound accept only agreeing types.
    /// </summary>
    /// <returns><see langword="false"/> when a slot would have to take two different types.</returns>
    private static bool Unify(TypeAnalysisContext declared, TypeAnalysisContext actual, TypeAnalysisContext?[] bindings, int depth = 0)
    {
        // Bounds genuinely self-referential chains; real generic types are never this deep.
        if (depth > 8)
            return true;

        try
        {
            switch (declared)
            {
                case GenericParameterTypeAnalysisContext { Type: Il2CppTypeEnum.IL2CPP_TYPE_MVAR } parameter:
                {
                    if (parameter.Index < 0 || parameter.Index >= bindings.Length)
                        return true;

                    var bound = bindings[parameter.Index];
                    if (bound == null)
                    {
                        bindings[parameter.Index] = actual;
                        return true;
                    }

                    return bound.FullName == actual.FullName;
                }

                case GenericInstanceTypeAnalysisContext declaredInstance when actual is GenericInstanceTypeAnalysisContext actualInstance
                    && declaredInstance.GenericType.FullName == actualInstance.GenericType.FullName
                    && declaredInstance.GenericArguments.Count == actualInstance.GenericArguments.Count:
                {
                    for (var i = 0; i < declaredInstance.GenericArguments.Count; i++)
                    {
                        if (!Unify(declaredInstance.GenericArguments[i], actualInstance.GenericArguments[i], bindings, depth + 1))
                            return false;
                    }

                    return true;
                }

                case SzArrayTypeAnalysisContext declaredArray when actual is SzArrayTypeAnalysisContext actualArray:
                    return Unify(declaredArray.ElementType, actualArray.ElementType, bindings, depth + 1);

                case ByRefTypeAnalysisContext declaredRef when actual is ByRefTypeAnalysisContext actualRef:
                    return Unify(declaredRef.ElementType, actualRef.ElementType, bindings, depth + 1);

                case PointerTypeAnalysisContext declaredPointer when actual is PointerTypeAnalysisContext actualPointer:
                    return Unify(declaredPointer.ElementType, actualPointer.ElementType, bindings, depth + 1);
            }

            // Shapes that carry no slot information impose no constraint.
            return true;
        }
        catch
        {
            // A type whose generic metadata cannot be walked imposes no evidence rather than failing the method.
            return true;
        }
    }
}
