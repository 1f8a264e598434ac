using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Extensions;

public static class AccessibilityExtensions
{
    /// <summary>
    /// True if a value of <paramref name="type"/> can be used where <paramref name="target"/> is expected (same type,
    /// base class, implemented interface, ...); see <see cref="TypeAnalysisContext.IsAssignableTo"/>.
    /// </summary>
    public static bool IsAssignableTo(TypeAnalysisContext? type, TypeAnalysisContext? target)
        => type != null && target != null && type.IsAssignableTo(target);
}
