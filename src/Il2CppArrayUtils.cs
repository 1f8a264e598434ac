using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core;

/// <summary>
/// Layout of the runtime <c>Il2CppArray</c>: object header, bounds, max_length, then the elements.
/// </summary>
public static class Il2CppArrayUtils
{
    /// <summary>Offset of the first element (<c>vector[0]</c>).</summary>
    public static long GetFirstItemOffset(Il2CppBinary binary) => Il2CppRuntimeLayout.ArrayFirstItemOffset(binary.is32Bit);

    /// <summary>Offset of <c>max_length</c>, the length of a single-dimension array.</summary>
    public static long GetLengthOffset(Il2CppBinary binary) => Il2CppRuntimeLayout.ArrayLengthOffset(binary.is32Bit);

    /// <summary>True if a read at <paramref name="offset"/> of an array reads its length.</summary>
    public static bool IsIl2cppLengthAccessor(uint offset, Il2CppBinary binary) => offset == GetLengthOffset(binary);

    /// <summary>
    /// Bytes one element of an array of <paramref name="elementType"/> occupies: a pointer for reference types, the
    /// inline size for value types, or 0 when the value type's size is not known. A generic parameter (only a shared
    /// body reads an array of one) is a pointer, as in the open layouts.
    /// </summary>
    public static int GetArrayElementSize(TypeAnalysisContext elementType, ApplicationAnalysisContext appContext)
    {
        var pointerSize = appContext.Binary.PointerSizeBytes;
        return GenericFieldLayout.TryGetInlineSizeAndAlignment(elementType, pointerSize, 0, true, out var size, out _) ? size : 0;
    }
}
