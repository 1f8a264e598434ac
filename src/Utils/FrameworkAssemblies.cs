/*
 * Marks an assembly name as a standard runtime or engine library by ordinal prefix. "System" is
 * checked whole, since "System." misses it.
 */
using System;

namespace Cpp2IL.Core.Utils;

public static class FrameworkAssemblies
{
    public static bool IsFramework(string simpleName)
    {
        return simpleName.StartsWith("UnityEngine.", StringComparison.Ordinal)
               || simpleName.StartsWith("Unity.", StringComparison.Ordinal)
               || simpleName.StartsWith("System.", StringComparison.Ordinal)
               || simpleName == "System"
               || simpleName.StartsWith("mscorlib", StringComparison.Ordinal);
    }
}
