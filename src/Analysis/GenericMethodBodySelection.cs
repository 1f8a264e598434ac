using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Selection among the native bodies registered for the instantiations of one generic method.
/// </summary>
internal static class GenericMethodBodySelection
{
    private const string SharedNamespace = "Unity.IL2CPP.Metadata";
    private const string SharedName = "__Il2CppFullySharedGenericType";

    /// <summary>
    /// The native body of the fully shared instantiation of <paramref name="definition"/>: the one registered for the
    /// instantiations whose every type and method argument is the shared placeholder type. 0 when there is none, or
    /// when such instantiations disagree on the body.
    /// </summary>
    internal static ulong FullySharedBody(Il2CppMethodDefinition definition, IEnumerable<Cpp2IlMethodRef> references)
    {
        ulong body = 0;
        foreach (var reference in references)
        {
            if (reference.BaseMethod != definition)
                continue;

            var arguments = reference.TypeGenericParams.Concat(reference.MethodGenericParams).ToArray();
            if (arguments.Length == 0 || !arguments.All(IsSharedPlaceholder) || reference.GenericVariantPtr == 0)
                continue;

            if (body != 0 && body != reference.GenericVariantPtr)
                return 0;
            body = reference.GenericVariantPtr;
        }

        return body;
    }

    /// <summary>
    /// True if the native calling convention of <paramref name="definition"/> is the same for every instantiation: no
    /// parameter or return value is passed by value as a generic parameter or as a generic value type built on one.
    /// </summary>
    internal static bool HasInvariantMethodAbi(Il2CppMethodDefinition definition)
    {
        if (definition.RawReturnType is { } returnType && !IsInvariant(returnType))
            return false;

        return definition.Parameters.All(parameter => parameter.RawType is not { } type || IsInvariant(type));
    }

    private static bool IsInvariant(Il2CppType type)
    {
        if (type.Byref)
            return true;

        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR => false,
            Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST => type.GenericClass is not { } generic
                                                      || generic.TypeDefinition is not { IsValueType: true }
                                                      || generic.ClassArguments.All(argument => !MentionsParameter(argument, 0)),
            _ => true
        };
    }

    private static bool MentionsParameter(Il2CppType type, int depth)
    {
        if (depth > 16)
            return true;

        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR => true,
            Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST => type.GenericClass?.ClassArguments.Any(argument => MentionsParameter(argument, depth + 1)) ?? false,
            Il2CppTypeEnum.IL2CPP_TYPE_PTR or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
                => type.ElementType is { } element && MentionsParameter(element, depth + 1),
            _ => false
        };
    }

    private static bool IsSharedPlaceholder(Il2CppType type)
        => type.TypeDefinition is { Namespace: SharedNamespace, Name: SharedName };
}
