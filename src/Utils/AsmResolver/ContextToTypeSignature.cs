using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Spells a type of the model as the <see cref="TypeSignature"/> a given module writes: corlib primitives as their
/// element types, definitions through <see cref="ContextToTypeReference"/>, and the made kinds (generic instances,
/// arrays, by-refs, pointers, pinned and modified types, generic parameters) from their parts. Native-only kinds
/// (function pointers, the runtime's class pointers) are native integers.
/// </summary>
public static class ContextToTypeSignature
{
    public static TypeSignature ToTypeSignature(this TypeAnalysisContext type, ModuleDefinition module)
    {
        var factory = module.CorLibTypeFactory;
        switch (type)
        {
            case GenericParameterTypeAnalysisContext parameter:
                return new GenericParameterSignature(module,
                    parameter.Type == Il2CppTypeEnum.IL2CPP_TYPE_MVAR ? GenericParameterType.Method : GenericParameterType.Type,
                    parameter.Index);
            case GenericInstanceTypeAnalysisContext instance:
                return instance.GenericType.ToTypeDefOrRef(module).MakeGenericInstanceType(instance.GenericType.IsValueType,
                    instance.GenericArguments.Select(argument => argument.ToTypeSignature(module)).ToArray());
            case ByRefTypeAnalysisContext byRef:
                return byRef.ElementType.ToTypeSignature(module).MakeByReferenceType();
            case PointerTypeAnalysisContext pointer:
                return pointer.ElementType.ToTypeSignature(module).MakePointerType();
            case SzArrayTypeAnalysisContext array:
                return array.ElementType.ToTypeSignature(module).MakeSzArrayType();
            case ArrayTypeAnalysisContext array:
                return array.ElementType.ToTypeSignature(module).MakeArrayType(array.Rank);
            case PinnedTypeAnalysisContext pinned:
                return pinned.ElementType.ToTypeSignature(module).MakePinnedType();
            case CustomModifierTypeAnalysisContext modified:
                return modified.ElementType.ToTypeSignature(module)
                    .MakeModifierType(modified.ModifierType.ToTypeDefOrRef(module), modified.Required);
            case BoxedTypeAnalysisContext:
                return factory.Object;
            case RuntimeClassTypeAnalysisContext or FunctionPointerTypeAnalysisContext:
                return factory.IntPtr;
            case WrappedTypeAnalysisContext wrapped:
                return wrapped.ElementType.ToTypeSignature(module);
        }

        if (type.Definition is not null && ElementTypeOf(type.Type) is { } elementType && factory.FromElementType(elementType) is { } primitive)
            return primitive;

        return new TypeDefOrRefSignature(type.ToTypeDefOrRef(module), type.IsValueType);
    }

    /// <summary>
    /// The signature of a type as a local or stack slot of a body in <paramref name="declaringType"/>: a type
    /// parameter that the declaring type does not have can't be spelled there and becomes <see cref="object"/>.
    /// </summary>
    public static TypeSignature ToBodyTypeSignature(this TypeAnalysisContext type, ModuleDefinition module, TypeDefinition? declaringType)
    {
        if (!InScope(type, declaringType))
            return module.CorLibTypeFactory.Object;
        return type.ToTypeSignature(module);
    }

    /// <summary>
    /// The parent for a reference to a member of <paramref name="declaringType"/> made inside that type: the type over
    /// its own generic parameters when it is generic, otherwise null (the definition itself serves).
    /// </summary>
    public static IMemberRefParent? SelfInstantiation(TypeDefinition? declaringType, ModuleDefinition? module)
    {
        if (declaringType is null || declaringType.GenericParameters.Count == 0)
            return null;
        module ??= declaringType.DeclaringModule!;
        var arguments = declaringType.GenericParameters
            .Select((_, index) => (TypeSignature)new GenericParameterSignature(module, GenericParameterType.Type, index))
            .ToArray();
        var parent = declaringType.DeclaringModule == module ? declaringType : module.GetImporter().ImportType(declaringType);
        return new TypeSpecification(parent.MakeGenericInstanceType(declaringType.IsValueType, arguments));
    }

    private static bool InScope(TypeAnalysisContext type, TypeDefinition? declaringType)
    {
        switch (type)
        {
            case GenericParameterTypeAnalysisContext parameter:
                return parameter.Type == Il2CppTypeEnum.IL2CPP_TYPE_MVAR
                    || parameter.Index < (declaringType?.GenericParameters.Count ?? 0);
            case GenericInstanceTypeAnalysisContext instance:
                return instance.GenericArguments.All(argument => InScope(argument, declaringType));
            case CustomModifierTypeAnalysisContext modified:
                return InScope(modified.ElementType, declaringType) && InScope(modified.ModifierType, declaringType);
            case WrappedTypeAnalysisContext wrapped:
                return InScope(wrapped.ElementType, declaringType);
            default:
                return true;
        }
    }

    private static ElementType? ElementTypeOf(Il2CppTypeEnum type) => type switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_VOID => ElementType.Void,
        Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN => ElementType.Boolean,
        Il2CppTypeEnum.IL2CPP_TYPE_CHAR => ElementType.Char,
        Il2CppTypeEnum.IL2CPP_TYPE_I1 => ElementType.I1,
        Il2CppTypeEnum.IL2CPP_TYPE_U1 => ElementType.U1,
        Il2CppTypeEnum.IL2CPP_TYPE_I2 => ElementType.I2,
        Il2CppTypeEnum.IL2CPP_TYPE_U2 => ElementType.U2,
        Il2CppTypeEnum.IL2CPP_TYPE_I4 => ElementType.I4,
        Il2CppTypeEnum.IL2CPP_TYPE_U4 => ElementType.U4,
        Il2CppTypeEnum.IL2CPP_TYPE_I8 => ElementType.I8,
        Il2CppTypeEnum.IL2CPP_TYPE_U8 => ElementType.U8,
        Il2CppTypeEnum.IL2CPP_TYPE_R4 => ElementType.R4,
        Il2CppTypeEnum.IL2CPP_TYPE_R8 => ElementType.R8,
        Il2CppTypeEnum.IL2CPP_TYPE_STRING => ElementType.String,
        Il2CppTypeEnum.IL2CPP_TYPE_TYPEDBYREF => ElementType.TypedByRef,
        Il2CppTypeEnum.IL2CPP_TYPE_I => ElementType.I,
        Il2CppTypeEnum.IL2CPP_TYPE_U => ElementType.U,
        Il2CppTypeEnum.IL2CPP_TYPE_OBJECT => ElementType.Object,
        _ => null,
    };
}
