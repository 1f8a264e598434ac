/*
 * Models T[], the single-dimensional zero-based array. It reports the SZARRAY element code, names
 * itself by appending "[]" and takes System.Array from the application's system types as its base
 * type.
 */
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A single-dimensional, zero-based array: T[].</summary>
public partial class SzArrayTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public SzArrayTypeAnalysisContext(TypeAnalysisContext elementType) : base(elementType)
    {
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY;

    protected override string Suffix => "[]";

    public override TypeAnalysisContext? DefaultBaseType => AppContext.SystemTypes.SystemArrayType;
}
