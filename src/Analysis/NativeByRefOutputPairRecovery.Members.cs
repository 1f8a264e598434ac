using System.Collections.Generic;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeByRefOutputPairRecovery
{
    /// <summary>Whether control runs straight from the native row at <paramref name="from"/> to <paramref name="to"/>, entered by no branch and no exceptional entry.</summary>
    private static bool UnwrittenPath(ulong from, ulong to, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, IReadOnlyCollection<ulong> exceptionalEntries)
        => NativeByRefMethodInfoProof.UnwrittenPath(from, to, native, exceptionalEntries);
}
