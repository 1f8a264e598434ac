/*
 * Parses a comma-separated, case-insensitive list of value-model stage names into combined
 * ValueModelMode flags, trimming spaces around each item.
 */
namespace Cpp2IL.Core.Analysis;

public static class ValueModelOptions
{
    public const ValueModelMode CertifiedStages = ValueModelMode.Scalar | ValueModelMode.Aggregates;

    /// <summary>
    /// Returns false for null or blank text and for any empty or unknown item. "off" and "observe"
    /// are accepted only as the sole item. For example, "Scalar, calls" gives Scalar|Calls and
    /// returns true, while "observe,calls" returns false.
    /// </summary>
    public static bool TryParse(string? text, out ValueModelMode stages) {
        stages = ValueModelMode.Off;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split(',');
        foreach (var rawPart in parts) {
            var part = rawPart.Trim();
            if (part.Equals("off", StringComparison.OrdinalIgnoreCase)) return parts.Length == 1;
            if (part.Equals("observe", StringComparison.OrdinalIgnoreCase)) {
                if (parts.Length != 1) return false;
                stages = ValueModelMode.Observe;
                return true;
            }
            if (part.Equals("on", StringComparison.OrdinalIgnoreCase)) {
                // "on" adds the same two stages that CertifiedStages combines.
                stages |= ValueModelMode.Scalar | ValueModelMode.Aggregates;
            } else if (part.Equals("calls", StringComparison.OrdinalIgnoreCase)) {
                stages |= ValueModelMode.Calls;
            } else if (part.Equals("scalar", StringComparison.OrdinalIgnoreCase)) {
                stages |= ValueModelMode.Scalar;
            } else if (part.Equals("aggregates", StringComparison.OrdinalIgnoreCase)) {
                stages |= ValueModelMode.Aggregates;
            } else return false;
        }
        return true;
    }
}
