/*
 * Rewrites lifted ISIL moves that read a private, reference-typed instance field straight from
 * memory into calls to a getter that a proof helper links to that field. Each move is checked
 * against the native x64 mov it was lifted from. RunDirectReferences and RewriteDirect handle a
 * field read from an object held in a local. Run and Rewrite handle a field nested inside a
 * generic value-type field of such an object. On the direct path, the loaded value can also be
 * followed into a later call in the same block; such links are checked against the native stream,
 * stored per method in PendingDirect with their rows retained, and replayed by
 * RunLateDirectReferences, which then releases the rows and removes dead stores.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;
using Code = Iced.Intel.Code;
namespace Cpp2IL.Core.Analysis;

internal static class NativeFieldGetterRecovery
{
    /// <summary>
    /// Conditional writes count as writes, so ForwardedLifetime rejects any instruction that might
    /// clobber a tracked register, not only one that surely does.
    /// </summary>
    internal static bool IsWrite(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Weakly keyed by method. ConditionalWeakTable.Add throws on an existing key, which is why
    /// RunDirectReferences removes an old entry before adding.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Pending> PendingDirect = new();
    /// <summary>
    /// Capture is the ISIL move, Consumer a later call in the same block, and Operand the index in
    /// Consumer.Operands holding the very same source operand object.
    /// </summary>
    private sealed record Forwarded(Instruction Capture, Instruction Consumer, int Operand);
    /// <summary>
    /// Retention is the handle from RetainForRecovery for the capture rows; disposing it releases
    /// them.
    /// </summary>
    private sealed record Pending(Forwarded[] Links, IDisposable Retention);

    // Captures whose loaded value is forwarded to a later call keep their ISIL rows retained until RunLateDirectReferences
    // can rewrite the final method body.
    internal static bool RunDirectReferences(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries qualify, matching the Mov_r64_rm64 checks below.
        if (method.AppContext.Binary is not PE or { is32Bit: true } || method.ControlFlowGraph is not { } cfg)
            return false;

        // Pairs each qualifying move with later calls in its block that pass the identical operand
        // object (by reference, not by value). Argument scanning starts at 2 for Call, past the
        // method and result slot, and at 1 for CallVoid. Captures from an 8-byte MemoryOperand on
        // a local also qualify here, but only FieldReference rows are rewritten later.
        var links = new List<Forwarded>();
        foreach (var block in cfg.Blocks)
            foreach (var capture in block.Instructions)
                if (capture.OpCode == OpCode.Move && capture.Operands is { Count: 2 } operands && operands[0] is LocalVariable
                    && (operands[1] is FieldReference { Parent: null, Field.IsStatic: false, Field.Visibility: FieldAttributes.Private, Field.FieldType.IsValueType: false }
                        or MemoryOperand { Base: LocalVariable, Index: null, ValueSize: sizeof(long) }))
                    foreach (var consumer in block.Instructions.Skip(block.Instructions.IndexOf(capture) + 1))
                        if (consumer.OpCode is OpCode.Call or OpCode.CallVoid && consumer.Operands[0] is MethodAnalysisContext)
                            for (var i = consumer.OpCode == OpCode.Call ? 2 : 1; i < consumer.Operands.Count; i++)
                                if (ReferenceEquals(operands[1], consumer.Operands[i]))
                                    links.Add(new(capture, consumer, i));

        // This test does not require a non-static field. With neither links nor such a row, the
        // native decode is skipped.
        var trackedLocal = cfg.Instructions.Any(r => r.OpCode == OpCode.Move && r.Operands is { Count: 2 } operands
            && operands[0] is LocalVariable && operands[1] is FieldReference { Parent: null, Field.Visibility: FieldAttributes.Private, Field.FieldType.IsValueType: false });
        if (links.Count == 0 && !trackedLocal)
            return false;

        // Native instructions are keyed by IP so each ISIL row can be matched through its Address.
        var native = X86Utils.Iterate(method).ToDictionary(n => n.IP);
        // A link survives only if its native load matches the capture exactly and the value stays
        // intact until the call. For example, a capture at 0x1000 with its consumer at 0x1090
        // fails, since the two are 144 bytes apart.
        links.RemoveAll(l => !native.TryGetValue(l.Capture.Address, out var load) || !OriginalCapture(l.Capture, load) || !ForwardedLifetime(native, l.Capture.Address, l.Consumer.Address));
        if (links.Count != 0)
        {
            if (PendingDirect.TryGetValue(method, out var old))
            {
                // Disposing the earlier retention before replacing the entry stops the old rows
                // from being held.
                old.Retention.Dispose();
                _ = PendingDirect.Remove(method);
            }
            // Rows are retained only when at least one link survives; this array is what
            // RunLateDirectReferences replays.
            PendingDirect.Add(method, new(links.ToArray(),
                cfg.RetainForRecovery(links.Select(l => l.Capture))));
        }

        // The rewrite runs now even with no links, because rows without forwarding can still be
        // rewritten.
        return RunDirectCore(method, native, [.. links]);
    }

    internal static bool RunLateDirectReferences(MethodAnalysisContext method)
    {
        if (!PendingDirect.TryGetValue(method, out var pending))
            return false;
        // Removing the entry first makes a second late call a no-op. The finally block releases
        // the retained rows even if the rewrite throws.
        _ = PendingDirect.Remove(method);
        try
        {
            return RunDirectCore(method, X86Utils.Iterate(method).ToDictionary(n => n.IP), pending.Links);
        }
        finally
        {
            ReleaseDirectCaptures(method, pending.Retention);
        }
    }

    internal static void ReleaseDirectCaptures(MethodAnalysisContext method, IDisposable retention)
    {
        // The retained rows are released before RemoveDeadStores scans the graph.
        retention.Dispose();
        if (method.ControlFlowGraph is { } cfg)
            DeadCodeEliminator.RemoveDeadStores(cfg);
    }

    private static bool RunDirectCore(MethodAnalysisContext method, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, Forwarded[] links)
    {
        // This filter admits static fields as well; RewriteDirect rejects them.
        var rows = method.ControlFlowGraph!.Instructions
            .Where(r => r.OpCode == OpCode.Move && r.Operands is { Count: 2 } operands && operands[0] is LocalVariable
                && operands[1] is FieldReference { Parent: null, Field.Visibility: FieldAttributes.Private, Field.FieldType.IsValueType: false })
            .ToArray();
        if (rows.Length == 0)
            return false;
        var changed = false;
        // Using |= lets every row be tried after a success. A row named by any link gets
        // originalCaptureProved, which waives the register-name checks in RewriteDirect.
        foreach (var row in rows)
            if (native.TryGetValue(row.Address, out var load))
                changed |= RewriteDirect(method, row, load, field =>
                {
                    return NativeInlinePairGetterProof.TryProveDirectReferenceGetter(method, field, out var result, out _) ? result : null;
                }, out _, [.. links.Where(l => l.Capture == row).Select(l => (l.Consumer, l.Operand))], links.Any(l => l.Capture == row));
        return changed;
    }

    internal static bool RewriteDirect(MethodAnalysisContext method, Instruction row, Iced.Intel.Instruction native,
        Func<FieldAnalysisContext, MethodAnalysisContext?> prove, out string reason,
        IReadOnlyList<(Instruction, int)>? forwarded = null, bool originalCaptureProved = false)
    {
        // The reason string names the stage that rejected the row; it becomes "accepted" only on
        // success.
        reason = "direct-shape";
        // The row must be a plain move into a local that is not this, a parameter or a return
        // buffer. Its source must be an instance field of a reference type, read through a typed
        // local matching the field's declaring type. The native instruction must be an unprefixed
        // 64-bit mov reg,[base+disp] with no index.
        if (method.ControlFlowGraph is not { } cfg
            || row is not { OpCode: OpCode.Move, CarriesASpellableConversion: false, NumericConversion: null, WidthExtension: null }
            || row.Operands is not { Count: 2 } operands
            || operands[0] is not LocalVariable destination
            || operands[1] is not FieldReference { Parent: null, Local: { } local, Field.IsStatic: false, Field.DeclaringType.IsValueType: false } source
                || local.TypeFromSiblingSlotVersion || local.Type is null || !ValueTypeStackBufferRecovery.SameSnapshotType(local.Type, source.Field.DeclaringType)
            || destination is not { IsThis: false, ParameterIndex: < 0, IsReturnBuffer: false }
            || native is { IsInvalid: true } or { HasLockPrefix: true } or { HasRepPrefix: true } or { HasRepnePrefix: true } or { SegmentPrefix: not Register.None }
                or { Code: not Code.Mov_r64_rm64 } or { Op1Kind: not OpKind.Memory } or { MemoryIndex: not Register.None }
            || native.MemorySize.GetSize() != 8 || native.Op0Register.GetSize() != 8)
            return false;
        reason = "direct-native-field";
        // The displacement must equal both the operand offset and the field's declared offset. For
        // example, a field at 0x18 needs mov reg,[base+0x18].
        if (!originalCaptureProved && (local.Register.Name != X86Utils.GetRegisterName(native.MemoryBase)
                || destination.Register.Name != X86Utils.GetRegisterName(native.Op0Register))
            || source.Offset != (long)native.MemoryDisplacement64 || source.Offset != source.Field.Offset || source.Access is not (_, 8))
            return false;
        // Reads of a field of the method's own declaring type are left alone.
        if (ValueTypeStackBufferRecovery.SameSnapshotType(method.DeclaringType, source.Field.DeclaringType)) { reason = "direct-own-field"; return false; }
        reason = "direct-getter-proof";
        var provider = prove(source.Field);
        // The getter must be a parameterless instance method on the local's type whose return type
        // can receive the field's type.
        if (provider is not { IsStatic: false, Parameters.Count: 0 }
            || !ValueTypeStackBufferRecovery.SameSnapshotType(provider.DeclaringType, local.Type)
            || !NativeInlinePairGetterProof.AcceptsReference(source.Field.FieldType, provider.ReturnType))
            return false;

        reason = "direct-consumers";
        if (cfg.FindBlockByInstruction(row) is not { } block) return false;
        var consumers = new List<(Instruction, int)>();
        // Every use of the destination in the graph must be a direct call argument later in the
        // same block. Any other use, a constructor call, or a call returning through a buffer
        // rejects the whole row, because after the rewrite this row no longer writes the
        // destination.
        foreach (var instruction in cfg.Instructions)
        {
            if (ReferenceEquals(instruction, row) || instruction.OpCode == OpCode.Nop) continue;
            for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
            {
                // A forwarded use still holds the original field reference instead of the
                // destination. It must name the same local, field, offset and 8-byte width.
                var forwardedUse = forwarded is { } && forwarded.Contains((instruction, operandIndex));
                if (!Contains(instruction.Operands[operandIndex], destination) && !forwardedUse) continue;
                if ((!ReferenceEquals(instruction.Operands[operandIndex], destination)
                        && (!forwardedUse || instruction.Operands[operandIndex] is not FieldReference { Parent: null } forwardedField
                            || !ReferenceEquals(forwardedField.Local, local)
                            || !ReferenceEquals(forwardedField.Field, source.Field) || forwardedField.Offset != source.Offset || forwardedField.Access is not (_, 8)))
                    || instruction.OpCode is not (OpCode.Call or OpCode.CallVoid) || instruction.Operands[0] is not MethodAnalysisContext consumer
                    || instruction.Operands.Contains("$object-construction")
                    || Utils.X64CallingConventionResolver.IsReturningAnOversizedStructure(consumer)
                    || Utils.X64CallingConventionResolver.UsesGenericReturnBuffer(consumer)
                    || !ReferenceEquals(cfg.FindBlockByInstruction(instruction), block)
                    || block.Instructions.IndexOf(instruction) <= block.Instructions.IndexOf(row))
                    return false;
                var first = instruction.OpCode == OpCode.Call ? 2 : 1;
                // The parameter index skips the method, the Call result slot and an instance
                // receiver. For Call [m, ret, this, a0, a1], operand 4 gives 4-2-1 = 1.
                var parameterIndex = operandIndex - first - (!consumer.IsStatic ? 1 : 0);
                if (parameterIndex < 0 || parameterIndex >= consumer.Parameters.Count
                    || !NativeInlinePairGetterProof.AcceptsReference(provider.ReturnType, consumer.Parameters[parameterIndex].ParameterType))
                    return false;
                consumers.Add((instruction, operandIndex));
            }
        }

        // A load with no call use stays unchanged.
        if (consumers.Count == 0) return false;
        // The temporary is named after the row index, giving each rewritten row its own local.
        var temporary = $"field_getter_{row.Index}";
        var result = new LocalVariable(temporary, new(null, temporary, -1), provider.ReturnType);
        method.Locals.Add(result);
        // The move becomes provider(local) writing the temporary, and every recorded use is
        // redirected to that temporary.
        row.OpCode = OpCode.Call;
        row.Operands = [provider, result, local];
        foreach (var (instruction, operandIndex) in consumers) instruction.Operands[operandIndex] = result;
        reason = "accepted";
        return true;
    }

    // Checks that the ISIL move corresponds to the plain 64-bit native register load it was lifted from.
    internal static bool OriginalCapture(Instruction capture, Iced.Intel.Instruction load) =>
        capture is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } && capture.Operands is { Count: 2 } operands
        && operands[0] is LocalVariable destination && operands[1] is { } source
        && load is { IsInvalid: false, Code: Code.Mov_r64_rm64, Op1Kind: OpKind.Memory, MemoryBase: not Register.None and not Register.RSP, MemoryIndex: Register.None,
                HasLockPrefix: false, HasRepPrefix: false, HasRepnePrefix: false, SegmentPrefix: Register.None }
            && destination.Register.Name == X86Utils.GetRegisterName(load.Op0Register)
            && (source switch
            {
                FieldReference { Parent: null, Local: { } local } field => (local, field.Offset, field.Access?.Item2 ?? 0),
                MemoryOperand { Base: LocalVariable { } local, Index: null, Scale: 0 } memory => (local, memory.Addend, memory.ValueSize),
                _ => ((LocalVariable?)null, 0L, 0)
            }) is (var sourceLocal, var offset, 8)
            && sourceLocal != null && sourceLocal.Register.Name == X86Utils.GetRegisterName(load.MemoryBase) && offset == (long)load.MemoryDisplacement64;

    // The consumer may consume the loaded value later, but no native instruction in between can invalidate the base or destination.
    internal static bool ForwardedLifetime(IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, ulong capture, ulong consumer)
    {
        // Rejects a capture at 0, a consumer not after the capture, a gap over 128 bytes, and
        // loads other than mov r64,[mem] without index.
        if (capture == 0 || consumer <= capture || consumer - capture > 128 || !native.TryGetValue(capture, out var load)
            || load is not { Code: Code.Mov_r64_rm64, Op1Kind: OpKind.Memory, MemoryIndex: Register.None })
            return false;
        // The walk follows NextIP, so every instruction between the load and the call must decode
        // into the map.
        var cursor = load.NextIP;
        var factory = new InstructionInfoFactory();
        while (cursor < consumer)
        {
            // A branch, call or return in between, or a gap in the map, ends the proof.
            if (!native.TryGetValue(cursor, out var instruction) || instruction.IsInvalid || instruction.FlowControl != FlowControl.Next)
                return false;
            var info = factory.GetInfo(instruction);
            // Writes to the full register of the loaded value, of the base, or of RSP are
            // rejected; writing EAX, for instance, clobbers a load into RAX.
            if (info.GetUsedRegisters().Any(r => IsWrite(r.Access) && (r.Register.GetFullRegister() == load.Op0Register.GetFullRegister()
                    || r.Register.GetFullRegister() == load.MemoryBase.GetFullRegister() || r.Register.GetFullRegister() == Register.RSP)))
                return false;
            // Only stores at RSP plus a displacement within ±0x1000, with no index, are tolerated;
            // any other store could alias the loaded field.
            if (info.GetUsedMemory().Any(m => IsWrite(m.Access) && (m.Base != Register.RSP || m.Index != Register.None || (long)m.Displacement is < -0x1000 or > 0x1000)))
                return false;
            cursor = instruction.NextIP;
        }

        // The walk must land exactly on the consumer without overshooting, and that instruction
        // must be a direct or indirect call.
        return cursor == consumer && native.TryGetValue(consumer, out var call) && call.FlowControl is FlowControl.Call or FlowControl.IndirectCall;
    }

    /// <summary>
    /// Recurses through address-of, memory base and index, and array operands. A field reference
    /// matches on its base local.
    /// </summary>
    private static bool Contains(object operand, LocalVariable value) => operand switch
    {
        LocalVariable local => ReferenceEquals(local, value),
        FieldReference field => ReferenceEquals(field.Local, value),
        AddressOfOperand address => Contains(address.Value, value),
        MemoryOperand memory => (memory.Base is not null && Contains(memory.Base, value)) || (memory.Index is not null && Contains(memory.Index, value)),
        ElementReference element => Contains(element.Array, value),
        _ => false
    };

    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is not PE or { is32Bit: true } || method.ControlFlowGraph is not { } cfg)
            return false;

        // Selects moves from a private reference-typed field one level inside a generic value-type
        // field.
        var rows = cfg.Instructions.Where(r => r.OpCode == OpCode.Move && r.Operands.Count == 2
            && r.Operands[1] is FieldReference { Parent: { Parent: null } outer } source
            && outer.Field.FieldType is GenericInstanceTypeAnalysisContext { IsValueType: true } && !source.Field.FieldType.IsValueType
                && source.Field.Visibility == FieldAttributes.Private)
            .ToArray();
        if (rows.Length == 0) return false;
        var native = X86Utils.Iterate(method).ToDictionary(n => n.IP);
        var changed = false;
        foreach (var row in rows)
            if (native.TryGetValue(row.Address, out var load))
                changed |= Rewrite(row, load, (owner, offset) =>
                {
                    // The offset passed in is relative to the start of the struct, as Rewrite
                    // computes it.
                    return NativeInlinePairGetterProof.TryProveReferenceGetter(method, owner, offset, out var result, out _) ? result : null;
                }, out _);
        return changed;
    }

    internal static bool Rewrite(Instruction row, Iced.Intel.Instruction native, Func<GenericInstanceTypeAnalysisContext, int, ConcreteGenericMethodAnalysisContext?> prove, out string reason)
    {
        reason = "shape";
        // Requires a plain move from a field of a generic struct held as an instance field of a
        // reference-typed local, plus the same unprefixed 64-bit load as the direct path.
        if (row is not { OpCode: OpCode.Move, CarriesASpellableConversion: false, NumericConversion: null, WidthExtension: null }
            || row.Operands is not { Count: 2 } operands
            || operands[0] is not LocalVariable destination
            || operands[1] is not FieldReference { Parent: { Parent: null } outer, Local: { } local } source
            || local is not { Type: not null and not WrappedTypeAnalysisContext } || local.Type.IsValueType
            || outer.Field.IsStatic || outer.Field.DeclaringType.IsValueType
            || outer.Field.FieldType is not GenericInstanceTypeAnalysisContext owner || !owner.IsValueType || source.Field.FieldType.IsValueType
            || source.Field.FieldType is WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext
            || native.IsInvalid || native.HasLockPrefix || native.HasRepPrefix || native.HasRepnePrefix || native.SegmentPrefix != Register.None
            || native.Code != Code.Mov_r64_rm64 || native.Op1Kind != OpKind.Memory || native.MemoryIndex != Register.None
            || native.MemorySize.GetSize() != 8 || native.Op0Register.GetSize() != 8) return false;
        reason = "native-field";
        // There is no forwarding exemption here, so register names must always match.
        if (local.Register.Name != X86Utils.GetRegisterName(native.MemoryBase)
            || destination.Register.Name != X86Utils.GetRegisterName(native.Op0Register)
            || source.Offset != (long)native.MemoryDisplacement64 || source.Access is not (_, 8)) return false;
        int ownerOffset;
        // Any exception while reading the outer field's offset rejects the row.
        try { ownerOffset = outer.Field.Offset; } catch { return false; }
        // With the struct at 0x10 and the load at 0x18, the getter is sought at offset 8.
        if (ownerOffset < 0 || source.Offset < ownerOffset) return false;
        reason = "getter-proof";
        var getter = prove(owner, source.Offset - ownerOffset);
        // The getter must be declared on the struct type and return exactly the inner field's
        // type.
        if (getter is not { IsStatic: false, Parameters.Count: 0 }
            || !ValueTypeStackBufferRecovery.SameSnapshotType(getter.DeclaringType, owner)
            || !ValueTypeStackBufferRecovery.SameSnapshotType(getter.ReturnType, source.Field.FieldType)) return false;

        reason = "destination-type";
        // An already typed destination must agree with the getter; otherwise it takes the getter's
        // return type.
        if (destination.Type is not null && !ValueTypeStackBufferRecovery.SameSnapshotType(destination.Type, getter.ReturnType)) return false;
        destination.Type = getter.ReturnType;
        // The row becomes getter(&local.outer) writing the same destination, so no uses need
        // redirecting. The struct goes by address because value-type instance methods take their
        // receiver by reference.
        row.OpCode = OpCode.Call;
        row.Operands.Clear();
        row.Operands.AddRange([getter, destination, new AddressOfOperand(new FieldReference(outer.Field, local, ownerOffset))]);
        reason = "accepted";
        return true;
    }
}
