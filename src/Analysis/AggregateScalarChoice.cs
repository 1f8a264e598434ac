/*
 * Replaces an aggregate byte value that varies only through phi choices at one merge block with a
 * new scalar local fed by a phi of per-predecessor constants. Plan checks the value's shape and
 * precomputes one scalar per predecessor; Emit then adds the local and the phi to the merge block.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

internal sealed record AggregateScalarChoice(TypeAnalysisContext Type, Block Merge, IReadOnlyDictionary<Block, object> Values)
{
    internal static AggregateScalarChoice? Plan(AggregateByteValue value, TypeAnalysisContext type, Instruction consumer, ISILControlFlowGraph graph)
    {
        var work = new Stack<AggregateByteValue>();
        work.Push(value);
        var choices = new List<AggregateByteValue.Choice>();
        // The walk visits at most 4096 nodes; any node kind other than literal, compose or choice
        // also fails.
        var budget = 4096;
        while (work.Count > 0)
        {
            if (--budget < 0)
            {
                return null;
            }

            switch (work.Pop())
            {
                case AggregateByteValue.Literal: break;
                case AggregateByteValue.Compose { Pieces: var pieces }:
                    foreach (var piece in pieces)
                    {
                        work.Push(piece.Value);
                    }

                    break;
                case AggregateByteValue.Choice choice: choices.Add(choice);
                    foreach (var arm in choice.Arms)
                    {
                        work.Push(arm.Value);
                    }

                    break;
                default: return null;
            }
        }

        // The merge block must dominate the consumer, so the phi result is defined on every path
        // reaching it.
        if (choices.Count == 0 || choices[0].Phi.MergeBlock is not { } merge || graph.FindBlockByInstruction(consumer) is not { } consumerBlock || !DominatorInfo.ForDominanceQueries(graph).Dominates(merge, consumerBlock))
        {
            return null;
        }

        var predecessors = merge.Predecessors.Distinct().ToArray();
        // Each choice needs one arm per distinct predecessor with every predecessor covered. With
        // equal counts, each predecessor has exactly one arm, which the Single call in Select
        // relies on.
        if (predecessors.Length < 2 || choices.Any(choice => choice.Phi.MergeBlock != merge || choice.Arms.Count != predecessors.Length || predecessors.Any(pred => choice.Arms.All(arm => arm.Incoming.Predecessor != pred))))
        {
            return null;
        }

        var values = new Dictionary<Block, object>();
        foreach (var predecessor in predecessors)
        {
            // Resolving the value for one predecessor removes all choices; the result must then
            // fold to constant bytes and then to a scalar of the requested type.
            if (Select(value, predecessor, 0) is not { } selected || AggregateMemoryBytes.Constant(selected) is not { } bytes || AggregateValueModel.Scalar(type.Type, bytes) is not { } scalar)
            {
                return null;
            }

            values.Add(predecessor, scalar);
        }

        return new AggregateScalarChoice(type, merge, values);
    }

    /// <summary>
    /// Rebuilds the value with each choice replaced by its arm for that predecessor, keeping piece
    /// offsets and widths; recursion past depth 128 fails.
    /// </summary>
    private static AggregateByteValue? Select(AggregateByteValue value, Block predecessor, int depth)
    {
        if (depth >= 128)
        {
            return null;
        }

        switch (value)
        {
            case AggregateByteValue.Literal:
                return value;
            case AggregateByteValue.Choice choice:
                return Select(choice.Arms.Single(arm => arm.Incoming.Predecessor == predecessor).Value, predecessor, depth + 1);
            case AggregateByteValue.Compose { Pieces: var pieces }:
                var selectedPieces = new List<AggregateByteValue.Piece>();
                foreach (var piece in pieces)
                {
                    if (Select(piece.Value, predecessor, depth + 1) is not { } selected)
                    {
                        return null;
                    }

                    selectedPieces.Add(new AggregateByteValue.Piece(selected, piece.Offset, piece.Width));
                }

                return new AggregateByteValue.Compose(selectedPieces);
            default:
                return null;
        }
    }

    internal LocalVariable Emit(MethodAnalysisContext method, Instruction consumer)
    {
        // The name uses the current local count, so with five locals the new one is
        // aggregate_lane_5.
        var name = $"aggregate_lane_{method.Locals.Count}";
        var result = new LocalVariable(name, new Register(null, name, -1), this.Type);
        method.Locals.Add(result);
        // Operands are the result, then one constant per entry in Merge.Predecessors, in the same
        // order as PhiPredecessors.
        var operands = new object[] { result }.Concat(this.Merge.Predecessors.Select(pred => this.Values[pred])).ToArray();
        var phi = new Instruction(consumer.Index, OpCode.Phi, operands)
        {
            PhiPredecessors = this.Merge.Predecessors.ToList(),
            PreservesReadTiming = true
        };
        // Inserted after the merge block's leading phis, keeping all phis grouped at its start.
        this.Merge.Instructions.Insert(this.Merge.Instructions.TakeWhile(row => row.OpCode == OpCode.Phi).Count(), phi);
        return result;
    }
}
