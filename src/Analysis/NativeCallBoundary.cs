/*
 * Builds a frozen view of every call in an ISIL control flow graph, keyed by instruction. Capture
 * walks the graph once and records each call's address, opcode, tail-jump flag, operands and
 * stack-frame reads. Freeze turns each operand into a small tree of records. Read roles and
 * bindings label how individual operands are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public sealed record CallImmediate(object Value) : NativeCallOperand;

/// <summary>
/// Equality and hashing use the reference identity of the wrapped object, so two distinct contexts
/// with equal contents never compare equal.
/// </summary>
public sealed record CallMetadataIdentity : NativeCallOperand
{
    public CallMetadataIdentity(object identity)
        => Identity = identity ?? throw new ArgumentNullException(nameof(identity));

    public object Identity { get; }

    public bool Equals(CallMetadataIdentity? other)
        => other is not null && ReferenceEquals(Identity, other.Identity);

    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Identity);
}

public sealed record CallUnknown : NativeCallOperand;

/// <summary>
/// Names one operand index together with the frame offset and width its value is read from.
/// </summary>
public sealed record CallFrameTransport(int Operand, long Offset, int Width);

/// <summary>
/// Complete ABI view of one call.
/// </summary>
public sealed record NativeCallBoundary(
    Instruction Instruction,
    ulong Address,
    OpCode OpCode,
    bool DirectTailJump,
    IReadOnlyList<NativeCallOperand> Operands,
    IReadOnlyList<CallFrameTransport> FrameTransport)
{
    /// <summary>
    /// frameReads is keyed by instruction and operand index; Item1 must equal the call's operand
    /// count, Item2 is the offset and Item3 the width.
    /// </summary>
    public static IReadOnlyDictionary<Instruction, NativeCallBoundary> Capture(
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<ValueTuple<Instruction, int>, ValueTuple<int, int, int>> frameReads)
    {
        var result = new Dictionary<Instruction, NativeCallBoundary>();
        foreach (var instruction in graph.Instructions)
        {
            // Skips instructions at address zero and anything that is neither a call nor an
            // indirect call.
            if (instruction.Address == 0 || (!instruction.IsCall && instruction.OpCode != OpCode.IndirectCall))
                continue;

            var legacyArgument = instruction.OpCode == OpCode.CallVoid ? 1 : 2;
            var frames = new List<CallFrameTransport>();
            // Scanning starts at operand 5 for CallVoid and at 6 otherwise, so a non-void call
            // with 8 operands checks operands 6 and 7; direct tail jumps never record frame
            // transport.
            for (var operand = legacyArgument + 4; operand < instruction.Operands.Count; operand++)
                if (!instruction.NativeDirectTailJump && frameReads.TryGetValue((instruction, operand), out var read) && read.Item1 == instruction.Operands.Count && read.Item3 > 0)
                    frames.Add(new(operand, read.Item2, read.Item3));

            // Add throws if the graph yields the same instruction twice.
            result.Add(instruction, new(
                instruction,
                instruction.Address,
                instruction.OpCode,
                instruction.NativeDirectTailJump,
                Array.AsReadOnly(instruction.Operands.Select(operand => Freeze(operand)).ToArray()),
                frames.AsReadOnly()));
        }

        return new ReadOnlyDictionary<Instruction, NativeCallBoundary>(result);
    }

    /// <summary>
    /// Locals map to their underlying register, and address and memory operands recurse with depth
    /// plus one. A null base or index stays null, boxed primitives become immediates, and anything
    /// unrecognised becomes Unknown.
    /// </summary>
    private static NativeCallOperand Freeze(object operand, int depth = 0)
    {
        // Preserve the fact that an expression is too deep to represent without ever
        // throwing from analysis. The operand is otherwise fixed to Unknown while the
        // containing call evidence remains available.
        if (depth >= 32)
            return new CallUnknown();

        return operand switch
        {
            Register register => new CallRegister(register.Name, register.Number, register.Version),
            LocalVariable variable => new CallRegister(variable.Register.Name, variable.Register.Number, variable.Register.Version),
            AddressOfOperand address => new CallAddress(Freeze(address.Value, depth + 1)),
            MemoryOperand memory => new CallMemory(
                memory.Base is null ? null : Freeze(memory.Base, depth + 1),
                memory.Index is null ? null : Freeze(memory.Index, depth + 1),
                memory.Addend,
                memory.Scale,
                memory.ValueSize),
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or bool => new CallImmediate(operand),
            MethodAnalysisContext or TypeAnalysisContext => new CallMetadataIdentity(operand),
            _ => new CallUnknown(),
        };
    }

    /// <summary>
    /// Shared empty result for callers that have no graph to capture.
    /// </summary>
    public static IReadOnlyDictionary<Instruction, NativeCallBoundary> Empty { get; } = new ReadOnlyDictionary<Instruction, NativeCallBoundary>(new Dictionary<Instruction, NativeCallBoundary>());
}

public enum CallReadRole
{
    ReceiverOrRootAddress,
    VirtualMethodIdentity,
    ArrayLength,
    BoundedArrayAddress,
    Payload,
    StackTransport,
    RegisterTransport,
    Pointee
}

/// <summary>
/// Links an effect index and an operand index to the role that read plays.
/// </summary>
public sealed record CallReadBinding(int Effect, int Operand, CallReadRole Role);

public sealed record CallInput(int Operand, MemoryLocation Location, CallReadRole Role);
