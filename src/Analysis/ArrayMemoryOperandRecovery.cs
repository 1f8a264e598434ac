/*
 * Rewrites memory operands whose index is a WrappedTypeAnalysisContext-typed local but whose base
 * is not. The new operand takes the old index as its first argument and the old base as its
 * second, and Run reports whether anything changed.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class ArrayMemoryOperandRecovery
{
	public static bool Run(ISILControlFlowGraph graph)
	{
		bool changed = false;
		foreach (var instruction in graph.Instructions)
			for (int operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
				if (instruction.Operands[operandIndex] is MemoryOperand { Index: LocalVariable { Type: WrappedTypeAnalysisContext } index } original && original.Scale <= 1 && original.Base is not null && original.Base is not LocalVariable { Type: WrappedTypeAnalysisContext })
				{
					instruction.Operands[operandIndex] = new MemoryOperand(index, original.Base, original.Addend, 1, original.ValueSize)
					{
						IsExactWidthView = original.IsExactWidthView,
						IsRecoveredLane = original.IsRecoveredLane,
					};
					changed = true;
				}
		return changed;
	}
}
