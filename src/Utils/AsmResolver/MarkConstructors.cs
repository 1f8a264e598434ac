using AsmResolver.DotNet;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// The marker attribute's two constructors, split by what the decorated declaration is.
/// Both carry the same payload as their first argument; the closure-type one also takes
/// the name of the method the mark belongs to.
/// </summary>
public readonly struct MarkConstructors
{
    public MarkConstructors(ICustomAttributeType onMember, ICustomAttributeType onClosureType)
    {
        OnMember = onMember;
        OnClosureType = onClosureType;
    }

    public ICustomAttributeType OnMember { get; }
    public ICustomAttributeType OnClosureType { get; }
}
