namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// The numeric stack kinds of a value loaded from or stored to memory, in the order of the sized integer kinds
/// (so <c>i1..ui8</c> is a range), then the floating-point and native integer kinds.
/// </summary>
public enum TypeEnumValue
{
    i1,
    ui1,
    i2,
    ui2,
    i4,
    ui4,
    i8,
    ui8,
    r4,
    r8,
    native_int,
    native_unsigned_int,
}
