/*
 * Records one tab-separated row per generated field access, but only when the
 * CPP2IL_ACCESSOR_CENSUS environment variable gives an output path. Record classifies each access:
 * whether it is reachable, the field's name shape, load or store, declared visibility, how the
 * accessing type relates to the field's type, and how the accessor name matches the field. The
 * rows collect in a concurrent bag shared by all callers. Dump sorts whatever is in the bag at
 * that moment and writes it with a header; the bag is never cleared, so a later Dump writes every
 * row again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver
{
    public static class AccessorCensus
    {
        /// <summary>
        /// Read once when the type initialises, so setting the variable later in the run has no
        /// effect.
        /// </summary>
        private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_ACCESSOR_CENSUS");
        private static readonly ConcurrentBag<string> Rows = new();

        public static bool Enabled => OutputPath != null;

        public static void Record(CilMethodBody body, IFieldDescriptor field, TypeDefinition? declaringType, bool isLoad, string reason, string? accessorName = null)
        {
            if (OutputPath == null)
                return;

            //Access path.
            var fieldName = field.Name?.ToString() ?? "-";
            var shape = AutoPropertyAccess.IsBackingFieldName(fieldName) ? "backing" : "named";
            // "ok" needs a known declaring type and AutoPropertyAccess.AccessibleFrom agreeing; an
            // unknown declaring type always counts as inaccessible.
            var access = declaringType != null && AutoPropertyAccess.AccessibleFrom(body.Owner, declaringType, fieldName) ? "ok" : "inaccessible";

            //Declared semantics, where we can still see the field.
            var declaredField = declaringType?.Fields.FirstOrDefault(f => f.Name == field.Name);
            // Flags only stores into a readonly field; loads of readonly fields stay "-".
            var outOfBandWrite = !isLoad && declaredField?.IsInitOnly == true;
            var visibility = declaredField == null ? "-" : declaredField.IsPublic ? "public" : declaredField.IsAssembly ? "internal" : declaredField.IsPrivate ? "private" : declaredField.IsFamily ? "protected" : "other";
            // Checked in order: the same type gives self, a shared outermost type gives nesting,
            // then inheritance gives derived; so a nested type that also derives from its sibling
            // reports nesting. Either type unknown gives "-".
            var relation = declaringType == null || body.Owner.DeclaringType is not { } ownerType
                ? "-"
                : ownerType == declaringType ? "self"
                : ReferenceEquals(Outermost(ownerType), Outermost(declaringType)) ? "nesting"
                : Derives(ownerType, declaringType) ? "derived" : "foreign";

            // Column order must match the header written in Dump.
            Rows.Add(string.Join("\t",
                access,
                shape,
                isLoad ? "load" : "store",
                outOfBandWrite ? "initonly" : "-",
                reason,
                visibility,
                relation,
                NameRelation(fieldName, accessorName),
                accessorName ?? "-",
                declaringType?.DeclaringModule?.Name?.ToString() ?? "-",
                body.Owner.DeclaringModule?.Name?.ToString() ?? "-",
                $"{declaringType?.FullName ?? "?"}::{fieldName}",
                (body.Owner.DeclaringType?.FullName ?? "?") + "::" + (string)body.Owner.Name));
        }

        //How the accessor is named relative to the field it touches.
        private static string NameRelation(string fieldName, string? accessorName)
        {
            if (accessorName == null || (!accessorName.StartsWith("get_") && !accessorName.StartsWith("set_")))
                return "-";

            // Drops the four-character "get_" or "set_" prefix.
            var accessorProperty = accessorName.Substring(4);

            if (accessorProperty == fieldName)
                return "identical";

            var backing = fieldName;
            // For example, "<Health>k__BackingField" strips to "Health" and "m_health" to
            // "health"; either then matches accessor "get_Health" ignoring case and gives
            // "conventional".
            if (backing.StartsWith('<') && backing.EndsWith(">k__BackingField"))
                backing = backing.Substring(1, backing.Length - ">k__BackingField".Length - 1);
            else if (backing.StartsWith("m_"))
                backing = backing.Substring(2);
            else if (backing.StartsWith("_"))
                backing = backing.Substring(1);

            return string.Equals(accessorProperty, backing, StringComparison.OrdinalIgnoreCase) ? "conventional" : "unrelated";
        }

        //Outermost enclosing type, with a bounded walk.
        private static TypeDefinition Outermost(TypeDefinition type)
        {
            var current = type;

            // Capped at 32 steps, so a cyclic chain cannot loop forever; deeper nesting returns an
            // intermediate type instead of the true outermost one.
            for (var depth = 0; current.DeclaringType != null && depth < 32; depth++)
                current = current.DeclaringType;

            return current;
        }

        //True when `owner` is or inherits `declaringType`.
        private static bool Derives(TypeDefinition owner, TypeDefinition declaringType)
        {
            var current = owner;

            for (var depth = 0; current != null && depth < 32; depth++)
            {
                if (current == declaringType)
                    return true;

                // A base type that cannot be resolved ends the walk, giving false.
                current = current.BaseType == null ? null : AutoPropertyAccess.ResolveTypeReference(current.BaseType);
            }

            return false;
        }

        public static void Dump()
        {
            if (OutputPath == null)
                return;

            // Overwrites any existing file at the path.
            using var writer = new StreamWriter(OutputPath);
            writer.WriteLine("access\tshape\tdirection\tinitonly\treason\tvisibility\trelation\tnameRelation\taccessor\tfieldModule\tsiteModule\tfield\tmethod");

            // Ordinal sorting makes the file identical between runs, whatever order threads added
            // rows in.
            foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
                writer.WriteLine(row);
        }
    }
}
