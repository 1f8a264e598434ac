using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

/// <summary>Substitution of generic arguments for the generic parameters a type mentions.</summary>
public static class GenericInstantiation
{
    /// <summary>True when <paramref name="type"/> mentions a generic parameter anywhere (in arguments, element types),
    /// or is a generic type definition itself.</summary>
    public static bool HasAnyGenericParameters(TypeAnalysisContext? type) => type != null && type.HasAnyGenericParameters();

    /// <summary>
    /// <paramref name="type"/> with each type parameter (VAR n) replaced by <paramref name="typeArguments"/>[n] and each
    /// method parameter (MVAR n) by <paramref name="methodArguments"/>[n]. Parameters without an argument stay. Made
    /// types are rebuilt only where something changed, through the shared caches, so unchanged parts keep their
    /// identity.
    /// </summary>
    public static TypeAnalysisContext Instantiate(TypeAnalysisContext type, IReadOnlyList<TypeAnalysisContext>? typeArguments,
        IReadOnlyList<TypeAnalysisContext>? methodArguments)
    {
        switch (type)
        {
            case GenericParameterTypeAnalysisContext parameter:
            {
                var arguments = parameter.Type == Il2CppTypeEnum.IL2CPP_TYPE_MVAR ? methodArguments : typeArguments;
                return arguments != null && parameter.Index >= 0 && parameter.Index < arguments.Count ? arguments[parameter.Index] : type;
            }
            case GenericInstanceTypeAnalysisContext instance:
            {
                var arguments = instance.GenericArguments.Select(a => Instantiate(a, typeArguments, methodArguments)).ToList();
                return arguments.Where((a, i) => !ReferenceEquals(a, instance.GenericArguments[i])).Any()
                    ? instance.GenericType.MakeGenericInstanceType(arguments)
                    : type;
            }
            case WrappedTypeAnalysisContext wrapped:
            {
                var element = Instantiate(wrapped.ElementType, typeArguments, methodArguments);
                if (ReferenceEquals(element, wrapped.ElementType))
                    return type;
                return wrapped switch
                {
                    SzArrayTypeAnalysisContext => element.MakeSzArrayType(),
                    ArrayTypeAnalysisContext array => element.MakeArrayType(array.Rank),
                    ByRefTypeAnalysisContext => element.MakeByReferenceType(),
                    PointerTypeAnalysisContext => element.MakePointerType(),
                    PinnedTypeAnalysisContext => element.MakePinnedType(),
                    BoxedTypeAnalysisContext => new BoxedTypeAnalysisContext(element),
                    CustomModifierTypeAnalysisContext modified => new CustomModifierTypeAnalysisContext(element, modified.ModifierType, modified.Required),
                    _ => type,
                };
            }
            case RuntimeClassTypeAnalysisContext runtimeClass:
            {
                var represented = Instantiate(runtimeClass.RepresentedType, typeArguments, methodArguments);
                return ReferenceEquals(represented, runtimeClass.RepresentedType)
                    ? type
                    : new RuntimeClassTypeAnalysisContext(represented, runtimeClass.DeclaringAssembly);
            }
            default:
                return type;
        }
    }
}
