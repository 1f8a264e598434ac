/*
 * The address of a value rather than the value itself: `&x` for a register, local, field reference
 * or array element. It is a class so that rewriting Value in place (for example a register becoming
 * its local) is seen by every row that holds the operand.
 */
namespace Cpp2IL.Core.ISIL;

public class AddressOfOperand(object value)
{
    public object Value = value;

    public override string ToString() => "&" + Value;
}
