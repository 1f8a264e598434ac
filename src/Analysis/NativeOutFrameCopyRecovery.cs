/*
 * Finds a value-type result that one call writes through an out pointer into a stack slot, which
 * the native code then copies into a second slot passed by value to a later call, and turns that
 * hidden copy into explicit locals. Run gates the 64-bit x86 method and binds each native call to
 * a resolved target. It then proves, through NativePrivateFrameCalls and NativePointeeFootprint,
 * which frame regions each call's pointer arguments touch, and packs those regions into Use
 * records. Rewrite pairs producers with one consumer, replays stack arithmetic to locate the copy,
 * and rewrites at most one copy per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using Register = Iced.Intel.Register;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using IsilRegister = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers a stack-frame copy of a native out-parameter that is passed by value to a later call.
/// </summary>
internal static class NativeOutFrameCopyRecovery
{
    /// <summary>
    /// Accepts only static, non-generic methods whose context and definition pointers both equal
    /// the address. There may be at most three parameters, one for each register in Args, and every
    /// parameter must have a definition.
    /// </summary>
    internal static bool Original(MethodAnalysisContext target, ulong address) =>
        target.IsStatic && target.UnderlyingPointer == address && target.Definition?.MethodPointer == address
        && CallFrameOutputRecovery.HasOriginalSignature(target) && target.Parameters.Count <= 3 && target.GenericParameters.Count == 0
        && target.DeclaringType?.GenericParameters.Count == 0 && target is not ConcreteGenericMethodAnalysisContext
        && target.DeclaringType is not GenericInstanceTypeAnalysisContext && target.Parameters.All(p => p.Definition is not null);

    /// <summary>
    /// Among the methods sharing the address, keeps those taking one parameter wider than 8 bytes
    /// of the produced snapshot type and returning a primitive. The result is null unless exactly
    /// one qualifies, so an ambiguous address binds nothing.
    /// </summary>
    internal static MethodAnalysisContext? SelectConsumer(IEnumerable<MethodAnalysisContext> candidates, TypeAnalysisContext produced, ulong address) =>
        candidates.Where(t => Original(t, address) && t.Parameters.Count == 1
            && t.Parameters[0].ParameterType.GetExactReturnSize() > 8
            && ValueTypeStackBufferRecovery.SameSnapshotType(t.Parameters[0].ParameterType, produced)
            && AggregateValueModel.PrimitiveWidth(t.ReturnType.Type) > 0).ToArray() is [var result] ? result : null;

    /// <summary>
    /// Accepts a local directly or the address of a local; any other operand yields null.
    /// </summary>
    private static LocalVariable? FrameArgument(object? operand) =>
        operand as LocalVariable ?? (operand as AddressOfOperand)?.Value as LocalVariable;

    /// <summary>
    /// The producer's nominal out content type.
    /// </summary>
    internal static TypeAnalysisContext? NominalOutput(MethodAnalysisContext? producer) =>
        producer is not null && producer.Parameters.Where(p => p.ParameterType is ByRefTypeAnalysisContext reference && reference.ElementType.GetExactReturnSize() > 8)
            .ToArray() is [{ ParameterType: ByRefTypeAnalysisContext { ElementType: var element } }] ? element : null;

    /// <summary>
    /// The pointee width of a private pointee argument.
    /// </summary>
    internal static int PointeeWidth(TypeAnalysisContext element)
    {
        // The width must be 1 to 64 and equal either the primitive width or, above 8 bytes, the
        // sum of the field widths. For example, a 16-byte type whose fields sum to 12 yields 0,
        // which callers treat as unprovable.
        var width = element.GetExactReturnSize();
        return width is > 0 and <= 64 && (AggregateValueModel.PrimitiveWidth(element.Type) == width
            || (width > 8 && AggregateValueModel.Fields(element) is { } fields && fields.Sum(f => f.Width) == width))
            ? width
            : 0;
    }

    /// <summary>
    /// Proves the private frame calls, failing when a derived read is reported.
    /// </summary>
    internal static Dictionary<ulong, IReadOnlyList<NativePrivateFrameCalls.Region>>? PrivateCalls(
        IReadOnlyList<Instruction> native, Func<Instruction, NativePrivateFrameCalls.Contract> certify)
    {
        // Prove reports derived reads through the callback; any report discards the result, even a
        // non-null one.
        var derivedRead = false;
        var provenCalls = NativePrivateFrameCalls.Prove(
            native, certify, null, (_, _) => derivedRead = true);
        return derivedRead ? null : provenCalls;
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        // Recovery needs the scalar value model, a 64-bit PE image decoded as x86, an original
        // method and parameters that are all primitive.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar)
            || method.ControlFlowGraph is not { } graph
            || method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false }
            || method.AppContext.InstructionSet is not X86InstructionSet
            || method.Definition is null
            || !Original(method, method.UnderlyingPointer)
            || !method.Parameters.All(p => AggregateValueModel.PrimitiveWidth(p.ParameterType.Type) > 0))
            return false;

        // Exits early unless some ISIL call already passes a stack-frame local, either directly or
        // by address.
        if (!graph.Instructions.Any(r => r.IsCall && r.Operands.Any(o =>
                FrameArgument(o) is { } l && ValueTypeStackBufferRecovery.TryGetStackOffset(l, out _))))
            return false;

        // Taking 129 and rejecting a full result caps the body at 128 instructions. The unwind
        // range must start at the method pointer and end just after the last decoded instruction,
        // so the decoded list is the whole function.
        var native = X86Utils.Iterate(method).Take(129).ToArray();
        if (native.Length == 129 || native.Length == 0
            || !NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer,
                out var nativeStart, out var nativeEnd, true)
            || nativeStart != method.UnderlyingPointer || nativeEnd != native[^1].NextIP
            || !NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary,
                method.UnderlyingPointer, checked((int)(native[^1].NextIP - method.UnderlyingPointer))))
            return false;
        // Only addresses with exactly one ISIL call row are mapped, so a native call with zero or
        // several rows fails the lookup below.
        var calls = graph.Instructions.Where(r => r.IsCall).GroupBy(r => r.Address)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var targets = new Dictionary<ulong, MethodAnalysisContext>();
        MethodAnalysisContext? producer = null;
        // producer carries the previous call's target, so an address-only call can be matched
        // against the out type that the preceding call produced.
        foreach (var n in native.Where(n => n.FlowControl == FlowControl.Call))
        {
            if (calls.GetValueOrDefault(n.IP) is not { } x) return false;
            // An indirect callee stands for an unknown function. No recovery schema applies.
            var target = x.Operands.FirstOrDefault() as MethodAnalysisContext;
            // Table recovery may have typed only the target at its code address. Bind
            // only that one retained code address back to the unique source method.
            if (target is null && x.Operands.FirstOrDefault() is ulong address && address == n.NearBranchTarget
                && NominalOutput(producer) is { } nominal && method.AppContext.MethodsByAddress.TryGetValue(address, out var candidates))
                target = SelectConsumer(candidates, nominal, address);
            // Each target must be original at the native call's direct destination and must not
            // return an oversized structure.
            if (target is null || !Original(target, n.NearBranchTarget)
                || X64CallingConventionResolver.IsReturningAnOversizedStructure(target)) return false;
            targets[n.IP] = target;
            producer = target;
        }

        // Callback for nested calls met during footprint proofs. It returns how many bytes the
        // nested callee writes through its return buffer, or null when that cannot be proven.
        int? NestedReturnWrite(Instruction nested)
        {
            if (!method.AppContext.MethodsByAddress.TryGetValue(nested.NearBranchTarget, out var sources)
                || sources is not [var source]
                || !Original(source, nested.NearBranchTarget)
                || !source.Parameters.All(p => AggregateValueModel.PrimitiveWidth(p.ParameterType.Type) > 0)
                || NativeReturnWriteSummary.GetProof(method.AppContext, nested.NearBranchTarget) is not { Extent: > 0 } summary
                || summary.Extent != source.ReturnType.GetExactReturnSize()
                || !summary.Matches(method.AppContext))
                return null;
            // The nested body, capped at 193 instructions, must initialize the full summary extent
            // through the pointer arriving in RCX.
            var footprint = NativePointeeFootprint.Prove(X86Utils.Iterate(source).Take(193).ToArray(), Register.RCX,
                summary.Extent, _ => null, null, true);
            return footprint is { Initializes: true } ? summary.Extent : null;
        }

        var provenCalls = PrivateCalls(native, n =>
        {
            var target = targets[n.IP];
            var call = calls[n.IP];
            // Arguments start at operand 2 for OpCode.Call and at operand 1 otherwise. The row may
            // carry at most one operand beyond the parameters.
            var argumentStart = call.OpCode == OpCode.Call ? 2 : 1;
            if (call.ReturnBufferRecovered || call.Operands.Count < argumentStart + target.Parameters.Count
                || call.Operands.Count > argumentStart + target.Parameters.Count + 1) return null;
            var pointees = new Dictionary<int, NativePrivateFrameCalls.Pointee>();
            var byRef = new Dictionary<Register, int>();
            for (var ordinal = 0; ordinal < target.Parameters.Count; ordinal++)
            {
                var parameter = target.Parameters[ordinal].ParameterType;
                // A by-value parameter wider than 8 bytes travels by pointer under the Windows x64
                // convention, so it is tracked like a by-ref. Narrower by-value parameters must be
                // primitive.
                var element = parameter is ByRefTypeAnalysisContext p ? p.ElementType
                    : parameter.GetExactReturnSize() > 8 ? parameter : null;
                if (element is null)
                {
                    if (AggregateValueModel.PrimitiveWidth(parameter.Type) == 0) return null;
                }
                else if (PointeeWidth(element) is var elementWidth and > 0)
                    byRef[Args[ordinal]] = elementWidth;
                else return null;
            }
            // The callee must decode in under 193 instructions, no known method may start strictly
            // inside it, and if it makes calls its unwind range must match the decoded body
            // exactly.
            var body = X86Utils.Iterate(target).Take(193).ToArray();
            if (body.Length == 193 || body.Length == 0
                || method.AppContext.MethodsByAddress.Keys.Any(p => p > target.UnderlyingPointer
                    && p < body[^1].NextIP)
                || (body.Any(i => i.FlowControl == FlowControl.Call)
                    && (!NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary,
                        target.UnderlyingPointer, out var containingStart, out var containingEnd, true)
                        || containingStart != target.UnderlyingPointer || containingEnd != body[^1].NextIP)))
                return null;

            // Each pointer register is proven separately, with the whole byRef map passed along,
            // and any failure rejects the call. Its pointee is keyed by the parameter ordinal
            // recovered from the register's position in Args.
            foreach (var (register, width) in byRef)
            {
                var proof = NativePointeeFootprint.Prove(body, register, width, NestedReturnWrite, byRef, false);
                if (proof is null) return null;
                pointees[Array.IndexOf(Args, register)] = new NativePrivateFrameCalls.Pointee(width, proof);
            }
            // A call without pointer arguments is still accepted only when a register-less
            // footprint proof succeeds.
            return byRef.Count != 0 || NativePointeeFootprint.Prove(body, Register.None, 0, NestedReturnWrite, null, false) != null
                ? new(target.Parameters.Count, pointees, null) : null;
        });
        if (provenCalls is null) return false;
        // The operand index is the argument start plus the parameter ordinal. The type is the
        // element type for by-refs and the parameter type otherwise.
        var uses = provenCalls.SelectMany(e => e.Value.Select(r =>
        {
            var parameter = targets[e.Key].Parameters[r.Parameter].ParameterType;
            return new Use(calls[e.Key],
                (calls[e.Key].OpCode == OpCode.Call ? 2 : 1) + r.Parameter,
                parameter is ByRefTypeAnalysisContext reference ? reference.ElementType : parameter,
                r, parameter is ByRefTypeAnalysisContext);
        })).ToArray();
        if (!Rewrite(method, native, uses)) return false;
        // Target operands are replaced only after Rewrite succeeds, so addresses bound through
        // SelectConsumer stay untouched on failure.
        foreach (var call in uses.Where(u => !u.ByRef)) call.Row.Operands[0] = targets[call.Row.Address];
        return true;
    }

    internal static bool Rewrite(MethodAnalysisContext method, IReadOnlyList<Instruction> native, IReadOnlyList<Use> uses)
    {
        var graph = method.ControlFlowGraph!;
        // A consumer is a by-value use whose callee does not write the region.
        foreach (var consumer in uses.Where(u => !u.ByRef && !u.Region.Proof.Writes))
        {
            // Only a use with no later use can be the consumer.
            if (uses.Any(u => u.Row.Address > consumer.Row.Address)) continue;
            if (FrameArgument(consumer.Row.Operands[consumer.Operand]) is not { } frame) continue;
            if (!ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var frameOffset)) continue;
            // Producers are earlier uses whose region exceeds 8 bytes, in address order. The first
            // producer must be a by-ref that initializes the region, and its width and offset
            // define the home slot.
            var producers = uses.Where(u => u.Row.Address < consumer.Row.Address && u.Region.Width > 8)
                .OrderBy(u => u.Row.Address).ToArray();
            if (producers.Length == 0) continue;
            var producer = producers[0];
            if (producer is not { ByRef: true, Region.Proof.Initializes: true }) continue;
            var extent = producer.Region.Width;
            var home = producer.Region.Offset;
            // Every other use must be a by-ref primitive of exactly its region width. It must also
            // lie outside both the home slot and the consumer's slot.
            if (uses.Except(producers).Where(u => !ReferenceEquals(u, consumer)).Any(u => !(u.Region.Width > 0
                    && AggregateValueModel.PrimitiveWidth(u.Type.Type) == u.Region.Width && u.ByRef
                    && (u.Region.Offset >= home + extent || home >= u.Region.Offset + u.Region.Width))
                || (u.Region.Offset < consumer.Region.Offset + extent && consumer.Region.Offset < u.Region.Offset + u.Region.Width)))
                continue;
            if (producers.Any(u => !u.ByRef || u.Region.Offset != home || u.Region.Width != extent
                || !ValueTypeStackBufferRecovery.SameSnapshotType(u.Type, producer.Type))) continue;
            if (consumer.Region.Width != extent || !ValueTypeStackBufferRecovery.SameSnapshotType(consumer.Type, producer.Type)) continue;
            // The two slots must be disjoint. For example, home 0x20 with extent 0x18 against a
            // consumer at 0x30 is rejected because 0x30 < 0x38.
            if (consumer.Region.Offset < home + extent && home < consumer.Region.Offset + extent) continue;
            var last = producers[^1];
            var byAddress = native.ToDictionary(n => n.IP);
            // Looks for the load/store tiles that copy extent bytes, starting after the last
            // producer call.
            var tiles = NativeFrameFieldCopyRecovery.Tiles(byAddress, last.Row.Address, extent, true);
            if (tiles is null) continue;
            var info = new InstructionInfoFactory();
            // Replays RSP changes up to the first tile load. For example, push then sub rsp,0x28
            // gives -0x30, so a load displacement of 0x40 maps to frame offset 0x10.
            var stackAtCopy = 0L;
            var stack = 0L;
            foreach (var native_insn in native)
            {
                if (native_insn.IP == tiles[0].Load.IP) { stackAtCopy = stack; break; }
                if (native_insn.Mnemonic == Mnemonic.Push) stack -= 8;
                if (native_insn.Mnemonic == Mnemonic.Pop) stack += 8;
                if (native_insn.Op0Register == Register.RSP && native_insn.Mnemonic is Mnemonic.Sub or Mnemonic.Add)
                    stack += (native_insn.Mnemonic == Mnemonic.Sub ? -1 : 1) * (long)native_insn.GetImmediate(1);
            }
            // The first tile must read home and write the consumer slot, and the last store must
            // sit directly before the consumer call. Between producer and consumer, no other
            // non-call RSP access may overlap either slot. After the consumer, nothing but a
            // return may write RSP.
            if (stackAtCopy + (long)tiles[0].Load.MemoryDisplacement64 != home
                || stackAtCopy + (long)tiles[0].Store.MemoryDisplacement64 != consumer.Region.Offset
                || tiles[^1].Store.NextIP != consumer.Row.Address
                || native.Where(n => n.IP > producer.Row.Address && n.IP < consumer.Row.Address
                    && n.FlowControl != FlowControl.Call && !tiles.Any(t => t.Load.IP == n.IP || t.Store.IP == n.IP)).Any(n =>
                    info.GetInfo(n).GetUsedMemory().Any(m => m.Base == Register.RSP
                        && m.Access != OpAccess.NoMemAccess
                        && new[] { home, consumer.Region.Offset }.Any(start =>
                            stackAtCopy + (long)m.Displacement < start + extent && start < stackAtCopy + (long)m.Displacement + m.MemorySize.GetSize())))
                || native.Where(n => n.IP > consumer.Row.Address && n.FlowControl != FlowControl.Return).Any(n =>
                    info.GetInfo(n).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RSP
                        && r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                || native.Where(n => n.IP > producer.Row.Address && n.IP < tiles[0].Load.IP
                    && n.FlowControl is not FlowControl.Call).Any(n =>
                    info.GetInfo(n).GetUsedMemory().Any(m => m.Base == Register.RSP && m.Access != OpAccess.NoMemAccess
                        && stackAtCopy + (long)m.Displacement < home + extent && home < stackAtCopy + (long)m.Displacement + m.MemorySize.GetSize()))) continue;
            var copyAddresses = tiles.SelectMany(t => new[] { t.Load.IP, t.Store.IP }).ToHashSet();
            // Every copy instruction must already be a Nop in ISIL, so the new move stands in for
            // them without duplicating work.
            if (graph.Instructions.Any(r => copyAddresses.Contains(r.Address) && r.OpCode != OpCode.Nop)) continue;
            var block = graph.FindBlockByInstruction(consumer.Row);
            if (block is null) continue;
            // The local names embed hex addresses, so each rewrite gets distinct names.
            var outBuffer = new LocalVariable("outBuffer", new IsilRegister(null, $"out_buffer_{producer.Row.Address:X}"), producer.Type);
            var outSnapshot = new LocalVariable("outSnapshot", new IsilRegister(null, $"out_snapshot_{consumer.Row.Address:X}"), producer.Type);
            method.Locals.Add(outBuffer);
            method.Locals.Add(outSnapshot);
            // Every producer now writes into outBuffer instead of the frame slot.
            foreach (var use in producers) use.Row.Operands[use.Operand] = new AddressOfOperand(outBuffer);
            // The snapshot move takes the first tile load's address, pinning the read to where the
            // native copy read the buffer.
            block.Instructions.Insert(block.Instructions.IndexOf(consumer.Row), new IsilInstruction(-1, OpCode.Move, outSnapshot, outBuffer)
            {
                Address = tiles[0].Load.IP,
                PreservesReadTiming = true
            });
            // The consumer receives the snapshot by value, keeping later writes to outBuffer from
            // reaching it.
            consumer.Row.Operands[consumer.Operand] = outSnapshot;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The first three Windows x64 integer argument registers, indexed by parameter ordinal.
    /// </summary>
    private static readonly Register[] Args = { Register.RCX, Register.RDX, Register.R8 };

    /// <summary>
    /// Row is the ISIL call, Operand indexes its argument, Type is the content type, Region is the
    /// proven frame region, and ByRef says whether the declared parameter is by-ref.
    /// </summary>
    internal sealed record Use(IsilInstruction Row, int Operand, TypeAnalysisContext Type, NativePrivateFrameCalls.Region Region, bool ByRef);
}
