/*
 * Represents a generic definition closed over argument types. Name, namespace, attributes and kind
 * flags are read live from the definition. The base type and interfaces are instantiated over the
 * arguments on first read and then cached, so later changes to the definition's base or interfaces
 * are not seen. The instance size comes from the computed layout of this instantiation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// A generic type definition instantiated over type arguments, e.g. List`1&lt;System.Int32&gt;. Its base type and
/// interfaces are the definition's, instantiated; its members stay on <see cref="GenericType"/> (made concrete on
/// demand through <see cref="FieldAnalysisContext.MakeConcreteGenericField"/> and
/// <see cref="MethodAnalysisContext.MakeConcreteGenericMethod"/>).
/// </summary>
public partial class GenericInstanceTypeAnalysisContext : ReferencedTypeAnalysisContext
{
    public TypeAnalysisContext GenericType { get; }

    public List<TypeAnalysisContext> GenericArguments { get; }

    private TypeAnalysisContext? _baseType;
    /// <summary>
    /// A separate flag is needed because null is a valid cached base. _baseType alone could not
    /// tell "not yet resolved" from "has none".
    /// </summary>
    private bool _baseTypeResolved;
    private List<TypeAnalysisContext>? _interfaces;

    public GenericInstanceTypeAnalysisContext(TypeAnalysisContext genericType, IEnumerable<TypeAnalysisContext> genericArguments)
        : base(genericType.DeclaringAssembly)
    {
        GenericType = genericType;
        // The arguments are copied into a new list, so the caller's sequence is enumerated once
        // here.
        GenericArguments = genericArguments.ToList();
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST;

    /// <summary>
    /// For a definition named List`1 over Int32, this gives "List`1&lt;Int32&gt;". FullName uses
    /// the arguments' full names instead.
    /// </summary>
    public override string DefaultName => GenericType.Name + "<" + string.Join(", ", GenericArguments.Select(a => a.Name)) + ">";

    public override string DefaultNamespace => GenericType.Namespace;

    public override string FullName => GenericType.FullName + "<" + string.Join(", ", GenericArguments.Select(a => a.FullName)) + ">";

    public override TypeAttributes DefaultAttributes => GenericType.Attributes;

    public override TypeAnalysisContext? DefaultBaseType
    {
        get
        {
            if (!_baseTypeResolved)
            {
                // Only type arguments are supplied; the method argument list is empty.
                _baseType = GenericType.BaseType is { } baseType
                    ? GenericInstantiation.Instantiate(baseType, GenericArguments, [])
                    : null;
                _baseTypeResolved = true;
            }

            return _baseType;
        }
    }

    /// <summary>
    /// The cached list itself is returned, so a caller that mutates it changes what later reads
    /// see.
    /// </summary>
    public override List<TypeAnalysisContext> InterfaceContexts
        => _interfaces ??= GenericType.InterfaceContexts.Select(i => GenericInstantiation.Instantiate(i, GenericArguments, [])).ToList();

    public override bool IsValueType => GenericType.IsValueType;

    public override bool IsEnumType => GenericType.IsEnumType;

    public override bool IsDelegate => GenericType.IsDelegate;

    /// <summary>From the layout computed for this instantiation.</summary>
    public override int? InstanceSize => (int?)GenericFieldLayout.GetInstanceSize(this);

    /// <summary>
    /// True when any argument still contains an unbound generic parameter.
    /// </summary>
    public override bool HasAnyGenericParameters() => GenericArguments.Any(GenericInstantiation.HasAnyGenericParameters);
}
