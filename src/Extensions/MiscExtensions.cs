namespace Cpp2IL.Core.Extensions;

public static class MiscExtensions
{
    /// <summary>True if <paramref name="value"/> is a boxed integral or floating-point constant (not bool or char).</summary>
    public static bool IsNumeric(this object? value)
        => value is sbyte or byte or short or ushort or int or uint or long or ulong or nint or nuint or float or double;
}
