/*
 * Decides whether an unbox result can be retyped as a managed by-reference to its payload value
 * type, and recognizes a native string character read that can be emitted as a `get_Chars` call.
 * TryAdmitAliasedUnbox checks the result local, the payload reads and the boxed source through
 * HasEmittableBoxProducer. It then checks every memory read through the result against the
 * instruction that consumes it. Only after all of these pass does it change the local's type and
 * its CIL slot. The `reason` out value names the last check that failed, or "proven". The smaller
 * helpers compare scalar payloads, choose pointer load opcodes and classify types and memory
 * views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Builder.Metadata;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    internal static bool TryAdmitAliasedUnbox(Instruction unbox, TypeAnalysisContext payload, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, out string reason)
    {
        reason = "result-slot";
        // The result must be an untyped plain local that is not named after a method parameter.
        // Its CIL slot must not be shared with any other local, because retyping the slot at the
        // end would also retype that other local.
        if (unbox.Operands[1] is not LocalVariable { Type: null, IsThis: false, ParameterIndex: < 0 } result ||
            method.Parameters.Any(parameter => parameter.Name == result.Name) ||
            !locals.TryGetValue(result, out var slot) ||
            locals.Any(pair => pair.Key != result && pair.Value == slot))
            return false;
        var graph = context.ControlFlowGraph!;
        var width = UnboxTypeRecovery.ScalarPayloadWidth(payload, context.AppContext.Binary.is32Bit);
        // The payload width depends on the binary's bitness. The read check sets its own `reason`
        // when it fails.
        if (!UnboxTypeRecovery.HasOnlyPayloadReads(graph, unbox, width, out reason))
            return false;
        var instructions = graph.Blocks.SelectMany(block => block.Instructions).ToList();
        // Calls that carry a hidden return buffer are found once here. Both the producer check and
        // the consumer loop below reject on them.
        var carryingReturnBuffer = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(instructions);
        if (!HasEmittableBoxProducer(unbox, graph, method, locals, carryingReturnBuffer, out reason))
            return false;
        // Each memory operand based on the result counts as one consumer, so an instruction
        // holding two such operands adds two.
        var consumers = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode == OpCode.Nop || instruction == unbox)
                continue;
            for (var operand = 0; operand < instruction.Operands.Count; operand++)
            {
                if (instruction.Operands[operand] is not MemoryOperand view || view.Base != result)
                    continue;
                reason = "narrow-load";
                // A load narrower than four bytes makes the whole admission fail, even if the
                // other consumers are fine.
                if (view.ValueSize < 4)
                    return false;
                reason = "consumer-shape";
                TypeAnalysisContext? expected = null;
                TypeSignature? expectedSignature = null;
                // A move counts as a consumer only when the view is its source, operand 1 of
                // exactly two operands.
                if (instruction.OpCode == OpCode.Move && operand == 1 && instruction.Operands.Count == 2)
                {
                    switch (instruction.Operands[0])
                    {
                        case LocalVariable target:
                            if (!locals.TryGetValue(target, out var targetSlot))
                                return false;
                            reason = "consumer-slot";
                            // The destination must be an ordinary local. Its name must not contain
                            // any parameter's name.
                            if (target.IsThis || target.ParameterIndex >= 0 || method.Parameters.Any(parameter => parameter.Name != null && target.Name.Contains(parameter.Name)))
                                return false;
                            expected = target.Type;
                            expectedSignature = targetSlot.VariableType;
                            break;
                        case FieldReference field:
                            reason = "field-extent";
                            // For a field store, both the recorded access width (`Item2`) and the
                            // field type's scalar width must equal the payload width.
                            if (field.Access is not { } access || access.Item2 != width || UnboxTypeRecovery.ScalarPayloadWidth(field.Field.FieldType, context.AppContext.Binary.is32Bit) != width)
                                return false;
                            expected = field.Field.FieldType;
                            break;
                        default: return false;
                    }
                }
                else if (instruction.OpCode == OpCode.Return && operand == 0 && instruction.Operands.Count == 1)
                {
                    expected = context.ReturnType;
                    // A return consumer is checked against both the analysed return type and the
                    // emitted signature's return type.
                    expectedSignature = method.Signature?.ReturnType;
                }
                else if ((instruction.OpCode == OpCode.Call || instruction.OpCode == OpCode.Tail) && instruction.Operands[0] is MethodAnalysisContext target && !instruction.Operands.Contains("$object-construction"))
                {
                    reason = "call-return-buffer";
                    if (carryingReturnBuffer.Contains(instruction))
                        return false;
                    reason = "consumer-shape";
                    target = RefineGenericInstanceCallTargetFromReceiver(target, instruction);
                    // Call operands start after the target and one more slot, and tail operands
                    // start after the target alone; an instance receiver adds one more. For
                    // example, an instance Call with two parameters gives first = 3 and needs
                    // exactly 5 operands.
                    var first = (instruction.OpCode == OpCode.Call ? 2 : 1) + (!target.IsStatic ? 1 : 0);
                    if (instruction.Operands.Count != first + target.Parameters.Count)
                        return false;
                    var argument = operand - first;
                    // The view must sit in an argument position; a view used as the receiver or in
                    // an earlier slot is rejected.
                    if (argument < 0 || argument >= target.Parameters.Count)
                        return false;
                    expected = target.Parameters[argument].ParameterType;
                }
                else
                    return false;
                reason = "consumer-type";
                if (expected is null || !SameScalarPayload(payload, expected))
                    return false;
                var consumer = expected.ToBodyTypeSignature(method.DeclaringModule!, method.DeclaringType);
                reason = "consumer-slot";
                // When the destination already has a signature, it must match the consumer type
                // exactly, so the loaded value fits without conversion.
                if (expectedSignature is not null && !SignatureComparer.Default.Equals(expectedSignature, consumer))
                    return false;
                reason = "consumer-load";
                var pointer = context.AppContext.Binary.PointerSizeBytes;
                var typedLoad = PointerLoadOpCode(view.ValueSize, expected, payload, pointer);
                var supertypeLoad = PointerLoadOpCode(view.ValueSize, null, payload, pointer);
                // The load opcode chosen with the consumer type must equal the one chosen from the
                // payload alone. Otherwise the by-reference load would read a different shape than
                // the consumer expects.
                if (typedLoad != supertypeLoad)
                    return false;
                consumers++;
            }
        }
        reason = "no-consumers";
        if (consumers == 0)
            return false;
        // This is the only mutation. The analysis local and its CIL slot are retyped together so
        // they stay in agreement.
        var byReference = payload.MakeByReferenceType();
        result.Type = byReference;
        slot.VariableType = byReference.ToBodyTypeSignature(method.DeclaringModule!, method.DeclaringType);
        reason = "proven";
        return true;
    }

    // Negative recovery proof: exactly one coherent managed-reference definition reaches the selector.
    private static bool HasEmittableBoxProducer(Instruction unbox, ISILControlFlowGraph graph, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, HashSet<Instruction> carryingReturnBuffer, out string reason)
    {
        reason = "boxed-producer";
        // Each row keeps its block and position. `Single` throws unless the unbox appears exactly
        // once.
        var rows = graph.Blocks.SelectMany(block => block.Instructions.Select((instruction, index) => (block, instruction, index))).ToArray();
        var current = rows.Single(row => row.instruction == unbox);
        if (unbox.Operands[2] is not LocalVariable source) return false;
        var followed = new HashSet<LocalVariable>();
        // `followed` stops the walk along Move chains when a local repeats, so a cycle ends in
        // false instead of looping.
        while (source is not null && followed.Add(source))
        {
            // Untyped non-parameter locals sharing the source's name are treated as the same
            // storage.
            var identities = locals.Keys.Where(identity => identity.Type == null && identity.ParameterIndex < 0 && identity.Name == source.Name).Append(source).ToArray();
            foreach (var row in rows.Where(row => row.instruction.Operands.Count > 0))
            {
                // Any sign of the source escaping rejects the proof. This covers being handed to a
                // return-buffer call, being used as a memory base, being passed as a value-type
                // receiver, or being passed to a by-ref parameter.
                if (carryingReturnBuffer.Contains(row.instruction) && row.instruction.Operands.Any(operand => identities.Contains(operand)))
                {
                    reason = "boxed-storage-return-buffer";
                    return false;
                }
                if (row.instruction.Operands.Any(operand => operand is MemoryOperand { Base: { } memoryBase } && identities.Contains(memoryBase)))
                    return false;
                if (row.instruction.OpCode is OpCode.Call or OpCode.Tail && row.instruction.Operands[0] is MethodAnalysisContext target)
                {
                    var first = row.instruction.OpCode == OpCode.Call ? 2 : 1;
                    if (!target.IsStatic)
                    {
                        if (target.DeclaringType is { IsValueType: true } && row.instruction.Operands.Count > first && identities.Any(identity => row.instruction.Operands[first] == identity))
                            return false;
                        first++;
                    }
                    for (var index = 0; index < target.Parameters.Count && first + index < row.instruction.Operands.Count; index++)
                    {
                        if (target.Parameters[index].ParameterType is ByRefTypeAnalysisContext && identities.Any(identity => row.instruction.Operands[first + index] == identity))
                            return false;
                    }
                }
            }
            var definitions = rows.Where(row => row.instruction.GetDestination() == source).ToArray();
            var sourceParameter = method.Parameters.FirstOrDefault(parameter => parameter.Name == source.Name);
            // A parameter source with no definitions or modifications in the body is accepted only
            // if its declared type is a reference type. By-ref, pointer and generic-parameter
            // types are excluded.
            if (sourceParameter is not null && !source.IsThis && definitions.Length == 0 &&
                !rows.Any(row => Instruction.LocalModificationTypes.Contains(row.instruction.OpCode) && row.instruction.Operands.Count > 0 &&
                (row.instruction.Operands[0] == source || UnsafeRefAliasing.ExtractExactLocalAlias(row.instruction) == source)))
                return sourceParameter.ParameterType is { IsValueType: false } and not (ByReferenceTypeSignature or PointerTypeSignature or GenericParameterSignature);
            // A local source needs exactly one definition and a reference-typed CIL slot that is
            // not shared with any other local.
            if (sourceParameter is not null || source.IsThis || source.ParameterIndex >= 0 || definitions.Length != 1 ||
                !locals.TryGetValue(source, out var slot) || slot.VariableType.IsValueType ||
                slot.VariableType is ByReferenceTypeSignature or PointerTypeSignature or GenericParameterSignature ||
                locals.Any(pair => pair.Key != source && pair.Value == slot))
                return false;
            var definition = definitions[0];
            var (block, _, limit) = current;
            var ownBlocks = new HashSet<Block>();
            // A Move exposes another generated temporary with a single
            // straight-line definition. Follow only that chain.
            while (!ReferenceEquals(block, definition.block) && ownBlocks.Add(block) && block.Predecessors.Count == 1)
            {
                block = block.Predecessors[0];
                // In a predecessor block, every instruction comes before the current point, so the
                // limit becomes the whole block.
                limit = block.Instructions.Count;
            }
            // The definition must come before the current point; in the starting block that point
            // is the current instruction's index.
            if (!ReferenceEquals(block, definition.block) || definition.index >= limit)
                return false;
            // A move from another local continues the proof from that local, using the move as the
            // new current point.
            if (definition.instruction is { OpCode: OpCode.Move, Operands: [_, LocalVariable next] })
            {
                source = next;
                current = definition;
                continue;
            }
            if (definition.instruction is { OpCode: OpCode.Call, Operands: [MethodAnalysisContext call, ..] } && !carryingReturnBuffer.Contains(definition.instruction) &&
                !definition.instruction.Operands.Contains("$recovered-dispatch") && !definition.instruction.Operands.Contains("$object-construction"))
            {
                call = RefineGenericInstanceCallTargetFromReceiver(call, definition.instruction);
                // The call must return a managed reference and have exactly the target, one extra
                // slot, an optional receiver and its parameters. For example, a static call with
                // one parameter needs 3 operands.
                return IsManagedReference(call.ReturnType) && definition.instruction.Operands.Count == 2 + (!call.IsStatic ? 1 : 0) + call.Parameters.Count;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Enums are reduced to their underlying type first, so an enum backed by Int32 matches Int32.
    /// Wrapped types and enums whose underlying type cannot be found never match.
    /// </summary>
    private static bool SameScalarPayload(TypeAnalysisContext payload, TypeAnalysisContext consumer)
    {
        // The proof is only that both observations use the same underlying scalar.
        var left = payload.IsEnumType ? payload.TryGetEnumUnderlyingType() : payload;
        var right = consumer.IsEnumType ? consumer.TryGetEnumUnderlyingType() : consumer;
        return left is not null && right is not null && left.IsValueType && right.IsValueType && left is not WrappedTypeAnalysisContext && right is not WrappedTypeAnalysisContext && left.Type == right.Type;
    }

    /// <summary>
    /// Returns the first non-null, non-void value type whose value-type size equals `valueSize`, or
    /// null.
    /// </summary>
    private static TypeAnalysisContext? FirstMatchingStructType(int valueSize, params TypeAnalysisContext?[] candidates)
        => candidates.OfType<TypeAnalysisContext>().FirstOrDefault(candidate => candidate.IsValueType && candidate.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID && candidate.GetValueTypeSize() == valueSize);

    /// <summary>
    /// Tries four strategies in order and returns the first non-null opcode. `valueSize` is one
    /// variable passed by reference, so any change a helper makes carries into the later attempts.
    /// </summary>
    private static CilOpCode? PointerLoadOpCode(int valueSize, TypeAnalysisContext? expectedType, TypeAnalysisContext? storageType, int pointerSize)
    {
        return expectedType.PointerWidthStructLoad(ref valueSize, pointerSize) ??
               IndirectIntegerLoadRecovery.StorageLoad(valueSize, storageType?.Type) ??
               storageType.PointerWidthStructLoad(ref valueSize, pointerSize) ??
               ByRefCastRecovery.PointerFallbackUnpack(ref valueSize, pointerSize);
    }

    /// <summary>
    /// Void, pointers, by-refs and generic parameters are not managed references even though they
    /// are not value types.
    /// </summary>
    private static bool IsManagedReference(TypeAnalysisContext type) => !type.IsValueType && type is not (PointerTypeAnalysisContext or ByRefTypeAnalysisContext or GenericParameterTypeAnalysisContext) && type.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID;

    internal static bool ReadsOneElementField(MemoryOperand memory, TypeAnalysisContext elementType, int elementSize, int pointerSize)
    {
        // A view reads one field of a value-type element when it is narrower than the element and
        // is either pointer-sized or an exact positive-width view. For example, with 8-byte
        // pointers and 16-byte elements, an 8-byte view qualifies.
        return elementType.IsValueType && !memory.IsWholeValueCopy && (memory.ValueSize == pointerSize || (memory.IsExactWidthView && memory.ValueSize > 0)) && memory.ValueSize < elementSize;
    }

    internal static bool TryLoadStringCharacter(MemoryOperand memory, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var app = context.AppContext;
        var stringType = app.SystemTypes.SystemStringType;
        // The pattern is a 2-byte read at base + index * 2 + (two pointer words + 4). That offset
        // is 20 on 64-bit and 12 on 32-bit binaries. The index type must lie in the enum range I1
        // to U4.
        if (memory.Base is null || memory.Index is null || memory.ValueSize != 2 || memory.Scale != 2 ||
            memory.Addend != 2 * app.Binary.PointerSizeBytes + 4 || GetOperandType(memory.Base) != stringType ||
            GetOperandType(memory.Index)?.Type is not (>= Il2CppTypeEnum.IL2CPP_TYPE_I1 and <= Il2CppTypeEnum.IL2CPP_TYPE_U4))
            return false;
        if (!CanLoadManagedOperand(memory.Base, method, locals) || !CanLoadManagedOperand(memory.Index, method, locals))
            return false;
        // Taking two candidates detects ambiguity. Anything other than exactly one matching getter
        // declines the rewrite.
        var getter = stringType.Methods.Where(candidate => candidate.Name == "get_Chars" && !candidate.IsStatic && candidate.Parameters.Count == 1 && candidate.Parameters[0].ParameterType == app.SystemTypes.SystemInt32Type && candidate.ReturnType == app.SystemTypes.SystemCharType).Take(2).ToArray();
        if (getter.Length != 1)
            return false;
        // The string is loaded before the index so they become the receiver and argument of the
        // `callvirt`.
        LoadOperandForType(memory.Base, stringType, context, method, locals, false);
        LoadOperandForType(memory.Index, app.SystemTypes.SystemInt32Type, context, method, locals, false);
        _ = method.CilMethodBody!.Instructions.Add(CilOpCodes.Callvirt, getter[0].ToMethodDescriptor(method.DeclaringModule!));
        return true;
    }
}
