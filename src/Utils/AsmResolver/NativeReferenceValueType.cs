namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Whether a native memory access can carry a managed object reference: references are pointer-sized, and only the
/// 64-bit layouts the analyses prove are materialised as references.
/// </summary>
public static class NativeReferenceValueType
{
    private const int ReferenceSize = 8;

    /// <summary>True if an access of <paramref name="valueSize"/> bytes is as wide as a 64-bit object reference.</summary>
    public static bool IsReferenceWidth(int valueSize) => valueSize == ReferenceSize;

    /// <summary>True if references of a target with <paramref name="pointerSize"/>-byte pointers can be materialised.</summary>
    public static bool CanMaterialize(int pointerSize) => pointerSize == ReferenceSize;
}
