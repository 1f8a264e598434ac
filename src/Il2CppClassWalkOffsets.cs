namespace Cpp2IL.Core;

/// <summary>
/// Fixed offsets that pattern matchers compare against as constants while walking a class's type hierarchy.
/// </summary>
public static class Il2CppClassWalkOffsets
{
    /// <summary>
    /// <c>Il2CppClass.typeHierarchyDepth</c> in the 64-bit metadata-31 layout: the depth that an inlined
    /// <c>isinst</c> compares with the target's depth before indexing <c>typeHierarchy</c>.
    /// </summary>
    public const long CohortOffset = 0x130;
}
