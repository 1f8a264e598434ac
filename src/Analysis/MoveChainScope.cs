using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>Unique definitions and the locals with more than one definition, for following plain move chains.</summary>
internal struct MoveChainScope(IReadOnlyDictionary<LocalVariable, Instruction> definitions, ISet<LocalVariable> ambiguous)
{
    public IReadOnlyDictionary<LocalVariable, Instruction> definitions = definitions;
    public ISet<LocalVariable> ambiguous = ambiguous;
}
