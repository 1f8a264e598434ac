using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A managed reference to the element type: T&amp; (ref, out and in parameters).</summary>
public partial class ByRefTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public ByRefTypeAnalysisContext(TypeAnalysisContext elementType) : base(elementType)
    {
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_BYREF;

    protected override string Suffix => "&";
}
