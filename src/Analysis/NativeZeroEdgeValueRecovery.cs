/*
 * Replaces a local with the constant 0 along the control-flow edge where a compare against zero
 * has just proven it is zero, on x86 only. The code handles a block that ends in a conditional
 * jump whose condition comes from a single equal or not-equal compare of a local with 0. That
 * compare must sit earlier in the same block, and its address must hold a native 64-bit `test reg,
 * reg` on that local's register. In the successor reached when the value is zero, phi operands
 * arriving from this block become 0, and so do returns of the local when that successor has no
 * other predecessor. The native instruction map and the dominator info are each built lazily, at
 * most once per call, and shared by all blocks.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>Recovers the native value when a predicate names an exact zero.
/// The compare must be backed by a native `test reg, reg` on the same register;
/// along the edge where the value is zero, matching phi operands and returns in
/// a block reached only from the branch become the constant 0.</summary>
internal static class NativeZeroEdgeValueRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // Without a graph or an x86 instruction set there is nothing to prove against, so nothing
        // changes.
        if (method.ControlFlowGraph is not { } graph || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;

        Dictionary<ulong, Iced.Intel.Instruction>? natives = null;
        return Run(graph, (check, source) =>
        {
            natives ??= X86Utils.Iterate(method).ToDictionary(static n => n.IP);
            // The lookup uses the ISIL compare's address, so it succeeds only when a native
            // instruction starts exactly there.
            return natives.TryGetValue(check.Address, out var native) && Match(native, source.Register.Name!);
        });
    }

    /// <summary>True only for an unprefixed 64-bit `test reg,reg` over the named register.</summary>
    internal static bool Match(Iced.Intel.Instruction n, string register)
        => !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Iced.Intel.Register.None
           && n.Code == Iced.Intel.Code.Test_rm64_r64 && n.Op0Register == n.Op1Register
           && n.Op0Register.ToString().Equals(register, StringComparison.OrdinalIgnoreCase);

    internal static bool Run(ISILControlFlowGraph graph, Func<Instruction, LocalVariable, bool> nativeZero)
    {
        // Graphs with exceptional entries are skipped entirely.
        if (graph.ExceptionalEntries.Count != 0)
            return false;

        var flat = graph.Instructions;
        DominatorInfo? dominance = null;
        var changed = false;

        foreach (var block in graph.Blocks)
        {
            // Every test here must hold. The last non-Nop instruction must be a ConditionalJump to
            // a successor block, with exactly two distinct successors. Its condition temp must be
            // written by exactly one instruction in the method: a conversion-free CheckEqual or
            // CheckNotEqual of a local with literal 0, placed earlier in this block. The native
            // test must match, and no operand anywhere may satisfy AddressOfOwner for that local.
            if (block.Instructions.LastOrDefault(r => r.OpCode != OpCode.Nop) is not { OpCode: var branchOpCode } branch
                || branchOpCode != OpCode.ConditionalJump
                || branch.Operands is not [Block condition, LocalVariable conditionTemp]
                || block.Successors.Distinct().ToArray() is not [var notZero, var isZero]
                || !block.Successors.Contains(condition)
                || flat.Where(r => ReferenceEquals(r.Destination, conditionTemp)).ToArray() is not [{ OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual } check]
                || check.NumericConversion.HasValue
                || check.Operands is not [_, LocalVariable source, 0]
                || !ReferenceEquals(graph.FindBlockByInstruction(check), block)
                || block.Instructions.IndexOf(check) >= block.Instructions.IndexOf(branch)
                || !nativeZero(check, source)
                || flat.Any(r => r.Operands.Any(o => ConditionalFieldAddressRecovery.AddressOfOwner(o, source))))
                continue;

            var producers = flat.Where(r => ReferenceEquals(r.Destination, source)).ToArray();
            // With more than one definition, the value at the branch is not a single known value.
            if (producers.Length > 1)
                continue;

            // Zero producers means an entry value and needs no check; one producer must dominate
            // the branch block, and if it shares that block it must come before the compare.
            if (producers is [var producer])
            {
                var producerBlock = graph.FindBlockByInstruction(producer);
                if (producerBlock == null)
                    continue;

                // Only operands are rewritten in this loop, so the block structure the dominators
                // describe stays valid for later blocks.
                dominance ??= DominatorInfo.ForDominanceQueries(graph);
                if (!dominance.Dominates(producerBlock, block)
                    || ReferenceEquals(producerBlock, block) && block.Instructions.IndexOf(producer) >= block.Instructions.IndexOf(check))
                    continue;
            }

            // A CheckEqual jumps when the value is zero, so its target is the zero block; a
            // CheckNotEqual jumps when it is nonzero, so the other successor is used. For example,
            // with successors [B1, B2], target B2 and CheckNotEqual, the zero block is B1.
            var zeroBlock = check.OpCode == OpCode.CheckEqual ? condition : ReferenceEquals(isZero, condition) ? notZero : isZero;
            if (zeroBlock.Predecessors.Contains(block))
                foreach (var phi in zeroBlock.Instructions.Where(r => r.OpCode == OpCode.Phi))
                    if (!graph.IsRecoveryRoot(phi) && phi.PhiPredecessors is { Count: var count } edges && count + 1 == phi.Operands.Count
                        && edges.Count(p => ReferenceEquals(p, block)) == 1)
                    {
                        // For example, with predecessors [A, block, C] the incoming value is
                        // Operands[2].
                        int index = edges.IndexOf(block) + 1;
                        if (ReferenceEquals(phi.Operands[index], source))
                        {
                            phi.Operands[index] = 0;
                            changed = true;
                        }
                    }

            // Returns are rewritten only when the branch block is the sole predecessor, so every
            // execution of the return has come through the zero edge.
            if (zeroBlock.Predecessors is [var predecessor] && ReferenceEquals(predecessor, block))
                foreach (var @return in zeroBlock.Instructions.Where(static r => r.OpCode == OpCode.Return))
                    if (!graph.IsRecoveryRoot(@return) && @return.Operands is [LocalVariable value] && ReferenceEquals(value, source))
                    {
                        @return.Operands[0] = 0;
                        changed = true;
                    }
        }

        return changed;
    }
}
