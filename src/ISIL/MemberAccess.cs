/*
 * An access to a member through what it is reached by: MemberReference is the local (or other
 * operand) the member belongs to. The addressed-local census (LocalVariables.References) reads the
 * address of such an access as taking the address of that local.
 */
namespace Cpp2IL.Core.ISIL;

public sealed class MemberAccess(object? memberReference)
{
    public object? MemberReference = memberReference;
}
