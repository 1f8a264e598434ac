using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proof that an indirect target leaves its frame pointer and its call-return slot untouched.
/// Every memory store must resolve to a recovered frame offset; an indexed or unresolved store,
/// a frame pointer write or a store into the return slot defeats the proof.
/// </summary>
internal static class NativeStackOnlyCall
{
    internal sealed record Proof(IReadOnlyList<(long Offset, int Width)> Writes);

    internal static Proof Prove(IReadOnlyList<Instruction> body,
        IReadOnlyCollection<ulong> entries)
    {
        if (!NativeFrameCoordinates.TryBuild(body, entries, _ => false,
                out var coordinates, out _) || coordinates == null)
            return null;

        var writes = new List<(long, int)>();
        var info = new InstructionInfoFactory();
        foreach (var instruction in body.Where(n => coordinates.Before.ContainsKey(n.IP)))
        {
            var current = instruction;
            var facts = info.GetInfo(ref current);
            if (facts.GetUsedRegisters().Any(r => 
                    r.Register.GetFullRegister() == Register.RBP && Writes(r.Access)))
                return null;

            foreach (var memory in facts.GetUsedMemory().Where(m => Writes(m.Access)))
            {
                if (memory.Index != Register.None || memory.MemorySize.GetSize() <= 0 ||
                    !coordinates.TryOffset(current.IP, memory.Base, (long)memory.Displacement, out var offset))
                    return null;
                var width = memory.MemorySize.GetSize();
                if (offset < 8 && offset + width > 0) return null;
                writes.Add((offset, width));
            }
        }
        return new Proof(writes.Distinct().ToArray());
    }

    private static bool Writes(OpAccess access) => access is OpAccess.Write or
        OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
