/*
 * Removes redundant local-variable traffic from a CIL method body: stloc/ldloc pairs on a
 * single-use local, stores to locals that are never read, unused ldloca/initobj defaults of
 * generic-typed locals, and ldloca/ldfld/pop reads whose value is discarded. Run applies these
 * passes in a fixed order. Each pass scans the whole body for what it needs, such as access counts
 * or branch targets, before rewriting anything. Edits either overwrite opcodes with nop or pop, or
 * remove instructions from the end backwards so recorded indices stay valid, and offsets are then
 * recalculated. RemoveUnusedDeclarations is separate and drops locals that no instruction refers
 * to.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

public static class RedundantTemporaryElimination
{
    /// <summary>
    /// guardsExceptions also switches the later passes to their conservative forms. The dead-store
    /// pass gets no erasedCallArguments, so add/sub offsets are never admitted, and discarded field
    /// reads become nops instead of being removed.
    /// </summary>
    public static void Run(CilMethodBody body, HashSet<CilLocalVariable>? erasedCallArguments = null, bool guardsExceptions = false)
    {
        // Before the handlers are placed their boundaries are unknown: pairs are left to the run after them.
        if (!guardsExceptions || body.ExceptionHandlers.Count > 0)
            EliminateStoreLoadPairs(body);
        EliminateDeadStores(body, guardsExceptions ? null : erasedCallArguments);
        EliminateUnusedGenericDefaults(body);
        EliminateDiscardedLocalFieldReads(body, guardsExceptions);
    }

    /// <summary>
    /// An ldloca followed directly by initobj of the same generic-parameter type
    /// default-initialises a local whose address is never used again. When that ldloca is the
    /// local's only access of any kind, both instructions become nop.
    /// </summary>
    private static void EliminateUnusedGenericDefaults(CilMethodBody body)
    {
        var instructions = body.Instructions;
        // Loads, stores and address-taking all go into one count, so a count of one at the ldloca
        // means nothing else touches the local.
        var loadCounts = new Dictionary<CilLocalVariable, int>();
        foreach (var instruction in instructions)
            if (instruction.IsLdloc() || instruction.IsStloc() || instruction.OpCode is { Code: CilCode.Ldloca or CilCode.Ldloca_S })
            {
                var local = instruction.Operand as CilLocalVariable ?? instruction.GetLocalVariable(body.LocalVariables);
                if (local != null)
                    loadCounts[local] = loadCounts.GetValueOrDefault(local) + 1;
            }

        var branchTargets = EmptyDiscardElimination.CollectBranchTargets(body);
        for (var i = 0; i + 1 < instructions.Count; i++)
        {
            if (instructions[i].OpCode.Code is not (CilCode.Ldloca or CilCode.Ldloca_S) ||
                instructions[i].Operand is not CilLocalVariable address ||
                address.VariableType is not GenericParameterSignature ||
                !body.LocalVariables.Contains(address) ||
                loadCounts.GetValueOrDefault(address) != 1 ||
                instructions[i + 1].OpCode.Code != CilCode.Initobj ||
                instructions[i + 1].Operand is not ITypeDefOrRef type ||
                !SignatureComparer.Default.Equals(type.ToTypeSignature(false), address.VariableType) ||
                branchTargets.Contains(instructions[i + 1]))
                continue;

            // An instruction with Meta flow control is a prefix such as constrained. or volatile.,
            // which must stay attached to what follows, so the pair is kept.
            if (i > 0 && instructions[i - 1].OpCode.FlowControl == CilFlowControl.Meta)
                continue;

            // Turning both into nop keeps the instruction count and any instruction objects that
            // labels refer to; offsets are not recalculated in this pass.
            instructions[i].OpCode = instructions[i + 1].OpCode = CilOpCodes.Nop;
            instructions[i].Operand = instructions[i + 1].Operand = null;
        }
    }

    /// <summary>
    /// Removes ldloca; ldfld; pop on a value-type local, which reads a field only to discard it.
    /// The field must resolve to exactly one instance field of the local's own resolved type, and
    /// its type must carry no custom modifier.
    /// </summary>
    private static void EliminateDiscardedLocalFieldReads(CilMethodBody body, bool preserveInstructions)
    {
        var instructions = body.Instructions;
        var branchTargets = CollectBranchTargets(body);
        var starts = new List<int>();

        for (var i = 0; i + 2 < instructions.Count; i++)
        {
            if (instructions[i] is not { OpCode.Code: CilCode.Ldloca_S or CilCode.Ldloca, Operand: CilLocalVariable local } ||
                !body.LocalVariables.Contains(local) ||
                local.VariableType is not TypeDefOrRefSignature { IsValueType: true } ||
                instructions[i + 1] is not { OpCode.Code: CilCode.Ldfld, Operand: IFieldDescriptor field } ||
                instructions[i + 2].OpCode.Code != CilCode.Pop)
                continue;

            if (i > 0 && instructions[i - 1].OpCode.FlowControl == CilFlowControl.Meta)
                continue;

            if (field.DeclaringType is not ITypeDefOrRef declaredType)
                continue;

            var localType = AutoPropertyAccess.ResolveTypeReference(((TypeDefOrRefSignature)local.VariableType).Type);
            if (localType is not { IsValueType: true } || localType != AutoPropertyAccess.ResolveTypeReference(declaredType))
                continue;

            // Take(2) is enough to tell a unique match from an ambiguous one, and the pattern
            // below accepts only a single match.
            var fields = localType.Fields.Where(candidate => candidate.Name == field.Name && SignatureComparer.Default.Equals(candidate.Signature, field.Signature)).Take(2).ToArray();
            if (fields is not [{ IsStatic: false } fieldDefinition] || fieldDefinition.Signature is not { FieldType: not CustomModifierTypeSignature })
                continue;

            if (Enumerable.Range(i, 3).Any(index => branchTargets.Contains(instructions[index].Offset) || IsHandlerBoundary(body, instructions[index])))
                continue;

            starts.Add(i);
            // Together with the loop's i++, this resumes after the pop, so matches never overlap.
            i += 2;
        }

        // Matches are processed from last to first so removing one does not shift the start index
        // of any match still pending. Three RemoveAt calls at the same start delete the whole
        // triple.
        for (var startIndex = starts.Count - 1; startIndex >= 0; startIndex--)
        {
            for (var offset = 0; offset < 3; offset++)
            {
                // With preserveInstructions the triple becomes three nops, which keeps the
                // instruction objects that labels or handlers may refer to.
                if (preserveInstructions)
                {
                    instructions[starts[startIndex] + offset].OpCode = CilOpCodes.Nop;
                    instructions[starts[startIndex] + offset].Operand = null;
                }
                else
                    instructions.RemoveAt(starts[startIndex]);
            }
        }

        // Offsets are recomputed for the nop form too, because nop is one byte while ldloca and
        // ldfld are longer.
        if (starts.Count > 0)
            instructions.CalculateOffsets();
    }

    // A store directly followed by a load of the same local is collapsed when that pair is the local's
    // only store and only load. Only collapse the exact same local so branch joins, exception handling
    // and later uses are preserved.
    private static void EliminateStoreLoadPairs(CilMethodBody body)
    {
        var instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        // Counts are keyed by local index. Taking an address counts as two loads, so an
        // address-taken local can never reach the single load that a pair requires.
        var loadCounts = new Dictionary<int, int>();
        var storeCounts = new Dictionary<int, int>();
        foreach (var instruction in instructions)
        {
            var index = LocalIndex(instruction);
            if (index < 0)
                continue;

            if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                loadCounts[index] = loadCounts.GetValueOrDefault(index) + 2;
            else if (IsStore(instruction.OpCode.Code))
                storeCounts[index] = storeCounts.GetValueOrDefault(index) + 1;
            else
                loadCounts[index] = loadCounts.GetValueOrDefault(index) + 1;
        }

        if (loadCounts.Count == 0)
            return;

        var branchTargets = CollectBranchTargets(body);
        var firstStarts = new List<int>();
        // Example: call; stloc.1; ldloc.1; ret, where local 1 is stored and loaded once, becomes
        // call; ret, and the call's result stays on the stack for ret.
        for (var i = 0; i + 1 < instructions.Count; ++i)
        {
            var store = instructions[i];
            var load = instructions[i + 1];
            if (!IsStore(store.OpCode.Code) || IsStore(load.OpCode.Code) || load.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                continue;

            var index = LocalIndex(store);
            if (index < 0 || index != LocalIndex(load) || LocalIndex(load) < 0)
                continue;

            if (load.OpCode.Code is not CilCode.Ldloca and not CilCode.Ldloca_S
                && storeCounts.GetValueOrDefault(index) == 1
                && loadCounts.GetValueOrDefault(index) == 1
                && !branchTargets.Contains(store.Offset)
                && !branchTargets.Contains(load.Offset)
                && !IsHandlerBoundary(body, store)
                && !IsHandlerBoundary(body, load))
            {
                firstStarts.Add(i);
                // Skips the load so the next check starts after the matched pair.
                ++i;
            }
        }

        if (firstStarts.Count == 0)
            return;

        // Pairs are removed from the last one back, load before store, so each recorded index
        // still points at its store.
        for (var index = firstStarts.Count - 1; index >= 0; index--)
        {
            instructions.RemoveAt(firstStarts[index] + 1);
            instructions.RemoveAt(firstStarts[index]);
        }

        instructions.CalculateOffsets();
    }

    // A temporary which is written but never read can disappear with every instruction that exists only to
    // compute it. Where that expression cannot be proven pure, or it touches a branch target or exception
    // boundary, the store becomes a pop instead.
    private static void EliminateDeadStores(CilMethodBody body, HashSet<CilLocalVariable>? erasedCallArguments)
    {
        var instructions = body.Instructions;
        if (instructions.Count < 2)
            return;

        // Collects the indices of locals that are read or address-taken; a local missing from this
        // set is only ever stored.
        var loadedLocals = new HashSet<int>();
        foreach (var instruction in instructions)
        {
            if (!IsLocalAccess(instruction.OpCode.Code))
                continue;

            var index = LocalIndex(instruction);
            // An access whose local cannot be identified abandons the whole pass and leaves the
            // body unchanged.
            if (index < 0)
                return;

            if (!IsStore(instruction.OpCode.Code) || instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                loadedLocals.Add(index);
        }

        var branchTargets = CollectBranchTargets(body);
        var ranges = new List<(int start, int count)>();
        var oldArguments = new List<CilInstruction>();
        // Starts at 1 because a store at index 0 would have no instruction before it to produce
        // its value.
        for (var pc = 1; pc < instructions.Count; ++pc)
        {
            var store = instructions[pc];
            if (!IsStore(store.OpCode.Code) || loadedLocals.Contains(LocalIndex(store)))
                continue;

            // erasedCallArguments only widens what counts as pure for the locals it lists; every
            // other local gets the plain backward scan.
            bool admitOffsets = erasedCallArguments != null && store.Operand is CilLocalVariable local && erasedCallArguments.Contains(local);
            if (!TryFindPureExpression(instructions, pc, admitOffsets, out var start))
            {
                // When purity cannot be proven, the computation keeps its side effects and only
                // the stloc is turned into pop below.
                oldArguments.Add(store);
                continue;
            }

            // A range containing a branch target or handler boundary can be entered from
            // elsewhere, so removing it would break that path; such stores fall back to pop.
            var guardsOtherPath = false;
            for (var i = start; i <= pc; ++i)
            {
                if (branchTargets.Contains(instructions[i].Offset) || IsHandlerBoundary(body, instructions[i]))
                {
                    guardsOtherPath = true;
                    break;
                }
            }

            if (!guardsOtherPath)
                ranges.Add((start, pc - start + 1));
            else
                oldArguments.Add(store);
        }

        // pop consumes the same single value that stloc did, so the stack stays balanced.
        foreach (var invoke in oldArguments)
        {
            invoke.OpCode = CilOpCodes.Pop;
            invoke.Operand = null;
        }

        if (ranges.Count == 0)
        {
            if (oldArguments.Count > 0)
                instructions.CalculateOffsets();
            return;
        }

        // Ranges are removed from the last one backwards so earlier start indices stay valid.
        for (var rangeIndex = ranges.Count - 1; rangeIndex >= 0; rangeIndex--)
        {
            var (start, count) = ranges[rangeIndex];
            for (var removed = 0; removed < count; ++removed)
                instructions.RemoveAt(start);
        }

        instructions.CalculateOffsets();
    }

    /// <summary>
    /// Deletes local declarations that no instruction loads, stores or takes the address of. If any
    /// local access has an operand other than a CilLocalVariable, references cannot be matched and
    /// nothing is removed.
    /// </summary>
    public static void RemoveUnusedDeclarations(CilMethodBody body)
    {
        if (body.LocalVariables.Count == 0)
            return;

        var referenced = new HashSet<CilLocalVariable>();
        foreach (var instruction in body.Instructions)
        {
            if (!IsLocalAccess(instruction.OpCode.Code))
                continue;

            if (instruction.Operand is not CilLocalVariable local)
                return;

            referenced.Add(local);
        }

        // Iterates from the end so RemoveAt does not skip the entry after a removed one.
        for (var i = body.LocalVariables.Count - 1; i >= 0; --i)
            if (!referenced.Contains(body.LocalVariables[i]))
                body.LocalVariables.RemoveAt(i);
    }

    private static bool IsLocalAccess(CilCode code)
        => IsStore(code) || code is >= CilCode.Ldloc_0 and <= CilCode.Ldloc_3 or CilCode.Ldloc_S or CilCode.Ldloc or CilCode.Ldloca_S or CilCode.Ldloca;

    // Walk backwards from the store until the instructions seen produce exactly the one value it consumes.
    // When admitOffsets is true an add or sub whose preceding instruction is an integer literal is admitted as well.
    private static bool TryFindPureExpression(CilInstructionCollection instructions, int storeIndex, bool admitOffsets, out int start)
    {
        // needed is the number of stack values still owed to the store. Example: for ldarg.1;
        // conv.i4; stloc.2 with storeIndex 2, conv.i4 pops one and pushes one, leaving needed at
        // 1. Then ldarg.1 pushes one, needed reaches 0, and start is 0.
        var needed = 1;
        start = storeIndex;
        while (needed > 0)
        {
            if (start == 0)
                return false;

            start--;
            // An admitted add or sub pops two and pushes one, so one more value is owed; the
            // literal before it is met on the next step and pays that back. For ldloc.0; ldc.i4.4;
            // add; stloc.1, needed goes 1, 2, 1, 0 and start ends at 0.
            if (admitOffsets && instructions[start].OpCode.Code is CilCode.Add or CilCode.Sub && start > 0 && IsIntegerLiteral(instructions[start - 1].OpCode.Code))
            {
                ++needed;
                continue;
            }

            if (!TryGetPureStackEffect(instructions[start].OpCode.Code, out var pops, out var pushes))
                return false;

            needed = needed - pushes + pops;
            if (needed < 0)
                return false;
        }

        return true;
    }

    // Dup and unsupported forms deliberately fail the backward scan.
    private static bool TryGetPureStackEffect(CilCode code, out int pops, out int pushes)
    {
        // Every accepted opcode pushes exactly one value. Loads and constants pop nothing, and
        // conversions pop one.
        pops = 0;
        pushes = 1;
        switch (code)
        {
            case CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3 or
                 CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3 or
                 CilCode.Ldarg_S or CilCode.Ldarga_S or CilCode.Ldloc_S or CilCode.Ldloca_S or
                 CilCode.Ldarg or CilCode.Ldarga or CilCode.Ldloc or CilCode.Ldloca or
                 CilCode.Ldnull or
                 CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or CilCode.Ldc_I4_3 or
                 CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or
                 CilCode.Ldc_I4_S or CilCode.Ldc_I4 or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or
                 CilCode.Ldstr or CilCode.Ldtoken or CilCode.Sizeof:
                return true;
            case CilCode.Conv_I or CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or
                 CilCode.Conv_I8 or CilCode.Conv_R4 or CilCode.Conv_R8 or CilCode.Conv_R_Un or CilCode.Conv_U or
                 CilCode.Conv_U1 or CilCode.Conv_U2 or CilCode.Conv_U4 or CilCode.Conv_U8:
                pops = 1;
                return true;
            default:
                pushes = 0;
                return false;
        }
    }

    /// <summary>
    /// Relies on CilCode order: the range covers ldc.i4.m1 through ldc.i4.8, ldc.i4.s, ldc.i4 and
    /// ldc.i8.
    /// </summary>
    private static bool IsIntegerLiteral(CilCode code)
        => code is >= CilCode.Ldc_I4_M1 and <= CilCode.Ldc_I8;

    /// <summary>
    /// Holds the offsets of every label operand, including each label of a switch, plus all
    /// exception handler boundaries; the passes leave alone instructions that control can reach
    /// from these.
    /// </summary>
    private static HashSet<int> CollectBranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<int>();
        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    targets.Add(label.Offset);
                    break;
                case IEnumerable<ICilLabel> labels:
                    foreach (var label in labels)
                        targets.Add(label.Offset);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Add(handler.TryStart);
            Add(handler.TryEnd);
            Add(handler.HandlerStart);
            Add(handler.HandlerEnd);
            Add(handler.FilterStart);
        }

        return targets;

        void Add(ICilLabel? label)
        {
            if (label != null)
                targets.Add(label.Offset);
        }
    }

    /// <summary>
    /// Compares by offset, so the result is correct only while instruction offsets are current.
    /// </summary>
    private static bool IsHandlerBoundary(CilMethodBody body, CilInstruction instruction)
    {
        foreach (var handler in body.ExceptionHandlers)
        {
            if (handler.TryStart?.Offset == instruction.Offset ||
                handler.TryEnd?.Offset == instruction.Offset ||
                handler.HandlerStart?.Offset == instruction.Offset ||
                handler.HandlerEnd?.Offset == instruction.Offset ||
                handler.FilterStart?.Offset == instruction.Offset)
                return true;
        }

        return false;
    }

    private static bool IsStore(CilCode code)
        => code is >= CilCode.Stloc_0 and <= CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc;

    /// <summary>
    /// Returns -1 for anything that is not a local access, or whose operand is not a
    /// CilLocalVariable, and callers treat -1 as no local. Ldloca forms map to their index but are
    /// not stores, so they count as reads.
    /// </summary>
    private static int LocalIndex(CilInstruction instruction)
        => instruction.OpCode.Code switch
        {
            CilCode.Ldloc_0 or CilCode.Stloc_0 => 0,
            CilCode.Ldloc_1 or CilCode.Stloc_1 => 1,
            CilCode.Ldloc_2 or CilCode.Stloc_2 => 2,
            CilCode.Ldloc_3 or CilCode.Stloc_3 => 3,
            CilCode.Ldloc or CilCode.Stloc or CilCode.Ldloc_S or CilCode.Stloc_S or CilCode.Ldloca or CilCode.Ldloca_S => (instruction.Operand as CilLocalVariable)?.Index ?? -1,
            _ => -1,
        };
}
