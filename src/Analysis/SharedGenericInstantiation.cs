using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognize a shared-code generic method that already names one instantiation of itself.
///
/// <para>
/// Type arguments are compared position for position; an enum placeholder such as <c>SByteEnum</c> agrees with
/// any enum whose underlying type it stands for, and <c>System.Object</c> agrees with any reference type.
/// </para>
/// </summary>
public static class SharedGenericInstantiation
{
    /// <summary>The enum placeholders, and the name of the underlying type each one stands for.</summary>
    private static readonly Dictionary<string, string> EnumPlaceholders = new(StringComparer.Ordinal)
    {
        ["SByteEnum"] = "SByte", ["ByteEnum"] = "Byte",
        ["Int16Enum"] = "Int16", ["UInt16Enum"] = "UInt16",
        ["Int32Enum"] = "Int32", ["UInt32Enum"] = "UInt32",
        ["Int64Enum"] = "Int64", ["UInt64Enum"] = "UInt64"
    };

    private static bool IsEnumPlaceholder(TypeAnalysisContext type, out string underlying)
    {
        underlying = "";
        try
        {
            return type.Namespace == "System" && EnumPlaceholders.TryGetValue(type.Name, out underlying);
        }
        catch
        {
            return false; // an unresolvable name is not evidence of anything
        }
    }

    /// <summary>
    /// Whether a type <i>names</i> a placeholder anywhere in its structure: itself, its generic type and arguments,
    /// or the element type it wraps.
    /// </summary>
    public static bool NamesAnEnumPlaceholder(TypeAnalysisContext? type, int depth = 0)
    {
        if (type is null || depth > 8)
            return false; // depth is defense against cyclic generic parameters, not against legitimate nesting
        try
        {
            if (IsEnumPlaceholder(type, out _))
                return true;
            return type is GenericInstanceTypeAnalysisContext instance
                ? NamesAnEnumPlaceholder(instance.GenericType, depth + 1)
                    || instance.GenericArguments.Any(argument => NamesAnEnumPlaceholder(argument, depth + 1))
                : type is WrappedTypeAnalysisContext { ElementType: var element } && NamesAnEnumPlaceholder(element, depth + 1);
        }
        catch
        {
            return false; // a name that cannot be read is not evidence of anything
        }
    }

    /// <summary>
    /// Whether a resolved candidate <i>names</i> a placeholder for one of its type or method arguments.
    /// </summary>
    public static bool NamesAnEnumPlaceholder(MethodAnalysisContext? method)
    {
        if (method is not ConcreteGenericMethodAnalysisContext concrete)
            return false;
        try
        {
            foreach (var argument in concrete.TypeGenericParameters)
                if (IsEnumPlaceholder(argument, out _))
                    return true;
            foreach (var argument in concrete.MethodGenericParameters)
                if (IsEnumPlaceholder(argument, out _))
                    return true;
            return false;
        }
        catch
        {
            return false; // an unresolvable name is not evidence of anything
        }
    }

    /// <summary>
    /// Whether a resolved candidate <i>names</i> <c>System.Object</c> as one of its method arguments - which is what a
    /// canonical-generic instantiation looks like, and what an ordinary agreeing instantiation does not.
    /// </summary>
    public static bool NamesAnObjectCanonical(MethodAnalysisContext? method)
    {
        if (method is not ConcreteGenericMethodAnalysisContext concrete)
            return false;
        try
        {
            foreach (var argument in concrete.MethodGenericParameters)
                if (argument is not null && argument.Namespace == "System" && argument.Name == "Object")
                    return true;
            return false;
        }
        catch
        {
            return false; // an unresolvable name is not evidence of anything
        }
    }

    /// <summary>
    /// Whether <paramref name="concrete"/> is an instantiation of <paramref name="shared"/> - same template, and
    /// types agreeable position for position, an enum placeholder agreeing with its own underlying type.
    /// </summary>
    public static bool IsInstantiationOf(MethodAnalysisContext? shared, MethodAnalysisContext? concrete)
    {
        if (shared is not ConcreteGenericMethodAnalysisContext sharedConcrete
            || concrete is not ConcreteGenericMethodAnalysisContext concreteConcrete
            || !ReferenceEquals(sharedConcrete.BaseMethodContext, concreteConcrete.BaseMethodContext))
            return false;

        try
        {
            return ArgumentsAgree(sharedConcrete.TypeGenericParameters, concreteConcrete.TypeGenericParameters)
                   && ArgumentsAgree(sharedConcrete.MethodGenericParameters, concreteConcrete.MethodGenericParameters);
        }
        catch
        {
            return false; // an unresolvable name is not evidence of anything
        }
    }

    private static bool ArgumentsAgree(IReadOnlyList<TypeAnalysisContext> shared, IReadOnlyList<TypeAnalysisContext> concrete)
    {
        if (shared.Count != concrete.Count)
            return false;

        for (int i = 0; i < shared.Count; i++)
            if (!ArgumentAgrees(shared[i], concrete[i]))
                return false;
        return true;
    }

    private static bool ArgumentAgrees(TypeAnalysisContext? shared, TypeAnalysisContext concrete)
    {
        if (IsEnumPlaceholder(shared!, out var underlying))
            return concrete.IsEnumType && concrete.EnumUnderlyingType?.Name == underlying;

        if (shared is { Namespace: "System", Name: "Object" })
            return !concrete.IsValueType;
        return shared.FullName == concrete.FullName;
    }
}
