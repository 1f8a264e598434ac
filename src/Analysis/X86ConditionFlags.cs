using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// The flags of an add or compare of two known values, and the x86 condition codes over flags that may be unknown
/// (null), for the native-code proofs that decide branches.
/// </summary>
internal static class X86ConditionFlags
{
    /// <summary>The flags of <c>a + b</c> (<paramref name="add"/>) or <c>a - b</c>, in the width <paramref name="mask"/> keeps, <paramref name="top"/> its sign bit.</summary>
    internal static (bool Zero, bool Sign, bool Carry, bool Overflow) AddOrCompare(bool add, ulong a, ulong b, long mask, long top)
    {
        var result = (add ? a + b : a - b) & (ulong)mask;
        var sign = ((long)result & top) != 0;
        var sa = ((long)a & top) != 0;
        var sb = ((long)b & top) != 0;
        return (result == 0, sign, add ? result < a : a < b, add ? sa == sb && sign != sa : sa != sb && sign != sa);
    }

    /// <summary>Whether <paramref name="code"/> holds, or null when the flags it reads are unknown.</summary>
    internal static bool? Evaluate(ConditionCode code, bool? zero, bool? sign, bool? carry, bool? overflow)
    {
        bool? less = sign == null || overflow == null ? null : sign != overflow;
        return code switch
        {
            ConditionCode.e => zero,
            ConditionCode.ne => !zero,
            ConditionCode.b => carry,
            ConditionCode.ae => !carry,
            ConditionCode.be => Or(carry, zero),
            ConditionCode.a => !Or(carry, zero),
            ConditionCode.s => sign,
            ConditionCode.ns => !sign,
            ConditionCode.l => less,
            ConditionCode.ge => !less,
            ConditionCode.le => Or(zero, less),
            ConditionCode.g => !Or(zero, less),
            ConditionCode.o => overflow,
            ConditionCode.no => !overflow,
            _ => null,
        };
    }

    private static bool? Or(bool? a, bool? b) => a == true || b == true ? true : a == false && b == false ? false : null;
}
