/*
 * Rewrites the memory effects recorded on call instructions so that each call's reads, writes and
 * outputs are explicit, then builds a MemorySsa model over the result. CallBoundaryAdapter works
 * from effects it captures itself or that are passed in, and changes only calls whose
 * NativeCallBoundary snapshot still matches the instruction. A CallBoundaryContract can refine a
 * call with declared inputs, writes and outputs; without one, the call is treated as possibly
 * writing anywhere in the frame. Each rewritten call also gets bindings that tie its read slots
 * back to the operands that supplied them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Bindings are keyed by the call and by the position of the read within that call's rewritten
/// effect list.
/// </summary>
public sealed record CallBoundaryAnalysis(MemoryStorage Frame, MemorySsa Model, IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> Effects, IReadOnlyDictionary<(Instruction Call, int Slot), CallReadBinding> Bindings);

public static class CallBoundaryAdapter
{
    public static CallBoundaryAnalysis Build(
        Graphs.ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths,
        MemoryStorage frame,
        IReadOnlyDictionary<Instruction, NativeCallBoundary> boundaries,
        IReadOnlyDictionary<Instruction, CallBoundaryContract>? contracts = null)
    {
        // Captures effects from the graph, using the operand widths, before handing over to the
        // main overload.
        return Build(graph, MemoryValueModel.CaptureEffects(graph, widths, frame), frame, boundaries, contracts);
    }

    public static CallBoundaryAnalysis Build(
        Graphs.ISILControlFlowGraph graph,
        IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> transportEffects,
        MemoryStorage frame,
        IReadOnlyDictionary<Instruction, NativeCallBoundary> boundaries,
        IReadOnlyDictionary<Instruction, CallBoundaryContract>? contracts = null)
    {
        // Copies the input so that replacing a call's entry leaves the caller's dictionary
        // unchanged.
        var effects = transportEffects.ToDictionary(static pair => pair.Key, static pair => pair.Value);
        var bindings = new Dictionary<(Instruction, int), CallReadBinding>();

        foreach (var instruction in graph.Instructions)
        {
            if (!instruction.IsCall && instruction.OpCode != OpCode.IndirectCall)
                continue;
            // A call is skipped when it has no snapshot or its address, opcode or tail-jump flag
            // no longer matches, so its captured effects stay as they were.
            if (!boundaries.TryGetValue(instruction, out var native) || instruction.Address != native.Address || instruction.OpCode != native.OpCode || instruction.NativeDirectTailJump != native.DirectTailJump)
                continue;
            // Each frame transport home becomes a read of the frame at that offset and width,
            // bound to its operand.
            var inputs = native.FrameTransport.Select(home => new CallInput(home.Operand, new MemoryLocation(frame, home.Offset, home.Width), CallReadRole.StackTransport)).ToList();
            // Keeps only writes the call was captured making to storage other than the frame.
            var transportWrites = effects.GetValueOrDefault(instruction, Array.Empty<MemoryEffect>())
                .Where(effect => effect.Kind is MemoryEffectKind.Write or MemoryEffectKind.PartialWrite && !ReferenceEquals(effect.Location.Storage, frame))
                .ToArray();
            // Without a contract, an unknown frame write is added so the call may clobber any
            // frame slot.
            IReadOnlyList<MemoryEffect> mayWrites = transportWrites.Append(CallMemoryEffects.UnknownFrameWrite(frame)).ToArray();
            IReadOnlyList<CallOutput> outputs = Array.Empty<CallOutput>();
            var returnsNormally = true;
            if (contracts is not null && contracts.TryGetValue(instruction, out var contract))
            {
                // A contract built from a different snapshot object is rejected, even when it
                // describes the same call.
                if (!ReferenceEquals(contract.Native, native)) throw new ArgumentException("Contract must belong to this native snapshot", nameof(contracts));
                inputs.AddRange(contract.Inputs);
                mayWrites = transportWrites.Concat(contract.MayWrites).ToArray();
                outputs = contract.Outputs;
                returnsNormally = contract.ReturnsNormally;
            }
            // Captured reads are kept unless an input already reads that location, and for direct
            // tail jumps none are kept.
            var preserved = effects.GetValueOrDefault(instruction, Array.Empty<MemoryEffect>())
                .Where(effect => !native.DirectTailJump && effect.Kind == MemoryEffectKind.Read && !inputs.Any(input => input.Location == effect.Location))
                .ToArray();
            // Kept reads come first, so input bindings are offset by their count: with 2 kept
            // reads and 3 inputs, the slots are 2, 3 and 4.
            effects[instruction] = new ReadOnlyCollection<MemoryEffect>(preserved.Concat(CallMemoryEffects.Compose(instruction, inputs.Select(input => input.Location), mayWrites, outputs, returnsNormally)).ToArray());
            for (var index = 0; index < inputs.Count; index++)
                bindings.Add((instruction, preserved.Length + index), new CallReadBinding(preserved.Length + index, inputs[index].Operand, inputs[index].Role));
        }

        // Every list, including those of calls that were not rewritten, is copied into a read-only
        // collection.
        var output = new ReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>>(
            effects.ToDictionary(static pair => pair.Key, pair => (IReadOnlyList<MemoryEffect>)new ReadOnlyCollection<MemoryEffect>(pair.Value.ToArray())));
        return new CallBoundaryAnalysis(frame, MemorySsa.Build(graph, output, 250_000, 2_000), output, new ReadOnlyDictionary<(Instruction, int), CallReadBinding>(bindings));
    }
}

public sealed class CallBoundaryContract
{
    public NativeCallBoundary Native { get; }
    public IReadOnlyList<CallInput> Inputs { get; }
    public IReadOnlyList<MemoryEffect> MayWrites { get; }
    public IReadOnlyList<CallOutput> Outputs { get; }
    public bool ReturnsNormally { get; }

    public CallBoundaryContract(NativeCallBoundary native, IEnumerable<CallInput> inputs, IEnumerable<MemoryEffect> mayWrites, IEnumerable<CallOutput> outputs, bool returnsNormally = true, bool compatibleTailResult = false)
    {
        Native = native ?? throw new ArgumentNullException(nameof(native));
        Inputs = Array.AsReadOnly(inputs.ToArray());
        MayWrites = Array.AsReadOnly(mayWrites.ToArray());
        Outputs = Array.AsReadOnly(outputs.ToArray());
        ReturnsNormally = returnsNormally;
        // A tail jump may declare outputs only when the caller passes compatibleTailResult.
        if (native.DirectTailJump && Outputs.Count > 0 && !compatibleTailResult)
            throw new ArgumentException("Tail results require a caller/callee ABI compatibility certificate", nameof(outputs));
        // Valid argument operands start at 1 for CallVoid and at 2 otherwise. For example, a
        // CallVoid with 4 operands accepts operands 1 to 3.
        var argumentBase = native.OpCode == OpCode.CallVoid ? 1 : 2;
        if (Inputs.Any(input => input.Operand < argumentBase || input.Operand >= native.Operands.Count || !Enum.IsDefined(input.Role)))
            throw new ArgumentException("Input must bind an original captured argument", nameof(inputs));
        // The result is discarded. The call runs so that any exception from Compose is raised at
        // construction.
        CallMemoryEffects.Compose(native.Instruction, Inputs.Select(input => input.Location), MayWrites, Outputs, ReturnsNormally);
    }

    public (IReadOnlyList<MemoryEffect> Effects, IReadOnlyList<CallReadBinding> Bindings) BuildEffects()
    {
        // Fails if the instruction has changed since the snapshot was taken.
        if (Native.Instruction.Address != Native.Address || Native.Instruction.OpCode != Native.OpCode || Native.Instruction.NativeDirectTailJump != Native.DirectTailJump)
            throw new InvalidOperationException("Rebuild the call contract after transfer mutation");
        var effects = CallMemoryEffects.Compose(Native.Instruction, Inputs.Select(input => input.Location), MayWrites, Outputs, ReturnsNormally);
        // Slots start at 0 here because no captured reads come before the inputs, unlike in the
        // adapter.
        var bindings = Array.AsReadOnly(Inputs.Select((input, index) => new CallReadBinding(index, input.Operand, input.Role)).ToArray());
        return (effects, bindings);
    }
}
