/*
 * These helpers check whether recovered instructions match the patterns expected after an object
 * allocation. DelegateCallScan.ReachesCall walks forward from a stored position through a straight
 * chain of blocks and accepts only plain moves until it meets a given call. ControlTrace replays a
 * constructor control profile (ordered effects plus a branch tree) against the code after an
 * allocation. While it does so it fills shared sets of traversed and consumed rows and parallel
 * lists with one entry per matched leaf path, all drawing on a single budget. The small predicate
 * classes carry captured state for LINQ queries, and the scope structs bundle dictionaries, graphs
 * and sets that are handed around together.
 */
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    private sealed partial class DelegateCallScan
    {
        /// <summary>
        /// Scans from the fields block and offset, which it overwrites as it goes, so a second call
        /// resumes where the first stopped. It returns true only if call is reached and every row
        /// before it is a Nop, a Jump or a plain two-operand Move into a local that is not in
        /// scope.ambiguous. That Move's source must be a local, type, method or number, or the row
        /// must be in binding.Reads. Revisiting a block ends the loop with false.
        /// </summary>
        internal bool ReachesCall(ref DefinitionScope scope)
        {
            while (visited.Add(block))
            {
                foreach (var row in block.Instructions.Skip(offset))
                {
                    if (ReferenceEquals(row, call))
                    {
                        return true;
                    }

                    if (row.OpCode is OpCode.Nop or OpCode.Jump)
                    {
                        continue;
                    }

                    // A Move with a numeric conversion or width extension changes the value, so it
                    // cannot be treated as a simple copy.
                    if (row.OpCode != OpCode.Move || row.NumericConversion.HasValue || row.WidthExtension.HasValue || row.Operands is not { Count: 2 } operands || operands[0] is not LocalVariable destination || scope.ambiguous.Contains(destination))
                    {
                        return false;
                    }

                    var value = operands[1];
                    if (value is not (LocalVariable or TypeAnalysisContext or MethodAnalysisContext) && !MiscExtensions.IsNumeric(value) && !binding.Reads.Contains(row))
                    {
                        return false;
                    }
                }

                // The walk continues only into a sole successor whose sole predecessor is this
                // block. This keeps the path straight-line, so no other edge can enter between the
                // start and the call.
                if (block.Successors.Count != 1 || block.Successors[0].Predecessors.Count != 1)
                {
                    return false;
                }

                block = block.Successors[0];
                offset = 0;
            }

            return false;
        }
    }

    /// <summary>
    /// Predicate holder that tells whether a successor block is anything other than target.
    /// </summary>
    private sealed class BranchTarget
    {
        public Block target;

        internal bool IsOther(Block next)
        {
            return next != target;
        }
    }

    /// <summary>
    /// Matches the instructions after allocation against a ConstructorControlProfile. traversed
    /// records every row stepped over, while consumed records only rows the profile accounts for.
    /// endpoints, outcomes and readers are parallel lists that get one entry per completed leaf
    /// path.
    /// </summary>
    private sealed class ControlTrace
    {
        public List<ControlCursor> endpoints;
        public HashSet<Instruction> consumed;
        public object[] bindings;
        public Block start;
        public ControlCursor continuation;
        public HashSet<Block> region;
        public Instruction allocation;
        public HashSet<Instruction> traversed;
        public ConstructorArrayOrigins? origins;
        public List<Instruction> all;
        /// <summary>
        /// Decremented by both Walk and Advance and shared across every branch, so it caps the
        /// total work for the whole trace rather than for each path.
        /// </summary>
        public int budget;
        public IReadOnlyDictionary<Instruction, NativeConstructorStaticCallProof.Origin>? metadata;
        public List<object[]> outcomes;
        public List<TraceReader> readers;
        public ISILControlFlowGraph graph;
        public HashSet<Block> branches;
        public ConstructorControlProfile profile;

        internal bool IsNotFirstEndpoint(ControlCursor cursor)
        {
            return cursor != endpoints[0];
        }

        /// <summary>
        /// Nop rows never count as unconsumed, even if the walk never passed them.
        /// </summary>
        internal bool IsUnconsumed(Instruction row)
        {
            return row.OpCode != OpCode.Nop && !consumed.Contains(row);
        }

        /// <summary>
        /// Compares element by element with Equals, and a length mismatch counts as differing. For
        /// example, [1, 2] against bindings [1, 3] gives true.
        /// </summary>
        internal bool DiffersFromBindings(object[] values)
        {
            return values.Length != bindings.Length || values.Where((value, i) => !Equals(value, bindings[i])).Any();
        }

        /// <summary>
        /// True for a block that some predecessor outside region can reach, excluding start and
        /// excluding continuation's block when the continuation begins at index 0.
        /// </summary>
        internal bool EntersFromOutside(Block block)
        {
            return block != start
                && (block != continuation.Block || continuation.Index != 0)
                && block.Predecessors.Any(predecessor => !region.Contains(predecessor));
        }

        /// <summary>
        /// A setup row escapes when its destination local is referenced by an instruction in all
        /// that the walk never traversed. The call assumes origins is set.
        /// </summary>
        internal bool SetupEscapes(Instruction row)
        {
            return origins!.Setup.Contains(row)
                && row.Destination is LocalVariable local
                && all.Any(other => !traversed.Contains(other) && other.Operands.Any(operand => References(operand, local)));
        }

        /// <summary>
        /// Recursively matches node at cursor. Transparent moves are absorbed first. Then
        /// node.Effects are matched in order, and after them comes a run of control comparisons
        /// that must end in a conditional jump matching node.Branch. A leaf node with no effects or
        /// branch records an endpoint instead. Each call spends one unit of budget.
        /// </summary>
        internal bool Walk(ConstructorControlNode node, ControlCursor cursor, TraceReader pathReader, object[] values, HashSet<Block> visited)
        {
            if (--budget < 0)
            {
                return false;
            }

            var effectIndex = 0;
            Instruction row;
            while (true)
            {
                if (!Advance(ref cursor, visited))
                {
                    return false;
                }

                row = cursor.Block.Instructions[cursor.Index];
                var transparent = false;
                if (row.OpCode == OpCode.Move && row.Operands is { Count: 2 } operands && operands[0] is LocalVariable)
                {
                    var source = operands[1];
                    // A move counts as transparent if it carries metadata, reads as a trace marker
                    // or condition, or is a local or numeric copy while effects or a branch are
                    // still pending.
                    transparent = (metadata?.ContainsKey(row) ?? false)
                        || pathReader.ReadValue(source) is TraceMetadata or TraceNode or ConstructorPathCondition
                        || (effectIndex < node.Effects.Count || node.Branch != null) && (source is LocalVariable || MiscExtensions.IsNumeric(source));
                }

                if (transparent && pathReader.Read(row, out var effect) && effect == null)
                {
                    traversed.Add(row);
                    consumed.Add(row);
                    cursor = cursor with { Index = cursor.Index + 1 };
                    continue;
                }

                // The endpoint cursor points at the first non-transparent row after the last
                // effect, and that row is neither traversed nor consumed.
                if (effectIndex == node.Effects.Count && node.Branch == null)
                {
                    endpoints.Add(cursor);
                    outcomes.Add(values);
                    readers.Add(pathReader);
                    return true;
                }

                // The cursor moves past the row before the checks run. After the break it
                // therefore sits just beyond the jump row, which the check at the branch relies
                // on.
                cursor = cursor with { Index = cursor.Index + 1 };
                traversed.Add(row);
                if (graph.IsRecoveryRoot(row))
                {
                    return false;
                }

                if (origins?.Setup.Contains(row) ?? false)
                {
                    consumed.Add(row);
                }
                else if (effectIndex < node.Effects.Count)
                {
                    if (!pathReader.Read(row, out var observed))
                    {
                        return Mismatch(Probe ? "unreadable " + row : "");
                    }

                    // Rows that read without producing an effect are stepped over without being
                    // consumed and do not advance effectIndex.
                    if (observed != null)
                    {
                        var expected = node.Effects[effectIndex];
                        if (observed.Code != expected.Code || !MatchTraceOperands(expected.Operands, observed.Operands, values))
                        {
                            return Mismatch(Probe ? "effect=" + row + ";expected=" + string.Join(";", expected.Operands) : "");
                        }

                        consumed.Add(row);
                        effectIndex++;
                    }
                }
                else
                {
                    if (!ReadControlComparison(pathReader, row))
                    {
                        break;
                    }

                    consumed.Add(row);
                }
            }

            // The branch matches only when the jump targets one of exactly two successors, the
            // signedness agrees, and the condition operands match in either order.
            if (row.OpCode == OpCode.ConditionalJump
                && row.Operands is { Count: 2 } jumpOperands
                && jumpOperands[0] is Block target
                && cursor.Block.Successors.Count == 2
                && cursor.Block.Successors.Contains(target)
                && pathReader.ReadValue(jumpOperands[1]) is ConstructorPathCondition observedCondition
                && node.Branch is { } expectedCondition
                && expectedCondition.Unsigned == observedCondition.Unsigned
                && (MatchTraceValue(expectedCondition.Left, observedCondition.Left, values) && MatchTraceValue(expectedCondition.Right, observedCondition.Right, values)
                    || MatchTraceValue(expectedCondition.Left, observedCondition.Right, values) && MatchTraceValue(expectedCondition.Right, observedCondition.Left, values)))
            {
                // The jump must be the block's last instruction, which holds when the cursor index
                // equals the instruction count.
                if (cursor.Index != cursor.Block.Instructions.Count)
                {
                    return false;
                }

                consumed.Add(row);
                branches.Add(cursor.Block);
                var fallthrough = cursor.Block.Successors.Single(next => next != target);
                // When the observed comparison differs from the expected one, the target block is
                // matched against NotTaken and the fallthrough against Taken. Each side gets a
                // copied reader, cloned values and its own visited set. If the first side fails,
                // && skips the second.
                var inverted = expectedCondition.Comparison != observedCondition.Comparison;
                return Walk(inverted ? node.NotTaken : node.Taken, new ControlCursor(target, 0), pathReader.Copy(), (object[])values.Clone(), new HashSet<Block>(visited))
                    && Walk(inverted ? node.Taken : node.NotTaken, new ControlCursor(fallthrough, 0), pathReader.Copy(), (object[])values.Clone(), new HashSet<Block>(visited));
            }

            return Mismatch(Probe ? "branch=" + row : "");
        }

        /// <summary>
        /// Skips Nop, Jump and ShiftStack rows, marking them traversed and consumed, and follows
        /// single-successor edges between blocks. It fails on a recovery root, on a block with
        /// several successors, on re-leaving a visited block, or when the budget runs out. Every
        /// block it reaches is added to region.
        /// </summary>
        internal bool Advance(ref ControlCursor cursor, HashSet<Block> visited)
        {
            while (true)
            {
                if (--budget < 0)
                {
                    return false;
                }

                region.Add(cursor.Block);
                if (cursor.Index < cursor.Block.Instructions.Count)
                {
                    var row = cursor.Block.Instructions[cursor.Index];
                    if (row.OpCode is not (OpCode.Nop or OpCode.Jump or OpCode.ShiftStack))
                    {
                        return true;
                    }

                    if (graph.IsRecoveryRoot(row))
                    {
                        return false;
                    }

                    traversed.Add(row);
                    consumed.Add(row);
                    cursor = cursor with { Index = cursor.Index + 1 };
                }
                else
                {
                    if (cursor.Block.Successors.Count != 1 || !visited.Add(cursor.Block))
                    {
                        return false;
                    }

                    cursor = new ControlCursor(cursor.Block.Successors[0], 0);
                }
            }
        }

        /// <summary>
        /// Always returns false. Logging happens only in Probe mode, which is why callers build the
        /// reason text only when Probe is set.
        /// </summary>
        internal bool Mismatch(string reason)
        {
            if (Probe)
            {
                Logger.InfoNewline("controlmismatch\t" + allocation.Address.ToString("X") + "\t" + profile.Constructor.FullNameWithSignature + "\t" + reason, "BareAlloc");
            }

            return false;
        }
    }

    /// <summary>
    /// Flags any instruction other than the allocation, outside the traversed rows, that still
    /// references local.
    /// </summary>
    private sealed class EscapingUse
    {
        public LocalVariable local;
        public ControlTrace trace;

        internal bool UsesLocal(Instruction other)
        {
            return other != trace.allocation
                && !trace.traversed.Contains(other)
                && other.Operands.Any(operand => References(operand, local));
        }
    }

    private sealed class ProfileFilter
    {
        public ConstructorProfile profile;

        internal bool IsTransparentHelper(ulong helper)
        {
            return !profile.Opaque.Contains(helper);
        }

        /// <summary>
        /// Returns 1 when no profile store to the same field takes its value from a ParameterSlot
        /// and 0 otherwise, so the results can be counted by summing.
        /// </summary>
        internal int UnparameterizedStore((FieldAnalysisContext, object, object) store)
        {
            return !profile.Stores.Any(entry => entry.Item1 == store.Item1 && entry.Item2 is ParameterSlot) ? 1 : 0;
        }
    }

    private sealed class FieldMatch
    {
        public FieldAnalysisContext field;

        internal bool IsField((FieldAnalysisContext, object) entry)
        {
            return entry.Item1 == field;
        }
    }

    private sealed class StoreIndex
    {
        public HashSet<FieldAnalysisContext> fields;
        public List<(FieldAnalysisContext, object)> stores;

        /// <summary>
        /// True only the first time a field is seen, because HashSet.Add rejects duplicates.
        /// </summary>
        internal bool AddsField((FieldAnalysisContext, object) store)
        {
            return fields.Add(store.Item1);
        }

        internal bool StoresParameter(int index)
        {
            return stores.Any(store => store.Item2 is ParameterSlot slot && slot.Index == index);
        }
    }

    private sealed class ProfileOwner
    {
        public MethodAnalysisContext constructor;

        internal bool Owns(ConstructorProfile profile)
        {
            return profile.Constructor == constructor;
        }
    }

    private sealed class CaptureUse
    {
        public Instruction call;
        public LocalVariable captured;
        public Instruction allocation;

        internal bool ReferencesCaptured(object operand)
        {
            return References(operand, captured);
        }

        /// <summary>
        /// True for any instruction other than call that references the captured local.
        /// </summary>
        internal bool OtherUsesCapture(Instruction other)
        {
            return other != call && other.Operands.Any(ReferencesCaptured);
        }

        internal bool ContainsAllocation(Block candidate)
        {
            return candidate.Instructions.Contains(allocation);
        }
    }

    private sealed class SignatureMatch
    {
        public TypeAnalysisContext[] arguments;
        public MethodAnalysisContext target;

        /// <summary>
        /// Substitutes the type arguments into the signature, with no method arguments, and leaves
        /// it unchanged when there are none.
        /// </summary>
        internal TypeAnalysisContext Instantiate(TypeAnalysisContext signature)
        {
            return arguments.Length != 0
                ? GenericInstantiation.Instantiate(signature, arguments, Array.Empty<TypeAnalysisContext>())
                : signature;
        }

        /// <summary>
        /// A parameter differs if its by-ref flag or its instantiated type disagrees with target's
        /// parameter at the same index, so target must have at least i + 1 parameters.
        /// </summary>
        internal bool Differs(ParameterAnalysisContext parameter, int i)
        {
            return parameter.IsRef != target.Parameters[i].IsRef
                || !ValueTypeStackBufferRecovery.SameSnapshotType(Instantiate(parameter.ParameterType), target.Parameters[i].ParameterType);
        }
    }

    private sealed class TraceRebase
    {
        public ConcreteGenericMethodAnalysisContext origin;

        internal EffectTrace Rebase(EffectTrace trace)
        {
            // Copies the trace with only Constructor replaced by origin.
            return trace with { Constructor = origin };
        }
    }

    private struct GraphScope
    {
        public ISILControlFlowGraph graph;
        public Func<Instruction, int, bool> unusedArgument;
    }

    private struct AllocationScope
    {
        public Instruction allocation;
    }

    /// <summary>
    /// ambiguous lists locals whose moves make ReachesCall stop.
    /// </summary>
    private struct DefinitionScope
    {
        public Dictionary<LocalVariable, Instruction> definitions;
        public ISILControlFlowGraph graph;
        public DominatorInfo dominators;
        public HashSet<LocalVariable> ambiguous;
    }

    private struct ConstructorScope
    {
        public ApplicationAnalysisContext app;
        public long klass;
        public ConcreteGenericMethodAnalysisContext constructor;
        public Dictionary<LocalVariable, Instruction> definitions;
        public ISILControlFlowGraph graph;
        public DominatorInfo dominance;
    }

    private struct VisitScope
    {
        public HashSet<LocalVariable> visited;
        public HashSet<Instruction> rows;
    }

    /// <summary>
    /// Carries a work budget alongside the graph it limits.
    /// </summary>
    private struct BudgetScope
    {
        public int budget;
        public ISILControlFlowGraph graph;
    }

    private struct ConstructorFlowScope
    {
        public ConcreteGenericMethodAnalysisContext constructor;
        public Dictionary<LocalVariable, Instruction> definitions;
        public ISILControlFlowGraph graph;
        public DominatorInfo dominance;
    }

    private struct BindingScope
    {
        public object[] bindings;
    }

    private struct AmbiguityScope
    {
        public HashSet<LocalVariable> ambiguous;
        public Dictionary<LocalVariable, Instruction> definitions;
    }
}
