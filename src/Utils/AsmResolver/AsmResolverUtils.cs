using System.Collections.Concurrent;
using System.Collections.Generic;
using AsmResolver.DotNet;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Lookups over the modules the output format builds: the type definitions by full name (nested types as
/// "Outer+Inner"), across every output module, the first module that defines a name (the corlib) winning.
/// </summary>
public static class AsmResolverUtils
{
    private static readonly ConcurrentDictionary<string, TypeDefinition> TypesByFullName = new();

    /// <summary>Indexes the type definitions of <paramref name="modules"/>, replacing those of an earlier run.</summary>
    public static void IndexTypes(IEnumerable<ModuleDefinition> modules)
    {
        TypesByFullName.Clear();
        foreach (var module in modules)
            foreach (var type in module.GetAllTypes())
                TypesByFullName.TryAdd(type.FullName, type);
    }

    /// <summary>The output definition of the non-generic type named <paramref name="fullName"/>, or null.</summary>
    public static TypeDefinition? TryLookupTypeDefKnownNotGeneric(string? fullName)
        => fullName is not null && TypesByFullName.TryGetValue(fullName, out var type) ? type : null;
}
