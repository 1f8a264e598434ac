/*
 * For 64-bit PE methods on x86, finds ISIL moves that load a stack slot into a nonzero vector lane
 * and replaces the loaded value with a literal zero. Each candidate is matched to its decoded
 * native instruction, and FindZero supplies the index of an earlier native store. The result is
 * accepted only if that store and the lane load each map to exactly one ISIL move in the same
 * block. The stack offsets and native displacements must also agree, and the zero move must come
 * first. The ISIL row's operand is changed in place, and the method reports whether anything
 * changed.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>Replaces a vector-lane load from a stack buffer with a constant zero when an earlier native zero store is proved to cover that slot.</summary>
internal static partial class NativeAggregateLaneZeroRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is not PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet || method.ControlFlowGraph is not { } graph)
            return false;
        // Decoding is passed as a delegate so native bytes are disassembled only if at least one
        // candidate move exists.
        return Recover(graph, () => X86Utils.Iterate(method).ToArray());
    }

    internal static bool Recover(ISILControlFlowGraph graph, System.Func<Instruction[]> decode)
    {
        // Candidates are plain moves with no conversion or extension, whose destination is a
        // vector lane above zero and whose source resolves to a stack offset.
        var source = graph.Instructions
            .Where(r => r.OpCode == OpCode.Move && r.NumericConversion == null && r.WidthExtension == null &&
                r.Operands is { Count: 2 } o && o[0] is LocalVariable destination &&
                o[1] is LocalVariable value && X86VectorLanes.TrySplitName(destination.Register.Name, out _, out var sourceLane) &&
                sourceLane > 0 && ValueTypeStackBufferRecovery.TryGetStackOffset(value, out _)).ToArray();
        if (source.Length == 0) return false;
        // Handler start addresses of exceptional entries are collected once and handed to FindZero
        // for every candidate.
        var native = decode(); var targets = graph.ExceptionalEntries.Select(e => e.Item1.HandlerStart).ToArray(); var touched = false;
        foreach (var row in source)
        {
            var dst = (LocalVariable)row.Operands[0]; var value = (LocalVariable)row.Operands[1];
            X86VectorLanes.TrySplitName(dst.Register.Name, out var name, out var lane); var selected = Array.FindIndex(native, n => n.IP == row.Address);
            // The native instruction at the move's address must also write the same vector
            // register that the lane name refers to.
            if (FindZero(native, selected, lane, targets) is not { } store || X86Utils.GetRegisterName(native[selected].Op0Register) != name) continue;
            var block = graph.FindBlockByInstruction(row); var rows = block.Instructions.Where(r => r.Address == row.Address && r.OpCode == OpCode.Move && r.Operands is { Count: 2 } v && v[0] is LocalVariable target && v[1] is LocalVariable && target.Register.Name == name).ToArray();
            // Only a move of an integer zero of any of the four integer types counts as the zero
            // store.
            var zero = block.Instructions.Where(r => r.Address == native[store].IP && r.OpCode == OpCode.Move && r.Operands is { Count: 2 } v && v[0] is LocalVariable && v[1] switch { int n => n == 0, uint n => n == 0u, long n => n == 0L, ulong n => n == 0ul, _ => false }).ToArray();
            if (rows is not { Length: 1 } || zero is not { Length: 1 } || rows[0].Operands[1] is not LocalVariable sourceBase || zero[0].Operands[0] is not LocalVariable destinationBase) continue;
            // Lanes are four bytes wide: with base offset 0x20 and lane 2, the loaded slot must be
            // 0x28. If the store displacement exceeds the load displacement by 0x10, the
            // destination offset must be the source offset plus 0x10.
            if (ValueTypeStackBufferRecovery.TryGetStackOffset(sourceBase, out var sourceOffset) is not true || ValueTypeStackBufferRecovery.TryGetStackOffset(destinationBase, out var destinationOffset) is not true ||
                ValueTypeStackBufferRecovery.TryGetStackOffset(value, out var valueOffset) is not true || sourceOffset + lane * 4L != valueOffset ||
                (long)destinationOffset - sourceOffset != (long)(native[store].MemoryDisplacement64 - native[selected].MemoryDisplacement64) || block.Instructions.IndexOf(zero[0]) >= block.Instructions.IndexOf(row)) continue;
            row.Operands[1] = 0; touched = true;
        }
        // True if at least one row was rewritten.
        return touched;
    }

    private static bool Ordinary(Instruction row) => row.SegmentPrefix == Register.None;
}
