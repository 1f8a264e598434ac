using AsmResolver.DotNet;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// The corlib type definitions that bodies name directly (System.Type for typeof, System.Exception for the bodies
/// that throw), taken from the output corlib module once it is built.
/// </summary>
public static class TypeDefinitionsAsmResolver
{
    public static TypeDefinition Type { get; private set; } = null!;

    public static TypeDefinition Exception { get; private set; } = null!;

    /// <summary>Reads the definitions from the indexed output modules (<see cref="AsmResolverUtils.IndexTypes"/>).</summary>
    public static void CacheTypes()
    {
        Type = AsmResolverUtils.TryLookupTypeDefKnownNotGeneric("System.Type")!;
        Exception = AsmResolverUtils.TryLookupTypeDefKnownNotGeneric("System.Exception")!;
    }
}
