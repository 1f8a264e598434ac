/*
 * Specializes the branches of an iterator's MoveNext state dispatch. Where a block ends in a
 * conditional jump on an equality test between a copy of the integer state field and a constant,
 * code in the branch that runs when they match sees the constant instead of the copy. The first
 * Run picks those copies and hands a predicate to the second. The second walks the control flow
 * graph, checks each candidate branch, builds dominators once a branch passes, and rewrites
 * comparisons and certain float stores in the blocks that branch dominates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Post-process pass that gives each branch of an iterator's state dispatch the state value it compared against.
/// </summary>
internal static class IteratorDispatchValueSpecialization {
    /// <returns><see langword="true"/> when any load was given a value.</returns>
    internal static bool Run(MethodAnalysisContext method) {
        if (method.Name != "MoveNext" || method.IsStatic) return false;
        var owner = method.DeclaringType;
        if (owner == null || owner.IsValueType
                          || !owner.InterfaceContexts.Any(t => t.FullName == "System.Collections.IEnumerator")
                          || method.ControlFlowGraph is not { } graph) return false;

        // A copy is a local filled by a plain Move, with no conversion, straight from
        // this.<>1__state, where the field belongs to this type and is an Int32. Each such local
        // goes into the set whose Contains becomes the predicate.
        var dispatchCopies = graph.Instructions
                                  .Where(r => r is { OpCode: OpCode.Move, CarriesASpellableConversion: false }
                                              && r.Operands is [LocalVariable, FieldReference { Parent: null, Local: { IsThis: true }, Field: { Name: "<>1__state" } } state]
                                              && state.Field.DeclaringType == owner
                                              && state.Field.FieldType.FullName == "System.Int32")
                                  .Select(r => (LocalVariable)r.Operands[0])
                                  .ToHashSet();
        return Run(graph, dispatchCopies.Contains);
    }

    /// <summary>
    /// Same as <see cref="Run(MethodAnalysisContext)"/>, with the predicate that picks the copies of the
    /// iterator state given as a parameter.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, Func<LocalVariable, bool> snapshot) {
        var instructions = graph.Instructions;
        // Despite its name, this set holds every block reachable from an exceptional entry, found
        // by a depth-first walk; those blocks are never rewritten below.
        var unreachable = new HashSet<Block>();
        var roots = new Stack<Block>(graph.ExceptionalEntries.Select(e => e.Item2));
        while (roots.Count > 0) {
            var b = roots.Pop();
            if (!unreachable.Add(b)) continue;
            foreach (var s in b.Successors) roots.Push(s);
        }

        DominatorInfo? dominanceQueries = null;
        var changed = false;
        foreach (var block in graph.Blocks) {
            var branch = block.Instructions.LastOrDefault(r => r.OpCode != OpCode.Nop);
            // A candidate block ends in a conditional jump on a local defined once, by an integer
            // equality test in that same block. The test compares a state copy, assigned once and
            // matched by no AddressOfOwner check, with a constant that fits an Int32. The block
            // must have exactly two distinct successors, one of them the jump target.
            if (branch is not { OpCode: OpCode.ConditionalJump, Operands: [Block trueTarget, LocalVariable condition] }
                || block.Successors.Distinct().ToArray() is not [var falseTarget, var otherTarget]
                || !block.Successors.Contains(trueTarget)
                || instructions.Where(r => r.Destination == condition).ToArray() is not [{ } compare]
                || compare.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual)
                || compare is { FloatingDomain: not null } or { NumericConversion: not null }
                || compare.Operands is not [_, LocalVariable value, var rawConstant]
                || !snapshot(value)
                || !TryInt32(rawConstant, out var constant)
                || graph.FindBlockByInstruction(compare) != block
                || instructions.Count(r => r.Destination == value) != 1
                || instructions.Any(r => r.Operands.Any(o => ConditionalFieldAddressRecovery.AddressOfOwner(o, value)))) continue;

            // The matching branch is the jump target for CheckEqual and the other successor for
            // CheckNotEqual: successors [T, F] with CheckNotEqual jumping to T give F. It must be
            // entered only from this block, or the constant would not hold on every path in.
            var taken = compare.OpCode == OpCode.CheckEqual ? trueTarget : falseTarget == trueTarget ? otherTarget : falseTarget;
            if (taken.Predecessors is not [{ } dispatch] || dispatch != block) continue;

            // Dominators are built on the first block that gets this far and reused for the rest.
            dominanceQueries ??= DominatorInfo.ForDominanceQueries(graph);
            var assignment = instructions.Single(r => r.Destination == value);
            var producer = graph.FindBlockByInstruction(assignment);
            // The copy's only assignment must dominate the dispatch and, within the same block,
            // come before the compare, so every later read sees the tested value.
            if (producer is null || !dominanceQueries.Dominates(producer, block)) continue;
            if (producer == block && block.Instructions.IndexOf(assignment) >= block.Instructions.IndexOf(compare)) continue;

            foreach (var subtree in graph.Blocks) {
                // Blocks the matching branch dominates can rely on the copy equalling the
                // constant, except exception-reachable ones; instructions with a numeric
                // conversion or marked as recovery roots are left alone.
                if (!dominanceQueries.Dominates(taken, subtree) || unreachable.Contains(subtree)) continue;
                foreach (var use in subtree.Instructions) {
                    if (use.NumericConversion is not null || graph.IsRecoveryRoot(use)) continue;

                    // In the state-0 branch, a store of the copy into a float instance field
                    // declared by this's own type gets the literal 0f instead.
                    if (constant == 0 && use.OpCode == OpCode.Move
                                      && use.Operands is [FieldReference { Parent: null, Local: { IsThis: true }, Field: { IsStatic: false, FieldType.FullName: "System.Single" } } f, var stored]
                                      && stored == value
                                      && f.Field.DeclaringType == f.Local.Type) {
                        use.Operands[1] = 0f;
                        changed = true;
                    }

                    // Only operands 1 and 2 of a three-operand CheckEqual, CheckNotEqual or
                    // CheckLess are replaced; operand 0 is left as is.
                    if (use.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual or OpCode.CheckLess && use.Operands.Count == 3)
                        for (var operand = 1; operand < 3; operand++)
                            if (use.Operands[operand] == value) {
                                use.Operands[operand] = constant;
                                changed = true;
                            }
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Accepts an int as is and reinterprets uint bits, so 0xFFFFFFFF gives -1. A long must lie in
    /// the Int32 range. A ulong passes if it fits in 32 bits, truncated the same way, or if read as
    /// a long it is an Int32, so ulong.MaxValue also gives -1. Anything else fails with result 0.
    /// </summary>
    private static bool TryInt32(object? value, out int result) {
        switch (value) {
            case int i: result = i; return true;
            case uint u: result = unchecked((int)u); return true;
            case long l when l is >= int.MinValue and <= int.MaxValue: result = (int)l; return true;
            case ulong l when l <= uint.MaxValue || (long)l == (int)l: result = (int)l; return true;
            default: result = 0; return false;
        }
    }
}
