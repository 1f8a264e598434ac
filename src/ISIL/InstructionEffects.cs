/*
 * The side effects of one ISIL row, judged from its operation and operands: whether it may write
 * memory outside the method's locals, orders memory like a call (Barrier), never returns, may
 * raise an exception, or is pinned where it stands (HardAnchored).
 */
using Cpp2IL.Core.Analysis;

namespace Cpp2IL.Core.ISIL;

public readonly record struct InstructionEffects(
    ExternalWriteCapability ExternalWrite,
    bool Barrier,
    bool NonReturning,
    bool Exceptional,
    bool HardAnchored);
