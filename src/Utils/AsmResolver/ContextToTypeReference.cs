using AsmResolver.DotNet;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Turns a type definition of the model into the <see cref="ITypeDefOrRef"/> a given module uses for it: the output
/// <see cref="TypeDefinition"/> the output format built for it (kept as the type's "AsmResolverType" extra data),
/// imported into the module when it lives in another one; a plain reference by assembly, namespace and name when
/// no definition was built for it.
/// </summary>
public static class ContextToTypeReference
{
    public const string ExtraDataKey = "AsmResolverType";

    public static ITypeDefOrRef ToTypeDefOrRef(this TypeAnalysisContext type, ModuleDefinition module)
    {
        if (type.GetExtraData<TypeDefinition>(ExtraDataKey) is { } definition)
            return definition.DeclaringModule == module ? definition : module.GetImporter().ImportType(definition);

        return module.GetImporter().ImportType(ByName(type));
    }

    private static TypeReference ByName(TypeAnalysisContext type)
    {
        if (type.DeclaringType is { } declaringType)
            return new TypeReference(ByName(declaringType), null, type.Name);

        var assembly = type.DeclaringAssembly;
        return new TypeReference(new AssemblyReference(assembly.Name, assembly.Version), type.Namespace, type.Name);
    }
}
