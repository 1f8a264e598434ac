/*
 * Compares native store widths with the widths of lifted fields written into value-type locals.
 * Collect walks every Move into a FieldReference and groups writes by local, base offset and type.
 * For each slot it records the bytes the native stores cover and the bytes the field widths cover.
 * Bytes left after subtracting the second set from the first are classified against the type's
 * field layout. Collect returns one prefixed type name per slot. When CPP2IL_SLOT_WIDTH was set at
 * type initialisation, rows go into a shared bag, which Dump sorts and writes to the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in measurement of whole-field writes into value-type locals. Invisible without the
/// CPP2IL_SLOT_WIDTH environment variable; when set, every measured write is appended as a row,
/// marked native-wider when its native width exceeds the field width.
/// </summary>
public static class SlotWidthCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_SLOT_WIDTH");
    /// <summary>
    /// A concurrent bag lets Collect add rows from several threads. Because the bag has no order,
    /// Dump sorts the rows before writing.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new();
    public static bool Enabled => OutputPath is not null;

    public static List<string> Collect(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph is not { } graph ? [] : Collect(graph, method);
    }

    internal static List<string> Collect(ISILControlFlowGraph graph, MethodAnalysisContext method)
    {
        var names = new List<string>();
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        // A lifted value-type local can carry its native slot through several names (this instance, passing a
        // valueptr, comparing it). Account the slot once, however many names reach it.
        var slots = new Dictionary<(object Origin, int Offset, string Type), Slot>();

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2 || instruction.Operands[0] is not FieldReference destination)
                continue;

            // Without a parent field, the write targets the local itself at offset 0 and takes the
            // local's type. With one, the parent field's offset and type define the slot.
            var baseOffset = destination.Parent?.Offset ?? 0;
            var type = destination.Parent?.Field.FieldType ?? destination.Local?.Type;
            if (type is null || !type.IsValueType || type.IsEnumType)
                continue;

            // The key uses the local even when there is a parent, so writes through one local into
            // the same embedded field share a slot.
            var key = (destination.Local!, baseOffset, type.FullName ?? type.Name ?? "-");
            if (!slots.TryGetValue(key, out var slot))
                slots[key] = slot =
                    new Slot(Bare(type.Name ?? "-"), MetadataResolver.EstimateStructSize(type, pointerSize), type);
            // A write without a resolved access can't be measured. It marks the whole slot
            // unjudgeable, so the slot's name gets a '?' however many other writes succeed.
            if (destination.Access is not { } access)
            {
                slot.Unjudgeable = true;
                Blame(slot, method, destination, destination.Origin is not null ? "indexed-origin" : "no-origin");
                continue;
            }
            var nativeWidth = MetadataResolver.EstimateFieldSize(destination.Field, pointerSize);
            // Offsets become relative to the slot start; for example, an access at 24 into a
            // parent field at 16 starts at slot byte 8.
            var relative = access.Item1 - baseOffset;
            if (access.Item2 <= 0 || nativeWidth <= 0 || slot.Size <= 0 || relative < 0)
            {
                slot.Unjudgeable = true;
                Blame(slot, method, destination,
                    access.Item2 <= 0 ? "no-width" : nativeWidth <= 0 ? "no-field-width" : slot.Size <= 0 ? "no-slot-size" : "before-start");
            }
            else
            {
                // Range clips both sets to the slot size. An 8-byte store into a 4-byte field at
                // relative 0 adds bytes 0-7 to Native but only 0-3 to Written.
                slot.Native.UnionWith(Range(relative, access.Item2, slot.Size));
                slot.Written.UnionWith(Range(relative, nativeWidth, slot.Size));
                if (access.Item2 > nativeWidth)
                {
                    slot.WideWrites++;
                    // A wide store counts as coming from non-zero unless its source is a zero
                    // literal of exactly one of these boxed types. A zero of another type, such as
                    // a short, still counts as non-zero.
                    if (instruction.Operands[1] is not (0 or 0L or 0UL or 0F or 0.0))
                        slot.WideWritesFromNonZero++;
                }
                if (OutputPath is not null)
                {
                    if (FieldReference.TrackProvenance)
                        slot.Scored.Add(destination.Provenance ?? "-");
                    Rows.Add(string.Join('\t', access.Item2 > nativeWidth ? "native-wider" : "exact", type.Name ?? "-",
                        destination.Field.Name ?? "-", access.Item2, nativeWidth, method.DeclaringType?.Name ?? "-", method.Name ?? "-"));
                }
            }
        }

        foreach (var slot in slots.Values)
        {
            // What remains are the bytes stored natively but never covered by any field write into
            // this slot. In the 8-into-4 example, bytes 4-7 remain unless another write covers
            // them with its field width.
            slot.Native.ExceptWith(slot.Written);
            var shape = slot.Unjudgeable || slot.Native.Count == 0 ? "-" : ClassifyHole(slot.Type, slot.Native, pointerSize);
            // '?' marks an unjudgeable slot and '=' a slot with no leftover bytes. The bare name
            // means the leftover covers a whole field and every wide write had a non-zero source.
            // '~' covers every other case.
            var name = slot.Unjudgeable ? "?" + slot.Name : slot.Native.Count == 0 ? "=" + slot.Name : shape == "field-hole" && slot.WideWritesFromNonZero == slot.WideWrites ? slot.Name : "~" + slot.Name;
            // Duplicates are dropped, so two slots with the same type and verdict contribute one
            // entry.
            if (!names.Contains(name))
                names.Add(name);
            if (OutputPath is not null)
                Rows.Add(string.Join('\t', "slot", slot.Unjudgeable ? "unjudgeable" : slot.Native.Count > 0 ? "lossy" : "whole",
                    slot.Name, slot.Native.Count, slot.Size, method.DeclaringType?.Name ?? "-", method.Name ?? "-", shape,
                    slot.WideWrites == 0 ? "-" : slot.WideWritesFromNonZero == 0 ? "zero-source" : slot.WideWritesFromNonZero == slot.WideWrites ? "nonzero-source" : "mixed-source",
                    method.DeclaringType?.DeclaringAssembly.Name ?? "-",
                    string.Join(',', slot.Blamed.OrderBy(static row => row, StringComparer.Ordinal)),
                    string.Join(',', slot.Scored.OrderBy(static row => row, StringComparer.Ordinal))));
        }
        return names;
    }

    private static void Blame(Slot slot, MethodAnalysisContext method, FieldReference destination, string reason)
    {
        // Blame rows need provenance. Without it, only the unjudgeable flag set by the caller
        // records the failure.
        if (OutputPath is null || !FieldReference.TrackProvenance)
            return;

        slot.Blamed.Add(reason + "@" + (destination.Provenance ?? "-"));
        Rows.Add(string.Join('\t', "blame", reason, destination.Provenance ?? "-", destination.Field.DeclaringType.Name ?? "-", destination.Field.Name ?? "-", method.DeclaringType?.Name ?? "-", method.Name ?? "-"));
    }

    /// <summary>Classifies a slot's unwritten bytes: field-hole if a hole covers a whole field, partial-field if it only
    /// overlaps one, padding if it touches no field.</summary>
    private static string ClassifyHole(TypeAnalysisContext type, HashSet<int> holes, int pointerSize)
    {
        if (holes.Count == 0)
            return "-";
        var extents = Extents(type, pointerSize);
        if (extents is null)
            return "no-layout";

        var touched = false;
        // The first extent whose bytes are all holes returns field-hole at once, so field-hole
        // wins over partial overlaps of other fields.
        foreach (var extent in extents)
        {
            var covered = 0;
            for (var offset = extent.Offset; offset < extent.Offset + extent.Size; offset++)
                if (holes.Contains(offset))
                    covered++;
            if (covered == extent.Size)
                return "field-hole";
            touched |= covered > 0;
        }
        return touched ? "partial-field" : "padding";
    }

    private static List<(int Offset, int Size)>? Extents(TypeAnalysisContext type, int pointerSize)
    {
        var extents = new List<(int, int)>();
        // Types that need a computed layout take their offsets and sizes from GenericFieldLayout.
        // A missing layout yields null, which is reported as no-layout.
        if (GenericFieldLayout.NeedsComputedLayout(type))
        {
            var layout = GenericFieldLayout.Get(type);
            if (layout is null)
                return null;
            foreach (var field in layout.Fields)
                if (field.Size > 0)
                    extents.Add((field.Offset, field.Size));
            return extents;
        }

        foreach (var field in type.Fields)
        {
            if (field.IsStatic)
                continue;
            int size;
            // An exception while sizing any one field abandons the whole layout rather than
            // returning partial extents.
            try { size = MetadataResolver.EstimateFieldSize(field, pointerSize); }
            catch { return null; }
            if (size > 0)
                extents.Add((field.Offset, size));
        }
        return extents;
    }

    /// <summary>
    /// Yields at through at+width-1, stopping at size; for example, at 6, width 4, size 8 yields 6
    /// and 7.
    /// </summary>
    private static IEnumerable<int> Range(int at, int width, int size)
    {
        for (var offset = at; offset < at + width && offset < size; offset++)
            yield return offset;
    }

    // Shortens a type name to its bare declaring name, without generic arguments or namespace.
    private static string Bare(string name)
    {
        // For example, System.Collections.Generic.List`1 becomes List. A marker at index 0 is not
        // cut, and a name ending in a dot yields "-".
        var generic = name.IndexOfAny(new[] { '`', '<' });
        if (generic > 0)
            name = name[..generic];
        var dot = name.LastIndexOf('.');
        if (dot >= 0)
            name = name[(dot + 1)..];
        return name.Length > 0 ? name : "-";
    }

    private sealed class Slot(string name, int size, TypeAnalysisContext type)
    {
        public readonly string Name = name;
        public readonly int Size = size;
        public readonly TypeAnalysisContext Type = type;
        /// <summary>
        /// Slot-relative bytes covered by native store widths.
        /// </summary>
        public readonly HashSet<int> Native = new();
        /// <summary>
        /// Bytes covered by the written fields' own widths, subtracted from Native at the end of
        /// Collect.
        /// </summary>
        public readonly HashSet<int> Written = new();
        /// <summary>Reasons, with provenance, that prevented measurement of a write.</summary>
        public readonly HashSet<string> Blamed = new();
        /// <summary>
        /// Provenance of each measured write, gathered only when output and provenance tracking are
        /// both on.
        /// </summary>
        public readonly HashSet<string> Scored = new();
        public bool Unjudgeable;
        public int WideWrites;
        public int WideWritesFromNonZero;
    }

    /// <summary>
    /// Writes the collected rows. The file is written even when no rows were collected, so a run that produced
    /// nothing can be told apart from one whose component never ran.
    /// </summary>
    public static void Dump()
    {
        if (OutputPath is null)
            return;
        // The header names the columns of measured-write rows; slot and blame rows use their own
        // column order.
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("verdict\tslotType\tfield\tnativeWidth\tfieldWidth\tdeclaringType\tmethod");
        // Ordinal sorting makes the file independent of the order in which threads added rows.
        foreach (var row in Rows.OrderBy(static row => row, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
