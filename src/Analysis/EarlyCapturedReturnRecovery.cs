/*
 * Turns a value-type return that a 64-bit PE method receives through a hidden buffer, copies onto
 * its stack frame and later passes to a void call into explicit ISIL locals. PlanCaptures pairs
 * each frame fill with its producing call and checks the stores tile by tile against the
 * disassembly. Run then looks for a direct void call whose phi-fed arguments consume every capture
 * exactly once. It also checks the native register and memory state between the producers, the
 * sample loads and that call, and that no other instruction reads the affected frame ranges. Apply
 * checks the plans once more and then rewrites the producer, samples, stores, phis and consumer
 * operands in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Materializes closed value-type returns captured before an intervening native call.
/// </summary>
internal static partial class EarlyCapturedReturnRecovery
{
    /// <summary>
    /// Ties one frame fill to the call that produced the copied value. FirstSample is the load
    /// Apply turns into the snapshot copy, and Samples are the loads feeding the fill's spared
    /// stores. DeadPhis are phis that only forward those values, and StoreBlock is the single block
    /// holding every spared store.
    /// </summary>
    internal sealed record CapturePlan(
        ValueTypeStackBufferRecovery.FrameFill Fill,
        TypeAnalysisContext Type,
        Instruction Producer,
        Instruction FirstSample,
        List<Instruction> Samples,
        HashSet<Instruction> DeadPhis,
        Block StoreBlock);

    /// <summary>
    /// Describes one consumer operand fed by a phi. Each input pairs a predecessor block with the
    /// address-taking move on that edge and the capture whose stores sit in that block. Inputs keep
    /// the phi's operand order, which TryGetPinnedSources ties to predecessor order.
    /// </summary>
    internal sealed record ArgumentPlan(
        Instruction Consumer,
        int Operand,
        Instruction Phi,
        List<(Block Edge, Instruction Load, CapturePlan Capture)> Inputs);

    /// <summary>
    /// Tries each direct void call in turn and applies the rewrite at the first one that passes
    /// every check. A rejected candidate reports a short reason through the refusal callback, and
    /// the loop goes on to the next call.
    /// </summary>
    internal static bool Run(
        MethodAnalysisContext method,
        IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill> fills,
        Action<string>? refusal = null)
    {
        var captures = PlanCaptures(method, fills, refusal);
        // Having no captures, or more than sixteen, ends the pass before any disassembly is done.
        if (captures.Count is 0 or > 16)
            return false;
        if (method.ControlFlowGraph is not { } graph)
            return false;
        var native = X86Utils.Disassemble(method).ToArray();
        // Maps each local that has exactly one defining instruction to that instruction. Locals
        // written more than once are absent, so lookups on them fail and the candidate is refused.
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
        foreach (var call in graph.Instructions.Where(row => row.OpCode == OpCode.CallVoid))
        {
            // Only calls whose resolved native target equals the method's own pointer are used, so
            // the parameter list read below describes the code that actually runs.
            if (call.Operands[0] is not MethodAnalysisContext { IsVoid: true } target || !WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var address) || address == 0 || target.UnderlyingPointer != address)
                continue;
            // Operand 0 holds the method, and for instance targets parameters start one slot
            // later. The operand count must match this layout exactly, or the call is skipped.
            var argumentOffset = target.IsStatic ? 1 : 2;
            if (call.Operands.Count != argumentOffset + target.Parameters.Count + 1)
                continue;
            var argumentPlans = new List<ArgumentPlan>();
            var valid = true;
            for (var operand = 0; operand < target.Parameters.Count; operand++)
            {
                var type = target.Parameters[operand].ParameterType;
                // Parameters whose type matches no capture are ignored, but a matching parameter
                // that cannot be planned rejects the whole call.
                if (!captures.Any(capture => ValueTypeStackBufferRecovery.SameSnapshotType(type, capture.Type)))
                    continue;
                if (!TryPlanArgument(graph, call, argumentOffset + operand, type, captures, out var argument, out var refusalReason))
                {
                    refusal?.Invoke(refusalReason);
                    valid = false;
                    break;
                }
                argumentPlans.Add(argument);
            }
            if (!valid || argumentPlans.Count == 0)
                continue;
            var covered = argumentPlans.SelectMany(argument => argument.Inputs.Select(input => input.Capture)).ToArray();
            // Every capture must reach this call through exactly one phi input. With captures A
            // and B, inputs [A, B] pass, while [A, A] or [A] fail the count or distinct check.
            if (covered.Length != captures.Count || covered.Distinct().Count() != captures.Count)
            {
                refusal?.Invoke("consumer-coverage");
                continue;
            }
            var outputs = new Dictionary<CapturePlan, Instruction>();
            foreach (var capture in captures)
            {
                // The producer must be non-generic in a non-generic type, and its output-address
                // operand must be a single-defined local. That address must also be loaded by one
                // LEA into RCX, where the hidden return-buffer pointer is passed, with the
                // register intact up to the producer call.
                if (capture.Producer.Operands[0] is not MethodAnalysisContext producer || producer is ConcreteGenericMethodAnalysisContext || producer.GenericParameters.Count != 0 || producer.DeclaringType is null or GenericInstanceTypeAnalysisContext || producer.DeclaringType.GenericParameters.Count != 0 || capture.Producer.Operands[2] is not LocalVariable outputLocal || !definitions.TryGetValue(outputLocal, out var output) || !NativeAddressSurvives(graph, native, output, capture.Producer, Register.RCX, capture.Fill, false))
                {
                    valid = false;
                    refusal?.Invoke("output-address");
                    break;
                }
                outputs.Add(capture, output);
            }
            if (!valid)
                continue;
            // Native addresses of every sample load and spared store of all captures, handed to
            // the native path check for each argument address below.
            var modifiedAddresses = captures.SelectMany(capture => capture.Samples.Concat(capture.Fill.SparedStores)).Select(row => row.Address).ToHashSet();
            foreach (var argument in argumentPlans)
                foreach (var input in argument.Inputs)
                {
                    // Operand positions 1 to 4 map to the first four integer argument registers of
                    // the x64 convention used by PE binaries. The first parameter of a static
                    // target is operand 1 and so RCX, and any later operand has no register and is
                    // refused.
                    var register = argument.Operand switch { 1 => Register.RCX, 2 => Register.RDX, 3 => Register.R8, 4 => Register.R9, _ => Register.None };
                    if (register == Register.None || !NativeAddressSurvives(graph, native, input.Load, call, register, input.Capture.Fill, true, modifiedAddresses))
                    {
                        valid = false;
                        refusal?.Invoke("consumer-address");
                        break;
                    }
                }
            if (!valid)
                continue;
            foreach (var capture in captures)
                if (!NativeSourceSurvives(native, capture, outputs[capture]))
                {
                    valid = false;
                    refusal?.Invoke("source-native-epoch");
                    break;
                }
            if (!valid)
                continue;
            // Read widths come from recorded frame access widths first, then from native call
            // frame reads. Address-of operands may instead be bounded by the value-argument
            // extent.
            if (!AllReadersAccountedFor(graph, captures, argumentPlans, outputs, method.FrameAccessWidths, out var readerFailure, (row, operand) => FrameReturnCopyRecovery.NativeCallFrameReadWidth(row, operand, method.NativeCallFrameReads), (row, operand) => ValueArgumentAddressBounds.GetExtent(method, row, operand, captures)))
            {
                refusal?.Invoke("physical-reader:" + readerFailure);
                continue;
            }
            // Apply checks its own preconditions again, so its result is returned as is, and no
            // further call is tried.
            return Apply(graph, captures, argumentPlans, method.Locals, method.ClaimedReturnCopyStores);
        }
        return false;
    }

    /// <summary>
    /// Every check runs before the first write, so a false result leaves the graph, locals and
    /// claimed set untouched.
    /// </summary>
    internal static bool Apply(
        ISILControlFlowGraph graph,
        IReadOnlyList<CapturePlan> captures,
        IReadOnlyList<ArgumentPlan> arguments,
        ICollection<LocalVariable> locals,
        ICollection<Instruction> claimed)
    {
        // Rejects duplicated producers, producers already rewritten or with fewer than three
        // operands, and any sample or spared store that is not a plain move, because the rewrite
        // below reuses these rows as moves.
        if (captures.Count == 0 || captures.Select(capture => capture.Producer).Distinct().Count() != captures.Count || captures.Any(capture => capture.Producer.OpCode != OpCode.Call || capture.Producer.ReturnBufferRecovered || capture.Producer.Operands.Count < 3 || !capture.Samples.Contains(capture.FirstSample) || capture.Samples.Any(sample => !Plain(sample)) || capture.Fill.SparedStores.Any(store => !Plain(store)) || capture.DeadPhis.Any(phi => phi.OpCode != OpCode.Phi)))
            return false;

        foreach (var argument in arguments)
        {
            // Plans each argument again against the current graph, and it must give the same phi
            // and the same inputs in the same order.
            if (!TryPlanArgument(graph, argument.Consumer, argument.Operand, argument.Inputs[0].Capture.Type, captures, out var fresh, out _) || !ReferenceEquals(fresh.Phi, argument.Phi) || !fresh.Inputs.SequenceEqual(argument.Inputs))
                return false;
        }

        var carriers = new Dictionary<CapturePlan, LocalVariable>();
        foreach (var capture in captures)
        {
            // Each local is named by a prefix plus the producer's instruction index. For example,
            // producer index 42 gives captured_return_42, return_sample_42 and outgoing_copy_42.
            LocalVariable Make(string prefix)
            {
                var name = prefix + capture.Producer.Index;
                var local = new LocalVariable(name, new Cpp2IL.Core.ISIL.Register(null, name)) { Type = capture.Type, IsReturnBuffer = true };
                locals.Add(local);
                return local;
            }

            var snapshot = Make("captured_return_");
            var copy = Make("return_sample_");
            var outgoing = Make("outgoing_copy_");
            // The call now writes the whole value to the snapshot at operand 1, and the
            // output-address operand is removed. The flag makes PlanCaptures and later Apply calls
            // skip this producer.
            capture.Producer.Operands[1] = snapshot;
            capture.Producer.Operands.RemoveAt(2);
            capture.Producer.ReturnBufferRecovered = true;
            // All sample loads are cleared, and then the first one is reused as a whole-value copy
            // from the snapshot. PreservesReadTiming keeps that copy at the original read point,
            // before the intervening call.
            foreach (var sample in capture.Samples)
            {
                sample.OpCode = OpCode.Nop;
                sample.Operands.Clear();
            }
            capture.FirstSample.OpCode = OpCode.Move;
            capture.FirstSample.Operands.Add(copy);
            capture.FirstSample.Operands.Add(snapshot);
            capture.FirstSample.PreservesReadTiming = true;
            // Spared stores go into the caller's claimed collection before they are cleared.
            foreach (var store in capture.Fill.SparedStores)
            {
                claimed.Add(store);
                store.OpCode = OpCode.Nop;
                store.Operands.Clear();
            }
            // The earliest fill store in StoreBlock order becomes the single move that replays the
            // sampled copy into the outgoing carrier. For example, stores at block positions 9 and
            // 7 put the replay at 7.
            var replay = capture.Fill.Stores.OrderBy(capture.StoreBlock.Instructions.IndexOf).First();
            replay.OpCode = OpCode.Move;
            replay.Operands.Add(outgoing);
            replay.Operands.Add(copy);
            replay.PreservesReadTiming = true;
            // Dead phis only forwarded the removed sample values, so they are cleared as well.
            foreach (var phi in capture.DeadPhis)
            {
                phi.OpCode = OpCode.Nop;
                phi.Operands.Clear();
            }
            carriers.Add(capture, outgoing);
        }

        // Each argument phi is rebuilt as captured_argument_N = phi(outgoing carriers) in pinned
        // predecessor order, and the consumer reads the new local in place of the address it used
        // to receive.
        foreach (var argument in arguments)
        {
            var name = "captured_argument_" + argument.Phi.Index;
            var local = new LocalVariable(name, new Cpp2IL.Core.ISIL.Register(null, name)) { Type = argument.Inputs[0].Capture.Type };
            locals.Add(local);
            argument.Phi.Operands.Clear();
            argument.Phi.Operands.Add(local);
            foreach (var input in argument.Inputs)
                argument.Phi.Operands.Add(carriers[input.Capture]);
            argument.Consumer.Operands[argument.Operand] = local;
        }
        return true;
    }

    /// <summary>
    /// Checks that an address move takes the address of a frame local and matches a single LEA of
    /// that slot into the given register. The move must sit in the call's block or in a block whose
    /// only, non-exceptional successor is the call's block. The native path from the LEA to the
    /// call is then checked as well.
    /// </summary>
    private static bool NativeAddressSurvives(ISILControlFlowGraph graph, IReadOnlyList<Iced.Intel.Instruction> native, Instruction address, Instruction call, Register register, ValueTypeStackBufferRecovery.FrameFill fill, bool requireDestination, ISet<ulong>? knownMemory = null)
    {
        if (!Plain(address) || address.Operands?.Count != 2 || address.Operands[0] is not LocalVariable || address.Operands[1] is not AddressOfOperand { Value: LocalVariable addressLocal } || !ValueTypeStackBufferRecovery.TryGetStackOffset(addressLocal, out var localOffset) || requireDestination && localOffset != fill.Offset || graph.FindBlockByInstruction(address) is not { } from || graph.FindBlockByInstruction(call) is not { } to || from != to && (from.Successors is not { Count: 1 } successors || successors[0] != to || graph.IsExceptionalEdge(from, to)))
            return false;
        // For argument addresses, the LEA must come no later than the first fill store in its
        // block. A store outside that block makes the minimum index -1, which rejects.
        if (requireDestination && from.Instructions.IndexOf(address) > fill.Stores.Min(a => from.Instructions.IndexOf(a)))
            return false;
        var loads = native.Where(row => row.IP == address.Address).ToArray();
        if (loads is not [{ Mnemonic: Mnemonic.Lea } load] || load.Op0Kind != OpKind.Register || load.Op0Register != register || load.Op1Kind != OpKind.Memory || load.MemoryBase is not (Register.RSP or Register.RBP) ||
            load.MemoryIndex != Register.None || load.SegmentPrefix != Register.None)
            return false;
        // The native-to-frame delta is taken from the first fill store. For example, a store at
        // [rsp+0x40] for fill offset 0x20 gives 0x20, so a local at offset 0x40 must be loaded by
        // lea reg,[rsp+0x60].
        var store = fill.Stores[0];
        var lay = native.Where(row => row.IP == store.Address).ToArray();
        if (lay is not [{ } layout] || layout.MemoryBase != load.MemoryBase ||
            (long)load.MemoryDisplacement64 - localOffset != (long)layout.MemoryDisplacement64 - fill.Offset)
            return false;
        // The rest of the check covers native code from the instruction after the LEA up to the
        // call's native address, with the known memory writes passed along.
        return NativeAddressPathSurvives(native, load.NextIP, call.Address, register, load.MemoryBase, knownMemory);
    }

    /// <summary>
    /// Proves that native code between the producer call and the last sample load runs straight
    /// through. It must not write RSP, RBP or the output buffer's base register, nor write inside
    /// the output buffer.
    /// </summary>
    private static bool NativeSourceSurvives(IReadOnlyList<Iced.Intel.Instruction> native, CapturePlan capture, Instruction address)
    {
        var calls = native.Where(row => row.IP == capture.Producer.Address).ToArray();
        var setups = native.Where(row => row.IP == address.Address).ToArray();
        if (calls is not [{ } call] || setups is not [{ } setup])
            return false;
        var last = capture.Samples.Max(sample => sample.Address);
        // A last sample at or before the call would mean the samples were not taken after the
        // producer returned.
        if (last <= call.IP)
            return false;
        var cursor = call.NextIP;
        var factory = new InstructionInfoFactory();
        foreach (var row in native.Where(row => row.IP > call.IP && row.IP <= last))
        {
            // Instructions must be contiguous, each IP equal to the previous NextIP, so a gap in
            // the disassembly rejects, as does any call or branch.
            if (row.IsInvalid || row.IP != cursor || row.FlowControl is FlowControl.Call or FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch or FlowControl.IndirectBranch)
                return false;
            cursor = row.NextIP;
            var info = factory.GetInfo(row);
            if (info.GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite && (used.Register.GetFullRegister() is Register.RSP or Register.RBP || used.Register.GetFullRegister() == setup.MemoryBase)))
                return false;
            foreach (var memory in info.GetUsedMemory().Where(memory => memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
            {
                var size = memory.MemorySize.GetSize();
                // Any memory write must use the output buffer's base register with no index and
                // must miss its bytes. With setup displacement 0x30 and fill size 24, an 8-byte
                // write at 0x48 passes and one at 0x40 fails.
                if (row.SegmentPrefix != Register.None || memory.Base != setup.MemoryBase || memory.Index != Register.None || size <= 0 || (long)memory.Displacement < (long)setup.MemoryDisplacement64 + capture.Fill.Size && (long)memory.Displacement + size > (long)setup.MemoryDisplacement64)
                    return false;
            }
        }
        // The walk must end exactly at the last sample, so an empty range or a stop elsewhere
        // rejects.
        return native.Any(row => row.IP == last && row.NextIP == cursor);
    }

    /// <summary>
    /// Yields every local reachable inside an operand, including the base and index of memory
    /// operands and the array of element references. Other operand kinds yield nothing.
    /// </summary>
    private static IEnumerable<LocalVariable> NestedLocals(object? value)
    {
        switch (value)
        {
            case LocalVariable local:
                yield return local;
                break;
            case AddressOfOperand address:
                foreach (var local in NestedLocals(address.Value)) yield return local;
                break;
            case FieldReference field:
                foreach (var local in NestedLocals(field.Local)) yield return local;
                break;
            case MemoryOperand memory:
                foreach (var local in NestedLocals(memory.Base).Concat(NestedLocals(memory.Index))) yield return local;
                break;
            case ElementReference element:
                foreach (var local in NestedLocals(element.Array)) yield return local;
                break;
        }
    }

    /// <summary>
    /// Refuses when any row outside the planned positions references a frame root that overlaps a
    /// fill range or an output buffer, either directly or through locals derived from it by Add or
    /// Address rows. On failure the refusal string is the instruction index and operand position.
    /// </summary>
    internal static bool AllReadersAccountedFor(ISILControlFlowGraph graph, IReadOnlyList<CapturePlan> captures, IReadOnlyList<ArgumentPlan> arguments, IReadOnlyDictionary<CapturePlan, Instruction> outputs, IReadOnlyDictionary<(Instruction, int), int> widths, out string refusal, Func<Instruction, int, int>? nativeReadWidth = null, Func<Instruction, int, int>? boundedAddressWidth = null)
    {
        // Output buffers are assumed to be the same size as their fill. The casts rely on the
        // output rows having passed NativeAddressSurvives, which proved their shape.
        var ranges = captures.Select(capture => (capture.Fill.Offset, capture.Fill.Size)).ToList();
        foreach (var (capture, outputAddress) in outputs)
        {
            if (!ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)((AddressOfOperand)outputAddress.Operands[1]!).Value!, out var offset))
            {
                refusal = "output";
                return false;
            }
            ranges.Add((offset, capture.Fill.Size));
        }
        var instructions = graph.Instructions;
        var rooted = instructions.SelectMany(row => row.Operands.SelectMany((operand, index) =>
        {
            // A recorded frame access width wins, and a native call read width is used only when
            // none is recorded.
            var width = widths.GetValueOrDefault((row, index));
            if (width <= 0)
                width = nativeReadWidth?.Invoke(row, index) ?? 0;
            // An address-of operand with a known bounded extent roots its local only when that
            // extent overlaps a range. Without one, TouchedFrameRoots treats the address as
            // reaching upward without limit.
            if (operand is AddressOfOperand address && address.Value is LocalVariable addressRoot && ValueTypeStackBufferRecovery.TryGetStackOffset(addressRoot, out var addressOffset)
                && boundedAddressWidth?.Invoke(row, index) is > 0 and var boundedWidth)
            {
                return ranges.Any(range => addressOffset < range.Offset + range.Size && addressOffset + boundedWidth > range.Offset) ? new[] { addressRoot } : Array.Empty<LocalVariable>();
            }

            return TouchedFrameRoots(operand, width, ranges);
        })).ToHashSet();
        // Propagates roots to a fixpoint. For example, p = &buf roots p, and q = p + 8 then roots
        // q. Skip(1) leaves the destination slot out of the read set.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var row in instructions.Where(row => row.OpCode is OpCode.Add or OpCode.Address))
                if (row.Destination is LocalVariable destination && row.Operands.Skip(1).SelectMany(NestedLocals).Any(rooted.Contains))
                    changed |= rooted.Add(destination);
        }
        var stores = captures.SelectMany(capture => capture.Fill.SparedStores).ToHashSet();
        var carriers = captures.SelectMany(capture => capture.DeadPhis).ToHashSet();
        // The positions that Apply rewrites or removes are the only places rooted locals may
        // appear.
        var allowed = new HashSet<(Instruction Row, int Operand)>();
        foreach (var (capture, output) in outputs)
        {
            allowed.Add((output, 1));
            allowed.Add((capture.Producer, 2));
        }
        foreach (var argument in arguments)
        {
            allowed.Add((argument.Consumer, argument.Operand));
            for (var operand = 1; operand < argument.Phi.Operands.Count; operand++)
                allowed.Add((argument.Phi, operand));
            foreach (var input in argument.Inputs)
                allowed.Add((input.Load, 1));
        }
        foreach (var row in instructions)
        {
            // Nops, spared stores and dead phis are skipped because Apply clears them.
            if (row.OpCode is OpCode.Nop || stores.Contains(row) || carriers.Contains(row))
                continue;
            for (var operand = 0; operand < row.Operands.Count; operand++)
            {
                var value = row.Operands[operand];
                // A non-frame destination local written by the row is not a read of the frame.
                if (value is LocalVariable local && ReferenceEquals(local, row.Destination) && !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _))
                    continue;
                // A rooted reference passes only at an allowed position, and only as a bare local
                // or as an address-of on a plain move.
                if (NestedLocals(value).Any(rooted.Contains) && !(allowed.Contains((row, operand)) && (value is LocalVariable || value is AddressOfOperand { Value: LocalVariable } && Plain(row))))
                {
                    refusal = row.Index + ":" + operand;
                    return false;
                }
            }
        }
        refusal = "-";
        return true;
    }

    internal static IEnumerable<LocalVariable> TouchedFrameRoots(object? operand, int width, IReadOnlyList<(int Offset, int Size)> ranges)
    {
        // With extent 0 or less an access counts as reaching upward without limit, so any offset
        // below a range's end touches. For example, with range (0x20, 16), offset 0x18 with extent
        // 8 misses, and with extent 0 it touches.
        bool Touches(long offset, int extent) => ranges.Any(range => offset < range.Offset + range.Size && (extent <= 0 || offset + extent > range.Offset));

        switch (operand)
        {
            case LocalVariable local:
                if (ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var directOffset) && Touches(directOffset, width))
                    yield return local;
                break;
            case AddressOfOperand address:
                // An address alone has no known extent, so the pointed-to local is tested as
                // unbounded.
                foreach (var full in TouchedFrameRoots(address.Value, 0, ranges))
                    yield return full;
                break;
            case FieldReference field when field.Local is { } fieldLocal:
                // The field offset is added to the local's frame offset, and the access size from
                // the field's access tuple bounds the extent.
                if (ValueTypeStackBufferRecovery.TryGetStackOffset(fieldLocal, out var fieldOffset) && Touches(fieldOffset + (long)field.Offset, field.Access?.Item2 ?? 0))
                    yield return fieldLocal;
                break;
            case MemoryOperand memory:
                if (memory.Base is LocalVariable baseLocal && ValueTypeStackBufferRecovery.TryGetStackOffset(baseLocal, out var memoryOffset))
                {
                    // An index, a scale or an addend outside int range makes the reach unbounded,
                    // so the base counts as touched without an overlap test.
                    if (memory.Index is not null || memory.Scale != 0 || memory.Addend is < int.MinValue or > int.MaxValue
                        || Touches(memoryOffset + memory.Addend, memory.ValueSize))
                        yield return baseLocal;
                }
                else
                {
                    foreach (var local in TouchedFrameRoots(memory.Base, 0, ranges))
                        yield return local;
                }
                foreach (var local in TouchedFrameRoots(memory.Index, 0, ranges))
                    yield return local;
                break;
            case ElementReference element:
                foreach (var local in TouchedFrameRoots(element.Array, 0, ranges))
                    yield return local;
                break;
        }
    }

    /// <summary>
    /// Plans one consumer operand, updating refusal at each stage so a false result names the first
    /// stage that failed.
    /// </summary>
    internal static bool TryPlanArgument(ISILControlFlowGraph graph, Instruction consumer, int operand, TypeAnalysisContext type, IReadOnlyList<CapturePlan> captures, out ArgumentPlan plan, out string refusal)
    {
        plan = null!;
        refusal = "argument";
        if (operand <= 0 || operand >= consumer.Operands.Count || consumer.Operands[operand] is not LocalVariable argument || graph.FindBlockByInstruction(consumer) is not { } merge)
            return false;
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!).Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
        refusal = "argument-phi";
        // The argument must be defined once by a phi in the consumer's block, placed before the
        // consumer, with sources pinned to predecessor order.
        if (!definitions.TryGetValue(argument, out var phi) || graph.FindBlockByInstruction(phi) != merge || !TryGetPinnedSources(phi, merge, out var sources) || merge.Instructions.IndexOf(phi) >= merge.Instructions.IndexOf(consumer))
            return false;
        var inputs = new List<(Block Edge, Instruction Load, CapturePlan Capture)>();
        foreach (var (edge, index) in sources)
        {
            refusal = "argument-address";
            // Each phi input must be a single-defined plain move in that predecessor, with a
            // nonzero native address, that takes the address of a frame local.
            if (phi.Operands[index] is not LocalVariable sourceAddressLocal || !definitions.TryGetValue(sourceAddressLocal, out var address) || !Plain(address) || address.Address == 0 || graph.FindBlockByInstruction(address) != edge || address.Operands[1] is not AddressOfOperand { Value: LocalVariable addressLocal } || !ValueTypeStackBufferRecovery.TryGetStackOffset(addressLocal, out var offset))
                return false;
            refusal = "argument-copy";
            // Exactly one capture may match the block, frame offset and type, so two captures
            // stored at the same place reject.
            if (captures.Where(capture => ReferenceEquals(capture.StoreBlock, edge) && capture.Fill.Offset == offset && ValueTypeStackBufferRecovery.SameSnapshotType(type, capture.Type)).ToArray() is not [{ } capture])
                return false;
            refusal = "argument-edge";
            if (edge.Successors is not { Count: 1 } successors || successors[0] != merge || graph.IsExceptionalEdge(edge, merge))
                return false;
            // Index of the capture's last spared store in the edge block, from which the tail
            // check starts.
            var finalStore = capture.Fill.SparedStores.Max(edge.Instructions.IndexOf);
            if (finalStore < 0)
                return false;
            var allowed = captures.SelectMany(other => other.Fill.SparedStores).ToHashSet();
            // Between the last spared store and the merge, and in the merge before the consumer,
            // only nops, phis, jumps, spared stores or local-to-local moves into non-frame locals
            // may appear.
            bool Exclusive(IEnumerable<Instruction> rows) => rows.All(row => row.OpCode is OpCode.Nop or OpCode.Phi or OpCode.Jump || allowed.Contains(row) || (Plain(row) && row.Destination is LocalVariable destination && !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out _) && row.Operands[1] is LocalVariable));
            refusal = "argument-tail";
            if (!Exclusive(edge.Instructions.Skip(finalStore + 1)) || !Exclusive(merge.Instructions.Take(merge.Instructions.IndexOf(consumer))))
                return false;
            inputs.Add((edge, address, capture));
        }
        refusal = "argument-escape";
        var allowedAddresses = inputs.Select(input => input.Load).ToHashSet();
        // Neither the argument nor any input address local may be read by another live row, since
        // the rewrite drops those values.
        foreach (var row in graph.Instructions)
            if (row.OpCode != OpCode.Nop && !ReferenceEquals(row, phi) && !ReferenceEquals(row, consumer) && (FrameReturnCopyRecovery.ReadsValue(row, argument) || allowedAddresses.Any(address => FrameReturnCopyRecovery.ReadsValue(row, (LocalVariable)address.Destination!))))
                return false;
        // The argument may occupy only the planned operand of the consumer.
        if ((consumer.Operands.Where((a, index) => index != operand)).Any(value => value == argument))
        {
            refusal = "argument-escape";
            return false;
        }
        plan = new(consumer, operand, phi, inputs);
        refusal = "-";
        return true;
    }

    /// <summary>
    /// Returns one plan per fill that passes every check, in fill order, and refused fills report a
    /// reason and are skipped. Binaries that are not 64-bit PE, and methods without a graph, give
    /// an empty list.
    /// </summary>
    internal static List<CapturePlan> PlanCaptures(MethodAnalysisContext method, IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill> fills, Action<string>? refusal = null)
    {
        var captures = new List<CapturePlan>();
        if (method.AppContext.Binary is not PE { is32Bit: false } || method.ControlFlowGraph is not { } graph)
            return captures;
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
        Iced.Intel.Instruction[]? native = null;
        foreach (var fill in fills.Where(fill => fill.ContainedLanes is { Count: > 0 }))
        {
            // The fill's source must be defined by one direct call, not yet rewritten, that
            // returns a closed value type through a hidden buffer. The call needs params + 4
            // operands when static and params + 5 otherwise.
            if (!definitions.TryGetValue(fill.Source, out var producer) || producer == null || producer.OpCode != OpCode.Call || producer.ReturnBufferRecovered ||
                producer.Operands[0] is not MethodAnalysisContext target || target.IsVoid || !target.ReturnType.IsValueType || !Closed(target.ReturnType, 0) ||
                producer.Operands.Count != target.Parameters.Count + (target.IsStatic ? 4 : 5) ||
                !WriteBarrierRecovery.TryGetDirectCallTarget(method, producer, out var target_address) || target_address == 0 || target.UnderlyingPointer != target_address ||
                !X64CallingConventionResolver.IsReturningAnOversizedStructure(target))
            {
                refusal?.Invoke("producer");
                continue;
            }

            // The layout size of the return type must equal the fill's size, and the stores must
            // tile it exactly.
            if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(target.ReturnType, 8, 0, false, out var size, out _) ||
                !HasExactCoverage(fill, size, method.FrameAccessWidths, definitions, out var coverageRefusal))
            {
                refusal?.Invoke("extent");
                continue;
            }

            // The returned value continues to flow only through these exact
            // stores. In particular, replay must stay in its source block.
            if (graph.FindBlockByInstruction(fill.Stores[0]) is not { } storeBlock || fill.SparedStores.Any(store => graph.FindBlockByInstruction(store) != storeBlock))
            {
                refusal?.Invoke("store-block");
                continue;
            }

            // ProveCapturedReturnCopy writes Capture and ReturnBufferCopy on the fill. The finally
            // block restores both even when the proof fails or throws, so only the proven Capture
            // is kept as the first sample.
            var oldCapture = fill.Capture;
            var oldReturnBufferCopy = fill.ReturnBufferCopy;
            bool calleeFrameAllows;
            Instruction? beforeCalleeFrame;
            try
            {
                calleeFrameAllows = ValueTypeStackBufferRecovery.ProveCapturedReturnCopy(method, storeBlock, fill, definitions);
                beforeCalleeFrame = fill.Capture;
            }
            finally
            {
                fill.Capture = oldCapture;
                fill.ReturnBufferCopy = oldReturnBufferCopy;
            }

            if (!calleeFrameAllows || beforeCalleeFrame == null)
            {
                refusal?.Invoke("sample-timing");
                continue;
            }

            // Disassembly is done once, on the first fill that reaches this point.
            native ??= X86Utils.Disassemble(method).ToArray();
            if (!HasNativePlacement(fill, native))
            {
                refusal?.Invoke("native-placement");
                continue;
            }

            // Samples are the defining loads of the values that the spared stores write.
            var samples = fill.SparedStores.Select(store => definitions.GetValueOrDefault((LocalVariable)store.Operands[1]!)).ToList();
            // Every store and its load must match one native move pair and pass SampleSurvives.
            if (samples.Any(sample => sample == null) || fill.Stores.Any(store => !NativeTileMatches(native, definitions[(LocalVariable)store.Operands[1]!], store) || !SampleSurvives(graph, definitions[(LocalVariable)store.Operands[1]!], store, native)))
            {
                refusal?.Invoke("native-samples");
                continue;
            }
            var sampleSet = samples.Cast<Instruction>().ToHashSet();

            // The returned buffer pointer may be read only by the sample loads.
            if (graph.Instructions.Any(row => row.OpCode != OpCode.Nop && !sampleSet.Contains(row) && FrameReturnCopyRecovery.ReadsValue(row, fill.Source)))
            {
                refusal?.Invoke("source-use");
                continue;
            }

            var deadPhis = new HashSet<Instruction>();
            var allowed = fill.SparedStores.ToHashSet();
            // The sample results and the spared stores' destinations may flow only into phis that
            // are themselves dead.
            var values = samples.Cast<Instruction>().Select(sample => (LocalVariable)sample.Destination!).Concat(fill.SparedStores.Select(store => (LocalVariable)store.Destination!));
            if (!OnlyDeadPhiUses(graph, values, allowed, deadPhis))
            {
                refusal?.Invoke("observable-component");
                continue;
            }

            captures.Add(new(fill, target.ReturnType, producer, beforeCalleeFrame, samples.Cast<Instruction>().ToList(), deadPhis, storeBlock));
        }
        return captures;
    }

    /// <summary>
    /// Allows nesting up to depth 16. For example, List&lt;int&gt; is closed, while List&lt;T&gt;,
    /// a pointer or a by-ref type is not.
    /// </summary>
    private static bool Closed(TypeAnalysisContext type, int depth) =>
        depth < 16 && type is not GenericParameterTypeAnalysisContext and not ByRefTypeAnalysisContext and not PointerTypeAnalysisContext
            ? type is not GenericInstanceTypeAnalysisContext instance
                ? type.GenericParameters.Count == 0
                : instance.GenericArguments.All(argument => Closed(argument, depth + 1))
            : false;

    /// <summary>
    /// Matches one load/store pair to native moves. The load reads a register from [rax+Addend]
    /// with ValueSize bytes, RAX being where x64 returns the hidden buffer address, and the store
    /// writes that same register to an RSP- or RBP-based slot of the same size.
    /// </summary>
    private static bool NativeTileMatches(IReadOnlyList<Iced.Intel.Instruction> native, Instruction load, Instruction store)
    {
        if (load.Operands is not [LocalVariable loadLocal, MemoryOperand memory] ||
            native.Where(row => row.IP == load.Address).ToArray() is not [{ } loadNative] ||
            native.Where(row => row.IP == store.Address).ToArray() is not [{ } storeNative] ||
            loadNative.IsInvalid || storeNative.IsInvalid || !NativeMove(loadNative.Mnemonic) || !NativeMove(storeNative.Mnemonic) ||
            loadNative.Op0Kind != OpKind.Register || loadNative.Op1Kind != OpKind.Memory || loadNative.MemoryBase != Register.RAX ||
            loadNative.MemoryIndex != Register.None || loadNative.SegmentPrefix != Register.None ||
            (long)loadNative.MemoryDisplacement64 != memory.Addend ||
            loadNative.MemorySize.GetSize() != memory.ValueSize ||
            Xmm(loadNative.Op0Register.ToString()) != Xmm(loadLocal.Register.Name) ||
            storeNative.Op0Kind != OpKind.Memory || storeNative.Op1Kind != OpKind.Register ||
            storeNative.MemoryBase is not (Register.RSP or Register.RBP) || storeNative.MemoryIndex != Register.None ||
            storeNative.SegmentPrefix != Register.None || storeNative.MemorySize.GetSize() != memory.ValueSize ||
            storeNative.Op1Register != loadNative.Op0Register)
            return false;
        return true;
    }

    /// <summary>
    /// Only these plain vector move mnemonics count as a tile copy.
    /// </summary>
    private static bool NativeMove(Mnemonic mnemonic) => mnemonic is Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqu or Mnemonic.Movdqa or Mnemonic.Movq or Mnemonic.Movsd;

    internal static bool HasNativePlacement(ValueTypeStackBufferRecovery.FrameFill fill, IReadOnlyList<Iced.Intel.Instruction> native)
    {
        // Every store must use the same frame base and one linear
        // native-displacement -> stack-offset transform.
        Iced.Intel.Register? baseRegister = null;
        long? displacementDelta = null;
        foreach (var store in fill.Stores)
        {
            if (store.Destination is not LocalVariable destination ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset) ||
                native.Where(row => row.IP == store.Address).ToArray() is not [{ } candidate] ||
                candidate.GetOpKind(0) != OpKind.Memory || candidate.MemoryBase is not (Register.RSP or Register.RBP) ||
                candidate.MemoryIndex != Register.None)
                return false;
            baseRegister ??= candidate.MemoryBase;
            // For example, a store at [rbp-0x10] for stack offset 0x30 sets the delta to -0x40,
            // and every other store must give the same value.
            displacementDelta ??= (long)candidate.MemoryDisplacement64 - offset;
            if (candidate.MemoryBase != baseRegister.Value ||
                (long)candidate.MemoryDisplacement64 - offset != displacementDelta.Value)
                return false;
        }
        // A fill with no stores sets no delta and is refused.
        return displacementDelta.HasValue;
    }

    /// <summary>
    /// Breadth-first walk over readers. Any reader outside the allowed set must be a phi with a
    /// local destination, and that destination is then checked the same way. Phis are added to the
    /// set even if a later reader fails, and the caller then drops the set.
    /// </summary>
    private static bool OnlyDeadPhiUses(ISILControlFlowGraph graph, IEnumerable<LocalVariable> values, ISet<Instruction> allowed, ISet<Instruction> phis)
    {
        var pending = new Queue<LocalVariable>(values);
        var seen = new HashSet<LocalVariable>();
        while (pending.TryDequeue(out var value))
        {
            if (!seen.Add(value))
                continue;
            foreach (var row in graph.Instructions)
                if (row.OpCode != OpCode.Nop && !allowed.Contains(row) && FrameReturnCopyRecovery.ReadsValue(row, value))
                {
                    if (row.OpCode != OpCode.Phi || row.Destination is not LocalVariable destination)
                        return false;
                    _ = phis.Add(row);
                    pending.Enqueue(destination);
                }
        }
        return true;
    }

    /// <summary>
    /// Strips a suffix after '_' and parses xmm, ymm or zmm 0 to 15. For example, "ymm12_4" gives
    /// 12, and "rax" or "xmm16" give null.
    /// </summary>
    private static int? Xmm(string name)
    {
        var suffix = name.IndexOf('_');
        if (suffix >= 0)
            name = name[..suffix];
        return (name.StartsWith("xmm", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ymm", StringComparison.OrdinalIgnoreCase) || name.StartsWith("zmm", StringComparison.OrdinalIgnoreCase)) && int.TryParse(name[3..], out var index) && index is >= 0 and <= 15 ? index : null;
    }

    /// <summary>
    /// Accepts a phi only if its predecessor edges are distinct and match the block's predecessors
    /// one for one. The source for the edge at position i must be operand i + 1.
    /// </summary>
    internal static bool TryGetPinnedSources(Instruction phi, Block block, out List<(Block Edge, int Source)> sources)
    {
        sources = new();
        if (phi.OpCode != OpCode.Phi || phi.PhiPredecessors is not { Count: > 0 } edges || edges.Count != phi.Operands.Count - 1 ||
            edges.Count != block.Predecessors.Count || edges.Distinct().Count() != edges.Count || block.Predecessors.Distinct().Count() != edges.Count ||
            edges.Any(edge => !block.Predecessors.Contains(edge)))
            return false;
        foreach (var edge in edges)
        {
            var source = SsaForm.PhiSourceIndex(phi, block, edge);
            if (source != 1 + edges.IndexOf(edge))
                return false;
            sources.Add((edge, source));
        }
        return true;
    }

    /// <summary>
    /// Requires the fill to be covered by at least two 8- or 16-byte tiles in order, each copied
    /// straight from the returned buffer at the same relative offset. For example, size 24 passes
    /// as 16 bytes from addend 0 to Offset, then 8 bytes from addend 16 to Offset + 16.
    /// </summary>
    internal static bool HasExactCoverage(
        ValueTypeStackBufferRecovery.FrameFill fill,
        int size,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        out string refusal)
    {
        refusal = "extent";
        if (size <= 0 || fill.Size != size || fill.SourceOffset != 0 || fill.Stores.Count < 2)
            return false;
        refusal = "tiles";
        var expected = 0;
        foreach (var store in fill.Stores)
        {
            if (!Plain(store) ||
                store.Operands is not [LocalVariable destination, LocalVariable sample] ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset) ||
                offset != fill.Offset + expected ||
                !definitions.TryGetValue(sample, out var load) ||
                !Plain(load) ||
                load.Operands is not [_, MemoryOperand memory] ||
                memory.Base is not LocalVariable sourceLocal || memory.Index != null || memory.Scale != 0 ||
                memory.IsRecoveredLane || !ReferenceEquals(sourceLocal, fill.Source) || memory.Addend != expected ||
                memory.ValueSize is not (8 or 16) || memory.ValueSize > size - expected ||
                widths.GetValueOrDefault((store, 0)) != memory.ValueSize)
                return false;
            expected += memory.ValueSize;
        }
        refusal = "extent";
        if (expected != size)
            return false;
        refusal = "lane";
        // Any contained lane that is not intact rejects the fill.
        if (fill.ContainedLanes?.Any(lane => !lane.IsIntact) == true)
            return false;
        refusal = "-";
        return true;
    }

    /// <summary>
    /// A plain move copies its source unchanged, with no numeric conversion, width extension or
    /// other spelled conversion.
    /// </summary>
    private static bool Plain(Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.NumericConversion is null && row.WidthExtension is null && !row.CarriesASpellableConversion;

}
