using System.Reflection;
using Cpp2IL.Core.Utils;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A declared parameter of a method (not this, not the hidden method-info argument).</summary>
public partial class ParameterAnalysisContext : ContextWithExtraData
{
    public MethodAnalysisContext DeclaringMethod { get; }

    public Il2CppParameterDefinition? Definition { get; }

    /// <summary>The position among the declared parameters, from 0.</summary>
    public int ParameterIndex { get; }

    public TypeAnalysisContext? OverrideParameterType { get; set; }

    public ParameterAttributes? OverrideAttributes { get; set; }

    private TypeAnalysisContext? _defaultParameterType;

    public ParameterAnalysisContext(Il2CppParameterDefinition definition, int parameterIndex, MethodAnalysisContext declaringMethod)
    {
        Definition = definition;
        ParameterIndex = parameterIndex;
        DeclaringMethod = declaringMethod;
    }

    /// <summary>For parameters made from another one (see <see cref="ConcreteGenericParameterAnalysisContext"/>).</summary>
    protected ParameterAnalysisContext(Il2CppParameterDefinition? definition, int parameterIndex, MethodAnalysisContext declaringMethod, TypeAnalysisContext parameterType)
    {
        Definition = definition;
        ParameterIndex = parameterIndex;
        DeclaringMethod = declaringMethod;
        _defaultParameterType = parameterType;
    }

    public virtual TypeAnalysisContext DefaultParameterType
        => _defaultParameterType ??= Il2CppTypeToContext.ResolveIl2CppType(DeclaringMethod.AppContext, Definition!.RawType)!;

    public TypeAnalysisContext ParameterType => OverrideParameterType ?? DefaultParameterType;

    public virtual string ParameterName => Definition?.Name ?? "param_" + ParameterIndex;

    /// <summary>The attributes of the parameter's type use in the signature (In, Out, Optional, HasDefault...).</summary>
    public virtual ParameterAttributes DefaultAttributes => Definition is { } definition ? definition.Attributes : 0;

    public ParameterAttributes Attributes => OverrideAttributes ?? DefaultAttributes;

    /// <summary>The default of an optional parameter, as the metadata records it; null when none.</summary>
    public virtual object? DefaultValue => Definition?.DefaultValue;

    /// <summary>Passed by reference (ref, out or in).</summary>
    public bool IsRef => ParameterType is ByRefTypeAnalysisContext;

    public override string ToString() => ParameterType.FullName + " " + ParameterName;
}
