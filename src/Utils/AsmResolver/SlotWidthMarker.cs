/*
 * Attaches an injected attribute to methods whose slot types lost their width, after filtering the
 * caller's slot list against the types whose fields the method body writes into. Mark scans the
 * body and keeps only the names it finds there. It then updates two process-wide counters. Finally
 * it passes InjectedMark.Attach the attribute constructors, which are reused or created once per
 * module under a lock. Constructors and counters are static and shared across threads until Reset
 * clears them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Logging;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Marks methods that lost slot width, through <see cref="InjectedMark.Attach"/>. The mark
/// carries the names of the affected slot types.
/// </summary>
public static class SlotWidthMarker
{
    public const string Namespace = "Cpp2ILInjected";
    public const string TypeName = "SlotWidthLossAttribute";
    
    private static int _marked;

    /// <summary>Methods marked by this pass.</summary>
    public static int Marked => _marked;

    /// <summary>
    /// Slot names dropped from a mark because the method body never touches a field of that type.
    /// </summary>
    private static int _retracted;
    public static int Retracted => _retracted;

    /// <summary>
    /// One entry per module, so the attribute type is injected into each module at most once
    /// between resets.
    /// </summary>
    private static readonly ConcurrentDictionary<ModuleDefinition, MarkConstructors> Constructors = new();

    private static readonly object CreationLock = new();

    /// <summary>
    /// Attaches the mark to <paramref name="method"/>, keeping only those of the comma-separated
    /// <paramref name="slots"/> whose bare type name the body touches a field of. Nothing is
    /// attached when none remain.
    /// </summary>
    public static void Mark(MethodDefinition method, CilMethodBody body, string slots)
    {
        var module = method.DeclaringModule;
        if (module == null)
            return;
        
        var filled = FilledTypes(body);
        
        // Names are compared exactly as split, without trimming, against the bare names from
        // FilledTypes. For slots "A,B,C" and a body storing into fields of A and C, kept is A,C,
        // Retracted grows by one and the mark carries "A,C".
        var names = slots.Split(',');
        var kept = names.Where(filled.Contains).ToArray();
        Interlocked.Add(ref _retracted, names.Length - kept.Length);
        if (kept.Length == 0)
            return;

        Interlocked.Increment(ref _marked);

        // The lock-free lookup serves the common case, and CreateAttributeType repeats it under
        // the lock before creating anything.
        var constructors = Constructors.TryGetValue(module, out var cached) ? cached : CreateAttributeType(module);
        InjectedMark.Attach(method, constructors, new CustomAttributeArgument(module.CorLibTypeFactory.String, string.Join(",", kept)));
    }

    /// <summary>The bare names of the types whose fields the body stores into or takes the address of.</summary>
    private static HashSet<string> FilledTypes(CilMethodBody body)
    {
        var filled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var instruction in body.Instructions)
        {
            // Only stores and address-taking count as filling a field; plain loads do not.
            if (instruction.OpCode.Code is not (CilCode.Ldflda or CilCode.Stfld))
                continue;

            if (instruction.Operand is IFieldDescriptor field)
                filled.Add(Bare(field.DeclaringType?.Name));
        }

        return filled;
    }

    /// <summary>Cuts a type name at its first `` ` `` or `&lt;` (unless it starts with one);
    /// a null or empty name becomes `-`.</summary>
    private static string Bare(string? name)
    {
        if (name == null)
            return "-";
        // A cut at index 0 would leave nothing, so a name starting with a marker stays whole.
        // List`1 becomes List, Dictionary<K> becomes Dictionary, and <Foo>d__1 is kept as is.
        var cut = name.IndexOfAny(new[] { '`', '<' });
        return cut <= 0 ? name.Length > 0 ? name : "-" : name[..cut];
    }
    
    private static MarkConstructors CreateAttributeType(ModuleDefinition module)
    {
        lock (CreationLock)
        {
            //TryAdd can create more than a single instance, per the documentation. We'll use a lock instead
            if (Constructors.TryGetValue(module, out var existing))
                return existing;
            
            // The module is registered only after creation finishes, so lookups outside the lock
            // never see a module without its constructors.
            var created = InjectedMark.CreateAttributeType(module, TypeName, module.CorLibTypeFactory.String, "slots");
            
            Constructors[module] = created;
            return created;
        }
    }


    /// <summary>
    /// Static state survives between runs in the same process.
    /// If ran twice, stale values would be used.
    /// This prevents that.
    /// </summary>
    public static void Reset()
    {
        Constructors.Clear();
        _marked = 0;
        _retracted = 0;
    }
}
