/*
 * Reads the capability evidence that call rows carry in their operands (see MethodCapabilityEvidence).
 */
namespace Cpp2IL.Core.Analysis;

internal static class MethodCapabilityRecovery
{
    /// <summary>
    /// Whether a call operand is evidence of <paramref name="evidence"/>. For
    /// <see cref="MethodCapabilityEvidence.Underivable"/> that is a raw native code address: a target the
    /// lifter could not name as a managed method.
    /// </summary>
    internal static bool IsEvidenceOperand(object? operand, MethodCapabilityEvidence evidence) => evidence switch
    {
        MethodCapabilityEvidence.Underivable => operand is ulong address && address != 0,
        _ => false,
    };
}
