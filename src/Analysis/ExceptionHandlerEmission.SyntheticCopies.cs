/*
 * Widens an instruction index range [low, high] so that it also takes in short runs of
 * compiler-style copy code (local-to-local moves, initobj of temporaries, constant stores) that
 * have no native address and end in a branch back into the range. SyntheticCopyBranchEnd
 * recognises one such run directly after a range. ExtendOverBranchesBackIn applies it repeatedly.
 * RelocateSyntheticCopyReentries moves matching runs found later in the body to sit right after
 * the range, rebuilding its index and branch tables after every move. CoversNativeGroup and
 * IsBuilderAwaitOnlyRange are separate range tests: one checks native-address coverage, the other
 * checks for a bare await call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// Returns the new inclusive end index; it is never smaller than the high passed in.
    /// </summary>
    private static int ExtendOverBranchesBackIn(CilMethodBody body, List<(int From, int To)> targets,
        Dictionary<CilInstruction, int> index, Dictionary<CilInstruction, ulong> address,
        int low, int high, int handlerLow, int handlerHigh, bool constantCopies = false)
    {
        // The targets table is not rebuilt here, so this only works while the instruction list is
        // not changed.
        while (BranchedIntoFromOutside(targets, index, low, high, false))
        {
            var grown = SyntheticCopyBranchEnd(body, address, targets, low, high, handlerLow, handlerHigh,
                constantCopies);
            // No run could be absorbed, so stop instead of looping forever on the same outside
            // branch.
            if (grown == high)
                break;

            high = grown;
        }

        return high;
    }

    /// <summary>
    /// Scans two-instruction copy patterns starting at high + 1 and returns the index of the
    /// closing br/br.s, or high if the run does not qualify. For example, with low = 3 and high =
    /// 10, a body of 11 ldloc a, 12 stloc b, 13 br to index 5 returns 13.
    /// </summary>
    internal static int SyntheticCopyBranchEnd(CilMethodBody body,
        IReadOnlyDictionary<CilInstruction, ulong> address,
        IReadOnlyList<(int From, int To)> targets, int low, int high, int handlerLow, int handlerHigh,
        bool constantCopies = true)
    {
        var end = high + 1;
        var consumed = false;
        // Requiring end + 1 < Count keeps the pair lookup at end + 1 in bounds.
        while (end + 1 < body.Instructions.Count)
        {
            if (body.Instructions[end] is { OpCode.Code: CilCode.Ldloc } &&
                body.Instructions[end].Operand is CilLocalVariable from &&
                body.Instructions[end + 1] is { OpCode.Code: CilCode.Stloc } &&
                body.Instructions[end + 1].Operand is CilLocalVariable to)
            {
                // A missing address counts as 0 here, so instructions that are not mapped are
                // accepted as synthetic, and a type mismatch rejects the whole run instead of just
                // ending it.
                if (address.GetValueOrDefault(body.Instructions[end]) != 0 ||
                    address.GetValueOrDefault(body.Instructions[end + 1]) != 0 ||
                    !body.LocalVariables.Any(local => ReferenceEquals(local, from)) ||
                    !body.LocalVariables.Any(local => ReferenceEquals(local, to)) ||
                    !SignatureComparer.Default.Equals(from.VariableType, to.VariableType))
                    return high;

                end += 2;
            }
            else if (body.Instructions[end] is { OpCode.Code: CilCode.Ldloca } &&
                     body.Instructions[end].Operand is CilLocalVariable temporary &&
                     body.Instructions[end + 1] is { OpCode.Code: CilCode.Initobj } &&
                     body.Instructions[end + 1].Operand is ITypeDefOrRef valueType)
            {
                if (!body.LocalVariables.Any(local => ReferenceEquals(local, temporary)) ||
                    !SignatureComparer.Default.Equals(temporary.VariableType,
                        valueType.ToTypeSignature(temporary.VariableType.IsValueType)))
                    return high;

                // Unlike the other patterns, this one needs both instructions to be present in the
                // address map with the value 0.
                for (var copyIndex = end; copyIndex < end + 2; copyIndex++)
                {
                    if (!address.TryGetValue(body.Instructions[copyIndex], out var nativeAddress) ||
                        nativeAddress != 0)
                        return high;
                }

                end += 2;
            }
            else
            {
                // Any unrecognised pair simply ends the run, and the branch check below still
                // decides the result.
                if (!constantCopies)
                    break;

                if (body.Instructions[end + 1] is not { OpCode.Code: CilCode.Stloc } ||
                    body.Instructions[end + 1].Operand is not CilLocalVariable constantSlot ||
                    !body.LocalVariables.Any(local => ReferenceEquals(local, constantSlot)) ||
                    !ConstantMatches(body.Instructions[end], constantSlot.VariableType.ElementType) ||
                    address.GetValueOrDefault(body.Instructions[end]) != 0 ||
                    address.GetValueOrDefault(body.Instructions[end + 1]) != 0)
                    break;

                end += 2;
            }

            consumed = true;
        }

        // The run must end at a branch that targets (low, high] and must not overlap the handler
        // range. If any pairs were consumed, that branch also needs address 0, so a real native
        // jump after synthetic copies is refused.
        return end >= body.Instructions.Count ||
               body.Instructions[end].OpCode.Code is not (CilCode.Br_S or CilCode.Br) ||
               (consumed && address.GetValueOrDefault(body.Instructions[end]) != 0) ||
               (end >= handlerLow && high + 1 <= handlerHigh) ||
               !targets.Any(edge => edge.From == end && edge.To > low && !(edge.To > high))
            ? high
            : end;
    }

    /// <summary>
    /// Decides whether a constant load fits the element type of the local it is stored into.
    /// </summary>
    private static bool ConstantMatches(CilInstruction row, ElementType type)
    {
        // The I1..U4 range covers I1, U1, I2, U2, I4 and U4, and Char falls outside it.
        if (row.IsLdcI4() && type is ElementType.Boolean or (>= ElementType.I1 and <= ElementType.U4))
            return true;
        if (row.OpCode.Code is CilCode.Ldc_I8 && type is ElementType.I8 or ElementType.U8)
            return true;
        if (row.OpCode.Code is CilCode.Ldc_R4 && type == ElementType.R4)
            return true;
        if (row.OpCode.Code is CilCode.Ldc_R8 && type == ElementType.R8)
            return true;
        return row.OpCode.Code is CilCode.Ldnull && type is ElementType.String or ElementType.Class or
            ElementType.Array or ElementType.Object or ElementType.SzArray;
    }

    /// <summary>
    /// Returns true if at least one block was moved. Bodies that already have exception handlers
    /// are left alone.
    /// </summary>
    internal static bool RelocateSyntheticCopyReentries(CilMethodBody body,
        IReadOnlyDictionary<CilInstruction, ulong> address, int low, int high, int handlerLow, int handlerHigh)
    {
        if (body.ExceptionHandlers.Count != 0)
            return false;

        var changedAny = false;
        bool changed;
        do
        {
            var index = BuildIndexMap(body);
            var targets = BuildBranchTargets(body, index);
            // The address map is copied with a reference comparer, so lookups use instruction
            // identity.
            high = ExtendOverBranchesBackIn(body, targets, index,
                address.ToDictionary(p => p.Key, p => p.Value, ByReference.Instance),
                low, high, handlerLow, handlerHigh, true);
            // If the range's last instruction could fall through, a block placed right after it
            // would start running by accident, so nothing is moved.
            if (body.Instructions[high].OpCode.FlowControl is not
                (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                break;

            changed = false;
            foreach (var edge in targets.Where(e => e.From > high && e.To > low && !(e.To > high)))
            {
                var start = edge.From;
                // Walks back from the branch over at most 64 fall-through instructions to find
                // where its block starts.
                while (start > high + 1 && edge.From - start < 64 &&
                       body.Instructions[start - 1].OpCode.FlowControl is CilFlowControl.Next)
                    start--;
                // The instruction before start must end flow, so the block can only be entered
                // through a jump.
                if (start <= high + 1 || start == edge.From ||
                    body.Instructions[start - 1].OpCode.FlowControl is not
                    (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                    continue;

                // Skips blocks that overlap the handler index range.
                if (start > handlerHigh || edge.From < handlerLow)
                {
                    // The block must be exactly one synthetic copy run ending at edge.From, with
                    // no jumps into its middle. It must have at least one jump to its start, and
                    // every such jump must come from inside [low, high], so after the move all of
                    // its entries are internal.
                    if (SyntheticCopyBranchEnd(body, address, targets, low, start - 1,
                            handlerLow, handlerHigh, true) == edge.From &&
                        !targets.Any(e => e.To > start && !(e.To > edge.From)) &&
                        targets.Any(e => e.To == start) &&
                        targets.All(e => e.To != start || (e.From >= low && e.From <= high)))
                    {
                        // The block is removed before it is inserted; because start > high + 1,
                        // the removal leaves indices up to high + 1 unchanged.
                        var resume = body.Instructions.Skip(start).Take(edge.From - start + 1).ToArray();
                        for (var i = 0; i < resume.Length; i++)
                            body.Instructions.RemoveAt(start);
                        for (var i = 0; i < resume.Length; i++)
                            body.Instructions.Insert(high + 1 + i, resume[i]);
                        // Handler bounds that lay between the range and the block shift right by
                        // the block's length.
                        if (handlerLow > high && handlerLow < start)
                            handlerLow += resume.Length;
                        if (handlerHigh > high && handlerHigh < start)
                            handlerHigh += resume.Length;

                        high += resume.Length;
                        changedAny = changed = true;
                        // Indices and targets are stale after the move, so the outer loop rebuilds
                        // them before anything else is looked at.
                        break;
                    }
                }
            }
        } while (changed);

        return changedAny;
    }

    /// <summary>
    /// True only if at least one instruction has a nonzero native address inside some [Start, End)
    /// part and every such instruction lies within [low, high]. An empty match gives false.
    /// </summary>
    internal static bool CoversNativeGroup(CilMethodBody body, Dictionary<CilInstruction, ulong> address,
        List<(ulong Start, ulong End)> parts, int low, int high)
    {
        var covered = false;
        for (var index = 0; index < body.Instructions.Count; index++)
        {
            if (!address.TryGetValue(body.Instructions[index], out var native) || native == 0 || !parts.Any(
                    part => native >= part.Start && native < part.End))
                continue;

            covered = true;
            if (index < low || index > high)
                return false;
        }

        return covered;
    }

    /// <summary>
    /// Accepts ranges made only of loads, address loads, nops, branches and leaves, plus calls.
    /// Every call must be a void, two-byref AwaitOnCompleted or AwaitUnsafeOnCompleted on an
    /// Async*MethodBuilder type in System.Runtime.CompilerServices.
    /// </summary>
    internal static bool IsBuilderAwaitOnlyRange(CilMethodBody body, int low, int high)
    {
        var awaits = 0;
        for (var index = low; index <= high; index++)
        {
            var instruction = body.Instructions[index];
            if (instruction.OpCode.Code is CilCode.Call or CilCode.Callvirt)
            {
                if (instruction.Operand is not IMethodDescriptor { Name.Value: "AwaitUnsafeOnCompleted" or
                        "AwaitOnCompleted" } method ||
                    method.DeclaringType?.Namespace != "System.Runtime.CompilerServices" ||
                    method.DeclaringType.Name is not { } declaringName ||
                    !declaringName.StartsWith("Async", StringComparison.Ordinal) ||
                    !declaringName.Contains("MethodBuilder") ||
                    method.Signature is not { } signature ||
                    signature.ParameterTypes is not { Count: 2 } parameters ||
                    signature.ReturnType.ElementType != ElementType.Void ||
                    parameters.Any(parameter => parameter.ElementType != ElementType.ByRef))
                    return false;

                awaits++;
                continue;
            }

            if (!instruction.IsLdarg() && !instruction.IsLdloc() &&
                instruction.OpCode.Code is not (CilCode.Nop or CilCode.Ldarga_S or CilCode.Ldloca_S or
                CilCode.Br_S or CilCode.Br or CilCode.Ldflda or CilCode.Leave or CilCode.Leave_S or
                CilCode.Ldarga or CilCode.Ldloca))
                return false;
        }

        // Both zero and several await calls are rejected.
        return awaits == 1;
    }
}
