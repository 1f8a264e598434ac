/*
 * Rewrites a CIL method body in place so that a null test on a reference-typed local or argument,
 * whose throwing arm is only `newobj NullReferenceException::.ctor()` and `throw`, becomes an
 * unconditional branch to the other arm. The rewrite happens only when that other arm's first
 * consuming row dereferences the same slot, as an instance field access, a callvirt receiver or an
 * array operand. Run indexes non-nop rows, branch targets and region boundaries, then scans each
 * conditional branch, matches its test with Condition, checks regions and reachability, and turns
 * rows into nop or br. A second pass erases conditional branches whose two arms reach the same
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes explicit null checks that throw a NullReferenceException when the code
/// that follows dereferences the checked value anyway.
/// </summary>
internal static class NullCheckDereferenceSpelling
{
    /// <summary>
    /// Returns true once at least one null test was removed. A false return leaves the body as it
    /// was, including when a module, label or handler boundary could not be resolved.
    /// </summary>
    internal static bool Run(CilMethodBody body)
    {
        var module = body.Owner?.DeclaringModule;

        if (module is null)
            return false;

        var all = body.Instructions;

        // Without any throw row no newobj/throw pair can exist, so the indexing below is skipped.
        if (!all.Any(row => row.OpCode.Code == CilCode.Throw))
            return false;

        // Maps each row to its index in the full list by reference, so Position can turn a label
        // into a row and then skip nops from there.
        var positions = all.Select((row, at) => (row, at))
            .ToDictionary(x => x.row, x => x.at, ExceptionHandlerEmission.ByReference.Instance);

        // Later indexes point into live, the rows that were not nop on entry. Rewritten rows stay
        // in this array with only their opcode changed, so these indexes stay valid through both
        // passes.
        var live = all.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var indexes = live.Select((row, at) => (row, at))
            .ToDictionary(x => x.row, x => x.at, ExceptionHandlerEmission.ByReference.Instance);
        // incoming maps a live index to the live indexes of the rows branching to it, and anchors
        // holds exception-region boundaries. Both mark rows that can be entered other than by
        // falling through.
        var incoming = new Dictionary<int, List<int>>();
        var anchors = new HashSet<int>();

        for (int from = 0; from < live.Length; from++)
            foreach (var label in TerminalArmSpelling.Labels(live[from]))
            {
                var at = Position(label);

                // A label equal to the end label resolves to live.Length and, like any unresolved
                // label, aborts the whole method unchanged.
                if (at < 0 || at >= live.Length)
                    return false;

                if (!incoming.TryGetValue(at, out var sources))
                    incoming[at] = sources = [];

                sources.Add(from);
            }

        //Treat their entries conservatively; rows inside their regions may still be rewritten.
        foreach (var region in body.ExceptionHandlers)
            foreach (var label in new[]
                     {
                         region.TryStart,
                         region.TryEnd,
                         region.HandlerStart,
                         region.HandlerEnd,
                         region.FilterStart
                     })
                if (label is not null)
                {
                    int at = Position(label);

                    // Only an unresolvable boundary aborts; a try or handler end at the body end
                    // resolves to live.Length and is kept.
                    if (at < 0)
                        return false;

                    anchors.Add(at);
                }

        TypeReference exception = new(
            module,
            module.CorLibTypeFactory.CorLibScope,
            "System",
            "NullReferenceException"
        );
        // Together with the name check in ThrowingConditional, this matches only the parameterless
        // instance constructor.
        MethodSignature ctorSignature = MethodSignature.CreateInstance(module.CorLibTypeFactory.Void);
        bool changed = false;
        // Makes the stack check run at most once, just before the first rewrite.
        bool measured = false;

        for (int guard = 1; guard < live.Length; guard++)
        {
            var row = live[guard];

            if (row.OpCode.FlowControl != CilFlowControl.ConditionalBranch ||
                row.Operand is not ICilLabel label)
                continue;

            int raise = Position(label);
            int dereference;
            bool raiseWhenCondition;

            // In the first case the branch target is the newobj/throw pair, so raise is reset to
            // guard+1. After either case raise names the continuation row and dereference names
            // the newobj row.
            if (ThrowingConditional(raise))
            {
                dereference = raise;
                raise = guard + 1;
                // Passed to Condition as nullTaken, so the branch must be taken on null, as with
                // brfalse or beq against ldnull.
                raiseWhenCondition = true;
            }
            else if (ThrowingConditional(guard + 1))
            {
                dereference = guard + 1;
                raiseWhenCondition = false;
            }
            else
                continue;

            // NoLiveTransfer requires the newobj and throw rows to be reachable only from this
            // guard. Condition must find a null test whose branch sense matches the side that
            // throws.
            if (raise < 0 || raise >= live.Length ||
                !NoLiveTransfer(dereference, dereference + 1, guard) ||
                !Condition(body, live, guard, raiseWhenCondition, out int start, out object slot, out var reference))
                continue;

            // The range covers start+1 through guard inclusive; for example, start 5 and guard 7
            // checks 6 and 7. A branch target or boundary there would let another path enter
            // partway through the test.
            if (Enumerable.Range(start + 1, guard - start).Any(Join))
                continue;

            // A prefix before the first test row applies to that row, so nopping the row would
            // leave the prefix on whatever follows.
            if (start > 0 && live[start - 1].OpCode.OpCodeType == CilOpCodeType.Prefix)
                continue;

            // The guard and the throw pair must share exception regions. ApplicableHandler rejects
            // filters and any catch handler that does not start with pop.
            if (!ApplicableRegion(guard, dereference) ||
                !ApplicableRegion(dereference, dereference + 1) ||
                !ApplicableHandler(dereference))
                continue;

            // Simulates just enough of the continuation to reach its first consuming row. stack
            // starts empty at raise and holds the slot object each load pushed, or null for a
            // constant.
            var stack = new List<object>();
            var visited = new HashSet<int>();
            var at = raise;
            bool proven = false;

            while (at >= 0 && at < live.Length && visited.Add(at))
            {
                var row2 = live[at];

                // Leaving the throw's exception regions ends the walk unproven.
                if (!ApplicableRegion(dereference, at))
                    break;

                var code = row2.OpCode.Code;

                // Unconditional branches are followed, and visited stops the walk on a branch
                // cycle.
                if (code == CilCode.Br_S || code == CilCode.Br)
                {
                    if (row2.Operand is ICilLabel previous)
                    {
                        at = Position(previous);
                        continue;
                    }
                }

                if (Slot(body, row2, out _) is { } pushed)
                {
                    stack.Add(pushed);
                    at++;
                    continue;
                }

                if (row2.IsLdcI4() ||
                    code is CilCode.Ldnull or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8)
                {
                    stack.Add(null);
                    at++;
                    continue;
                }

                if (row2.OpCode.Code == CilCode.Dup && stack.Count > 0)
                {
                    stack.Add(stack[^1]);
                    at++;
                    continue;
                }

                // pops counts the operands above the receiver: stfld pops 1 for the stored value,
                // ldfld 0.
                int pops = -1;
                bool instanceConsumer = false;
                if (code is CilCode.Ldfld or CilCode.Stfld &&
                    row2.Operand is IFieldDescriptor field)
                {
                    pops = code == CilCode.Stfld ? 1 : 0;
                    // The field must resolve to an instance field whose declaring type's signature
                    // equals the slot's type, so a field declared on a base type does not match.
                    instanceConsumer = InstanceField(field, module) &&
                        field.DeclaringType is not null &&
                        SignatureComparer.Default.Equals(reference, Receiver(field.DeclaringType));
                }
                else if (row2.OpCode.Code == CilCode.Callvirt &&
                         row2.Operand is IMethodDescriptor method &&
                         method.Signature is { HasThis: true } methodSignature)
                {
                    // The receiver sits beneath all arguments. Vararg call sites are refused
                    // because their argument count can differ from ParameterTypes.
                    pops = methodSignature.ParameterTypes.Count;
                    instanceConsumer = !methodSignature.IncludeSentinel &&
                        !methodSignature.HasSentinelParameterTypes &&
                        method.DeclaringType is not null &&
                        SignatureComparer.Default.Equals(reference, Receiver(method.DeclaringType));
                }
                else if (reference.ElementType is ElementType.Array or ElementType.SzArray)
                {
                    // Ldelem* rows take the index above the array, and Stelem* rows take the index
                    // and the value. Ldelema also starts with "Ldelem", so it gets 1 here and is
                    // excluded below.
                    pops = row2.OpCode.Code switch
                    {
                        CilCode.Ldlen => 0,
                        { } c when c.ToString().StartsWith("Ldelem", StringComparison.Ordinal) => 1,
                        { } c when c.ToString().StartsWith("Stelem", StringComparison.Ordinal) => 2,
                        _ => -1
                    };

                    instanceConsumer = pops >= 0 &&
                        row2.OpCode.Code != CilCode.Ldelema;
                }

                // Worked case: ldloc.0, ldc.i4.5, stfld on local 0 gives stack [local0, null] with
                // pops 1, and stack[2-1-1] is local0, so the dereference is proven. The walk stops
                // at the first row that is not a load, proven or not.
                proven = instanceConsumer && pops >= 0 &&
                    stack.Count > pops && ReferenceEquals(stack[stack.Count - pops - 1], slot);
                break;
            }

            if (!proven)
                continue;

            if (!measured)
            {
                // No rewrite precedes the first measurement, so a failure here returns false with
                // the body untouched.
                try { body.ComputeMaxStack(true); } catch { return changed; }
                measured = true;
            }

            //Erase the whole condition, not only its final comparison.
            for (int i = start; i < guard; i++)
            {
                live[i].OpCode = CilOpCodes.Nop;
                live[i].Operand = null;
            }

            // With the test gone, a null slot now raises NullReferenceException at the
            // continuation's own dereference.
            row.OpCode = CilOpCodes.Br;
            row.Operand = live[raise].CreateLabel();
            live[dereference].OpCode = CilOpCodes.Nop;
            live[dereference].Operand = null;
            // The throw row is reused as a br rather than removed, so every row keeps its identity
            // and labels elsewhere still resolve.
            live[dereference + 1].OpCode = CilOpCodes.Br;
            live[dereference + 1].Operand = live[raise].CreateLabel();

            changed = true;
        }

        if (!changed)
            return false;

        //Conditional branches whose both arms reach the same row are dropped
        //together with their condition.
        var destinations = new Dictionary<int, int>();
        // Works on the rows not nopped by now. entries collects the live indexes that remaining
        // branches target, resolved past nops.
        var current = live.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var entries = new HashSet<int>(current
            .SelectMany(TerminalArmSpelling.Labels)
            .Select(label => Position(label)));

        // Scans backwards. Rows nopped in an earlier iteration are refused below, so overlapping
        // conditions are not erased twice.
        for (int at = current.Length - 1; at >= 1; at--)
        {
            var transition = current[at];
            if (transition.OpCode.FlowControl != CilFlowControl.ConditionalBranch ||
                transition.Operand is not ICilLabel label)
                continue;

            int origin = indexes[transition];
            // Chain resolves each arm through nops and unconditional brs. A fall-through past the
            // last row yields -1 and is skipped.
            int join = Chain(Position(label));

            if (join < 0 || Chain(origin + 1) != join)
                continue;

            // Either branch sense is accepted, since both arms reach the same row; start is an
            // index into current.
            if (!Condition(body, current, at, false, out int start, out _, out _) &&
                !Condition(body, current, at, true, out start, out _, out _))
                continue;

            // Refused when a condition row is already nop, is a region boundary, lies in regions
            // other than the join's, or, after the first row, is a branch target.
            if (Enumerable.Range(start, at - start + 1).Any(m => current[m].OpCode.Code == CilCode.Nop ||
                                                                 anchors.Contains(indexes[current[m]]) ||
                                                                 !ApplicableRegion(indexes[current[m]], join) ||
                                                                 (m > start && entries.Contains(indexes[current[m]]))))
                continue;

            if (start > 0 && current[start - 1].OpCode.OpCodeType == CilOpCodeType.Prefix)
                continue;

            for (int erase = start; erase <= at; erase++)
            {
                current[erase].OpCode = CilOpCodes.Nop;
                current[erase].Operand = null;
            }
        }

        return true;

        // True when row is that constructor's newobj and the next row is throw.
        bool ThrowingConditional(int row) =>
            row >= 0 && row + 1 < live.Length &&
            live[row].OpCode.Code == CilCode.Newobj &&
            live[row].Operand is IMethodDescriptor raising &&
            raising.Name?.Value == ".ctor" &&
            SignatureComparer.Default.Equals(raising.DeclaringType, exception) &&
            SignatureComparer.Default.Equals(raising.Signature, ctorSignature) &&
            live[row + 1].OpCode.Code == CilCode.Throw;

        // Checks begin through end inclusive for boundaries and for branches from rows other than
        // guard. When begin is not guard's fall-through row, the row before it must not fall
        // through.
        bool NoLiveTransfer(int begin, int end, int guard)
        {
            for (int at = begin; at <= end; at++)
            {
                if (anchors.Contains(at) ||
                    incoming.TryGetValue(at, out var sources) &&
                    sources.Any(source => source != guard))
                    return false;
            }

            return begin == guard + 1 || !FallsThrough(begin - 1);
        }

        // Null gives -1, or live.Length when optional, for an open-ended region. An instruction
        // label skips forward past nops, so a label on a rewritten row resolves to the next
        // remaining row.
        int Position(ICilLabel label, bool optional = false) => label is null ? (optional ? live.Length : -1) :
            ReferenceEquals(label, all.EndLabel) ? live.Length :
            label is CilInstructionLabel { Instruction: { } row } && positions.TryGetValue(row, out int at) ?
                Enumerate(at) : -1;

        // Returns live.Length when only nops remain to the end.
        int Enumerate(int at)
        {
            while (at < all.Count && all[at].OpCode.Code == CilCode.Nop)
                at++;

            return at == all.Count ? live.Length : indexes[all[at]];
        }

        // The range is half-open. A missing start means outside, and a missing end reaches the
        // body end.
        bool InTry(int at, ICilLabel start, ICilLabel end) =>
            start is not null && Position(start) <= at && at < Position(end, true);

        // True when a and b agree, for every handler, on membership in its try, handler and filter
        // ranges; with no handlers it holds trivially.
        bool ApplicableRegion(int a, int b) =>
            body.ExceptionHandlers.All(h => InTry(a, h.TryStart, h.TryEnd) == InTry(b, h.TryStart, h.TryEnd) &&
                                           InTry(a, h.HandlerStart, h.HandlerEnd) == InTry(b, h.HandlerStart, h.HandlerEnd) &&
                                           InTry(a, h.FilterStart, h.HandlerStart) == InTry(b, h.FilterStart, h.HandlerStart));

        // For each try region holding at, filters fail, typed catches pass only if their first row
        // is pop, and other handler kinds pass.
        bool ApplicableHandler(int at) => body.ExceptionHandlers
            .Where(h => InTry(at, h.TryStart, h.TryEnd))
            .All(h => h.HandlerType switch
            {
                CilExceptionHandlerType.Filter => false,
                CilExceptionHandlerType.Exception => Position(h.HandlerStart) is { } p && p >= 0 && p < live.Length && live[p].OpCode.Code == CilCode.Pop,
                _ => true
            });

        bool FallsThrough(int at) => at >= 0 &&
            live[at].OpCode.FlowControl is
                CilFlowControl.Call or CilFlowControl.ConditionalBranch or CilFlowControl.Next;

        // True for a region boundary or a branch target, meaning an entry other than fall-through.
        bool Join(int at) => anchors.Contains(at) || incoming.ContainsKey(at);

        // Follows nops and unconditional brs to the first other row and returns its live index, or
        // -1 on a cycle or leaving the body. Each walked row is cached in destinations.
        int Chain(int begin)
        {
            var walk = new List<int>();
            var seen = new HashSet<int>();
            int result = -1;

            for (int at = begin; at >= 0 && at < live.Length && seen.Add(at);)
            {
                // A cached -1 is final. A cached row that has since become nop or br is ignored,
                // and the walk resumes from here.
                if (destinations.TryGetValue(at, out int known) && known < 0)
                    break;

                if (destinations.TryGetValue(at, out int skips) && skips >= 0 &&
                    live[skips].OpCode.Code is not (CilCode.Nop or CilCode.Br_S or CilCode.Br))
                {
                    result = skips;
                    break;
                }

                walk.Add(at);
                var row = live[at];

                if (row.OpCode.Code == CilCode.Nop)
                {
                    at++;
                }
                else if (row.OpCode.Code is CilCode.Br or CilCode.Br_S &&
                         row.Operand is ICilLabel next)
                {
                    at = Position(next);
                }
                else
                {
                    result = at;
                    break;
                }
            }

            foreach (int f in walk)
                destinations[f] = result;

            return result;
        }
    }

    static bool InstanceField(IFieldDescriptor field, ModuleDefinition module)
    {
        // Resolves through the module's runtime context when the descriptor is not a definition.
        // Any failure or unresolved field counts as not an instance field.
        FieldDefinition definition = field as FieldDefinition;

        try
        {
            if (definition is null && module.RuntimeContext is { } runtime)
                runtime.ResolveField(field, module, out definition);
        }
        catch
        {
            return false;
        }

        return definition is { IsStatic: false };
    }

    /// <summary>
    /// Turns a declaring type into a signature comparable with the slot's type. Other descriptors
    /// are used only if they already are a signature, else null.
    /// </summary>
    static TypeSignature Receiver(ITypeDescriptor type) => type switch
    {
        TypeSpecification specification => specification.Signature,
        ITypeDefOrRef definition => definition.ToTypeSignature(false),
        _ => type as TypeSignature
    };

    /// <summary>
    /// The returned local or parameter object serves as slot identity and is compared by reference
    /// during the walk. Non-loads and unresolvable operands give null.
    /// </summary>
    static object Slot(CilMethodBody body, CilInstruction row, out TypeSignature type)
    {
        type = null;

        try
        {
            if (row.IsLdloc())
            {
                var local = row.GetLocalVariable(body.LocalVariables);
                type = local.VariableType;
                return local;
            }

            if (row.IsLdarg() && body.Owner is not null)
            {
                var parameter = row.GetParameter(body.Owner.Parameters);
                type = parameter.ParameterType;
                return parameter;
            }
        }
        catch
        {
            //Do not invent shape around an invalid row; a caller prefers no action.
        }

        return null;
    }

    /// <summary>
    /// Match a null test ending in a conditional branch and recover its checked slot.
    /// The test may be a plain brtrue/brfalse, a ceq against ldnull followed by
    /// brtrue/brfalse, or a beq/bne.un against ldnull. Only reference-typed
    /// locals and arguments are accepted.
    /// </summary>
    static bool Condition(CilMethodBody body, CilInstruction[] rows, int guard, bool nullTaken,
        out int start, out object slot, out TypeSignature reference)
    {
        // Default shape: one load at guard-1, then brtrue or brfalse.
        start = guard - 1;
        slot = null;
        reference = null;

        var code = rows[guard].OpCode.Code;
        bool conditionNullTaken;
        int author = start;

        if (code is CilCode.Brfalse or CilCode.Brfalse_S or CilCode.Brtrue or CilCode.Brtrue_S)
        {
            // brfalse branches on null. After a ceq against null the sense flips, because ceq
            // yields 1 for null.
            conditionNullTaken = code is CilCode.Brfalse or CilCode.Brfalse_S;

            if (rows[author].OpCode.Code == CilCode.Ceq && guard >= 3)
            {
                start = guard - 3;
                // author is whichever ceq operand is not ldnull; if neither is, it is -1 and the
                // match fails.
                author = rows[guard - 2].OpCode.Code == CilCode.Ldnull ? guard - 3 :
                    rows[guard - 3].OpCode.Code == CilCode.Ldnull ? guard - 2 : -1;
                conditionNullTaken = !conditionNullTaken;
            }
        }
        else if (code is CilCode.Beq or CilCode.Beq_S or CilCode.Bne_Un or CilCode.Bne_Un_S && guard >= 2)
        {
            start = guard - 2;
            author = rows[guard - 1].OpCode.Code == CilCode.Ldnull ? guard - 2 :
                rows[guard - 2].OpCode.Code == CilCode.Ldnull ? guard - 1 : -1;
            // beq against null branches on null, while bne.un branches on non-null.
            conditionNullTaken = code is CilCode.Beq or CilCode.Beq_S;
        }
        else
            return false;

        // The matched sense must equal the requested one, and the tested row must load a local or
        // argument.
        if (author < 0 || conditionNullTaken != nullTaken ||
            Slot(body, rows[author], out var type) is not { } checkedSlot || type is null)
            return false;

        // Rejects value types, including value-type generic instances, and generic parameters, so
        // the test always compares a reference.
        if (type.ElementType is not (ElementType.String or ElementType.Class or ElementType.Array or
                ElementType.GenericInst or ElementType.Object or ElementType.SzArray) ||
            type.IsValueType)
            return false;

        slot = checkedSlot;
        reference = type;
        return true;
    }
}
