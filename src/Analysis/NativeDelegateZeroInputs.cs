/*
 * Merges a register set into a successor's state during a worklist pass, queueing that successor
 * when its state is new or shrinks.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateZeroInputs
{
  private static void Propagate(int next, ref (IReadOnlyList<Instruction> code, Dictionary<int, HashSet<Register>> states, Queue<int> queue) s, HashSet<Register> output)
  {
    if (next < 0 || next >= s.code.Count) return;
    if (!s.states.TryGetValue(next, out var existing))
    {
      s.states[next] = new HashSet<Register>(output);
      s.queue.Enqueue(next);
      return;
    }
    var before = existing.Count;
    // Intersection keeps a register only if every incoming path supplies it; sets can only shrink,
    // so the queue drains.
    existing.IntersectWith(output);
    if (existing.Count != before) s.queue.Enqueue(next);
  }
}
