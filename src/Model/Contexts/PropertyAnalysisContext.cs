/*
 * Holds one property of a type: its metadata definition, its declaring type and its getter and
 * setter contexts. Analysis can override the attributes and the property type. Each effective
 * value is the override when one is set, otherwise the default taken from the metadata or from the
 * accessors.
 */
using System.Reflection;
using Cpp2IL.Core.Utils;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A property of a type, with its accessor methods.</summary>
public partial class PropertyAnalysisContext : ContextWithExtraData
{
    public Il2CppPropertyDefinition? Definition { get; }

    public TypeAnalysisContext DeclaringType { get; }

    public MethodAnalysisContext? Getter { get; }

    public MethodAnalysisContext? Setter { get; }

    public PropertyAttributes? OverrideAttributes { get; set; }

    public TypeAnalysisContext? OverridePropertyType { get; set; }

    public PropertyAnalysisContext(Il2CppPropertyDefinition definition, TypeAnalysisContext declaringType, MethodAnalysisContext? getter, MethodAnalysisContext? setter)
    {
        Definition = definition;
        DeclaringType = declaringType;
        Getter = getter;
        Setter = setter;
    }

    /// <summary>
    /// With no definition the name is the empty string, so ToString then ends in "::".
    /// </summary>
    public string Name => Definition?.Name ?? string.Empty;

    public PropertyAttributes DefaultAttributes => Definition?.Attributes ?? 0;

    public PropertyAttributes Attributes => OverrideAttributes ?? DefaultAttributes;

    /// <summary>The getter's return type, or the type of the setter's last parameter.</summary>
    public TypeAnalysisContext? DefaultPropertyType
        => Getter?.ReturnType ?? (Setter is { Parameters.Count: > 0 } setter ? setter.Parameters[^1].ParameterType : null);

    /// <summary>
    /// Example: a setter-only indexer set_Item(int index, string value) gives string, its last
    /// parameter, not the int index; with no getter and no setter parameters this is null.
    /// </summary>
    public TypeAnalysisContext? PropertyType => OverridePropertyType ?? DefaultPropertyType;

    /// <summary>
    /// Gives the declaring type's full name, "::" and the name, with no signature, so overloaded
    /// indexers all print the same.
    /// </summary>
    public override string ToString() => DeclaringType.FullName + "::" + Name;
}
