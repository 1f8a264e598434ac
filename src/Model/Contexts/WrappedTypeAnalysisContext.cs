namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A type made by wrapping one element type: arrays, by-refs, pointers, pinned, modified and boxed types.</summary>
public abstract partial class WrappedTypeAnalysisContext : ReferencedTypeAnalysisContext
{
    public TypeAnalysisContext ElementType { get; }

    protected WrappedTypeAnalysisContext(TypeAnalysisContext elementType) : base(elementType.DeclaringAssembly)
    {
        ElementType = elementType;
    }

    public override string DefaultNamespace => ElementType.Namespace;

    public override string FullName => ElementType.FullName + Suffix;

    public override string DefaultName => ElementType.Name + Suffix;

    protected abstract string Suffix { get; }

    public override bool HasAnyGenericParameters() => Utils.GenericInstantiation.HasAnyGenericParameters(ElementType);
}
