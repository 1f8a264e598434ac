/*
 * Restores AsyncStateMachineAttribute and IteratorStateMachineAttribute on the methods that start
 * compiler-generated state machines. AddTo walks every nested type of the manifest module and
 * classifies it by the interfaces it implements. It recovers the starting method's name from the
 * type name, then resolves that name to a single method of the declaring type by narrowing the
 * candidates step by step. The attribute constructors are looked up lazily, once per call, and
 * each attribute is added with the state machine type as its only argument. Any step that cannot
 * settle on one answer skips the type instead of guessing.
 */
using System;
using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Puts the async/iterator state machine attributes back on kickoff methods.
/// A nested type implementing `IAsyncStateMachine` or `IEnumerator` and named like a state
/// machine is traced back to the method of its declaring type that starts it.
/// </summary>
internal static class StateMachineAttributeRecovery
{
    private const string AsyncStateMachineInterface = "System.Runtime.CompilerServices.IAsyncStateMachine";
    private const string EnumeratorInterface = "System.Collections.IEnumerator";
    private const string AsyncAttribute = "System.Runtime.CompilerServices.AsyncStateMachineAttribute";
    private const string IteratorAttribute = "System.Runtime.CompilerServices.IteratorStateMachineAttribute";

    /// <summary>
    /// Adds the matching attribute, with the state machine type as its argument, to every kickoff
    /// found in the assembly's manifest module that does not already carry it.
    /// </summary>
    public static void AddTo(AssemblyDefinition assembly)
    {
        var module = assembly.ManifestModule;
        if (module is null)
            return;

        MethodDefinition? async = null;
        MethodDefinition? iterator = null;
        var probed = false;

        foreach (var type in module.GetAllTypes())
        {
            var declaring = type.DeclaringType;
            if (declaring is null)
                continue; //Not a nested type, so not a compiler-generated state machine.

            var kind = Classify(type);
            if (kind == Kind.None)
                continue;

            var kickoffName = GetKickoffName(type.Name?.ToString());
            if (kickoffName is null)
                continue;

            //Looked up among the declaring type's methods by name, then narrowed.
            var kickoff = FindKickoff(type, declaring, kickoffName, kind);
            if (kickoff is null)
                continue;

            // The flag, not the constructors' nullness, guards the lookup, so a missing attribute
            // type is searched for only once per call.
            if (!probed)
            {
                probed = true;
                //Looked up only once a kickoff is actually found.
                async = FindAttributeConstructor(AsyncAttribute);
                iterator = FindAttributeConstructor(IteratorAttribute);
            }

            var attribute = kind == Kind.Async ? async : iterator;
            // Presence is judged by the attribute type's simple name, so a kickoff that already
            // carries the attribute keeps a single copy.
            if (attribute is null || HasAttribute(kickoff, attribute.DeclaringType!.Name?.ToString()))
                continue;

            // Importing gives a constructor reference usable from this module.
            var importer = module.GetImporter();
            var argument = new CustomAttributeArgument(TypeDefinitionsAsmResolver.Type.ToTypeSignature(), type.ToTypeSignature());
            kickoff.CustomAttributes.Add(new CustomAttribute(
                importer.ImportMethod(attribute),
                new CustomAttributeSignature(argument)));
        }
    }
    
    internal enum Kind
    {
        None,
        Async,
        Iterator,
    }

    /// <summary>
    /// Async when the type implements `IAsyncStateMachine`, otherwise an iterator when it
    /// implements `IEnumerator`.
    /// </summary>
    internal static Kind Classify(TypeDefinition type)
    {
        // Async wins over iterator regardless of interface order, because IEnumerator only sets a
        // tentative result while the loop keeps looking for IAsyncStateMachine. Matching is by
        // exact full name, so a type implementing only a constructed IEnumerator`1 is None.
        var kind = Kind.None;
        foreach (var implementation in type.Interfaces)
        {
            var name = implementation.Interface?.FullName;
            if (name == AsyncStateMachineInterface)
                return Kind.Async;
            if (name == EnumeratorInterface)
                kind = Kind.Iterator;
        }

        return kind;
    }

    /// <summary>
    /// Returns the original method name for a compiler-generated state machine type, or null for a
    /// name that is not of the `&lt;Name&gt;d__N` form.
    /// </summary>
    internal static string? GetKickoffName(string? typeName)
    {
        //Needs at least `<`, one name character and `>`.
        if (typeName == null || typeName.Length < 3 || typeName[0] != '<')
            return null;

        // LastIndexOf lets the name itself contain angle brackets. Traces: <Run>d__5 gives Run;
        // <Run>d gives Run; <Run>d__5`1 drops `1 and gives Run; <Run>b__0 fails the d check; <>c
        // has end 1 and is rejected.
        var end = typeName.LastIndexOf('>');
        if (end < 2)
            return null; //No closing `>`, or an empty kickoff name.

        var suffix = typeName.AsSpan(end + 1);

        //Drop a generic arity suffix.
        var nested = suffix.IndexOf('`');
        if (nested >= 0)
            suffix = suffix[..nested];

        //`d`, optionally followed by `__`.
        if (suffix.Length == 0 || suffix[0] != 'd')
            return null;

        // After d, only the end of the suffix or a double underscore is accepted, so <Run>dx is
        // rejected.
        return suffix.Length == 1 || suffix[1..].StartsWith("__", StringComparison.Ordinal) ? typeName[1..end] : null;
    }

    /// <summary>
    /// Finds the kickoff among the declaring type's methods by name. Several candidates are
    /// narrowed by generic arity, captured parameters and return shape; null unless exactly one
    /// remains.
    /// </summary>
    internal static MethodDefinition? FindKickoff(TypeDefinition stateMachine, TypeDefinition declaringType, string kickoffName, Kind kind)
    {
        var candidates = new List<MethodDefinition>();
        foreach (var method in declaringType.Methods)
        {
            var name = method.Name?.ToString();
            //The kickoff name may have dashes where the method name has dots.
            if (name != null && (name == kickoffName || name.Replace('.', '-') == kickoffName))
                candidates.Add(method);
        }

        // A lone name match is returned without any of the checks below.
        if (candidates.Count == 1)
            return candidates[0];
        if (candidates.Count == 0)
            return null; //No method of that name.

        //Either rule discarding every candidate means no kickoff can be told apart.
        var arity = stateMachine.GenericParameters.Count;
        // The state machine repeats the type parameters of both the declaring type and the method.
        // So for Foo<T>.Bar<U> it has two, and a non-generic Bar overload is dropped.
        if (!Narrow(candidates, m => declaringType.GenericParameters.Count + m.GenericParameters.Count == arity) || 
            !Narrow(candidates,m => HoistsEveryCapturedParameter(stateMachine, m)))
            return null;

        //Narrowing by return shape only ever discards other candidates.
        if (kind == Kind.Async)
        {
            // Only async machines have a builder field to read. When its type is not one of the
            // known builders, no return-shape rule is applied.
            var required = RequiredReturnTypePrefix(stateMachine);
            if (required != null)
                Narrow(candidates,m => m.Signature!.ReturnType.FullName.StartsWith(required, StringComparison.Ordinal));
        }
        else
        {
            //Iterators return an enumerator or an enumerable.
            Narrow(candidates,m => IsEnumeratorLike(m.Signature!.ReturnType.FullName));
        }
        
        // Candidates that survived every rule but still number two or more cannot be told apart,
        // so no kickoff is chosen.
        if (candidates.Count != 1)
            return null;
        
        return candidates[0];
    }
    
    /// <summary>
    /// Drops every candidate failing <paramref name="keep"/>, but only if that still leaves at
    /// least one. Returns false, leaving the list unchanged, when every candidate would be dropped.
    /// </summary>
    private static bool Narrow(List<MethodDefinition> candidates, Predicate<MethodDefinition> keep)
    {
        // Failures are gathered first so the list is not changed while being searched, and so the
        // all-dropped case is detected before any removal.
        var discard = candidates.FindAll(x => !keep(x));
        if (discard.Count == candidates.Count)
            return false;

        foreach (var method in discard)
        {
            candidates.Remove(method);
        }

        return true;
    }

    /// <summary>
    /// Every state machine field whose name does not start with `&lt;` must match a parameter of
    /// the candidate with the same name, and of the same type unless either type holds a generic
    /// placeholder (`!`).
    /// </summary>
    private static bool HoistsEveryCapturedParameter(TypeDefinition stateMachine, MethodDefinition candidate)
    {
        foreach (var field in stateMachine.Fields)
        {
            var name = field.Name?.ToString();
            if (name is null || name.StartsWith('<'))
                continue; //compiler slots such as the state and builder, not captures
            
            var captured = field.Signature?.FieldType.FullName;

            // A field counts as hoisted only if some parameter has exactly its name. A field with
            // no such parameter fails the candidate, while a machine with no such fields accepts
            // every candidate.
            var hoisted = false;
            foreach (var parameter in candidate.Parameters)
            {
                if(parameter.Name?.ToString() == name)
                {
                    // The FullName of a generic parameter signature contains !, as in !0 or !!0,
                    // so an open type on either side is not compared and is accepted.
                    var declared = parameter.ParameterType.FullName;
                    //Generic placeholders on either side are accepted.
                    hoisted = declared == captured || declared.Contains('!') || (captured?.Contains('!') ?? false);
                    break;
                }
            }

            if (!hoisted)
                return false;
        }

        return true;
    }

    /// <summary>
    /// The return type prefix implied by the type of the state machine's `t__builder` field, or
    /// null when it is unknown.
    /// </summary>
    private static string? RequiredReturnTypePrefix(TypeDefinition stateMachine)
    {
        foreach (var field in stateMachine.Fields)
        {
            var name = field.Name?.ToString();
            // Only the first field ending in t__builder is read, and its mapping, even when null,
            // is the answer.
            if (name == null || !name.EndsWith("t__builder", StringComparison.Ordinal))
                continue;

            var builder = field.Signature?.FieldType;
            // Generic builders are matched by their open type. So AsyncTaskMethodBuilder`1 over
            // Int32 requires a return type starting with System.Threading.Tasks.Task`1, which
            // Task`1<System.Int32> does.
            return builder is GenericInstanceTypeSignature generic
                ? generic.GenericType.FullName switch
                {
                    "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => "System.Threading.Tasks.Task`1",
                    "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1" => "System.Threading.Tasks.ValueTask`1",
                    _ => null,
                }
                : builder?.FullName switch
                {
                    "System.Runtime.CompilerServices.AsyncVoidMethodBuilder" => "System.Void",
                    "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" => "System.Threading.Tasks.Task",
                    "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder" => "System.Threading.Tasks.ValueTask",
                    _ => null,
                };
        }

        return null;
    }

    private static bool IsEnumeratorLike(string returnType)
    {
        // Prefix matching also accepts constructed forms such as
        // System.Collections.Generic.IEnumerable`1<System.Int32>.
        return returnType.StartsWith(EnumeratorInterface, StringComparison.Ordinal)
               || returnType.StartsWith("System.Collections.IEnumerable", StringComparison.Ordinal)
               || returnType.StartsWith("System.Collections.Generic.IEnumerator`1", StringComparison.Ordinal)
               || returnType.StartsWith("System.Collections.Generic.IEnumerable`1", StringComparison.Ordinal);
    }

    private static bool HasAttribute(MethodDefinition method, string? attributeName)
    {
        foreach (var attribute in method.CustomAttributes)
        {
            // Only the simple type name is compared, so an attribute of the same name in any
            // namespace counts as present.
            if (attribute.Constructor?.DeclaringType?.Name?.ToString() == attributeName)
                return true;
        }

        return false;
    }

    private static MethodDefinition? FindAttributeConstructor(string fullName)
    {
        var type = AsmResolverUtils.TryLookupTypeDefKnownNotGeneric(fullName);
        if (type is null)
            return null;

        foreach (var method in type.Methods)
        {
            // Both state machine attributes take the machine's Type as their single constructor
            // argument, so the first one-parameter constructor is taken.
            if (method.Name == ".ctor" && method.Parameters.Count == 1)
                return method;
        }

        return null;
    }
}
