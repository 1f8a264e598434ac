/*
 * Works out where CIL try and handler ranges may start and end when exception handlers are
 * emitted. HasProvenCatchLocals runs a definite-assignment pass so a handler is accepted only when
 * every local it reads is already written on every path into it. EmptyStackTryStart tracks stack
 * depth to move a try start back to a point where the stack is empty, and CanUseTryEntryPad and
 * BranchedIntoFromOutside inspect branch edges crossing a range. Other helpers map CIL rows to
 * native addresses, group address spans into ranges, find blocks reached only through exceptional
 * edges, and insert a local snapshot of an int field ahead of its branch.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Handler bounds are inclusive indices into body.Instructions. The result is true when every
    /// local the handler reads is definitely assigned at that read. A forward pass starts at
    /// instruction 0, and every instruction in the try range that may throw passes its state to
    /// handlerLow.
    /// </summary>
    internal static bool HasProvenCatchLocals(CilMethodBody body, int tryLow, int tryHigh, int handlerLow, int handlerHigh, HashSet<CilInstruction>? exceptionReads = null, bool bindException = true)
    {
        // Unresolved branches would leave out flow edges, so proving assignment would be unsound.
        if (HasUnresolvableBranch(body))
            return false;

        var index = BuildIndexMap(body);
        // Each instruction must have an index, or the index lookups below would miss rows.
        if (body.Instructions.Any(instruction => !index.ContainsKey(instruction))) return false;
        // Groups the edges by source index, so a row with no branch yields an empty sequence.
        var branchTargets = BuildBranchTargets(body, index).ToLookup(e => e.From, e => e.To);

        // Errs toward treating a row as able to throw. The name-prefix cases cover every Ldelem,
        // Stelem, Ldind and Stind variant, and the "Ovf" case covers checked arithmetic and
        // conversions.
        bool CanThrow(CilInstruction row)
        {
            if (row.OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Throw)
                return true;
            return row.OpCode.Code switch
            {
                CilCode.Div or CilCode.Div_Un or CilCode.Rem or CilCode.Rem_Un => true,
                CilCode.Cpobj or CilCode.Ldobj or CilCode.Castclass or CilCode.Unbox or CilCode.Stobj => true,
                CilCode.Ldfld or CilCode.Ldflda or CilCode.Stfld or CilCode.Ldsfld or CilCode.Ldsflda or CilCode.Stsfld => true,
                CilCode.Box or CilCode.Newarr or CilCode.Ldlen or CilCode.Unbox_Any => true,
                CilCode.Localloc or CilCode.Initobj or CilCode.Cpblk or CilCode.Initblk => true,
                // Array/pointer memory access
                var code when code.ToString().StartsWith("Ldelem", System.StringComparison.Ordinal) => true,
                var code when code.ToString().StartsWith("Stelem", System.StringComparison.Ordinal) => true,
                var code when code.ToString().StartsWith("Ldind", System.StringComparison.Ordinal) => true,
                var code when code.ToString().StartsWith("Stind", System.StringComparison.Ordinal) => true,
                var code when code.ToString().Contains("Ovf") => true,
                _ => false
            };
        }

        // True when the store has no local, when its local is in the never-written set, or when
        // the try range [low, high] mentions that local anywhere. Such a store does not count as
        // binding the exception.
        bool RangeHasEntry(CilInstruction store, HashSet<CilLocalVariable> unwritten, int low, int high)
            => LocalOf(store, body) is not { } stored || unwritten.Contains(stored) || Enumerable.Range(low, high - low + 1).Any(i => ReferenceEquals(LocalOf(body.Instructions[i], body), stored));
        var never = FindNeverWrittenLocals(body);
        var candidate = new Candidate(tryLow, tryHigh, handlerLow, handlerHigh, false, false);
        // Only the exact Stloc opcode is matched. A handler store whose local is untouched by the
        // try range is treated as the slot that receives the caught object.
        var exceptionSlot = Enumerable.Range(handlerLow, handlerHigh - handlerLow + 1).Where(i => body.Instructions[i].OpCode == CilOpCodes.Stloc).Where(i => !RangeHasEntry(body.Instructions[i]!, never, low: tryLow, high: tryHigh)).ToList();
        // If any read of those slots falls outside the candidate, no slot is trusted and all of
        // them are dropped.
        if (!AllReadsAreInside(body, candidate, exceptionSlot))
            exceptionSlot.Clear();

        // Find the handler instructions that bind the caught object themselves.
        var excluded = new HashSet<int>(exceptionSlot);
        // With bindException set, rows that pass the caught object on are also excluded from the
        // reads checked; a null result counts as none.
        if (bindException)
            foreach (var handlerIdx in FindBuilderExceptionArguments(body, handlerLow, handlerHigh, null, null) ?? [])
                excluded.Add(handlerIdx);

        // Find handler reads of locals; `ldloca; initobj` assigns the local instead.
        var handlerBindings = new List<(int Instruction, CilLocalVariable Local)>();
        // Collects every handler row that reads a local and still needs proof. Stores, excluded
        // rows and the given exceptionReads are skipped.
        for (var handlerIndex = handlerLow; handlerIndex <= handlerHigh; handlerIndex++)
        {
            var instruction = body.Instructions[handlerIndex];
            if (!excluded.Contains(handlerIndex) &&
                exceptionReads?.Contains(instruction) != true &&
                !IsStore(instruction.OpCode.Code) &&
                LocalOf(instruction, body) is { } local &&
                !(instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && handlerIndex < handlerHigh && body.Instructions[handlerIndex + 1].OpCode.Code == CilCode.Initobj))
                handlerBindings.Add((handlerIndex, local));
        }

        // No reads means nothing to prove.
        if (handlerBindings.Count == 0)
            return true;

        // Flow analysis: compute definitely-assigned locals at each handler read
        var states = new Dictionary<int, HashSet<CilLocalVariable>>();
        var pending = new Queue<int>();

        // Merges by intersection, since a local is definitely assigned only if it is assigned on
        // every incoming path. The first visit copies the set. Later visits requeue only when the
        // set shrinks, and because sets only shrink the loop ends. For example, {a,b} met with {a}
        // becomes {a} and is requeued.
        void Lub(int instruction, HashSet<CilLocalVariable> assigned)
        {
            if (states.TryGetValue(instruction, out var existing))
            {
                var before = existing.Count;
                existing.IntersectWith(assigned);
                if (existing.Count != before)
                    pending.Enqueue(instruction);
                return;
            }

            states[instruction] = new(assigned);
            pending.Enqueue(instruction);
        }

        // Method entry starts with no local counted as assigned.
        Lub(0, []);
        while (pending.Count != 0)
        {
            var instructionIndex = pending.Dequeue();
            var instruction = body.Instructions[instructionIndex];
            // Copied so that adding this row's store does not change the state stored for the row
            // itself.
            var assigned = new HashSet<CilLocalVariable>(states[instructionIndex]);
            // The handler gets the state from before this row's own store, because the throw may
            // happen before the write takes effect.
            if (instructionIndex >= tryLow && instructionIndex <= tryHigh && CanThrow(instruction))
                Lub(handlerLow, assigned);

            if (IsStore(instruction.OpCode.Code) && LocalOf(instruction, body) is { } storeLocal)
                assigned.Add(storeLocal);

            // `ldloca; initobj` assigns the whole local
            if (instruction.OpCode.Code == CilCode.Initobj && instructionIndex > 0 && body.Instructions[instructionIndex - 1].OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                if (LocalOf(body.Instructions[instructionIndex - 1], body) is { } loadedLocal)
                    assigned.Add(loadedLocal);

            // Branch and switch targets receive the state after this row.
            foreach (var target in branchTargets[instructionIndex])
                Lub(target, assigned);

            // fall through
            if (instruction.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                Lub(instructionIndex + 1, assigned);
        }

        // Verify all reads are definitely assigned
        foreach (var (instructionIndex, local) in handlerBindings)
            if (!states.TryGetValue(instructionIndex, out var assigned) || !assigned.Contains(local))
                return false;

        // A read that the pass never reaches has no state and fails the check above.
        return true;
    }

    /// <summary>
    /// Applies only to instance methods of value types. It looks at the first brtrue or brfalse
    /// form in the body, and when that branch tests ldarg.0; ldfld of an int32 field of the owner
    /// type, it places stloc/ldloc of a new local between the load and the branch.
    /// </summary>
    internal static bool RestoreDispatchSnapshot(CilMethodBody body, Dictionary<CilInstruction, ulong> address, List<(ulong Low, ulong High)> parts)
    {
        if (body.Owner is not { IsStatic: false, DeclaringType.IsValueType: true })
            return false;
        // True when some part begins exactly at the given address.
        bool RangeHasEntry(ulong at) => parts.Any(part => part.Low == at);
        // Snapshot `this.field` into a local just ahead of the branch that tests it.
        var anchor = Enumerable.First(Enumerable.DefaultIfEmpty(Enumerable.Where(Enumerable.Range(0, body.Instructions.Count), index => body.Instructions[index].OpCode.Code is CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brtrue), -1));
        // Rejects both -1 (no conditional branch) and a branch too early to have the two required
        // rows before it.
        if (anchor < 2)
            return false;
        var load = body.Instructions[anchor - 1];
        var self = body.Instructions[anchor - 2];
        var branch = body.Instructions[anchor];

        // Also requires the load to have a nonzero address that starts no part, and requires that
        // neither the load nor the branch is a branch target, so nothing can jump between them.
        if (self.OpCode.Code != CilCode.Ldarg_0 ||
            load.OpCode.Code != CilCode.Ldfld ||
            load.Operand is not IFieldDescriptor { Signature.FieldType.ElementType: ElementType.I4 } mark ||
            !SignatureComparer.Default.Equals(mark.DeclaringType, body.Owner.DeclaringType) ||
            branch.OpCode.Code is not (CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brtrue) ||
            !address.TryGetValue(load, out var clear) || clear == 0 ||
            RangeHasEntry(clear) || FindBranchTargets(body).Contains(branch) || FindBranchTargets(body).Contains(load))
            return false;

        // The local gets the field's own type, so stloc/ldloc leave the stack shape the branch
        // expects unchanged.
        var value = new CilLocalVariable(mark.Signature.FieldType);
        body.LocalVariables.Add(value);
        var store = new CilInstruction(CilOpCodes.Stloc, value);
        var get = new CilInstruction(CilOpCodes.Ldloc, value);
        // After both inserts the sequence is ldarg.0, ldfld, stloc, ldloc, branch, and the branch
        // moves to anchor + 2.
        body.Instructions.Insert(anchor, store);
        body.Instructions.Insert(anchor + 1, get);
        // The store takes the ldfld's address and the reload takes the branch's, so address ranges
        // still cover the new rows.
        address[store] = clear;
        address[get] = address[branch];
        return true;
    }

    /// <summary>
    /// Finds the instruction at or before <paramref name="low"/> where the evaluation stack is empty,
    /// walking back only over simple loads which are not branch targets.
    /// </summary>
    internal static int EmptyStackTryStart(CilMethodBody body, int low, bool requireKnown = false)
    {
        // The stack is empty at method entry.
        if (low == 0)
            return low;
        // Fallback when depths cannot be worked out: -1 when requireKnown is set, otherwise low
        // itself.
        var compatible = requireKnown ? -1 : low;
        var index = BuildIndexMap(body);

        // Walk all reachable instructions, computing stack depth at each instruction
        var depths = new Dictionary<int, int> { [0] = 0 };
        var pending = new Queue<int>();
        pending.Enqueue(0);
        var branchTargets = FindBranchTargets(body);

        while (pending.Count != 0)
        {
            var instructionIndex = pending.Dequeue();
            var instruction = body.Instructions[instructionIndex];

            int pops, pushes;
            try
            {
                // Pop counts can throw for operands the library cannot size, and that ends the
                // analysis with the fallback.
                pops = instruction.GetStackPopCount(body);
                pushes = instruction.GetStackPushCount();
            }
            catch (System.Exception)
            {
                return compatible;
            }

            // A negative count or a pop below the current depth means the depths cannot be
            // trusted.
            if (pops < 0 || pushes < 0 || depths[instructionIndex] < pops)
                return compatible;
            // leave empties the evaluation stack. For other rows, depth 2 with one pop and one
            // push gives depth 2.
            var resultDepth = instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S ? 0 : depths[instructionIndex] - pops + pushes;
            var successors = new List<int>();

            // A label must resolve to an instruction in the index map; otherwise the flow is
            // unknown.
            bool Target(ICilLabel label)
            {
                if (label is not CilInstructionLabel { Instruction: { } target } || !index.TryGetValue(target, out var successor))
                    return false;
                successors.Add(successor);
                return true;
            }

            if (instruction.Operand is ICilLabel label && !Target(label))
                return compatible;
            if (instruction.Operand is IList<ICilLabel> switchTargets)
                foreach (var switchTarget in switchTargets)
                    if (!Target(switchTarget))
                        return compatible;

            // Fall-through
            if (instruction.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw)
                && instructionIndex + 1 < body.Instructions.Count)
                successors.Add(instructionIndex + 1);

            // Every path into a row must agree on its depth. For example, arriving once at depth 1
            // and once at depth 0 ends with the fallback.
            foreach (var successor in successors)
            {
                if (depths.TryGetValue(successor, out var existing))
                {
                    if (existing != resultDepth)
                        return compatible;
                    continue;
                }

                depths[successor] = resultDepth;
                pending.Enqueue(successor);
            }
        }

        // If low is never reached from entry, its depth is unknown.
        if (!depths.TryGetValue(low, out var initialDepth))
            return compatible;
        if (initialDepth == 0)
            return low;

        var start = low;
        bool EntryOnlyValue(CilInstruction value) => value.IsLdarg() || value.IsLdloc() || value.IsLdcI4()
            || value.OpCode.Code is CilCode.Ldarga_S or CilCode.Ldloca_S or CilCode.Ldnull or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or CilCode.Ldarga or CilCode.Ldloca;

        // Walks back over simple pushes until the depth is 0. For example, low at depth 1 just
        // after ldarg.0 at depth 0 returns low - 1. An unreached row defaults to 0 here and then
        // fails the check after the loop.
        while (start > 0 && depths.GetValueOrDefault(start) != 0)
        {
            var value = body.Instructions[start - 1];
            // A branch target at start could be entered at a different depth by another path, so
            // the walk stops with -1 whatever requireKnown is.
            if (branchTargets.Contains(body.Instructions[start]) || !EntryOnlyValue(value))
                return -1;
            start--;
        }

        if (!depths.TryGetValue(start, out var entry) || entry != 0)
            return -1;

        return start;
    }

    /// <summary>
    /// True when low already starts on an empty stack with fully known depths, and at least one
    /// branch from outside [low, high] targets low.
    /// </summary>
    internal static bool CanUseTryEntryPad(CilMethodBody body, int low, int high)
    {
        if (HasUnresolvableBranch(body))
            return false;
        if (EmptyStackTryStart(body, low, true) != low)
            return false;
        var index = BuildIndexMap(body);
        return BuildBranchTargets(body, index).Any(e => e.To == low && (e.From < low || e.From > high));
    }

    /// <summary>
    /// True when the row before low can fall through into it; index 0 counts as entered.
    /// </summary>
    private static bool FallsInto(CilMethodBody body, int low)
    {
        if (low == 0)
            return true;
        var previous = body.Instructions[low - 1].OpCode.FlowControl;
        return previous is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw);
    }

    /// <summary>
    /// Bounds are inclusive. With low 5 and high 9, an edge 12→5 counts only when includeFirst is
    /// set, while 2→7 always counts.
    /// </summary>
    internal static bool BranchedIntoFromOutside(List<(int source, int target)> targets, Dictionary<CilInstruction, int> index, int low, int high, bool includeFirst)
    {
        foreach (var (source, target) in targets)
        {
            var insideTarget = includeFirst ? target >= low : target > low;
            if (insideTarget && target <= high && (source < low || source > high))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A nonzero native address overrides whatever the row held. A zero address is used only when
    /// the row has no entry yet, so a row listed under addresses 0 and 0x1040 maps to 0x1040 in
    /// either order.
    /// </summary>
    private static Dictionary<CilInstruction, ulong> BuildAddressMap(
        Dictionary<Instruction, List<CilInstruction>> instructionMap)
    {
        var result = new Dictionary<CilInstruction, ulong>(ByReference.Instance);
        foreach (var (source, rows) in instructionMap)
        {
            foreach (var row in rows)
            {
                if (source.Address != 0 || !result.ContainsKey(row))
                    result[row] = source.Address;
            }
        }
        return result;
    }

    /// <summary>
    /// Find exception-only blocks - blocks reachable ONLY via exceptional edges from the entry block.
    /// These are typically the exit points from try-catch constructs (catch handlers).
    /// Returns a mapping: exception-only entry → set of blocks reachable from it via exceptional edges.
    /// </summary>
    private static Dictionary<Block, List<Block>> FindExceptionOnlyBlocks(ISILControlFlowGraph graph)
    {
        // First, find all blocks that are exceptional targets
        var exceptionTargets = new HashSet<Block>();
        // Collects every block that some exceptional entry targets.
        foreach (var (_, target) in graph.ExceptionalEntries)
        {
            exceptionTargets.Add(target);
        }

        // Find all blocks reachable via non-exceptional edges from entry
        var nonExceptionalReachable = new HashSet<Block>();
        {
            // Depth-first walk over the normal edges only, starting from the entry block.
            var stack = new Stack<Block>();
            stack.Push(graph.EntryBlock);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (nonExceptionalReachable.Add(current))
                {
                    foreach (var successor in current.Successors)
                    {
                        if (!graph.IsExceptionalEdge(current, successor))
                        {
                            stack.Push(successor);
                        }
                    }
                }
            }
        }

        // Find exception-only entries: blocks that are exception targets but not reachable via normal edges
        var result = new Dictionary<Block, List<Block>>();
        // Each target the walk never reached starts a region of blocks found from it over normal
        // edges, stopping at blocks normally reachable from entry. The entry is listed first, and
        // a block may appear in more than one region.
        foreach (var entry in exceptionTargets)
        {
            if (!nonExceptionalReachable.Contains(entry))
            {
                // This block is only reachable via exceptional edges
                var region = new List<Block>();
                var regionVisited = new HashSet<Block>();
                var stack = new Stack<Block>();
                stack.Push(entry);
                while (stack.Count > 0)
                {
                    var current = stack.Pop();
                    if (!nonExceptionalReachable.Contains(current) && regionVisited.Add(current))
                    {
                        region.Add(current);
                        foreach (var successor in current.Successors)
                        {
                            if (!graph.IsExceptionalEdge(current, successor))
                            {
                                stack.Push(successor);
                            }
                        }
                    }
                }

                result[entry] = region;
            }
        }

        return result;
    }

    /// <summary>
    /// When several parts together give a range that RangeOver does not report as split, they form
    /// one group. Otherwise the min-to-max hull is added if it is not split, followed by each part
    /// on its own. A single part yields just that part.
    /// </summary>
    internal static List<List<(ulong low, ulong high)>> RangeGroups(CilMethodBody body, Dictionary<CilInstruction, ulong> address, List<(ulong Low, ulong High)> parts)
    {
        if (parts.Count > 1 && !RangeOver(body, address, parts).Split)
            return [parts];

        var groups = new List<List<(ulong low, ulong high)>>(parts.Count + 1);
        if (parts.Count > 1)
        {
            List<(ulong Low, ulong High)> merged = [(parts.Min(static p => p.Low), parts.Max(static p => p.High))];
            if (!RangeOver(body, address, merged).Split)
                groups.Add(merged);
        }

        foreach (var part in parts)
            groups.Add([part]);
        return groups;
    }

    /// <summary>
    /// The first predicate matches rows whose nonzero address falls in any half-open span [Low,
    /// High). The second matches any row with a nonzero address.
    /// </summary>
    private static (int Low, int High, bool Split) RangeOver(CilMethodBody body, Dictionary<CilInstruction, ulong> address, List<(ulong Low, ulong High)> spans) =>
        FindRange(body,
            index => address.GetValueOrDefault(body.Instructions[index]) is var a && a != 0 && spans.Any(p => a >= p.Low && a < p.High),
            index => address.GetValueOrDefault(body.Instructions[index]) != 0);

    /// <summary>
    /// Extends a handler over the instruction after <paramref name="high"/> when it has no address
    /// and the handler's branch can be closed onto it.
    /// </summary>
    internal static int ExtendOverSyntheticHandlerExit(CilMethodBody body, IReadOnlyDictionary<CilInstruction, ulong> address, int low, int high)
    {
        // The extension is by at most one row, and only onto a row with no entry in the address
        // map.
        var row = high + 1;
        return row < body.Instructions.Count && !address.ContainsKey(body.Instructions[row]) && CanCloseHandlerBranch(body, low, row)
            ? row
            : high;
    }
}
