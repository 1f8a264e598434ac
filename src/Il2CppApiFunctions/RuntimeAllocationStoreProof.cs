using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace Cpp2IL.Core.Il2CppApiFunctions;

/// <summary>
/// Syntactic proof of one transparent-wrapper shape.
/// </summary>
internal static partial class RuntimeAllocationStoreProof
{
    /// <summary>
    /// Registers and stack slots holding the allocation on one path. <c>Key</c> is the cross-path dedup key.
    /// </summary>
    private sealed class State
    {
        public HashSet<Register> Aliases = new HashSet<Register>();
        public HashSet<long> Spills = new HashSet<long>();
        public int StackOffset;
        public bool Stored;

        public State Copy() => new()
        {
            Aliases = new HashSet<Register>(Aliases), Spills = new HashSet<long>(Spills),
            StackOffset = StackOffset, Stored = Stored,
        };

        public string Key =>
            StackOffset + "/" + Stored + "/" + string.Join(",", Aliases.OrderBy(r => r))
            + "/" + string.Join(",", Spills.OrderBy(s => s));
    }

    private static void SetAlias(State state, Register r, bool @alias)
    {
        if (alias)
            state.Aliases.Add(r.GetFullRegister());
        else
            state.Aliases.Remove(r.GetFullRegister());
    }
}
