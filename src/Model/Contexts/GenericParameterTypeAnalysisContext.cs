using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Utils;
using LibCpp2IL.Metadata;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// A generic parameter of a type (VAR, <see cref="Owner"/> is the <see cref="TypeAnalysisContext"/>) or of a method
/// (MVAR, <see cref="Owner"/> is the <see cref="MethodAnalysisContext"/>). There is one context per parameter of the
/// metadata: the owner's GenericParameters hold the same objects the signatures resolve to.
/// </summary>
public partial class GenericParameterTypeAnalysisContext : ReferencedTypeAnalysisContext
{
    /// <summary>The position among the owner's generic parameters.</summary>
    public int Index { get; }

    /// <summary>The declaring type or method.</summary>
    public object Owner { get; }

    public Il2CppGenericParameter? Definition { get; }

    public new GenericParameterAttributes? OverrideAttributes { get; set; }

    public Il2CppTypeEnum? OverrideType { get; set; }

    private readonly Il2CppTypeEnum _defaultType;
    private readonly string _name;
    private List<TypeAnalysisContext>? _constraintTypes;

    public GenericParameterTypeAnalysisContext(Il2CppGenericParameter definition, TypeAnalysisContext owner)
        : this(definition, owner, owner.DeclaringAssembly, Il2CppTypeEnum.IL2CPP_TYPE_VAR)
    {
    }

    public GenericParameterTypeAnalysisContext(Il2CppGenericParameter definition, MethodAnalysisContext owner)
        : this(definition, owner, owner.DeclaringType!.DeclaringAssembly, Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
    {
    }

    private GenericParameterTypeAnalysisContext(Il2CppGenericParameter definition, object owner, AssemblyAnalysisContext assembly, Il2CppTypeEnum type)
        : base(assembly)
    {
        Definition = definition;
        Owner = owner;
        Index = definition.Num;
        _name = definition.Name;
        _defaultType = type;
    }

    public override Il2CppTypeEnum Type => OverrideType ?? _defaultType;

    public override string DefaultName => _name;

    public new GenericParameterAttributes DefaultAttributes => Definition is { } definition ? definition.Flags : 0;

    public new GenericParameterAttributes Attributes => OverrideAttributes ?? DefaultAttributes;

    /// <summary>The types the parameter is constrained to (base class and interfaces).</summary>
    public List<TypeAnalysisContext> ConstraintTypes
        => _constraintTypes ??= Definition?.Constraints
            .Select(constraint => Il2CppTypeToContext.ResolveIl2CppType(AppContext, constraint))
            .OfType<TypeAnalysisContext>().ToList() ?? [];

    public override bool IsValueType => false;

    public override bool HasAnyGenericParameters() => true;
}
