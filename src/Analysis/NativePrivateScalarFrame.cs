using Iced.Intel;
using System.Collections.Generic;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proved containment of a 1, 2, 4 or 8 byte range in a routine's private
/// scalar frame.
/// </summary>
internal static partial class NativePrivateScalarFrame
{
    internal static bool Contains(
        IReadOnlyDictionary<ulong, Instruction> native,
        ulong address,
        int width,
        int unusedIncomingHomeStart = 0x28)
        => width is 1 or 2 or 4 or 8
            && ContainsRange(native, address, width, unusedIncomingHomeStart);
}
