/*
 * Recovers 32-bit field reads that native code performed as an 8-byte load followed by a right
 * shift by 32, and also counts move cycles in parallel-copy groups. PackedFieldSliceRecovery
 * checks each ISIL shift against the raw x86-64 bytes and walks back through single-use register
 * copies to the load. It maps the load offset plus 4 onto exactly one public int or uint field of
 * the value type. Only after every use of the shifted value is shown to consume 32 bits does it
 * rewrite the load as a 4-byte field read and the shift as a move. ParallelCopyProbe keeps
 * thread-safe counters during the parallel analysis and prints them on Report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
namespace Cpp2IL.Core.Analysis
{
    internal static class PackedFieldSliceRecovery
    {
        /// <summary>
        /// Handles real methods only for 64-bit PE images that have a control flow graph; otherwise
        /// it returns false and changes nothing. Both predicates map the instruction's virtual
        /// address to a file offset and decode 8 bytes there. An address of zero, an unmapped
        /// address, or fewer than 8 bytes left in the file makes the predicate reject the
        /// instruction.
        /// </summary>
        internal static bool Run(MethodAnalysisContext method, List<Instruction> instructions)
        {
            var binary = method.AppContext.Binary as PE;
            if (binary is null || binary.is32Bit || method.ControlFlowGraph is not { } graph)
                return false;

            return Run(graph, instructions, instruction =>
            {
                if (instruction.Address == 0 || !binary.TryMapVirtualAddressToRaw(instruction.Address, out var raw))
                    return false;

                var content = binary.GetRawBinaryContent();
                // The upper bound keeps the 8-byte slice inside the file; for a 0x100-byte file,
                // raw may be at most 0xF8.
                if (raw < 0 || raw > (long)content.Length - 8)
                    return false;

                return IsUpperHalfShift(content.Slice((int)raw, 8).ToArray());
            }, instruction =>
            {
                if (instruction.Address == 0 || !binary.TryMapVirtualAddressToRaw(instruction.Address, out var raw))
                    return false;

                var content = binary.GetRawBinaryContent();
                if (raw < 0 || raw > (long)content.Length - 8)
                    return false;

                return IsWholeRegisterCopy(content.Slice((int)raw, 8).ToArray());
            });
        }

        /// <summary>
        /// Decodes the first instruction in the bytes as 64-bit code. It accepts only a register
        /// operand shifted right by the immediate 32, the step that keeps the high dword of a
        /// 64-bit value.
        /// </summary>
        internal static bool IsUpperHalfShift(byte[] bytes)
        {
            var instruction = Iced.Intel.Decoder.Create(64, bytes).Decode();
            return instruction.Code == Iced.Intel.Code.Shr_rm64_imm8 &&
                   instruction.Op0Kind == Iced.Intel.OpKind.Register &&
                   instruction.Immediate8 == 32;
        }

        /// <summary>
        /// Accepts a 64-bit general-purpose register-to-register mov in either encoding direction,
        /// or a movdqa between XMM registers. The two operand-kind checks reject the memory forms
        /// of these opcodes.
        /// </summary>
        internal static bool IsWholeRegisterCopy(byte[] bytes)
        {
            var instruction = Iced.Intel.Decoder.Create(64, bytes).Decode();
            return instruction.Op0Kind == Iced.Intel.OpKind.Register &&
                   instruction.Op1Kind == Iced.Intel.OpKind.Register &&
                   instruction.Code is Iced.Intel.Code.Mov_rm64_r64 or Iced.Intel.Code.Mov_r64_rm64 or Iced.Intel.Code.Movdqa_xmm_xmmm128 or Iced.Intel.Code.Movdqa_xmmm128_xmm;
        }

        /// <summary>
        /// Core transform, with the native checks passed in so it can run without a binary.
        /// Instructions are mutated in place, and true is returned if at least one shift was
        /// rewritten.
        /// </summary>
        internal static bool Run(ISILControlFlowGraph graph, List<Instruction> instructions, Func<Instruction, bool> nativeShift, Func<Instruction, bool> nativeCopy)
        {
            // Pre-filters shifts by exactly 32, whether the amount is boxed as long, int or ulong.
            // Equals on a boxed value matches only the same type, so all three comparisons are
            // needed.
            var shifts = instructions.Where(i => i.OpCode == OpCode.ShiftRight && i.Operands.Count == 3 &&
                (Equals(i.Operands[2], 32L) || Equals(i.Operands[2], 32) || Equals(i.Operands[2], 32UL))).ToArray();
            if (shifts.Length == 0)
                return false;

            var replacedAny = false;
            // Maps each local to its defining instruction, keeping only locals written exactly
            // once. A local written twice is absent from the map, which blocks any transform that
            // touches it.
            var definitions = instructions
                .Where(i => i.Destination is LocalVariable)
                .GroupBy(i => (LocalVariable)i.Destination!)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single());
            // Calls that pass a hidden return-buffer argument. Their operand positions do not line
            // up with the declared parameters, so UsesConfirmedLocal never accepts them as int
            // consumers.
            var bufferedCalls = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(instructions);
            // IsDefinitionBefore builds this on the first cross-block query and reuses it for all
            // later shifts.
            DominatorInfo? dominance = null;

            foreach (var shift in shifts)
            {
                if (shift.OpCode != OpCode.ShiftRight || shift.Operands.Count != 3)
                    continue;

                if (shift.Destination is not LocalVariable destination || shift.Operands[1] is not LocalVariable shifted)
                    continue;
                if (!Equals(shift.Operands[2], 32L) && !Equals(shift.Operands[2], 32) && !Equals(shift.Operands[2], 32UL))
                    continue;

                // The shift must be the only writer of its destination, and the native bytes at
                // its address must really be shr reg, 32.
                if (!definitions.TryGetValue(destination, out var shiftDefinition) || !ReferenceEquals(shiftDefinition, shift) || !nativeShift(shift))
                    continue;

                // Walks backwards from the shifted operand through plain moves. At each step the
                // current local needs a single move definition with no conversion or width change.
                // It may be read only by the instruction that confirmed it, at that instruction's
                // source slot, and must be defined before that reader. movedValues stops the walk
                // on a copy cycle.
                var movesFromBufferedCallResult = new List<Instruction>();
                var upperHalf = shifted;
                var confirmationInstruction = shift;
                var movedValues = new HashSet<LocalVariable>();
                while (movedValues.Add(upperHalf) &&
                    definitions.TryGetValue(upperHalf, out var movedDefinition) &&
                    movedDefinition.OpCode == OpCode.Move &&
                    movedDefinition.Operands.Count == 2 &&
                    !movedDefinition.NumericConversion.HasValue &&
                    !movedDefinition.WidthExtension.HasValue &&
                    IsSingleResultConsumedByTransfer(upperHalf, confirmationInstruction) &&
                    IsDefinitionBefore(movedDefinition, confirmationInstruction))
                {
                    movesFromBufferedCallResult.Add(movedDefinition);
                    // A non-local source ends the chain at the load, and this last move becomes
                    // the candidate 8-byte read.
                    if (movedDefinition.Operands[1] is not LocalVariable nextLocal)
                        break;
                    // A copy that is not a native register copy empties the whole chain, so
                    // nothing is rewritten for this shift.
                    if (!nativeCopy(movedDefinition))
                    {
                        movesFromBufferedCallResult.Clear();
                        break;
                    }
                    upperHalf = nextLocal;
                    confirmationInstruction = movedDefinition;
                }
                // The list is empty when nothing was collected or a copy failed the native check.
                // If the walk stopped on a failed loop condition instead, the last move still
                // reads a local, and the candidate test below rejects it.
                if (movesFromBufferedCallResult.Count == 0)
                    continue;
                var finalMove = movesFromBufferedCallResult[^1];

                // Turns the load source into a memory operand. A field reference with an origin,
                // no parent, a base local and an access pair becomes base plus the access offset,
                // with the access width as its size.
                MemoryOperand? candidate = finalMove.Operands[1] is MemoryOperand operand ? operand :
                    finalMove.Operands[1] is FieldReference { Origin: not null, Parent: null, Local: { } fieldLocal, Access: { } access } ?
                        new MemoryOperand(fieldLocal, null, access.Item1, 0, access.Item2) :
                    (MemoryOperand?)null;
                // Only a plain 8-byte load from a base plus a constant is considered, and the base
                // local must carry a known type.
                if (candidate is not { ValueSize: 8, Index: null, Scale: 0, Base: LocalVariable { Type: { } owner } baseLocal } address)
                    continue;
                // The owner must be a non-enum value type whose inline size covers all 8 bytes.
                // For example, a load at addend 8 needs an inline size of at least 16, and its
                // high half lies at offset 12. The addend cap keeps addend + 8 from overflowing
                // int.
                if (!owner.IsValueType || owner.IsEnumType || owner is WrappedTypeAnalysisContext || address.Addend < 0 || address.Addend > int.MaxValue - 8 ||
                    !GenericFieldLayout.TryGetInlineSizeAndAlignment(owner, 8, 0, false, out var inlineSize, out _) || address.Addend + 8 > inlineSize)
                    continue;
                // Offset plus 4 is where a little-endian 8-byte load holds the bits that shr 32
                // keeps.
                var field = FindExactInlineField(owner, address.Addend + 4);
                if (field is null || !IsInt32(field.FieldType) || field.IsStatic || (field.Attributes & FieldAttributes.FieldAccessMask) != FieldAttributes.Public)
                    continue;

                // The flag is set on the load before the use check, so it stays set even when that
                // check rejects the transform.
                finalMove.PreservesReadTiming = true;
                // Every use of the shift result must be a full 32-bit consumer, followed through
                // native copies; the empty set starts the recursion.
                if (!UsesConfirmedLocal(destination, new HashSet<LocalVariable>()))
                    continue;

                // Mutate only after the destination and every use along the proven
                // single-copy chain have confirmed this exact SSA value.
                finalMove.Operands[1] = new FieldReference(field, baseLocal, (int)address.Addend + 4, null)
                {
                    NativeWidth = 4,
                    ResolvedAgainst = owner
                };
                finalMove.PreservesReadTiming = true;
                // Every local in the copy chain now holds the 4-byte field value, as does the
                // shift destination, so all of them take the field's type.
                foreach (var move in movesFromBufferedCallResult)
                    ((LocalVariable)move.Destination!).Type = field.FieldType;
                // Removing the shift amount leaves a two-operand move from the top local of the
                // chain to the destination.
                shift.OpCode = OpCode.Move;
                shift.Operands.RemoveAt(2);
                destination.Type = field.FieldType;
                replacedAny = true;
            }
            return replacedAny;

            // Accepts both signed and unsigned 32-bit integers; a null type gives false.
            static bool IsInt32(TypeAnalysisContext? type) => type?.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4;

            static FieldAnalysisContext? FindExactInlineField(TypeAnalysisContext owner, long offset)
            {
                // A generic instance may have no static subject field recorded
                // (its own context has no `asType`/`realType`), while the
                // allocation-time computed layout is keyed and populated by the
                // canonical definition. Reusing that private layout for every
                // instantiation would corrupt unrelated concrete sizes, so consult
                // it only when the definition has a singly-determined layout.
                if (GenericFieldLayout.NeedsComputedLayout(owner))
                {
                    var layout = GenericFieldLayout.Get(owner);
                    if (layout is null || layout.WidthsAreStoodIn)
                        return null;
                    // Exactly one placement must start at the offset and be 4 bytes wide; no
                    // placement, or several at one offset, returns null.
                    var placements = layout.Fields.Where(p => p.Offset == offset).ToArray();
                    if (placements.Length != 1 || placements[0].Size != 4)
                        return null;
                    // `DefinitionField` may be the definition's own placement
                    // context (for example `T field`) even when `Type` is currently
                    // consulted through a generic instance. The transform must attach
                    // the declared field, and only for the consultant's actual
                    // closed-generic instantiation; never the raw placement.
                    var declaredField = placements[0].DefinitionField;
                    return owner is GenericInstanceTypeAnalysisContext generic ?
                        declaredField.MakeConcreteGenericField(generic.GenericArguments) :
                        declaredField;
                }

                // Declared-layout path over instance fields. It gives up on any field without
                // backing data or with an unreadable or negative offset, and when two fields share
                // the requested offset.
                FieldAnalysisContext? match = null;
                foreach (var field in owner.Fields)
                {
                    if (field.IsStatic)
                        continue;
                    if (field.BackingData is null)
                        return null;
                    int fieldOffset;
                    // Reading Offset can throw. A failure rejects the whole type; it does not just
                    // skip that field.
                    try
                    {
                        fieldOffset = field.Offset;
                    }
                    catch
                    {
                        return null;
                    }
                    if (fieldOffset < 0)
                        return null;
                    if (fieldOffset != offset)
                        continue;
                    if (match is not null)
                        return null;
                    match = field;
                }

                return match;
            }

            // A call keeps its target in operand 0 and its destination in operand 1, while other
            // instructions write operand 0. This finds the write slot so that it is not counted as
            // a read.
            static bool IsDefinitionOperand(Instruction row, int index, LocalVariable local) => index == (row.OpCode == OpCode.Call ? 1 : 0) && ReferenceEquals(row.Destination, local);
            // True when the operand reads the local directly, through a memory base or index, as a
            // field reference's local, or inside an address-of wrapper.
            static bool Mentions(object? operand, LocalVariable local) => operand switch
            {
                LocalVariable operandLocal => ReferenceEquals(operandLocal, local),
                MemoryOperand memory => Mentions(memory.Base, local) || Mentions(memory.Index, local),
                FieldReference field => ReferenceEquals(field.Local, local),
                AddressOfOperand address => Mentions(address.Value, local),
                _ => false
            };

            // Scans every operand of every instruction. Apart from the local's own write slot, a
            // mention is allowed only as the bare operand 1 of the expected transfer. A local that
            // is never read also passes.
            bool IsSingleResultConsumedByTransfer(LocalVariable opaqueHalf, Instruction expectedTransfer)
            {
                foreach (var consumer in instructions)
                {
                    foreach (var operand in consumer.Operands.Select((value, index) => new { value, index }))
                    {
                        if (!Mentions(operand.value, opaqueHalf) || IsDefinitionOperand(consumer, operand.index, opaqueHalf))
                            continue;
                        if (ReferenceEquals(consumer, expectedTransfer) && operand.index == 1 && ReferenceEquals(operand.value, opaqueHalf))
                            continue;
                        return false;
                    }
                }
                return true;
            }

            // Within one block, positions are compared. Across blocks, the first block must
            // dominate the second. An instruction that is in no block gives false.
            bool IsDefinitionBefore(Instruction first, Instruction second)
            {
                var firstBlock = graph.FindBlockByInstruction(first);
                var secondBlock = graph.FindBlockByInstruction(second);
                if (firstBlock is null || secondBlock is null)
                    return false;
                if (!ReferenceEquals(firstBlock, secondBlock))
                    return (dominance ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(firstBlock, secondBlock);
                return firstBlock.Instructions.IndexOf(first) < firstBlock.Instructions.IndexOf(second);
            }

            // Recursively proves that every read of the local takes the value whole as 32 bits. A
            // revisit on the current path fails, which stops copy cycles. The local is removed
            // again on success so that sibling paths reaching it can check it too. A local with no
            // reads fails, because sawUse stays false.
            bool UsesConfirmedLocal(LocalVariable local, HashSet<LocalVariable> visited)
            {
                if (!visited.Add(local))
                    return false;

                var sawUse = false;
                foreach (var row in instructions)
                {
                    foreach (var operand in row.Operands.Select((value, index) => new { value, index }))
                    {
                        if (!Mentions(operand.value, local) || IsDefinitionOperand(row, operand.index, local))
                            continue;
                        sawUse = true;

                        // Every confirmed read must be dominated by the local's definition.
                        if (!definitions.TryGetValue(local, out var localDefinition) || !IsDefinitionBefore(localDefinition, row))
                            return false;

                        // A use nested inside a memory address or a field base is an address
                        // computation, not a value read, so it is rejected.
                        if (!ReferenceEquals(operand.value, local))
                            return false;

                        // A plain copy at the source slot is accepted in two cases. It may feed a
                        // single-defined local through a native register copy whose own uses all
                        // pass. It may also store into a 4-byte memory slot or a 4-byte int field.
                        if (row.OpCode == OpCode.Move && operand.index == 1 && !row.NumericConversion.HasValue && !row.WidthExtension.HasValue)
                        {
                            if (row.Destination is LocalVariable next && nativeCopy(row) &&
                                definitions.TryGetValue(next, out var nextDefinition) && ReferenceEquals(nextDefinition, row) &&
                                UsesConfirmedLocal(next, visited))
                                continue;

                            if (row.Destination is MemoryOperand { ValueSize: 4 })
                                continue;
                            if (row.Destination is FieldReference { Access: { Item2: 4 } } destinationField && IsInt32(destinationField.Field.FieldType))
                                continue;
                        }

                        if (row.OpCode is OpCode.Call or OpCode.CallVoid)
                        {
                            // The call may also carry a hidden return-buffer argument
                            // appended by the compiler rather than supplied by source.
                            // Only the width of a confirmed source parameter is
                            // safe to retype here.
                            if (!bufferedCalls.Contains(row) && row.Operands[0] is MethodAnalysisContext { } called)
                            {
                                // Maps the operand position to a parameter index. Call skips the
                                // target and destination, CallVoid only the target, and an
                                // instance method skips one more slot. Example: operand 3 of an
                                // instance Call gives 3 - 2 - 1 = 0, the first parameter.
                                var parameterOperand = operand.index - (row.OpCode == OpCode.Call ? 2 : 1) - (called.IsStatic ? 0 : 1);
                                if (parameterOperand >= 0 && parameterOperand < called.Parameters.Count && IsInt32(called.Parameters[parameterOperand].ParameterType))
                                    continue;
                            }
                        }

                        // Any other kind of use, such as arithmetic or a call parameter that is
                        // not int, blocks the transform.
                        return false;
                    }
                }

                visited.Remove(local);
                return sawUse;
            }
        }
    }

    /// <summary>
    /// Opt-in survey probe: counts the two-cycles a sequential lowering of a
    /// block's move phis could turn into clobbers. Static state, so it is safe
    /// to call from the parallel per-function analysis.
    /// </summary>
    public static class ParallelCopyProbe
    {
        /// <summary>
        /// Read once when the type initialises. The probe is on whenever the variable exists,
        /// whatever its value.
        /// </summary>
        public static readonly bool Enabled = Environment.GetEnvironmentVariable("CPP2IL_PARALLEL_COPY_PROBE") != null;

        /// <summary>
        /// Counters shared across threads; Note and NoteBlock change them only through
        /// Interlocked.Increment.
        /// </summary>
        private static int _edges, _interfering, _cycles, _crossRegisterCycles, _blockCycles;

        /// <summary>
        /// Per-block variant: each call counts at most one block, when some two moves swap each
        /// other, as in a = b with b = a. Fewer than two moves cannot form such a cycle.
        /// </summary>
        public static void NoteBlock(List<Instruction> moves)
        {
            if (moves.Count < 2)
                return;

            // Maps each destination to its source by reference; for a duplicate destination the
            // last source wins.
            var map = new Dictionary<object, object>(Identity.Instance);
            foreach (var m in moves)
                map[m.Operands[0]] = m.Operands[1];

            foreach (var m in moves)
                if (map.TryGetValue(m.Operands[1], out var read) && read == m.Operands[0])
                {
                    Interlocked.Increment(ref _blockCycles);
                    return;
                }
        }

        /// <summary>
        /// Counts one edge for each move group of two or more. It then adds at most one increment
        /// each for interference, a two-cycle, and a two-cycle between different registers.
        /// </summary>
        public static void Note(List<Instruction> moves)
        {
            if (moves.Count < 2)
                return;
            Interlocked.Increment(ref _edges);

            // Reference identity: ISIL locals override Equals/GetHashCode as
            // structural equality, which would merge distinct values.
            var map = new Dictionary<object, object>(Identity.Instance);
            foreach (var m in moves)
                map[m.Operands[0]] = m.Operands[1];

            bool interfering = false, cycle = false, crossRegisterCycle = false;
            foreach (var m in moves)
            {
                // Interference means some move reads a value that is also a destination in the
                // group, so the order of the moves matters.
                if (!map.ContainsKey(m.Operands[1]))
                    continue;
                interfering = true;

                // A two-cycle is found when this move's source is itself written from this move's
                // destination.
                if (map[m.Operands[1]] != m.Operands[0])
                    continue;
                cycle = true;
                // Compares the register numbers of both locals. Only locals are examined, so a
                // cycle involving other operand kinds never counts as cross-register.
                if (m.Operands[0] is LocalVariable a && m.Operands[1] is LocalVariable b && a.Register.Number != b.Register.Number)
                    crossRegisterCycle = true;
            }

            if (interfering)
                Interlocked.Increment(ref _interfering);
            if (cycle)
                Interlocked.Increment(ref _cycles);
            if (crossRegisterCycle)
                Interlocked.Increment(ref _crossRegisterCycles);
        }

        /// <summary>
        /// Compares by object identity with the runtime identity hash, ignoring any overridden
        /// Equals or GetHashCode.
        /// </summary>
        private sealed class Identity : IEqualityComparer<object>
        {
            public static readonly Identity Instance = new();

            bool IEqualityComparer<object>.Equals(object? left, object? right) => ReferenceEquals(left, right);
            int IEqualityComparer<object>.GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Writes all five counters on one line to standard error and leaves them unchanged.
        /// </summary>
        public static void Report() => Console.Error.WriteLine(
            $"PARALLELCOPY edges={_edges} interfering={_interfering} " +
            $"twoCycles={_cycles} crossRegisterTwoCycles={_crossRegisterCycles} " +
            $"perBlockTwoCycles={_blockCycles}");
    }
}
