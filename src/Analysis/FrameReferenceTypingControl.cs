/*
 * Flags on a row that steer how references read from the frame are typed. LookalikeFlagHints marks
 * a row whose flag-like values only look like type tests, so type-test recovery leaves the graph
 * alone.
 */
namespace Cpp2IL.Core.Analysis;

[Flags]
public enum FrameReferenceTypingControl
{
    None = 0,
    LookalikeFlagHints = 1,
}
