/*
 * Rewrites recovered native atomic-add calls into calls to the matching Interlocked.Add overload.
 * RunLate visits each instruction of flagged methods. TryRecover accepts a four-operand call
 * carrying a width, maps width 4 to Int32 and 8 to Int64, and checks that the target location has
 * exactly that type. It then picks the single mscorlib Interlocked.Add(ref T, T) returning T.
 * Finally it replaces the operands with that method, the result, a reference to the location and
 * the value.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAtomicAddRecovery
{
    /// <summary>
    /// Width is the operand size in bytes; only 4 and 8 are accepted below.
    /// </summary>
    internal sealed record Call(int Width);

    internal static bool RunLate(MethodAnalysisContext method)
    {
        if (!method.HasNativeAtomicAdds || method.ControlFlowGraph is null) return false;
        var changed = false;
        foreach (var row in method.ControlFlowGraph.Instructions)
            changed |= TryRecover(method, row);
        return changed;
    }

    internal static bool TryRecover(MethodAnalysisContext method, Instruction row)
    {
        // The operands must be exactly the width marker, a local for the result, the location and
        // the addend.
        if (row.OpCode != OpCode.Call || row.Operands is not [Call call, LocalVariable result,
                var location, var value]) return false;

        var type = call.Width switch
        {
            4 => method.AppContext.SystemTypes.SystemInt32Type,
            8 => method.AppContext.SystemTypes.SystemInt64Type,
            _ => null,
        };
        if (type is null) return false;

        // A static field becomes a field reference with no instance, so it passes through the same
        // type check as other field references.
        if (location is FieldAnalysisContext { IsStatic: true } field)
            location = new FieldReference(field, null, field.Offset);
        // Through a `ref int`/`ref long` the reference itself is the location.
        var byRefLocation = location is MemoryOperand { Base: LocalVariable { Type: ByRefTypeAnalysisContext } byRef, Index: null, Addend: 0 } ? byRef : null;
        var locationType = location switch
        {
            _ when byRefLocation is { Type: ByRefTypeAnalysisContext { ElementType: var referent } } => referent,
            FieldReference reference => reference.Field.FieldType,
            ElementReference element => element.ElementType,
            _ => null,
        };
        // Types are compared by identity. A location of type Int32 with width 8 is therefore
        // rejected, and noted when probing is on.
        if (!ReferenceEquals(locationType, type))
        {
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("atomic-add-location", method.FullName, location.ToString() ?? "-",
                    locationType?.FullName ?? "-", type.FullName);
            return false;
        }

        // The compiled assembly, not AppContext.SystemTypes, owns mscorlib's binary type identity.
        var candidates = method.AppContext.GetAssemblyByName("mscorlib")
            ?.GetTypeByFullName("System.Threading.Interlocked")?.Methods ?? [];
        var target = SelectTarget(candidates, type);
        if (target is null)
        {
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("atomic-add-overload", method.FullName, type.FullName,
                    string.Join(";", method.AppContext.GetAssemblyByName("mscorlib")?
                            .GetTypeByFullName("System.Threading.Interlocked")?.Methods.Where(m => m.Name == "Add")
                            .Select(m => $"{m.ReturnType.FullName}({string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))})") ?? []));
            return false;
        }

        // A by-ref local already is the reference and is passed as is. Any other location is
        // wrapped in an address-of operand to form the ref argument.
        row.Operands = [target, result, byRefLocation ?? (object)new AddressOfOperand(location), value];
        result.Type = type;
        return true;
    }

    internal static MethodAnalysisContext? SelectTarget(IEnumerable<MethodAnalysisContext> methods,
        TypeAnalysisContext type)
    {
        var matches = methods.Where(candidate =>
            candidate.Name == "Add" && candidate.IsStatic && candidate.GenericParameters.Count == 0 &&
            candidate.Parameters.Count == 2 && ReferenceEquals(candidate.ReturnType, type) &&
            candidate.Parameters[0].ParameterType is ByRefTypeAnalysisContext { ElementType: var byRefType } &&
            ReferenceEquals(byRefType, type) && ReferenceEquals(candidate.Parameters[1].ParameterType, type))
            .ToArray();
        // Returns null unless exactly one candidate matches, so a missing or an ambiguous overload
        // leaves the call unchanged. For Int64, only Add(ref long, long) returning long qualifies.
        return matches is [var target] ? target : null;
    }
}
