using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using ISILInstruction = Cpp2IL.Core.ISIL.Instruction;
using ISILOpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class PendingWholeReturnFillRecovery
{
    /// <summary>RSP before each native row, relative to RSP at the entry; null when the frame cannot be followed.</summary>
    private static IReadOnlyDictionary<ulong, long>? StackOffsets(IReadOnlyList<Instruction> body)
        => NativeFrameCoordinates.TryBuild(body, [], _ => true, out var coordinates, out _) && coordinates != null
            ? coordinates.Before.ToDictionary(pair => pair.Key, pair => pair.Value.Rsp)
            : null;

    private static bool FrameAccess(Instruction row, InstructionInfoFactory factory, IReadOnlyDictionary<ulong, long> stack,
        out List<(long Offset, int Width, bool Write)> accesses)
    {
        accesses = [];
        if (!stack.TryGetValue(row.IP, out var rsp))
            return false;
        foreach (var memory in factory.GetInfo(row).GetUsedMemory())
            if (memory.Base == Register.RSP && memory.Index == Register.None)
                accesses.Add((rsp + (long)memory.Displacement, memory.MemorySize.GetSize(),
                    memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite));
        return true;
    }

    /// <summary>
    /// Whether the consumer's frame home is private to the fill: no row takes the address of any of its
    /// bytes, and every access that touches it covers exactly its <paramref name="width"/> bytes.
    /// </summary>
    private static bool PrivateHome(Instruction[] body, IReadOnlyDictionary<ulong, long> stack, Consumer consumer, int width)
    {
        var start = (long)consumer.Offset;
        var end = start + width;
        var factory = new InstructionInfoFactory();
        foreach (var row in body)
        {
            if (!FrameAccess(row, factory, stack, out var accesses))
                continue;
            if (row.Mnemonic == Mnemonic.Lea && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None
                && stack[row.IP] + (long)row.MemoryDisplacement64 is var taken && taken < end && taken >= start - 64)
                return false;
            if (accesses.Any(access => access.Offset < end && start < access.Offset + access.Width && (access.Offset != start || access.Width != width)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Every native write to the frame bytes <c>[offset, offset + width)</c>, as the lifted row at the
    /// write's address with the written offset and width. Null when such a write has no lifted row.
    /// </summary>
    private static IReadOnlyList<(ISILInstruction Instruction, long Offset, int Width)>? CaptureWrites(MethodAnalysisContext method,
        Instruction[] body, IReadOnlyDictionary<ulong, long> stack, int offset, int width)
    {
        if (method.ControlFlowGraph is not { } graph)
            return null;

        var rows = graph.Instructions.Where(row => row.Address != 0 && row.OpCode is not (ISILOpCode.Nop or ISILOpCode.Phi))
            .GroupBy(row => row.Address).ToDictionary(group => group.Key, group => group.First());
        var factory = new InstructionInfoFactory();
        var writes = new List<(ISILInstruction, long, int)>();
        foreach (var row in body)
        {
            if (!FrameAccess(row, factory, stack, out var accesses))
                continue;
            foreach (var access in accesses.Where(access => access.Write && access.Offset < offset + width && offset < access.Offset + access.Width))
            {
                if (!rows.TryGetValue(row.IP, out var lifted))
                    return null;
                writes.Add((lifted, access.Offset, access.Width));
            }
        }

        return writes;
    }
}
