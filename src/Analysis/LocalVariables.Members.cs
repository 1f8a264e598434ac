using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Whether a local holds a pointer in the accumulator: a version of rax typed as a reference to
    /// storage (by-ref or pointer), as a call returning an address leaves it.
    /// </summary>
    internal static bool IsAccumulatorPointer(LocalVariable local)
        => local.Register.Name == "rax" && local.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext;

    /// <summary>Whether <paramref name="type"/> is <paramref name="candidate"/> or derives from it.</summary>
    internal static bool InheritsFrom(TypeAnalysisContext type, TypeAnalysisContext candidate)
    {
        var seen = new HashSet<TypeAnalysisContext>();
        for (TypeAnalysisContext? current = type; current != null && seen.Add(current); current = current.BaseType)
            if (ValueTypeStackBufferRecovery.SameSnapshotType(current, candidate))
                return true;
        return false;
    }

    /// <summary>
    /// Replaces a read of a proven-zero local by a literal zero when the type the use expects can take
    /// one: 0 for references and integers up to four bytes, 0L for eight-byte integers.
    /// </summary>
    internal static ZeroUseRefusal TryRewriteUse(Instruction instruction, int operandIndex, TypeAnalysisContext? expectedType, HashSet<LocalVariable> zeroes)
    {
        if (operandIndex >= instruction.Operands.Count || instruction.Operands[operandIndex] is not LocalVariable local || !zeroes.Contains(local))
            return ZeroUseRefusal.UnsupportedDomain;

        var refusal = ClassifyZeroUse(expectedType);
        if (refusal != ZeroUseRefusal.None)
            return refusal;

        var type = expectedType!.IsEnumType ? Utils.X64CallingConventionResolver.TryGetEnumUnderlyingType(expectedType) ?? expectedType : expectedType;
        instruction.Operands[operandIndex] = type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 ? 0L : 0;
        return ZeroUseRefusal.None;
    }

    /// <summary>The outcomes of a phi zero proof (<see cref="ZeroProofRefusal"/>) as the phi passes name them.</summary>
    internal static class PhiZeroStatus
    {
        /// <summary>The local is proven zero: no refusal.</summary>
        internal const ZeroProofRefusal True = ZeroProofRefusal.ProvenZero;
    }

    /// <summary>The outcomes of <see cref="ClassifyZeroFieldUse"/> as the comparison passes name them.</summary>
    internal static class FieldZeroUse
    {
        /// <summary>A managed-reference field whose read width is its pointer size: no refusal.</summary>
        internal const ZeroUseRefusal PointerSized = ZeroUseRefusal.None;
    }
}
