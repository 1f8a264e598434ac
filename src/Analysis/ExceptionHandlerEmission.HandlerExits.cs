/*
 * Rewrites an emitted CIL method body and its exception handler table so that handler regions are
 * entered and left only by the routes CIL allows. ExtendHandlersOverStrandedCode grows a handler's
 * end over code its own jumps reach, and keeps the new end only when the grown region is closed
 * and its nesting with every other region is unchanged. CloseCleanupHandlers rewrites the exits of
 * finally handlers: returns, outward branches, synthesised throws and conditional exits.
 * CloseProtectedReturns and CloseHandlerExits turn returns and outward branches into leave. Each
 * entry point builds its own instruction-to-position map with BuildIndexMap, and the helpers rely
 * on positions from that map. Results are tallied in shared counters, which are bumped with
 * Interlocked or Tally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Tidies the exception handlers of an emitted method body.
/// </summary>
public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Matches exactly five instructions: ldloc of a reference-typed local, ldnull, beq, ldloc of
    /// the same local, and a callvirt of a parameterless void instance method. On a match it
    /// reports the local, the method and the beq target instruction.
    /// </summary>
    private static bool TryNullGuardedCall(CilInstruction[] sequence, out CilLocalVariable captured, out IMethodDescriptor called, out CilInstruction guardEnd)
    {
        // The outputs are cleared first, so a failed match always leaves all three null.
        captured = null;
        called = null;
        guardEnd = null;
        // The tests short-circuit, so holder, guard and method are bound before any later test
        // reads them; the second ldloc must refer to the very same local object.
        if (sequence.Length != 5
            || sequence[0].OpCode.Code != CilCode.Ldloc
            || sequence[0].Operand is not CilLocalVariable holder
            || !IsKnownReference(holder.VariableType)
            || sequence[1].OpCode.Code != CilCode.Ldnull
            || sequence[2].OpCode.Code is not (CilCode.Beq or CilCode.Beq_S)
            || sequence[2].Operand is not CilInstructionLabel { Instruction: { } guard }
            || sequence[3].OpCode.Code != CilCode.Ldloc
            || sequence[3].Operand != holder
            || sequence[4].OpCode.Code != CilCode.Callvirt
            || sequence[4].Operand is not IMethodDescriptor method
            || method.Signature is not { HasThis: true, ParameterTypes.Count: 0 }
            || method.Signature.ReturnType.ElementType != ElementType.Void)
        {
            return false;
        }

        captured = holder;
        called = method;
        guardEnd = guard;
        return true;
    }

    /// <summary>
    /// Handlers are processed one at a time against the same index and branch list. Only handler
    /// end labels change, never instructions, so the positions stay valid for the whole loop.
    /// </summary>
    internal static void ExtendHandlersOverStrandedCode(CilMethodBody body, List<CilExceptionHandler> handlers)
    {
        var index = BuildIndexMap(body);

        // See HasUnresolvableBranch.
        if (HasUnresolvableBranch(body))
        {
            return;
        }

        // The (Instruction, Target) position pairs are built once and shared by every handler.
        var branches = BuildBranchTargets(body, index);

        foreach (var handler in handlers)
        {
            if (!Bounds(body, index, handler, out var low, out var high))
            {
                continue;
            }

            // GrowOverStranded returns high itself when nothing grew or when growth would run past
            // the method, so the check below catches both cases.
            var grown = GrowOverStranded(body, branches, low, high);
            if (grown <= high)
            {
                continue;
            }

            // The grown range must pass both checks. Otherwise the handler keeps its old end and
            // is only counted.
            if (!RegionIsClosed(body, branches, low, grown, handler.HandlerType)
                || !KeepsItsPlace(body, index, handlers, handler, low, high, grown))
            {
                // Left as it is: the new end would strand a jump or change how the handler
                // nests with the other regions.
                Interlocked.Increment(ref HandlersLeftStranded);
                continue;
            }

            // The end label is exclusive, so it is placed on the instruction after the last
            // covered one.
            handler.HandlerEnd = Label(body, At(body, grown + 1));
            Interlocked.Increment(ref HandlersExtendedOverStrandedCode);
        }
    }

    /// <summary>
    /// Reports whether any branch label, or any entry of a switch table, does not resolve to an
    /// instruction. Without that, jump targets cannot be turned into positions, and the caller
    /// gives up on the whole body.
    /// </summary>
    private static bool HasUnresolvableBranch(CilMethodBody body)
    {
        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label when label is not CilInstructionLabel { Instruction: not null }:
                case IList<ICilLabel> cases when cases.Any(link => link is not CilInstructionLabel { Instruction: not null }):
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs at most 64 passes. Each pass moves end to the target of a non-leave jump from inside
    /// the range past end, or to a jump from after end back into the range. It then walks end
    /// forward to the next terminating instruction. Example: low 10, high 20, a br at 15 targeting
    /// 30 gives end 30. If 30 is not terminating and 33 is a ret, end becomes 33, and another pass
    /// checks the new instructions.
    /// </summary>
    private static int GrowOverStranded(CilMethodBody body, List<(int Instruction, int Target)> targets, int low, int high)
    {
        const int maximumPasses = 64;
        var end = high;

        for (var pass = 0; pass < maximumPasses; pass++)
        {
            var grew = false;

            foreach (var (instruction, target) in targets)
            {
                // A leave is left out because it may lawfully exit the handler.
                var leaves = instruction >= low
                             && instruction <= end
                             && target > end
                             && body.Instructions[instruction].OpCode.Code is not (CilCode.Leave or CilCode.Leave_S);
                if (leaves)
                {
                    end = target;
                    grew = true;
                }
                else if (instruction > end && target >= low && target <= end)
                {
                    // Jumping back in reaches code the handler was carved out of.
                    end = instruction;
                    grew = true;
                }
            }

            // This walk also sets grew. A pass that only reached a terminator therefore runs
            // again, to pick up jumps from the newly covered code.
            while (end < body.Instructions.Count && !Terminates(body.Instructions[end]))
            {
                end++;
                grew = true;
            }

            if (end >= body.Instructions.Count)
            {
                // Execution runs off the method; there is nothing to resume there.
                return high;
            }

            if (!grew)
            {
                break;
            }
        }

        return end;
    }

    // Enough of a guarantee that nothing still refers to code the handler now covers.
    private static bool RegionIsClosed(CilMethodBody body, List<(int Instruction, int Target)> targets, int low, int high, CilExceptionHandlerType type)
    {
        // The grown region must end with a terminating instruction and contain no ret. In a
        // finally or fault region, each leave must have an entry in targets that points inside the
        // region. Every other jump out must be a leave, and nothing outside may jump in, not even
        // to low.
        if (!Terminates(body.Instructions[high]))
        {
            return false;
        }

        // A finally or fault handler may only leave to a point inside its own region.
        var strict = type is CilExceptionHandlerType.Finally or CilExceptionHandlerType.Fault;
        for (var i = low; i <= high; i++)
        {
            var code = body.Instructions[i].OpCode.Code;
            if (code == CilCode.Ret)
            {
                return false;
            }

            // A leave that has no entry in targets for position i also fails here.
            if (strict && code is CilCode.Leave or CilCode.Leave_S && !targets.Any(target => target.Instruction == i && target.Target >= low && target.Target <= high))
            {
                return false;
            }
        }

        // Example with region 10..30: a br at 25 to 40 fails, a leave at 25 to 40 passes, and a br
        // at 5 to 12 fails.
        foreach (var (instruction, target) in targets)
        {
            var from = instruction >= low && instruction <= high;
            var to = target >= low && target <= high;
            if (from && !to && body.Instructions[instruction].OpCode.Code is not (CilCode.Leave or CilCode.Leave_S))
            {
                return false;
            }
            if (to && !from)
            {
                return false;
            }
        }

        return true;
    }

    // Whether growing the handler leaves its nesting with every other region unchanged.
    private static bool KeepsItsPlace(CilMethodBody body, Dictionary<CilInstruction, int> index, List<CilExceptionHandler> handlers,
        CilExceptionHandler handler, int low, int high, int grown)
    {
        // For every handler, compares how the region relates to each of its ranges before and
        // after growth. Any change, or any range that cannot be resolved (start below zero),
        // rejects the growth.
        foreach (var other in handlers)
        {
            foreach (var (start, end, isHandler) in Ranges(body, index, other, handler))
            {
                if (start < 0)
                {
                    return false;
                }

                // The handler's own try only counts where it overlaps the grown range.
                if (isHandler && (end < low || start > grown))
                {
                    continue;
                }

                if (Relation(low, high, start, end) != Relation(low, grown, start, end))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>The handler and try bounds of another handler, or only the try bounds of the
    /// handler itself; (-1, -1) where they cannot be found.</summary>
    private static IEnumerable<(int Start, int End, bool Handler)> Ranges(CilMethodBody body, Dictionary<CilInstruction, int> index,
        CilExceptionHandler other, CilExceptionHandler handler)
    {
        if (other != handler)
        {
            yield return Bounds(body, index, other, out var start, out var end)
                ? (start, end, false)
                : (-1, -1, false);
        }
        yield return TryBounds(body, index, other, out var low, out var high)
            ? (low, high, other == handler)
            : (-1, -1, false);
    }

    /// <summary>
    /// Returns 0 when the ranges are disjoint, 1 when the second lies inside the first, 2 when the
    /// first lies inside the second, and 3 for a partial overlap. Equal ranges give 1. Example:
    /// first 10..20 with second 25..40 gives 0, but 10..30 with 25..40 gives 3, so KeepsItsPlace
    /// refuses that growth.
    /// </summary>
    private static int Relation(int firstLow, int firstHigh, int secondLow, int secondHigh)
    {
        if (secondHigh < firstLow || secondLow > firstHigh)
        {
            return 0;
        }

        return firstLow <= secondLow && secondHigh <= firstHigh ? 1
            : secondLow <= firstLow && firstHigh <= secondHigh ? 2
            : 3;
    }

    /// <summary>
    /// low is the position of TryStart. high is the instruction before TryEnd, or the last
    /// instruction when TryEnd does not resolve. The result is false when the start cannot be
    /// resolved or the range is empty.
    /// </summary>
    private static bool TryBounds(CilMethodBody body, Dictionary<CilInstruction, int> index, CilExceptionHandler handler, out int low, out int high)
    {
        low = -1;
        high = -1;
        if (handler.TryStart is not CilInstructionLabel { Instruction: { } start } || !index.TryGetValue(start, out low))
        {
            return false;
        }

        high = handler.TryEnd is CilInstructionLabel { Instruction: { } end } && index.TryGetValue(end, out var endIndex)
            ? endIndex - 1
            : body.Instructions.Count - 1;

        return high >= low;
    }

    /// <summary>
    /// Instructions after which control never falls through. Conditional branches are not included
    /// because they can fall through.
    /// </summary>
    private static bool Terminates(CilInstruction instruction)
    {
        return instruction.OpCode.Code is CilCode.Ret or CilCode.Leave or CilCode.Leave_S or CilCode.Throw or CilCode.Rethrow or CilCode.Br or CilCode.Br_S or CilCode.Endfinally or CilCode.Endfilter or CilCode.Jmp;
    }

    /// <summary>
    /// Closes the returns, outward branches and synthesised throws inside each finally handler.
    /// </summary>
    internal static void CloseCleanupHandlers(MethodDefinition definition, CilMethodBody body, List<CilExceptionHandler> handlers, bool recordCounters = true)
    {
                // The map is built once for all handlers. Pops are inserted only in the final
                // loop, which finds each ret with IndexOfSame rather than through this map.
                var index = BuildIndexMap(body);
        // Forwards to Tally with recordCounters, so a caller can run this pass without recording
        // counts.
        void bump(ref int counter) => Tally(ref counter, recordCounters);
        // Only a method that returns a value leaves one on the stack at its returns.
        var returnsAValue = definition.Signature?.ReturnType.FullName != "System.Void";
        // Collects rets whose returned value cannot be erased in place; the final loop inserts a
        // pop before each of them.
        List<CilInstruction> created = null;

        // boundaries is built at most once for all handlers, while surrenders and conditionals are
        // reset after each handler.
        HashSet<CilInstruction> boundaries = null;
        HashSet<CilInstruction> surrenders = null;
        List<CilInstruction> conditionals = null;

        foreach (var handler in handlers)
        {
            if (handler.HandlerType != CilExceptionHandlerType.Finally
                || !Bounds(body, index, handler, out var low, out var high))
            {
                continue;
            }

            var mainPathResumes = false;

            for (var i = low; i <= high; i++)
            {
                var instruction = body.Instructions[i];

                if (instruction.OpCode.Code == CilCode.Ret)
                {
                    // When the instruction before the ret pushes exactly one value, that
                    // instruction is erased instead of being popped. Example: in "ldc.i4.0; ret"
                    // the ldc.i4.0 goes and the ret is closed.
                    if (returnsAValue && i > low && PushesOneValue(body.Instructions[i - 1]))
                    {
                        Erase(body.Instructions[i - 1]);
                        bump(ref CleanupValuesDropped);
                    }
                    else if (returnsAValue)
                    {
                        boundaries ??= Boundaries(handlers);
                        if (boundaries.Contains(instruction))
                        {
                            // A return that bounds a handler stays as it is.
                            bump(ref CleanupExitsLeftOpen);
                            continue;
                        }
                        (created ??= []).Add(instruction);
                        bump(ref CleanupValuesPopped);
                    }

                    Close(instruction);
                    bump(ref CleanupReturnsClosed);
                    mainPathResumes = true;
                }
                else if (instruction.OpCode.Code is CilCode.Br or CilCode.Br_S && Leaves(instruction, index, low, high))
                {
                    Close(instruction);
                    bump(ref CleanupBranchesClosed);
                    mainPathResumes = true;
                }
                else if (instruction.OpCode.Code == CilCode.Throw && i > low && IsSynthesisedException(body.Instructions[i - 1]))
                {
                    // The synthesised exception goes, with the values pushed for it.
                    var start = EraseOperands(body, low, i - 1);
                    if (start >= 0)
                    {
                        surrenders ??= new HashSet<CilInstruction>(ByReference.Instance);
                        for (var pushed = start; pushed < i; pushed++)
                        {
                            // The erased instructions and the throw are recorded, so the pass
                            // below can find conditional branches that target them.
                            surrenders.Add(body.Instructions[pushed]);
                            Erase(body.Instructions[pushed]);
                        }
                        Close(instruction);
                        surrenders.Add(instruction);
                        bump(ref CleanupRethrowsClosed);
                        mainPathResumes = true;
                    }
                }
                else if (instruction.OpCode.FlowControl == CilFlowControl.ConditionalBranch && Leaves(instruction, index, low, high))
                {
                    // Settled once the handler's last instruction is known (below).
                    (conditionals ??= []).Add(instruction);
                }
            }
            // This second scan runs only when a throw was removed in this handler. Its operand
            // search starts from the branch itself, so the branch's own operands are erased with
            // it.
            if (surrenders != null)
            {
                // A conditional branch to an erased instruction goes too, with its operands.
                for (var i = low; i <= high; i++)
                {
                    var instruction = body.Instructions[i];
                    if (instruction.OpCode.FlowControl == CilFlowControl.ConditionalBranch
                        && instruction.Operand is CilInstructionLabel { Instruction: { } destination }
                        && surrenders.Contains(destination))
                    {
                        var guardStart = EraseOperands(body, low, i);
                        if (guardStart >= 0)
                        {
                            for (var pushed = guardStart; pushed < i; pushed++)
                            {
                                Erase(body.Instructions[pushed]);
                            }
                            Erase(instruction);
                            bump(ref CleanupGuardsRemoved);
                        }
                    }
                }
                surrenders = null;
            }
            // Each deferred conditional exit is retargeted at the handler's last instruction only
            // when that instruction is endfinally; otherwise it is counted as left open.
            foreach (var instruction in conditionals ?? [])
            {
                switch (body.Instructions[high].OpCode.Code)
                {
                    case CilCode.Endfinally when instruction.OpCode.FlowControl == CilFlowControl.ConditionalBranch
                        && instruction.Operand is CilInstructionLabel
                        && Leaves(instruction, index, low, high):
                        instruction.Operand = new CilInstructionLabel(body.Instructions[high]);
                        bump(ref CleanupConditionalExitsClosed);
                        break;
                    default:
                        bump(ref CleanupExitsLeftOpen);
                        break;
                }
            }
            conditionals = null;

            // A handler counts as closed when at least one ret, br or throw in it was closed.
            if (mainPathResumes)
            {
                bump(ref CleanupHandlersClosed);
            }
            else
            {
                bump(ref CleanupHandlersStillOpen);
            }
        }

        foreach (var instruction in created ?? [])
        {
            // IndexOfSame finds the ret's current position, which earlier insertions in this loop
            // may already have shifted.
            body.Instructions.Insert(IndexOfSame(body, instruction), new CilInstruction(CilOpCodes.Pop));
        }
    }

    /// <summary>
    /// Emits <c>leave</c> in place of any <c>ret</c> inside a protected region, other than one
    /// inside a cleanup handler, and sends each to a shared epilogue that returns the saved value.
    /// </summary>
    public static void CloseProtectedReturns(MethodDefinition definition, CilMethodBody body, List<CilExceptionHandler> handlers)
    {
        var index = BuildIndexMap(body);
        var regions = Regions(body, index, handlers);

        List<int> exits = null;
        // Collects the positions of rets inside any protected region, counting but skipping those
        // inside a cleanup handler.
        for (var i = 0; i < body.Instructions.Count; i++)
        {
            if (body.Instructions[i].OpCode.Code != CilCode.Ret || !Protected(regions, i))
            {
                continue;
            }
            if (InsideCleanupHandler(regions, i))
            {
                Interlocked.Increment(ref ProtectedReturnsLeftOpen);
                continue;
            }
            (exits ??= []).Add(i);
        }
        if (exits == null)
        {
            return;
        }

        var returned = definition.Signature?.ReturnType;
        // A saved-value local is created only for a known non-void return type; with no signature,
        // nothing is saved.
        var returns = returned != null && returned.FullName != "System.Void" ? new CilLocalVariable(returned) : null;
        if (returns != null)
        {
            body.LocalVariables.Add(returns);
        }

        var leaves = new List<CilInstruction>(exits.Count);
        // Walks the exits from last to first, so inserting a stloc does not shift the positions
        // still to be handled. Example: for exits 5 and 12, the insertion at 12 leaves position 5
        // valid.
        for (var i = exits.Count - 1; i >= 0; i--)
        {
            var position = exits[i];
            var ret = body.Instructions[position];

            // A stloc is inserted only when the instruction before the ret carries a value by the
            // CarriesAValue test.
            if (returns != null && position > 0 && CarriesAValue(body.Instructions[position - 1]))
            {
                body.Instructions.Insert(position, new CilInstruction(CilOpCodes.Stloc, returns));
            }

            // The ret object is kept and only its opcode changes, so labels that already point at
            // it still reach it.
            ret.OpCode = CilOpCodes.Leave;
            leaves.Add(ret);
            Interlocked.Increment(ref ProtectedReturnsClosed);
        }

        // The epilogue is either a lone ret, or ldloc of the saved value followed by ret. Every
        // leave targets its first instruction.
        var epilogue = returns == null ? new CilInstruction(CilOpCodes.Ret) : new CilInstruction(CilOpCodes.Ldloc, returns);
        body.Instructions.Add(epilogue);
        if (returns != null)
        {
            body.Instructions.Add(new CilInstruction(CilOpCodes.Ret));
        }

        foreach (var leave in leaves)
        {
            leave.Operand = new CilInstructionLabel(epilogue);
        }

        // Any region still without an end now ends at the epilogue.
        foreach (var handler in handlers)
        {
            // Ranges that reached the end of the method had no instruction label; the epilogue,
            // appended after all other code, now serves as their end.
            if (handler.TryEnd is not CilInstructionLabel)
            {
                handler.TryEnd = new CilInstructionLabel(epilogue);
            }
            if (handler.HandlerEnd is not CilInstructionLabel)
            {
                handler.HandlerEnd = new CilInstructionLabel(epilogue);
            }
        }
    }

    /// <summary>
    /// Emits <c>leave</c> in place of any <c>br</c> that crosses out of a catch handler.
    /// </summary>
    public static void CloseHandlerExits(CilMethodBody body, List<CilExceptionHandler> handlers)
    {
                // Only opcodes change in this pass, so the index map and target set stay valid
                // throughout.
                var index = BuildIndexMap(body);
        var regions = Regions(body, index, handlers);
        var targets = FindBranchTargets(body);

        foreach (var handler in handlers)
        {
            if (handler.HandlerType != CilExceptionHandlerType.Exception
                || !Bounds(body, index, handler, out var low, out var high))
            {
                continue;
            }

            // depth is an estimate of the stack depth from the handler's start. A br is converted
            // only when the depth before it is zero, because leave empties the evaluation stack.
            var depth = 0;
            for (var i = low; i <= high; i++)
            {
                var instruction = body.Instructions[i];
                if (targets.Contains(instruction))
                {
                    depth = 0;
                }
                var mainPath = depth == 0;
                // Clamped at zero, so popping values the estimate never counted, such as the
                // caught exception, cannot drive depth negative.
                depth = Math.Max(0, depth + instruction.GetStackPushCount() - instruction.GetStackPopCount(body));
                // Nothing is left on the stack after a jump, a return or a throw.
                if (instruction.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw)
                {
                    depth = 0;
                }

                // The br must start at depth zero, target a resolved position outside the handler,
                // and not be inside, escape from or enter any cleanup or other handler region.
                if (instruction.OpCode.Code is CilCode.Br or CilCode.Br_S
                    && mainPath
                    && instruction.Operand is CilInstructionLabel { Instruction: { } targetInstruction }
                    && index.TryGetValue(targetInstruction, out var targetIndex)
                    && (targetIndex < low || targetIndex > high)
                    && !InsideCleanupHandler(regions, i)
                    && !EscapesACleanupHandler(body, handlers, index, i, targetIndex)
                    && !EntersAHandler(body, handlers, index, i, targetIndex))
                {
                    // A catch handler may only be left with leave.
                    instruction.OpCode = CilOpCodes.Leave;
                    Interlocked.Increment(ref HandlerBranchesClosed);
                }
            }
        }
    }

    /// <summary>
    /// Whether a jump from <paramref name="at"/> to <paramref name="to"/> enters a handler from
    /// outside it.
    /// </summary>
    private static bool EntersAHandler(CilMethodBody body, List<CilExceptionHandler> handlers, Dictionary<CilInstruction, int> index, int at, int to)
    {
        foreach (var handler in handlers)
        {
            if (!Bounds(body, index, handler, out var start, out var end))
            {
                continue;
            }
            // True when the target lies inside some handler's range and the jump starts before or
            // after that range.
            if (to >= start && to <= end && at < start || to >= start && to <= end && at > end)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the position lies inside any region, whether cleanup or not.
    /// </summary>
    private static bool Protected(List<(int Start, int End, bool Cleanup)> regions, int at)
    {
        foreach (var (start, end, _) in regions)
        {
            if (at >= start && at <= end)
            {
                return true;
            }
        }
        return false;
    }

    private static bool CarriesAValue(CilInstruction instruction)
    {
        // Only a call or plain instruction pushing at least one value counts, so a branch or other
        // control transfer before the ret is never taken for the returned value.
        return instruction.OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Next
            && instruction.GetStackPushCount() >= 1;
    }
}
