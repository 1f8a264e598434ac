using AssetRipper.Primitives;

namespace Cpp2IL.Core;

/// <summary>
/// Byte offsets of the fields of the runtime <c>Il2CppClass</c> struct that compiled code reads (class init state,
/// static fields, RGCTX table, interface tables, type hierarchy, sizes, vtable), by metadata version and pointer size.
/// The layouts are computed from the struct's field list with natural alignment, as the C++ compiler lays it out.
/// Versions whose layout is not modelled yield no names and null offsets, so callers refuse instead of guessing.
/// </summary>
public static class Il2CppClassUsefulOffsets
{
    /// <summary>One named field of <c>Il2CppClass</c> at one offset, for the metadata versions it applies to.</summary>
    public sealed class UsefulOffset
    {
        public readonly string name;
        public readonly uint offset;
        public readonly bool is32Bit;
        public readonly float minVersion;
        public readonly float maxVersionExclusive;

        public UsefulOffset(string name, uint offset, bool is32Bit, float minVersion, float maxVersionExclusive)
        {
            this.name = name;
            this.offset = offset;
            this.is32Bit = is32Bit;
            this.minVersion = minVersion;
            this.maxVersionExclusive = maxVersionExclusive;
        }

        public bool AppliesTo(float metadataVersion) => metadataVersion >= minVersion && metadataVersion < maxVersionExclusive;

        public override string ToString() => $"{name}@0x{offset:X} ({(is32Bit ? "32" : "64")}-bit, v{minVersion}..v{maxVersionExclusive})";
    }

    /// <summary>A computed layout: named fields and the offset of the inline vtable.</summary>
    private sealed class Layout
    {
        public readonly Dictionary<uint, string> NamesByOffset = new();
        public readonly Dictionary<string, uint> OffsetsByName = new();
        public uint VtableOffset;
        public uint VtableSlotSize;
    }

    // Metadata 29 (2021.2 – 2022.1): handles for type metadata and generic containers, MethodInfo gained its
    // virtual method pointer. Metadata 31 (2022.2 and later, 6000.0): adds stack_slot_size after instance_size.
    private const float FirstModelledVersion = 29f;
    private const float StackSlotSizeVersion = 31f;
    private const float FirstUnmodelledVersion = 32f;

    private static readonly Layout[] Layouts =
    [
        Compute(is32Bit: false, hasStackSlotSize: false),
        Compute(is32Bit: false, hasStackSlotSize: true),
        Compute(is32Bit: true, hasStackSlotSize: false),
        Compute(is32Bit: true, hasStackSlotSize: true),
    ];

    /// <summary>Every modelled (name, offset) pair with its pointer size and metadata version range.</summary>
    public static readonly IReadOnlyList<UsefulOffset> UsefulOffsets = BuildTable();

    public static string? GetOffsetName(uint offset, float metadataVersion, bool is32Bit = false)
        => Select(metadataVersion, is32Bit) is { } layout && layout.NamesByOffset.TryGetValue(offset, out var name) ? name : null;

    /// <summary>
    /// As <see cref="GetOffsetName(uint, float, bool)"/>, but the Unity version decides the layout where the metadata
    /// version alone is ambiguous (stack_slot_size arrived with Unity 2022.2).
    /// </summary>
    public static string? GetOffsetName(uint offset, float metadataVersion, bool is32Bit, UnityVersion unityVersion)
    {
        if (!IsModelled(metadataVersion) || unityVersion.Major <= 0)
            return GetOffsetName(offset, metadataVersion, is32Bit);

        var hasStackSlotSize = unityVersion.Major > 2022 || unityVersion.Major == 2022 && unityVersion.Minor >= 2;
        return Layouts[Index(is32Bit, hasStackSlotSize)].NamesByOffset.TryGetValue(offset, out var name) ? name : null;
    }

    public static bool IsStaticFieldsPtr(uint offset, float metadataVersion, bool is32Bit = false) => Is(offset, "static_fields", metadataVersion, is32Bit);

    public static bool IsRGCTXDataPtr(uint offset, float metadataVersion, bool is32Bit = false) => Is(offset, "rgctx_data", metadataVersion, is32Bit);

    public static bool IsElementTypePtr(uint offset, float metadataVersion, bool is32Bit = false) => Is(offset, "elementType", metadataVersion, is32Bit);

    public static bool IsInterfaceOffsetsPtr(uint offset, float metadataVersion, bool is32Bit = false) => Is(offset, "interfaceOffsets", metadataVersion, is32Bit);

    public static bool IsInterfaceOffsetsCount(uint offset, float metadataVersion, bool is32Bit = false) => Is(offset, "interface_offsets_count", metadataVersion, is32Bit);

    /// <summary>
    /// True if a read at <paramref name="offset"/> names a modelled <c>Il2CppClass</c> field, so its base holds a class pointer.
    /// </summary>
    public static bool IdentifiesClassPointer(uint offset, float metadataVersion, bool is32Bit = false)
        => GetOffsetName(offset, metadataVersion, is32Bit) != null;

    /// <summary>True if <paramref name="offset"/> is a pointer-aligned slot of the inline vtable (<c>VirtualInvokeData[]</c>).</summary>
    public static bool IsPointerIntoVtable(uint offset, float metadataVersion, bool is32Bit = false)
    {
        if (Select(metadataVersion, is32Bit) is not { } layout || offset < layout.VtableOffset)
            return false;

        return (offset - layout.VtableOffset) % (layout.VtableSlotSize / 2) == 0;
    }

    public static long? GetVtableOffset(float metadataVersion, bool is32Bit = false) => Select(metadataVersion, is32Bit)?.VtableOffset;

    public static long? GetInterfaceOffsetsCountOffset(float metadataVersion, bool is32Bit = false) => Offset("interface_offsets_count", metadataVersion, is32Bit);

    public static long? GetInterfaceOffsetsOffset(float metadataVersion, bool is32Bit = false) => Offset("interfaceOffsets", metadataVersion, is32Bit);

    public static long? GetFieldsOffset(float metadataVersion, bool is32Bit = false) => Offset("fields", metadataVersion, is32Bit);

    public static long? GetInstanceSizeOffset(float metadataVersion, bool is32Bit = false) => Offset("instance_size", metadataVersion, is32Bit);

    public static long? GetActualSizeOffset(float metadataVersion, bool is32Bit = false) => Offset("actualSize", metadataVersion, is32Bit);

    public static long? GetElementSizeOffset(float metadataVersion, bool is32Bit = false) => Offset("element_size", metadataVersion, is32Bit);

    public static long? GetFlags1Offset(float metadataVersion, bool is32Bit = false) => Offset("flags1", metadataVersion, is32Bit);

    public static long? GetByvalArgumentOffset(float metadataVersion, bool is32Bit = false) => Offset("byval_arg", metadataVersion, is32Bit);

    public static long? GetTypeHierarchyOffset(float metadataVersion, bool is32Bit = false) => Offset("typeHierarchy", metadataVersion, is32Bit);

    public static long? GetTypeHierarchyDepthOffset(float metadataVersion, bool is32Bit = false) => Offset("typeHierarchyDepth", metadataVersion, is32Bit);

    private static bool Is(uint offset, string name, float metadataVersion, bool is32Bit)
        => Select(metadataVersion, is32Bit) is { } layout && layout.OffsetsByName.TryGetValue(name, out var at) && at == offset;

    private static long? Offset(string name, float metadataVersion, bool is32Bit)
        => Select(metadataVersion, is32Bit) is { } layout && layout.OffsetsByName.TryGetValue(name, out var at) ? at : null;

    private static bool IsModelled(float metadataVersion) => metadataVersion >= FirstModelledVersion && metadataVersion < FirstUnmodelledVersion;

    private static Layout? Select(float metadataVersion, bool is32Bit)
        => IsModelled(metadataVersion) ? Layouts[Index(is32Bit, metadataVersion >= StackSlotSizeVersion)] : null;

    private static int Index(bool is32Bit, bool hasStackSlotSize) => (is32Bit ? 2 : 0) + (hasStackSlotSize ? 1 : 0);

    private static IReadOnlyList<UsefulOffset> BuildTable()
    {
        var table = new List<UsefulOffset>();
        foreach (var is32Bit in new[] { false, true })
        {
            foreach (var hasStackSlotSize in new[] { false, true })
            {
                var layout = Layouts[Index(is32Bit, hasStackSlotSize)];
                var min = hasStackSlotSize ? StackSlotSizeVersion : FirstModelledVersion;
                var max = hasStackSlotSize ? FirstUnmodelledVersion : StackSlotSizeVersion;
                foreach (var (name, offset) in layout.OffsetsByName.OrderBy(pair => pair.Value))
                    table.Add(new UsefulOffset(name, offset, is32Bit, min, max));
            }
        }

        return table;
    }

    /// <summary>Lays out <c>Il2CppClass</c> field by field; a null name is a field nothing reads.</summary>
    private static Layout Compute(bool is32Bit, bool hasStackSlotSize)
    {
        var pointer = is32Bit ? 4u : 8u;
        var layout = new Layout();
        var at = 0u;

        void Field(string? name, uint size, uint alignment)
        {
            at = (at + alignment - 1) / alignment * alignment;
            if (name != null)
            {
                layout.NamesByOffset[at] = name;
                layout.OffsetsByName[name] = at;
            }

            at += size;
        }

        void Pointer(string? name) => Field(name, pointer, pointer);

        void Il2CppType(string name)
        {
            // Il2CppType: the data union, then one 32-bit word of attrs/type/num_mods/byref/pinned/valuetype bits.
            Field(name, pointer, pointer);
            Field(name + "_flags", 4, 4);
            at = (at + pointer - 1) / pointer * pointer;
        }

        Pointer(null); // image
        Pointer(null); // gc_desc
        Pointer(null); // name
        Pointer(null); // namespaze
        Il2CppType("byval_arg");
        Il2CppType("this_arg");
        Pointer("elementType");
        Pointer("castClass");
        Pointer("declaringType");
        Pointer("parent");
        Pointer("generic_class");
        Pointer("typeMetadataHandle");
        Pointer("interopData");
        Pointer("klass");
        Pointer("fields");
        Pointer("events");
        Pointer("properties");
        Pointer("methods");
        Pointer("nestedTypes");
        Pointer("implementedInterfaces");
        Pointer("interfaceOffsets");
        Pointer("static_fields");
        Pointer("rgctx_data");
        Pointer("typeHierarchy");
        Pointer("unity_user_data");
        Field("initializationExceptionGCHandle", 4, 4);
        Field("cctor_started", 4, 4);
        Field("cctor_finished", 4, 4);
        Field("cctor_thread", pointer, 8);
        Pointer("genericContainerHandle");
        Field("instance_size", 4, 4);
        if (hasStackSlotSize)
            Field("stack_slot_size", 4, 4);
        Field("actualSize", 4, 4);
        Field("element_size", 4, 4);
        Field("native_size", 4, 4);
        Field("static_fields_size", 4, 4);
        Field("thread_static_fields_size", 4, 4);
        Field("thread_static_fields_offset", 4, 4);
        Field("flags", 4, 4);
        Field("token", 4, 4);
        Field("method_count", 2, 2);
        Field("property_count", 2, 2);
        Field("field_count", 2, 2);
        Field("event_count", 2, 2);
        Field("nested_type_count", 2, 2);
        Field("vtable_count", 2, 2);
        Field("interfaces_count", 2, 2);
        Field("interface_offsets_count", 2, 2);
        Field("typeHierarchyDepth", 1, 1);
        Field("genericRecursionDepth", 1, 1);
        Field("rank", 1, 1);
        Field("minimumAlignment", 1, 1);
        Field("packingSize", 1, 1);
        Field("flags1", 1, 1); // initialized_and_no_error, initialized, enumtype, nullabletype, is_generic, has_references, init_pending, size_init_pending
        Field("flags2", 1, 1); // size_inited, has_finalize, has_cctor, is_blittable, is_import_or_windows_runtime, is_vtable_initialized, is_byref_like

        // VirtualInvokeData vtable[]: { methodPtr, method } per slot.
        at = (at + pointer - 1) / pointer * pointer;
        layout.VtableOffset = at;
        layout.VtableSlotSize = pointer * 2;
        return layout;
    }
}
