using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// The managed call behind an inlined locked compare-exchange (`lock cmpxchg`, lifted as a call of
/// <see cref="Call"/> with the result, the location, the new value and the expected one): for a reference location
/// <c>Interlocked.CompareExchange&lt;T&gt;</c> as <see cref="CompareExchangeRecovery"/> builds it, for an int or long
/// location the <c>Interlocked.CompareExchange</c> overload of that type. The location is a field, or the element of a
/// by-ref parameter.
/// </summary>
internal static class NativeCompareExchangeRecovery
{
    internal sealed record Call(int Width);

    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } graph)
            return false;
        var changed = false;
        foreach (var row in graph.Instructions)
        {
            if (row.OpCode != OpCode.Call || row.Operands is not [Call, LocalVariable result, var location, var value, var expected])
                continue;
            if (location is FieldAnalysisContext { IsStatic: true } field)
                location = new FieldReference(field, null, field.Offset);
            if (location is MemoryOperand { Base: LocalVariable { Type: { } owner } holder, Index: null } memory
                && owner is not ByRefTypeAnalysisContext
                && MetadataResolver.FindFieldAtOffset(owner, memory.Addend) is { IsStatic: false } member)
                location = new FieldReference(member, holder, (int)memory.Addend);
            var (type, address) = location switch
            {
                FieldReference reference => (reference.Field.FieldType, (object)new AddressOfOperand(reference)),
                MemoryOperand { Base: LocalVariable { Type: ByRefTypeAnalysisContext { ElementType: var referent } } byRef, Index: null, Addend: 0 } => (referent, byRef),
                _ => (null, null),
            };
            if (type is null || Target(method, type) is not { } target)
                continue;
            row.Operands = [target, result, address!, value, expected];
            result.Type = type;
            changed = true;
        }
        return changed;
    }

    private static MethodAnalysisContext? Target(MethodAnalysisContext method, TypeAnalysisContext type)
    {
        if (!type.IsValueType)
            return CompareExchangeRecovery.GetCompareExchange(method, type);
        if (!ReferenceEquals(type, method.AppContext.SystemTypes.SystemInt32Type) && !ReferenceEquals(type, method.AppContext.SystemTypes.SystemInt64Type))
            return null;
        var candidates = method.AppContext.GetAssemblyByName("mscorlib")?.GetTypeByFullName("System.Threading.Interlocked")?.Methods ?? [];
        return candidates.Where(candidate => candidate is { Name: "CompareExchange", IsStatic: true, GenericParameters.Count: 0, Parameters.Count: 3 }
                && ReferenceEquals(candidate.ReturnType, type)
                && candidate.Parameters[0].ParameterType is ByRefTypeAnalysisContext { ElementType: var element } && ReferenceEquals(element, type)
                && ReferenceEquals(candidate.Parameters[1].ParameterType, type) && ReferenceEquals(candidate.Parameters[2].ParameterType, type))
            .ToList() is [var single] ? single : null;
    }
}
