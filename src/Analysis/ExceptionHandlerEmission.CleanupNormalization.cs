/*
 * Recognizes two narrow layouts in which a catch and a finally (or fault) share one try range, and
 * rewrites them in place into properly nested regions. Each normalizer first runs every check:
 * exactly two handlers, no unresolvable branch, small handlers built only from primitive locals,
 * integer constants and simple arithmetic, a balanced evaluation stack, and a catch that leaves to
 * a load-and-return block. Only after all checks pass does it move instructions and reassign the
 * handlers' labels. BuildIndexMap and BuildBranchTargets supply the positional view the checks
 * use; both are snapshots taken before any edit. CanCloseTryRange separately decides whether a try
 * may end after a given instruction.
 */
using AsmResolver;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Returns true only when it rewrote the body; every false return happens before the first
    /// edit, so the body and its handlers are then unchanged.
    /// </summary>
    internal static bool NormalizeNonReturningCleanup(CilMethodBody body)
    {
        // A catch and a finally share one try range that always ends in a throw, and the finally's
        // handler follows the catch's handler. The finally's handler is moved in front of the catch
        // so that the finally becomes nested inside the catch's try.
        if (body.ExceptionHandlers.Count != 2 || HasUnresolvableBranch(body))
            return false;

        // With two handlers in total, this admits only one finally plus one typed catch; a fault
        // or filter handler fails it.
        if (body.ExceptionHandlers.Count(h => h.HandlerType == CilExceptionHandlerType.Finally) != 1 ||
            body.ExceptionHandlers.Count(h => h.HandlerType == CilExceptionHandlerType.Exception) != 1)
            return false;

        var catchHandler = body.ExceptionHandlers.First(h => h.HandlerType == CilExceptionHandlerType.Exception);
        var cleanup = body.ExceptionHandlers.First(h => h.HandlerType == CilExceptionHandlerType.Finally);
        // Both try ranges must start and end at the same instructions, and neither handler may use
        // a filter.
        if (catchHandler == null || cleanup == null ||
            catchHandler.FilterStart != null || cleanup.FilterStart != null ||
            catchHandler.TryStart is not CilInstructionLabel { Instruction: {} catchTryStart } ||
            catchHandler.TryEnd is not CilInstructionLabel { Instruction: {} catchBranch } ||
            cleanup.TryStart is not CilInstructionLabel { Instruction: {} expectedCatchStart } ||
            cleanup.TryEnd is not CilInstructionLabel { Instruction: {} expectedCatchEnd } ||
            catchTryStart != expectedCatchStart || catchBranch != expectedCatchEnd)
            return false;

        // first..last is the shared try range, with last as its exclusive end. The catch handler
        // must start exactly at last and the cleanup right after the catch, e.g. try 10..19, catch
        // 20..24, cleanup 25..28. The size limits restrict the pattern to small bodies.
        var index = BuildIndexMap(body);
        if (!index.TryGetValue(catchTryStart, out var first) ||
            !index.TryGetValue(catchBranch, out var last) ||
            !Bounds(body, index, catchHandler, out var catchLow, out var catchHigh) ||
            !Bounds(body, index, cleanup, out var cleanupLow, out var cleanupHigh) ||
            last != catchLow || catchHigh + 1 != cleanupLow ||
            first >= last || last - first > 64 || catchHigh - catchLow > 16 || cleanupHigh - cleanupLow > 32)
            return false;

        // No branch may leave the try range, and no instruction outside the span
        // catchLow..cleanupHigh may jump into it, so only the handlers' own code reaches the
        // instructions about to move.
        var targets = BuildBranchTargets(body, index);
        if (targets.Any(e => e.From >= first && e.From < last && (e.To < first || e.To >= last)) ||
            targets.Any(e => e.To >= catchLow && e.To <= cleanupHigh && (e.From < catchLow || e.From > cleanupHigh)))
            return false;

        // The protected region must end in a throw and must neither return nor leave.
        if (body.Instructions[last - 1].OpCode.FlowControl != CilFlowControl.Throw ||
            Enumerable.Range(first, last - first).Any(i => body.Instructions[i].OpCode.FlowControl == CilFlowControl.Return || body.Instructions[i].OpCode.Code is CilCode.Leave or CilCode.Leave_S))
            return false;

        // The only local types admitted in either handler are bool, 32- and 64-bit integers, and
        // float and double.
        static bool Primitive(CilLocalVariable local) => local.VariableType.ElementType is ElementType.Boolean or ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8 or ElementType.R4 or ElementType.R8;

        var cleanupLocals = new HashSet<CilLocalVariable>();
        // depth models the evaluation stack through the cleanup, which starts empty; it may never
        // drop below zero and must be zero at each endfinally.
        var depth = 0;
        for (var i = cleanupLow; i <= cleanupHigh; i++)
        {
            var instruction = body.Instructions[i];
            if (instruction.OpCode.Code is CilCode.Ldloc or CilCode.Stloc)
            {
                // The cleanup may only load and store admitted locals and otherwise use integer
                // constants, nop, add, sub, mul and endfinally.
                if (instruction.Operand is not CilLocalVariable local || !Primitive(local))
                    return false;
                cleanupLocals.Add(local);
            }
            else if (!instruction.IsLdcI4() && instruction.OpCode.Code is not (CilCode.Nop or CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Endfinally))
            {
                return false;
            }
            if (instruction.OpCode.Code == CilCode.Endfinally)
            {
                if (depth != 0)
                    return false;
            }
            else
            {
                depth -= instruction.GetStackPopCount(body);
                if (depth < 0)
                    return false;
                depth += instruction.GetStackPushCount();
            }
        }

        // The stack must also be empty after the scan, and no instruction anywhere in the method
        // may take the address of a local the cleanup touches.
        if (depth != 0 || body.Instructions.Any(i => i.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca && i.Operand is CilLocalVariable loc && cleanupLocals.Contains(loc)))
            return false;

        // The catch pops the exception, stores primitive locals and leaves with an empty stack
        // as its last instruction.
        var fault = new HashSet<CilLocalVariable>();
        // A catch handler is entered with the exception object on the stack, hence depth 1; the
        // pop that discards it must be the handler's first instruction.
        depth = 1;
        for (var i = catchLow; i <= catchHigh; i++)
        {
            var instruction = body.Instructions[i];
            switch (instruction.OpCode.Code)
            {
                case CilCode.Pop:
                    if (i != catchLow) return false;
                    break;
                case CilCode.Stloc:
                    if (instruction.Operand is not CilLocalVariable local || !Primitive(local)) return false;
                    fault.Add(local);
                    break;
                case CilCode.Ldloc:
                    // A load is only allowed for a local this catch has already stored.
                    if (instruction.Operand is not CilLocalVariable reusedLocal || !fault.Contains(reusedLocal)) return false;
                    break;
                case CilCode.Leave:
                case CilCode.Leave_S:
                    // The leave must be the catch's last instruction and must run with an empty
                    // stack.
                    if (i != catchHigh) return false;
                    break;
                default:
                    if (!instruction.IsLdcI4() && instruction.OpCode.Code != CilCode.Nop) return false;
                    break;
            }
            if (instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S)
            {
                if (depth != 0)
                    return false;
            }
            else
            {
                depth -= instruction.GetStackPopCount(body);
                if (depth < 0)
                    return false;
                depth += instruction.GetStackPushCount();
            }
        }

        if (depth != 0)
            return false;

        // The catch leaves to a block right after the cleanup that loads one of the catch's
        // locals and returns it.
        if (body.Instructions[catchHigh].Operand is not CilInstructionLabel { Instruction: {} fault0 } ||
            !index.TryGetValue(fault0, out var faultIndex) ||
            faultIndex != cleanupHigh + 1 || faultIndex + 1 >= body.Instructions.Count ||
            fault0.OpCode.Code != CilCode.Ldloc || fault0.Operand is not CilLocalVariable temp ||
            !fault.Contains(temp) ||
            body.Instructions[faultIndex + 1].OpCode.Code != CilCode.Ret)
            return false;

        // Move the cleanup block in front of the catch handler. No instruction is removed here.
        var firstCatch = body.Instructions[catchLow];
        // catchTarget is the cleanup's first instruction; after the move it sits at catchLow and
        // marks both the end of the cleanup's try and the start of its handler.
        var catchTarget = body.Instructions[cleanupLow];
        // Instructions are removed from the back so the remaining indexes stay valid, then
        // reinserted in order from catchLow. With try 10..19, catch 20..24, cleanup 25..28 and the
        // load at 29, the result is cleanup 20..23, catch 24..28, and the load still at 29.
        var moved = body.Instructions.Skip(cleanupLow).Take(cleanupHigh - cleanupLow + 1).ToArray();
        for (var i = cleanupHigh; i >= cleanupLow; i--)
            body.Instructions.RemoveAt(i);
        for (var i = 0; i < moved.Length; i++)
            body.Instructions.Insert(catchLow + i, moved[i]);

        // Labels follow instructions rather than positions. In the example the cleanup's try stays
        // 10..19 with handler 20..23, while the catch's try grows to 10..23, enclosing the
        // cleanup, and its handler ends at the load.
        cleanup.TryEnd = catchTarget.CreateLabel();
        cleanup.HandlerEnd = firstCatch.CreateLabel();
        catchHandler.TryEnd = firstCatch.CreateLabel();
        catchHandler.HandlerEnd = fault0.CreateLabel();
        return true;
    }

    /// <summary>
    /// Like NormalizeNonReturningCleanup, this makes no edit until every check has passed, so a
    /// false result leaves the body unchanged.
    /// </summary>
    internal static bool NormalizeCoincidentPureFault(CilMethodBody body)
    {
        // A catch and a finally or fault share one try range, and the catch's handler was placed
        // after the try's close. Move the catch's handler back to the close, preceded by a new
        // leave that ends the catch's try, so that the catch is nested inside the cleanup's try.
        if (body.ExceptionHandlers.Count != 2 || HasUnresolvableBranch(body))
            return false;

        // The two handlers must be exactly one typed catch and one finally or fault.
        var catches = body.ExceptionHandlers.Where(h => h.HandlerType == CilExceptionHandlerType.Exception).ToArray();
        var cleanups = body.ExceptionHandlers.Where(h => h.HandlerType is CilExceptionHandlerType.Finally or CilExceptionHandlerType.Fault).ToArray();
        bool Primitive(CilLocalVariable local) => local.VariableType.ElementType is ElementType.Boolean or ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8 or ElementType.R4 or ElementType.R8;
        if (catches.Length != 1 || cleanups.Length != 1)
            return false;
        var catchHandler = catches[0];
        var cleanup = cleanups[0];
        if (catchHandler.FilterStart != null || cleanup.FilterStart != null ||
            catchHandler.TryStart is not CilInstructionLabel { Instruction: {} catchTryStart } ||
            catchHandler.TryEnd is not CilInstructionLabel { Instruction: {} catchBranch } ||
            cleanup.TryStart is not CilInstructionLabel { Instruction: {} expectedCatchStart } ||
            cleanup.TryEnd is not CilInstructionLabel { Instruction: {} expectedCatchEnd } ||
            catchTryStart != expectedCatchStart || catchBranch != expectedCatchEnd)
            return false;

        var index = BuildIndexMap(body);
        // leave is the index of the shared try end. The try end must come before the catch
        // handler, the catch handler must come before the cleanup's handler, and at least one
        // instruction must precede the try end.
        if (!index.TryGetValue(catchBranch, out var leave) || leave <= 0 ||
            !Bounds(body, index, catchHandler, out var catchLow, out var catchHigh) ||
            !Bounds(body, index, cleanup, out var handlerLow, out var handlerHigh) ||
            leave >= catchLow || catchHigh >= handlerLow ||
            catchHigh - catchLow > 16 || handlerHigh - handlerLow > 32 ||
            // The try must not fall through into its close.
            body.Instructions[leave - 1].OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Throw) ||
            // The catch handler must not be entered by fall-through.
            body.Instructions[catchLow - 1].OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Throw or CilFlowControl.Return))
            return false;

        // This scan follows the cleanup scan of NormalizeNonReturningCleanup, except that the only
        // constants admitted are ldc.i4.0, ldc.i4.1 and ldc.i4. The collected locals are later
        // compared with the catch's.
        var faultLocals = new HashSet<CilLocalVariable>();
        var depth = 0;
        for (var i = handlerLow; i <= handlerHigh; i++)
        {
            var instruction = body.Instructions[i];
            if (instruction.OpCode.Code is CilCode.Ldloc or CilCode.Stloc)
            {
                if (instruction.Operand is not CilLocalVariable local || !Primitive(local))
                    return false;
                faultLocals.Add(local);
            }
            else if (instruction.OpCode.Code is not (CilCode.Nop or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4 or CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Endfinally))
                return false;

            if (instruction.OpCode.Code == CilCode.Endfinally) { if (depth != 0) return false; }
            else { depth -= instruction.GetStackPopCount(body); if (depth < 0) return false; depth += instruction.GetStackPushCount(); }
        }
        if (depth != 0 || body.Instructions.Any(i => i.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca && i.Operand is CilLocalVariable loc && faultLocals.Contains(loc)))
            return false;

        var catchLocals = new HashSet<CilLocalVariable>();
        // The catch follows the same rules as before: the pop comes first, loads only of locals
        // already stored, and the leave last with an empty stack. Its constants are limited as in
        // this method's cleanup.
        depth = 1;
        for (var i = catchLow; i <= catchHigh; i++)
        {
            var instruction = body.Instructions[i];
            switch (instruction.OpCode.Code)
            {
                case CilCode.Pop:
                    if (i != catchLow) return false;
                    break;
                case CilCode.Ldloc:
                    if (instruction.Operand is not CilLocalVariable loc || !catchLocals.Contains(loc)) return false;
                    break;
                case CilCode.Stloc:
                    if (instruction.Operand is not CilLocalVariable stored || !Primitive(stored)) return false;
                    catchLocals.Add(stored);
                    break;
                case CilCode.Leave:
                case CilCode.Leave_S:
                    if (i != catchHigh) return false;
                    break;
                case CilCode.Nop:
                case CilCode.Ldc_I4_0:
                case CilCode.Ldc_I4_1:
                case CilCode.Ldc_I4:
                    break;
                default:
                    return false;
            }
            if (instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S)
            {
                if (depth != 0)
                    return false;
            }
            else
            {
                depth -= instruction.GetStackPopCount(body);
                if (depth < 0)
                    return false;
                depth += instruction.GetStackPushCount();
            }
        }
        if (depth != 0)
            return false;

        // The catch leaves to a block after the cleanup that loads one of the catch's locals and
        // returns it. A finally must not share locals with the catch, and the catch handler may
        // only be entered from within itself.
        if ((cleanup.HandlerType == CilExceptionHandlerType.Finally && catchLocals.Overlaps(faultLocals)) ||
            body.Instructions[catchHigh].Operand is not CilInstructionLabel { Instruction: {} fault0 } ||
            !index.TryGetValue(fault0, out var fault0Index) ||
            fault0Index <= handlerHigh || fault0Index + 1 >= body.Instructions.Count ||
            fault0.OpCode.Code != CilCode.Ldloc || fault0.Operand is not CilLocalVariable temp ||
            !catchLocals.Contains(temp) ||
            body.Instructions[fault0Index + 1].OpCode.Code != CilCode.Ret ||
            BuildBranchTargets(body, index).Any(e => e.To >= catchLow && e.To <= catchHigh && (e.From < catchLow || e.From > catchHigh)))
            return false;

        // The catch handler is lifted out and reinserted after a new leave at the old try end. The
        // removed range lies entirely after leave, so that index stays valid. With a try at 5..9,
        // the shared end at 10 and the catch at 15..18, the result is the leave at 10, the catch
        // at 11..14 and the old end instruction at 15.
        var removed = Enumerable.Range(catchLow, catchHigh - catchLow + 1).Select(i => body.Instructions[i]).ToArray();
        for (var i = catchHigh; i >= catchLow; i--) body.Instructions.RemoveAt(i);

        // The new leave targets the old try end. The instruction before it never falls through, so
        // the leave only closes the catch's try.
        var shell = new CilInstruction(CilOpCodes.Leave, new CilInstructionLabel(catchBranch));
        body.Instructions.Insert(leave, shell);
        for (var i = 0; i < removed.Length; i++) body.Instructions.Insert(leave + 1 + i, removed[i]);

        // The catch's try now ends at the new leave and its handler ends at the old try end. The
        // cleanup's try still ends there, so it encloses the try body, the leave and the catch
        // handler.
        catchHandler.TryEnd = shell.CreateLabel();
        catchHandler.HandlerEnd = catchBranch.CreateLabel();
        return true;
    }

    /// <summary>
    /// Maps each instruction to its current position; if one instruction object occurs twice, the
    /// later position wins. The map goes stale after any insert or remove.
    /// </summary>
    private static Dictionary<CilInstruction, int> BuildIndexMap(CilMethodBody body)
    {
        var map = new Dictionary<CilInstruction, int>(body.Instructions.Count, ByReference.Instance);
        for (var i = 0; i < body.Instructions.Count; i++)
            map[body.Instructions[i]] = i;
        return map;
    }

    /// <summary>
    /// Lists source and target positions for every label operand and for every entry of a label
    /// table such as a switch; labels whose instruction is absent from index are skipped.
    /// </summary>
    private static List<(int From, int To)> BuildBranchTargets(CilMethodBody body, Dictionary<CilInstruction, int> index)
    {
        List<(int From, int To)> targets = [];
        void Add(int source, ICilLabel label)
        {
            if (label is CilInstructionLabel { Instruction: {} instruction } && index.TryGetValue(instruction, out var target))
                targets.Add((source, target));
        }

        for (var i = 0; i < body.Instructions.Count; i++)
        {
            var operand = body.Instructions[i].Operand;
            if (operand is ICilLabel label)
                Add(i, label);
            else if (operand is IList<ICilLabel> table)
                foreach (var entry in table)
                    Add(i, entry);
        }
        return targets;
    }

    /// <summary>
    /// Determines whether a try region can be closed after the instruction at <paramref name="high"/>:
    /// either the range [<paramref name="low"/>, <paramref name="high"/>] ends with an empty
    /// evaluation stack, or it can be extended (for cleanups) or shrunk to reach one.
    /// </summary>
    internal static bool CanCloseTryRange(CilMethodBody body, Dictionary<CilInstruction, ulong> address, HashSet<CilInstruction> branchTargets, int low, int high, bool cleanup)
    {
        // A range ending in a branch, return or throw can always be closed after its last
        // instruction.
        if (body.Instructions[high].OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw)
            return true;

        // Track the stack depth, restarting at branch targets and after unconditional transfers.
        var depth = 0;
        for (var i = low; i <= high; i++)
        {
            var instruction = body.Instructions[i];
            if (branchTargets.Contains(instruction))
                depth = 0;
            // Depth is clamped at zero, so values pushed before low are never counted as popped.
            // For example, ldloc followed by ldc.i4.1 leaves depth 2, and the range cannot be
            // closed as it stands.
            depth = Math.Max(0, depth + instruction.GetStackPushCount() - instruction.GetStackPopCount(body));
            if (instruction.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw)
                depth = 0;
        }
        if (depth == 0)
            return true;

        // If values remain on the stack, a cleanup range first tries extending its end from the
        // next instruction, and any range then tries shrinking; a non-negative result from either
        // counts as success.
        if (At(body, high + 1) is { } resume && cleanup &&
            ExtendUnclosableEnd(body, address, branchTargets, [], resume, high, depth) >= 0)
            return true;
        return ShrinkToEmptyStack(body, low, high) >= 0;
    }
}
