namespace Cpp2IL.Core.Analysis;

/// <summary>The constructor's argument values by parameter index, for reading constant parameter bits.</summary>
internal struct ParameterBitsScope(object?[] bindings)
{
    public object?[] bindings = bindings;
}
