using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>The element type of a pinned local: the value is the element's, it only may not move.</summary>
public partial class PinnedTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public PinnedTypeAnalysisContext(TypeAnalysisContext elementType) : base(elementType)
    {
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_PINNED;

    protected override string Suffix => " pinned";

    public override bool IsValueType => ElementType.IsValueType;
}
