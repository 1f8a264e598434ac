using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class ValueArgumentAddressBounds {
    /// <summary>
    /// Whether the frame base written by <paramref name="definition"/> still holds that value on entry to
    /// <paramref name="point"/>: walking back from the point, every path meets the definition before the
    /// method entry, and no row on the way writes RBP. Rows proven once are kept in <paramref name="proven"/>.
    /// </summary>
    private static bool Proven(IReadOnlyList<Instruction> native, Dictionary<ulong, Instruction> rows,
        Dictionary<ulong, List<ulong>> predecessors, ulong definition, HashSet<ulong> visiting, HashSet<ulong> proven,
        InstructionInfoFactory factory, ulong point) {
        if (point == definition || native.Count == 0 || !rows.ContainsKey(point)) return false;
        var pending = new Stack<ulong>();
        var walked = new List<ulong>();
        pending.Push(point);
        while (pending.Count > 0) {
            var at = pending.Pop();
            if (proven.Contains(at) || !visiting.Add(at)) continue;
            walked.Add(at);
            // Reaching a row nothing flows into (the entry) means a path that bypasses the definition.
            if (!predecessors.TryGetValue(at, out var edges) || edges.Count == 0) return false;
            foreach (var edge in edges) {
                if (edge == definition) continue;
                if (!rows.TryGetValue(edge, out var row) || row.IsInvalid) return false;
                if (factory.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == Register.RBP &&
                        used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    return false;
                pending.Push(edge);
            }
        }
        foreach (var at in walked) {
            visiting.Remove(at);
            proven.Add(at);
        }
        return true;
    }
}
