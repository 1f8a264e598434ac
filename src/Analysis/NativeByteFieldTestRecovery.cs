using System;
using System.Collections.Generic;
using System.Linq;

using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

using Iced.Intel;

using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

using Instruction = Cpp2IL.Core.ISIL.Instruction;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers a boolean field read that native code performs as a 32-bit word load, a right shift by a
/// whole byte and a test of the low byte. Returns whether anything changed.
/// </summary>
internal static class NativeByteFieldTestRecovery
{
    internal static bool Run(MethodAnalysisContext method, List<Instruction> rows)
    {
        if (method.AppContext.Binary is not PE binary || binary.is32Bit || method.ControlFlowGraph is not { } graph)
            return false;

        return Run(graph, rows, row =>
        {
            if (row.Address == 0
                || !binary.TryMapVirtualAddressToRaw(row.Address, out var raw))
                return default;
            var span = binary.GetRawBinaryContent();
            if (raw < 0 || raw > span.Length - 15)
                return default;
            var decoder = Decoder.Create(64, new ByteArrayCodeReader(span.Slice((int)raw, 15).ToArray()));
            decoder.IP = row.Address;
            return decoder.Decode();
        }, out _);
    }

    internal static bool Run(ISILControlFlowGraph graph, List<Instruction> rows,
        Func<Instruction, NativeInstruction> native, out string reason)
    {
        reason = "no-shift";
        var shifts = rows.Where(i => i.OpCode == OpCode.ShiftRight).ToArray();
        if (shifts.Length == 0)
            return false;

        var changed = false;

        // The single defining row of every local that is written exactly once.
        var sole = rows.Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        IEnumerable<Instruction> Uses(LocalVariable local, Instruction definition) => rows.Where(row
            => row.Operands.Select((operand, index) => (Operand: operand, Index: index))
                .Any(sp => Mentions(sp.Operand, local)
                    && !(ReferenceEquals(row, definition) && sp.Index == 0)));

        foreach (var shift in shifts)
        {
            reason = "shape";
            if (shift.Operands.Count != 3
                || shift.Destination is not LocalVariable bit
                || shift.Operands[1] is not LocalVariable source
                || !sole.TryGetValue(bit, out var producer) || !ReferenceEquals(producer, shift)
                || !sole.TryGetValue(source, out var load)
                || load.OpCode != OpCode.Move || load.Operands.Count != 2
                || load.NumericConversion != null || load.WidthExtension != null)
                continue;

            // The loaded operand is either a raw memory access or a plain field reference on a local,
            // which is turned back into the equivalent memory access.
            MemoryOperand? derivation = load.Operands[1] switch
            {
                MemoryOperand direct => direct,
                FieldReference { Parent: null, Origin: not null, Local: { } local, Access: { } access }
                    => new MemoryOperand(local, null, access.Item1, 0, access.Item2),
                _ => null
            };
            if (!derivation.HasValue)
                continue;

            var memory = derivation.Value;
            if (memory.Base is not LocalVariable byteBase || byteBase.Type is not { } owner
                || memory.ValueSize != 4 || memory.Index != null || memory.Scale != 0
                || owner is not { IsValueType: true, IsEnumType: false }
                || owner is WrappedTypeAnalysisContext
                || memory.Addend < 0 || memory.Addend >= int.MaxValue - 3)
                continue;

            // The loaded word must feed only the shift, and the shifted value only a compare against zero.
            reason = "exclusive-use";
            var bitUses = Uses(bit, shift).ToArray();
            var loadUses = Uses(source, load).ToArray();
            if (loadUses is not [{ } onlyShift] || !ReferenceEquals(onlyShift, shift)
                || bitUses is not [{ } test]
                || test.OpCode != OpCode.CheckEqual || test.Operands.Count != 3
                || test.Operands[1] != bit || !Zero(test.Operands[2]))
                continue;

            // The native code must be a 32-bit load, a shift by a whole byte and a test of the low byte
            // of the shifted register, back to back.
            reason = "native-shape";
            var oldLoad = native(load);
            var oldShift = native(shift);
            var test32 = native(test);
            if (!Ordinary(oldLoad) || !Ordinary(oldShift) || !Ordinary(test32)
                || oldLoad.Code != Code.Mov_r32_rm32 || oldLoad.Op1Kind != OpKind.Memory
                || oldLoad.MemoryIndex != Register.None || !oldLoad.MemoryBase.IsGPR64()
                || (long)oldLoad.MemoryDisplacement64 != memory.Addend
                || X86Utils.GetRegisterName(oldLoad.MemoryBase) != byteBase.Register.Name
                || X86Utils.GetRegisterName(oldLoad.Op0Register) != source.Register.Name
                || oldShift.Code != Code.Shr_rm32_imm8
                || oldShift.Op0Kind != OpKind.Register
                || oldShift.Op0Register != oldLoad.Op0Register
                || oldShift.Immediate8 is not (8 or 16 or 24)
                || !Amount(shift.Operands[2], oldShift.Immediate8)
                || X86Utils.GetRegisterName(oldShift.Op0Register) != bit.Register.Name
                || test32.Code != Code.Test_rm8_r8
                || test32.Op0Kind != OpKind.Register || test32.Op1Kind != OpKind.Register
                || test32.Op0Register != test32.Op1Register
                || test32.Op0Register is Register.AH or Register.CH or Register.DH or Register.BH
                || test32.Op0Register.GetFullRegister() != oldShift.Op0Register.GetFullRegister()
                || oldLoad.NextIP != oldShift.IP || oldShift.NextIP != test32.IP)
                continue;
            reason = "flow";
            var block = graph.FindBlockByInstruction(load);
            // All three rows must sit in one block, in order.
            if (block == null
                || graph.FindBlockByInstruction(shift) != block
                || graph.FindBlockByInstruction(test) != block
                || block.Instructions.IndexOf(load) >= block.Instructions.IndexOf(shift)
                || block.Instructions.IndexOf(shift) >= block.Instructions.IndexOf(test))
                continue;

            // The tested byte must lie inside a value type of known layout, in exactly one public
            // boolean field that starts at that byte.
            reason = "layout";
            var target = memory.Addend + oldShift.Immediate8 / 8;
            if (!GenericFieldLayout.NeedsComputedLayout(owner)
                && GenericFieldLayout.TryGetInlineSizeAndAlignment(owner, 8, 0, false,
                    out var extent, out _)
                && memory.Addend + 4 <= extent)
            {
                // Every instance field whose extent covers the tested byte.
                var byOffset = new List<FieldAnalysisContext>();
                var layoutKnown = true;
                foreach (var field in owner.Fields.Where(f => !f.IsStatic))
                {
                    if (field.BackingData == null) { layoutKnown = false; break; }
                    int start;
                    try { start = field.Offset; }
                    catch { layoutKnown = false; break; }
                    // A field of unknown offset or size makes the layout unprovable.
                    if (start < 0 || !GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, 8, 0, false, out var width, out _)) { layoutKnown = false; break; }
                    if (start <= target && target < (long)start + width)
                        byOffset.Add(field);
                }
                if (layoutKnown && byOffset is [{ } contained]
                    && contained.Offset == target
                    && contained.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN)
                {
                    reason = "accessibility";
                    // Only public fields are rewritten.
                    if ((contained.Attributes & System.Reflection.FieldAttributes.FieldAccessMask)
                        != System.Reflection.FieldAttributes.Public)
                        continue;
                    // Read the field directly, keeping the timing of the original read, and turn the
                    // shift into a plain move of the read value; the compare stays as it is.
                    load.Operands[1] = new FieldReference(contained, byteBase, (int)target)
                    {
                        NativeWidth = 1,
                        ResolvedAgainst = owner
                    };
                    load.PreservesReadTiming = true;
                    source.Type = contained.FieldType;
                    shift.OpCode = OpCode.Move;
                    shift.Operands.RemoveAt(2);
                    bit.Type = contained.FieldType;
                    changed = true;
                    reason = "recovered";
                }
            }
        }
        return changed;
    }

    private static bool Ordinary(NativeInstruction native)
        => !native.IsInvalid && native.IP != 0 && !native.HasLockPrefix
            && !native.HasRepPrefix && !native.HasRepnePrefix
            && native.SegmentPrefix == Register.None;

    private static bool Zero(object? operand) => operand is 0 or 0L or 0U or 0UL;

    private static bool Amount(object? operand, int expected)
        => operand is int i && i == expected || operand is long l && l == expected
            || operand is uint u && u == (uint)expected || operand is ulong v && v == (ulong)expected;

    private static bool Mentions(object? operand, LocalVariable local)
        => operand switch
        {
            LocalVariable l => ReferenceEquals(l, local),
            FieldReference f => ReferenceEquals(f.Local, local),
            AddressOfOperand a => Mentions(a.Value, local),
            MemoryOperand m => m.Base != null && Mentions(m.Base, local)
                || m.Index != null && Mentions(m.Index, local),
            _ => false
        };
}
