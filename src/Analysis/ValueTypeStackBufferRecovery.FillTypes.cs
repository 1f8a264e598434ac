/*
 * Declares the data shapes used once stack stores are recognized as one value-type fill. FrameFill
 * gains its constructor and the combined set of stores it covers. ComposedFill records a span
 * tiled by moves and where that span is consumed. ContainedFillLane proves that a narrower store
 * inside a wider lane copies the matching sub-range of the same source. TryCreate builds a lane
 * and snapshots its four instructions, and IsIntact and IsStoredView later compare against those
 * snapshots, so a lane whose instructions changed since it was proven stops passing.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    public sealed partial class FrameFill
    {
        /// <summary>
        /// Yields the fill's own lane stores followed by the Store of each contained lane; a null
        /// ContainedLanes adds nothing instead of throwing.
        /// </summary>
        internal IEnumerable<Instruction> SparedStores
        {
            get
            {
                return Stores.Concat(ContainedLanes?.Select(static lane => lane.Store)
                    ?? Array.Empty<Instruction>());
            }
        }

        /// <summary>
        /// The stores list is kept by reference, so later additions to it show through Stores.
        /// </summary>
        public FrameFill(int offset, int size, LocalVariable source, long sourceOffset,
            List<Instruction> stores, bool slotReused)
        {
            Offset = offset;
            Size = size;
            SlotReused = slotReused;
            Source = source;
            SourceOffset = sourceOffset;
            Stores = stores;
        }
    }

    internal sealed record NativeFrameWrite(int Offset, int Width, int Index, Instruction Instruction)
    {
        /// <summary>
        /// Left null by the record's constructor; when set, it pairs a local with a byte addend.
        /// </summary>
        internal (LocalVariable Local, long Addend)? Copied;
    }

    private sealed record ReturnCaptureEvidence(
        MethodAnalysisContext Method,
        FrameFill Fill,
        (Instruction Instruction, OpCode OpCode, object[] Operands, int AccessWidth, int ValueWidth, ulong Address, int SourceIndex)[] Rows,
        (Block Block, Instruction[] Instructions, int[] Indices, Block[] Predecessors,
            Block[] Successors)[] Layout);

    public sealed class ComposedFill
    {
        public readonly int Offset, Size;
        public readonly List<(Instruction Move, int Offset, int Width)> Tiles;
        /// <summary>Native compiler block layout order (shadow spills before source reloads).
        /// </summary>
        public readonly bool Reordered;

        public int Index;
        internal Instruction Consumer;
        internal int ConsumerPosition;
        internal MethodAnalysisContext ConsumerContract;
        internal Instruction Terminator;
        internal Block OriginalBlock;
        internal List<Instruction> OriginalOrder;

        public ComposedFill(int offset, int size, List<(Instruction Move, int Offset, int Width)> tiles,
            bool reordered = false)
        {
            Offset = offset;
            Size = size;
            Tiles = tiles;
            Reordered = reordered;
            // Index starts at -1; the consumer, terminator and original-order fields keep their
            // defaults until assigned.
            Index = -1;
        }
    }

    /// <summary>One already-emitted raw copy in an intact primary source flow. The lane does not
    /// move another argument into a recovered argument; it overwrites a strict sub-range whose
    /// own stack slot and raw width were the emitted instruction's own values.</summary>
    internal sealed class ContainedFillLane
    {
        internal readonly Instruction Store;
        private readonly Instruction load, primary, primaryLoad;
        /// <summary>
        /// Fresh arrays taken at construction, so replacing an operand in an instruction afterwards
        /// makes the SequenceEqual checks fail.
        /// </summary>
        private readonly object[] storeOperands, loadOperands, primaryOperands, primaryLoadOperands;
        private readonly ulong storeAddress, loadAddress;

        private ContainedFillLane(Instruction store, Instruction load, Instruction primary,
            Instruction primaryLoad)
        {
            Store = store;
            this.load = load;
            this.primary = primary;
            this.primaryLoad = primaryLoad;
            storeOperands = Snapshot(store);
            loadOperands = Snapshot(load);
            primaryOperands = Snapshot(primary);
            primaryLoadOperands = Snapshot(primaryLoad);
            storeAddress = store.Address;
            loadAddress = load.Address;
        }

        /// <summary>
        /// The MemoryOperand branch returns the same object, so this is an element-for-element copy
        /// of the operand list into a new array.
        /// </summary>
        private static object[] Snapshot(Instruction row) => row.Operands
            .Select(static value => value is MemoryOperand memory ? memory : value).ToArray();

        /// <summary>
        /// primary is compared with storeAddress and primaryLoad with loadAddress because TryCreate
        /// only accepts pairs whose addresses match those of Store and load.
        /// </summary>
        internal bool IsIntact =>
            Store.OpCode == OpCode.Move && load.OpCode == OpCode.Move &&
            ConversionFree(Store) && ConversionFree(load) && ConversionFree(primary) &&
            ConversionFree(primaryLoad) &&
            Store.Address == storeAddress && load.Address == loadAddress &&
            primary.OpCode == OpCode.Move && primaryLoad.OpCode == OpCode.Move &&
            primary.Address == storeAddress && primaryLoad.Address == loadAddress &&
            primary.Operands.SequenceEqual(primaryOperands) &&
            primaryLoad.Operands.SequenceEqual(primaryLoadOperands) &&
            Store.Operands.SequenceEqual(storeOperands) && load.Operands.SequenceEqual(loadOperands);

        // A store's last rewrite is the slot named by its destination operand. Spill/reload column
        // order is spelling only; the proof remains this representative store address and its
        // already-computed width/offset metadata.
        internal bool IsStoredView =>
            Store.OpCode == OpCode.Move && ConversionFree(Store) && Store.Address == storeAddress &&
            primary.OpCode == OpCode.Move && ConversionFree(primary) && primary.Address == storeAddress &&
            Store.Operands.SequenceEqual(storeOperands) && primary.Operands.SequenceEqual(primaryOperands);

        /// <summary>
        /// A numeric conversion, width extension or spellable conversion means the move does not
        /// copy raw bytes, so creation and both re-checks reject it.
        /// </summary>
        private static bool ConversionFree(Instruction row) =>
            !row.NumericConversion.HasValue && !row.WidthExtension.HasValue &&
            !row.CarriesASpellableConversion;

        /// <summary>
        /// Accepts a narrower lane store only if it rewrites exactly the bytes the primary already
        /// copied. Example: primary slot at 0x20 loads 16 bytes at addend A, and lane slot at 0x28
        /// loads 8 bytes. Then 0x28 &gt; 0x20, 0x28 + 8 = 0x30 does not pass 0x30, and the lane's
        /// addend must be A + 8.
        /// </summary>
        internal static ContainedFillLane TryCreate(Instruction primary, Instruction lane,
            IReadOnlyDictionary<LocalVariable, Instruction> definitions,
            IReadOnlyDictionary<(Instruction, int), int> widths)
        {
            // Both loads must read through different base locals with no index or scale, and only
            // the lane's memory operand may be a recovered lane. A missing width entry reads as 0,
            // which never equals 4, 8 or 16, so it refuses.
            if (primary.Address == 0 || primary.Address != lane.Address ||
                primary.NumericConversion.HasValue || lane.NumericConversion.HasValue ||
                primary.WidthExtension.HasValue || lane.WidthExtension.HasValue ||
                primary.CarriesASpellableConversion || lane.CarriesASpellableConversion ||
                primary.Operands is not [LocalVariable primarySlot, LocalVariable primarySource] ||
                lane.Operands is not [LocalVariable laneSlot, LocalVariable laneSource] ||
                !TryGetStackOffset(primarySlot, out var primaryOffset) ||
                !TryGetStackOffset(laneSlot, out var laneOffset) ||
                !definitions.TryGetValue(primarySource, out var primaryLoad) ||
                !definitions.TryGetValue(laneSource, out var laneLoad) ||
                primaryLoad.OpCode != OpCode.Move || laneLoad.OpCode != OpCode.Move ||
                primaryLoad.Address == 0 || primaryLoad.Address != laneLoad.Address ||
                primaryLoad.NumericConversion.HasValue || laneLoad.NumericConversion.HasValue ||
                primaryLoad.WidthExtension.HasValue || laneLoad.WidthExtension.HasValue ||
                primaryLoad.CarriesASpellableConversion || laneLoad.CarriesASpellableConversion ||
                primaryLoad.Operands is not [_, MemoryOperand primaryMemory ] ||
                primaryMemory.IsRecoveredLane || primaryMemory.Base is not LocalVariable primaryBase ||
                primaryMemory.Index != null || primaryMemory.Scale != 0 ||
                laneLoad.Operands is not [_, MemoryOperand laneMemory ] ||
                !laneMemory.IsRecoveredLane || laneMemory.Base is not LocalVariable laneBase ||
                laneMemory.Index != null || laneMemory.Scale != 0 ||
                ReferenceEquals(primaryBase, laneBase) ||
                primaryMemory.ValueSize is not (8 or 16) ||
                laneMemory.ValueSize is not (4 or 8) ||
                laneMemory.ValueSize >= primaryMemory.ValueSize ||
                laneOffset <= primaryOffset ||
                laneOffset + laneMemory.ValueSize > primaryOffset + primaryMemory.ValueSize ||
                laneMemory.Addend - primaryMemory.Addend != laneOffset - primaryOffset ||
                widths.GetValueOrDefault((primary, 0)) != primaryMemory.ValueSize ||
                widths.GetValueOrDefault((lane, 0)) != laneMemory.ValueSize)
                return null;
            // The lane becomes Store and laneLoad its load; the primary pair is held only for the
            // intact checks.
            return new(lane, laneLoad, primary, primaryLoad);
        }
    }

    /// <summary>
    /// TryBuildFill extends a fill only while the next component has the same Root and a Start
    /// equal to the first Start plus the width gathered so far.
    /// </summary>
    private readonly struct FillComponent
    {
        /// <summary>
        /// A null Root makes TryBuildFill use Slot as the fill source with offset 0, and refuse if
        /// the span overlaps Start.
        /// </summary>
        public readonly LocalVariable Root;
        public readonly LocalVariable Slot;
        public readonly long Start;
        public readonly int Width;

        public FillComponent(LocalVariable root, LocalVariable slot, long start, int width)
        {
            Root = root;
            Slot = slot;
            Start = start;
            Width = width;
        }
    }

    private sealed partial record ClaimedFill(
        int Offset, TypeAnalysisContext Type, int FilledAt, LocalVariable Local,
        bool Snapshot = false, FrameFill Proof = null);
}
