/*
 * Maps an Il2CppType record to its type context, checking the application's cache first and
 * otherwise building the context by kind. Generic instances resolve their definition and each
 * class argument recursively, and fail as a whole if any argument fails; arrays and pointers wrap
 * their resolved element; generic parameters and function pointers come from the application;
 * every other kind uses the record's definition or a corlib primitive. By-ref and pinned flags
 * wrap the result last, so the cached context already carries them. A null at any step returns
 * null and is never cached.
 */
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

/// <summary>Turns the binary's Il2CppType records into the application's type contexts.</summary>
public static class Il2CppTypeToContext
{
    /// <summary>
    /// The type context an Il2CppType names: the definition's context for classes, value types and primitives, the
    /// shared generic instance, array, pointer or by-ref context for made types, and the generic parameter's own
    /// context for VAR/MVAR. Null for null or for kinds no type stands for.
    /// </summary>
    public static TypeAnalysisContext? ResolveIl2CppType(ApplicationAnalysisContext app, Il2CppType? type)
    {
        // A null record, such as the missing element of a malformed array record, resolves to
        // nothing rather than failing.
        if (type == null)
            return null;
        // The record itself is the key, so a hit returns the identical context, including any
        // by-ref or pinned wrapping.
        if (app.ResolvedTypes.TryGetValue(type, out var resolved))
            return resolved;

        // A GENERICINST record without a GenericClass fails the guard and falls to the last arm.
        // For example, a record for List<int> resolves the List`1 definition and the int argument,
        // then makes the shared instance of both.
        var result = type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST when type.GenericClass is { } genericClass
                => app.ResolveContextForType(genericClass.TypeDefinition) is { } genericType
                   && genericClass.ClassArguments.Select(argument => ResolveIl2CppType(app, argument)).ToList() is var arguments
                   && arguments.All(a => a != null)
                    ? genericType.MakeGenericInstanceType(arguments!)
                    : null,
            Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY => ResolveIl2CppType(app, type.ElementType)?.MakeSzArrayType(),
            Il2CppTypeEnum.IL2CPP_TYPE_ARRAY => ResolveIl2CppType(app, type.ElementType)?.MakeArrayType(type.ArrayRank),
            Il2CppTypeEnum.IL2CPP_TYPE_PTR => ResolveIl2CppType(app, type.ElementType)?.MakePointerType(),
            Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR
                => type.GenericParameter is { } parameter ? app.ResolveGenericParameter(parameter) : null,
            Il2CppTypeEnum.IL2CPP_TYPE_FNPTR => app.FunctionPointerType,
            _ => app.ResolveContextForType(type.TypeDefinition) ?? Primitive(app, type.Type),
        };

        // Failures are not stored, so a later call tries the record again.
        if (result == null)
            return null;
        // By-ref is applied before pinned, so a record with both flags becomes pinned(byref(T)).
        if (type.Byref)
            result = result.MakeByReferenceType();
        if (type.Pinned)
            result = result.MakePinnedType();
        // Stores the result, or takes the context another resolution already stored for this
        // record, so every caller sees one context per record.
        return app.ResolvedTypes.GetOrAdd(type, result);
    }

    /// <summary>The corlib type of a primitive kind, for records that name no definition.</summary>
    private static TypeAnalysisContext? Primitive(ApplicationAnalysisContext app, Il2CppTypeEnum kind)
    {
        // Only reached when the record's definition has no context.
        var system = app.SystemTypes;
        // TYPEDBYREF is looked up by name in the assembly declaring System.Object and can still be
        // null; unlisted kinds give null.
        return kind switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_VOID => system.SystemVoidType,
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN => system.SystemBooleanType,
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR => system.SystemCharType,
            Il2CppTypeEnum.IL2CPP_TYPE_U1 => system.SystemByteType,
            Il2CppTypeEnum.IL2CPP_TYPE_U2 => system.SystemUInt16Type,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 => system.SystemInt32Type,
            Il2CppTypeEnum.IL2CPP_TYPE_U4 => system.SystemUInt32Type,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 => system.SystemInt64Type,
            Il2CppTypeEnum.IL2CPP_TYPE_U8 => system.SystemUInt64Type,
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => system.SystemSingleType,
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => system.SystemDoubleType,
            Il2CppTypeEnum.IL2CPP_TYPE_STRING => system.SystemStringType,
            Il2CppTypeEnum.IL2CPP_TYPE_I => system.SystemIntPtrType,
            Il2CppTypeEnum.IL2CPP_TYPE_U => system.SystemUIntPtrType,
            Il2CppTypeEnum.IL2CPP_TYPE_OBJECT => system.SystemObjectType,
            Il2CppTypeEnum.IL2CPP_TYPE_I1 => system.SystemSByteType,
            Il2CppTypeEnum.IL2CPP_TYPE_I2 => system.SystemInt16Type,
            Il2CppTypeEnum.IL2CPP_TYPE_TYPEDBYREF => system.SystemObjectType.DeclaringAssembly.GetTypeByFullName("System.TypedReference"),
            _ => null,
        };
    }
}
