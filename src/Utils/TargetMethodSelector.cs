/*
 * Turns selector strings into sets of analysed methods from an application analysis context.
 * ResolveTypes takes type selectors of the form [Assembly!]Type and collects the methods of every
 * matched type and all its nested types. Resolve takes method selectors, splits them with Parse,
 * filters by type, method name and optional parameter list, and demands exactly one match per
 * selector. Without an assembly prefix both search AssembliesToProcess; with one they search
 * Assemblies by exact name. Failures raise ArgumentException whose text lists candidates rendered
 * by Format, in the same shape the selectors accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils;

public static class TargetMethodSelector
{
    /// <summary>
    /// A type selector is compared ordinally against both FullName and Name, so a bare "Foo" picks
    /// up every type named Foo in any namespace, and all of them contribute methods. A method
    /// reached through several selectors is kept once by the HashSet.
    /// </summary>
    public static HashSet<MethodAnalysisContext> ResolveTypes(
        ApplicationAnalysisContext context,
        IReadOnlyCollection<string> selectors)
    {
        var results = new HashSet<MethodAnalysisContext>();

        foreach (var rawSelector in selectors)
        {
            var selector = rawSelector.Trim();
            if (selector.Length == 0)
                throw new ArgumentException("Target type selector cannot be empty.");

            string? assemblyName = null;
            // Only the first '!' splits, so "Asm!Ns.Foo" searches assembly "Asm" for type
            // "Ns.Foo".
            var bangIndex = selector.IndexOf('!');
            if (bangIndex >= 0)
            {
                assemblyName = selector[..bangIndex];
                selector = selector[(bangIndex + 1)..];
            }

            var assemblies = assemblyName == null
                ? context.AssembliesToProcess
                : context.Assemblies.Where(assembly =>
                    string.Equals(assembly.Name, assemblyName, StringComparison.Ordinal));

            var types = assemblies.SelectMany(assembly => assembly.Types)
                .Where(type =>
                    string.Equals(type.FullName, selector, StringComparison.Ordinal) ||
                    string.Equals(type.Name, selector, StringComparison.Ordinal))
                .ToList();

            if (types.Count == 0)
                throw new ArgumentException($"Target type selector '{rawSelector}' matched no types.");

            // WithNestedTypes yields each matched type before its nested types, so methods of
            // nested classes are included without naming them.
            foreach (var method in types.SelectMany(WithNestedTypes).SelectMany(type => type.Methods))
                results.Add(method);
        }

        return results;
    }

    /// <summary>
    /// Walks the nesting tree depth-first by recursion, yielding the given type first and then each
    /// nested type with its own descendants.
    /// </summary>
    private static IEnumerable<TypeAnalysisContext> WithNestedTypes(TypeAnalysisContext type)
    {
        yield return type;

        foreach (var nested in type.NestedTypes)
        {
            foreach (var nestedType in WithNestedTypes(nested))
                yield return nestedType;
        }
    }

    /// <summary>
    /// Resolves selectors to exactly one analysed method each.
    /// </summary>
    public static HashSet<MethodAnalysisContext> Resolve(
        ApplicationAnalysisContext context,
        IReadOnlyCollection<string> selectors)
    {
        var results = new HashSet<MethodAnalysisContext>();

        foreach (var rawSelector in selectors)
        {
            // A selector with no "::" is taken as a bare method name; instead of resolving it, the
            // error message lists where that name exists so the user can copy a full selector.
            if (rawSelector.IndexOf("::", StringComparison.Ordinal) < 0)
                throw new ArgumentException(FormatMethodNameMatches(context, rawSelector));

            var selector = Parse(rawSelector);
            var assemblies = selector.AssemblyName == null
                ? context.AssembliesToProcess
                : context.Assemblies.Where(assembly =>
                    string.Equals(assembly.Name, selector.AssemblyName, StringComparison.Ordinal)).ToList();

            var methodsWithCorrectName = assemblies
                .SelectMany(assembly => assembly.Types)
                .Where(type =>
                    string.Equals(type.FullName, selector.TypeName, StringComparison.Ordinal) ||
                    string.Equals(type.Name, selector.TypeName, StringComparison.Ordinal))
                .SelectMany(type => type.Methods)
                .Where(method => string.Equals(method.Name, selector.MethodName, StringComparison.Ordinal))
                .ToList();

            // Without a parameter list every overload counts, so an overloaded name fails with a
            // count above one. Spaces are stripped from both sides, so
            // "System.Int32,System.String" equals "System.Int32, System.String".
            var matches = selector.ParameterSignature == null
                ? methodsWithCorrectName
                : methodsWithCorrectName
                    .Where(method =>
                        NormalizeSignature(GetParameterSignature(method)) ==
                        NormalizeSignature(selector.ParameterSignature))
                    .ToList();

            if (matches.Count != 1)
            {
                // Lists up to 12 methods matching type and name, not the signature-filtered set,
                // so the user sees the overloads available to choose from.
                var candidates = methodsWithCorrectName.Count == 0
                    ? "(no methods with that type and name)"
                    : string.Join(Environment.NewLine,
                        methodsWithCorrectName.Take(12).Select(method => "  " + Format(method)));

                throw new ArgumentException(
                    $"Target selector '{rawSelector}' matched {matches.Count} methods.{Environment.NewLine}" +
                    candidates);
            }

            results.Add(matches[0]);
        }

        return results;
    }

    /// <summary>
    /// Returns the message text rather than throwing; it searches all Assemblies, not just
    /// AssembliesToProcess, and shows at most 25 hits.
    /// </summary>
    private static string FormatMethodNameMatches(ApplicationAnalysisContext context, string methodName)
    {
        if (string.IsNullOrWhiteSpace(methodName))
            return "Target method selector cannot be empty.";

        methodName = methodName.Trim();
        var matches = context.Assemblies
            .SelectMany(assembly => assembly.Types)
            .SelectMany(type => type.Methods)
            .Where(method => string.Equals(method.Name, methodName, StringComparison.Ordinal))
            .Take(25)
            .Select(method => "  " + Format(method))
            .ToList();

        if (matches.Count == 0)
        {
            return $"Invalid target method selector '{methodName}'. " +
                   "Expected [Assembly!]Type::Method[(Parameter.Type, ...)]. " +
                   "No methods with that exact name were found.";
        }

        return $"Invalid target method selector '{methodName}'. " +
               "Expected [Assembly!]Type::Method[(Parameter.Type, ...)]. " +
               $"Matching method selectors:{Environment.NewLine}{string.Join(Environment.NewLine, matches)}";
    }

    internal sealed record ParsedTargetMethodSelector(
        string? AssemblyName,
        string TypeName,
        string MethodName,
        string? ParameterSignature);

    /// <summary>
    /// Example: "Asm!Ns.Foo::Bar(System.Int32)" gives assembly "Asm", type "Ns.Foo", method "Bar"
    /// and signature "System.Int32".
    /// </summary>
    internal static ParsedTargetMethodSelector Parse(string selector)
    {
        if (string.IsNullOrWhiteSpace(selector))
            throw new ArgumentException("Target method selector cannot be empty.");

        selector = selector.Trim();
        // The last "::" marks the method, so the type part may itself contain "::". An index of
        // zero rejects a missing type; Length - 2 rejects a trailing "::" with no method.
        var methodSeparatorIndex = selector.LastIndexOf("::", StringComparison.Ordinal);
        if (methodSeparatorIndex <= 0 || methodSeparatorIndex == selector.Length - 2)
        {
            throw new ArgumentException(
                $"Invalid target method selector '{selector}'. Expected [Assembly!]Type::Method[(Parameter.Type, ...)].");
        }

        var typeSelector = selector[..methodSeparatorIndex];
        var methodSelector = selector[(methodSeparatorIndex + 2)..];
        string? assemblyName = null;

        var bangIndex = typeSelector.IndexOf('!');
        if (bangIndex >= 0)
        {
            assemblyName = typeSelector[..bangIndex];
            typeSelector = typeSelector[(bangIndex + 1)..];
        }

        string? parameterSignature = null;
        var signatureStart = methodSelector.IndexOf('(');
        if (signatureStart >= 0)
        {
            if (!methodSelector.EndsWith(")", StringComparison.Ordinal))
                throw new ArgumentException($"Invalid parameter signature in target selector '{selector}'.");

            // The range drops the surrounding parentheses; "Bar()" yields an empty signature,
            // which matches only parameterless methods because GetParameterSignature joins zero
            // parameters to an empty string.
            parameterSignature = methodSelector[(signatureStart + 1)..^1];
            methodSelector = methodSelector[..signatureStart];
        }

        // The "is" check rejects an empty assembly prefix such as "!Ns.Foo::Bar", while a null
        // assemblyName means no prefix was given.
        if (typeSelector.Length == 0 || methodSelector.Length == 0 || assemblyName is "")
            throw new ArgumentException($"Invalid target method selector '{selector}'.");

        return new ParsedTargetMethodSelector(assemblyName, typeSelector, methodSelector, parameterSignature);
    }

    /// <summary>
    /// The output has the same shape Parse accepts, so a line from an error listing can be pasted
    /// back as a selector.
    /// </summary>
    public static string Format(MethodAnalysisContext method) =>
        $"{method.DeclaringType.DeclaringAssembly.Name}!{method.DeclaringType.FullName}::{method.Name}({GetParameterSignature(method)})";

    private static string GetParameterSignature(MethodAnalysisContext method) =>
        string.Join(", ", method.Parameters.Select(parameter => parameter.ParameterType.FullName));

    /// <summary>
    /// Removes only space characters; tabs or other whitespace in a signature still take part in
    /// the comparison.
    /// </summary>
    private static string NormalizeSignature(string signature) =>
        signature.Replace(" ", string.Empty);
}
