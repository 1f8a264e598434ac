using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.ISIL;

/// <summary>
/// The storage a based memory operand addresses: <see cref="Size"/> bytes at <see cref="Offset"/> from its base
/// (see <see cref="MemoryOperand.Type"/>).
/// </summary>
public sealed class ManagedStorage(long offset, int size)
{
    public long Offset { get; } = offset;
    public int Size { get; } = size;

    /// <summary>
    /// Whether, with the base taken as an object (or value) of <paramref name="type"/>, the storage is exactly one
    /// instance field of it: one starting at the offset whose width is the access width (or the width is unknown).
    /// </summary>
    public bool TryResolveManaged(TypeAnalysisContext type, out FieldAnalysisContext? field)
    {
        field = Offset < 0 ? null : MetadataResolver.FindFieldAtOffset(type, Offset, false);
        if (field is null || field.IsStatic)
        {
            field = null;
            return false;
        }

        var width = MetadataResolver.EstimateInstanceFieldSize(field.FieldType, 8);
        if (Size == 0 || width <= 0 || width == Size)
            return true;
        field = null;
        return false;
    }
}
