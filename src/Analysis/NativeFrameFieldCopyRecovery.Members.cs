using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeFrameFieldCopyRecovery
{
    /// <summary>
    /// The copy that follows the row at <paramref name="address"/>: consecutive load/store pairs through one
    /// register, each storing to the frame what it loaded, whose widths tile <paramref name="extent"/> bytes
    /// in order at one constant distance between source and destination. The source is the frame as well
    /// when <paramref name="frameSource"/> is set, any one base register (such as a returned buffer) otherwise.
    /// </summary>
    internal static IReadOnlyList<Tile>? Tiles(Dictionary<ulong, Iced.Intel.Instruction> byAddress, ulong address, int extent, bool frameSource)
    {
        if (extent <= 0 || !byAddress.TryGetValue(address, out var anchor))
            return null;

        var tiles = new List<Tile>();
        var cursor = anchor.NextIP;
        long? distance = null;
        Register? sourceBase = null;
        var covered = 0;
        while (covered < extent)
        {
            if (!byAddress.TryGetValue(cursor, out var load) || !byAddress.TryGetValue(load.NextIP, out var store))
                return null;
            if (load.IsInvalid || store.IsInvalid || load.HasLockPrefix || store.HasLockPrefix
                || load.Op0Kind != OpKind.Register || load.Op1Kind != OpKind.Memory || load.MemoryIndex != Register.None
                || store.Op0Kind != OpKind.Memory || store.Op1Kind != OpKind.Register || store.Op1Register != load.Op0Register
                || store.MemoryBase != Register.RSP || store.MemoryIndex != Register.None
                || frameSource && load.MemoryBase != Register.RSP || sourceBase is { } known && known != load.MemoryBase)
                return null;

            var width = store.MemorySize.GetSize();
            if (width <= 0 || width != load.MemorySize.GetSize())
                return null;

            var gap = (long)store.MemoryDisplacement64 - (long)load.MemoryDisplacement64;
            if (tiles.Count > 0 && (distance != gap || (long)store.MemoryDisplacement64 != (long)tiles[0].Store.MemoryDisplacement64 + covered))
                return null;

            distance = gap;
            sourceBase = load.MemoryBase;
            tiles.Add(new Tile(load, store, covered, width));
            covered += width;
            cursor = store.NextIP;
        }

        return covered == extent ? tiles : null;
    }
}
