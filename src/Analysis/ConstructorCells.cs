using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// The cells a constructed value travels through: the runtime class a construction path manifests, and the
/// input cells (<c>this</c> and the parameters) a body may overwrite.
/// </summary>
internal static class ConstructorCells
{
    /// <summary>
    /// Whether a constructed class can stand for its runtime class cell: a closed class or interface type with
    /// metadata behind it (a definition, or a generic instance of one), so that initializing it names one
    /// runtime class.
    /// </summary>
    internal static bool TryInitialize(TypeAnalysisContext type)
    {
        if (type is GenericInstanceTypeAnalysisContext instance)
            return instance.GenericType.Definition != null && !GenericInstantiation.HasAnyGenericParameters(instance);
        return type.Definition != null && type is not GenericParameterTypeAnalysisContext &&
               !GenericInstantiation.HasAnyGenericParameters(type);
    }

    /// <summary>
    /// Whether a row writing an input cell sets it to a value of its own, so the cell no longer holds what the
    /// caller passed: any assignment but a copy of the cell into itself.
    /// </summary>
    internal static bool IsSee(Instruction row)
        => row.IsAssignment && !(row.OpCode == OpCode.Move && row.Operands is [var destination, var source] &&
                                 ReferenceEquals(destination, source));
}
