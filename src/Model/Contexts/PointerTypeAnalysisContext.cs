/*
 * Models the unmanaged pointer type T* over one element type, reporting the IL2CPP PTR element
 * code and naming itself by appending "*".
 */
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>An unmanaged pointer to the element type: T*.</summary>
public partial class PointerTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public PointerTypeAnalysisContext(TypeAnalysisContext elementType) : base(elementType)
    {
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_PTR;

    protected override string Suffix => "*";
}
