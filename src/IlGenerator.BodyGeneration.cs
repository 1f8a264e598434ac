/*
 * Builds a method's CIL body from its ISIL control-flow graph. Per-method static state and the
 * censuses are reset first. Methods that get a synthesised async kickoff body take a short exit.
 * Otherwise graph-level rewrites run, every local referenced by an operand is mapped to a CIL
 * local (aliases share their anchor's local), and blocks are emitted in emission order. Branch and
 * switch labels are patched only after every block exists. A long fixed sequence of body-level
 * passes follows, then max-stack computation, certification, and reporting and markers that are
 * skipped while Probing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;
using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// Replaces definition's body with a new one and fills it from context.ControlFlowGraph.
        /// Both the graph and definition.DeclaringModule must be non-null.
        /// </summary>
        private static void GenerateIlCore(MethodAnalysisContext context, MethodDefinition definition)
        {
            if (FiniteScalarFieldEmission.Applies(context))
            {
                FiniteScalarFieldEmission.RequireScalarSources(context);
            }

            // These per-method counters and sets are static fields that later passes in this call
            // read and add to, so they are cleared at entry; the null-conditional calls cover sets
            // that have not been allocated yet.
            _fabricatedValuesInMethod = 0;
            _fabricatedSlotReads?.Clear();
            _erasedCallArguments?.Clear();
            _outArgumentAddressLoads?.Clear();
            _nonvirtualReferenceCalls?.Clear();
            _retractableZeros?.Clear();
            var module = definition.DeclaringModule!;
            var graph = context.ControlFlowGraph!;
            // ComputeMaxStackOnBuild is off because MaxStack is set explicitly, either by
            // TrySetComputedMaxStack and the base-chain adjustment below or by the async wrapper.
            var body = new CilMethodBody()
            {
                InitializeLocals = true,
                ComputeMaxStackOnBuild = false
            };
            definition.CilMethodBody = body;
            // Records the current instruction count under a stage name, only when LayoutProbe is
            // enabled.
            void noteStage(string stage) { if (LayoutProbe.Enabled) LayoutProbe.RecordNote("il-stage", definition.FullName, stage, body.Instructions.Count); }
            // Reset before either path, because both the wrapper path and the full path report
            // these censuses before returning.
            NullOriginCensus.Reset();
            NativeZeroCensus.Reset();
            FabricationCensus.Reset();
            UnresolvedIndirectCallCensus.Reset();

            // A synthesised kickoff body is certified and reported on its own and the method
            // returns, skipping graph emission entirely.
            if (TryGenerateAsyncStateMachineWrapper(context, definition))
            {
                CertifyGeneratedBody(context, definition.CilMethodBody!);
                FiniteScalarFieldEmission.Require(context, definition.CilMethodBody!, _fabricatedValuesInMethod);
                ScalarMinMaxEmission.Require(context, definition.CilMethodBody!);
                NullOriginCensus.Report(definition, definition.CilMethodBody!);
                NativeZeroCensus.Report(definition, definition.CilMethodBody!);
                if (!Probing) FabricationCensus.Report(definition);
                return;
            }

            SplitConflictingCallReturnLocals(context);
            ValueTypeConstructorStorageRecovery.Run(context);
            RetypeStructNamedScalarSlots(context);
            FoldResidualFieldAddresses(context);
            DescendCopiesToTheirFirstField(context);
            RefineIntegerExpressionLocalTypes(context);
            var candidateAliasedUnboxesForRetype = UnboxTypeRecovery.FindAliasedCandidates(context);
            // Locals returned by ComparisonBranchFusion are dropped from context.Locals, so no CIL
            // local is declared for them. The aliased unbox candidates were gathered before this
            // fusion ran.
            foreach (var local in ComparisonBranchFusion.Run(graph))
                context.Locals.Remove(local);

            // Registers every local an operand refers to that context.Locals lacks: a field
            // reference's local, a plain local, and a memory operand's base and index. The
            // Contains checks matter because localMap.Add below throws on a duplicate key.
            foreach (var o in graph.Instructions.SelectMany(i => i.Operands))
            {
                LocalVariable? localToAdd = null;
                if (o is ISIL.FieldReference fieldRef)
                    localToAdd = fieldRef.Local;
                if (o is LocalVariable loc)
                    localToAdd = loc;
                if (o is MemoryOperand memoryOperand && memoryOperand.Base is LocalVariable baseLocal)
                    localToAdd = baseLocal;

                if (localToAdd != null && !context.Locals.Contains(localToAdd))
                    context.Locals.Add(localToAdd);

                // A memory operand with both a base and an index local contributes both: the base
                // through localToAdd, and the index here.
                if (o is MemoryOperand indexMemory && indexMemory.Index is LocalVariable l && !context.Locals.Contains(l))
                    context.Locals.Add(l);
            }

            RefineCallReturnLocalTypes(context);
            // Maps alias locals to their anchor local. Aliases get no CIL local of their own in
            // the loop below.
            var stackSlotAliases = FindStackSlotAliases(context);

            var localMap = new Dictionary<LocalVariable, CilLocalVariable>();
            foreach (var localDef in context.Locals)
            {
                if (!stackSlotAliases.ContainsKey(localDef))
                {
                    // A local with no type is declared as System.Object.
                    TypeSignature signature;
                    if (localDef.Type != null)
                        signature = ContextToTypeSignature.ToBodyTypeSignature(localDef.Type, module, definition.DeclaringType);
                    else
                        signature = module.CorLibTypeFactory.Object;

                    var local = new CilLocalVariable(signature);
                    body.LocalVariables.Add(local);
                    localMap.Add(localDef, local);
                }
            }
            // Apply the alias map: any pointers from the alias local into a single shared
            // CilLocalVariable so the body's `stloc alias_local, X` becomes `stloc cil_X, X`.
            foreach (var (alias, anchor) in stackSlotAliases)
            {
                // An alias whose anchor has no CIL local yet (for example, an anchor that is
                // itself an alias) is left out of localMap.
                if (localMap.TryGetValue(anchor, out var anchorCil))
                    localMap[alias] = anchorCil;
            }

            // The guards stay detached only while the aliased unboxes are admitted, and are
            // restored right after. The admission result is ignored.
            var unboxGuards = UnboxGuardElision.Detach(graph, candidateAliasedUnboxesForRetype);
            foreach (var (unboxIl, typeCtx) in candidateAliasedUnboxesForRetype)
            {
                TryAdmitAliasedUnbox(unboxIl, typeCtx, context, definition, localMap, out _);
            }
            unboxGuards.Restore();

            // instructionMap links each ISIL instruction to the CIL it produced. blockMap links
            // each block to its first emitted CIL instruction. deferredBranches holds successor
            // branches whose target is resolved after all blocks are emitted.
            var instructionMap = new Dictionary<Instruction, List<CilInstruction>>();
            var blockMap = new Dictionary<Block, CilInstruction>();
            var deferredBranches = new List<(CilInstruction Instruction, Block Successor)>();
            foreach (var block in GetEmissionOrder(graph, context))
            {
                // A block that emits nothing, not even a successor branch, gets no blockMap entry.
                var firstEmittedInstruction = body.Instructions.Count;
                foreach (var il in block.Instructions)
                {
                    // Add throws if the same ISIL instruction is listed in two blocks.
                    instructionMap.Add(il, GenerateInstructionsAllowingLostLanes(il, context, definition, localMap));
                }

                AddExplicitSuccessorBranch(block, graph, body, deferredBranches);

                if (body.Instructions.Count > firstEmittedInstruction)
                    blockMap[block] = body.Instructions[firstEmittedInstruction];
            }

            noteStage("emitted");

            // Labels are patched only now because forward targets have no CIL instruction until
            // their block has been emitted.
            foreach (var (key, value) in instructionMap)
            {
                if (key.OpCode == ISIL.OpCode.Switch)
                {
                    var rows = value.FirstOrDefault(i => i.OpCode == CilOpCodes.Switch)?.Operand as List<ICilLabel>;
                    if (rows == null)
                        throw Unsupported($"Switch dispatch lost its case table: {key}");

                    // Operands[0] of a switch is not a target, so case row i takes Operands[i +
                    // 1]; with three rows, that means Operands[1], [2] and [3]. A missing case
                    // table or an unresolved case throws.
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var targetKey = key.Operands[i + 1];
                        CilInstruction? target = targetKey switch
                        {
                            Block block => FindFirstEmittedInstruction(block, blockMap),
                            Instruction il => FindFirstEmittedInstructionAtOrAfter(il, graph, instructionMap),
                            _ => null
                        };

                        if (target == null)
                            throw Unsupported($"Switch case {i} has no emitted target: {key}");
                        rows[i] = new CilInstructionLabel(target);
                    }
                }
                else if (key.OpCode is ISIL.OpCode.Jump or ISIL.OpCode.ConditionalJump or ISIL.OpCode.CompareAndJump)
                {
                    // Only the first branch-like instruction emitted for the jump is retargeted to
                    // Operands[0]. If no target can be found, the branch is discarded instead of
                    // being left unlabelled.
                    var branch = value.FirstOrDefault(i => i.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.ConditionalBranch);
                    if (branch != null)
                    {
                        var destination = key.Operands[0];
                        var target = destination switch
                        {
                            Block block => FindFirstEmittedInstruction(block, blockMap),
                            Instruction il => FindFirstEmittedInstructionAtOrAfter(il, graph, instructionMap),
                            _ => null
                        };

                        if (target != null)
                            branch.Operand = new CilInstructionLabel(target);
                        else
                            DiscardUntakenBranch(body, branch);
                    }
                }
            }

            // Successor branches must resolve; a successor block with no emitted IL throws.
            foreach (var (instruction, successor) in deferredBranches)
            {
                var target = FindFirstEmittedInstruction(successor, blockMap)
                    ?? throw Unsupported($"CFG successor block has no emitted IL: {successor}");
                instruction.Operand = new CilInstructionLabel(target);
            }

            if (ExceptionRegionProbe.Enabled)
                ExceptionRegionProbe.Record(context, body, instructionMap);

            // From here the passes work on the CIL body alone, and their order is fixed. The flag
            // graph.ExceptionalEntries.Count > 0 tells several of them that the method has
            // exceptional entries.
            FallThroughBranchElimination.Run(body);
            noteStage("after-fallthrough");

            ReplaceIntegerZeroStoredAsReference(body);
            RetypeFloatConstantSpelledAsAnInteger(body);

            DropSelfFieldAddressReceivers(body);

            OutArgumentPreInitElimination.Run(body, _outArgumentAddressLoads);

            if (LayoutProbe.Enabled)
                ExpressionInliner.ProbeMethod = (context.DeclaringType?.Name ?? "-") + "::" + context.Name;
            ExpressionInliner.Run(body, graph.ExceptionalEntries.Count > 0);
            ExpressionInliner.ProbeMethod = null;
            noteStage("after-inliner");
            AutoPropertyAccess.RunDuringEmission(body);

            RedundantTemporaryElimination.Run(body, _erasedCallArguments, graph.ExceptionalEntries.Count > 0);
            ZeroComparisonFolding.Run(body, graph.ExceptionalEntries.Count > 0);
            ComparisonBranchFolding.Run(body);
            OffsetComparisonRebasing.Run(body, graph.ExceptionalEntries.Count > 0);
            DispatchChainStoreSinking.Run(body, graph.ExceptionalEntries.Count > 0);
            EmptyDiscardElimination.Run(body, graph.ExceptionalEntries.Count > 0);
            DuplicatedCheckElimination.Run(body);
            ConvergedConstantBranchElimination.Run(body);
            FallThroughBranchElimination.RunConditional(body, graph.ExceptionalEntries.Count > 0);
            SelfAddressAliasing.Run(body);

            RetypeNullTestedAgainstAnIntegerZero(body);
            ReplaceZeroFoldedOntoAStructSlot(body);
            RetypeFloatConstantSpelledAsAnInteger(body);

            ConditionalFieldConsumerFolding.Run(body, graph.ExceptionalEntries.Count > 0);

            if (LayoutProbe.Enabled)
                ExpressionInliner.ProbeMethod = "2:" + (context.DeclaringType?.Name ?? "-") + "::" + context.Name;
            ExpressionInliner.Run(body, graph.ExceptionalEntries.Count > 0);
            ExpressionInliner.ProbeMethod = null;

            UnsignedComparisonRendering.UnbiasSwitches(body, graph.ExceptionalEntries.Count > 0);
            TerminateFallThroughOffTheEnd(context, definition);
            ExceptionHandlerEmission.Run(context, definition, body, instructionMap, _fabricatedSlotReads);
            CapturedScopeCopyElimination.Run(body);

            var undefinedReadCandidates = UndefinedRegisterReadDisclosure
                .Collect(context, body, localMap);

            // This is the same test that makes TryGenerateAsyncStateMachineWrapper decline: the
            // method is the state machine's own MoveNext.
            if (context.Name == "MoveNext"
                && context.DeclaringType is { } machineOwner
                && HasAsyncStateMachineMethods(machineOwner))
            {
                RedundantLocalPreInitElimination.Run(body);
            }

            // Runs a second time, after handler emission and the later folding passes.
            OutArgumentPreInitElimination.Run(body, _outArgumentAddressLoads);
            RedundantTemporaryElimination.RemoveUnusedDeclarations(body);
            SlotTypeProbe.Report(definition, body, localMap);

            if (!Probing)
                FabricatedBranchDisclosure.Run(definition, body, _fabricatedSlotReads);
            // When true, this forces MaxStack to at least 1 after the computed value is set.
            var baseChainValueMergeEmitted = EmitElidedBaseConstructorChain(context, definition, body);

            // Receives the conditional branches picked by CollectSingleReadNullTests, which may be
            // an empty set.
            NullConditionalCallFolding.Run(
                body, CollectSingleReadNullTests(graph, instructionMap, body));

            SpellCachedDelegateLikeRoslyn(body);

            noteStage("final");

            WriteStructDefaultsInPlace(body, true);
            DropUnreadManagedPointerStores(body);
            ObjectSlotRetyping.Run(body);
            UnwrittenSlotRetyping.Run(body);
            TypeHandleSlotRecovery.Run(body, true);
            ObjectInitializerSpelling.Run(body);
            RedundantTemporaryElimination.Run(body, _erasedCallArguments, graph.ExceptionalEntries.Count > 0);
            RedundantTemporaryElimination.RemoveUnusedDeclarations(body);
            SharedSwitchDefaultSplitting.Run(body);
            AsyncCompletionSpelling.Run(body);
            LoadedGenericReceiverReferences.Run(body);
            NullConditionalCallReference.Run(body, _nonvirtualReferenceCalls);

            UnsignedComparisonRendering.FoldSwitchGuards(body,
                graph.ExceptionalEntries.Count > 0);
            UnsignedComparisonRendering.NormalizeZeroTests(body);

            UndefinedLocalProbe.Record(context, definition, body, localMap);

            TrySetComputedMaxStack(body);

            // A deferred body is allowed only when none of the collected undefined register reads
            // survive in the final body.
            CertifyGeneratedBodyWithSourceReceipt(
                context, body, !UndefinedRegisterReadDisclosure.Surviving(body, undefinedReadCandidates).Any());

            // Applied after TrySetComputedMaxStack so that the computed value cannot lower it back
            // to 0.
            if (baseChainValueMergeEmitted && body.MaxStack < 1)
            {
                body.MaxStack = 1;
            }

            if (LayoutProbe.Enabled)
                ProbeDefaultedLocals(context, body, localMap, instructionMap);

            RetractFoldedZeros(body);

            // Each undefined register read still present counts as one fabricated value. It is
            // noted with its row, meaning its position in body.Instructions, found by reference
            // identity.
            foreach (var read in UndefinedRegisterReadDisclosure.Surviving(body, undefinedReadCandidates))
            {
                _fabricatedValuesInMethod++;
                var row = body.Instructions.Select((instruction, index) => (instruction, index))
                    .First(pair => ReferenceEquals(pair.instruction, read)).index;
                FabricationCensus.Note(definition, row, "undefined-register-read",
                    null, true, "-");
            }

            if (!Probing)
                NullDereferenceMarker.Mark(definition, body);

            if (!Probing)
            {
                // Slot entries beginning with '=', '?' or '~' are left out; the rest are joined
                // with commas into the marker.
                var unspecced = SlotWidthCensus.Collect(context)
                    .Where(slot => slot[0] is not '=' and not '?' and not '~')
                    .ToList();
                if (unspecced.Count > 0)
                    SlotWidthMarker.Mark(definition, body, string.Join(",", unspecced));
            }

            // Counts as one more fabricated value, on top of any counted above.
            if (context.InventedUnnameableValue)
                _fabricatedValuesInMethod++;

            FiniteScalarFieldEmission.Require(context, body, _fabricatedValuesInMethod);
            ScalarMinMaxEmission.Require(context, body);

            // Interlocked keeps the shared total exact even if several methods are generated on
            // different threads.
            if (_fabricatedValuesInMethod > 0 && !Probing)
            {
                Interlocked.Increment(ref _methodsWithFabricatedValues);
                FabricatedValueMarker.Mark(definition, _fabricatedValuesInMethod);
            }

            if (!Probing)
            {
                NullOriginCensus.Report(definition, body);
                NativeZeroCensus.Report(definition, body);
                FabricationCensus.Report(definition);
                UnresolvedIndirectCallCensus.Report(context);
            }
        }

        /// <summary>
        /// The wrapper path certifies with allowDeferredBody false, so a deferred body is never
        /// accepted there.
        /// </summary>
        private static void CertifyGeneratedBody(MethodAnalysisContext context, CilMethodBody body)
            => CertifyGeneratedBodyWithSourceReceipt(context, body, allowDeferredBody: false);

        /// <summary>
        /// Runs the same checks in the same order for both paths. The icall field refold
        /// certification is skipped while Probing.
        /// </summary>
        private static void CertifyGeneratedBodyWithSourceReceipt(
            MethodAnalysisContext context,
            CilMethodBody body,
            bool allowDeferredBody)
        {
            NativeThrowArgumentReplay.BodyGenerated(context, body);
            CertifyScheduledBitmapEmission(context, body, allowDeferredBody);
            NativeInstructionLoweringAdmission.Require(context, body, Probing);
            if (!Probing)
                IcallFieldAccessRefold.CertifyEmission(context, body, allowDeferredBody);
        }

        private static void CertifyScheduledBitmapEmission(
            MethodAnalysisContext context,
            CilMethodBody body,
            bool allowDeferredBody)
        {
            // Applies only outside Probing and only when the context used scheduled bitmap
            // regions. The third argument is true when the baseline regions are not being
            // replayed.
            if (!Probing && context.UsedScheduledBitmapRegions)
                IcallFieldAccessRefold.CertifyBitmapEmission(
                    context, body,
                    !context.ReplayBaselineScheduledBitmapRegions,
                    allowDeferredBody);
        }

        /// <summary>
        /// Picks the CIL conditional branches emitted for ISIL jumps whose tested value is read
        /// directly, as Operands[1], by some ConditionalJump or CompareAndJump. For a
        /// ConditionalJump on a comparison result, the tested value is the comparison's
        /// Operands[1]; for a CompareAndJump, it is its Operands[2]. The method returns an empty
        /// set early if the body has no brfalse or no jump reads a value.
        /// </summary>
        private static HashSet<CilInstruction>? CollectSingleReadNullTests(
            ISILControlFlowGraph graph,
            Dictionary<Instruction, List<CilInstruction>> instructionMap,
            CilMethodBody body)
        {
            var single = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);
            if (!body.Instructions.Any(instruction => instruction.OpCode.Code is CilCode.Brfalse_S or CilCode.Brfalse))
                return single;

            var instructions = graph.Instructions.ToList();
            var consumers = new HashSet<object>(ReferenceIdentity.Instance);
            foreach (var user in instructions)
                if (user.OpCode is ISIL.OpCode.ConditionalJump or ISIL.OpCode.CompareAndJump
                    && user.Operands.Count > 1 && user.Operands[1] != null)
                    consumers.Add(user.Operands[1]);
            if (consumers.Count == 0)
                return single;

            // Maps each three-operand comparison's result local (Operands[0]) to that comparison;
            // a later comparison into the same local overwrites an earlier one.
            var comparisons = new Dictionary<LocalVariable, Instruction>();
            foreach (var il in instructions)
                if (ComparisonBranchFusion.IsComparison(il.OpCode) && il.Operands.Count == 3
                    && il.Operands[0] is LocalVariable result)
                    comparisons[result] = il;

            foreach (var il in instructions)
            {
                // Example: for cond = compare(cond, x, 0) followed by jumpif cond, the tested
                // value is x. The jump is kept only if x itself appears as Operands[1] of some
                // conditional jump.
                object? user = il.OpCode == ISIL.OpCode.ConditionalJump
                    ? il.Operands.Count > 1 && il.Operands[1] is LocalVariable condition
                      && comparisons.TryGetValue(condition, out var comparison) ? comparison.Operands[1] : null
                    : il.OpCode == ISIL.OpCode.CompareAndJump && il.Operands.Count > 2
                        ? il.Operands[2] : null;
                if (user == null || !consumers.Contains(user)
                    || !instructionMap.TryGetValue(il, out var emitted))
                    continue;

                foreach (var row in emitted)
                    if (row.OpCode.FlowControl == CilFlowControl.ConditionalBranch)
                        single.Add(row);
            }
            return single;
        }
    }
}
