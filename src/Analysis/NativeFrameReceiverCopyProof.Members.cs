using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeFrameReceiverCopyProof
{
    /// <summary>
    /// Reads, from the row at <paramref name="ip"/>, a frame-to-frame copy of <paramref name="extent"/>
    /// bytes into <c>[frame + destination]</c>: consecutive load/store pairs through one register, each
    /// loading from the frame and storing that register, whose widths tile the destination from its first
    /// byte and whose sources sit at one constant distance from it. Null when the rows are anything else.
    /// </summary>
    internal static Certificate? Match(IReadOnlyList<Instruction> rows, ulong ip, Register frame, long destination, int extent)
    {
        var start = -1;
        for (var i = 0; i < rows.Count; i++)
            if (rows[i].IP == ip)
                start = i;
        if (start < 0 || extent <= 0)
            return null;

        var tiles = new List<Tile>();
        long? source = null;
        var covered = 0;
        for (var i = start; covered < extent && i + 1 < rows.Count; i += 2)
        {
            var load = rows[i];
            var store = rows[i + 1];
            if (!Plain(load) || !Plain(store) || !Copy(load) || !Copy(store) || store.IP != load.NextIP
                || load.Op0Kind != OpKind.Register || load.Op1Kind != OpKind.Memory || load.MemoryBase != frame || load.MemoryIndex != Register.None
                || store.Op0Kind != OpKind.Memory || store.Op1Kind != OpKind.Register || store.Op1Register != load.Op0Register
                || store.MemoryBase != frame || store.MemoryIndex != Register.None)
                return null;

            var width = store.MemorySize.GetSize();
            if (width <= 0 || width != load.MemorySize.GetSize() || (long)store.MemoryDisplacement64 != destination + covered)
                return null;

            var distance = (long)load.MemoryDisplacement64 - covered;
            if (source is { } known && known != distance)
                return null;
            source = distance;
            tiles.Add(new Tile(load, store, covered, width));
            covered += width;
        }

        return covered == extent && source is { } from ? new Certificate(frame, from, destination, extent, tiles) : null;
    }
}
