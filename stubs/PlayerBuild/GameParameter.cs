// Stand-in for the engine's IL2CPP player build: one parameter of a described method.

using System.Reflection;

namespace PlayerBuild;

/// <summary>A method parameter: its name, type and attributes (IL2CPP keeps the attributes in the parameter's Il2CppType).</summary>
public sealed record GameParameter(string Name, GameType Type, ParameterAttributes Attributes = ParameterAttributes.None)
{
    /// <summary>A parameter without attributes, written as <c>("name", type)</c>.</summary>
    public static implicit operator GameParameter((string Name, GameType Type) parameter) => new(parameter.Name, parameter.Type);

    /// <summary>The default of an optional parameter (`int x = 3`), written to the metadata's parameter default values.</summary>
    public object? DefaultValue { get; init; }

    /// <summary>The attributes as the metadata records them: an optional parameter with a default is [opt] and HasDefault.</summary>
    internal ParameterAttributes RecordedAttributes
        => Attributes | (DefaultValue != null ? ParameterAttributes.Optional | ParameterAttributes.HasDefault : 0);
}
