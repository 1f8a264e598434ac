/*
 * Adds CompilerGeneratedAttribute to state machine classes, finding each through the iterator or
 * async state machine attribute on a method of its enclosing type. Run resolves the attribute's
 * parameterless constructor once and walks every method of every module. It imports the
 * constructor into a module only when that module has a machine to mark. It records in
 * MachinesMarked how many classes gained the attribute.
 */
using System;
using System.Collections.Generic;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Marks the nested state machine classes of async/iterator methods as compiler-generated.
/// Each class is found through the state machine attribute on the method that starts it.
/// </summary>
public static class StateMachineDeclaration
{
    private const string AttributeName = "System.Runtime.CompilerServices.CompilerGeneratedAttribute";

    private static readonly string[] StateMachineAttributes =
    {
        "System.Runtime.CompilerServices.IteratorStateMachineAttribute",
        "System.Runtime.CompilerServices.AsyncStateMachineAttribute",
    };
    
    public static int MachinesMarked { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        // Without the constructor nothing can be marked, and MachinesMarked keeps its earlier
        // value.
        var constructor = FindAttributeConstructor();
        if (constructor is null)
            return;

        var marked = 0;
        foreach (var module in modules)
        {
            var importer = module.GetImporter();
            ICustomAttributeType? imported = null;

            foreach (var type in module.GetAllTypes())
            foreach (var method in type.Methods)
            {
                var machine = FindStateMachine(type, method);
                if (machine is null)
                    continue;

                // Imported at most once per module and reused for every machine in it.
                imported ??= importer.ImportMethod(constructor);
                // A class that is already marked, for example one reached from a second method, is
                // not counted again.
                if (Mark(machine, imported))
                    marked++;
            }
        }

        MachinesMarked = marked;
        Logger.VerboseNewline($"State machines: {marked} marked compiler-generated", "DllOutput");
    }

    /// <summary>
    /// The nested type of <paramref name="declaring"/> named by the method's iterator or async
    /// state machine attribute, or null.
    /// </summary>
    public static TypeDefinition? FindStateMachine(TypeDefinition declaring, MethodDefinition method)
    {
        foreach (var attribute in method.CustomAttributes)
        {
            var name = attribute.Constructor?.DeclaringType?.FullName;
            // Comparing by full name ignores attributes of the same simple name from other
            // namespaces.
            if (name is null || Array.IndexOf(StateMachineAttributes, name) < 0)
                continue;

            var args = attribute.Signature?.FixedArguments;
            // Only the single-argument form carries the machine type; other shapes are skipped.
            if (args is not { Count: 1 })
                continue;

            var machine = NameOf(args[0].Element);
            if (machine is null)
                continue;
            
            // Only the direct nested types of the declaring type are searched, and only by simple
            // name.
            foreach (var nested in declaring.NestedTypes)
                if (nested.Name == machine)
                    return nested;
        }

        return null;
    }

    /// <summary>The attribute's value is a <c>Type</c>, which AsmResolver holds as a signature.</summary>
    private static string? NameOf(object? element) => element switch
    {
        TypeSignature signature => signature.Name,
        ITypeDescriptor descriptor => descriptor.Name,
        _ => null,
    };

    private static bool Mark(IHasCustomAttribute member, ICustomAttributeType constructor)
    {
        // An existing CompilerGeneratedAttribute makes this a no-op that returns false, which
        // keeps the attribute single and the count limited to newly marked classes.
        foreach (var existing in member.CustomAttributes)
            if (existing.Constructor?.DeclaringType?.FullName == AttributeName)
                return false;

        // An empty signature fits the parameterless constructor that FindAttributeConstructor
        // selects.
        member.CustomAttributes.Add(new CustomAttribute(constructor, new CustomAttributeSignature()));
        return true;
    }

    private static MethodDefinition? FindAttributeConstructor()
    {
        var type = AsmResolverUtils.TryLookupTypeDefKnownNotGeneric(AttributeName);
        if (type is null)
            return null;

        foreach (var method in type.Methods)
            if (method.Name == ".ctor" && method.Parameters.Count == 0)
                return method;

        return null;
    }
}
