using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.InstructionSets;

/// <summary>
/// The machine-specific half of the analysis: where a method's native body lives, which operands
/// carry its parameters on entry, and how its native code becomes ISIL.
/// </summary>
public abstract class BaseInstructionSet
{
    /// <summary>
    /// The native bytes of the method's body, from its entry point to the end of its function.
    /// Empty when the method has no native body.
    /// </summary>
    public abstract Memory<byte> GetRawBytesForMethod(MethodAnalysisContext context, bool isAttributeGenerator);

    /// <summary>
    /// The virtual address of the method's native entry point, or 0 when it has none.
    /// </summary>
    public abstract ulong GetPointerForMethod(MethodAnalysisContext context);

    /// <summary>
    /// The operands holding the method's native arguments on entry, in argument order: the hidden
    /// return buffer if any, this for an instance method, the declared parameters, then the method
    /// info pointer.
    /// </summary>
    public abstract IReadOnlyList<object> GetParameterOperandsFromMethod(MethodAnalysisContext context);

    /// <summary>
    /// Lifts the method's native body to a flat list of ISIL rows in address order.
    /// </summary>
    public abstract List<Instruction> GetIsilFromMethod(MethodAnalysisContext context);
}
