/*
 * Gives each module one shared reference importer and makes its assembly and module imports usable
 * from several threads. For returns the same instance for a module for as long as that module
 * stays alive. ImportAssembly first reads the identity-keyed cache without locking. On a miss it
 * takes the shared lock, checks again, calls the base importer and stores the result, so each
 * descriptor object is imported once. ImportModule takes the same lock.
 */
using AsmResolver.DotNet;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Cpp2IL.Core.Utils.AsmResolver;
/// <summary>
/// Reference importer with one instance per module, safe to use from many threads. Imported assembly references are cached
/// by descriptor identity rather than by descriptor value, and all imports that reach the base importer are serialised.
/// </summary>
public sealed class ConcurrentReferenceImporter : ReferenceImporter
{
    /// <summary> Identity (reference-equality) keying for <c>AssemblyDescriptor</c>: this deliberately does NOT compare
    /// Name/PublicKey/Version/attributes. </summary>
    private sealed class IdentityComparer : IEqualityComparer<AssemblyDescriptor>
    {
        public static readonly IdentityComparer Instance = new();

        public bool Equals(AssemblyDescriptor? x, AssemblyDescriptor? y) => ReferenceEquals(x, y);

        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the default identity hash even if the type overrides
        /// GetHashCode, so it agrees with ReferenceEquals in Equals.
        /// </summary>
        public int GetHashCode(AssemblyDescriptor obj) => RuntimeHelpers.GetHashCode(obj);
    }

    //One importer per module, released together with the module
    private static readonly ConditionalWeakTable<ModuleDefinition, ConcurrentReferenceImporter> Instances = new();

    //Identity keys, not value keys — see IdentityComparer above
    private readonly ConcurrentDictionary<AssemblyDescriptor, AssemblyReference> _importedAssemblies = new(IdentityComparer.Instance);

    //Serialises every call into the base importer
    private readonly object _importLock = new();

    private ConcurrentReferenceImporter(ModuleDefinition module) : base(module) { }

    public static ConcurrentReferenceImporter For(ModuleDefinition module) => Instances.GetValue(module, m => new ConcurrentReferenceImporter(m));

    protected override AssemblyReference ImportAssembly(AssemblyDescriptor assembly)
    {
        // A hit returns the reference stored by an earlier import of this exact descriptor object;
        // two distinct descriptors with equal values each get their own entry.
        if (_importedAssemblies.TryGetValue(assembly, out var cached))
            return cached;

        //TOCTOU-safe: the GetOrAdd(key, factory) form does NOT guarantee one factory invocation per concurrent caller
        lock (_importLock)
        {
            if (_importedAssemblies.TryGetValue(assembly, out cached))
                return cached;

            cached = base.ImportAssembly(assembly);
            // Stored while the lock is still held, so a thread waiting at the lock finds the entry
            // at the recheck instead of importing again.
            _importedAssemblies[assembly] = cached;
            return cached;
        }
    }

    public override ModuleReference ImportModule(ModuleReference module)
    {
        //Module imports share the lock with assembly imports, so the base importer is never entered concurrently.
        lock (_importLock)
        {
            return base.ImportModule(module);
        }
    }
}
