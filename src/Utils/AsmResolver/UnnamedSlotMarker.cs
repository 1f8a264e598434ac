/*
 * Provides one public static read-only field per slot width on an injected holder class, created
 * once per module. Get reads the module's cached field array without locking and falls back to
 * Create. Create checks again under a lock before building the class and its fields, so concurrent
 * first calls add only one holder. The cache lasts for the process until Reset clears it.
 */
using System.Collections.Concurrent;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Injected static fields, one per slot width, standing in for slots that have no named type.
/// </summary>
public static class UnnamedSlotMarker
{
    public const string Namespace = "Cpp2ILInjected";
    public const string TypeName = "UnnamedSlot";

    public enum Slot
    {
        /// <summary>
        /// The member order is also the index into each field array and the order of widths in
        /// Create, and each member's name becomes its field's name.
        /// </summary>
        Int32,
        Int64,
        Single,
        Double,
        Reference
    }

    /// <summary>
    /// The field for the given slot width, creating the holder type in the module on first use.
    /// </summary>
    public static IFieldDescriptor Get(ModuleDefinition module, Slot slot)
    {
        var fields = Fields.TryGetValue(module, out var existing) ? existing : Create(module);
        return fields[(int)slot];
    }

    private static readonly ConcurrentDictionary<ModuleDefinition, FieldDefinition[]> Fields = new();
    private static readonly object CreationLock = new();

    private static FieldDefinition[] Create(ModuleDefinition module)
    {
        lock (CreationLock)
        {
            if (Fields.TryGetValue(module, out var existing))
                return existing;

            var types = module.CorLibTypeFactory;
            // Public, sealed and abstract with System.Object as base, which is the metadata shape
            // of a static class.
            var holder = new TypeDefinition(Namespace, TypeName,
                TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed | TypeAttributes.Abstract | TypeAttributes.BeforeFieldInit,
                module.DefaultImporter.ImportType(new TypeReference(module, types.CorLibScope, "System", "Object")));
            module.TopLevelTypes.Add(holder);

            // Reference slots are typed as System.Object.
            var widths = new TypeSignature[] { types.Int32, types.Int64, types.Single, types.Double, types.Object };
            var fields = new FieldDefinition[widths.Length];
            for (var i = 0; i < widths.Length; i++)
            {
                fields[i] = new FieldDefinition(((Slot)i).ToString(),
                    FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.InitOnly, new FieldSignature(widths[i]));
                holder.Fields.Add(fields[i]);
            }

            // The array is cached only once the holder and all its fields are in place.
            Fields[module] = fields;
            return fields;
        }
    }

    /// <summary>
    /// Static state survives between runs in the same process.
    /// If ran twice, stale values would be used. This prevents that.
    /// </summary>
    public static void Reset() => Fields.Clear();
}
