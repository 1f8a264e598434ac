/*
 * Rewrites 8-byte reads of another type's private reference field through this into calls of a
 * protected getter that NativeFamilyReferenceGetterProof shows performs exactly that load. Methods
 * with exceptional entries are skipped, and the result reports whether any instruction changed.
 */
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Reflection = System.Reflection;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFamilyReferenceReadRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        if (graph == null || graph.ExceptionalEntries.Count != 0)
            return false;
        var changed = false;
        var instructions = graph.Instructions;
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode != OpCode.Move || instruction.CarriesASpellableConversion || graph.IsRecoveryRoot(instruction) || instruction.Operands is not [LocalVariable destination, FieldReference { Parent: null, Local: { } receiver } field])
                continue;
            // The destination must be a plain local. The receiver must never be written or have
            // its address taken anywhere in the method, so the getter sees the same object the
            // field read did.
            if (destination.IsThis || destination.ParameterIndex >= 0 || field.Access is not { Item2: 8 }
                || field.Field.Visibility != Reflection.FieldAttributes.Private
                || ReferenceEquals(field.Field.DeclaringType,method.DeclaringType)
                || instructions.Any(r => ReferenceEquals(r.Destination,receiver) || r.Operands.Any(o => ConditionalFieldAddressRecovery.AddressOfOwner(o,receiver))))
                continue;
            var read = NativeFamilyReferenceGetterProof.Find(method,receiver,field.Access.Value.Item1);
            if (read?.Getter is not { } getter || !ReferenceEquals(read.Field,field.Field)
                || destination.Type != null && !ValueTypeStackBufferRecovery.SameSnapshotType(destination.Type,field.Field.FieldType))
                continue;

            // The move becomes a call with operands getter, destination, receiver, and the
            // destination takes the field's type.
            instruction.OpCode = OpCode.Call;
            instruction.Operands = new(3){ getter, destination, receiver };
            instruction.PreservesReadTiming = true;
            destination.Type = field.Field.FieldType;
            changed = true;
        }
        return changed;
    }
}
