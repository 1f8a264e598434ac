/*
 * Removes il2cpp runtime-initialization guard paths from an ISIL control-flow graph. Run looks at
 * each block that ends in a conditional jump. It treats the jump target as the join and the other
 * successor as the start of the initializer. If GetGuardedRuntimeClass and
 * TryGetInitializationPath accept that path, the branch is turned into a fall-through to the join,
 * and phi inputs defined only on the path are dropped. Blocks left with no predecessors are
 * removed at the end. When LayoutProbe is enabled, Probe records a summary for every candidate
 * branch, whether or not it was elided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class RuntimeInitializationRecovery
{
    /// <summary>
    /// Symbol names matched against a call's first operand when that operand is a string.
    /// </summary>
    private static readonly HashSet<string> InitializationHelpers = new()
    {
        "il2cpp_codegen_initialize_method",
        "il2cpp_codegen_initialize_runtime_metadata",
        "il2cpp_runtime_class_init_export",
    };

    /// <summary>
    /// A probe name is only built when LayoutProbe is enabled, and a null name turns probing off in
    /// the overload below.
    /// </summary>
    public static void Run(MethodAnalysisContext method) => Run(
        method.ControlFlowGraph,
        method.AppContext.MetadataVersion,
        method.AppContext.Binary.is32Bit,
        LayoutProbe.Enabled ? method.DeclaringType?.Name + "::" + method.Name : null);

    public static void Run(Graphs.ISILControlFlowGraph graph, float metadataVersion = 0, bool is32Bit = false, string? probeName = null)
    {
        // When this offset is null, GetGuardedRuntimeClass never finds a class guard, so only
        // calls to the named helpers can justify removing a path.
        var flags1Offset = Il2CppClassUsefulOffsets.GetFlags1Offset(metadataVersion, is32Bit);

        // Enumerating a snapshot leaves the graph free to change, and the Contains check skips any
        // block that is no longer part of it.
        foreach (var block in graph.Blocks.ToList())
        {
            //Runtime-initializer checks usually decompose as:
            //if (!initialized) { initialization_helpers(); initialized = 1; }
            //Remove only the guarded helper path, and drop the phi inputs at the join
            //which only the initializer defines.
            if (!graph.Blocks.Contains(block))
                continue;

            if (block.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump } branch)
                continue;
            // The pattern expects exactly a target block followed by a condition. The target is
            // assumed to be the join, so the fall-through successor becomes the candidate
            // initializer.
            if (branch.Operands is not [Block join, _])
                continue;

            var initializationStart = block.Successors.FirstOrDefault(successor => successor != join);
            if (initializationStart == null)
                continue;

            var guardedClass = GetGuardedRuntimeClass(block, branch, flags1Offset);
            var removeInitialization = TryGetInitializationPath(initializationStart, join, guardedClass, out var initializationPath);

            if (probeName != null)
                Probe(block, branch, initializationStart, join, guardedClass, removeInitialization, probeName);

            if (!removeInitialization)
                continue;

            // The jump stays in the block as a Nop, so the block now simply flows to the join.
            branch.OpCode = OpCode.Nop;
            branch.Operands = [];

            // Unlinking both sides leaves the initializer start without this predecessor, so
            // RemoveUnreachableBlocks can later drop it if nothing else reaches it.
            foreach (var successor in block.Successors)
                successor.Predecessors.Remove(block);
            block.Successors.Clear();
            block.Successors.Add(join);
            // This check avoids a duplicate predecessor entry when the join was already linked to
            // this block.
            if (!join.Predecessors.Contains(block))
                join.Predecessors.Add(block);
            // The block type is recomputed because the block no longer ends in a conditional jump.
            block.CalculateBlockType();

            RemoveInitializationPhiInputs(join, initializationPath);
        }

        graph.RemoveUnreachableBlocks();
    }

    /// <summary>
    /// Summarizes the initializer branch without retaining any instructions,
    /// names, addresses, or strings: whether the guard reads class flags,
    /// whether the path calls an initialization helper or stores a flag,
    /// how the path exits, and whether it was elided.
    /// </summary>
    private static void Probe(Block block, Instruction branch, Block initializationStart, Block join, LocalVariable? guardedClass, bool elided, string probeName)
    {
        // The condition is read from operand 1, matching the [target, condition] shape checked in
        // Run.
        var condition = branch.Operands.Count >= 2 && branch.Operands[1] is LocalVariable operandCondition
            ? operandCondition
            : null;

        // The comparison is the last instruction in the block that writes the branch condition.
        var comparison = condition == null ? null : block.Instructions.LastOrDefault(
            instruction => instruction.Destination is LocalVariable comparisonResult && comparisonResult == condition);

        var memory = comparison?.Operands.Skip(1).OfType<MemoryOperand>().FirstOrDefault();
        // Classifies the guard as a recognized class-flags check, an absolute memory read with its
        // value size, a read relative to some base type, or a case with no comparison or no memory
        // operand.
        var flagsKind = guardedClass != null
            ? "class-flags"
            : memory is { Base: null, Index: null, Scale: 0 }
                ? "absolute:" + memory.Value.ValueSize
                : memory == null
                    ? comparison == null ? "no-comparison" : "no-memory"
                    : "memory:" + (memory.Value.Base?.GetType().Name ?? "null");

        var current = initializationStart;
        var visited = new HashSet<Block>();
        var initializerCall = false;
        var writesClassFlag = false;
        var exit = "join";

        while (!ReferenceEquals(current, join))
        {
            // A revisited block or more than eight blocks ends the walk as "loop".
            if (!visited.Add(current) || visited.Count > 8)
            {
                exit = "loop";
                break;
            }

            foreach (var instruction in current.Instructions)
            {
                if (instruction.IsCall
                    && instruction.Operands.FirstOrDefault() is string symbol
                    && InitializationHelpers.Contains(symbol))
                {
                    initializerCall = true;
                }

                // Any move into memory with no base register counts as a flag store.
                if (instruction.OpCode == OpCode.Move
                    && instruction.Destination is MemoryOperand { Base: null })
                {
                    writesClassFlag = true;
                }
            }

            if (current.Successors.Count != 1)
            {
                exit = current.Successors.Count == 0 ? "return" : "branchy";
                break;
            }

            current = current.Successors[0];
        }

        LayoutProbe.RecordNote(
            "classinit",
            flagsKind,
            elided ? "elided" : "kept",
            exit,
            initializerCall ? "init-call" : "no-init-call",
            writesClassFlag ? "flag-store" : "no-flag-store",
            probeName);
    }

    /// <summary>
    /// Recognizes a CheckEqual or CheckNotEqual of [classVar + flags1Offset] against the integer 1,
    /// for example operands [cond, [v5 + flags1Offset], 1], and returns the base variable (v5
    /// here). Otherwise it returns null.
    /// </summary>
    private static LocalVariable? GetGuardedRuntimeClass(Block block, Instruction branch, long? flags1Offset)
    {
        if (flags1Offset == null)
            return null;

        if (branch.Operands is not [_, LocalVariable condition])
            return null;

        var comparison = block.Instructions.LastOrDefault(instruction =>
            instruction.Destination is LocalVariable comparisonResult && ReferenceEquals(comparisonResult, condition));
        if (comparison?.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || comparison.Operands.Count < 3)
            return null;

        var memory = comparison.Operands.Skip(1).OfType<MemoryOperand>().FirstOrDefault();
        if (memory is not { Base: LocalVariable guardedClass, Index: null, Scale: 0 }
            || memory.Addend != flags1Offset)
            return null;

        // Integer constants of any width are widened to long before they are compared with 1.
        return comparison.Operands.Skip(1).Any(operand => operand switch
        {
            byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToInt64(operand) == 1,
            _ => false,
        }) ? guardedClass : null;
    }

    /// <summary>
    /// Follows a chain of single-successor blocks from start to join. It fails on a revisit or a
    /// fork. Only moves, Nops, jumps and initialization calls are allowed, and at least one such
    /// call is required. The blocks visited are returned in order.
    /// </summary>
    private static bool TryGetInitializationPath(Block start, Block join, LocalVariable? guardedClass, out List<Block> path)
    {
        var current = start;
        var visited = new HashSet<Block>();
        // The alias set starts as just the guarded class and grows as register-to-register moves
        // copy it.
        var aliases = guardedClass == null ? [] : new HashSet<LocalVariable> { guardedClass };
        var initializerCall = false;
        path = [];

        while (!ReferenceEquals(current, join))
        {
            if (!visited.Add(current) || current.Successors.Count != 1)
                return false;

            path.Add(current);

            foreach (var instruction in current.Instructions)
            {
                if (instruction.OpCode == OpCode.Move)
                {
                    if (aliases.Count > 0
                        && instruction.Destination is LocalVariable aliasedDestination
                        && instruction.Operands.Count >= 2
                        && instruction.Operands[1] is LocalVariable aliasedSource
                        && aliases.Contains(aliasedSource))
                    {
                        // After SSA, the same source class flows through aliases.
                        aliases.Add(aliasedDestination);
                    }
                    // Moves of any kind are allowed, so the flag store on the initializer path
                    // does not stop removal.
                    continue;
                }

                if (instruction.OpCode is OpCode.Nop or OpCode.Jump)
                    continue;

                // Any other instruction, or a call that is not an initialization call, means the
                // path does more than initialize and must be kept.
                if (!instruction.IsCall || !IsInitializationCall(instruction, aliases, guardedClass != null))
                    return false;

                initializerCall = true;
            }

            current = current.Successors[0];
        }

        return initializerCall;
    }

    private static bool IsInitializationCall(Instruction instruction, HashSet<LocalVariable> aliases, bool hasClassGuard)
    {
        if (instruction.Operands.FirstOrDefault() is string symbol && InitializationHelpers.Contains(symbol))
            return true;

        //il2cpp's slow-path initialization helper takes the RuntimeClass as its
        //first argument. A class-specific guard makes that direct helper safe to
        //remove even in binaries where all named initializer helpers are absent.
        return hasClassGuard && aliases.Count > 0
            && instruction.Operands.FirstOrDefault() is ulong
            && instruction.Operands
                .Skip(instruction.OpCode == OpCode.Call ? 2 : 1)
                .OfType<LocalVariable>()
                .Any(aliases.Contains);
    }

    /// <summary>
    /// Collects every local written on the removed path, then strips those inputs from the join's
    /// phis.
    /// </summary>
    private static void RemoveInitializationPhiInputs(Block join, IEnumerable<Block> initializationPath)
    {
        var initializationLocals = new HashSet<LocalVariable>(initializationPath
            .SelectMany(block => block.Instructions)
            .Select(instruction => instruction.Destination)
            .OfType<LocalVariable>());

        foreach (var phi in join.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi))
        {
            // Operand 0 is the phi destination, so inputs start at index 1. PhiPredecessors is
            // parallel to them at index i - 1. Walking backwards keeps the indices that have not
            // been visited yet valid after each RemoveAt.
            for (var i = phi.Operands.Count - 1; i >= 1; i--)
            {
                if (phi.Operands[i] is not LocalVariable inputLocal || !initializationLocals.Contains(inputLocal))
                    continue;

                phi.Operands.RemoveAt(i);
                var predecessors = phi.PhiPredecessors;
                var predecessorIndex = i - 1;
                if (predecessors != null && predecessorIndex < predecessors.Count)
                    predecessors.RemoveAt(predecessorIndex);
            }

            // For example, phi(x3, x1, x2) with x2 defined on the path becomes phi(x3, x1), which
            // is rewritten as the move x3 = x1.
            if (phi.Operands.Count == 2)
                phi.OpCode = OpCode.Move;
        }
    }
}
