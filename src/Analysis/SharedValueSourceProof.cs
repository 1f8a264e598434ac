/*
 * Decides whether a call's receiver and key arguments can be traced to fixed sources, returning
 * false with a stage tag in reason when they cannot. The first overload turns a method analysis
 * context into lookup delegates, and the second does the work over the ISIL graph. That overload
 * builds definition tables and an address-taken set, then proves the receiver and then the key.
 * Both proofs share one recursion guard set and one 128-step budget, and both find dominating
 * single definitions through TryProducer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

// Proves that a receiver/key SSA name comes from an immutable source. A raw metadata receiver pointer is only
// inspected through a dominating load; an ordinary local is traced only through single, non-address-taken defs.
// The searches are budgeted and fail-closed, so no data flow loop can cost unbounded time.
internal static class SharedValueSourceProof
{
    /// <summary>
    /// The receiver type is the target's declaring type and the key type is its first parameter's
    /// type. nativeCall accepts a row only if its address decodes to a 64-bit rel32 call whose
    /// branch target equals the pointer. Negative offsets are rejected before the uint cast.
    /// parameterType yields null for locals outside the parameter range or for parameters with
    /// overrides, so those locals fail both proofs.
    /// </summary>
    internal static bool Prove(MethodAnalysisContext method, Instruction call, LocalVariable receiver, LocalVariable key, ConcreteGenericMethodAnalysisContext target, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, out string reason)
        => Prove(method.ControlFlowGraph, call, receiver, key, target.DeclaringType, target.Parameters[0].ParameterType,
            slot => MetadataResolver.ResolveTypeMetadataSlot(method, slot),
            pointer => method.AppContext.MethodsByAddress.TryGetValue(pointer, out var list) ? list.ToArray() : [],
            (row, pointer) => native.TryGetValue(row.Address, out var decoded) && decoded.Code == Code.Call_rel32_64 && decoded.NearBranchTarget == pointer,
            offset => offset >= 0 && Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)offset, method.AppContext.MetadataVersion, false),
            local => local.ParameterIndex < 0 || local.ParameterIndex >= method.Parameters.Count || method.Parameters[local.ParameterIndex].OverrideParameterType != null || method.Parameters[local.ParameterIndex].OverrideAttributes != null
                ? null
                : method.Parameters[local.ParameterIndex].DefaultParameterType,
            out reason);

    internal static bool Prove(ISILControlFlowGraph graph, Instruction call, LocalVariable receiver, LocalVariable key, TypeAnalysisContext receiverType, TypeAnalysisContext keyType, Func<ulong, TypeAnalysisContext?> metadataType, Func<ulong, MethodAnalysisContext[]> methodsAt, Func<Instruction, ulong, bool> nativeCall, Func<long, bool> staticFieldsOffset, Func<LocalVariable, TypeAnalysisContext?> parameterType, out string reason)
    {
        var instructions = graph.Instructions;
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        // allDefinitions holds every local written by any instruction, while definitions keeps
        // only locals written exactly once. A local with two writes is therefore absent from
        // definitions, so TryProducer fails for it, and it is also excluded from the parameter
        // path because it appears in allDefinitions.
        var allDefinitions = instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
        var definitions = allDefinitions.Where(g => g.Value.Length == 1).ToDictionary(g => g.Key, g => g.Value[0]);
        var addressed = new HashSet<LocalVariable>();
        // A local is marked only when it sits, directly or as a memory base, index or
        // field-reference local, under an AddressOfOperand. A plain memory operand's base is not
        // marked, because the address flag stays false.
        void RecordAddress(object? value, bool address = false)
        {
            if (value is LocalVariable localLocation && address)
            {
                addressed.Add(localLocation);
            }
            else if (value is AddressOfOperand aoo)
            {
                RecordAddress(aoo.Value, true);
            }
            else if (value is MemoryOperand memory)
            {
                if (memory.Base != null) RecordAddress(memory.Base, address);
                if (memory.Index != null) RecordAddress(memory.Index, address);
            }
            else if (value is FieldReference fr && fr.Local != null)
            {
                RecordAddress(fr.Local, address);
            }
        }
        foreach (var row in instructions) foreach (var operand in row.Operands) RecordAddress(operand);
        var visiting = new HashSet<LocalVariable>();
        // Every TryProducer call spends one unit, even when it fails. After 128 calls every
        // further lookup fails, so the whole proof fails closed however deep the chains go.
        int budget = 128;
        // Across blocks, the dominator tree decides. Within one block, the producer must come
        // before the use, or, when edge is set, be the use itself. Edge is set for phi inputs,
        // where the use is the predecessor block's last instruction.
        var dominates = (Instruction producer, Instruction use, bool edge) =>
        {
            var producerBlock = graph.FindBlockByInstruction(producer);
            var useBlock = graph.FindBlockByInstruction(use);
            return producerBlock != null && useBlock != null && (!ReferenceEquals(producerBlock, useBlock) ? dominance.Dominates(producerBlock, useBlock) : producerBlock.Instructions.IndexOf(producer) < producerBlock.Instructions.IndexOf(use) || edge && ReferenceEquals(producer, use));
        };

        bool TryProducer(LocalVariable local, Instruction use, bool edge, out Instruction? producer)
        {
            producer = null;
            // The decrement runs first, so the budget is spent even for address-taken or multiply
            // defined locals.
            return --budget >= 0 && !addressed.Contains(local) && definitions.TryGetValue(local, out producer)
                   && !producer.CarriesASpellableConversion && dominates(producer, use, edge);
        }
        // Requires a Phi to dominate the use and all of its non-empty predecessor definitions to prove the same
        // immutable snapshot.  Missing, address-taken or differing facts all fail closed.
        TypeAnalysisContext? Type(object? value, Instruction use, bool edge = false)
        {
            // An 8-byte load from a constant address is read as a metadata slot, with the Addend
            // passed as that slot's address.
            if (value is MemoryOperand loadFromMetadataPage && loadFromMetadataPage.IsConstant && loadFromMetadataPage.ValueSize == 8)
                return metadataType((ulong)loadFromMetadataPage.Addend);
            // Re-entering a local already on the current path means a cycle, so null is returned.
            if (value is not LocalVariable local || !visiting.Add(local)) return null;
            try
            {
                if (!TryProducer(local, use, edge, out var producer)) return null;
                // For a copy, the source operand is checked at the copy itself, so each step needs
                // its own dominating definition.
                if (producer?.OpCode == OpCode.Move && producer.Operands?.Count == 2) return Type(producer.Operands[1], producer);
                // Operand 0 is the phi's destination, so a well-formed phi has one more operand
                // than predecessors. For example, two predecessors need three operands.
                if (producer!.OpCode != OpCode.Phi || producer.PhiPredecessors == null || producer.PhiPredecessors.Count != producer.Operands.Count - 1 || producer.PhiPredecessors.Any(p => p.Instructions.Count == 0)) return null;
                var phiBlock = graph.FindBlockByInstruction(producer);
                // The phi's predecessor list must be distinct and match the block's actual
                // predecessors one to one.
                if (phiBlock == null || producer.PhiPredecessors.Distinct().Count() != producer.PhiPredecessors.Count || phiBlock.Predecessors.Count != producer.PhiPredecessors.Count || producer.PhiPredecessors.Any(p => !phiBlock.Predecessors.Contains(p))) return null;
                TypeAnalysisContext? common = null;
                for (var i = 0; i < producer.PhiPredecessors.Count; i++)
                {
                    // Each incoming value is checked at the last instruction of its own
                    // predecessor block.
                    var type = Type(producer.Operands[i + 1], producer.PhiPredecessors[i].Instructions[^1], true);
                    if (type == null || common != null && !ValueTypeStackBufferRecovery.SameSnapshotType(common, type)) return null;
                    common = type;
                }
                return common;
            }
            finally { visiting.Remove(local); }
        }
        bool Receiver(object? value, Instruction use)
        {
            if (value is not LocalVariable local || !visiting.Add(local)) return false;
            try
            {
                // A local that is never written and not address-taken is treated as an incoming
                // parameter, proven only by its declared type.
                if (!allDefinitions.ContainsKey(local) && !addressed.Contains(local)) return parameterType(local) is { } p && ValueTypeStackBufferRecovery.SameSnapshotType(p, receiverType);
                if (!TryProducer(local, use, false, out var producer) || producer == null || producer.OpCode != OpCode.Move || producer.Operands?.Count != 2) return false;
                if (producer.Operands[1] is LocalVariable source) return Receiver(source, producer);
                // Accepted shape: the receiver is an 8-byte load at A from a class value, which is
                // itself an 8-byte load at a static-fields offset from a resolved metadata type.
                // That type must be non-generic and free of overrides and have exactly one
                // non-literal static field at offset A. The field must have backing data and no
                // overrides, and its declared type must match the receiver type.
                if (producer.Operands[1] is MemoryOperand { Base: LocalVariable classValue, Index: null, Scale: 0, ValueSize: 8 } access && TryProducer(classValue, producer, false, out var classLoad) && classLoad is { OpCode: OpCode.Move, Operands.Count: 2 } && classLoad.Operands[1] is MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } offset && staticFieldsOffset(offset.Addend) && offset.Base != null && Type(offset.Base, classLoad) is { Definition: not null } owner && owner is not GenericInstanceTypeAnalysisContext && owner.OverrideAttributes == null && owner.Fields.Where(f => f.IsStatic && !f.Attributes.HasFlag(FieldAttributes.Literal) && f.DefaultOffset == access.Addend).ToArray() is { Length: 1 } fields && fields[0] is { BackingData: not null, OverrideOffset: null, OverrideFieldType: null, OverrideAttributes: null } data)
                    return ValueTypeStackBufferRecovery.SameSnapshotType(data.DefaultFieldType, receiverType);
                return false;
            }
            finally { visiting.Remove(local); }
        }
        bool Key(object? value, TypeAnalysisContext expected, Instruction use)
        {
            // Only 32-bit integer keys can be proven.
            if (expected.Type is not (Il2CppTypeEnum.I4 or Il2CppTypeEnum.U4)) return false;
            // Constants must fit the expected type. An int of -1 fails for U4, and a uint of
            // 3000000000 fails for I4. A long of 4294967295 passes for U4 but not for I4.
            if (value is int i32) return expected.Type == Il2CppTypeEnum.I4 || i32 >= 0;
            if (value is uint u32) return expected.Type == Il2CppTypeEnum.U4 || u32 <= int.MaxValue;
            if (value is long i64) return i64 >= (expected.Type == Il2CppTypeEnum.I4 ? int.MinValue : 0) && i64 <= (expected.Type == Il2CppTypeEnum.I4 ? int.MaxValue : uint.MaxValue);
            if (value is ulong u64) return u64 <= (expected.Type == Il2CppTypeEnum.I4 ? int.MaxValue : uint.MaxValue);
            if (value is not LocalVariable local || !visiting.Add(local)) return false;
            try
            {
                if (!allDefinitions.ContainsKey(local) && !addressed.Contains(local)) return parameterType(local) is { } p && ValueTypeStackBufferRecovery.SameSnapshotType(p, expected);
                if (!TryProducer(local, use, false, out var producer)) return false;
                if (producer!.OpCode == OpCode.Move && producer.Operands?.Count == 2) return Key(producer.Operands[1], expected, producer);
                // The producer must be a direct call that the native decoder confirms targets the
                // pointer, with no recovered or native return-buffer handling.
                if (producer.OpCode != OpCode.Call || producer.Operands[0] is not ulong pointer || !nativeCall(producer, pointer) || producer.ReturnBufferRecovered || producer.NativeTrailingReturnBuffer || producer.NativeLeadingReturnBufferTarget != null) return false;
                var methods = methodsAt(pointer);
                if (methods.Length == 0) return false;
                var first = methods[0];
                // Every method registered at the pointer must be static, non-generic and free of
                // overrides, return the expected type, and match the first method's parameter
                // count and types. The call must carry exactly three operands beyond the
                // parameters.
                foreach (var m in methods)
                    if (m.Definition == null || !m.IsStatic || m.GenericParameters.Count > 0 || m.DeclaringType is not { } owner || owner is GenericInstanceTypeAnalysisContext || owner.GenericParameters.Count > 0 || m.OverrideReturnType != null || m.OverrideAttributes != null || m.OverrideImplAttributes != null || !ValueTypeStackBufferRecovery.SameSnapshotType(m.DefaultReturnType, expected) || m.Parameters.Count != first.Parameters.Count || producer.Operands.Count != m.Parameters.Count + 3 || m.Parameters.Where((p, i) => !ValueTypeStackBufferRecovery.SameSnapshotType(p.DefaultParameterType, first.Parameters[i].DefaultParameterType)).Any())
                        return false;
                // The last operand is followed through single-definition copies, with a separate
                // seen set against copy cycles.
                object? result = producer.Operands[^1];
                var seen = new HashSet<LocalVariable>();
                while (result is LocalVariable copiedResult && seen.Add(copiedResult) && TryProducer(copiedResult, producer, false, out var copy) && copy is { OpCode: OpCode.Move, Operands.Count: 2 })
                {
                    result = copy.Operands[1];
                }
                // The traced value must be an integer constant equal to zero of its own boxed
                // type. For example, a long result is compared with 0L, so Equals does not fail on
                // a type mismatch.
                if (result is not (int or uint or long or ulong) || !Equals(result, Convert.ChangeType(0, result.GetType()))) return false;
                // Each argument, taken from operand i+2, must itself be proven as a key of its
                // parameter's type. This recursion shares the same budget and guard set, and any
                // ref parameter fails.
                if (methods.Any(m => m.Parameters.Where((p, i) => p.Definition == null || p.IsRef || p.OverrideParameterType != null || p.OverrideAttributes != null || !Key(producer.Operands[i + 2], p.DefaultParameterType, producer)).Any())) return false;
                return true;
            }
            finally { visiting.Remove(local); }
        }
        // Reason is set before each stage, so a false return reports the stage that failed.
        reason = "receiver-source";
        if (!Receiver(receiver, call)) return false;
        reason = "key-source";
        if (!Key(key, keyType, call)) return false;
        reason = "accepted";
        return true;
    }
}
