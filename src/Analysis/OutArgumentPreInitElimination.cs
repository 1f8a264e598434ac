/*
 * Removes a store of a default value into a local when the local's only later uses are address
 * loads that the caller recorded as out arguments, and only when the body initializes its locals.
 * Run gathers per-local store counts, per-local definition indexes (stores and address loads) and
 * an instruction-level successor graph that includes exception-handler edges. It then scans stores
 * from the end, asking IsRedundantPreInit whether each store and its default-producing prefix can
 * go. Matches are collected by reference and deleted in a second pass, so indexes stay valid while
 * scanning.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes default-value stores to locals that are afterwards only passed by address as out arguments:
///
/// <code>
///     default value (or ldloca tmp; initobj T; ldloc tmp)
///     stloc local
///     followed only by out-argument address loads (ldloca) of that local
/// </code>
///
/// With locals initialised, the slot already holds its default value, and the callee assigns it.
/// </summary>
public static class OutArgumentPreInitElimination
{
    /// <summary>
    /// Compares by reference, so a recorded instruction matches only itself whatever equality
    /// CilInstruction defines.
    /// </summary>
    public static HashSet<CilInstruction> NewAddressLoadSet() => new(IdentityComparer.Instance);

    /// <param name="outArgumentAddressLoads">
    /// Caller-recorded <c>ldloca/ldloca.s</c> instructions whose address is
    /// passed as an out argument. Only these address loads count as out-argument uses.
    /// </param>
    public static void Run(CilMethodBody body, HashSet<CilInstruction> outArgumentAddressLoads)
    {
        // Without InitializeLocals the slot is not known to start at its default, so dropping the
        // store could change the value the callee sees; a null or empty set means there are no
        // out-argument uses to rely on.
        if (outArgumentAddressLoads == null || outArgumentAddressLoads.Count <= 0 ||
            !body.InitializeLocals)
            return;

        var instructions = body.Instructions;
        var locals = body.LocalVariables;
        var targets = EmptyDiscardElimination.CollectBranchTargets(body);
        var pinned = EmptyDiscardElimination.CollectPinnedInstructions(body);
        var definitions = CollectDefinitions(instructions, locals);
        var successors = BuildSuccessors(body);
        var remove = NewAddressLoadSet();
        var stores = new Dictionary<CilLocalVariable, int>();
        foreach (var instruction in instructions)
            if (instruction.IsStloc() && instruction.GetLocalVariable(locals) is { } local)
                stores[local] = stores.TryGetValue(local, out var count) ? count + 1 : 1;

        // Stops at 1 because a store needs at least one preceding default-producing instruction.
        // After a match, store is set to start and the loop decrement moves past the matched run,
        // e.g. a match spanning 5 to 8 resumes checking at 4.
        for (var store = instructions.Count - 1; store >= 1; store--)
        {
            if (!IsRedundantPreInit(instructions, locals, targets, pinned, stores, definitions, successors,
                    outArgumentAddressLoads, store, out var start))
                continue;
            for (var i = start; i <= store; i++) remove.Add(instructions[i]);
            store = start;
        }

        if (remove.Count == 0)
            return;
        // Removing from the end keeps earlier indexes unchanged while deleting.
        for (var i = instructions.Count - 1; i >= 0; i--)
            if (remove.Contains(instructions[i]))
                instructions.RemoveAt(i);
    }

    private static bool IsRedundantPreInit(CilInstructionCollection instructions,
        IList<CilLocalVariable> locals, HashSet<CilInstruction> targets,
        HashSet<CilInstruction> pinned, Dictionary<CilLocalVariable, int> stores,
        Dictionary<CilLocalVariable, List<int>> definitions, List<int>[] successors,
        HashSet<CilInstruction> outArgumentAddressLoads, int index, out int start)
    {
        // Default start is the single preceding instruction; TypedDefault overwrites it with index
        // - 3 for the initobj form.
        start = index - 1;
        if (!instructions[index].IsStloc())
            return false;
        if (instructions[index].GetLocalVariable(locals) is not { } slot)
            return false;
        // With several definitions (stores or address loads), give up when another definition of the slot can reach this one.
        if ((stores[slot] != 1 || definitions[slot].Count != 1) &&
            AnyOtherDefinitionReaches(definitions[slot], successors, index))
            return false;
        if (!RedundantLocalPreInitElimination.WritesDefault(instructions[index - 1], slot.VariableType) &&
            !TypedDefault(instructions, locals, slot, index, out start))
            return false;
        // A branch into the run would land on deleted code, and instructions in the pinned set
        // must stay.
        for (var i = start; i <= index; i++)
            if (targets.Contains(instructions[i]) || pinned.Contains(instructions[i]))
                return false;
        if (!OnlyEscapesToOutArguments(instructions, locals, outArgumentAddressLoads, slot, index,
                out var addressLoad))
            return false;
        // No branch target may sit between the store and the first out-argument load, so that load
        // is reached only by falling through from the store.
        for (var i = index + 1; i < addressLoad; i++)
            if (targets.Contains(instructions[i]))
                return false;
        return true;
    }

    private static bool TypedDefault(CilInstructionCollection instructions,
        IList<CilLocalVariable> locals, CilLocalVariable slot, int store, out int start)
    {
        // Matches ldloca tmp; initobj T; ldloc tmp; stloc slot, with tmp used nowhere else.
        start = store - 3;
        // Example with store = 10: 7 ldloca tmp, 8 initobj T, 9 ldloc tmp, 10 stloc slot. Both the
        // initobj type, read with the slot's value-type flag, and tmp's type must equal the slot's
        // type.
        if (start < 0 || !instructions[store - 1].IsLdloc() ||
            instructions[store - 1].GetLocalVariable(locals) is not { } temporary ||
            temporary == slot ||
            instructions[start].OpCode.Code is not (CilCode.Ldloca or CilCode.Ldloca_S) ||
            instructions[start].GetLocalVariable(locals) != temporary ||
            instructions[start + 1].OpCode.Code != CilCode.Initobj ||
            instructions[start + 1].Operand is not ITypeDefOrRef type ||
            !SignatureComparer.Default.Equals(type.ToTypeSignature(slot.VariableType.IsValueType), slot.VariableType) ||
            !SignatureComparer.Default.Equals(temporary.VariableType, slot.VariableType))
            return false;
        // Exactly the ldloca and the ldloc may touch tmp; any other use means tmp still carries
        // meaning elsewhere.
        return instructions.Count(row => Touches(row, locals, temporary)) == 2;
    }

    private static bool OnlyEscapesToOutArguments(CilInstructionCollection instructions,
        IList<CilLocalVariable> locals, HashSet<CilInstruction> outArgumentAddressLoads,
        CilLocalVariable slot, int store, out int addressLoad)
    {
        addressLoad = -1;
        // Scans the whole body: any touch before the store, including an earlier read or store,
        // fails. The first touch after the store must be a recorded address load. Later touches
        // may be plain loads or stores, but every address load must be recorded, and no touch at
        // all after the store also fails.
        for (var i = 0; i < instructions.Count; i++)
        {
            if (i == store || !Touches(instructions[i], locals, slot))
                continue;
            if (i < store)
                return false;
            var address = instructions[i].OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S;
            if (address && !outArgumentAddressLoads.Contains(instructions[i]))
                return false;
            if (addressLoad < 0)
            {
                if (!address)
                    return false;
                addressLoad = i;
            }
        }

        return addressLoad >= 0;
    }

    private static Dictionary<CilLocalVariable, List<int>> CollectDefinitions(
        CilInstructionCollection instructions, IList<CilLocalVariable> locals)
    {
        // Address loads count as definitions because the callee can write through the address.
        // Each list holds indexes in ascending order.
        var definitions = new Dictionary<CilLocalVariable, List<int>>();
        for (var i = 0; i < instructions.Count; i++)
            if (instructions[i].IsStloc() || instructions[i].OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                if (instructions[i].GetLocalVariable(locals) is { } local)
                {
                    if (!definitions.TryGetValue(local, out var list))
                        definitions[local] = list = new List<int>();
                    list.Add(i);
                }
        return definitions;
    }

    private static bool AnyOtherDefinitionReaches(List<int> definitions, List<int>[] successors, int store)
    {
        if (definitions.Count == 1)
            return false;
        // Depth-first search that starts from the successors of every definition except the store
        // itself. Reaching the store's index means another definition can flow into it. The check
        // comes before the visited test, so the store is still detected when it has already been
        // visited.
        var visited = new bool[successors.Length];
        var stack = new Stack<int>();
        foreach (var definition in definitions)
            if (definition != store)
                foreach (var next in successors[definition])
                    stack.Push(next);
        while (stack.Count > 0)
        {
            var i = stack.Pop();
            if (i == store)
                return true;
            if (visited[i])
                continue;
            visited[i] = true;
            foreach (var next in successors[i])
                stack.Push(next);
        }
        return false;
    }

    private static List<int>[] BuildSuccessors(CilMethodBody body)
    {
        var instructions = body.Instructions;
        // Maps each instruction to its position by reference so that branch labels resolve to
        // indexes.
        var indexes = new Dictionary<CilInstruction, int>(ExceptionHandlerEmission.ByReference.Instance);
        for (var i = 0; i < instructions.Count; i++) indexes[instructions[i]] = i;
        var result = new List<int>[instructions.Count];
        var finallyEnds = new List<int>();
        var finallyStarts = new List<int>();
        for (var i = 0; i < instructions.Count; i++)
        {
            var instruction = instructions[i];
            var successors = new List<int>();
            if (instruction.Operand is CilInstructionLabel { Instruction: { } target } &&
                indexes.TryGetValue(target, out var targetIndex))
            {
                successors.Add(targetIndex);
                // Leave targets are recorded as the places an endfinally may resume at.
                if (instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S)
                    finallyStarts.Add(targetIndex);
            }
            else if (instruction.Operand is IList<ICilLabel> targets)
                foreach (var label in targets)
                    if (label is CilInstructionLabel { Instruction: { } multiTarget } &&
                        indexes.TryGetValue(multiTarget, out var multiTargetIndex))
                        successors.Add(multiTargetIndex);
            // Conditional branches keep their fall-through edge; only unconditional branches,
            // returns and throws lose it.
            if (instruction.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw) &&
                i + 1 < instructions.Count)
                successors.Add(i + 1);
            if (instruction.OpCode.Code == CilCode.Endfinally)
                finallyEnds.Add(i);
            result[i] = successors;
        }

        // endfinally may resume at any leave target.
        foreach (var end in finallyEnds)
            result[end].AddRange(finallyStarts);
        foreach (var handler in body.ExceptionHandlers)
        {
            // Handlers with unresolvable try bounds add no edges. TryEnd is exclusive, so
            // instructions from tryStart to tryEnd - 1 each gain edges to the filter and handler
            // starts.
            if (handler.TryStart is not { } ts ||
                handler.TryEnd is not { } te ||
                !TryIndex(indexes, ts, out var tryStart) ||
                !TryIndex(indexes, te, out var tryEnd))
                continue;
            var targets = new List<int>();
            if (TryIndex(indexes, handler.FilterStart, out var filter))
                targets.Add(filter);
            if (TryIndex(indexes, handler.HandlerStart, out var target))
                targets.Add(target);
            for (var i = tryStart; i < tryEnd; i++)
                result[i].AddRange(targets);
            // TryIndex leaves -1 on failure, so this links each filter instruction to the handler
            // only when both starts resolved.
            if (filter >= 0 && target >= 0)
                for (var i = filter; i < target; i++) result[i].Add(target);
        }

        return result;
    }

    /// <summary>
    /// A null label or one that does not point into this body yields false with index -1.
    /// </summary>
    private static bool TryIndex(Dictionary<CilInstruction, int> indexes, ICilLabel label, out int index)
    {
        index = -1;
        if (label is not CilInstructionLabel { Instruction: { } instruction } ||
            !indexes.TryGetValue(instruction, out var found))
            return false;
        index = found;
        return true;
    }

    /// <summary>
    /// Covers loads, stores and both address-load forms of the slot.
    /// </summary>
    private static bool Touches(CilInstruction instruction, IList<CilLocalVariable> locals,
        CilLocalVariable slot) =>
        (instruction.IsLdloc() || instruction.IsStloc() ||
         instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S) &&
        instruction.GetLocalVariable(locals) == slot;

    private sealed class IdentityComparer : IEqualityComparer<CilInstruction>
    {
        public static readonly IdentityComparer Instance = new();

        public bool Equals(CilInstruction? left, CilInstruction? right) =>
            ReferenceEquals(left, right);

        /// <summary>
        /// The identity hash agrees with ReferenceEquals, which keeps the set consistent with
        /// Equals.
        /// </summary>
        public int GetHashCode(CilInstruction instruction) =>
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(instruction);
    }
}
