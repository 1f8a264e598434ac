/*
 * Holds, for each native address, the RSP value and optional RBP value known before it, both
 * relative to the method entry, and answers offset questions against that map. TryOffset turns a
 * base register plus displacement at an address into an entry-relative offset. OutsideOutgoingArea
 * checks whether such an offset lies clear of a call's outgoing argument area.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Establishes, rather than assumes, the coordinate system of a native operand: the RSP/RBP frame
/// state known before each native instruction, relative to the method's entry.
/// </summary>
internal sealed partial class NativeFrameCoordinates
{
    internal IReadOnlyDictionary<ulong, State> Before { get; }

    private NativeFrameCoordinates(Dictionary<ulong, State> before)
    {
        Before = new ReadOnlyDictionary<ulong, State>(before);
    }

    internal bool TryOffset(ulong address, Register basis, long displacement, out long offset)
    {
        offset = 0;
        if (!Before.TryGetValue(address, out var state))
            return false;
        long? frame = basis switch
        {
            Register.RSP => state.Rsp,
            Register.RBP => state.Rbp,
            _ => null
        };
        // An unknown RBP, or any base register other than RSP and RBP, gives no offset.
        if (frame == null)
            return false;
        try
        {
            offset = checked(frame.Value + displacement);
            return true;
        }
        catch (System.OverflowException)
        {
            return false;
        }
    }

    internal bool OutsideOutgoingArea(ulong call, long offset, int width, int nativeArguments, bool tail = false, bool includeIncomingHomes = false)
    {
        if (width <= 0 || nativeArguments < 0 || !Before.TryGetValue(call, out var state))
            return false;
        try
        {
            // The area spans the larger of 32 home bytes or 8 bytes per argument; for example, Rsp
            // -40 with 6 arguments gives homes -40+48 = 8, plus 8 more when tail is set.
            var homes = checked(state.Rsp + (tail ? 8L : 0L) + System.Math.Max(32L, 8L * nativeArguments));
            var end = checked(offset + width);
            // Accepted ranges start at or above homes and end at or below zero, or, with
            // includeIncomingHomes, fall within bytes 8 to 40 above the entry RSP.
            return offset >= homes && (end <= 0 || (includeIncomingHomes && offset >= 8L && end <= 8L + 32L));
        }
        catch (System.OverflowException)
        {
            return false;
        }
    }

    internal sealed record State(long Rsp, long? Rbp);
}
