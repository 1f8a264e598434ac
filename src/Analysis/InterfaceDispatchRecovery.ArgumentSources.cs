/*
 * Proves, by walking unique definitions backwards from a use, that a value reaching a call has a
 * nameable source: a literal, a static field, an unwritten parameter or `this`, or a chain of
 * plain moves, conversions, calls and simple arithmetic over such sources. All checks share one
 * FieldOwnerRecoveryContext passed by reference. They read its definitions, blocks, dominance and
 * rows, and they write into captures (moves that load a field) and stackTypes (types proven for
 * untyped stack locals). The visiting set stops recursion through definition cycles, and the
 * finally blocks remove each local again once its branch ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL.BinaryStructures;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Returns true when value is a Single available at use. Several shapes are tried in turn, and
    /// only the first case that matches the value's kind can answer.
    /// </summary>
    private static bool IsSingleSource(object? value, Cpp2IL.Core.ISIL.Instruction use, ref FieldOwnerRecoveryContext a)
    {
        if (value is float) return true;
        // A field context is accepted only when static. Instance fields need a receiver whose
        // availability is not checked here.
        if (value is FieldAnalysisContext field) return field.IsStatic && field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4;
        // Access.Item2 must be 4, so only four-byte reads of a Single field qualify.
        if (value is Cpp2IL.Core.ISIL.FieldReference reference) return reference.Field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 && reference.Access is { Item2: 4 } && IsLegacyStaticSingleInitializer(reference, use, ref a);
        // A local defined by moving the literal 0 counts as Single zero only when the expected
        // type is Single. The zero move must come earlier in the same block or in a dominating
        // block, and the zero producer, or the native matcher when none is set, must accept it;
        // the proven type is then recorded for the untyped local.
        if (value is LocalVariable local && !local.TypeFromSiblingSlotVersion && (local.Type is null || local.Type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4) && a.singleType is { Type: Il2CppTypeEnum.IL2CPP_TYPE_R4 } && a.definitions.TryGetValue(local, out var zero) && zero is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [_, 0] } && a.blocks.TryGetValue(zero, out var zeroBlock) && a.blocks.TryGetValue(use, out var zeroUse) &&
            (ReferenceEquals(zeroBlock, zeroUse) ? zeroBlock.Instructions.IndexOf(zero) < zeroBlock.Instructions.IndexOf(use) : a.dominance.Dominates(zeroBlock, zeroUse)) && zeroTypeFactProducesResult(local, zero, use, ref a) &&
            (a.zeroProducer?.Invoke(zero, local) ?? NativeSingleZeroProducer.Matches(a.method, zero, local)))
        { a.stackTypes[local] = a.singleType; return true; }
        // An untyped local loaded from memory must be loaded earlier in the same block as the use.
        // If use is in another block its index is -1 and the check fails.
        if (value is LocalVariable moved && moved.Type is null && !moved.TypeFromSiblingSlotVersion && a.singleType is { Type: Il2CppTypeEnum.IL2CPP_TYPE_R4 } && a.definitions.TryGetValue(moved, out var load) && load is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } && load.Operands[1] is MemoryOperand loadedField && a.blocks.TryGetValue(load, out var loadBlock) && loadBlock.Instructions.IndexOf(use) > loadBlock.Instructions.IndexOf(load) && zeroTypeFactProducesResult(moved, load, use, ref a) && isMaterializedFieldAddress(load, moved, loadedField, ref a))
        { a.stackTypes[moved] = a.singleType; return true; }
        // A four-byte frame read through another local qualifies only when its block has at most
        // one predecessor, so nothing outside the block can write to the slot first.
        if (value is LocalVariable loadResult && loadResult.Type is null && !loadResult.TypeFromSiblingSlotVersion && ValueTypeStackBufferRecovery.TryGetStackOffset(loadResult, out _) && a.definitions.TryGetValue(loadResult, out var residentLoad) && residentLoad is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } && residentLoad.Operands[1] is LocalVariable residentAddress && a.method.FrameAccessWidths.TryGetValue((residentLoad, 0), out var residentWidth) && residentWidth == 4 && a.blocks.TryGetValue(residentLoad, out var residentBlock) && residentBlock.Predecessors.Count <= 1)
        {
            var start = residentBlock.Instructions.IndexOf(residentLoad);
            var end = residentBlock.Instructions.IndexOf(use);
            // Between the read and the use no call may run and no stack-slot local may be written;
            // either could change the slot. When use is not in the block, end is -1 and the start
            // >= end test refuses.
            if (start >= end || residentBlock.Instructions.Skip(start + 1).Take(end - start - 1).Any(row => row.OpCode is OpCode.Call or OpCode.IndirectCall or OpCode.FunctionCall || (row.Destination is LocalVariable slot && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _))) || !IsSingleSource(residentAddress, residentLoad, ref a)) return false;
            // The address local either has a declared type or was given one in stackTypes by the
            // recursive call just above.
            a.stackTypes[loadResult] = residentAddress.Type ?? a.stackTypes[residentAddress];
            return true;
        }
        // Past this point only locals declared as Single are considered, and a local already being
        // visited is refused to break cycles.
        if (value is not LocalVariable local32 || local32.Type?.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4 || local32.TypeFromSiblingSlotVersion || !a.visiting.Add(local32)) return false;
        try
        {
            if (!a.definitions.TryGetValue(local32, out var instruction))
            {
                // Without a definition the local must be a Single parameter that no row ever
                // writes, so it still holds the incoming value.
                if (!(local32.ParameterIndex >= 0 && local32.ParameterIndex < a.method.Parameters.Count && a.method.Parameters[local32.ParameterIndex].ParameterType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 && !a.rows.Any(row => row.Destination == local32) && zeroTypeFactProducesResult(local32, null, use, ref a)))
                    return false;
                return true;
            }
            // The definition must precede the use in the same block or dominate the use's block;
            // otherwise the value might not be the one the use sees.
            if (!a.blocks.TryGetValue(instruction, out var defBlock) || !a.blocks.TryGetValue(use, out var useBlock) || (ReferenceEquals(defBlock, useBlock) ? defBlock.Instructions.IndexOf(instruction) >= defBlock.Instructions.IndexOf(use) : !a.dominance.Dominates(defBlock, useBlock)) || !zeroTypeFactProducesResult(local32, instruction, use, ref a)) return false;
            if (instruction is { OpCode: OpCode.Move, NumericConversion: null, Operands.Count: 2 })
            {
                // A plain memory load with no width extension is judged only by
                // isMaterializedFieldAddress, not recursively.
                if (!instruction.WidthExtension.HasValue && instruction.Operands[1] is MemoryOperand memoryOperand) return isMaterializedFieldAddress(instruction, local32, memoryOperand, ref a);
                if (!IsSingleSource(instruction.Operands[1], instruction, ref a)) return false;
                // Field loads are captured so the row that reads the field is kept.
                if (instruction.Operands[1] is Cpp2IL.Core.ISIL.FieldReference or FieldAnalysisContext) a.captures.Add(instruction);
                return true;
            }
            // An Int32-to-Single conversion is accepted when its input passes IsInt32Source.
            if (instruction is { OpCode: OpCode.Move, Operands.Count: 2, WidthExtension: null, NumericConversion: ({ Type: Il2CppTypeEnum.IL2CPP_TYPE_R4 }, { Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 }) }) return IsInt32Source(instruction.Operands[1], instruction, ref a);
            // A call result counts only when the callee returns Single in xmm0 and its own
            // receiver and arguments also prove out.
            if (instruction is { OpCode: OpCode.Call, Operands: [MethodAnalysisContext callee, ..] }) return callee.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 && local32.Register.Name == "xmm0" && !local32.IsReturnBuffer && methodsAndSourcesSucceed(instruction, callee, ref a);
            // Arithmetic needs two inputs in operands 1 and 2, and both must be Single sources in
            // their own right.
            if (instruction.OpCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide) return instruction.Operands.Count == 3 && IsSingleSource(instruction.Operands[1], instruction, ref a) && IsSingleSource(instruction.Operands[2], instruction, ref a);
            return false;
        }
        finally { a.visiting.Remove(local32); }
    }

    /// <summary>
    /// Accepts only a bool literal or a local declared Boolean. Its caller feeds the result into an
    /// Int32-to-Single conversion.
    /// </summary>
    private static bool IsInt32Source(object? value, Cpp2IL.Core.ISIL.Instruction use, ref FieldOwnerRecoveryContext a)
    {
        switch (value)
        {
            case bool: return true;
            case LocalVariable local when local.Type is { Type: Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN } && !local.TypeFromSiblingSlotVersion && a.visiting.Add(local):
                try
                {
                    if (!a.definitions.TryGetValue(local, out var instruction))
                    {
                        // A parameter qualifies only without an override type, with a Boolean
                        // default type, and when never written.
                        if (!(local.ParameterIndex >= 0 && local.ParameterIndex < a.method.Parameters.Count && a.method.Parameters[local.ParameterIndex].OverrideParameterType is null && a.method.Parameters[local.ParameterIndex].DefaultParameterType.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN && !a.rows.Any(row => row.Destination == local) && zeroTypeFactProducesResult(local, null, use, ref a)))
                            return false;
                        return true;
                    }
                    // Any definition carrying a numeric conversion is refused before the shape
                    // checks below.
                    if (!a.blocks.TryGetValue(instruction, out var defBlock) || !a.blocks.TryGetValue(use, out var useBlock) || (ReferenceEquals(defBlock, useBlock) ? defBlock.Instructions.IndexOf(instruction) >= defBlock.Instructions.IndexOf(use) : !a.dominance.Dominates(defBlock, useBlock)) || !zeroTypeFactProducesResult(local, instruction, use, ref a) || instruction.NumericConversion is not null) return false;
                    // A plain move, or a movzx extension matching ("movzx", 4 or 8, 1), passes the
                    // Boolean through unchanged.
                    if (instruction is { OpCode: OpCode.Move, Operands.Count: 2, WidthExtension: null or ("movzx", 4 or 8, 1) }) return IsInt32Source(instruction.Operands[1], instruction, ref a);
                    if (instruction.WidthExtension is not null) return false;
                    // Xor with 1 and comparison with 0 map a Boolean to a Boolean. Given b, "b xor
                    // 1" or "b == 0" qualify when b itself does.
                    return instruction is { Operands.Count: 3 } && (instruction.OpCode is OpCode.Xor && instruction.Operands[2] is 1 or 1ul || instruction.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual && instruction.Operands[2] is 0 or 0ul) && IsInt32Source(instruction.Operands[1], instruction, ref a);
                }
                finally { a.visiting.Remove(local); }
            default: return false;
        }
    }

    /// <summary>
    /// Proves an Int32 source. Literals, static I4 fields, width-4 I4 field reads, unwritten I4
    /// parameters and plain move chains over these are accepted.
    /// </summary>
    private static bool IsNativeInt32Source(object? value, Cpp2IL.Core.ISIL.Instruction use, ref FieldOwnerRecoveryContext a)
    {
        switch (value)
        {
            case int: return true;
            case FieldAnalysisContext field: return field.IsStatic && field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_I4;
            case Cpp2IL.Core.ISIL.FieldReference reference: return reference.Field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_I4 && reference.Access is { Item2: 4 } && IsLegacyStaticSingleInitializer(reference, use, ref a);
            case LocalVariable local when !local.TypeFromSiblingSlotVersion && a.visiting.Add(local):
                try
                {
                    if (!a.definitions.TryGetValue(local, out var instruction)) return local.ParameterIndex >= 0 && local.ParameterIndex < a.method.Parameters.Count && a.method.Parameters[local.ParameterIndex].ParameterType.Type == Il2CppTypeEnum.IL2CPP_TYPE_I4 && local.Type is { Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 } && !a.rows.Any(row => row.Destination == local) && zeroTypeFactProducesResult(local, null, use, ref a);
                    // Only a plain move without conversion is accepted as a definition. Every
                    // other opcode refuses, even if it would yield an Int32.
                    if (instruction.OpCode != OpCode.Move || instruction.NumericConversion.HasValue || !a.blocks.TryGetValue(instruction, out var defBlock) || !a.blocks.TryGetValue(use, out var useBlock) || (ReferenceEquals(defBlock, useBlock) ? defBlock.Instructions.IndexOf(instruction) >= defBlock.Instructions.IndexOf(use) : !a.dominance.Dominates(defBlock, useBlock)) || !zeroTypeFactProducesResult(local, instruction, use, ref a) || !IsNativeInt32Source(instruction.Operands[1], instruction, ref a)) return false;
                    if (instruction.Operands[1] is Cpp2IL.Core.ISIL.FieldReference or FieldAnalysisContext) a.captures.Add(instruction);
                    return true;
                }
                finally { a.visiting.Remove(local); }
            default: return false;
        }
    }

    /// <summary>
    /// Checks that a call's receiver and each argument come from a source still meaning the same
    /// value at the call site.
    /// </summary>
    private static bool methodsAndSourcesSucceed(Cpp2IL.Core.ISIL.Instruction producer, MethodAnalysisContext callee, ref FieldOwnerRecoveryContext a)
    {
        // Operands hold the callee and result first, then `this` for instance callees, then the
        // arguments. An instance callee with two parameters therefore needs at least 3 + 2 = 5
        // operands.
        var firstParameter = callee.IsStatic ? 2 : 3;
        if (producer.Operands.Count < firstParameter + callee.Parameters.Count) return false;
        if (!callee.IsStatic && !IsLiveThisPointerSource(producer.Operands[2], producer, ref a)) return false;
        for (var index = 0; index < callee.Parameters.Count; index++)
        {
            var expected = callee.Parameters[index].ParameterType;
            var argument = producer.Operands[firstParameter + index];
            var argumentUse = producer;
            var copySeen = new HashSet<LocalVariable>();
            // Plain move chains are followed back to their origin. copySeen stops the walk if a
            // chain loops.
            while (argument is LocalVariable copy && copySeen.Add(copy) && a.definitions.TryGetValue(copy, out var load) && load is { OpCode: OpCode.Move, NumericConversion: null })
            {
                // Each hop must precede or dominate the row it feeds, measured from the previous
                // hop rather than from the call.
                if (!a.blocks.TryGetValue(load, out var loadBlock) || !a.blocks.TryGetValue(argumentUse, out var useBlock) || (ReferenceEquals(loadBlock, useBlock) ? loadBlock.Instructions.IndexOf(load) >= loadBlock.Instructions.IndexOf(argumentUse) : !a.dominance.Dominates(loadBlock, useBlock)) || !zeroTypeFactProducesResult(copy, load, argumentUse, ref a)) return false;
                if (load.Operands[1] is Cpp2IL.Core.ISIL.FieldReference or FieldAnalysisContext) a.captures.Add(load);
                argumentUse = load;
                argument = load.Operands[1];
            }
            // A parameter of the analysed method is forwarded only when its declared and local
            // types are the very same object as the callee's parameter type and it is never
            // written.
            if (argument is LocalVariable incoming && incoming.ParameterIndex >= 0 && incoming.ParameterIndex < a.method.Parameters.Count && ReferenceEquals(a.method.Parameters[incoming.ParameterIndex].ParameterType, expected) && ReferenceEquals(incoming.Type, expected) && !incoming.TypeFromSiblingSlotVersion && !a.rows.Any(row => row.Destination == incoming) && zeroTypeFactProducesResult(incoming, null, argumentUse, ref a)) continue;
            if (expected.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 && argument is float) continue;
            if (expected.Type == Il2CppTypeEnum.IL2CPP_TYPE_I4 && argument is int) continue;
            // For I4 and Single parameters a static field, or a width-4 field read of that type,
            // is also accepted.
            if (expected.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_R4) { if (argument is FieldAnalysisContext { IsStatic: true } field && field.FieldType.Type == expected.Type) continue; if (argument is Cpp2IL.Core.ISIL.FieldReference { Field.FieldType.Type: var loadedType, Access: (_, 4) } reference && loadedType == expected.Type && IsLegacyStaticSingleInitializer(reference, argumentUse, ref a)) continue; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Proves that a value is the analysed method's own `this`, reached through dominating plain
    /// copies.
    /// </summary>
    private static bool IsLiveThisPointerSource(object? value, Cpp2IL.Core.ISIL.Instruction use, ref FieldOwnerRecoveryContext a)
    {
        var copySeen = new HashSet<LocalVariable>();
        while (value is LocalVariable copy && copySeen.Add(copy) && a.definitions.TryGetValue(copy, out var load) && load is { OpCode: OpCode.Move, NumericConversion: null })
        {
            if (!a.blocks.TryGetValue(load, out var loadBlock) || !a.blocks.TryGetValue(use, out var useBlock) || (ReferenceEquals(loadBlock, useBlock) ? loadBlock.Instructions.IndexOf(load) >= loadBlock.Instructions.IndexOf(use) : !a.dominance.Dominates(loadBlock, useBlock)) || !zeroTypeFactProducesResult(copy, load, use, ref a)) return false;
            use = load;
            value = load.Operands[1];
        }
        // The receiver must be typed exactly as the declaring type and never reassigned, so its
        // value at entry is the one used.
        return value is LocalVariable { IsThis: true } receiver && ReferenceEquals(receiver.Type, a.method.DeclaringType) && !receiver.TypeFromSiblingSlotVersion && !a.rows.Any(row => row.Destination == receiver) && zeroTypeFactProducesResult(receiver, null, use, ref a);
    }
}
