/*
 * Describes the address of a field reached through an object local or through a chain of parent
 * field references, without knowing the field's contents. A nested reference delegates its Local
 * to its parent, so the whole chain shares the root's object local. Root, IsStaticRooted and
 * ToString all walk the Parent chain. Access reports the offset and width of the native read,
 * taken from Origin when present and otherwise from NativeWidth.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.ISIL;

/// <summary>
/// Represents a pattern where we know the address of a field in a class, but don't actually know what's there,
/// e.g MyObject.MyField or LocalObject.MyField
/// </summary>
public class FieldReference(
    FieldAnalysisContext field,
    LocalVariable? local = null,
    int? offset = null,
    FieldReference? parent = null,
    [CallerFilePath] string? file = null,
    [CallerLineNumber] int line = 0)
{
    public FieldAnalysisContext Field = field;
    /// <summary>
    /// Used only when Parent is null; with a parent, the Local property bypasses this field
    /// entirely.
    /// </summary>
    private LocalVariable? _local = local;
    public int Offset = offset ?? field.Offset;
    public FieldReference? Parent = parent;

    /// <summary>
    /// The memory operand this reference was read through, if known.
    /// </summary>
    internal MemoryOperand? Origin;

    /// <summary>
    /// Width in bytes of the native access that produced this reference. 0 means the width is unknown.
    /// </summary>
    internal int NativeWidth;

    internal TypeAnalysisContext? ResolvedAgainst;

    internal int Generation;

    /// <summary>
    /// The local holding the object this field belongs to. When there is a parent, the local is read from and
    /// written to the parent.
    /// </summary>
    public LocalVariable? Local
    {
        // Recurses up the Parent chain, so reading or setting Local on any child affects the
        // root's stored local.
        get => Parent?.Local ?? _local;
        set
        {
            if (Parent != null)
                Parent.Local = value;
            else
                _local = value;
        }
    }

    /// <summary>
    /// A chain counts as static-rooted only when its top-most field is static, whatever the child
    /// fields are.
    /// </summary>
    public bool IsStaticRooted => Root.Field.IsStatic;

    /// <summary>
    /// Offset and width of the native access this value was read through, or <c>null</c> when that is not known:
    /// the origin operand has an index or scale, or no origin and no native width was recorded.
    /// </summary>
    internal (int Offset, int Width)? Access
    {
        get
        {
            // An explicit source operand wins.
            if (Origin is { } origin)
            {
                // An index or scale means the address is not a fixed offset, so no single access
                // can be reported.
                if (origin.Index != null || origin.Scale != 0) return null;
                return (Offset, origin.ValueSize);
            }

            // Otherwise fall back to the recorded native width, if any.
            return NativeWidth > 0 ? (Offset, NativeWidth) : null;
        }
    }

    /// <summary>
    /// The top-most reference in this reference's parent chain, or this reference itself when it has no parent.
    /// </summary>
    internal FieldReference Root => Parent?.Root ?? this;

    /// <summary>
    /// Set from the `CPP2IL_ORIGIN_PROV` environment variable. When on, each reference records the source file and
    /// line that created it in <see cref="Provenance"/>.
    /// </summary>
    internal static readonly bool TrackProvenance = Environment.GetEnvironmentVariable("CPP2IL_ORIGIN_PROV") != null;

    /// <summary>
    /// The source file name and line that created this reference, when <see cref="TrackProvenance"/> is on.
    /// </summary>
    internal string? Provenance = TrackProvenance ? $"{Path.GetFileNameWithoutExtension(file)}:{line}" : null;

    public override string ToString()
    {
        // Example: root field A on local obj, child B, and this reference C under B. This gives
        // owner "obj.A.B" and prints "obj.A.B.C (type)". Without a local, the root field's
        // declaring type name is used instead.
        var owner = Parent != null
            ? (Parent.Local?.Name ?? Parent.Root.Field.DeclaringType.Name) + "." + GetFieldPath(Parent)
            : Local?.Name ?? Field.DeclaringType.Name;

        return $"{owner}.{Field.Name} ({Field.FieldType.FullName})";
    }

    private static string GetFieldPath(FieldReference field)
    {
        if (field.Parent != null)
            return GetFieldPath(field.Parent) + "." + field.Field.Name;

        return field.Field.Name;
    }
}
