using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>The allocation row of an inlined delegate construction, for notes about it.</summary>
internal struct InlineDelegateScope(Instruction allocation)
{
    public Instruction allocation = allocation;
}
