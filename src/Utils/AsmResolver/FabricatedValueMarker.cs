/*
 * Attaches a marker attribute carrying an int count to methods. The attribute type is created once
 * per module, and its constructors are cached in a concurrent dictionary keyed by module. Mark
 * reads the cache without locking and falls back to CreateAttributeType, which checks the cache
 * again under a lock. Reset empties the cache, so the next Mark for each module builds a fresh
 * type.
 */
using System.Collections.Concurrent;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class FabricatedValueMarker
{
    public const string Namespace = "Cpp2ILInjected";
    public const string TypeName = "FabricatedValueAttribute";

    private static readonly ConcurrentDictionary<ModuleDefinition, MarkConstructors> Constructors = new();
    private static readonly object CreationLock = new();

    public static void Mark(MethodDefinition method, int fabricatedValueCount)
    {
        // Methods with no module are skipped silently, because the attribute type and the Int32
        // signature both come from the module.
        if (method.DeclaringModule == null)
            return;

        var constructors = Constructors.TryGetValue(method.DeclaringModule, out var found)
            ? found
            : CreateAttributeType(method.DeclaringModule);

        InjectedMark.Attach(
            method,
            constructors,
            new CustomAttributeArgument(
                method.DeclaringModule.CorLibTypeFactory.Int32,
                fabricatedValueCount));
    }

    private static MarkConstructors CreateAttributeType(ModuleDefinition module)
    {
        lock (CreationLock)
        {
            // A second lookup inside the lock stops two threads that both missed the cache from
            // creating duplicate types in one module.
            if (Constructors.TryGetValue(module, out var existing))
                return existing;

            var created = InjectedMark.CreateAttributeType(
                module,
                TypeName,
                module.CorLibTypeFactory.Int32,
                "count");

            Constructors[module] = created;
            return created;
        }
    }

    public static void Reset()
    {
        Constructors.Clear();
    }
}
