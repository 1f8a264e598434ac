using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Turns recovered exception boundaries into CIL exception clauses.
/// </summary>
public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Whether the range `low`..`high` can be closed by its final unconditional branch.
    /// That branch must jump out of the range. No earlier instruction in the range may
    /// branch, return or throw. The evaluation stack must never underflow inside the
    /// range and must be empty at its end.
    /// </summary>
    internal static bool CanCloseHandlerBranch(CilMethodBody body, int low, int high)
    {
        if (low < 0 || high < low || high >= body.Instructions.Count)
            return false;

        var code = body.Instructions[high].OpCode.Code;
        if (code != CilCode.Br && code != CilCode.Br_S)
            return false;

        // The closing branch must name a concrete instruction.
        CilInstruction? branchTarget = body.Instructions[high].Operand as CilInstructionLabel is { Instruction: { } t }
            ? t
            : null;
        if (branchTarget == null)
            return false;

        // A branch that lands inside the range itself does not close it.
        int branchTargetIndex = IndexOfSame(body, branchTarget);
        if (branchTargetIndex < 0 || branchTargetIndex >= low && branchTargetIndex <= high)
            return false;

        int net = 0;
        for (int i = low; i <= high; i++)
        {
            var ins = body.Instructions[i];
            net -= ins.GetStackPopCount(body);
            if (net < 0)
                return false;

            net += ins.GetStackPushCount();

            if (i >= high)
                continue;

            // Only the closing branch may transfer control out of the range.
            var flow = ins.OpCode.FlowControl;
            if (flow is CilFlowControl.Branch
                or CilFlowControl.ConditionalBranch
                or CilFlowControl.Return
                or CilFlowControl.Throw)
                return false;
        }

        // The range must leave the evaluation stack empty.
        return net == 0;
    }

    /// <summary>
    /// Finds the first and last instruction index that belong to a range. The flag is
    /// set when an index between them is not a member but has already been placed.
    /// </summary>
    private static (int Low, int High, bool Split) FindRange(CilMethodBody body, Func<int, bool> member, Func<int, bool> placed)
    {
        int low = -1;
        int high = -1;
        for (int i = 0; i < body.Instructions.Count; i++)
        {
            if (!member(i))
                continue;

            if (low < 0)
                low = i;
            high = i;
        }

        if (low < 0)
            return (-1, -1, false);

        for (int i = low; i <= high; i++)
        {
            if (!member(i) && placed(i))
                return (low, high, true);
        }

        return (low, high, false);
    }

    /// <summary>
    /// Returns the last index before `high` at which the evaluation stack is empty,
    /// counting from `low`, or -1 if there is none.
    /// </summary>
    internal static int ShrinkToEmptyStack(CilMethodBody body, int low, int high)
    {
        int depth = 0;
        int balanced = -1;
        for (int i = low; i <= high; i++)
        {
            var ins = body.Instructions[i];
            depth = Math.Max(0, depth + ins.GetStackPushCount() - ins.GetStackPopCount(body));

            // An unconditional branch, return or throw leaves nothing on the stack
            // for the next instruction.
            var flow = ins.OpCode.FlowControl;
            if (flow is CilFlowControl.Branch or CilFlowControl.Return
                or CilFlowControl.Throw)
                depth = 0;
            if (depth == 0 && i < high)
                balanced = i;
        }

        return balanced;
    }

    /// <summary>
    /// Extends a range whose stack is not yet empty over the following fall-through
    /// instructions. It stops at an instruction that has a native address, is a branch
    /// target or is reserved by another range. Returns -1 if the stack never empties.
    /// </summary>
    private static int ExtendUnclosableEnd(
        CilMethodBody body,
        Dictionary<CilInstruction, ulong> address,
        HashSet<CilInstruction> branchTargets,
        HashSet<CilInstruction> reserved,
        CilInstruction own,
        int high,
        int depth)
    {
        while (depth != 0 && high + 2 < body.Instructions.Count)
        {
            var protectedCode = body.Instructions[high + 1];
            if (address.GetValueOrDefault(protectedCode) != 0)
                break;

            if (protectedCode.OpCode.FlowControl != CilFlowControl.Next
                || branchTargets.Contains(protectedCode)
                || (!ReferenceEquals(protectedCode, own) && reserved.Contains(protectedCode)))
                break;

            high++;
            depth = Math.Max(0, depth + protectedCode.GetStackPushCount() - protectedCode.GetStackPopCount(body));
        }

        return depth == 0 ? high : -1;
    }

    /// <summary>
    /// A branch target can be referenced by the ordinary label operand or by a
    /// `CilSwitchInstruction.Labels` table. Including the table entries makes a
    /// recovered switch edge enter the range by its real CIL label instead of falling
    /// through into it.
    /// </summary>
    private static HashSet<CilInstruction> FindBranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<CilInstruction>(ByReference.Instance);
        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case CilInstructionLabel { Instruction: { } target }:
                    targets.Add(target);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var label in labels)
                        if (label is CilInstructionLabel { Instruction: { } entry })
                            targets.Add(entry);
                    break;
            }
        }

        return targets;
    }

    private static List<Candidate> SelectCompatible(List<Candidate> candidates)
    {
        var orderedCandidates = candidates.OrderByDescending(candidate => candidate.TryHigh - candidate.TryLow).ToList();
        var accepted = new List<Candidate>();
        foreach (var candidate in orderedCandidates)
        {
            if (accepted.All(existing => Compatible(existing, candidate)))
                accepted.Add(candidate);
            else
                Interlocked.Increment(ref RangesRejectedOverlap);
        }
        return accepted;
    }

    private static bool Compatible(Candidate a, Candidate b)
    {
        if (a.HandlerLow <= b.HandlerHigh && b.HandlerLow <= a.HandlerHigh) return false;
        return Nested(a.TryLow, a.TryHigh, b.TryLow, b.TryHigh)
            && Nested(a.TryLow, a.TryHigh, b.HandlerLow, b.HandlerHigh)
            && Nested(a.HandlerLow, a.HandlerHigh, b.TryLow, b.TryHigh);
    }

    private static bool Nested(int aLow, int aHigh, int bLow, int bHigh)
    {
        if (aHigh < bLow || bHigh < aLow) return true;
        return (aLow <= bLow && bHigh <= aHigh) || (bLow <= aLow && aHigh <= bHigh);
    }

    private static void Emit(MethodDefinition definition, CilMethodBody body, List<Candidate> accepted,
        List<(CilInstruction Ldloca, TypeAnalysisContext Declared)> fabricatedSlotReads,
        Dictionary<CilInstruction, ulong> address)
    {
        var module = definition.DeclaringModule!;
        var importer = module.GetImporter();
        var exceptionType = module.CorLibTypeFactory.CorLibScope
            .CreateTypeReference("System", "Exception")
            .ImportWith(importer);
        // A typed catch catches the class its funclet tests; any other exception passes on.
        var caughtTypes = accepted.Select(candidate => candidate.Caught?.ToTypeSignature(module).ToTypeDefOrRef().ImportWith(importer) ?? exceptionType).ToList();

        // Read the protected and handler positions before the insertions below.
        var tryStarts = new CilInstruction[accepted.Count];
        var protectedSealPositions = new CilInstruction[accepted.Count];
        var handlerStarts = new CilInstruction[accepted.Count];
        var handlerSealPositions = new CilInstruction[accepted.Count];
        for (int i = 0; i < accepted.Count; i++)
        {
            tryStarts[i] = body.Instructions[accepted[i].TryLow];
            protectedSealPositions[i] = At(body, accepted[i].TryHigh + 1);
            handlerStarts[i] = body.Instructions[accepted[i].HandlerLow];
            handlerSealPositions[i] = At(body, accepted[i].HandlerHigh + 1);
        }

        var exceptionReads = FindExceptionReads(fabricatedSlotReads);
        var neverWrittenLocals = FindNeverWrittenLocals(body);
        CensusFabricationsInHandlers(body, accepted, fabricatedSlotReads);
        
        var entries = new Dictionary<CilInstruction, CilInstruction>(ByReference.Instance);
        for (int i = 0; i < accepted.Count; i++)
        {
            if (accepted[i].Cleanup || entries.ContainsKey(handlerStarts[i]))
                continue;

            var catchEntry = NameCaughtException(body, accepted[i], exceptionReads, neverWrittenLocals, exceptionType)
                             ?? new CilInstruction(CilOpCodes.Pop);
            var handlerIndex = IndexOfSame(body, handlerStarts[i]);
            body.Instructions.Insert(handlerIndex, catchEntry);
            entries[handlerStarts[i]] = catchEntry;
        }

        var handlers = new List<CilExceptionHandler>(accepted.Count);
        for (int i = 0; i < accepted.Count; i++)
        {
            var cleanup = accepted[i].Cleanup;
            handlers.Add(new CilExceptionHandler
            {
                HandlerType = cleanup ? CilExceptionHandlerType.Finally : CilExceptionHandlerType.Exception,
                ExceptionType = cleanup ? null : caughtTypes[i],
                TryStart = Label(body, tryStarts[i]),
                TryEnd = Label(body,
                    Boundary(protectedSealPositions[i], entries)),
                HandlerStart = new CilInstructionLabel(cleanup
                    ? handlerStarts[i] : entries[handlerStarts[i]]),
                HandlerEnd = Label(body,
                    Boundary(handlerSealPositions[i], entries))
            });
            if (cleanup)
                Interlocked.Increment(ref CleanupClausesEmitted);
        }

        foreach (var handler in handlers)
            body.ExceptionHandlers.Add(handler);

        CloseCleanupHandlers(definition, body, handlers, true);
        CloseProtectedReturns(definition, body, handlers);
        CloseHandlerExits(body, handlers);
        
        CloseTryRegions(body, handlers, address);
        ExtendHandlersOverStrandedCode(body, handlers);
            SkipDuplicatedNormalCleanup(body, handlers, address, definition,
            LayoutProbe.Enabled
                ? detail => LayoutProbe.RecordNote("normal-cleanup-proof", definition.FullName, detail)
                : null);
            Interlocked.Add(ref ClausesEmitted, handlers.Count);
        Interlocked.Increment(ref MethodsWithClauses);
    }
}
