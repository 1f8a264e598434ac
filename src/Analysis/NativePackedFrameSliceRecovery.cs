/*
 * Rewrites one instruction pattern on 64-bit PE binaries. The pattern is an 8-byte movsd load from
 * a value-type local, stored with movsd to an RSP/RBP frame slot, reloaded with mov into a general
 * register and shifted right by 32, whose result is the sole argument of one static call. The
 * first Run checks cheaply for a shift by 32 and an 8-byte frame read, then maps native
 * instructions by IP and calls the second Run. That overload walks each shift back through three
 * single-definition moves and matches every row to its native instruction, block order and
 * register hops. It then requires one public I4/U4 enum field starting at Addend+4. On success it
 * inserts a 4-byte field read after the load, turns the shift into a move of that read, and stops;
 * reason names the last check stage reached.
 */
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the high 32-bit enum lane of an 8-byte value-type load that is spilled to the stack frame,
/// reloaded into a general register and shifted right by 32, when the result feeds exactly one static call.
/// </summary>
internal static class NativePackedFrameSliceRecovery
{
    /// <summary>
    /// Returns false before building the native map unless the binary is 64-bit PE with a graph,
    /// some three-operand ShiftRight uses 32, and some plain move reads a stack local whose operand
    /// 1 has recorded width 8.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, List<Instruction> rows)
    {
        if (method.AppContext.Binary is not PE pe || pe.is32Bit || method.ControlFlowGraph is not { } graph ||
            !rows.Any(static i => i.OpCode == OpCode.ShiftRight && i.Operands.Count == 3 && Amount(i.Operands[2])) ||
            !rows.Any(i => Plain(i) && i.Operands[1] is LocalVariable { } local &&
                           ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _) &&
                           method.FrameAccessWidths.GetValueOrDefault((i, 1)) == 8))
            return false;
        return Run(graph, rows, Cpp2IL.Core.Utils.X86Utils.Iterate(method).ToDictionary(static i => i.IP), method.FrameAccessWidths,
            method.Locals, out _);
    }

    internal static bool Run(ISILControlFlowGraph graph, List<Instruction> rows, IReadOnlyDictionary<ulong, NativeInstruction> native,
        IReadOnlyDictionary<(Instruction, int), int> widths, List<LocalVariable> locals, out string reason)
    {
        // Stays "no-shift" only when rows hold no ShiftRight at all.
        reason = "no-shift";
        // Keeps only locals written exactly once, so each backward hop below names the one row
        // that defines it; a local written twice drops out and its chain fails at "shape".
        var definitions = rows.Where(static i => i.Destination is LocalVariable)
            .GroupBy(static i => (LocalVariable)i.Destination!).Where(static g => g.Count() == 1)
            .ToDictionary(static g => g.Key, static g => g.Single());
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        var exceptionEntries = graph.ExceptionalEntries.Select(static e => e.Item1.HandlerStart).ToArray();
        // Snapshotted because a successful rewrite inserts into rows, though it returns right
        // after.
        foreach (var shift in rows.Where(static i => i.OpCode == OpCode.ShiftRight).ToArray())
        {
            reason = "shape";
            // Chain shape is result = high >> 32, high = first, first = second, second = source.
            // Each link must be the single plain move defining it, and the shift must be result's
            // only definition.
            if (shift.Operands.Count != 3 || !Amount(shift.Operands[2]) || shift.Destination is not LocalVariable result ||
                shift.Operands[1] is not LocalVariable high || !PlainDefinition(high, out var highRow) ||
                highRow.Operands[1] is not LocalVariable first || !PlainDefinition(first, out var firstRow) ||
                firstRow.Operands[1] is not LocalVariable second || !PlainDefinition(second, out var secondRow) ||
                !definitions.TryGetValue(result, out var shiftDefinition) || shiftDefinition != shift)
                continue;

            var source = secondRow.Operands[1];
            // A parentless field reference with origin, local and access pair is rebuilt as a
            // memory operand, so both forms go through the same checks.
            MemoryOperand? owner = source is MemoryOperand reconstructed ? reconstructed :
                source is FieldReference { Parent: null, Origin: { } origin, Local: { } origLocal, Access: { } access }
                    ? new MemoryOperand(origLocal, null, access.Item1, 0, access.Item2)
                    : null;
            reason = "owner";
            // The addend cap 0x7FFFFFF7 keeps Addend + 8 at or below int.MaxValue (0x7FFFFFF7 + 8
            // = 0x7FFFFFFF), so the size check and the later (int)end cast cannot overflow.
            if (owner is not { } memory || memory.Base is not LocalVariable { Type: { } wrapper } source1 ||
                memory.ValueSize != 8 || memory.Index != null || memory.Scale != 0 ||
                wrapper is not { IsValueType: true, IsEnumType: false } ||
                wrapper is WrappedTypeAnalysisContext || memory.Addend is < 0 or > 0x7FFFFFF7)
                continue;

            reason = "native-load";
            // The load must be movsd xmm, [gpr64 + disp] with no index, displacement equal to the
            // addend, and register names matching the base local and second.
            if (!OrdinaryNative(secondRow, out var load) || load.Code != Code.Movsd_xmm_xmmm64 ||
                load.Op1Kind != OpKind.Memory || !load.MemoryBase.IsGPR64() || load.MemoryIndex != default ||
                (long)load.MemoryDisplacement64 != memory.Addend || !Named(source1, load.MemoryBase) ||
                !Named(second, load.Op0Register))
                continue;

            reason = "frame-transport";
            // Store, reload and shift must be three back-to-back native instructions (NextIP
            // links) over the same frame slot. The reload target must differ from the frame base
            // and is the register shifted by 32, and both frame accesses must have recorded width
            // 8.
            if (!OrdinaryNative(firstRow, out var move) || !OrdinaryNative(highRow, out var reload) ||
                !OrdinaryNative(shift, out var cast) || move.Code != Code.Movsd_xmmm64_xmm ||
                move.Op0Kind != OpKind.Memory || move.Op1Register != load.Op0Register ||
                move.MemoryBase is not (Register.RSP or Register.RBP) || move.MemoryIndex != default ||
                reload.Code != Code.Mov_r64_rm64 || reload.Op1Kind != OpKind.Memory ||
                reload.MemoryBase != move.MemoryBase || reload.MemoryIndex != default ||
                reload.MemoryDisplacement64 != move.MemoryDisplacement64 ||
                reload.Op0Register == reload.MemoryBase || !Named(high, reload.Op0Register) ||
                cast.Code != Code.Shr_rm64_imm8 || cast.Op0Kind != OpKind.Register ||
                cast.Op0Register != reload.Op0Register || cast.Immediate8 != 32 ||
                !Named(result, cast.Op0Register) || move.NextIP != reload.IP ||
                reload.NextIP != cast.IP || widths.GetValueOrDefault((firstRow, 0)) != 8 ||
                widths.GetValueOrDefault((highRow, 1)) != 8 ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(first, out _))
                continue;

            reason = "flow";
            var baseBlock = graph.FindBlockByInstruction(firstRow);
            if (!Precedes(secondRow, firstRow) ||
                !Precedes(firstRow, highRow) ||
                !Precedes(highRow, shift) || baseBlock != graph.FindBlockByInstruction(highRow) ||
                baseBlock != graph.FindBlockByInstruction(shift) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, load.IP, move.IP, load.Op0Register.GetFullRegister(), exceptionEntries, false) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, move.IP, reload.IP, move.MemoryBase, exceptionEntries, false) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, reload.IP, cast.IP, reload.Op0Register, exceptionEntries, false))
                continue;

            reason = "layout";
            // High lane start; for Addend 0x10 the read covers 0x10..0x17 and end is 0x14.
            var end = memory.Addend + 4;
            // The wrapper's size must be fixed and large enough to hold all eight bytes read.
            if (GenericFieldLayout.NeedsComputedLayout(wrapper) ||
                !GenericFieldLayout.TryGetInlineSizeAndAlignment(wrapper, 8, 0, false, out var wrapperSize, out _) ||
                memory.Addend + 8 > wrapperSize)
                continue;
            var overlapping = new List<FieldAnalysisContext>();
            var complete = true;
            // Any instance field without backing data, with a throwing or negative offset, or with
            // unknown size abandons the candidate, since overlaps could then not be ruled out.
            foreach (var field in wrapper.Fields.Where(static f => !f.IsStatic))
            {
                if (field.BackingData == null) { complete = false; break; }
                int fieldOffset;
                try { fieldOffset = field.Offset; } catch { complete = false; break; }
                if (fieldOffset < 0 || !GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, 8, 0, false,
                        out var fieldSize, out _)) { complete = false; break; }
                // Half-open overlap of [fieldOffset, fieldOffset+size) with [end, end+4); with end
                // 0x14, an 8-byte field at 0x10 overlaps because 0x10 < 0x18 and 0x14 < 0x18.
                if (fieldOffset < end + 4 && end < fieldOffset + fieldSize) overlapping.Add(field);
            }
            // Exactly one field may cover the high lane, and it must start exactly at end.
            if (!complete || overlapping is not [{ Offset: var targetOffset } targetField] || targetOffset != end)
                continue;

            reason = "enum-domain";
            if (!targetField.FieldType.IsEnumType ||
                targetField.FieldType.EnumUnderlyingType?.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
                (targetField.Attributes & FieldAttributes.FieldAccessMask) != FieldAttributes.Public)
                continue;

            reason = "consumer";
            // Every row mentioning result in any operand, except the shift's own destination slot.
            var consumers = rows.Where(row => row.Operands.Select(static (o, index) => (o, index))
                .Any(p => Mentions(p.o, result) && (!ReferenceEquals(row, shift) || p.index != 0))).ToArray();
            // The argument sits at operand 2 for Call and operand 1 for StaticCall; the single
            // parameter's type must match the enum field, and the shift must precede the call.
            if (consumers is not [{ OpCode: OpCode.Call or OpCode.StaticCall } consumer] ||
                consumer.Operands[0] is not MethodAnalysisContext { IsStatic: true, Parameters.Count: 1 } callMethod ||
                consumer.Operands.Count < (consumer.OpCode == OpCode.Call ? 3 : 2) ||
                consumer.Operands[consumer.OpCode == OpCode.Call ? 2 : 1] != result ||
                X64CallingConventionResolver.IsReturningAnOversizedStructure(callMethod) ||
                !ValueTypeStackBufferRecovery.SameSnapshotType(targetField.FieldType, callMethod.Parameters[0].ParameterType) ||
                !Precedes(shift, consumer))
                continue;

            var slice = new LocalVariable($"packed_slice_{secondRow.Index}_{locals.Count}", new(null, $"packed_slice_{locals.Count}", -1), targetField.FieldType);
            // The index is one past the current maximum, and the load's Address is copied so
            // native lookups for the new row find the load.
            var slicing = new Instruction(rows.Max(static i => i.Index) + 1, OpCode.Move, slice,
                new FieldReference(targetField, source1, (int)end) { NativeWidth = 4, ResolvedAgainst = wrapper })
            { Address = secondRow.Address, PreservesReadTiming = true };
            var block = graph.FindBlockByInstruction(secondRow)!;
            // Placed directly after the load in both the block and rows, so the lane is read at
            // the load's point, before the frame store and reload.
            block.Instructions.Insert(block.Instructions.IndexOf(secondRow) + 1, slicing);
            rows.Insert(rows.IndexOf(secondRow) + 1, slicing);
            locals.Add(slice);
            secondRow.PreservesReadTiming = true;
            // Dropping the shift amount leaves result = slice, a two-operand move.
            shift.OpCode = OpCode.Move;
            shift.Operands.RemoveAt(2);
            shift.Operands[1] = slice;
            // Retyped so result matches the enum parameter of the consuming call.
            result.Type = targetField.FieldType;
            reason = "recovered";
            return true;
        }
        return false;

        bool PlainDefinition(LocalVariable local, out Instruction row) => definitions.TryGetValue(local, out row!)
                                                                          && Plain(row);

        // Native lookup is by the row's Address, not its IP.
        bool OrdinaryNative(Instruction row, out NativeInstruction n) => native.TryGetValue(row.Address, out n)
                                                                        && Ordinary(n);

        // Across blocks, the first block must dominate the second; within one block, the first row
        // must have the smaller index.
        bool Precedes(Instruction a, Instruction b)
        {
            var block = graph.FindBlockByInstruction(a);
            var other = graph.FindBlockByInstruction(b);
            return block != null && other != null &&
                   (!ReferenceEquals(block, other) ? dominance.Dominates(block, other) :
                       block.Instructions.IndexOf(a) < block.Instructions.IndexOf(b));
        }
    }

    private static bool Plain(Instruction i) => i is
        { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null };

    /// <summary>
    /// Accepts the amount 32 boxed as int, long, uint or ulong.
    /// </summary>
    private static bool Amount(object? o) => o is 32 or 32L or 32U or 32UL;

    private static bool Named(LocalVariable l, Register r) => l.Register.Name == X86Utils.GetRegisterName(r);

    /// <summary>
    /// Rejects invalid decodes, IP 0, lock/rep/repne prefixes and segment overrides.
    /// </summary>
    private static bool Ordinary(NativeInstruction n) => !n.IsInvalid && n is { IP: not 0, HasLockPrefix: false, HasRepPrefix: false,
        HasRepnePrefix: false, SegmentPrefix: Register.None };

    /// <summary>
    /// Recurses through address-of and the base and index of memory operands; field references
    /// match on their local.
    /// </summary>
    private static bool Mentions(object? o, LocalVariable local) => o switch
    {
        LocalVariable l => l == local,
        FieldReference f => f.Local == local,
        AddressOfOperand a => Mentions(a.Value, local),
        MemoryOperand m => (m.Base != null && Mentions(m.Base, local)) || (m.Index != null && Mentions(m.Index, local)),
        _ => false,
    };
}
