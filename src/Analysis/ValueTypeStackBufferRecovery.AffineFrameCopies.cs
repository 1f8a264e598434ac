/*
 * Rebuilds piecewise value-type copies inside one basic block. A run of lane loads from one base
 * is followed by stores of those lanes to another base, and the run becomes one whole-value load
 * into a new tile local plus one whole-value store of it. A backward fixpoint first marks which
 * locals reach observable instructions, so tiles whose lanes escape are refused and phis orphaned
 * by the rewrite can be nopped. A success resumes the block scan after the final store, and the
 * optional refused callback reports why some candidates were dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis
{
    public static partial class ValueTypeStackBufferRecovery
    {
        internal static int RecoverAffineFrameCopies(ISILControlFlowGraph graph, Func<LocalVariable, TypeAnalysisContext?> declaredStorage, Func<TypeAnalysisContext?, int?> exactSize, Func<Instruction, int?>? frameReadWidth = null, Action<AffineCopyRefusal>? refused = null)
        {
            // Graphs with exceptional entries are not touched and report zero copies.
            if (graph.ExceptionalEntries.Count != 0) return 0;
            var all = graph.Instructions;
            var definitions = BuildUniqueDefinitionMap(all);
            var blocks = graph.Blocks.SelectMany(block => block.Instructions.Select(instruction => (instruction, block))).ToDictionary(row => row.instruction, row => row.block);
            var dominators = DominatorInfo.ForDominanceQueries(graph); var observable = all.Where(IsObservable).SelectMany(Operands).ToHashSet();
            // Observability flows backward through phi, select, conditional and move copies: once
            // a copy's destination is observable, its operands become observable too, and passes
            // repeat until one adds nothing.
            bool changed; var copies = all.Where(instruction => instruction.OpCode is OpCode.Phi or OpCode.Select or OpCode.Conditional or OpCode.Move && instruction.Destination is LocalVariable).ToArray(); do { changed = false; foreach (var instruction in copies) if (observable.Contains((LocalVariable)instruction.Destination)) foreach (var value in Operands(instruction)) changed |= observable.Add(value); } while (changed);
            // Phi and move copies whose values, by this fixpoint, never reach an observable use;
            // only the phis among them that depend on a collapsed tile's lane locals are later
            // nopped.
            var deadPhis = copies.Where(instruction => instruction.OpCode is OpCode.Phi or OpCode.Move && (observable.Contains((LocalVariable)instruction.Destination) ? Operands(instruction) : new[] { (LocalVariable)instruction.Destination }).All(local => !observable.Contains(local))).ToHashSet();
            var recovered = 0;
            foreach (var block in graph.Blocks)
            {
                // Types recovered for destinations earlier in this block, so a rebuilt destination
                // can seed a later copy; it is emptied when a call or a memory, field or
                // stack-slot write could change those places.
                var storage = new Dictionary<LocalVariable, TypeAnalysisContext>();
                for (var i = 0; i < block.Instructions.Count; i++)
                {
                    var seed = block.Instructions[i];
                    if (seed.IsCall) { storage.Clear(); continue; }
                    if (seed.Destination is MemoryOperand || seed.Destination is FieldReference || (seed.Destination is LocalVariable fieldSeed && TryGetStackOffset(fieldSeed, out _))) storage.Clear();
                    // A seed is a load at offset zero from a base whose declared or recovered type
                    // is a non-enum value type other than a generic parameter, by-ref or pointer.
                    if (!TryGetSingleBaseAddress(seed, out _, out var source, out var sourceOffset, out var seedWidth) || sourceOffset != 0 || (declaredStorage(source) ?? storage.GetValueOrDefault(source)) is not { IsValueType: true, IsEnumType: false } type || type is GenericParameterTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext) continue;
                    // Only values of 16 to 512 bytes that the seed alone does not already span are
                    // collapsed; a 24-byte struct with an 8-byte seed passes, while a failed size
                    // lookup is refused as Extent.
                    if (exactSize(type) is not (>= 16 and <= 512 and var extent) || seedWidth >= extent) { refused?.Invoke(AffineCopyRefusal.Extent); continue; }
                    // protectedLocals maps each loaded lane local to its load, offset and width;
                    // covered holds destination byte offsets written so far, and laneBase is the
                    // one destination base all stores must share.
                    var protectedLocals = new Dictionary<LocalVariable, (Instruction Definition, long Offset, int Width)>(); var pure = new List<Instruction>(); var redundant = new List<(Instruction Store, long Offset, int Width)>(); var otherWrites = new List<Instruction>(); var covered = new HashSet<long>(); var laneBase = (LocalVariable?)null; var overlap = false;
                    for (var j = i; j < block.Instructions.Count && j < i + 192; j++)
                    {
                        // Rows with no native address or with numeric conversion or width
                        // extension end the window without recovering anything.
                        var row = block.Instructions[j]; if (row.OpCode == OpCode.Nop) continue; if (row.Address == 0 || row.NumericConversion.HasValue || row.WidthExtension.HasValue) break;
                        // A recovered lane read from the source is only accepted at an offset some
                        // earlier load already fetched; on success it is pointed at the tile.
                        if (row.OpCode == OpCode.Move && row.Operands is [LocalVariable lane0, MemoryOperand { IsRecoveredLane: true, Index: null, Scale: 0 } lane] && lane.ValueSize is 4 or 8 && definitions.TryGetValue(lane0, out var laneDef) && ReferenceEquals(laneDef, row) && TryGetBaseAddressAt(lane.Base, row, [], out var laneBaseBase, out var laneAt) && ReferenceEquals(laneBaseBase, source))
                        {
                            var laneOffset = laneAt + lane.Addend; if (!protectedLocals.Values.Any(store => store.Offset == laneOffset)) break; redundant.Add((row, laneOffset, lane.ValueSize)); continue;
                        }
                        if (TryGetSingleBaseAddress(row, out var destination, out var destinationSource, out var destinationOffset, out var destinationWidth))
                        {
                            // A further load must come from the same source and lie wholly inside
                            // the value, and each lane local may be loaded once.
                            if (!ReferenceEquals(destinationSource, source) || destinationOffset < 0 || destinationOffset > extent - destinationWidth) break;
                            if (!protectedLocals.TryAdd(destination, (row, destinationOffset, destinationWidth))) break; continue;
                        }
                        if (row.OpCode == OpCode.Move && row.Operands is [MemoryOperand sourceMemory, LocalVariable sourceBase] && sourceMemory.Index is null && sourceMemory.Scale == 0 && TryGetBaseAddressAt(sourceMemory.Base, row, [], out var copiedSource, out var copiedSourceOffset) && protectedLocals.TryGetValue(sourceBase, out var sourceStore))
                        {
                            // A store must write a loaded lane with its exact width at the same
                            // relative offset, all stores must share one destination base, and a
                            // copy onto the source itself is rejected.
                            var accumulatedCopiedOffset = copiedSourceOffset + sourceMemory.Addend; if (sourceMemory.ValueSize != sourceStore.Width || accumulatedCopiedOffset != sourceStore.Offset || (laneBase != null && !ReferenceEquals(copiedSource, laneBase)) || ReferenceEquals(copiedSource, source)) break;
                            // One side must be a stack slot, and overlapping stack ranges of the
                            // value's size are refused as FrameOverlap: 16 bytes at -0x40 and at
                            // -0x38 overlap because -0x40 < -0x28 and -0x38 < -0x30.
                            laneBase ??= copiedSource; if (!TryGetStackOffset(source, out _) && !TryGetStackOffset(copiedSource, out _)) break;
                            if (TryGetStackOffset(source, out var sourceStart) && TryGetStackOffset(copiedSource, out var copiedStart) && sourceStart < copiedStart + extent && copiedStart < sourceStart + extent) { refused?.Invoke(AffineCopyRefusal.FrameOverlap); break; }
                            for (var k = 0; k < sourceStore.Width; k++) if (!covered.Add(accumulatedCopiedOffset + k)) overlap = true;
                            // The scan continues until every byte is covered; two 8-byte stores at
                            // offsets 0 and 8 complete a 16-byte value, and a byte written twice
                            // abandons the candidate.
                            otherWrites.Add(row); if (overlap) break; if (covered.Count != extent) continue;
                            // Each load needs exactly one store, and an observable lane local
                            // refuses the tile as ObservableTile.
                            if (protectedLocals.Count != otherWrites.Count) break; if (protectedLocals.Keys.Any(local => observable.Contains(local))) { refused?.Invoke(AffineCopyRefusal.ObservableTile); break; }
                            // Locals the rewrite removes or rebinds are the lane locals, the
                            // locals forming load and store addresses, and redundant lane
                            // destinations; a tolerated constant move touching any of them is
                            // refused as InterferingRegisterWrite.
                            var ownedLocals = protectedLocals.Keys.ToHashSet();
                            foreach (var store in protectedLocals.Values) AddAddressLocals(((MemoryOperand)store.Definition.Operands![1]).Base, ownedLocals);
                            foreach (var copy in otherWrites) AddAddressLocals(((MemoryOperand)copy.Operands![0]).Base, ownedLocals);
                            foreach (var laneRead in redundant) ownedLocals.Add((LocalVariable)laneRead.Store.Destination);
                            if (pure.Any(row => Operands(row).Any(ownedLocals.Contains))) { refused?.Invoke(AffineCopyRefusal.InterferingRegisterWrite); break; }
                            // A declared destination type must be the same snapshot type as the
                            // source, and an undeclared destination must be a stack slot.
                            var storedType = declaredStorage(copiedSource); if (storedType is not null && !SameSnapshotType(type, storedType) || storedType is null && !TryGetStackOffset(copiedSource, out _)) break;
                            var tile = new LocalVariable("affineCopy", new Register(null, "affine_copy_" + seed.Address.ToString("X"), -1), type); seed.Operands = [tile, new MemoryOperand(source, null, 0, valueSize: extent) { IsWholeValueCopy = true }]; seed.PreservesReadTiming = true;
                            foreach (var copy in redundant) { copy.Store.Operands![1] = new MemoryOperand(tile, null, copy.Offset, valueSize: copy.Width) { IsRecoveredLane = true }; copy.Store.PreservesReadTiming = true; }
                            // Phis fed by removed lane locals are nopped and their results join
                            // the removed set, so chains of such phis are followed until none is
                            // left.
                            var deadScope = protectedLocals.Keys.ToHashSet(); bool movedCursor; do { movedCursor = false; foreach (var phi in deadPhis) if (phi.OpCode == OpCode.Phi && Operands(phi).Any(deadScope.Contains)) { deadScope.Add((LocalVariable)phi.Destination); ReplaceInstructionWithNop(phi); movedCursor = true; } } while (movedCursor);
                            // The final store row is kept because it becomes the whole-value
                            // store; every other load and store is nopped.
                            foreach (var store in protectedLocals.Values) if (!ReferenceEquals(store.Definition, seed)) ReplaceInstructionWithNop(store.Definition); foreach (var copy in otherWrites) if (!ReferenceEquals(copy, row)) ReplaceInstructionWithNop(copy);
                            row.Operands = [new MemoryOperand(copiedSource, null, 0, valueSize: extent) { IsWholeValueCopy = true }, tile];
                            // When the destination is a stack slot, the next move reading a frame
                            // address inside the copy, past at most one register-to-register hop,
                            // reads the tile instead: with the copy at -0x40, a 4-byte read at
                            // -0x38 becomes tile lane 8.
                            if (TryGetStackOffset(copiedSource, out var copyStart) && j + 1 < block.Instructions.Count)
                            {
                                var read = block.Instructions[j + 1]; if (read.Address != 0 && read.OpCode == OpCode.Move && !read.NumericConversion.HasValue && !read.WidthExtension.HasValue && read.Operands is [LocalVariable receivingView, LocalVariable viewAddress])
                                {
                                    if (IsRegisterMove(receivingView) && IsRegisterMove(viewAddress) && definitions.TryGetValue(receivingView, out var modeMove) && ReferenceEquals(modeMove, read) && j + 2 < block.Instructions.Count) read = block.Instructions[j + 2];
                                }
                                if (read.Address != 0 && read.OpCode == OpCode.Move && !read.NumericConversion.HasValue && !read.WidthExtension.HasValue && read.Operands is [LocalVariable target, LocalVariable targetAddress] && !TryGetStackOffset(target, out _) && TryGetStackOffset(targetAddress, out var targetOffset) && frameReadWidth?.Invoke(read) is > 0 and var readWidth && targetOffset >= copyStart && targetOffset + readWidth <= copyStart + extent) read.Operands[1] = new MemoryOperand(tile, null, targetOffset - copyStart, valueSize: readWidth);
                            }
                            storage[copiedSource] = type; recovered++; i = j; break;
                        }
                        // Constant moves into register locals defined only here are allowed inside
                        // the window but kept for the interference check.
                        if (row.OpCode == OpCode.Move && row.Operands is [LocalVariable moveTarget, var constant] && IsRegisterMove(moveTarget) && definitions.TryGetValue(moveTarget, out var constantDefinition) && ReferenceEquals(row, constantDefinition) && TryGetIntegralConstant(constant, out _)) { pure.Add(row); continue; }
                        // Moves and extensions that only derive an address from a base are
                        // skipped; any other row ends the window.
                        if (row.Destination is LocalVariable pureTarget && row.OpCode is OpCode.Move or OpCode.IntegralSignExtend or OpCode.IntegralZeroExtend && TryGetBaseAddressAt(pureTarget, row, [], out _, out _)) continue;
                        break;
                    }
                }
            }
            return recovered;
        }
        /// <summary>
        /// True when a row outside the component stores writes a frame slot wider than the first
        /// tile and overlapping the fill's byte range; a row with no recorded width counts as zero
        /// and never matches.
        /// </summary>
        private static bool WrittenFromOutside(IEnumerable<Instruction> scope, IReadOnlyDictionary<(Instruction Row, int Index), int> widths, HashSet<Instruction> componentStores, ComposedFill fill) { foreach (var row in scope) if (!componentStores.Contains(row) && TryGetFrameStoreOffset(row, out var offset) && (widths.GetValueOrDefault((row, 0)) is var width) && width > fill.Tiles[0].Width && offset < fill.Offset + fill.Size && offset + width > fill.Offset) return true; return false; }
    }
}
