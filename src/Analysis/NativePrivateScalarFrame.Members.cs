using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativePrivateScalarFrame
{
    /// <summary>
    /// Whether the frame slot the native row at <paramref name="address"/> accesses is private to the
    /// method: the access is <paramref name="width"/> bytes at a known frame offset, lying in the local
    /// frame below the return address or in the incoming home area from
    /// <paramref name="unusedIncomingHomeStart"/> on, and no row takes the address of any of its bytes.
    /// </summary>
    internal static bool ContainsRange(IReadOnlyDictionary<ulong, Instruction> native, ulong address, int width, int unusedIncomingHomeStart)
    {
        var body = native.Values.OrderBy(row => row.IP).ToList();
        if (!native.TryGetValue(address, out var row) || body.Count == 0
            || !NativeFrameCoordinates.TryBuild(body, [], _ => true, out var coordinates, out _) || coordinates == null)
            return false;

        var memory = Enumerable.Range(0, row.OpCount).Any(i => row.GetOpKind(i) == OpKind.Memory);
        if (!memory || row.MemoryIndex != Register.None || row.MemorySize.GetSize() != width
            || !coordinates.TryOffset(row.IP, row.MemoryBase, (long)row.MemoryDisplacement64, out var offset))
            return false;

        var end = offset + width;
        if (!(end <= 0 || offset >= unusedIncomingHomeStart && end <= 8 + 32))
            return false;

        return !body.Any(other => other.Mnemonic == Mnemonic.Lea && other.MemoryIndex == Register.None
                                  && coordinates.TryOffset(other.IP, other.MemoryBase, (long)other.MemoryDisplacement64, out var taken)
                                  && taken < end && taken + width > offset);
    }
}
