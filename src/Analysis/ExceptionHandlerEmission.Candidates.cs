/*
 * Supplies the shared pieces of exception-clause emission: an identity comparer for CIL
 * instructions, the Candidate record of a try and its handler as index ranges, and helpers that
 * rewrite, erase, find and label instructions in a CilMethodBody. Candidate ranges are inclusive,
 * as Emit seals them at High + 1 and LeavesRange treats High as inside. CloseExit keeps its made
 * dictionary, guarded set and trampolines list across calls, so a guard and target pair gets one
 * leave however many exits ask for it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Compares instructions by reference, so that equally shaped instructions stay distinct.
    /// </summary>
    internal sealed class ByReference : IEqualityComparer<CilInstruction>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every set and dictionary.
        /// </summary>
        public static readonly ByReference Instance = new();

        public bool Equals(CilInstruction x, CilInstruction y) => ReferenceEquals(x, y);

        /// <summary>
        /// The identity hash ignores any overridden GetHashCode, which keeps it consistent with the
        /// reference test in Equals.
        /// </summary>
        public int GetHashCode(CilInstruction obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// One protected region queued for emission, as instruction index ranges of its try and handler.
    /// </summary>
    private readonly struct Candidate
    {
        public readonly int TryLow;
        public readonly int TryHigh;
        public readonly int HandlerLow;
        public readonly int HandlerHigh;
        public readonly bool Cleanup;
        public readonly bool Fault;
        /// <summary>
        /// Null means a catch-all; Emit then catches System.Exception.
        /// </summary>
        public readonly TypeAnalysisContext? Caught;

        public Candidate(int tryLow, int tryHigh, int handlerLow, int handlerHigh, bool cleanup, bool fault = false, TypeAnalysisContext? caught = null)
        {
            Caught = caught;
            TryLow = tryLow;
            TryHigh = tryHigh;
            HandlerLow = handlerLow;
            HandlerHigh = handlerHigh;
            Cleanup = cleanup;
            Fault = fault;
        }
    }

    public static readonly ConcurrentDictionary<string, int> FabricationsInHandlers = new();

    /// <summary>
    /// Each instruction is changed in place, so labels and handler boundaries that point at it stay
    /// valid.
    /// </summary>
    private static void Redirect(CilMethodBody body, List<int> reads, CilLocalVariable local)
    {
        foreach (var read in reads)
        {
            body.Instructions[read].OpCode = CilOpCodes.Ldloc;
            body.Instructions[read].Operand = local;
        }
    }

    /// <summary>
    /// Taking a local's address counts as a write, since the local may be written through it. A
    /// body with no stores returns all its locals.
    /// </summary>
    private static HashSet<CilLocalVariable> FindNeverWrittenLocals(CilMethodBody body)
    {
        var written = new HashSet<CilLocalVariable>();
        foreach (var instruction in body.Instructions)
        {
            if (!IsStore(instruction.OpCode.Code) && instruction.OpCode.Code is not (CilCode.Ldloca_S or CilCode.Ldloca))
                continue;

            if (LocalOf(instruction, body) is { } local)
                written.Add(local);
        }

        var never = new HashSet<CilLocalVariable>();
        foreach (var local in body.LocalVariables)
            if (!written.Contains(local))
                never.Add(local);
        return never;
    }

    /// <summary>
    /// The instruction right after the read must still lie inside the handler and store into a
    /// System.Exception local; otherwise null.
    /// </summary>
    private static CilLocalVariable FindReusableStore(CilMethodBody body, Candidate candidate, int read)
    {
        if (read + 1 > candidate.HandlerHigh || !IsStore(body.Instructions[read + 1].OpCode.Code))
            return null;

        var local = LocalOf(body.Instructions[read + 1], body);
        if (local is null || local.VariableType.FullName != "System.Exception")
            return null;

        // A store to that local earlier in the handler rules it out, so the local returned is
        // first written right after the read.
        for (var i = candidate.HandlerLow; i < read; i++)
            if (IsStore(body.Instructions[i].OpCode.Code) && ReferenceEquals(LocalOf(body.Instructions[i], body), local))
                return null;

        return local;
    }

    /// <summary>
    /// The instruction becomes a nop instead of being removed, which keeps indexes and labels that
    /// target it intact.
    /// </summary>
    private static void Erase(CilInstruction instruction)
    {
        instruction.Operand = null;
        instruction.OpCode = CilOpCodes.Nop;
    }

    /// <summary>
    /// Resolves an instruction to the one recorded in its place, if any.
    /// </summary>
    private static CilInstruction Boundary(CilInstruction instruction, Dictionary<CilInstruction, CilInstruction> pops)
        => instruction is not null && pops.TryGetValue(instruction, out var edge) ? edge : instruction;

    /// <summary>
    /// Matches by reference, so an equally shaped instruction elsewhere is not found; returns -1
    /// when absent.
    /// </summary>
    private static int IndexOfSame(CilMethodBody body, CilInstruction instruction)
    {
        for (var i = 0; i < body.Instructions.Count; i++)
            if (ReferenceEquals(body.Instructions[i], instruction)) return i;
        return -1;
    }

    /// <summary>
    /// Past the end this gives null, which Label maps to the body's end label, so a range ending on
    /// the last instruction seals at the end.
    /// </summary>
    private static CilInstruction At(CilMethodBody body, int index) =>
        index >= body.Instructions.Count ? null : body.Instructions[index];

    private static ICilLabel Label(CilMethodBody body, CilInstruction instruction) =>
        instruction is null ? body.Instructions.EndLabel : new CilInstructionLabel(instruction);

    /// <summary>Records the branch from <paramref name="from"/> to the index its label targets.</summary>
    private static void RecordTarget(int from, ICilLabel label, Dictionary<CilInstruction, int> index,
        ICollection<(int From, int To)> targets)
    {
        // Labels that name no instruction, or an instruction missing from the index, record
        // nothing.
        if (label is CilInstructionLabel { Instruction: { } target } && index.TryGetValue(target, out var to))
            targets.Add((from, to));
    }

    /// <summary>Returns whether the two index ranges overlap.</summary>
    internal static bool Overlaps(int lowA, int highA, int lowB, int highB) => lowA < highB && lowB < highA;

    /// <summary>
    /// Interlocked keeps increments exact when several methods are processed at once.
    /// </summary>
    private static void Tally(ref int value, bool recordCounters)
    {
        if (recordCounters) Interlocked.Increment(ref value);
    }

    /// <summary>
    /// Creates (or reuses) the <c>leave</c> that replaces a conditional exit to <paramref name="target"/>.
    /// </summary>
    private static CilInstruction CloseExit(CilInstruction target, int to, CilMethodBody body, List<(int Start, int End, bool InHandler)> regions,
        ref Dictionary<(CilInstruction End, CilInstruction Target), CilInstruction> made,
        HashSet<CilInstruction> guarded, List<(CilInstruction, CilInstruction)> trampolines,
        CilInstruction end, int i, bool closeable, bool beside)
    {
        // The dictionary is created on first use, which is why it is passed by ref.
        made ??= new();
        // A closeable exit is keyed on the range end; otherwise it is keyed on the instruction
        // after i.
        var guard = closeable ? end : body.Instructions[i + 1];
        // Two exits from the same guard to target T share one leave, while an exit to a different
        // target U gets a second one.
        if (made.TryGetValue((guard, target), out var existing)) return existing;

        // An exit that cannot be closed is handled only when it is beside the range and does not
        // enter a region on its way to the target.
        if (!closeable && (!beside || EntersARegion(regions, i, to)))
            return null;

        // The set's Add succeeds only the first time, so the br to the guard is queued once per
        // guard, ahead of that guard's leaves.
        if (!closeable && guarded.Add(guard))
        {
            trampolines.Add((guard,
                new CilInstruction(CilOpCodes.Br, new CilInstructionLabel(guard))));
        }

        var effect = new CilInstruction(CilOpCodes.Leave, new CilInstructionLabel(target));
        made[(guard, target)] = effect;
        trampolines.Add((guard, effect));
        if (!closeable) Interlocked.Increment(ref TryConditionalExitsClosedBeside);
        return effect;
    }

    /// <summary>Returns whether the label targets an instruction outside the range from low to high.</summary>
    private static bool LeavesRange(ICilLabel label, Dictionary<CilInstruction, int> index, int low, int high)
    {
        // With low 5 and high 9, a target at 10 leaves the range and a target at 9 does not;
        // unresolved labels count as staying.
        if (label is CilInstructionLabel { Instruction: { } target } && index.TryGetValue(target, out var to))
            return to < low || to > high;
        return false;
    }
}
