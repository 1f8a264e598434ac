using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// A type of the application: either one defined in the metadata (<see cref="Definition"/> is set), or one made from
/// others (generic instances, arrays, by-refs, pointers, generic parameters: the subclasses).
/// The contexts of defined types are made once per definition by <see cref="ApplicationAnalysisContext"/>; the made
/// ones are shared through <see cref="MakeGenericInstanceType"/>, <see cref="MakeSzArrayType"/> and friends, so that
/// the same instantiation reached twice is the same object.
/// </summary>
public partial class TypeAnalysisContext : ContextWithExtraData
{
    public ApplicationAnalysisContext AppContext { get; }

    /// <summary>The assembly the type is defined in (for made types: the one of the type they are made from).</summary>
    public AssemblyAnalysisContext DeclaringAssembly { get; }

    public Il2CppTypeDefinition? Definition { get; }

    /// <summary>The enclosing type of a nested type.</summary>
    public TypeAnalysisContext? DeclaringType { get; internal set; }

    public List<TypeAnalysisContext> NestedTypes { get; } = [];

    public List<FieldAnalysisContext> Fields { get; } = [];

    public List<MethodAnalysisContext> Methods { get; } = [];

    public List<PropertyAnalysisContext> Properties { get; } = [];

    public List<EventAnalysisContext> Events { get; } = [];

    /// <summary>The type's own generic parameters (empty for non-generic types and for made types).</summary>
    internal List<GenericParameterTypeAnalysisContext> OwnGenericParameters { get; } = [];

    internal GenericFieldLayout.ComputedLayout? CachedFieldLayout { get; set; }

    public bool CachedFieldLayoutComputed { get; set; }

    public TypeAttributes? OverrideAttributes { get; set; }

    public TypeAnalysisContext? OverrideBaseType { get; set; }

    public TypeAnalysisContext? OverrideEnumUnderlyingType { get; set; }

    private TypeAnalysisContext? _defaultBaseType;
    private bool _defaultBaseTypeResolved;
    private List<TypeAnalysisContext>? _interfaceContexts;

    public TypeAnalysisContext(Il2CppTypeDefinition definition, AssemblyAnalysisContext declaringAssembly)
    {
        Definition = definition;
        DeclaringAssembly = declaringAssembly;
        AppContext = declaringAssembly.AppContext;
    }

    /// <summary>For made types, which have no definition of their own.</summary>
    protected TypeAnalysisContext(AssemblyAnalysisContext declaringAssembly)
    {
        DeclaringAssembly = declaringAssembly;
        AppContext = declaringAssembly.AppContext;
    }

    public virtual string DefaultName => Definition?.Name ?? string.Empty;

    public virtual string DefaultNamespace => Definition?.Namespace ?? string.Empty;

    public virtual string Name => DefaultName;

    public virtual string Namespace => DeclaringType?.Namespace ?? DefaultNamespace;

    /// <summary>Namespace.Name, with '+' between an enclosing type and a nested one.</summary>
    public virtual string FullName => DeclaringType != null
        ? DeclaringType.FullName + "+" + Name
        : Namespace.Length == 0 ? Name : Namespace + "." + Name;

    /// <summary>The full name from the metadata, ignoring overrides.</summary>
    public virtual string DefaultFullName => DeclaringType != null
        ? DeclaringType.DefaultFullName + "+" + DefaultName
        : DefaultNamespace.Length == 0 ? DefaultName : DefaultNamespace + "." + DefaultName;

    public virtual TypeAttributes DefaultAttributes => Definition?.Attributes ?? 0;

    public virtual TypeAttributes Attributes => OverrideAttributes ?? DefaultAttributes;

    public TypeAttributes Visibility => Attributes & TypeAttributes.VisibilityMask;

    /// <summary>The outermost type enclosing this one (itself when it is not nested).</summary>
    public TypeAnalysisContext UltimateDeclaringType
    {
        get
        {
            var current = this;
            while (current.DeclaringType != null)
                current = current.DeclaringType;
            return current;
        }
    }

    /// <summary>Custom attributes of the type's members are read against this assembly.</summary>
    public AssemblyAnalysisContext CustomAttributeAssembly => DeclaringAssembly;

    public virtual TypeAnalysisContext? DefaultBaseType
    {
        get
        {
            if (!_defaultBaseTypeResolved)
            {
                _defaultBaseType = Definition is { } definition
                    ? Il2CppTypeToContext.ResolveIl2CppType(AppContext, definition.RawBaseType)
                    : null;
                _defaultBaseTypeResolved = true;
            }

            return _defaultBaseType;
        }
    }

    public virtual TypeAnalysisContext? BaseType => OverrideBaseType ?? DefaultBaseType;

    public virtual List<TypeAnalysisContext> InterfaceContexts
        => _interfaceContexts ??= Definition?.Interfaces
            .Select(i => Il2CppTypeToContext.ResolveIl2CppType(AppContext, i))
            .OfType<TypeAnalysisContext>().ToList() ?? [];

    public virtual IReadOnlyList<GenericParameterTypeAnalysisContext> GenericParameters => OwnGenericParameters;

    /// <summary>The IL2CPP element type of the type: a primitive's own code for the corlib primitives, ENUM for
    /// enums, VALUETYPE or CLASS for other definitions, and the made kinds' codes for the subclasses.</summary>
    public virtual Il2CppTypeEnum Type
    {
        get
        {
            if (Definition == null)
                return Il2CppTypeEnum.IL2CPP_TYPE_CLASS;
            // The corlib primitives' own Il2CppType carries their element type (I4 for System.Int32, ...).
            if (Definition.RawType is { Type: not (Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE) } raw)
                return raw.Type;
            if (DeclaringType == null && DeclaringAssembly.Image.Name == "mscorlib.dll"
                && DefaultNamespace == "System" && Il2CppPrimitiveTypes.ByName.TryGetValue(DefaultName, out var primitive))
                return primitive;
            if (IsEnumType)
                return Il2CppTypeEnum.IL2CPP_TYPE_ENUM;
            return IsValueType ? Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE : Il2CppTypeEnum.IL2CPP_TYPE_CLASS;
        }
    }

    /// <summary>Structs and enums, as the metadata marks them.</summary>
    public virtual bool IsValueType => Definition?.IsValueType ?? false;

    public virtual bool IsEnumType => Definition?.IsEnumType ?? false;

    public virtual bool IsInterface => (Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.Interface;

    public virtual bool IsAbstract => (Attributes & TypeAttributes.Abstract) != 0;

    public virtual bool IsSealed => (Attributes & TypeAttributes.Sealed) != 0;

    /// <summary>Static classes are abstract and sealed.</summary>
    public bool IsStatic => IsAbstract && IsSealed;

    public virtual bool IsDelegate => BaseType is { } baseType && ReferenceEquals(baseType, AppContext.SystemTypes.SystemMulticastDelegateType);

    public bool IsGenericInstance => this is GenericInstanceTypeAnalysisContext;

    /// <summary>The underlying integer type of an enum: the metadata's element type, else the type of its instance
    /// field (value__); null for other types.</summary>
    public TypeAnalysisContext? DefaultEnumUnderlyingType
        => !IsEnumType ? null
            : Il2CppTypeToContext.ResolveIl2CppType(AppContext, Definition?.RawElementType) ?? Fields.FirstOrDefault(f => !f.IsStatic)?.FieldType;

    public TypeAnalysisContext? EnumUnderlyingType => OverrideEnumUnderlyingType ?? DefaultEnumUnderlyingType;

    /// <summary>The size of an instance in bytes, object header included for reference types (as the runtime records it).</summary>
    public virtual int? InstanceSize => Definition is { } definition && definition.InstanceSize != 0 ? (int)definition.InstanceSize : null;

    /// <summary>True when the type mentions a generic parameter anywhere, or is a generic type definition itself.</summary>
    public virtual bool HasAnyGenericParameters() => GenericParameters.Count != 0;

    /// <summary>The inline size of a value type whose layout is the metadata's own, or 0 when it cannot be certified.</summary>
    public int GetExactReturnSize() => HiddenReturnBufferRecovery.GetExactReturnSize(this);

    /// <summary>The instance of this generic type definition over <paramref name="genericArguments"/>; the same object
    /// for the same arguments.</summary>
    public TypeAnalysisContext MakeGenericInstanceType(IEnumerable<TypeAnalysisContext> genericArguments)
        => AppContext.GetOrCreateGenericInstance(this, genericArguments as IReadOnlyList<TypeAnalysisContext> ?? genericArguments.ToList());

    public TypeAnalysisContext MakeSzArrayType() => AppContext.GetOrCreateWrapped(this, Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY, 1);

    public TypeAnalysisContext MakeArrayType(int rank) => AppContext.GetOrCreateWrapped(this, Il2CppTypeEnum.IL2CPP_TYPE_ARRAY, rank);

    public TypeAnalysisContext MakeByReferenceType() => AppContext.GetOrCreateWrapped(this, Il2CppTypeEnum.IL2CPP_TYPE_BYREF, 0);

    public TypeAnalysisContext MakePointerType() => AppContext.GetOrCreateWrapped(this, Il2CppTypeEnum.IL2CPP_TYPE_PTR, 0);

    internal TypeAnalysisContext MakePinnedType() => AppContext.GetOrCreateWrapped(this, Il2CppTypeEnum.IL2CPP_TYPE_PINNED, 0);

    /// <summary>A shallow copy of the context (same definition, members and overrides).</summary>
    public TypeAnalysisContext Clone() => (TypeAnalysisContext)MemberwiseClone();

    /// <summary>
    /// True when a value of this type can be stored where <paramref name="checkType"/> is expected: the same type, a
    /// base class, an implemented interface (also through base classes and interface inheritance), System.Object for
    /// everything, and arrays to System.Array and to arrays of assignable reference elements.
    /// </summary>
    public bool IsAssignableTo(TypeAnalysisContext checkType)
    {
        if (ReferenceEquals(this, checkType))
            return true;
        var system = AppContext.SystemTypes;
        if (ReferenceEquals(checkType, system.SystemObjectType))
            return this is not (ByRefTypeAnalysisContext or PointerTypeAnalysisContext);
        if (SameType(this, checkType))
            return true;

        if (this is SzArrayTypeAnalysisContext array)
        {
            if (ReferenceEquals(checkType, system.SystemArrayType))
                return true;
            return checkType is SzArrayTypeAnalysisContext otherArray
                   && !array.ElementType.IsValueType && !otherArray.ElementType.IsValueType
                   && array.ElementType.IsAssignableTo(otherArray.ElementType);
        }

        if (this is ArrayTypeAnalysisContext)
            return ReferenceEquals(checkType, system.SystemArrayType);

        if (IsValueType && ReferenceEquals(checkType, system.SystemValueType))
            return true;

        var visited = new HashSet<TypeAnalysisContext>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<TypeAnalysisContext>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current))
                continue;
            if (SameType(current, checkType))
                return true;
            if (current.BaseType is { } baseType)
                pending.Push(baseType);
            foreach (var implemented in current.InterfaceContexts)
                pending.Push(implemented);
        }

        return false;
    }

    private static bool SameType(TypeAnalysisContext left, TypeAnalysisContext right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is GenericInstanceTypeAnalysisContext leftInstance && right is GenericInstanceTypeAnalysisContext rightInstance)
            return ReferenceEquals(leftInstance.GenericType, rightInstance.GenericType)
                   && leftInstance.GenericArguments.Count == rightInstance.GenericArguments.Count
                   && leftInstance.GenericArguments.Zip(rightInstance.GenericArguments, SameType).All(same => same);
        if (left is WrappedTypeAnalysisContext leftWrapped && right is WrappedTypeAnalysisContext rightWrapped)
            return left.GetType() == right.GetType()
                   && (left is not ArrayTypeAnalysisContext leftArray || leftArray.Rank == ((ArrayTypeAnalysisContext)right).Rank)
                   && SameType(leftWrapped.ElementType, rightWrapped.ElementType);
        return false;
    }

    /// <summary>
    /// True when code in <paramref name="from"/> may name this type: public types (nested in accessible ones), types of
    /// the same assembly unless private-nested, and private/family nested types from inside their enclosing type or,
    /// for family, from a type deriving from it.
    /// </summary>
    public bool IsAccessibleTo(TypeAnalysisContext from)
    {
        var self = this is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : this;
        var user = from is GenericInstanceTypeAnalysisContext fromInstance ? fromInstance.GenericType : from;
        if (self is WrappedTypeAnalysisContext wrapped)
            return wrapped.ElementType.IsAccessibleTo(from);
        if (this is GenericInstanceTypeAnalysisContext generic && !generic.GenericArguments.All(a => a is GenericParameterTypeAnalysisContext || a.IsAccessibleTo(from)))
            return false;
        if (self is GenericParameterTypeAnalysisContext)
            return true;

        for (var current = self; current != null; current = current.DeclaringType)
        {
            var sameAssembly = ReferenceEquals(current.DeclaringAssembly, user.DeclaringAssembly);
            var visibility = current.Visibility;
            var accessible = visibility switch
            {
                TypeAttributes.Public or TypeAttributes.NestedPublic => true,
                TypeAttributes.NotPublic or TypeAttributes.NestedAssembly => sameAssembly,
                TypeAttributes.NestedFamORAssem => sameAssembly || IsNestedInOrDerivedFrom(user, current.DeclaringType!),
                TypeAttributes.NestedFamily => IsNestedInOrDerivedFrom(user, current.DeclaringType!),
                TypeAttributes.NestedFamANDAssem => sameAssembly && IsNestedInOrDerivedFrom(user, current.DeclaringType!),
                TypeAttributes.NestedPrivate => IsNestedIn(user, current.DeclaringType!),
                _ => false,
            };
            if (!accessible)
                return false;
        }

        return true;
    }

    private static bool IsNestedIn(TypeAnalysisContext user, TypeAnalysisContext enclosing)
    {
        for (var current = user; current != null; current = current.DeclaringType)
            if (ReferenceEquals(current, enclosing))
                return true;
        return false;
    }

    private static bool IsNestedInOrDerivedFrom(TypeAnalysisContext user, TypeAnalysisContext enclosing)
    {
        for (var current = user; current != null; current = current.DeclaringType)
            for (var baseType = current; baseType != null; baseType = baseType.BaseType)
            {
                var definition = baseType is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : baseType;
                if (ReferenceEquals(definition, enclosing))
                    return true;
            }
        return false;
    }

    public override string ToString() => FullName;
}
