/*
 * Models an array of a given rank over a wrapped element type, with the ARRAY tag, a comma-count
 * name suffix and System.Array as its default base.
 */
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A multi-dimensional array: T[,] for rank 2.</summary>
public partial class ArrayTypeAnalysisContext : WrappedTypeAnalysisContext
{
    public int Rank { get; }

    public ArrayTypeAnalysisContext(TypeAnalysisContext elementType, int rank) : base(elementType)
    {
        Rank = rank;
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_ARRAY;

    /// <summary>
    /// Rank 3 gives "[,,]" and rank 1 gives "[]". A rank below 1 makes the comma count negative, so
    /// the string constructor throws.
    /// </summary>
    protected override string Suffix => "[" + new string(',', Rank - 1) + "]";

    public override TypeAnalysisContext? DefaultBaseType => AppContext.SystemTypes.SystemArrayType;
}
