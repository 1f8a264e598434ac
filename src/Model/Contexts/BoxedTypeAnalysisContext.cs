using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A value of the (value-type) element type in its boxed, heap-object form.</summary>
public partial class BoxedTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public BoxedTypeAnalysisContext(TypeAnalysisContext elementType) : base(elementType)
    {
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_OBJECT;

    protected override string Suffix => " boxed";

    public override TypeAnalysisContext? DefaultBaseType => AppContext.SystemTypes.SystemObjectType;
}
