/*
 * Helpers for recovering value-type stack buffers: named selectors used as LINQ delegates, and
 * small context objects whose fields the caller sets before using their methods as lambdas.
 * SpillChainContext.FindSpill follows a local back through phis, copies and stack reloads to the
 * load that produced it. At each reload it asks IsSlotUnclobbered to prove that nothing on the way
 * writes the slot's bytes. That check relies on SlotContext predicates, which recurse through
 * SeenContext. The remaining contexts test the byte ranges of frame writes and guarded fields
 * against a FrameFill.
 */
using System.Runtime.InteropServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    private sealed partial record ClaimedFill;

    /// <summary>
    /// Static projections and predicates, kept as named methods so queries can pass them as method
    /// groups.
    /// </summary>
    private static class Selectors
    {
        internal static IEnumerable<(Block Block, int At, Instruction Row)> IndexRows(Block block)
        {
            // At is the position in the block's instruction list, not the instruction's own Index.
            return block.Instructions.Select((row, at) => (block, at, row));
        }

        internal static IEnumerable<(Instruction, int, int)> TilesOf(ComposedFill fill)
        {
            return fill.Tiles;
        }

        internal static Instruction TileInstruction((Instruction, int, int) tile)
        {
            return tile.Item1;
        }

        internal static bool IsCapturedReturnCopy(FrameFill fill)
        {
            // True only for return-buffer copies that also carry a capture transport.
            return fill.ReturnBufferCopy && fill.CaptureTransport != null;
        }

        internal static (Block, Instruction[], int[], Block[], Block[]) SnapshotBlock(Block block)
        {
            // Copies the lists into arrays so later edits to the block leave the snapshot intact;
            // the third array holds each instruction's Index at the same position.
            return (block, block.Instructions.ToArray(), block.Instructions.Select(row => row.Index).ToArray(),
                block.Predecessors.ToArray(), block.Successors.ToArray());
        }

        internal static IEnumerable<(Instruction, Block)> RowsWithBlock(Block b)
        {
            return b.Instructions.Select(r => (r, b));
        }

        internal static Instruction RowOf((Instruction, Block) p)
        {
            return p.Item1;
        }

        internal static Block BlockOf((Instruction, Block) p)
        {
            return p.Item2;
        }

        internal static bool IsNotPhi(Instruction r)
        {
            return r.OpCode != OpCode.Phi;
        }

        internal static bool IsLocalPhi(Instruction r)
        {
            // Only phis that define a local variable; phis into other destinations are excluded.
            return r.OpCode == OpCode.Phi && r.Destination is LocalVariable;
        }

        internal static bool IsCall(Instruction r)
        {
            return r.IsCall;
        }
    }

    /// <summary>
    /// State for checking a phi against the guarded type; every field must be set before any method
    /// is called.
    /// </summary>
    private sealed class PhiGuardContext
    {
        public Instruction phi;
        public IReadOnlyDictionary<LocalVariable, Instruction> definitions;
        public MethodAnalysisContext method;
        public TypeAnalysisContext guarded;
        public FrameFill fill;

        internal bool ContainsPhi(Block b)
        {
            return b.Instructions.Contains(phi);
        }

        /// Follows plain two-operand moves back to the value they copy.
        internal object UnwrapMoves(object value)
        {
            // The seen set ends cycles such as a = move b, b = move a.
            var seen = new HashSet<LocalVariable>();
            // Example: x = move y, y = move T gives T. Tracing stops at a non-local, a repeated
            // local, a local with no definition, or a definition that is not a two-operand move.
            while (value is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition)
                   && definition.OpCode == OpCode.Move && definition.Operands.Count == 2)
            {
                value = definition.Operands[1];
            }
            return value;
        }

        internal TypeAnalysisContext? ResolveType(object value)
        {
            value = UnwrapMoves(value);
            if (value is TypeAnalysisContext type)
            {
                return type;
            }

            // Only a constant of pointer size with a positive addend is read as the address of a
            // type global; anything else resolves to null.
            if (value is not MemoryOperand constant || !constant.IsConstant
                || constant.ValueSize != method.AppContext.Binary.PointerSizeBytes || constant.Addend <= 0)
            {
                return null;
            }

            var il2CppType = method.AppContext.LibCpp2IlContext.GetTypeGlobalByAddress((ulong)constant.Addend);
            return il2CppType != null ? Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, il2CppType) : null;
        }

        internal bool MatchesGuardedField(FieldAnalysisContext field)
        {
            // Reference equality means the field must be declared by the guarded type itself. A
            // field whose inline size cannot be computed never matches.
            return !field.IsStatic && ReferenceEquals(field.DeclaringType, guarded) && field.Offset == fill.SourceOffset
                   && field.FieldType.IsValueType
                   && GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, method.AppContext.Binary.PointerSizeBytes, 0, false, out var size, out _)
                   && size == fill.Size;
        }
    }

    /// <summary>
    /// width is the byte size of the traced value. active holds the locals on the current recursion
    /// path. chain collects every definition on a successful trace, and blocks maps each
    /// instruction to its block.
    /// </summary>
    private sealed class SpillChainContext
    {
        public IReadOnlyDictionary<LocalVariable, Instruction> definitions;
        public int width;
        public Dictionary<Instruction, Block> blocks;
        public ISILControlFlowGraph graph;
        public MethodAnalysisContext method;
        public HashSet<LocalVariable> active;
        public DominatorInfo dominators;
        public HashSet<Instruction> chain;

        /// Whether no instruction between Spill and Reload on any forward path
        /// can write the spilled bytes.
        internal bool IsSlotUnclobbered(Instruction spill, Instruction reload, int slotOffset)
        {
            // The slot predicates are created on first use and cached on this SlotContext, so each
            // check builds them once.
            var slot = new SlotContext { slotOffset = slotOffset, owner = this };
            var spillBlock = blocks[spill];
            var blockReload = blocks[reload];
            // A reload whose block dominates a different spill block runs before the spill on
            // entry, so it can only see the spill through a loop.
            if (!ReferenceEquals(spillBlock, blockReload) && dominators.Dominates(blockReload, spillBlock))
            {
                return false;
            }
            // Blocks that dominate the reload's block are scanned, because every path to the
            // reload passes through them, and so are blocks on any path from the spill to it.
            var between = BlocksBetween(spillBlock, blockReload);
            foreach (var b in graph.Blocks)
            {
                if (!dominators.Dominates(b, blockReload) && !between.Contains(b))
                {
                    continue;
                }
                // A loop around Spill.
                if (dominators.Dominates(spillBlock, b) && System.Linq.Enumerable.Any(b.Successors, next => dominators.Dominates(next, b)))
                {
                    return false;
                }
                foreach (var it in b.Instructions)
                {
                    if (ReferenceEquals(b, blockReload) && b.Instructions.IndexOf(it) >= b.Instructions.IndexOf(reload))
                    {
                        // At or after Reload only on loop paths (the block
                        // dominates itself through its back edge): not a join
                        // on this path.
                        continue;
                    }
                    // Taking the address of any local inside the slot rejects, even before the
                    // spill. Example: slot 0x20 with width 8 matches address-of 0x24 but not 0x28.
                    if (it.Operands.Any(slot.namesSlot ??= slot.NamesSlot))
                    {
                        return false;
                    }
                    // Calls and recorded stores count only after the spill: in blocks the spill's
                    // block dominates and, inside that block, at later positions.
                    if (dominators.Dominates(spillBlock, b) && !ReferenceEquals(it, spill)
                        && (!ReferenceEquals(b, spillBlock) || b.Instructions.IndexOf(it) >= b.Instructions.IndexOf(spill)))
                    {
                        // Any call may write an incoming stack argument
                        // through a pointer operand.
                        if (it.IsCall && it.Operands.Skip(it.OpCode == OpCode.Call ? 2 : 1).Any(slot.callWritesSlot ??= slot.CallOperandReachesSlot))
                        {
                            return false;
                        }

                        // The frame tracker's recorded store accesses.
                        if (ValueTypeStackBufferRecovery.TryGetFrameStoreOffset(it, out var clobberOffset))
                        {
                            // An unknown or non-positive store width rejects. Otherwise the
                            // half-open ranges are compared: slot [0x20,0x28) overlaps a 4-byte
                            // store at 0x24 but not one at 0x28.
                            if (!method.FrameAccessWidths.TryGetValue((it, 0), out var clobberWidth) || clobberWidth <= 0
                                || clobberOffset < slot.slotOffset + width
                                && clobberOffset + clobberWidth > slot.slotOffset)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// Blocks reachable from the first block that can also reach the second.
        private static HashSet<Block> BlocksBetween(Block from, Block to)
        {
            var reaching = new HashSet<Block> { to };
            var work = new Stack<Block>();
            work.Push(to);
            while (work.Count > 0)
            {
                foreach (var p in work.Pop().Predecessors)
                {
                    if (reaching.Add(p))
                    {
                        work.Push(p);
                    }
                }
            }
            var between = new HashSet<Block>();
            if (reaching.Contains(from))
            {
                between.Add(from);
                work.Push(from);
            }
            while (work.Count > 0)
            {
                foreach (var s in work.Pop().Successors)
                {
                    if (reaching.Contains(s) && between.Add(s))
                    {
                        work.Push(s);
                    }
                }
            }
            return between;
        }

        /// Which spill produced this value. Null means no single definition
        /// dominates (a phi of differing blocks, a bare copy chain, or an
        /// opcode outside the value-flow shapes).
        internal Instruction? FindSpill(LocalVariable current, Block usedIn, int before)
        {
            // A local already in active is being traced further up this path, so the cycle yields
            // null.
            if (!active.Add(current) || !definitions.TryGetValue(current, out var definition) || !blocks.TryGetValue(definition, out var block))
            {
                return null;
            }
            // A value defined later on the same block does not reach this use.
            if (ReferenceEquals(block, usedIn) && block.Instructions.IndexOf(definition) >= before
                || !ReferenceEquals(block, usedIn) && !dominators.Dominates(block, usedIn))
            {
                return null;
            }

            Instruction? result = null;
            // A phi needs one incoming operand per predecessor after its destination; incoming i
            // pairs with predecessor i-1, and all of them must trace to the same spill.
            if (definition.OpCode == OpCode.Phi && definition.Operands.Count == block.Predecessors.Count + 1)
            {
                for (var incoming = 1; incoming < definition.Operands.Count; incoming++)
                {
                    if (definition.Operands[incoming] is not LocalVariable source)
                    {
                        return null;
                    }

                    // int.MaxValue lets any definition in the predecessor reach that block's end.
                    var proof = FindSpill(source, block.Predecessors[incoming - 1], int.MaxValue);
                    if (proof is null || result != null && !ReferenceEquals(result, proof))
                    {
                        return null;
                    }

                    result = proof;
                }
            }
            else if (definition.OpCode == OpCode.Move && definition.Operands.Count == 2)
            {
                // A load of exactly width bytes through a bare local base, with no index or scale,
                // ends the trace and is itself the result.
                if (definition.Operands[1] is MemoryOperand displaced
                    && displaced.Base is LocalVariable
                    && displaced.Index == null && displaced.Scale == 0 && displaced.ValueSize == width)
                {
                    result = definition;
                }
                else if (definition.Operands[1] is LocalVariable loadSource)
                {
                    // A local-to-local copy is followed only when at least one side is a stack
                    // slot.
                    var loadDestinationOffset = ValueTypeStackBufferRecovery.TryGetStackOffset(current, out var destinationOffset);
                    var loadSourceOffset = ValueTypeStackBufferRecovery.TryGetStackOffset(loadSource, out var sourceOffset);
                    if (!loadDestinationOffset && !loadSourceOffset)
                    {
                        return null;
                    }

                    // Operand 0 is the destination and operand 1 is the source; each stack side
                    // must have a recorded access width equal to width.
                    if (loadDestinationOffset && (!method.FrameAccessWidths.TryGetValue((definition, 0), out var loadDestinationWidth)
                        || loadDestinationWidth != width)
                        || loadSourceOffset && (!method.FrameAccessWidths.TryGetValue((definition, 1), out var loadSourceWidth)
                        || loadSourceWidth != width))
                    {
                        return null;
                    }

                    // A reload from a stack slot needs that slot's defining store to be a move,
                    // with no write to the slot between the store and this read.
                    if (loadSourceOffset && (!definitions.TryGetValue(loadSource, out var sourceDefinition)
                        || sourceDefinition.OpCode != OpCode.Move || !IsSlotUnclobbered(sourceDefinition, definition, sourceOffset)))
                    {
                        return null;
                    }

                    // Continues from the source, counting only definitions before this copy in the
                    // same block.
                    result = FindSpill(loadSource, block, block.Instructions.IndexOf(definition));
                }
            }

            // Leaving active allows another phi path to trace this local again.
            active.Remove(current);
            if (result != null)
            {
                chain.Add(definition);
            }
            return result;
        }
    }

    /// <summary>
    /// Tests operands against the slot range [slotOffset, slotOffset + owner.width).
    /// </summary>
    private sealed class SlotContext
    {
        public int slotOffset;
        public SpillChainContext owner;
        public Func<object, bool>? namesSlot;
        public Func<object, bool>? callWritesSlot;

        internal bool ReachesSlot(object operand, HashSet<LocalVariable> seen)
        {
            var scope = new SeenContext { slot = this, seen = seen };
            // Any stack location below the slot's end counts as reaching it, since writes through
            // it can run upward. With slot 0x20 and width 8, 0x10 is true and 0x28 is false.
            if (ValueTypeStackBufferRecovery.TryGetStackLocation(operand, owner.definitions, out var spilled))
            {
                return spilled < slotOffset + owner.width;
            }
            // Otherwise a local is followed through its Move or Convert definition, with seen
            // preventing cycles.
            if (operand is not LocalVariable tile || !scope.seen.Add(tile) || !owner.definitions.TryGetValue(tile, out var def)
                || def.OpCode is not (OpCode.Move or OpCode.Convert))
            {
                return false;
            }
            return def.Operands.Skip(1).Any(scope.ReachesSlot);
        }

        internal bool NamesSlot(object o)
        {
            return o is AddressOfOperand addressOf && addressOf.Value is LocalVariable slot
                                                    && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset) && offset >= slotOffset
                                                    && offset < slotOffset + owner.width;
        }

        internal bool CallOperandReachesSlot(object operand)
        {
            // Each call operand starts with a fresh seen set.
            return ReachesSlot(operand, []);
        }
    }

    /// <summary>
    /// Binds a shared seen set so the recursion can pass a one-argument method to Any.
    /// </summary>
    private sealed class SeenContext
    {
        public HashSet<LocalVariable> seen;
        public SlotContext slot;

        public bool ReachesSlot(object value)
        {
            return slot.ReachesSlot(value, seen);
        }
    }

    private sealed class FillWriteContext
    {
        public Instruction use;
        public HashSet<Instruction> spared;
        public Dictionary<Instruction, Block> present;
        public ISILControlFlowGraph graph;
        public FrameFill fill;

        internal bool ContainsUse(Block b)
        {
            return b.Instructions.Contains(use);
        }

        internal bool IsSpared(NativeFrameWrite write)
        {
            return spared.Contains(write.Instruction);
        }

        internal Block? BlockOf(NativeFrameWrite write)
        {
            // Instructions with no recorded block fall back to the first non-empty block whose
            // first and last Index bracket the write's Index; the result is null if none does.
            return present.GetValueOrDefault(write.Instruction)
                   ?? graph.Blocks.FirstOrDefault(block => block.Instructions.Count > 0
                                                           && block.Instructions[0].Index <= write.Index
                                                           && write.Index <= block.Instructions[^1].Index);
        }

        internal bool Overlaps(NativeFrameWrite write)
        {
            // Half-open overlap in which a write with no positive width never counts. Example:
            // fill [0x10,0x20) overlaps an 8-byte write at 0x1C.
            return write.Width > 0 && write.Offset < fill.Offset + fill.Size && fill.Offset < write.Offset + write.Width;
        }

        internal (NativeFrameWrite, Block?) WithBlock(NativeFrameWrite write)
        {
            return (write, BlockOf(write));
        }
    }

    private sealed class CompletedFillContext
    {
        public Instruction completed;
        public Instruction use;
        public FrameFill fill;

        internal bool ContainsCompleted(Block b)
        {
            return b.Instructions.Contains(completed);
        }

        internal bool ContainsUse(Block b)
        {
            return b.Instructions.Contains(use);
        }

        internal bool MayOverlap(NativeFrameWrite write)
        {
            // Unlike Overlaps, a write with unknown width (0 or less) counts as overlapping
            // whenever it starts below the fill's end.
            return write.Offset < fill.Offset + fill.Size && (write.Width <= 0 || write.Offset + write.Width > fill.Offset);
        }
    }

    private sealed partial class FieldGuardContext
    {
        public ISILControlFlowGraph graph;
        public DominatorInfo dominance;
        public MethodAnalysisContext method;
        public IReadOnlyDictionary<LocalVariable, Instruction> definitions;
        /// <summary>
        /// Predicate applied to candidate fields; it is stored as a delegate so it can be passed
        /// directly to queries.
        /// </summary>
        public Func<FieldAnalysisContext, bool> fieldFilter;
    }
}
