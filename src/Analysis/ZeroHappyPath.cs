namespace Cpp2IL.Core.Analysis;

/// <summary>Successful paths of the known-zero read rewrite, tallied in <c>ApplicationAnalysisContext.HappyPaths</c>.</summary>
public enum ZeroHappyPath
{
    /// <summary>A read of a proven-zero local was replaced by a zero of the use's type.</summary>
    UsageSynthesized,
}
