using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    // Follow a held slot through block-join phis and register copies to its unique
    // materialisation: the address of a plain stack slot.
    internal static bool TryResolveHeldFrameAddress(IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local, out int pointsAt, out string reason)
    {
        pointsAt = 0;
        var visited = new HashSet<LocalVariable> { local };
        var pending = new Queue<LocalVariable>();
        var addresses = new HashSet<int>();
        pending.Enqueue(local);
        while (pending.Count > 0)
        {
            if (visited.Count > 64)
            {
                reason = "too-wide";
                return false;
            }

            if (!definitions.TryGetValue(pending.Dequeue(), out var definition))
            {
                reason = "no-def";
                return false;
            }

            if (definition.OpCode == OpCode.Phi)
            {
                foreach (var operand in definition.Operands)
                {
                    if (operand is not LocalVariable incoming)
                    {
                        reason = "phi-operand";
                        return false;
                    }

                    if (visited.Add(incoming))
                        pending.Enqueue(incoming);
                }

                continue;
            }

            if (definition.OpCode != OpCode.Move || definition.Operands.Count < 2)
            {
                reason = "def:" + definition.OpCode;
                return false;
            }

            switch (definition.Operands[1])
            {
                case AddressOfOperand { Value: LocalVariable address } when IsPlainStackSlotName(address.Register.Name) && TryGetStackOffset(address, out var addressOffset):
                    addresses.Add(addressOffset);
                    break;
                case LocalVariable copied:
                    if (visited.Add(copied))
                        pending.Enqueue(copied);
                    break;
                default:
                    reason = "value:" + definition.Operands[1].GetType().Name;
                    return false;
            }
        }

        if (addresses.Count != 1)
        {
            reason = addresses.Count == 0 ? "no-address" : "ambiguous";
            return false;
        }

        foreach (var address in addresses)
            pointsAt = address;

        reason = "resolved";
        return true;
    }

    internal static string DescribeSlotDefinition(LocalVariable local, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out int pointsAt)
    {
        pointsAt = 0;
        if (!definitions.TryGetValue(local, out var definition))
            return "no-unique-def";

        if (definition.OpCode == OpCode.Phi)
            return "phi";

        if (definition.OpCode != OpCode.Move || definition.Operands.Count < 2)
            return "def:" + definition.OpCode;

        return definition.Operands[1] switch
        {
            AddressOfOperand { Value: LocalVariable { } address } when IsPlainStackSlotName(address.Register.Name) && TryGetStackOffset(address, out pointsAt) => "addr-of-slot",
            AddressOfOperand => "addr-of-other",
            LocalVariable { } source when IsPlainStackSlotName(source.Register.Name) => "slot-copy",
            _ => "value:" + definition.Operands[1].GetType().Name
        };
    }

    // Answer whether a buffer may adopt the local the method already has at this slot: the
    // conservative check. Several locals at the slot, a scalar use, an untyped local whose address
    // is taken more than once, a disagreeing type or an access of another width all refuse.
    internal static LocalVariable? FindAdoptableSlotLocal(MethodAnalysisContext method, int offset, TypeAnalysisContext type)
        => FindAdoptableSlotLocal(BuildSlotIndex(method), offset, type);

    private static LocalVariable? FindAdoptableSlotLocal(SlotIndex slots, int offset, TypeAnalysisContext type)
    {
        if (!slots.Locals.TryGetValue(offset, out var local) || local == null)
            return AdoptionProbe.Refuse(slots.Locals.ContainsKey(offset) ? "several-locals" : "no-slot-local");

        if (slots.ScalarUses.Contains(local))
            return AdoptionProbe.Refuse("scalar-use");

        if (slots.AddressTaken.GetValueOrDefault(local) > 1 && local.Type == null)
            return AdoptionProbe.Refuse("reused-untyped");

        if (local.Type != null && local.Type.FullName != type.FullName)
            return AdoptionProbe.Refuse("type-disagrees");

        // Every observed access must span the whole value type.
        var expected = X64CallingConventionResolver.GetValueTypeSize(type);
        if (expected > 0 && slots.ObservedWidths.TryGetValue(local, out var widths))
            foreach (var width in widths)
                if (width != expected)
                    return AdoptionProbe.Refuse("width");

        AdoptionProbe.Accept();

        return local;
    }

    // One buffer per slot and type. A named stack local that already holds stores is kept (an
    // adoptable slot local still receives the type); otherwise the slot's adoptable local becomes
    // the buffer, and failing that a new local is registered.
    private static StackBuffer GetOrCreateBuffer(MethodAnalysisContext method, Dictionary<(int, string), StackBuffer> buffers, SlotIndex slots, int offset, TypeAnalysisContext type)
    {
        // Only value types of more than a single value need a buffer.
        if (!type.IsValueType)
            return null!;

        if (IsSingleValueType(type))
            return null!;

        var key = (offset, type.FullName);
        if (buffers.TryGetValue(key, out var existing))
            return existing;

        var name = offset < 0
                ? $"stack_-{-offset:X}_{SanitizeName(type.Name)}"
                : $"stack_{offset:X}_{SanitizeName(type.Name)}";
        var existingLocal = method.Locals.Find(local => local.Register.Name == name);
        if (existingLocal != null && HoldsStores(method, existingLocal))
        {
            var adoptedUntyped = FindAdoptableSlotLocal(slots, offset, type);
            if (adoptedUntyped != null)
            {
                if (adoptedUntyped.Type == null)
                    adoptedUntyped.Type = type;
            }

            var kept = new StackBuffer(offset, type, existingLocal);
            buffers.Add(key, kept);
            return kept;
        }

        var adopted = FindAdoptableSlotLocal(slots, offset, type);
        if (adopted != null)
        {
            if (adopted.Type == null)
                adopted.Type = type;

            var buffer = new StackBuffer(offset, type, adopted);
            buffers.Add(key, buffer);

            return buffer;
        }

        var local = existingLocal ?? AddLocal(method, name, type);
        var created = new StackBuffer(offset, type, local);
        buffers.Add(key, created);

        return created;
    }

    private static bool HoldsStores(MethodAnalysisContext method, LocalVariable local)
    {
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            if (instruction.Destination is LocalVariable direct && ReferenceEquals(direct, local))
                return true;

            for (var chain = instruction.Destination as FieldReference; chain != null; chain = chain.Parent)
                if (ReferenceEquals(chain.Local, local)) return true;
        }

        return false;
    }

    // A synthesised local is registered with the method so that it is declared.
    private static LocalVariable AddLocal(MethodAnalysisContext method, string name, TypeAnalysisContext type)
    {
        var local = new LocalVariable(name, new Register(null, name), type);
        method.Locals.Add(local);

        return local;
    }

    // A stack slot handed to a `ref`/`&` parameter is a by-reference temporary; its value type is
    // the parameter's element type. Only untyped plain slots handed to by-ref parameters of a known
    // callee are typed, and only with value types of more than a single value.
    internal static bool TypeSlotsPassedByReference(MethodAnalysisContext method)
        => TypeSlotsPassedByReference(method, BuildUniqueDefinitionMap(method.ControlFlowGraph!.Instructions));

    private static bool TypeSlotsPassedByReference(MethodAnalysisContext method, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var stamped = false;

        // Slots read other than through their address are scalar uses and stay untyped.
        var blocked = new HashSet<LocalVariable>();
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (instruction.Operands[i] is AddressOfOperand)
                    continue;

                // A Move's destination operand is its own store, not a use that disproves the type.
                if (instruction.OpCode == OpCode.Move && i == 0)
                    continue;

                foreach (var source in ReadLocals(instruction.Operands[i]))
                    blocked.Add(source);
            }
        }

        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            if (!instruction.IsCall)
                continue;

            if (instruction.Operands[0] is not MethodAnalysisContext callee)
                continue;

            var skip = (callee.IsStatic ? 1 : 2) + (instruction.OpCode == OpCode.Call ? 1 : 0);
            for (var operandIndex = skip; operandIndex < instruction.Operands.Count; operandIndex++)
            {
                var parameterIndex = operandIndex - skip;
                if (parameterIndex >= callee.Parameters.Count)
                    continue;

                if (callee.Parameters[parameterIndex].ParameterType is not ByRefTypeAnalysisContext byRef)
                    continue;

                if (instruction.Operands[operandIndex] is not AddressOfOperand { Value: LocalVariable local }
                    || local.Type != null || !IsPlainStackSlotName(local.Register.Name) || blocked.Contains(local)
                    || !TryGetStackLocation(instruction.Operands[operandIndex], definitions, out _))
                    continue;

                var element = byRef.ElementType;
                if (element is GenericParameterTypeAnalysisContext || !element.IsValueType || IsSingleValueType(element))
                    continue;

                local.Type = element;
                stamped = true;
            }
        }

        return stamped;
    }

    // Records every stack slot handed to a by-ref parameter, with the kind of the parameter's
    // element type and whether that type is a state machine.
    private static void CensusByRefSlots(MethodAnalysisContext method, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            if (!instruction.IsCall) continue;
            if (instruction.Operands[0] is not MethodAnalysisContext callee) continue;
            var skip = (callee.IsStatic ? 1 : 2) + (instruction.OpCode == OpCode.Call ? 1 : 0);
            for (var operandIndex = skip; operandIndex < instruction.Operands.Count; operandIndex++)
            {
                var parameterIndex = operandIndex - skip;
                if (parameterIndex >= callee.Parameters.Count) continue;
                if (callee.Parameters[parameterIndex].ParameterType is not ByRefTypeAnalysisContext byRef) continue;
                if (!TryGetStackLocation(instruction.Operands[operandIndex], definitions, out var offset)) continue;
                var element = byRef.ElementType;
                var kind = element is GenericParameterTypeAnalysisContext ? "genericparam"
                    : element == null ? "ref"
                    : element.IsValueType ? (IsSingleValueType(element) ? "vt-scalar" : "vt-struct")
                    : "ref";
                var local = instruction.Operands[operandIndex] as LocalVariable ?? (instruction.Operands[operandIndex] as AddressOfOperand)?.Value as LocalVariable;
                ByRefSlotCensus.Record(method, callee, parameterIndex, byRef, offset,
                    local?.Type?.FullName ?? "-", element != null && IsStateMachineType(element), kind);
            }
        }
    }

    internal static bool IsStateMachineType(TypeAnalysisContext? type)
    {
        foreach (var item in type.InterfaceContexts)
            if (item != null && item.Namespace == "System.Runtime.CompilerServices" && item.Name == "IAsyncStateMachine")
                return true;

        return false;
    }

    // The value type a position expects a typed address to hand it: the instance of a value-type
    // member, or an argument whose parameter is a value type.
    internal static bool TryGetExpectedValueType(Instruction instruction, int operandIndex, out TypeAnalysisContext expectedType,
        ISet<Instruction>? carryingReturnBuffers = null)
    {
        expectedType = null!;
        if (!instruction.IsCall || instruction.Operands[0] is not MethodAnalysisContext callee) return false;

        // An unrecovered return buffer only counts where the caller marks the call as carrying
        // one, and the buffer's own position expects nothing.
        var trailing = instruction.OpCode == OpCode.Call && !instruction.ReturnBufferRecovered
            && (X64CallingConventionResolver.IsReturningAnOversizedStructure(callee) || X64CallingConventionResolver.UsesGenericReturnBuffer(callee));
        if (trailing)
        {
            if (carryingReturnBuffers == null || !carryingReturnBuffers.Contains(instruction) || operandIndex == (instruction.NativeTrailingReturnBuffer ? 3 : 2))
                return false;
        }

        var trailingShift = trailing && !instruction.NativeTrailingReturnBuffer ? 1 : 0;

        // An instance call on a value type receives its own value by address.
        if (IsValueTypeInstanceReceiver(instruction, operandIndex, carryingReturnBuffers))
            if (callee.DeclaringType is { IsValueType: true } declaring)
            {
                expectedType = declaring;
                return true;
            }

        var skip = (callee.IsStatic ? 1 : 2) + trailingShift;
        if (instruction.OpCode == OpCode.Call) skip++;
        if (IsObjectConstruction(instruction, callee)) skip = 2;
        var parameter = operandIndex - skip;
        if (parameter < 0 || parameter >= callee.Parameters.Count) return false;
        var parameterType = callee.Parameters[parameter].ParameterType;
        if (!parameterType.IsValueType) return false;
        expectedType = parameterType;

        return true;
    }

    private static bool IsValueTypeInstanceReceiver(Instruction instruction, int operandIndex, ISet<Instruction>? carryingReturnBuffers = null)
    {
        if (!instruction.IsCall || instruction.Operands[0] is not MethodAnalysisContext callee)
            return false;

        if (callee.IsStatic || IsObjectConstruction(instruction, callee))
            return false;

        if (callee.DeclaringType is not { IsValueType: true })
            return false;

        var trailingShift = !instruction.ReturnBufferRecovered && carryingReturnBuffers != null && carryingReturnBuffers.Contains(instruction) && !instruction.NativeTrailingReturnBuffer ? 1 : 0;
        var expected = 1 + (instruction.OpCode == OpCode.Call ? 1 : 0) + trailingShift;

        return operandIndex == expected;
    }

    // Whether a local is, through plain copies of the expected type, the whole result of a call
    // whose return buffer was recovered and which returns the expected type.
    internal static bool IsWholeCallResult(LocalVariable local, TypeAnalysisContext expectedType, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var visited = new HashSet<LocalVariable>();
        while (visited.Add(local) && local.Type != null && SameSnapshotType(local.Type, expectedType)
               && definitions.TryGetValue(local, out var definition)
               && definition is { OpCode: OpCode.Move, PreservesReadTiming: true, Operands: [_, LocalVariable source] })
            local = source;

        if (local.Type != null && SameSnapshotType(local.Type, expectedType)
                               && definitions.TryGetValue(local, out var definingCall)
                               && definingCall is { OpCode: OpCode.Call, ReturnBufferRecovered: true, Destination: LocalVariable destination }
                               && ReferenceEquals(destination, local) && definingCall.Operands[0] is MethodAnalysisContext calleeContext)
            return SameSnapshotType(calleeContext.ReturnType, expectedType);

        return false;
    }

    private static bool IsObjectConstruction(Instruction instruction, MethodAnalysisContext method)
    {
        // The exact marker operand is the proof.
        return instruction.OpCode == OpCode.Call
               && method.Name == ".ctor"
               && !method.IsStatic
               && instruction.Operands.Contains("$object-construction");
    }

    // Stack slot of a call argument, resolved through materialisation copies: the argument is
    // usually a copy register, and its definition (the `LocalVariable = &stack_xxx`
    // materialisation) is what carries the slot.
    private static bool TryGetStackLocation(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out int offset)
        => TryGetStackLocation(operand, definitions, null, out offset);

    // Follows an argument back through at most eight register copies to the address of the given
    // stack slot. It succeeds with the single whole refill of the slot between that address and
    // the use, or, when nothing rewrites the slot there, with the slot itself if it carries the
    // whole value.
    private static bool TryGetParkedSlotLocal(MethodAnalysisContext method, LocalVariable local, IReadOnlyDictionary<LocalVariable, Instruction> definitions, int offset, Instruction use,
        TypeAnalysisContext expectedType, IReadOnlyDictionary<int, List<int>> slotWrites, out LocalVariable? parked, out Instruction? refill)
    {
        parked = null;
        refill = null;
        for (var step = 0; step < 8; step++)
        {
            if (IsPlainStackSlotName(local.Register.Name) || !definitions.TryGetValue(local, out var definition)
                || definition.OpCode != OpCode.Move || definition.Operands.Count < 2)
                return false;

            switch (definition.Operands[1])
            {
                case AddressOfOperand { Value: LocalVariable slot } when IsPlainStackSlotName(slot.Register.Name) && TryGetStackOffset(slot, out var slotOffset) && slotOffset == offset:
                    if (definition.Index < 0 || use.Index < 0)
                        return false;

                    if (slotWrites.TryGetValue(offset, out var writes))
                    {
                        foreach (var write in writes)
                        {
                            if (write > definition.Index && write < use.Index
                                && (refill != null || !TryGetWholeRefill(method, definition, use, write, offset, expectedType, out refill)))
                            {
                                refill = null;
                                return false;
                            }
                        }
                    }

                    if (refill != null)
                        return true;

                    if (!CarriesWholeValue(slot, definitions, X64CallingConventionResolver.GetValueTypeSize(expectedType)))
                        return false;

                    parked = slot;
                    return true;
                case LocalVariable source:
                    local = source;
                    continue;
                default:
                    return false;
            }
        }

        return false;
    }

    // The write at `index` is accepted as a refill only when it lies in the use's block between
    // the address and the use, plainly copies a whole value of the expected type into a typed
    // local, and neither a call nor an indirect store follows it and no other stack write overlaps
    // the slot before the use.
    private static bool TryGetWholeRefill(MethodAnalysisContext method, Instruction address, Instruction use, int index, int offset, TypeAnalysisContext expectedType, out Instruction? refill)
    {
        refill = null;
        var size = X64CallingConventionResolver.GetValueTypeSize(expectedType);
        var block = method.ControlFlowGraph!.FindBlockByInstruction(use);
        if (size <= 0 || block == null || !block.Instructions.Contains(address))
            return false;

        var addressRow = block.Instructions.IndexOf(address);
        var useRow = block.Instructions.IndexOf(use);
        var refillRow = block.Instructions.FindIndex(row => row.Index == index);
        if (refillRow <= addressRow || refillRow >= useRow)
            return false;

        var candidate = block.Instructions[refillRow];
        object? value = null;
        var rejected = true;
        if (candidate is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [LocalVariable { Type: { } targetType }, var source] })
        {
            value = source;
            rejected = !SameSnapshotType(targetType, expectedType);
        }

        if (!rejected)
            rejected = value switch
            {
                LocalVariable { Type: { } sourceType } => !SameSnapshotType(sourceType, expectedType),
                FieldReference field => !SameSnapshotType(field.Field.FieldType, expectedType),
                _ => true
            };

        var widths = method.FrameAccessWidths;
        if (rejected || widths.GetValueOrDefault((candidate, 0)) < size)
            return false;

        for (var row = addressRow + 1; row < useRow; row++)
        {
            var instruction = block.Instructions[row];
            if (row > refillRow
                && (instruction.IsCall || instruction.OpCode == OpCode.IndirectCall || instruction.Destination is MemoryOperand or FieldReference))
                return false;

            if (row != refillRow && instruction.Destination is LocalVariable destination && TryGetStackOffset(destination, out var written)
                && written < offset + size && written + Math.Max(1, widths.GetValueOrDefault((instruction, 0))) > offset)
                return false;
        }

        refill = candidate;
        return true;
    }
}
