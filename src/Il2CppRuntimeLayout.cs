namespace Cpp2IL.Core;

/// <summary>
/// Architecture-width-dependent byte offsets of the IL2CPP runtime structs.
/// </summary>
public static class Il2CppRuntimeLayout
{
    /// <summary>Size, in bytes, of a native pointer on the target architecture.</summary>
    public static int PointerSize(bool is32Bit) => is32Bit ? 4 : 8;

    /// <summary>Size of the Il2CppObject header: monitor pointer followed by vtable pointer.</summary>
    public static long ObjectHeaderSize(bool is32Bit) => PointerSize(is32Bit) * 2L;

    /// <summary>Offset of the managed (array) length field within an Il2CppArray.</summary>
    public static long ArrayLengthOffset(bool is32Bit) => PointerSize(is32Bit) * 3L;

    /// <summary>Offset of the first element within an Il2CppArray.</summary>
    public static long ArrayFirstItemOffset(bool is32Bit) => PointerSize(is32Bit) * 4L;

    /// <summary>True if <paramref name="offset"/> is past the array length field.</summary>
    public static bool IsPastArrayLength(long offset, bool is32Bit) => offset > ArrayLengthOffset(is32Bit);

    public static int VTableSlotSize(bool is32Bit) => PointerSize(is32Bit) * 2;

    public static bool IsInterfaceOffsetPairMember(long offset, bool is32Bit) => offset == 0 || offset == PointerSize(is32Bit);

    public static bool IsDelegateRuntimePointer(long offset, bool is32Bit)
    {
        var delegateWidth = PointerSize(is32Bit);

        return offset == delegateWidth * 3L || offset == delegateWidth * 5L || offset == delegateWidth * 8L;
    }

    public static long DelegateInvokerOffset(bool is32Bit) => PointerSize(is32Bit) * 3L;

    public static long FieldInfoSize(bool is32Bit) => PointerSize(is32Bit) * 3L + 8L;
}
