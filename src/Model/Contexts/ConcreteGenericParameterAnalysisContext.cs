using System.Reflection;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A parameter of a <see cref="ConcreteGenericMethodAnalysisContext"/>: the generic method's parameter with
/// its type instantiated over the concrete method's arguments.</summary>
public partial class ConcreteGenericParameterAnalysisContext : ParameterAnalysisContext
{
    public ParameterAnalysisContext BaseParameterContext { get; }

    public ConcreteGenericParameterAnalysisContext(ParameterAnalysisContext baseParameter, TypeAnalysisContext parameterType, ConcreteGenericMethodAnalysisContext declaringMethod)
        : base(baseParameter.Definition, baseParameter.ParameterIndex, declaringMethod, parameterType)
    {
        BaseParameterContext = baseParameter;
    }

    public override string ParameterName => BaseParameterContext.ParameterName;

    public override ParameterAttributes DefaultAttributes => BaseParameterContext.DefaultAttributes;
}
