/*
 * Wraps an element type with a custom modifier. The Required flag picks both the type tag and
 * whether the name suffix reads modreq or modopt. Value-typeness passes straight through from the
 * element.
 */
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>The element type carrying a custom modifier (modreq/modopt); values are the element's.</summary>
public partial class CustomModifierTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public TypeAnalysisContext ModifierType { get; }

    public bool Required { get; }

    public CustomModifierTypeAnalysisContext(TypeAnalysisContext elementType, TypeAnalysisContext modifierType, bool required) : base(elementType)
    {
        ModifierType = modifierType;
        Required = required;
    }

    public override Il2CppTypeEnum Type => Required ? Il2CppTypeEnum.IL2CPP_TYPE_CMOD_REQD : Il2CppTypeEnum.IL2CPP_TYPE_CMOD_OPT;

    /// <summary>
    /// For example, a required modifier whose FullName is "A.B" yields " modreq(A.B)", and an
    /// optional one yields " modopt(A.B)".
    /// </summary>
    protected override string Suffix => (Required ? " modreq(" : " modopt(") + ModifierType.FullName + ")";

    public override bool IsValueType => ElementType.IsValueType;
}
