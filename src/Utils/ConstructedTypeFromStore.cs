/*
 * Scans every method body of the given modules in parallel and rewrites newobj operands.
 * Run(modules) stores the runtime context in a static field that Resolve reads, then hands each
 * body with at least two instructions to Run(body). For each newobj, StoredType reads the type of
 * the store that follows it. Resolve turns both types into definitions, and Derives walks the base
 * chain. FindConstructor picks the single constructor whose parameter type names match, and
 * Accessible decides whether the consuming type may call it.
 */
using System.Collections.Concurrent;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Re-targets object constructions at the type they are stored into.
///
/// When a <c>newobj</c> is immediately followed by a store (field, static field or local) whose type derives from the constructed type,
/// the constructor call is replaced by the derived type's constructor with the same parameter list. This only happens when the original
/// constructor cannot be used from the consuming type (the constructed type is abstract or its constructor is not accessible) and the
/// derived type has exactly one matching, accessible constructor.
/// </summary>
public static class ConstructedTypeFromStore
{
    private static readonly ConcurrentDictionary<ITypeDefOrRef, TypeDefinition?> Resolutions = new();

    private static RuntimeContext? _runtimeContext;

    /// <param name="runtimeContext">
    /// The context used to resolve type references. When it is <see langword="null"/>, only type definitions are resolved.
    /// </param>
    public static void Run(IEnumerable<ModuleDefinition> modules, RuntimeContext? runtimeContext)
    {
        // This is set before the parallel loop starts, because every worker thread's Resolve reads
        // it; a later call replaces it for all later resolutions.
        _runtimeContext = runtimeContext;
        Resolutions.Clear();

        Parallel.ForEach(
            modules.SelectMany(module => module.GetAllTypes())
                .SelectMany(type => type.Methods)
                .Select(method => method.CilMethodBody)
                .Where(body => body?.Instructions is { Count: > 1 })
                .ToList(),
            body => Run(body!));
    }

    /// <summary>
    /// Returns how many newobj operands were replaced in this body, and 0 when the method has no
    /// declaring type.
    /// </summary>
    internal static int Run(CilMethodBody body)
    {
        var consumer = body.Owner.DeclaringType;
        if (consumer is null)
            return 0;

        var instructions = body.Instructions;
        var rewritten = 0;

        // The loop stops one short of the end because each newobj is paired with the next
        // instruction, so a newobj in the last position is never considered.
        for (var i = 0; i < instructions.Count - 1; i++)
        {
            if (instructions[i].OpCode.Code != CilCode.Newobj || instructions[i].Operand is not IMethodDescriptor constructor)
                continue;
            // The loop skips constructors whose declaring type cannot be resolved, such as
            // references when no runtime context was given.
            if (Resolve(constructor.DeclaringType as ITypeDefOrRef) is not { } allocated)
                continue;

            var stored = StoredType(body, instructions[i + 1]);
            if (stored is null)
                continue;
            var current = Resolve(stored);
            // Example: newobj Base::.ctor(int32) followed by stloc.0, where local 0 is Derived :
            // Base, passes this check; a stored type equal to Base or unrelated to it does not.
            // Generic instances resolve to their generic definition, which has parameters, so they
            // are skipped too.
            if (current is null || current == allocated || current.GenericParameters.Count > 0 || !Derives(current, allocated))
                continue;

            //Keep the original construction when the constructed type can be built from here with its own matching constructor.
            if (!allocated.IsAbstract)
            {
                var own = FindConstructor(allocated, constructor);
                if (own is not null && Accessible(own, consumer))
                    continue;
            }

            // Derived must have exactly one constructor with the same parameter type names that
            // the consumer can call; otherwise the original construction stays.
            if (FindConstructor(current, constructor) is not { } substitute || !Accessible(substitute, consumer))
                continue;

            //Import, not reuse: the original reference belongs to the owning module's metadata
            instructions[i].Operand = body.Owner.DeclaringModule!.DefaultImporter.ImportMethod(substitute);
            rewritten++;
        }

        return rewritten;
    }

    /// <summary>
    /// Only the single instruction after newobj counts; any other opcode, such as a call or dup,
    /// gives null and leaves the construction alone.
    /// </summary>
    private static ITypeDefOrRef? StoredType(CilMethodBody body, CilInstruction store) => (store.OpCode.Code switch
    {
        CilCode.Stfld or CilCode.Stsfld => (store.Operand as IFieldDescriptor)?.Signature?.FieldType,
        CilCode.Stloc or CilCode.Stloc_S => (store.Operand as CilLocalVariable)?.VariableType,
        CilCode.Stloc_0 => Local(body, 0),
        CilCode.Stloc_1 => Local(body, 1),
        CilCode.Stloc_2 => Local(body, 2),
        CilCode.Stloc_3 => Local(body, 3),
        _ => null,
    })?.GetUnderlyingTypeDefOrRef();

    /// <summary>
    /// An index beyond the declared locals gives null instead of throwing.
    /// </summary>
    private static TypeSignature? Local(CilMethodBody body, int index) => index < body.LocalVariables.Count ? body.LocalVariables[index].VariableType : null;

    //Instance constructor whose parameter types match the pushed constructor's by full name. More than one match is ambiguous and yields null.
    private static MethodDefinition? FindConstructor(TypeDefinition type, IMethodDescriptor pushed)
    {
        if (pushed.Signature is not { } wanted)
            return null;

        MethodDefinition? found = null;

        foreach (var method in type.Methods)
        {
            if (!method.IsConstructor || method.IsStatic || method.Signature is not { } signature)
                continue;
            if (signature.ParameterTypes.Count != wanted.ParameterTypes.Count)
                continue;

            var same = true;
            for (var p = 0; p < signature.ParameterTypes.Count && same; p++)
                same = signature.ParameterTypes[p].FullName == wanted.ParameterTypes[p].FullName;

            if (!same)
                continue;
            // A second match makes the choice ambiguous, so the method returns nothing rather than
            // picking one.
            if (found is not null)
                return null;

            found = method;
        }

        return found;
    }

    //Whether the constructor can be called from the consuming type.
    private static bool Accessible(MethodDefinition target, TypeDefinition site)
    {
        if (target.DeclaringType is not { } type)
            return false;

        // The declaring type itself and any type nested inside it may call every constructor,
        // private ones included.
        if (type == site || Nested(site, type))
            return true;
        if (target.IsPublic)
            return VisibleFrom(type, site);
        // Internal and protected-internal constructors are treated as callable only from the same
        // module.
        if (target.IsAssembly || target.IsFamilyOrAssembly)
            return type.DeclaringModule == site.DeclaringModule;

        // A protected constructor needs the consumer to derive from the declaring type; private
        // and private-protected constructors reaching this point are refused.
        return target.IsFamily && Derives(site, type);
    }

    //A nested type is visible only if every enclosing type is visible as well.
    private static bool VisibleFrom(TypeDefinition type, TypeDefinition site)
    {
        // The walk goes outward from the constructor's type through each enclosing type and checks
        // every nesting level.
        for (TypeDefinition? current = type; current is not null; current = current.DeclaringType)
        {
            // At the outermost type, a public type is visible everywhere and a non-public one only
            // within its own module.
            if (current.DeclaringType is null)
                return current.IsPublic || current.DeclaringModule == site.DeclaringModule;
            if (current.IsNestedPrivate && site != current.DeclaringType && !Nested(site, current.DeclaringType))
                return false;
            if ((current.IsNestedAssembly || current.IsNestedFamilyAndAssembly) && current.DeclaringModule != site.DeclaringModule)
                return false;
        }

        return true;
    }

    private static bool Nested(TypeDefinition inner, TypeDefinition outer)
    {
        for (var enclosing = inner.DeclaringType; enclosing is not null; enclosing = enclosing.DeclaringType)
        {
            if (enclosing == outer)
                return true;
        }

        return false;
    }

    private static bool Derives(TypeDefinition derived, TypeDefinition wanted)
    {
        var limit = 0;

        // The walk starts at the direct base, so a type never derives from itself. It follows at
        // most 64 bases and ends early when a base cannot be resolved.
        for (var base_ = Resolve(derived.BaseType); base_ is not null && limit++ < 64; base_ = Resolve(base_.BaseType))
        {
            if (base_ == wanted)
                return true;
        }

        return false;
    }

    /// <summary>Resolves a type reference to its definition. Generic instances resolve to their generic type; other references are
    /// resolved through the run's runtime context and memoised, and yield null when no context was given.</summary>
    private static TypeDefinition? Resolve(ITypeDefOrRef? type) => type switch
    {
        null => null,
        TypeDefinition definition => definition,
        TypeSpecification { Signature: GenericInstanceTypeSignature { GenericType: { } instantiated } } => Resolve(instantiated),
        _ when _runtimeContext is { } context => Resolutions.GetOrAdd(type, candidate => candidate.Resolve(context, out var resolved) == ResolutionStatus.Success ? resolved : null),
        _ => null,
    };
}
