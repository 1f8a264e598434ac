using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Stack analysis of a lifted method: follows the stack pointer through the graph (the lifter's
/// <see cref="OpCode.ShiftStack"/> rows for push, pop and rsp adjustments, and moves into rsp), then names every
/// frame access by its offset from the stack pointer at the method's entry. An rsp-relative access
/// (<see cref="StackOffset"/>, or a memory operand based on rsp or on a frame pointer set from it) becomes the register
/// <c>stack_X</c> (<c>stack_-X</c> below the entry stack pointer, so the method's frame is negative and incoming stack
/// arguments positive), and its width is recorded in <see cref="MethodAnalysisContext.FrameAccessWidths"/>; an
/// rsp-relative address (<see cref="StackAddress"/>) becomes the address of that register. The stack adjustments
/// become no-ops.
/// Handler entries that no normal edge reaches are seeded either with the stack height of their protected range
/// (handlers that run on the method's own frame) or with the entry height (funclets, which set up a frame of their
/// own); <see cref="HandlersSeededFromRange"/> and <see cref="HandlersSeededFromEntry"/> count both across the run.
/// A catch's <see cref="ExceptionalEdge.CaughtExceptionSlot"/> is named as the frame slot register it is at the handler
/// (<see cref="ExceptionalEdge.CaughtException"/>).
/// </summary>
public static class StackAnalyzer
{
    private static int _handlersSeededFromRange;
    private static int _handlersSeededFromEntry;

    public static int HandlersSeededFromRange => Volatile.Read(ref _handlersSeededFromRange);

    public static int HandlersSeededFromEntry => Volatile.Read(ref _handlersSeededFromEntry);

    private const string StackPointer = "rsp";
    private const string FramePointer = "rbp";

    /// <summary>The stack height (offset of rsp from its entry value) and the frame pointer's offset, if set.</summary>
    private readonly record struct State(int Height, int? Frame);

    public static void Analyze(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        if (graph == null)
            return;

        var entryStates = ComputeEntryStates(graph);

        foreach (var block in graph.Blocks)
        {
            var state = entryStates.TryGetValue(block, out var known) ? known : new State(0, null);
            foreach (var instruction in block.Instructions)
                state = Rewrite(instruction, state, method.FrameAccessWidths);
        }
    }

    /// <summary>The state on entry to every block reached from the entry or from a seeded handler.</summary>
    private static Dictionary<Block, State> ComputeEntryStates(ISILControlFlowGraph graph)
    {
        var states = new Dictionary<Block, State>();
        var pending = new Queue<Block>();

        void Reach(Block block, State state)
        {
            if (states.TryAdd(block, state))
                pending.Enqueue(block);
        }

        void Drain()
        {
            while (pending.Count > 0)
            {
                var block = pending.Dequeue();
                var state = states[block];
                foreach (var instruction in block.Instructions)
                    state = Step(instruction, state);

                foreach (var successor in block.Successors)
                    if (!graph.IsExceptionalEdge(block, successor))
                        Reach(successor, state);
            }
        }

        Reach(graph.EntryBlock, new State(0, null));
        Drain();

        foreach (var (edge, handler) in graph.ExceptionalEntries)
        {
            if (states.ContainsKey(handler))
                continue;

            if (!StartsOwnFrame(handler) && HandlerLiveInRecovery.FindProtectedBlock(graph, edge) is { } protectedBlock &&
                states.TryGetValue(protectedBlock, out var rangeState))
            {
                Interlocked.Increment(ref _handlersSeededFromRange);
                Reach(handler, rangeState);
            }
            else
            {
                Interlocked.Increment(ref _handlersSeededFromEntry);
                Reach(handler, new State(0, null));
            }

            Drain();
        }

        // The catch funclet stores the exception at an offset from the establisher frame, the method's stack pointer
        // after its prologue: the height the continuation runs at, when no frame pointer is set.
        foreach (var (edge, handler) in graph.ExceptionalEntries)
            if (edge.CaughtExceptionSlot is { } slot && states.TryGetValue(handler, out var state) && state.Frame is null)
                edge.CaughtException = Slot(state.Height + (int)slot);

        return states;
    }

    /// <summary>A funclet begins by saving its arguments into its own home slots or by adjusting rsp.</summary>
    private static bool StartsOwnFrame(Block handler)
    {
        foreach (var instruction in handler.Instructions)
        {
            if (instruction.OpCode == OpCode.Nop)
                continue;
            if (instruction.OpCode == OpCode.ShiftStack)
                return true;
            if (instruction.OpCode == OpCode.Move && instruction.Operands is [StackOffset, Register { Name: "rcx" or "rdx" or "r8" or "r9" }])
                continue;
            return instruction.OpCode == OpCode.Move && instruction.Operands is [Register { Name: FramePointer }, Register { Name: "rdx" }];
        }

        return false;
    }

    /// <summary>The state after <paramref name="instruction"/>, without changing it.</summary>
    private static State Step(Instruction instruction, State state)
    {
        switch (instruction.OpCode)
        {
            case OpCode.ShiftStack when instruction.Operands.Count > 0 && ToInt(instruction.Operands[0]) is { } delta:
                return state with { Height = state.Height + delta };
            case OpCode.Move when instruction.Operands.Count == 2 && instruction.Operands[0] is Register destination:
                if (destination.Name == StackPointer)
                    return instruction.Operands[1] switch
                    {
                        StackAddress address => state with { Height = state.Height + address.Offset },
                        Register { Name: FramePointer } when state.Frame is { } frame => state with { Height = frame },
                        _ => state
                    };
                if (destination.Name == FramePointer)
                    return instruction.Operands[1] switch
                    {
                        StackAddress address => state with { Frame = state.Height + address.Offset },
                        Register { Name: StackPointer } => state with { Frame = state.Height },
                        _ => state with { Frame = null }
                    };
                return state;
            default:
                return instruction.Destination is Register { Name: FramePointer } ? state with { Frame = null } : state;
        }
    }

    /// <summary>Names the frame accesses of <paramref name="instruction"/> and returns the state after it.</summary>
    private static State Rewrite(Instruction instruction, State state, Dictionary<(Instruction Instruction, int Slot), int> widths)
    {
        var after = Step(instruction, state);

        if (instruction.OpCode == OpCode.ShiftStack ||
            instruction.OpCode == OpCode.Move && instruction.Operands is [Register { Name: StackPointer }, _])
        {
            instruction.OpCode = OpCode.Nop;
            instruction.Operands = [];
            return after;
        }

        for (var i = 0; i < instruction.Operands.Count; i++)
        {
            switch (instruction.Operands[i])
            {
                case StackOffset offset:
                    instruction.Operands[i] = Slot(state.Height + offset.Offset);
                    if (offset.ValueSize > 0)
                        widths[(instruction, i)] = offset.ValueSize;
                    break;
                case StackAddress address:
                    instruction.Operands[i] = new AddressOfOperand(Slot(state.Height + address.Offset));
                    break;
                case MemoryOperand { Base: Register { Name: StackPointer }, Index: null } memory:
                    instruction.Operands[i] = Slot(state.Height + (int)memory.Addend);
                    if (memory.ValueSize > 0)
                        widths[(instruction, i)] = memory.ValueSize;
                    break;
                case MemoryOperand { Base: Register { Name: FramePointer }, Index: null } memory when state.Frame is { } frame:
                    instruction.Operands[i] = Slot(frame + (int)memory.Addend);
                    if (memory.ValueSize > 0)
                        widths[(instruction, i)] = memory.ValueSize;
                    break;
                case Register { Name: StackPointer } when i > 0 || instruction.Destination is not Register { Name: StackPointer }:
                    // The stack pointer read as a value is the address of the current top of the frame.
                    instruction.Operands[i] = new AddressOfOperand(Slot(state.Height));
                    break;
            }
        }

        return after;
    }

    private static Register Slot(int offset)
        => new(null, offset < 0 ? $"stack_-{-offset:X}" : $"stack_{offset:X}");

    private static int? ToInt(object? value) => value switch
    {
        int i => i,
        long l => (int)l,
        uint u => (int)u,
        ulong ul => (int)(long)ul,
        short s => s,
        _ => null
    };
}
