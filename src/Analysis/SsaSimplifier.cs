/*
 * Helpers that keep SSA-based simplification sound. CollectEscapedLocals finds the locals whose
 * address is taken (an address-of operand naming the local): such a local can be read or written
 * through the pointer, so its uses must not be replaced by its definition's source, nor its source
 * by it.
 */
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static class SsaSimplifier
{
    public static HashSet<LocalVariable> CollectEscapedLocals(IEnumerable<Instruction> instructions)
    {
        var escaped = new HashSet<LocalVariable>();
        foreach (var instruction in instructions)
            foreach (var operand in instruction.Operands)
                Collect(operand, escaped, false);
        return escaped;
    }

    private static void Collect(object? operand, HashSet<LocalVariable> escaped, bool addressed)
    {
        switch (operand)
        {
            case LocalVariable local when addressed:
                escaped.Add(local);
                break;
            case AddressOfOperand address:
                Collect(address.Value, escaped, true);
                break;
            case MemoryOperand memory:
                Collect(memory.Base, escaped, false);
                Collect(memory.Index, escaped, false);
                break;
        }
    }
}
