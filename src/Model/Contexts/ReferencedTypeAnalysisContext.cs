namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// A type that is not a definition of the metadata but is made from other types where it is used: generic instances,
/// arrays, by-refs, pointers, generic parameters, function pointers and runtime class pointers.
/// </summary>
public abstract partial class ReferencedTypeAnalysisContext : TypeAnalysisContext
{
    protected ReferencedTypeAnalysisContext(AssemblyAnalysisContext declaringAssembly) : base(declaringAssembly)
    {
    }

    public override string DefaultNamespace => string.Empty;

    public override string Namespace => DefaultNamespace;

    public override string FullName => Namespace.Length == 0 ? Name : Namespace + "." + Name;

    public override string DefaultFullName => FullName;
}
