/*
 * Proves that the reads of a stack buffer see the value that one call stored there through an
 * out-pointer. Match checks that the tiles cover the output location exactly and without overlap,
 * and that each tile is a plain move from the matching stack offset. It also checks that the
 * call's effects clobber the storage and store the value once. It then builds versions of that
 * storage from the graph, using only this call's effects, and returns a Proof only when every read
 * resolves to that store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Consumes a nominal call materialized only as an out-pointer. The caller must first identify
/// the nominal producer and its dispatch memory effects. This source then proves the buffer's
/// current version from the control-flow graph plus explicit call effects; no address-text matching.
/// </summary>
internal static class NominalFrameHomeSource
{
    internal sealed record Output(Instruction Call, MemoryLocation Location, object Value, FrameHomeCallEffects Effects);
    internal sealed record TileRead(Instruction Load, int Offset, int Width);

    internal sealed class Proof
    {
        internal Output Producer { get; }
        private Output output;
        private FrameHomeVersions versions;
        private IReadOnlyList<FrameHomeReadRequest> reads;

        public Proof(Output output, FrameHomeVersions versions, IReadOnlyList<FrameHomeReadRequest> reads)
        {
            this.output = output;
            this.versions = versions;
            this.reads = reads;
            Producer = output;
        }

        /// <summary>
        /// Evaluated on every access. Each read needs a unique reaching store from this call, value
        /// and location, whose source offset equals the read offset minus the output offset. For
        /// example, with an output at offset 32 and a read at 40, the source offset is 8.
        /// </summary>
        internal bool IsCurrent => versions.IsCurrent && reads.All(read =>
            versions.TryGetUniqueStore(read, out var store, 250_000) &&
            ReferenceEquals(store.Definition.Producer, output.Call) &&
            store.Definition.Value == output.Value &&
            Equals(store.Definition.Location, output.Location) &&
            store.SourceOffset == read.Location.Offset - output.Location.Offset &&
            store.Width == read.Location.Width);
    }

    internal static Proof? Match(ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction Definition, int Index), int> widths, Output output, IReadOnlyList<TileRead> tiles)
    {
        if (tiles.Count == 0 || !output.Call.IsCall || output.Value == null || output.Effects.StillValid == null || !output.Effects.StillValid()) return null;
        // Keeps each tile inside the buffer. With width 16, offset 8 and width 8 pass, but offset
        // 12 and width 8 fail because 12 > 8.
        if (tiles.Any(t => t.Width <= 0 || t.Offset < 0 || t.Offset > output.Location.Width - t.Width)) return null;
        // The widths must sum to the buffer width and no two tiles may overlap, so together they
        // tile it exactly. The long casts keep the sums from overflowing.
        if (tiles.Sum(t => (long)t.Width) != output.Location.Width || tiles.Any(t => tiles.Any(other => !ReferenceEquals(t, other) && t.Offset < (long)other.Offset + other.Width && other.Offset < (long)t.Offset + t.Width))) return null;
        if (!output.Effects.Effects.Any(e => e.Kind == MemoryEffectKind.ClobberStorage && ReferenceEquals(e.Location.Storage, output.Location.Storage)) || output.Effects.Effects.Count(e => e.Kind == MemoryEffectKind.Store && e.Location == output.Location && e.Value == output.Value) != 1) return null;
        var requests = new List<FrameHomeReadRequest>();
        foreach (var tile in tiles)
        {
            // The recorded width of operand 1 must equal the tile's width.
            if (tile.Load.OpCode != OpCode.Move || tile.Load.NumericConversion != null || tile.Load.WidthExtension != null || tile.Load.Operands is not [LocalVariable, LocalVariable source] || !ValueTypeStackBufferRecovery.TryGetStackOffset(source, out var offset) || (long)offset != output.Location.Offset + tile.Offset || widths.GetValueOrDefault((tile.Load, 1), 0) != tile.Width)
                return null;
            requests.Add(new(tile.Load, new(output.Location.Storage, offset, tile.Width), FrameHomeReadPosition.Before));
        }
        var semantics = new Dictionary<Instruction, FrameHomeCallEffects> { [output.Call] = output.Effects };
        var versioned = FrameHomeVersions.Build(graph, output.Location.Storage, widths, requests, semantics);
        var proof = new Proof(output, versioned, requests.AsReadOnly());
        // The proof is returned only if it holds when it is built.
        return proof.IsCurrent ? proof : null;
    }
}
