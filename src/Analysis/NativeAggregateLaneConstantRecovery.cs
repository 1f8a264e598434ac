/*
 * Replaces a 16-byte read-only constant passed to a void method with a new local of the
 * parameter's four-float struct type. That local is filled by a matching getter call or by four
 * field moves inserted before the call. Run walks every call in the control-flow graph. Each
 * argument must pass Fields (four public, writable float fields at offsets 0, 4, 8 and 12), Read
 * (the bytes lie in read-only data) and a proof. Native instructions for the proof are read
 * lazily, at most once per method. Run returns true if any operand was replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateLaneConstantRecovery
{
    /// <summary>
    /// When prove is supplied, it decides every candidate and native code is never read.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, Func<Instruction, MethodAnalysisContext, int, MemoryOperand, bool>? prove = null)
    {
        if (method.ControlFlowGraph is null) return false;

        var changed = false;
        Iced.Intel.Instruction[]? native = null;
        // Separates "not read yet" from a read that returned null, so a failed read is not
        // retried.
        var readNative = false;

        bool Proven(Instruction call, MethodAnalysisContext target, int parameter, MemoryOperand literal)
        {
            if (prove is not null) return prove(call, target, parameter, literal);
            if (!readNative)
            {
                native = NativeAggregateLaneConstantArgumentProof.Read(method, true);
                readNative = true;
            }
            return native is not null &&
                NativeAggregateLaneConstantArgumentProof.Matches(native, call.Address, target, parameter, (ulong)literal.Addend);
        }

        foreach (var block in method.ControlFlowGraph!.Blocks)
            foreach (var call in block.Instructions.ToArray())
            {
                if (call.OpCode != OpCode.CallVoid || call.Operands.Count == 0 ||
                    call.Operands[0] is not MethodAnalysisContext { Definition: not null, IsVoid: true } target ||
                    target.OverrideAttributes is not null || target.OverrideReturnType is not null ||
                    target.GenericParameters.Count != 0)
                    continue;
                // Operand 0 is the target and instance calls carry a receiver next. For example,
                // an instance method with two parameters needs four operands.
                var first = target.IsStatic ? 1 : 2;
                if (call.Operands.Count != first + target.Parameters.Count) continue;
                for (var parameter = 0; parameter < target.Parameters.Count; parameter++)
                {
                    var parameterContext = target.Parameters[parameter];
                    if (parameterContext.Definition is null || parameterContext.OverrideParameterType is not null ||
                        parameterContext.OverrideAttributes is not null || call.Operands[first + parameter] is not MemoryOperand { IsConstant: true, ValueSize: 16 } literal)
                        continue;
                    var fields = Fields(parameterContext.ParameterType);
                    if (fields is null) continue;
                    var values = Read(method, literal);
                    // The proof runs after the cheaper type and data checks, so native code is
                    // only read for real candidates.
                    if (values is null || !Proven(call, target, parameter, literal)) continue;
                    // Suffixing with the current local count gives each local added in one run a
                    // different name.
                    var name = $"native_constant_{method.Locals.Count}";
                    var local = new LocalVariable(name, new Register(null, name), parameterContext.ParameterType);
                    method.Locals.Add(local);
                    // Looked up again because earlier insertions into this block shift the call's
                    // position.
                    var at = block.Instructions.IndexOf(call);
                    var getter = NativeAggregateLaneConstantGetter.Find(parameterContext.ParameterType, (ulong)literal.Addend);
                    if (getter is not null)
                        block.Instructions.Insert(at, new Instruction(call.Index, OpCode.Call, getter, local) { Address = call.Address, ReturnBufferRecovered = true });
                    else
                        for (var i = 0; i < 4; i++)
                            block.Instructions.Insert(at++, new Instruction(call.Index, OpCode.Move, new FieldReference(fields[i], local, i * 4) { NativeWidth = 4 }, values[i]) { Address = call.Address });
                    call.Operands[first + parameter] = local;
                    changed = true;
                }
            }
        return changed;
    }

    internal static FieldAnalysisContext[]? Fields(TypeAnalysisContext type)
    {
        // Rejects generic or overridden types, types without exactly four instance fields, and
        // types whose computed inline size is not 16.
        if (type.GenericParameters.Count != 0 || type.OverrideAttributes is not null || type.OverrideBaseType is not null ||
            type.Fields.Count(f => !f.IsStatic) != 4 ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) || size != 16)
            return null;
        var result = new List<FieldAnalysisContext>();
        for (var offset = 0; offset < 16; offset += 4)
        {
            // A field must start exactly at each 4-byte offset, so lane i always maps to
            // fields[i].
            var field = FrameReturnCopyRecovery.FindExactInlineField(type, offset);
            if (field is not { OverrideAttributes: null, OverrideFieldType: null, OverrideOffset: null, Visibility: FieldAttributes.Public, FieldType.Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4 } || (field.DefaultAttributes & FieldAttributes.InitOnly) != 0)
                return null;
            result.Add(field);
        }
        return [.. result];
    }

    internal static float[]? Read(MethodAnalysisContext method, MemoryOperand literal)
    {
        var binary = method.AppContext.Binary;
        var address = (ulong)literal.Addend;
        // Requires the 16 bytes to be read-only and mappable, and raw+16 to stay within the raw
        // image.
        if (!binary.IsInReadOnlyData(address, 16) || !binary.TryMapVirtualAddressToRaw(address, out var raw) || raw > binary.RawLength - 16)
            return null;
        var values = new float[4];
        for (var i = 0; i < 4; i++)
        {
            uint bits = 0;
            for (var offset = 0; offset < 4; offset++)
                bits |= (uint)binary.GetByteAtRawAddress((ulong)raw + (ulong)i * 4 + (ulong)offset) << (offset * 8);
            values[i] = BitConverter.Int32BitsToSingle((int)bits);
        }
        return values;
    }
}
