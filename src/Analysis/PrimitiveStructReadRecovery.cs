/*
 * Retypes int-returning x64 methods whose arithmetic reads the low 32 bits of 64-bit fields in a
 * by-value struct parameter. Run requires the scalar value model, a control-flow graph and a
 * parameter accepted by OriginalInput, then decodes the native instructions by address and hands
 * them to Rewrite. Rewrite first checks every non-nop row against its native instruction, using
 * ClosedArithmetic for mov/add/sub and DeclaredLowWord for field operands, and collects the reads.
 * Only after every row has passed does it change the graph, so any rejection leaves the method
 * untouched.
 */
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers 32-bit reads of 64-bit integer fields of a by-value struct parameter in small static x64 methods that
/// return int. The results are typed as int and each read becomes an explicit converting move into a new local.
/// </summary>
internal static class PrimitiveStructReadRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar) || method.ControlFlowGraph is not { } graph || OriginalInput(method) is not { } owner)
            return false;

        // When several decoded instructions share an address, only the first is kept; Rewrite
        // needs exactly one native instruction per non-nop row.
        var decoded = X86Utils.Iterate(method).GroupBy(n => n.IP).ToDictionary(g => g.Key, g => g.First());
        return Rewrite(graph, method.Locals, method.AppContext.SystemTypes.SystemInt32Type, owner.DefaultParameterType, decoded);
    }

    /// <summary>
    /// The single by-value struct parameter of a static, non-generic x64 method returning int, or null.
    /// </summary>
    internal static ParameterAnalysisContext? OriginalInput(MethodAnalysisContext method)
    {
        // A null Definition fails the parameterCount test and is rejected. The by-value size must
        // exceed 8 bytes: a struct of two longs (16) qualifies, but a struct holding one long (8)
        // does not.
        if (method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet || !CallFrameOutputRecovery.HasOriginalSignature(method) || !method.IsStatic || method.Definition?.parameterCount != 1 || method.Parameters is not { Count: 1 } parameters || parameters[0] is not { DefaultParameterType.Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE } input || X64CallingConventionResolver.GetByValueSize(input.DefaultParameterType) <= 8 || method.GenericParameters.Count != 0 || input.DefaultParameterType.GenericParameters.Count != 0 || method.DefaultReturnType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4)
            return null;

        return input;
    }

    //Only prefix-free 32-bit register mov/add/sub from r/m qualify. Any other mnemonic, operand class, width or
    //prefix keeps the method unchanged.
    internal static bool ClosedArithmetic(Instruction row, Iced.Intel.Instruction native) => row.NumericConversion == null && row.WidthExtension == null && row.Destination is LocalVariable && !native.HasLockPrefix && !native.HasRepPrefix && !native.HasRepnePrefix && native.SegmentPrefix == Iced.Intel.Register.None && native.OpMask == Iced.Intel.Register.None && native.Op0Kind == OpKind.Register && native.Op0Register.IsGPR32() && row.Operands.Count == (row.OpCode == OpCode.Move ? 2 : 3) && (row.OpCode == OpCode.Move && native.Code is Code.Mov_r32_rm32 || row.OpCode == OpCode.Add && native.Code is Code.Add_r32_rm32 || row.OpCode == OpCode.Subtract && native.Code is Code.Sub_r32_rm32);

    internal static FieldReference? DeclaredLowWord(object? operand, TypeAnalysisContext owner, Iced.Intel.Instruction native)
    {
        // Overlap example: for a long at offset 8, another long at 0 ends at 8 and does not
        // overlap [8, 16), but an int at 12 does and rejects the read. Any other instance field
        // whose size is not positive also rejects it. The native operand must use the same base
        // register and displacement, have no index and be 4 bytes wide.
        if (operand is not FieldReference { Origin: { Base: LocalVariable local, Index: null, Scale: 0, ValueSize: 4 } origin, Root: { Field: { BackingData: { } } fieldContext } reference} || local.Type != owner || local.ParameterIndex != 0 || local.IsThis || reference.Local != local || reference.Offset != origin.Addend || fieldContext.OverrideFieldType != null || fieldContext.OverrideAttributes != null || fieldContext.OverrideOffset != null || fieldContext.DefaultOffset != origin.Addend || (owner.Attributes & System.Reflection.TypeAttributes.LayoutMask) == System.Reflection.TypeAttributes.ExplicitLayout || owner.Fields.Any(other => other != fieldContext && !other.IsStatic && (MemoryScalarRecovery.Size(other.FieldType.Type) <= 0 || other.Offset < fieldContext.Offset + 8 && fieldContext.Offset < other.Offset + MemoryScalarRecovery.Size(other.FieldType.Type))) || fieldContext.IsStatic || !fieldContext.Attributes.HasFlag(System.Reflection.FieldAttributes.Public) || fieldContext.DeclaringType != owner || fieldContext.FieldType.Type is not (LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I8 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U8) || native.MemoryIndex != Iced.Intel.Register.None || native.MemorySize.GetInfo().Size != 4 || (long)native.MemoryDisplacement64 != origin.Addend || !string.Equals(native.MemoryBase.ToString(), local.Register.Name, StringComparison.OrdinalIgnoreCase))
            return null;
        // The result names the same field, local and offset, and NativeWidth 8 records the field's
        // full width while the read itself is 4 bytes.
        return new(fieldContext, local, reference.Offset, null) {NativeWidth = 8};
    }

    internal static bool Rewrite(ISILControlFlowGraph graph, List<LocalVariable> locals, TypeAnalysisContext int32, TypeAnalysisContext owner, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native)
    {
        var rows = graph.Instructions.Where(row => row.OpCode != OpCode.Nop).ToArray();
        // Example: three arithmetic rows plus one return need exactly four decoded instructions;
        // exceptional entries, an empty body or a second return reject the method.
        if (graph.ExceptionalEntries.Count > 0 || rows.Length == 0 || rows.Count(row => row.OpCode == OpCode.Return) != 1 || native.Count != rows.Length)
            return false;

        // Reads are only collected in this loop; nothing is modified until every row has passed.
        List<(Instruction Row, int Operand, FieldReference Source)> reads = [];
        foreach (var row in rows)
        {
            if (!native.TryGetValue(row.Address, out var decoded))
                return false;

            if (row.OpCode == OpCode.Return)
            {
                // The single return must be retnq of the local held in rax, and that local must be
                // the last one written by any row.
                if (decoded.Code != Code.Retnq || row.Operands is not [LocalVariable returned] || !string.Equals(returned.Register.Name, "rax", StringComparison.OrdinalIgnoreCase) || rows.LastOrDefault(producer => producer.Destination is LocalVariable)?.Destination != returned)
                    return false;
                continue;
            }

            // ClosedArithmetic runs first, which guarantees the cast. The native destination is a
            // 32-bit register, so its full register (eax gives rax) is compared with the row's
            // destination register name.
            if (!ClosedArithmetic(row, decoded) || !string.Equals(decoded.Op0Register.GetFullRegister().ToString(), ((LocalVariable)row.Destination!).Register.Name, StringComparison.OrdinalIgnoreCase))
                return false;

            for (var operand = 1; operand < row.Operands.Count; operand++)
            {
                if (row.Operands[operand] is LocalVariable local)
                {
                    // A local operand must be written by an earlier row in graph order; a register
                    // that no row has set rejects the method.
                    if (!rows.TakeWhile(producer => producer != row).Any(producer => producer.Destination == local))
                        return false;
                    continue;
                }
                if (DeclaredLowWord(row.Operands[operand], owner, decoded) is not { } field)
                    return false;
                reads.Add((row, operand, field));
            }
        }

        if (reads.Count == 0)
            return false;

        // Every local written by any row becomes int, including the returned one.
        foreach (var kv in rows.Where(row => row.Destination is LocalVariable))
            ((LocalVariable)kv.Destination!).Type = int32;
        foreach (var (row, operand, source) in reads)
        {
            // Names are built from locals.Count, which grows with each Add, so temporaries stay
            // distinct: with 5 locals the first is scalar_member_5 and the next is
            // scalar_member_6.
            var temporary = new LocalVariable("scalar_member_" + locals.Count, new Register(null, "scalar_member_" + locals.Count), int32);
            locals.Add(temporary);
            // The move keeps the row's index and address and carries a conversion from the field's
            // long or ulong type to int.
            var insertion = new Instruction(row.Index, OpCode.Move, temporary, source) {Address = row.Address, NumericConversion = (int32, source.Field.FieldType), PreservesReadTiming = true};
            var block = graph.FindBlockByInstruction(row)!;
            // Inserting directly before the row places the read ahead of its only use, and the row
            // then reads the temporary instead of the field.
            block.Instructions.Insert(block.Instructions.IndexOf(row), insertion);
            row.Operands[operand] = temporary;
        }
        return true;
    }
}
