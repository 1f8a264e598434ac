using System.Reflection;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Whether a field can be named from a method's IL when an address expression is rebuilt as a member access.
/// </summary>
public static class AddressExpressionRecovery
{
    /// <summary>
    /// True if code in <paramref name="method"/> may name <paramref name="field"/>: its declaring type is accessible
    /// from the method's type, and the field's own visibility admits the method's type (its own members and those of
    /// enclosing types always; family members from derived types; assembly members from the same assembly).
    /// </summary>
    public static bool IsVisibleFrom(FieldAnalysisContext? field, MethodAnalysisContext method)
    {
        if (field == null || method.DeclaringType is not { } container)
            return false;

        var declaring = Definition(field.DeclaringType);
        if (IsNestedIn(container, declaring))
            return true;

        if (!field.DeclaringType.IsAccessibleTo(container))
            return false;

        var sameAssembly = ReferenceEquals(declaring.DeclaringAssembly, container.DeclaringAssembly);
        return field.Visibility switch
        {
            FieldAttributes.Public => true,
            FieldAttributes.Assembly => sameAssembly,
            FieldAttributes.Family => DerivesFrom(container, declaring),
            FieldAttributes.FamORAssem => sameAssembly || DerivesFrom(container, declaring),
            FieldAttributes.FamANDAssem => sameAssembly && DerivesFrom(container, declaring),
            _ => false
        };
    }

    private static TypeAnalysisContext Definition(TypeAnalysisContext type)
        => type is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : type;

    /// <summary><paramref name="user"/> is <paramref name="enclosing"/> or nested (at any depth) inside it.</summary>
    private static bool IsNestedIn(TypeAnalysisContext user, TypeAnalysisContext enclosing)
    {
        for (var current = user; current != null; current = current.DeclaringType)
            if (ReferenceEquals(Definition(current), enclosing))
                return true;
        return false;
    }

    /// <summary><paramref name="user"/>, or a type it is nested in, derives from <paramref name="ancestor"/>.</summary>
    private static bool DerivesFrom(TypeAnalysisContext user, TypeAnalysisContext ancestor)
    {
        for (var current = user; current != null; current = current.DeclaringType)
        {
            var seen = new HashSet<TypeAnalysisContext>();
            for (var baseType = current; baseType != null && seen.Add(baseType); baseType = baseType.BaseType)
                if (ReferenceEquals(Definition(baseType), ancestor))
                    return true;
        }

        return false;
    }
}
