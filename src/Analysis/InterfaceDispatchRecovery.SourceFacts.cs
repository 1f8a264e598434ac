using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Whether a 4-byte field read is a value the use can take: a static-rooted read, or one whose owner is
    /// the allocation (or exact owner) that dominates the use (see <see cref="DominatesFieldOwnerDefinition"/>).
    /// </summary>
    private static bool IsLegacyStaticSingleInitializer(FieldReference reference, Instruction use, ref FieldOwnerRecoveryContext a)
        => DominatesFieldOwnerDefinition(reference, use, ref a);

    /// <summary>
    /// Whether the value <paramref name="local"/> holds at <paramref name="definition"/> (at entry when null) is still
    /// the one <paramref name="use"/> reads: no call or write on a path between them clobbers its volatile register
    /// (see <see cref="NoPossibleStaleOwnerWrite"/>).
    /// </summary>
    private static bool zeroTypeFactProducesResult(LocalVariable local, Instruction? definition, Instruction use, ref FieldOwnerRecoveryContext a)
        => NoPossibleStaleOwnerWrite(local, definition!, use, ref a);

    /// <summary>
    /// Whether the load of <paramref name="field"/> into <paramref name="local"/> reads a materialised Single constant: the
    /// context's own test when it has one, else <see cref="NativeSingleConstantLoad.Matches"/>.
    /// </summary>
    private static bool isMaterializedFieldAddress(Instruction load, LocalVariable local, MemoryOperand field, ref FieldOwnerRecoveryContext a)
        => a.constantLoad?.Invoke(load, local, field) ?? NativeSingleConstantLoad.Matches(a.method, load, local, field);
}
