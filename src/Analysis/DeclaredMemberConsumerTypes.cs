/*
 * Decides whether every use of a local holding a call result or field load can stay typed as a
 * declared member type. TryReconcile scans the method's instructions and allows only dereferences
 * through the local's base register, comparisons of it against zero, and reference-typed returns
 * of it. A return whose type the declared type is not assignable to is kept only if
 * DeclaredReturnDominatesEveryProof finds a zero-check branch leading straight to it. Such returns
 * are rewritten to return the constant zero, and only after the whole scan has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class DeclaredMemberConsumerTypes
{
    /// <summary>
    /// Only boxed int, long and ulong zeros count, so a comparison against a uint or byte zero is
    /// not treated as a null check and makes TryReconcile refuse.
    /// </summary>
    private static bool Zero(object value) => value is int i && i == 0 || value is long l && l == 0 || value is ulong u && u == 0;

    /// <summary>
    /// Recurses through memory base and index, a field's local and address-of operands, so a read
    /// of value nested anywhere in an operand is detected.
    /// </summary>
    private static bool Contains(object operand, LocalVariable value) => operand switch
    {
        LocalVariable local => ReferenceEquals(local, value),
        MemoryOperand memory => Contains(memory.Base, value) || Contains(memory.Index, value),
        FieldReference field => ReferenceEquals(field.Local, value),
        AddressOfOperand address => Contains(address.Value, value),
        _ => false,
    };

    /// <summary>
    /// Returns true when some block's conditional jump tests proof.value against zero and the
    /// branch taken when the value is zero leads, through a chain of single-predecessor,
    /// non-exceptional blocks, to the block holding the return.
    /// </summary>
    private static bool DeclaredReturnDominatesEveryProof(
        Instruction returned,
        ref DeclaredMemberConsumerProof proof)
    {
        var graph = proof.method.ControlFlowGraph;
        var returnBlock = graph.FindBlockByInstruction(returned);
        if (returnBlock == null)
            return false;
        // Refuses outright if any edge points outside the graph or is listed on only one side,
        // because the chain walk below trusts the Predecessors and Successors lists.
        var blocks = new HashSet<Block>(graph.Blocks);
        if (graph.Blocks.Any(block =>
                block.Predecessors.Any(predecessor => !blocks.Contains(predecessor) || !predecessor.Successors.Contains(block)) ||
                block.Successors.Any(successor => !blocks.Contains(successor) || !successor.Predecessors.Contains(block))))
            return false;
        foreach (var block in graph.Blocks)
        {
            Block? taken = null;
            LocalVariable? condition;
            Instruction[] guards;
            // Accepts only a jump to one of two distinct successors on a local with exactly one
            // definition, a CheckEqual or CheckNotEqual of value against zero with no conversion.
            // The producer must reach the check, and the check must reach the jump.
            if (!(block.Successors.Count == 2 &&
                    block.Successors.Distinct().Count() == 2 &&
                    block.Instructions.LastOrDefault() is { OpCode: OpCode.ConditionalJump, Operands.Count: 2 } jump &&
                    jump.Operands[0] is Block selected &&
                    block.Successors.Contains(taken = selected) &&
                    (condition = jump.Operands[1] as LocalVariable) != null &&
                    proof.definitions.TryGetValue(condition, out guards) &&
                    guards.Length == 1) ||
                guards[0] is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual, Operands.Count: 3 } guard ||
                guard.NumericConversion != null ||
                guard.WidthExtension != null ||
                !proof.reaches(guard, block.Instructions.Last()) ||
                !proof.reaches(proof.producer, guard) ||
                ((!ReferenceEquals(guard.Operands[1], proof.value) || !Zero(guard.Operands[2])) &&
                 (!ReferenceEquals(guard.Operands[2], proof.value) || !Zero(guard.Operands[1]))))
                continue;
            // For `t = CheckEqual value, 0` the jump target is where value is zero; for
            // CheckNotEqual that is the other successor.
            var guarded = guard.OpCode == OpCode.CheckEqual
                ? taken!
                : block.Successors.Single(successor => !ReferenceEquals(successor, taken));
            if (graph.IsExceptionalEdge(block, guarded))
                continue;
            var predecessor = block;
            var dominator = new HashSet<Block> { block };
            var path = guarded;
            // Follows blocks entered only from the previous one. The set stops the walk on a loop,
            // and a block with several successors ends it without success.
            while (dominator.Add(path) &&
                   path.Predecessors.Count == 1 &&
                   ReferenceEquals(path.Predecessors[0], predecessor) &&
                   !graph.IsExceptionalEdge(predecessor, path))
            {
                if (ReferenceEquals(path, returnBlock))
                    return true;
                if (path.Successors.Count != 1)
                    break;
                predecessor = path;
                path = path.Successors[0];
            }
        }
        return false;
    }

    internal static bool TryReconcile(MethodAnalysisContext method, List<Instruction> instructions, LocalVariable value,
        TypeAnalysisContext declared, Instruction producer, Dictionary<LocalVariable, Instruction[]> definitions,
        Func<Instruction, Instruction, bool> reaches)
    {
        // Only a call or a move from a field reference produces values this reconciliation applies
        // to.
        if (producer is not ({ OpCode: OpCode.Call } or { OpCode: OpCode.Move, Operands: [_, FieldReference] }))
            return false;
        var proof = new DeclaredMemberConsumerProof(method, value, producer, definitions, reaches);
        var assignments = new List<Instruction>();
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode == OpCode.Nop)
                continue;
            for (var slot = 0; slot < instruction.Operands.Count; slot++)
            {
                var operand = instruction.Operands[slot];
                // Skips the producer's own slot for value (slot 1 for calls, slot 0 otherwise), so
                // its definition is not counted as a use.
                if (ReferenceEquals(instruction, producer) && slot == (instruction.IsCall ? 1 : 0))
                    continue;
                // An index register scaled by value refuses, while a dereference through value as
                // base is allowed without further checks.
                if (operand is MemoryOperand memory)
                {
                    if (ReferenceEquals(memory.Index, value))
                        return false;
                    if (ReferenceEquals(memory.Base, value))
                        continue;
                }
                if (!Contains(operand, value))
                    continue;
                // Value embedded in a field reference or address-of operand is refused; only
                // direct uses are judged below.
                if (!ReferenceEquals(operand, value))
                    return false;
                // A comparison of value at slot 1 or 2 against zero in the other slot, with no
                // conversion, is an accepted use.
                if (instruction is { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } guard && guard.Operands.Count == 3 &&
                    slot is 1 or 2 && Zero(guard.Operands[3 - slot]) && !guard.NumericConversion.HasValue &&
                    !guard.WidthExtension.HasValue)
                    continue;
                // Any other use must be a plain single-operand return from a method whose return
                // type is a non-wrapped reference type.
                if (instruction is not { OpCode: OpCode.Return, Operands.Count: 1 } ||
                    instruction is { NumericConversion: { } } ||
                    instruction is { WidthExtension: { } } ||
                    method.ReturnType.IsValueType ||
                    method.ReturnType is WrappedTypeAnalysisContext)
                    return false;
                if (declared.IsAssignableTo(method.ReturnType))
                    continue;
                if (!DeclaredReturnDominatesEveryProof(instruction, ref proof))
                    return false;
                assignments.Add(instruction);
            }
        }
        // Rewrites happen only after every use has passed, so a refusal leaves the instructions
        // unchanged. The returned value is zero on the guarded path, so the constant can stand in
        // for it.
        foreach (var returned in assignments)
            returned.Operands[0] = 0L;
        return true;
    }

    /// <summary>
    /// Bundles the inputs DeclaredReturnDominatesEveryProof needs so they travel as one argument.
    /// </summary>
    private record struct DeclaredMemberConsumerProof(MethodAnalysisContext method, LocalVariable value,
        Instruction producer, Dictionary<LocalVariable, Instruction[]> definitions,
        Func<Instruction, Instruction, bool> reaches);
}
