/*
 * Widens the source of lifted x86 shifts so that a shift of a narrow value is done at 64 bits.
 * Record runs while a method's ISIL is being built: it checks the shift row and the move row at
 * the address TryWindow reports, then stores the shift's address, opcode and register name per
 * method. Run later reads that table and passes it to RunTyped, so Record must have run for the
 * same context first. RunTyped edits matching typed instructions in the control flow graph: it
 * inserts a widening move into a new local and renumbers instruction indices.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.InstructionSets;

internal static partial class NativeZeroExtendedShiftRecovery
{
    /// <summary>
    /// Keyed weakly by method context, so an entry lives only as long as its context. Each entry
    /// maps a shift's native address to the opcode and register name that Record checked.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext,
            Dictionary<ulong, (OpCode OpCode, string Source)>>
        Proven = new();

    internal static bool Record(MethodAnalysisContext context, IReadOnlyList<Iced.Intel.Instruction> body, int index,
        List<Cpp2IL.Core.ISIL.Instruction> rows, List<ulong> addresses, ISet<ulong> entries, bool closedEntries)
    {
        // A false closedEntries flag, row and address lists of different lengths, or no window
        // from TryWindow all reject at once, with nothing recorded.
        if (!closedEntries || rows.Count != addresses.Count ||
            !TryWindow(body, index, entries, out int producer))
        {
            return false;
        }

        Iced.Intel.Instruction shift = body[index];
        // Exactly one ISIL row must come from the shift's address; zero or several rows reject it.
        int[] shiftRows = Enumerable.Range(0, rows.Count).Where(i => addresses[i] == shift.IP).ToArray();
        if (shiftRows.Length != 1)
        {
            return false;
        }

        int row = shiftRows[0];
        Cpp2IL.Core.ISIL.Instruction shifted = rows[row];
        // shl must lift to ShiftLeft and any other mnemonic to ShiftRight. The shift must be an
        // in-place register shift of the x86 destination register with no float or conversion tag,
        // and exactly one earlier row at the producer's address must be a two-operand Move into
        // that same register.
        if (!(shifted.OpCode is OpCode.ShiftLeft or OpCode.ShiftRight) ||
            shift.Mnemonic == Mnemonic.Shl != (shifted.OpCode == OpCode.ShiftLeft) ||
            shifted.Operands.Count != 3 ||
            shifted.Operands[0] is not Cpp2IL.Core.ISIL.Register target ||
            shifted.Operands[1] is not Cpp2IL.Core.ISIL.Register source ||
            !target.Equals(source) ||
            source.Name != X86Utils.GetRegisterName(shift.Op0Register) ||
            shifted.FloatingDomain is not null || shifted.NumericConversion.HasValue ||
            Enumerable.Range(0, row).Where(i =>
                addresses[i] == body[producer].IP && rows[i].OpCode == OpCode.Move &&
                rows[i].Operands.Count == 2 && rows[i].Operands[0] is Cpp2IL.Core.ISIL.Register extendedTarget &&
                extendedTarget.Equals(source)).ToArray().Length != 1)
        {
            return false;
        }

        // A later Record for the same address overwrites the earlier entry.
        Proven.GetOrCreateValue(context)[shift.IP] = (shifted.OpCode, source.Name);
        return true;
    }

    internal static void Run(MethodAnalysisContext context)
    {
        // Does nothing when no shift was recorded for this method or it has no graph yet.
        if (!Proven.TryGetValue(context, out var proven) || context.ControlFlowGraph is not { } graph)
        {
            return;
        }

        RunTyped(graph, proven, context.AppContext.SystemTypes.SystemUInt32Type,
            context.AppContext.SystemTypes.SystemUInt64Type);
    }

    internal static int RunTyped(ISILControlFlowGraph graph,
        IReadOnlyDictionary<ulong, (OpCode OpCode, string Source)> proven,
        TypeAnalysisContext narrow, TypeAnalysisContext wide)
    {
        // Instructions nested as operands of other rows are skipped below, since inserting a move
        // before them in a block would be wrong.
        var operands = new HashSet<Cpp2IL.Core.ISIL.Instruction>(graph.Instructions.SelectMany(row => row.Operands).OfType<Cpp2IL.Core.ISIL.Instruction>());
        int repaired = 0;
        foreach (Cpp2IL.Core.Graphs.Block block in graph.Blocks)
        {
            for (int i = 0; i < block.Instructions.Count; i++)
            {
                Cpp2IL.Core.ISIL.Instruction shifted = block.Instructions[i];
                // Every check must hold. The target must be a non-parameter, non-this local of the
                // recorded register, untyped or integral. The source must be a different, typed,
                // integral local that is not a carrier made on an earlier pass.
                if (!proven.TryGetValue(shifted.Address, out var expected) ||
                    shifted.OpCode != expected.OpCode || shifted.Operands.Count != 3 ||
                    operands.Contains(shifted) ||
                    shifted.FloatingDomain is not null || shifted.NumericConversion.HasValue ||
                    shifted.Operands[0] is not LocalVariable target ||
                    target.Register.Name != expected.Source ||
                    target.ParameterIndex >= 0 || target.IsThis ||
                    target.Type is not null && !Integral(target.Type.Type) ||
                    shifted.Operands[1] is not LocalVariable narrowSource ||
                    narrowSource.Type is null || ReferenceEquals(narrowSource, target) ||
                    narrowSource.TypeFromSiblingSlotVersion ||
                    !Integral(narrowSource.Type.Type) ||
                    narrowSource.Register.Name.StartsWith("NATIVE_WIDE_SHIFT_", StringComparison.Ordinal))
                {
                    continue;
                }

                // For example, a shift at 0x1000 on the first repair gets the register name
                // NATIVE_WIDE_SHIFT_1000_0; the counter keeps names distinct.
                LocalVariable carrier = new("nativeWideShift", new(null, "NATIVE_WIDE_SHIFT_" + shifted.Address.ToString("X") + "_" + repaired, -1), wide);
                Cpp2IL.Core.ISIL.Instruction extend = new(shifted.Index, OpCode.Move, carrier, narrowSource)
                {
                    Address = shifted.Address,
                    NumericConversion = (wide, narrow)
                };
                shifted.Operands[1] = carrier;
                // A target already typed as I8 or U8 keeps its type; any other target becomes the
                // wide type.
                if (target.Type?.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8))
                {
                    target.Type = wide;
                }

                // The move goes just before the shift, and i now points at the shift, so the
                // loop's increment steps past it.
                block.Instructions.Insert(i++, extend);
                repaired++;
            }
        }

        // Each inserted move copied the shift's Index, so all indices are renumbered from zero in
        // graph.Instructions order.
        if (repaired != 0)
        {
            var graphInstructions = graph.Instructions;
            for (int i = 0; i < graphInstructions.Count; i++)
            {
                graphInstructions[i].Index = i;
            }
        }

        return repaired;
    }

    /// <summary>
    /// Covers bool, char, the signed and unsigned 8- to 64-bit integers, and enums.
    /// </summary>
    internal static bool Integral(Il2CppTypeEnum type) =>
        type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or
            Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or
            Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or
            Il2CppTypeEnum.IL2CPP_TYPE_ENUM;
}
