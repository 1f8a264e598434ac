/*
 * Removes a type test that repeats an earlier identical test in the same block and whose result
 * nothing reads. RemoveUnused finds each candidate with Test and checks its result with Uses. It
 * then walks backward within the block, where StableMove decides which moves the walk may pass.
 * SameSource and SameType decide whether an earlier test matches. The whole pass is skipped for
 * graphs with exceptional entries, and a removed test is left in place as a Nop with no operands.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class DuplicateTypeTestRecovery
{
    /// <summary>
    /// Returns true when at least one test was turned into a Nop. The unused check scans the whole
    /// of rows, not just the block, and inspects nested operands through Uses. The backward walk
    /// stops at the first instruction that is neither a Nop nor a two-operand move approved by
    /// StableMove. So a test is dropped only when an earlier matching test still sees the same
    /// source value.
    /// </summary>
    internal static bool RemoveUnused(ISILControlFlowGraph graph, IReadOnlyList<Instruction> rows)
    {
        if (graph.ExceptionalEntries.Count > 0) return false;
        var removed = false;
        foreach (var block in graph.Blocks)
        for (var index = 0; index < block.Instructions.Count; index++)
        {
            var row = block.Instructions[index];
            if (!Test(row, out var result, out var source, out var type) || graph.IsRecoveryRoot(row)
                || rows.Any(other => !ReferenceEquals(other, row) && other.Operands.Any(operand => Uses(operand, result))))
                continue;
            for (var prior = index - 1; prior >= 0; prior--)
            {
                var candidate = block.Instructions[prior];
                if (Test(candidate, out var preservedResult, out var sourceValue, out var candidateType)
                    && SameSource(sourceValue, source) && SameType(candidateType, type))
                {
                    row.OpCode = OpCode.Nop;
                    row.Operands = [];
                    removed = true;
                    break;
                }
                if (candidate.OpCode != OpCode.Nop && (candidate.OpCode != OpCode.Move || candidate.Operands.Count != 2
                    || !StableMove(candidate, source))) break;
            }
        }
        return removed;
    }

    /// <summary>
    /// Matches a call to one of the two is_inst helpers whose operands are exactly the name, a
    /// result local, a source and the expected type. The source must be a local, or a direct
    /// this-field read without width extension. Calls with a numeric conversion or read-timing flag
    /// are rejected.
    /// </summary>
    private static bool Test(Instruction row, out LocalVariable result, out object source,
        out TypeAnalysisContext type)
    {
        result = null!;
        source = null!;
        type = null!;
        if (row.OpCode != OpCode.Call || row.NumericConversion != null || row.PreservesReadTiming
            || row.Operands is not [string name, LocalVariable resultLocal, var sourceRead, TypeAnalysisContext expected]
            || name is not ("il2cpp_codegen_object_is_inst" or "il2cpp_vm_object_is_inst")
            || sourceRead is not LocalVariable
                && (sourceRead is not FieldReference sourceField || !DirectField(sourceField) || row.WidthExtension != null))
            return false;
        (result, source, type) = (resultLocal, sourceRead, expected);
        return true;
    }

    /// <summary>
    /// Accepts only a pointer-sized read of an instance reference-type field through this, on a
    /// reference type. The read must have no parent chain, and its offset must equal the resolved
    /// field offset.
    /// </summary>
    private static bool DirectField([NotNullWhen(true)] FieldReference? field) =>
        field is { Parent: null, Local: { IsThis: true } local, Field: { IsStatic: false, FieldType.IsValueType: false } resolved }
        && local.Type == resolved.DeclaringType && !resolved.DeclaringType.IsValueType
        && field.Offset == resolved.Offset
        && field.Access is { } read && read.Item2 == resolved.DeclaringType.AppContext.Binary.PointerSizeBytes;

    private static bool SameSource(object left, object right) =>
        left == right || left is FieldReference a && right is FieldReference b && a.Field == b.Field && a.Local == b.Local;

    /// <summary>
    /// A move is passable if it cannot change what the source holds. For a local source, the move
    /// must write to a different local or a field and must not take the local's address. For a
    /// this-field source, a field write must cover a byte range disjoint from the source. For
    /// example, a write at offset 8 with width 8 ends at 16 and passes a source at offset 16.
    /// </summary>
    private static bool StableMove(Instruction row, object source)
    {
        if (source is LocalVariable local)
            return row.Destination is LocalVariable or FieldReference && row.Destination != local
                && !row.Operands.Any(operand => ConditionalFieldAddressRecovery.AddressOfOwner(operand, local));
        var field = (FieldReference)source;
        if (row.NumericConversion != null || row.WidthExtension != null || row.PreservesReadTiming
            || row.Operands.Any(operand => ConditionalFieldAddressRecovery.AddressOfOwner(operand, field.Local)))
            return false;
        if (row.Destination is LocalVariable destination) return destination != field.Local;
        if (row.Destination is FieldReference target && DirectField(target) && target.Local == field.Local)
            return target.Offset + target.Access!.Value.Item2 <= field.Offset
                || field.Offset + field.Access!.Value.Item2 <= target.Offset;
        return false;
    }

    /// <summary>
    /// Two single-dimension array types count as the same when their element types are equal, even
    /// if the contexts are different objects.
    /// </summary>
    private static bool SameType(TypeAnalysisContext left, TypeAnalysisContext right) =>
        left == right || left is SzArrayTypeAnalysisContext a && right is SzArrayTypeAnalysisContext b
        && a.ElementType == b.ElementType;

    /// <summary>
    /// Looks through memory bases and indexes, field owners, array references and address-of
    /// operands, so a result that is only used inside an address still counts as used.
    /// </summary>
    private static bool Uses(object operand, LocalVariable local) => operand switch
    {
        LocalVariable v => v == local,
        MemoryOperand m => Uses(m.Base, local) || Uses(m.Index, local),
        FieldReference f => Uses(f.Local, local),
        ElementReference e => Uses(e.Array, local),
        AddressOfOperand a => Uses(a.Value, local),
        _ => false,
    };
}
