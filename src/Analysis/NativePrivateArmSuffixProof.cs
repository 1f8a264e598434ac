/*
 * Helpers for tracking symbolic register values: a filter for instructions free of prefixes,
 * masking, broadcast and rounding options, and a lookup naming a register's value.
 */
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativePrivateArmSuffixProof
{
    private static bool Plain(Instruction row)
        => !row.IsInvalid && !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix
            && row.SegmentPrefix == Register.None && !row.IsBroadcast && row.OpMask == Register.None
            && !row.ZeroingMasking && row.RoundingControl == RoundingControl.None
            && !row.SuppressAllExceptions;

    /// <summary>
    /// Looks up by full register, so EAX and RAX share one entry; an untracked register reads as
    /// "input:" plus its name, e.g. "input:RAX".
    /// </summary>
    internal static string Value(
        Dictionary<Register, string> state,
        Register register)
    {
        Register full = register.GetFullRegister();
        return state.TryGetValue(full, out string? value) ? value : "input:" + full.ToString();
    }
}
