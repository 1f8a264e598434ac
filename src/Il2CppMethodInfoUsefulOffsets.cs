namespace Cpp2IL.Core;

/// <summary>
/// Byte offsets of the fields of the runtime <c>MethodInfo</c> struct that compiled code reads: the declaring class
/// (<c>klass</c>) and the method's RGCTX table (<c>rgctx_data</c>), by metadata version and pointer size.
/// </summary>
public static class Il2CppMethodInfoUsefulOffsets
{
    // MethodInfo starts { methodPointer, [virtualMethodPointer (metadata 29+)], invoker_method, name, klass,
    // return_type, parameters, rgctx_data / methodMetadataHandle, ... }: all pointer-sized.
    private const float FirstVersionWithVirtualMethodPointer = 29f;
    private const float FirstModelledVersion = 24f;
    private const float FirstUnmodelledVersion = 32f;

    public static long? GetKlassOffset(float metadataVersion, bool is32Bit = false) => Slot(metadataVersion, is32Bit, 3);

    public static long? GetRgctxDataOffset(float metadataVersion, bool is32Bit = false) => Slot(metadataVersion, is32Bit, 6);

    /// <summary>Offset of the pointer-sized field at <paramref name="index"/> counted in the layout without virtualMethodPointer.</summary>
    private static long? Slot(float metadataVersion, bool is32Bit, int index)
    {
        if (metadataVersion < FirstModelledVersion || metadataVersion >= FirstUnmodelledVersion)
            return null;

        var pointer = Il2CppRuntimeLayout.PointerSize(is32Bit);
        if (metadataVersion >= FirstVersionWithVirtualMethodPointer)
            index++;
        return (long)index * pointer;
    }
}
