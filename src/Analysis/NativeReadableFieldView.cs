using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Read-only views of fields that the caller may not name directly: a reference field of a reference type whose
/// value a public, non-overridable getter of its own type returns exactly (proven on the getter's native body) can be
/// read by calling that getter.
/// </summary>
internal static class NativeReadableFieldView
{
    /// <summary>True if <paramref name="caller"/> can read <paramref name="field"/> through its exact getter.</summary>
    internal static bool CanRead(MethodAnalysisContext caller, FieldAnalysisContext field)
        => ExactGetter(caller, field) != null;

    /// <summary>The public getter that returns exactly <paramref name="field"/>, proven on its native body, or null.</summary>
    internal static MethodAnalysisContext? ExactGetter(MethodAnalysisContext caller, FieldAnalysisContext field)
        => NativeInlinePairGetterProof.TryProveDirectReferenceGetter(caller, field, out var getter, out _) ? getter : null;

    /// <summary>True if operand <paramref name="index"/> of <paramref name="row"/> is read, not the row's destination.</summary>
    internal static bool ReadOperand(Instruction row, int index)
        => index != row.DestinationIndex;
}
