/*
 * What a row may write outside the method's own registers and locals, as reported by
 * Instruction.Effects: nothing, memory the row names, or anything (a call).
 */
namespace Cpp2IL.Core.Analysis;

public enum ExternalWriteCapability
{
    None,
    NamedMemory,
    Any,
}
