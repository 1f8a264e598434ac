/*
 * Supplies proofs that let cleanup emission accept code it would otherwise refuse.
 * HasProvenClosedCleanupLocals copies a handler-free body into a scratch method, wraps the given
 * ranges in a trial finally, and runs the cleanup passes and HasProvenCatchLocals on that copy, so
 * the original body is never edited. ProvenCleanupDispatch inspects the native 64-bit x86 code
 * around a handler to prove that particular throw sites in the emitted CIL are dispatches.
 * EraseRedundantCleanupTests removes conditional branches inside a finally that jump straight to
 * its endfinally, along with the loads and comparisons that feed them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>
    /// tryLow..tryHigh and handlerLow..handlerHigh are inclusive indexes into body. tryHigh + 1
    /// must index an instruction, while handlerHigh may be the last instruction. Only a body with
    /// no exception handlers qualifies.
    /// </summary>
    internal static bool HasProvenClosedCleanupLocals(ISILControlFlowGraph graph, MethodDefinition definition,
        CilMethodBody body,
        Dictionary<ISIL.Instruction, List<CilInstruction>> instructionMap, IEnumerable<ISIL.Instruction> nativeRows,
        int tryLow, int tryHigh, int handlerLow, int handlerHigh, ISet<CilInstruction>? provenRethrow = null)
    {
        if (body.ExceptionHandlers.Count != 0 || HasUnresolvableBranch(body))
            return false;

        //Clone the body into a scratch method, remapping locals and branch labels, so the cleanup passes can
        //run on the copy without touching the original.
        var probeDefinition = new MethodDefinition(definition.Name, definition.Attributes, definition.Signature);
        var probeBody = new CilMethodBody { InitializeLocals = body.InitializeLocals };
        probeDefinition.CilMethodBody = probeBody;
        var localMap = body.LocalVariables.ToDictionary(l => l,
            l => new CilLocalVariable(l.VariableType));
        // Each copy starts with the original opcode and operand. The loop below swaps local
        // operands for their fresh counterparts and labels for labels on the copies, and leaves
        // labels to instructions outside the body unchanged.
        var copies = body.Instructions.ToDictionary(i => i, i => new CilInstruction(i.OpCode, i.Operand),
            ByReference.Instance);
        ICilLabel Label(ICilLabel label) => label is CilInstructionLabel { Instruction: { } target } && copies.TryGetValue(target, out var copy) ? copy.CreateLabel() : label;
        foreach (var row in body.Instructions)
        {
            var copy = copies[row];
            if (row.Operand is CilLocalVariable local)
                copy.Operand = localMap[local];
            else if (row.Operand is ICilLabel label)
                copy.Operand = Label(label);
            else if (row.Operand is IList<ICilLabel> labels)
                copy.Operand = labels.Select(Label).ToArray();
            probeBody.Instructions.Add(copy);
        }

        foreach (var local in body.LocalVariables)
            probeBody.LocalVariables.Add(localMap[local]);
        // The appended nop gives HandlerEnd a target when the handler runs to the end of the body.
        var end = new CilInstruction(CilOpCodes.Nop);
        probeBody.Instructions.Add(end);
        var handler = new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = copies[body.Instructions[tryLow]].CreateLabel(),
            TryEnd = copies[body.Instructions[tryHigh + 1]].CreateLabel(),
            HandlerStart = copies[body.Instructions[handlerLow]].CreateLabel(),
            HandlerEnd = (handlerHigh + 1 < body.Instructions.Count
                ? copies[body.Instructions[handlerHigh + 1]]
                : end).CreateLabel()
        };
        probeBody.ExceptionHandlers.Add(handler);
        // The passes below run only on probeBody and the probe handler. The handler's bounds and
        // try labels are therefore read back from it afterwards instead of being taken from the
        // inputs.
        CloseCleanupHandlers(definition, probeBody, [handler]);
        // A body that loads argument 0, either by ldarg.0 or by an ldarg whose parameter has
        // signature index 0, is refused.
        if (body.Instructions.Any(i => i.OpCode.Code == CilCode.Ldarg_0 || i.IsLdarg() && i.Operand is AsmResolver.DotNet.Collections.Parameter { MethodSignatureIndex: 0 }))
            return false;
        // Each native row's CIL instructions are translated to their probe copies; every mapped
        // instruction must belong to body.
        var probeMapping =
            instructionMap.ToDictionary(p => p.Key, p => p.Value.Select(i => copies[i]).ToList());
        TrimSharedCleanupReturns(graph, probeBody, probeMapping, nativeRows);
        EraseRedundantCleanupTests(probeBody, [handler]);
        var probeIndexes = BuildIndexMap(probeBody);
        if (!Bounds(probeBody, probeIndexes, handler, out var start, out var stop) ||
            handler.TryStart is not CilInstructionLabel emittedTryStart ||
            emittedTryStart.Instruction is not { } cleanupStart ||
            handler.TryEnd is not CilInstructionLabel emittedTryEnd
            || emittedTryEnd.Instruction is not { } cleanupEnd)
            return false;

        // The try range is passed as inclusive bounds, ending one instruction before the try-end
        // instruction.
        return HasProvenCatchLocals(probeBody, probeIndexes[cleanupStart], probeIndexes[cleanupEnd] - 1, start, stop);
    }

    /// <summary>
    /// Returns null when no ldc.i4 in low+1..high differs from 2 and 3, or when the native evidence
    /// cannot be gathered. Otherwise it returns the set of instructions proven for such constants,
    /// which may be empty.
    /// </summary>
    private static ISet<CilInstruction>? ProvenCleanupDispatch(MethodAnalysisContext context,
        List<(ulong Low, ulong High)> parts, ulong continuation, CilMethodBody body,
        Dictionary<ISIL.Instruction, List<CilInstruction>> map, int low, int high)
    {
        // Refusals, and successful proofs, are recorded only while the probe is enabled.
        void TraceRefusal(string reason) { if (ExceptionRegionProbe.Enabled) ExceptionRegionProbe.RecordRefusal(context, "cleanup-dispatch " + reason); }
        int[] mismatches =
        [
            .. Enumerable.Range(low + 1, high - low).Where(i =>
            {
                var c = body.Instructions[i];
                return c.IsLdcI4() && c.GetLdcI4Constant() is not (2 or 3);
            })
        ];
        if (mismatches.Length == 0)
            return null;
        // Only 64-bit PE images on the x86 instruction set are examined.
        if (context.AppContext.Binary is not PE pe || pe.is32Bit ||
            context.AppContext.InstructionSet is not X86InstructionSet)
            return null;
        var regions = pe.ExceptionRegions.GetRegionsInRange(context.UnderlyingPointer,
            context.UnderlyingPointer + (ulong)context.RawBytes.Length);
        var handlerRegions = parts.Select(p => regions.GetRegionsInRange(p.Low, p.High + 1)).ToArray();
        // Every handler part must fall in exactly one exception region of the expected type, and
        // all parts must share one handler funclet.
        if (handlerRegions.Any(m => m.Length != 1 || m[0].TypeName != ".?AUIl2CppExceptionWrapper@@") ||
            handlerRegions.Select(m => m[0].Handler).Distinct().Count() != 1)
            return null;
        var funcletStart = handlerRegions[0][0].Handler;
        // Before it is disassembled, the funclet must have a known end, be at most 256 bytes long
        // and lie wholly within the file's raw data.
        if (!pe.TryGetFunctionEnd(funcletStart, out var funcletEnd) || funcletEnd <= funcletStart ||
            funcletEnd - funcletStart > 256 || !pe.TryMapVirtualAddressToRaw(funcletStart, out var rawFunclet) ||
            rawFunclet < 0 || rawFunclet + (long)(funcletEnd - funcletStart) > pe.RawLength)
            return null;
        var instructions = X86Utils.Disassemble(pe.GetRawBinaryContent().Slice((int)rawFunclet,
            (int)(funcletEnd - funcletStart)).ToArray(), funcletStart, false);
        if (!NativeCleanupFuncletProof.IsExceptionStore(instructions))
        {
            TraceRefusal("funclet");
            return null;
        }

        // Both native checks must pass before any throw site is examined; the slot check is given
        // the lowest part address.
        var functionInstructions = X86Utils.Iterate(context).ToArray();
        if (!NativeCleanupPendingExceptionProof.HasZeroInitializedSlot(instructions, functionInstructions,
                parts.Min(p => p.Low)))
        {
            TraceRefusal("slot");
            return null;
        }

        var proven = new HashSet<CilInstruction>(ByReference.Instance);
        foreach (var index in mismatches)
        {
            // Each candidate is the throw at the constant's index paired with the instruction
            // before it. Both must come from exactly one native row, a void call with a single
            // address operand.
            var emittedThrow = body.Instructions[index];
            var allocation = body.Instructions[index - 1];
            var rows = map.Where(p => p.Value.Contains(emittedThrow) && p.Value.Contains(allocation)).ToArray();
            if (rows is not [ { Key: { OpCode: ISIL.OpCode.CallVoid, Operands: [ulong target] } row }])
            {
                TraceRefusal("mapping");
                continue;
            }

            // The target counts as raising its first argument if either helper check says so; the
            // dispatch check receives this flag together with a landing-pad test over the same
            // regions.
            var raises = NativeThrowHelpers.RaisesFirstArgument(context.AppContext, target) ||
                         NativeCleanupRethrowProof.RaisesFirstArgument(context.AppContext, target);
            if (!NativeCleanupPendingExceptionProof.IsDispatch(instructions, functionInstructions, row.Address,
                    target, raises,
                    address => NativeCleanupPendingExceptionProof.ThrowHelperHasLandingPad(regions, address)))
                TraceRefusal($"raise={raises} call={row.Address:X} target={target:X}");
            else
            {
                TraceRefusal($"proved {row.Address:X}");
                // Both instructions of a proven site are added to the set; sites that are unmapped
                // or unproven are skipped without failing the others.
                proven.Add(allocation);
                proven.Add(emittedThrow);
            }
        }

        return proven;
    }

    /// <summary>
    /// Lists what a cleanup test may be built from: loads of arguments and locals and of their
    /// addresses, null and numeric constants, and comparisons.
    /// </summary>
    private static bool PureCleanupTestInput(CilInstruction row) => row.IsLdloc() || row.IsLdarg() || row.IsLdcI4() ||
                                                                    row.OpCode.Code is CilCode.Ldarga_S or CilCode.Ldloca_S or
                                                                        CilCode.Ldnull or CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un
                                                                        or CilCode.Clt or CilCode.Clt_Un or CilCode.Ldc_I8
                                                                        or CilCode.Ldc_R4 or CilCode.Ldc_R8
                                                                        or CilCode.Ldarga or CilCode.Ldloca;

    /// <summary>
    /// Returns the number of branches erased, not the number of instructions. The index map and
    /// branch-target set are taken once, before any erasure.
    /// </summary>
    internal static int EraseRedundantCleanupTests(CilMethodBody body, List<CilExceptionHandler> handlers)
    {
        var indexes = BuildIndexMap(body);
        var targets = FindBranchTargets(body);
        var erased = 0;
        foreach (var handler in handlers)
        {
            // Only finally handlers whose last instruction is endfinally qualify.
            if (handler.HandlerType != CilExceptionHandlerType.Finally ||
                !Bounds(body, indexes, handler, out var start, out var stop) ||
                body.Instructions[stop].OpCode.Code != CilCode.Endfinally)
                continue;

            for (var branchIndex = start; branchIndex < stop; branchIndex++)
            {
                var row = body.Instructions[branchIndex];
                // A candidate is a conditional branch to the handler's endfinally followed only by
                // nops, so taking or skipping it reaches the same endfinally.
                if (row.OpCode.FlowControl != CilFlowControl.ConditionalBranch ||
                    row.Operand is not CilInstructionLabel { Instruction: { } target } ||
                    target != body.Instructions[stop] ||
                    Enumerable.Range(branchIndex + 1, stop - branchIndex - 1).Any(i =>
                        body.Instructions[i].OpCode.Code != CilCode.Nop))
                    continue;

                int surplus;
                try
                {
                    // If the branch's pop count cannot be computed, the branch is left alone.
                    surplus = row.GetStackPopCount(body);
                }
                catch (Exception)
                {
                    continue;
                }

                int feeder;
                // Walks back from the branch over pure inputs until the values the branch pops are
                // accounted for. It never goes past start, and it stops once the current first
                // instruction of the run is a branch target. For ldloc.0; ldc.i4.1; ceq; brtrue
                // the surplus runs 1, 2, 1, 0, so feeder stops at ldloc.0.
                for (feeder = branchIndex;
                     surplus > 0 && feeder > start && PureCleanupTestInput(body.Instructions[feeder - 1]) &&
                     !targets.Contains(body.Instructions[feeder - 1 + 1]);
                     feeder--)
                    surplus += body.Instructions[feeder - 1].GetStackPopCount(body) -
                               body.Instructions[feeder - 1].GetStackPushCount();
                // If the inputs do not balance exactly, the branch is kept; otherwise every
                // instruction from feeder through the branch is passed to Erase.
                if (surplus != 0)
                    continue;

                for (var i = feeder; i <= branchIndex; i++)
                    Erase(body.Instructions[i]);
                erased++;
            }
        }

        return erased;
    }
}
