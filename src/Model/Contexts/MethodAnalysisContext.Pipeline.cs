using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// The per-method pipeline: <see cref="Analyze"/> lifts the native body to ISIL, builds its control-flow graph and
/// runs the analysis passes, leaving the graph <c>IlGenerator.GenerateIl</c> reads; <see cref="ResetAnalysis"/> and
/// <see cref="ReleaseAnalysisData"/> undo it.
/// </summary>
/// <remarks>
/// Stages, in the order their producers and consumers fix:
/// A lift (ISIL rows, entry operands) · B graph (exception edges, frame slots, dominators) · C passes that read raw
/// registers · D SSA and named locals, with the surveys of the fresh graph · E typing · F calls, dispatch, runtime
/// structures and objects · G frame and value-type memory (the retain → simplify → apply → dispose protocols and the
/// frame-fill sparing) · H simplify, leave SSA, clean up and validate.
/// </remarks>
public partial class MethodAnalysisContext
{
    /// <summary>
    /// Analyses the method: afterwards <see cref="ControlFlowGraph"/> holds its recovered ISIL out of SSA form, with
    /// <see cref="Locals"/> and <see cref="ParameterLocals"/> named and typed. Runs again from scratch after
    /// <see cref="ResetAnalysis"/>.
    /// </summary>
    public void Analyze()
    {
        ClearAnalysisState();
        using (FillStageProfile.Begin("lift"))
            Lift();
        using (FillStageProfile.Begin("graph"))
            BuildGraph();
        Stage("post-graph");
        if (ConvertedIsil!.Count == 0)
            return;

        using (FillStageProfile.Begin("raw-registers"))
            RunRawRegisterPasses();
        Stage("post-raw");
        using (FillStageProfile.Begin("locals"))
            BuildLocals();
        Stage("post-locals");
        using (FillStageProfile.Begin("typing"))
            RunTyping();
        Stage("post-typing");
        using (FillStageProfile.Begin("calls"))
            RunCallAndObjectRecovery();
        Stage("post-calls");
        using (FillStageProfile.Begin("frame"))
            RunFrameRecovery();
        Stage("post-frame");
        using (FillStageProfile.Begin("finish"))
            Finish();
        Stage("post-finish");

        NativeAliasReplay.ValidateFinal(this);
        foreach (var warning in AnalysisWarnings.ToList())
            ValueLossCensus.AnalysisWarning(this, warning);
    }

    /// <summary>Puts the method back to its state before <see cref="Analyze"/>, ready to be analysed again.</summary>
    public void ResetAnalysis()
    {
        NativeAggregateLanePairRecovery.Take(this);
        ClearAnalysisState();
    }

    /// <summary>Drops what <see cref="Analyze"/> built (ISIL, graph, locals, surveys) once it is no longer read.</summary>
    public void ReleaseAnalysisData()
    {
        NativeAggregateLanePairRecovery.Take(this);
        ClearAnalysisState();
    }

    private ISILControlFlowGraph Graph => ControlFlowGraph!;

    private SharedReferenceCallRecovery.Survey? _sharedReferences;

    private readonly List<(Instruction Call, MethodAnalysisContext Method, int Cell)> _sharedResults = [];

    private int PointerSize => AppContext.Binary.PointerSizeBytes;

    private void Stage(string stage)
    {
        PipelineInvariants.Check(this, stage);
        NativeAliasReplay.Trace(this, stage);
        AsyncRegionCensus.Record(this, stage);
        if (DuplicatedStoreCensus.Enabled && ControlFlowGraph is { } graph)
            DuplicatedStoreCensus.Record(graph, this, stage);
    }

    #region lift

    private void Lift()
    {
        var instructionSet = AppContext.InstructionSet;
        ConvertedIsil = instructionSet.GetIsilFromMethod(this);
        ParameterOperands = instructionSet.GetParameterOperandsFromMethod(this).ToList();
        HasNativeAtomicAdds = ConvertedIsil.Any(row => row.Operands.Any(operand => operand is NativeAtomicAddRecovery.Call));
        if (UnderlyingPointer != 0 && instructionSet is X86InstructionSet)
            UsedFrameAddressLowering = NativeFrameAddressLowering.Enabled(this, X86Utils.Iterate(this).ToList());
    }

    #endregion

    #region graph

    private void BuildGraph()
    {
        ControlFlowGraph = new ISILControlFlowGraph(ConvertedIsil!, SuppressExceptionalEdges ? [] : ExceptionalEdges());
        CallTargetProbe.Record(this);
        // It reads the outgoing [rsp+20h..] stores by their rsp offsets, which the stack analysis renames.
        InterfaceDispatchRecovery.CaptureStackArguments(this);
        StackAnalyzer.Analyze(this);
        DeliverCaughtExceptions();
        DominatorInfo = new DominatorInfo(Graph);
        if (NativeAffineStackRecovery.Run(this))
            DominatorInfo = new DominatorInfo(Graph);
        if (NativeIcallInputArguments.JoinCacheContinuations(this))
            DominatorInfo = new DominatorInfo(Graph);
    }

    /// <summary>
    /// The method's protected ranges from the binary's exception data, each with the lifted row its handler starts at:
    /// the catch funclet when it lies in the body, otherwise the continuation the funclet returns to. A catch-all
    /// region (no caught type) is a cleanup. A catch continued in the body keeps the frame slot its funclet stores the
    /// caught exception in.
    /// </summary>
    private List<ExceptionalEdge> ExceptionalEdges()
    {
        var edges = new List<ExceptionalEdge>();
        if (AppContext.Binary is not PE pe || UnderlyingPointer == 0 || ConvertedIsil is not { Count: > 0 } rows)
            return edges;
        var lifted = rows.Select(row => row.Address).Where(address => address != 0).ToHashSet();
        foreach (var region in pe.ExceptionRegions.GetRegionsInRange(UnderlyingPointer, UnderlyingPointer + (ulong)RawBytes.Length))
        {
            var handler = lifted.Contains(region.Handler) ? region.Handler : region.Continuation;
            if (!lifted.Contains(handler))
                continue;
            edges.Add(new ExceptionalEdge(region.ProtectedStart, region.ProtectedEnd, handler, region.TypeName is null)
            {
                CaughtExceptionSlot = region.TypeName is null || handler != region.Continuation ? null : CatchFuncletExceptionSlot.Find(pe, region.Handler),
                CatchFunclet = region.Handler,
                CaughtClass = region.TypeName is not null && CatchFuncletExceptionSlot.FindCaughtClassSlot(pe, region.Handler) is { } caught
                    ? MetadataResolver.ResolveTypeMetadataSlot(this, caught) : null,
            });
        }

        return edges;
    }

    /// <summary>
    /// Before a catch's handler runs, the runtime calls its funclet, which stores the caught exception into the
    /// method's frame: a handler that reads that slot starts with the funclet's call, whose result is the slot. The
    /// method never writes the slot's value itself, so the handler emission names it as the caught exception.
    /// </summary>
    private void DeliverCaughtExceptions()
    {
        var delivered = new HashSet<Block>();
        foreach (var (edge, handler) in Graph.ExceptionalEntries)
            if (edge.CaughtException is { } slot && handler.Instructions.FirstOrDefault() is { } first && ReadsBeforeWriting(handler, slot) &&
                delivered.Add(handler))
                handler.Instructions.Insert(0, new Instruction(-1, OpCode.Call, edge.CatchFunclet, slot) { Address = first.Address });
    }

    /// <summary>Whether a path from the start of <paramref name="from"/> (along normal edges) reads the slot before writing it.</summary>
    private bool ReadsBeforeWriting(Block from, Register slot)
    {
        var seen = new HashSet<Block> { from };
        var pending = new Stack<Block>([from]);
        while (pending.Count > 0)
        {
            var block = pending.Pop();
            var written = false;
            foreach (var row in block.Instructions)
            {
                if (SsaForm.ReadRegisters(row).Contains(slot))
                    return true;
                if (written = SsaForm.WrittenRegister(row) == slot)
                    break;
            }

            if (!written)
                foreach (var successor in block.Successors)
                    if (!Graph.IsExceptionalEdge(block, successor) && seen.Add(successor))
                        pending.Push(successor);
        }

        return false;
    }

    #endregion

    #region passes over raw registers

    private void RunRawRegisterPasses()
    {
        NoReturnCallRecovery.Run(this);
        InterfaceDispatchRecovery.MarkCandidates(this);
        var classLoads = ReadClassLoadsRaw();
        EarlyInterfaceIntegerArityRecovery.Run(this);
        EarlyInterfaceScalarReturnRecovery.Run(this);
        foreach (var (row, type) in classLoads)
            row.Operands[1] = type;
        EarlyVirtualScalarReturnRecovery.Run(this);
        InterfaceScanCensus.Record(this);
    }

    /// <summary>
    /// The interface invoker passes read the class handed to an invoker (`mov rdx,[rip+slot]`) as the constant memory
    /// read it is, where the lifter gives the load the slot's class, which the later passes read. In a method that
    /// calls an invoker each such load gets its read back; returned with its class, to be put back after them.
    /// </summary>
    private List<(Instruction Row, TypeAnalysisContext Type)> ReadClassLoadsRaw()
    {
        var loads = new List<(Instruction, TypeAnalysisContext)>();
        if (AppContext.InstructionSet is not X86InstructionSet ||
            !Graph.Instructions.Any(row => row is { OpCode: OpCode.Call, Operands: [ulong target, ..] } && NativeInterfaceScalarReturnInvoker.Matches(AppContext, target)))
            return loads;
        var native = X86Utils.Iterate(this).Where(load => load is { Mnemonic: Iced.Intel.Mnemonic.Mov, Op0Kind: Iced.Intel.OpKind.Register, IsIPRelativeMemoryOperand: true, MemorySize: Iced.Intel.MemorySize.UInt64 })
            .ToDictionary(load => load.IP);
        foreach (var row in Graph.Instructions)
            if (row is { OpCode: OpCode.Move, Operands: [Register, TypeAnalysisContext type] } && native.TryGetValue(row.Address, out var load))
            {
                loads.Add((row, type));
                row.Operands[1] = new MemoryOperand(null, null, (long)load.IPRelativeMemoryAddress, 0, 8);
            }
        return loads;
    }

    #endregion

    #region SSA and locals

    private void BuildLocals()
    {
        SsaForm.Build(Graph);
        DominatorInfo = new DominatorInfo(Graph);
        LiftSurvivalCensus.RecordSurvival(this);
        RodataConstantCensus.RecordSurvival(this);

        LocalVariables.CreateAll(this);
        AutoPropertyRecovery.Run(this);
        ReadFullySharedValueMoves();

        InitialMemorySsa = MemoryValueModel.CaptureInitial(this, AppContext.ValueModel);
        ZeroFilledFrame = FrameZeroFillSurvey.Survey(this);
        ProbeEntryVersionReads = EntryVersionReadProbe.Classify(this);
        FrameReturnCopyRecovery.SurveyNativeWrites(this);
        FrameSlotAnchorCensus.Record(this);
    }

    /// <summary>
    /// A generic definition analysed with its fully shared body (<see cref="SharedBodyPointer"/>) moves its T values by
    /// address. A T parameter comes as the address of the caller's copy: a block copy (memcpy) from it into the address
    /// of a field of this or of a parameter stores the parameter. A T result goes through the caller's output cell, the native argument after the
    /// declared ones (the method info follows it): before each return the body fills the cell whole, with a store or a
    /// block copy from a field's address, and what rax holds there is no result. The value filling the cell becomes the
    /// return's operand and the fill goes; a body that reads the cell, hands it on or fills it otherwise keeps its rows.
    /// </summary>
    private void ReadFullySharedValueMoves()
    {
        if (SharedBodyPointer == 0 || UnderlyingPointer != SharedBodyPointer)
            return;
        var rows = Graph.Instructions.ToList();
        Instruction? SingleDefinitionOf(object operand)
            => operand is LocalVariable local && rows.Count(row => ReferenceEquals(row.Destination, local)) == 1
                ? rows.First(row => ReferenceEquals(row.Destination, local)) : null;
        // What the address points at: a field of the object when it is the object's address plus an offset.
        MemoryOperand At(object address) => SingleDefinitionOf(address) is { OpCode: OpCode.Add, Operands: [_, LocalVariable owner, var offset] } && offset.IsNumeric()
            ? new MemoryOperand(owner, null, Convert.ToInt64(offset), 0, PointerSize) : new MemoryOperand(address, null, 0, 0, PointerSize);
        bool IsCopy(object target) => target is ulong address && NativeCallUtils.IsBlockCopyHelper(this, address);

        foreach (var row in rows)
            if (row is { OpCode: OpCode.Call, Operands: [var copy, var result, var to, LocalVariable { ParameterIndex: >= 0 } from, _, ..] } && IsCopy(copy)
                && Parameters[from.ParameterIndex].ParameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR
                && At(to) is { Base: LocalVariable { IsThis: true } or LocalVariable { ParameterIndex: >= 0 }, Addend: not 0 } field && !rows.Any(other => other.Sources.Contains(result)))
            {
                row.OpCode = OpCode.Move;
                row.Operands = [field, from];
            }

        if (!X64CallingConventionResolver.UsesGenericReturnBuffer(this)
            || ParameterOperands.ElementAtOrDefault((IsStatic ? 0 : 1) + Parameters.Count) is not Register register
            || Locals.FirstOrDefault(local => local.Register.Number == register.Number && local.Register.Version == -1) is not { } cell)
            return;
        var cells = new HashSet<object> { cell };
        var copies = rows.Where(row => row is { OpCode: OpCode.Move, Operands: [LocalVariable copy, LocalVariable from] }
            && cells.Contains(from) && SingleDefinitionOf(copy) is not null && cells.Add(copy)).ToList();
        bool Names(object operand) => cells.Contains(operand) || operand is MemoryOperand memory && (cells.Contains(memory.Base!) || cells.Contains(memory.Index!));
        var fills = new List<(Instruction Fill, Instruction Return, object Value)>();
        foreach (var block in Graph.Blocks)
            if (block.Instructions.LastOrDefault() is { OpCode: OpCode.Return, Operands.Count: 1 } ret
                && block.Instructions.LastOrDefault(row => row != ret && row.Operands.Any(Names)) is { } fill)
            {
                object? value = fill switch
                {
                    { OpCode: OpCode.Move, Operands: [MemoryOperand { Index: null, Addend: 0 } to, var stored] } when cells.Contains(to.Base!) && !Names(stored) => stored,
                    { OpCode: OpCode.Call, Operands: [var copy, _, var to, var from, _, ..] } when cells.Contains(to) && !Names(from) && IsCopy(copy) => At(from),
                    _ => null,
                };
                if (value is null)
                    return;
                fills.Add((fill, ret, value));
            }
        if (fills.Count == 0 || rows.Any(row => row.Operands.Any(Names) && !copies.Contains(row) && fills.All(fill => fill.Fill != row))
            || rows.Any(row => row is { OpCode: OpCode.Return } && fills.All(fill => fill.Return != row)))
            return;
        foreach (var (fill, ret, value) in fills)
        {
            fill.OpCode = OpCode.Nop;
            fill.Operands = [];
            ret.Operands[0] = value;
        }
    }

    #endregion

    #region typing

    private void RunTyping()
    {
        NativeReferenceSliceRecovery.Run(this);
        var outputCopies = PassFrameAddressesByReference(Graph);
        LocalVariables.ResolveTypesAndFields(this);
        // The typing has given each out slot its type; the call takes back the register copy of the slot's address, the
        // form the frame passes read (CallFrameOutputRecovery follows it to the slot and claims the output).
        foreach (var (call, index, copy) in outputCopies)
            call.Operands[index] = copy;
        LookupConsumerCensus.Record(this);
        LocalVariables.RetypePlaceholderLocals(this);
        LocalVariables.NarrowSlotsToProducedTypes(this);
        // Untyped locals default to handles here, but the unbox recoveries (UnboxTypeRecovery, the generator's aliased
        // unbox admission) type the results of il2cpp_object_unbox calls that are still untyped, so those stay untyped.
        var untypedUnboxes = Graph.Instructions
            .Where(row => row is { OpCode: OpCode.Call, Operands: ["il2cpp_object_unbox" or "il2cpp_vm_object_unbox", LocalVariable { Type: null }, ..] })
            .Select(row => (LocalVariable)row.Operands[1]).ToList();
        LocalVariables.PropagateMethodInfoDerivedPointerTypes(this);
        untypedUnboxes.ForEach(result => result.Type = null);
        // A catch funclet delivers the wrapper's managed exception, whatever type the handler's uses give its slot.
        foreach (var (edge, handler) in Graph.ExceptionalEntries)
            if (edge.CaughtException is not null && handler.Instructions.FirstOrDefault() is { OpCode: OpCode.Call, Operands: [ulong funclet, LocalVariable caught] } &&
                funclet == edge.CatchFunclet)
                caught.Type = AppContext.SystemTypes.SystemExceptionType;
        FrameSlotAddressTyping.Run(this);
        NarrowCounterRecovery.Run(this);
        NativeIcallReceiverBounds.Release(this);
    }

    /// <summary>
    /// The typing gives a frame slot whose address is a by-ref argument (`Start(ref machine)`) the parameter's element
    /// type, reading the argument as the slot's address; the lifter passes it through a register copy of that address
    /// (`lea rdx, [rsp+20h]`). Where the copy has that one definition, the call takes the slot's address itself.
    /// The copies passed for `out` parameters are returned, for the call to take back once the typing is done.
    /// </summary>
    private static List<(Instruction Call, int Index, LocalVariable Copy)> PassFrameAddressesByReference(ISILControlFlowGraph graph)
    {
        var outputCopies = new List<(Instruction Call, int Index, LocalVariable Copy)>();
        var addresses = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1 && rows.Single() is { OpCode: OpCode.Move, Operands: [_, AddressOfOperand { Value: LocalVariable slot }] }
                && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _))
            .ToDictionary(rows => rows.Key, rows => (AddressOfOperand)rows.Single().Operands[1]);
        if (addresses.Count == 0)
            return outputCopies;

        foreach (var call in graph.Instructions.Where(row => row is { OpCode: OpCode.Call or OpCode.CallVoid, Operands: [MethodAnalysisContext, ..] }))
        {
            var callee = (MethodAnalysisContext)call.Operands[0];
            var first = (callee.IsStatic ? 1 : 2) + (call.OpCode == OpCode.Call ? 1 : 0);
            for (var i = first; i < call.Operands.Count && i - first < callee.Parameters.Count; i++)
                if (call.Operands[i] is LocalVariable copy && addresses.TryGetValue(copy, out var address)
                    && LocalVariables.GetCallParameterType(callee, call, i - first) is ByRefTypeAnalysisContext)
                {
                    if ((callee.Parameters[i - first].Attributes & System.Reflection.ParameterAttributes.Out) != 0)
                        outputCopies.Add((call, i, copy));
                    call.Operands[i] = new AddressOfOperand(address.Value);
                }
        }

        return outputCopies;
    }

    #endregion

    #region calls, dispatch, runtime structures, objects

    private void RunCallAndObjectRecovery()
    {
        var graph = Graph;

        // The alias replay surveys the typed graph (in its replay run it captures the frames it certified) and
        // completes before the struct operations read its certificates.
        var aliasProof = NativeAliasReplay.Survey(this);

        // Runtime checks and control-flow cleanup on the typed SSA graph.
        ImplicitRuntimeCheckRecovery.Run(this);
        NullCheckRemover.Run(this);
        ConstantBranchFolder.Run(this);
        RuntimeInitializationRecovery.Run(this);
        EqualityBranchInverter.Run(this);
        RelationalConstantCanonicalisation.Run(this);
        SignBitComparisonRecovery.Run(this);
        FloatSignMaskRecovery.Run(this);
        NullGuardedStoreFolding.Run(graph);
        EquivalentPhiRecovery.Run(graph);
        BooleanRegisterRecovery.Run(this);
        BooleanRegisterRecovery.NormalizeProvenBooleanPhiInputs(graph, AppContext.SystemTypes.SystemBooleanType);

        // Runtime metadata and generics.
        FieldAddressHelperRecovery.Run(this);
        if (DeclaringType is { } declaringType)
            StaticFieldAddressRecovery.Run(graph, declaringType, StaticFieldsOwner);
        GenericContextMethodRecovery.Run(this);
        // The join of a class with a helper's result that returns it (InitializedTypeInfo(method->klass)) is folded
        // before the class entries are read through it.
        GenericInitializerClassAliases.Run(this);
        FoldFieldTableLoadsIntoTheirEntries(graph);
        GenericContextMethodRecovery.RunClassEntries(this);
        RgctxEntryCensus.Record(this);
        OwnGenericStaticReferenceAccessRecovery.Run(this);
        // A generic type's .cctor reads its own class from method->klass (the class entries read through it): the
        // type on its own parameters, a class literal like the entries'.
        if (IsStatic && Name == ".cctor" && DeclaringType is { GenericParameters.Count: > 0 } owner)
        {
            var definitions = ClassPointerProvenance.BuildUniqueDefinitionMap(graph.Instructions);
            foreach (var row in definitions.Values.Where(row => row is { OpCode: OpCode.Move, Operands: [_, MemoryOperand] }
                         && ClassPointerProvenance.Describe(definitions, row.Operands[0], PointerSize, AppContext.MetadataVersion, AppContext.Binary.is32Bit) == "methodinfo-klass"))
                row.Operands[1] = AppContext.GetOrCreateGenericInstance(owner, owner.GenericParameters);
        }
        // Locals the class entries now define as a class are runtime classes, whose class-init state reads the
        // generator folds (a cctor_finished guard before a static read) and whose static data the field resolution
        // names (typing ran before these classes were known: a store, or a read inside an expression).
        LocalVariables.SeedRuntimeClassTypes(this, graph.Instructions);
        MetadataResolver.ResolveFieldOffsets(this, graph.Instructions);
        NamedMethodClassOrigins.Record(graph, DeclaringType);

        // Calls: the float-argument survey first, then dispatch; the interface markers captured with the graph are consumed here.
        GuardedReferenceFieldRecovery.PreserveDispatchFieldReceivers(this);
        FloatArgumentSurvey = VirtualDispatchRecovery.SurveyFloatArguments(graph, FloatingCallArgumentSurvey.ProducerProof(this));
        InterfaceDispatchRecovery.Run(this);
        // Calls of outlined interface invokers (slot, interface, receiver, arguments...), which Run reaches only after an inline dispatch.
        InterfaceDispatchRecovery.RunStandaloneHelperCalls(this);
        GenericStaticPropertyRecovery.Run(this);
        VirtualDispatchRecovery.Run(this);
        // A hierarchy test that branches (`as`, a cast) is matched with its guard on the target's depth while that is still
        // read from the class (the folding below makes it a constant); its boolean forms are matched further down.
        TypeHierarchyCheckRecovery.Run(graph, AppContext.MetadataVersion, AppContext.Binary.is32Bit);
        RuntimeClassMetadataFolding.Run(this);
        GenericVirtualDispatchRecovery.Run(this);
        DelegateInvokeRecovery.Run(this);
        RunSharedValueCalls();
        NativeSharedAggregateCallProof.ValidateReceivers(this);
        NativeSharedAggregateCallProof.Run(this);
        NativeHelperArityRecovery.Run(this);
        NativeReferenceIdentityRecovery.Run(this);
        NativeStackScalarArguments.Survey(this);
        VirtualDispatchRecovery.ReleaseStackArguments(graph);
        TailCallTermination.JoinUndefinedReturn(graph, this);
        TailCallTermination.JoinResolvedFloatingTailReturns(graph, this);
        CompareExchangeRecovery.Run(this);
        NativeCompareExchangeRecovery.Run(this);
        NativeArrayReceiverContracts.RestoreForRecoveredCalls(this);
        EarlyValueReceiverArity.Run(this);

        // A call into a fully shared body (SharedReferenceCallRecovery) is surveyed while its output-cell and method-info
        // setup rows are still its own: the survey retains them, the copy and constant inlining below would fold them.
        _sharedReferences = SharedReferenceCallRecovery.Capture(this);
        BindSharedResults();

        // Objects and types. The construction match needs the allocation's own local at the constructor call
        // (`mov rcx, rax` after the allocator is a register copy), so copies are propagated first.
        // A delegate's target method (a MethodDef usage slot loaded into a register) is read among the constructor call's
        // operands, so where a method was loaded, constants are propagated too; so too before an unbox, whose guard reads
        // the object's element_class where the compare names it.
        Simplifier.InlineLocals(graph);
        if (graph.Instructions.Any(row => row is { OpCode: OpCode.Move, Operands: [LocalVariable, MethodAnalysisContext] }
                or { OpCode: OpCode.Call, Operands: ["il2cpp_object_unbox" or "il2cpp_vm_object_unbox", ..] }))
            Simplifier.InlineConstants(graph, AppContext.MetadataVersion, AppContext.Binary.is32Bit);
        ObjectConstructionRecovery.Run(this);
        NativeConstructorFactoryRecovery.TryRecover(this);
        ObjectConstructionRecovery.Run(this, recoverBareAllocations: true);
        // A generic type's .cctor storing a new object into its own static: the store is matched by the constructor
        // call the construction recovery has just marked.
        OwnGenericStaticInitializerRecovery.Run(this);
        TypeHierarchyCheckRecovery.Run(this);
        HierarchyDepthGuardFolding.Run(this);
        ReadUnboxGuardClassesFromTheirType(graph);
        UnboxTypeRecovery.Run(this);
        RuntimeReflectionTypeRecovery.Run(this);
        RuntimeExceptionArgumentRecovery.Run(this);
        DeclaredMemberBaseTypes.Run(this, graph.Instructions);

        // Inline expansions refolded on the ISIL graph.
        InlinedAppendRefolding.Run(this);
        InlinedResetRefolding.Run(this);
        WriteBarrierRecovery.RemoveUnobservableHelperCalls(this);

        // Async and iterator helpers.
        DropOverwrittenMachineZeroing(graph);
        AsyncKickoffSeedRecovery.Run(this);
        AsyncReceiverFieldIdentity.Run(this);
        AsyncReceiverFieldAddresses.Run(this);
        AsyncProtectedReadTiming.Run(this);

        // Field addresses and guarded receivers.
        BooleanFieldAddressRecovery.Run(this);
        BooleanFieldAddressRecovery.RunCaptured(this);
        ConditionalFieldAddressRecovery.Run(this);
        FiniteFieldAddressRecovery.Run(this);
        GuardedReferenceFieldRecovery.ProtectCheckedInputTypes(graph);
        GuardedReferenceFieldRecovery.Run(this);
        GuardedReferenceFieldRecovery.PreserveCheckedReceivers(graph);
        GuardedReferenceFieldRecovery.FoldNullTypeTestGuards(graph);
        GuardedReferenceFieldRecovery.FoldCheckedViews(graph, Locals);

        NativeAliasReplay.Complete(this, aliasProof);
    }

    /// <summary>
    /// <see cref="SharedValueCallRecovery"/> reads a call into a fully shared body as the native call: the body's address
    /// as the target and the method info as the read of its usage slot (<c>mov r9, [rip+slot]</c>), where the lifter binds
    /// the call to the placeholder instance and lifts the slot to the method it names. It is handed that form; a call it
    /// leaves gets its binding and method back, or, where the method info's instance returns a struct, is bound to that
    /// instance with the result cell as its leading return buffer, or, where it returns a smaller value, kept for
    /// <see cref="BindSharedResults"/>.
    /// </summary>
    private void RunSharedValueCalls()
    {
        var native = new Lazy<List<Iced.Intel.Instruction>>(() => X86Utils.Iterate(this).ToList());
        var handed = new List<(Instruction Call, object Target, Instruction Load, MethodAnalysisContext Method)>();
        _sharedResults.Clear();
        foreach (var call in Graph.Instructions.Where(row => row is { OpCode: OpCode.Call, Operands: [ConcreteGenericMethodAnalysisContext { UnderlyingPointer: not 0 }, _, _, .., LocalVariable] }))
        {
            var shared = (ConcreteGenericMethodAnalysisContext)call.Operands[0];
            if (!shared.TypeGenericParameters.Concat(shared.MethodGenericParameters).All(type => type is { Namespace: "Unity.IL2CPP.Metadata", Name: "__Il2CppFullySharedGenericType" })
                || Graph.Instructions.Where(row => ReferenceEquals(row.Destination, call.Operands[^1])).ToList() is not [{ OpCode: OpCode.Move, Operands: [_, MethodAnalysisContext method] } load]
                || native.Value.FirstOrDefault(row => row.IP == load.Address) is not { IsIPRelativeMemoryOperand: true } read)
                continue;
            handed.Add((call, shared, load, method));
            call.Operands[0] = shared.UnderlyingPointer;
            load.Operands[1] = new MemoryOperand(null, null, (long)read.IPRelativeMemoryAddress, 0, 8);
        }

        SharedValueCallRecovery.Run(this);
        foreach (var (call, target, load, method) in handed)
        {
            if (load.Operands is [_, MemoryOperand])
                load.Operands[1] = method;
            if (call.Operands[0] is not ulong)
                continue;
            call.Operands[0] = target;
            // A struct the instance returns comes back through the cell after the arguments: the call takes the form of
            // the instance returning it through a leading buffer, which the frame passes read (its by-address arguments too).
            var cell = (method.IsStatic ? 2 : 3) + method.Parameters.Count;
            if (X64CallingConventionResolver.IsReturningAnOversizedStructure(method) && call.Operands.Count == cell + 2)
            {
                call.Operands.Insert(2, call.Operands[cell]);
                call.Operands.RemoveAt(cell + 1);
                call.Operands[0] = method;
            }
            else if (!method.IsVoid && call.Operands.Count == cell + 2)
                _sharedResults.Add((call, method, cell));
        }
    }

    /// <summary>
    /// A smaller value a shared call returns through its cell is the call's result where <see cref="SharedReferenceCallRecovery"/>
    /// has not taken the call: the cell it is written into is the call's destination.
    /// </summary>
    private void BindSharedResults()
    {
        foreach (var (call, method, cell) in _sharedResults.Where(item => !_sharedReferences!.Takes(item.Call)))
            if (Graph.Instructions.SingleOrDefault(row => ReferenceEquals(row.Destination, call.Operands[cell])) is { OpCode: OpCode.Move, Operands: [_, AddressOfOperand { Value: LocalVariable slot }] })
            {
                call.Operands[1] = slot;
                call.Operands.RemoveAt(cell);
                call.Operands[0] = method;
            }
        _sharedResults.Clear();
    }

    /// <summary>
    /// A kickoff zeroes its machine before seeding it (`movups [rsp+20h], xmm0` where the machine has awaiter fields). A
    /// zero store into the machine that later stores overwrite byte for byte before the <c>Start</c> call, read by nothing,
    /// seeds nothing; AsyncKickoffSeedRecovery names a slot's only store, so these stores go first.
    /// </summary>
    private void DropOverwrittenMachineZeroing(ISILControlFlowGraph graph)
    {
        foreach (var block in graph.Blocks)
            for (var at = 0; at < block.Instructions.Count; at++)
            {
                if (block.Instructions[at] is not { IsCall: true, Operands: [MethodAnalysisContext { Name: "Start" } start, ..] } call
                    || start.DeclaringType?.Namespace != "System.Runtime.CompilerServices")
                    continue;
                foreach (var operand in call.Operands)
                {
                    if (operand is not AddressOfOperand { Value: LocalVariable { Type: { IsValueType: true } machine } buffer }
                        || !ValueTypeStackBufferRecovery.TryGetStackOffset(buffer, out var from))
                        continue;
                    var size = MetadataResolver.EstimateStructSize(machine, PointerSize);
                    var to = from + size;
                    // Padding is no field's: nothing reads it.
                    var padding = Enumerable.Repeat(true, size).ToArray();
                    for (var offset = 0; offset < size; offset++)
                        if (MetadataResolver.FindValueFieldAtExactOffset(machine, offset) is { IsStatic: false } field)
                            for (var b = offset; b < Math.Min(size, offset + MetadataResolver.EstimateFieldSize(field, PointerSize)); b++)
                                padding[b] = false;
                    for (var i = 0; i < at; i++)
                    {
                        if (block.Instructions[i] is not { OpCode: OpCode.Move, Operands: [LocalVariable slot, 0UL or 0L or 0 or 0U] } zero
                            || !StoreExtent(zero, out var start0, out var end0) || start0 < from || end0 > to || IsRead(graph, slot))
                            continue;
                        var covered = Enumerable.Range(start0 - from, end0 - start0).Select(b => padding[b]).ToArray();
                        // A slot whose address is taken apart from the machine's (the builder's, for Start's receiver) is a local of its own.
                        for (var j = i + 1; j < at; j++)
                            if (block.Instructions[j] is { OpCode: OpCode.Move, Destination: LocalVariable later } store && !IsAddressed(graph, later)
                                && StoreExtent(store, out var s, out var e))
                                for (var b = Math.Max(s, start0); b < Math.Min(e, end0); b++)
                                    covered[b - start0] = true;
                        if (covered.All(b => b))
                        {
                            zero.OpCode = OpCode.Nop;
                            zero.Operands = new();
                        }
                    }
                }
            }

        bool StoreExtent(Instruction store, out int start, out int end)
        {
            end = start = 0;
            if (store.Destination is not LocalVariable slot || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out start)
                || !FrameAccessWidths.TryGetValue((store, 0), out var width) || width <= 0)
                return false;
            end = start + width;
            return true;
        }

        static bool IsAddressed(ISILControlFlowGraph graph, LocalVariable slot)
            => graph.Instructions.Any(row => row.Operands.Any(operand => operand is AddressOfOperand { Value: var value } && value == slot));

        static bool IsRead(ISILControlFlowGraph graph, LocalVariable slot) => graph.Instructions.Any(row => row.Operands.Skip(row.Destination == slot ? 1 : 0)
            .Any(operand => operand == slot || operand is AddressOfOperand { Value: var value } && value == slot
                || operand is MemoryOperand memory && (memory.Base == slot || memory.Index == slot) || operand is FieldReference { Local: var local } && local == slot));
    }

    /// <summary>
    /// In a kickoff that starts a machine on the frame (its own, or another's inlined), the builder Start is called on
    /// (`lea rcx,[rsp+28h]`, inside the machine at [rsp+20h]) is the machine's builder field, not a local of its own: else
    /// the task the kickoff returns is another builder's than the one MoveNext completes. Its store and every use of its address become that field's.
    /// </summary>
    private void FoldOwnMachineBuilder(ISILControlFlowGraph graph)
    {
        foreach (var call in graph.Instructions)
        {
            if (call is not { IsCall: true, Operands: [MethodAnalysisContext { Name: "Start" } start, .., AddressOfOperand { Value: LocalVariable { Type: { } machine } buffer }] }
                || start.DeclaringType?.Namespace != "System.Runtime.CompilerServices"
                || !ValueTypeStackBufferRecovery.TryGetStackOffset(buffer, out var from)
                || call.Operands.OfType<AddressOfOperand>().FirstOrDefault()?.Value is not LocalVariable { Type: { } builderType } builder || builder == buffer
                || !ValueTypeStackBufferRecovery.TryGetStackOffset(builder, out var at)
                || MetadataResolver.FindValueFieldAtExactOffset(machine, at - from) is not { IsStatic: false } field || field.FieldType.FullName != builderType.FullName)
                continue;
            foreach (var row in graph.Instructions)
                for (var i = 0; i < row.Operands.Count; i++)
                    if (row.Operands[i] == builder)
                        row.Operands[i] = new FieldReference(field, buffer, at - from) { ResolvedAgainst = machine };
                    else if (row.Operands[i] is AddressOfOperand { Value: var value } && value == builder)
                        row.Operands[i] = new AddressOfOperand(new FieldReference(field, buffer, at - from) { ResolvedAgainst = machine });
        }
    }

    /// <summary>
    /// The class whose static fields <paramref name="receiver"/> points at: its one definition loads
    /// <c>klass->static_fields</c> from a class that its copies name (what the metadata folding made of a class slot).
    /// </summary>
    private TypeAnalysisContext? StaticFieldsOwner(LocalVariable receiver)
    {
        var definitions = Graph.Instructions.Where(row => ReferenceEquals(row.Destination, receiver)).Take(2).ToList();
        if (definitions is not [{ OpCode: OpCode.Move, Operands: [_, MemoryOperand { Addend: >= 0 and <= uint.MaxValue } load] }]
            || !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)load.Addend, AppContext.MetadataVersion, AppContext.Binary.is32Bit))
            return null;
        var operand = load.Base;
        for (var seen = new HashSet<LocalVariable>(); operand is LocalVariable local && seen.Add(local);)
            operand = Graph.Instructions.Where(row => ReferenceEquals(row.Destination, local)).Take(2).ToList()
                is [{ OpCode: OpCode.Move, Operands: [_, var source] }] ? source : null;
        return operand as TypeAnalysisContext;
    }

    #endregion

    #region frame and value-type memory

    private void RunFrameRecovery()
    {
        var graph = Graph;

        // Native-memory proofs that are only valid on the graph as it is now.
        var unchangedMemory = HandlerNativeMemoryProof.ForUnchangedGraph(graph, KnownHelpers());

        // Protocol 1: retain the rows each recovery needs as roots before simplification and liveness run.
        using var frameHomes = FrameHomeReadRecovery.Prepare(this);
        using var composedArguments = MemoryComposedArgumentRecovery.Prepare(this);
        using var scalarMemory = MemoryScalarRecovery.Prepare(this);
        using var nullableUnboxes = NullableUnboxRecovery.Retain(this);
        using var sharedReferences = _sharedReferences!;
        using var handlerFrames = HandlerMutableFrameRecovery.Survey(this);
        handlerFrames.RecordNativeMethodInfoProof(this);
        handlerFrames.RecordNativeMemoryProof(unchangedMemory);
        using var handlerPointers = HandlerFramePointerEpochRecovery.RetainCandidates(graph, FrameAccessWidths, PointerSize);
        using var argumentFills = StraightLineArgumentFillRecovery.Retain(this);
        NativeFieldGetterRecovery.RunDirectReferences(this);
        NativeSelfReturnConsumerRecovery.Survey(this);
        NativeParameterCopyArgumentRecovery.Survey(this);
        NativeNamedAggregateConsumerRecovery.Prepare(this);
        var methodInfoProof = NativeReferenceMethodInfoProof.Create(this);
        var stackBoxes = StackBoxRecovery.Survey(this);

        // Protocol 3: the frame fills, spared from liveness until a recovery claims them.
        ValueTypeStackBufferRecovery.DiscoveredBuffers = null;
        var rereads = FrameStructRereads.Run(this);
        FrameStructZeroes.Run(this);
        var fills = ValueTypeStackBufferRecovery.SurveyFrameFills(this, out var composed);
        FrameStructFills.Survey(this, composed);
        FrameStructRereads.KeepSurveyed(rereads, fills, composed);
        ComposedFillConstants.Type(this, composed);
        FrameStructBoxes.Run(this);
        var tiled = TiledSlotSurvey.Survey(this);
        EarlyCapturedReturnRecovery.Run(this, fills);
        var structCopies = FrameStructCopies.Run(this);
        var frameRoots = new List<Instruction>(structCopies);
        NativeAggregateLanePairRecovery.RunBeforeSparing(this, NativeAggregateLanePairRecovery.Take(this), frameRoots);
        var spared = new List<Instruction>();
        var keptForSpared = new List<Instruction>();
        // The composed fills' tiles are frame stores too: a field store into a struct whose address alone is passed.
        var frameStores = fills.SelectMany(fill => fill.Stores).Concat(ValueTypeStackBufferRecovery.SplitLaneStores(fills))
            .Concat(composed.SelectMany(fill => fill.Tiles.Select(tile => tile.Move))).Concat(structCopies).Distinct().ToList();
        DeadCodeEliminator.RunSparingFrameStores(this, frameStores, spared, keptForSpared);
        NativePhysicalReturnCopyRecovery.Survey(this, spared);
        NativePhysicalReturnCopyRecovery.Run(this);
        var claimed = ClaimedReturnCopyStores;
        // An out struct copied into a by-value argument's slot: claimed before the argument fills take that slot's pointer.
        CallFrameOutputRecovery.Run(this);
        ValueTypeStackBufferRecovery.Run(this, fills, tiled, composed, claimed);
        ValueTypeStackBufferRecovery.RunLateArgumentFills(this, fills, claimed);
        ValueTypeStackBufferRecovery.RunLateComposedFills(this, composed, claimed);
        ValueTypeStackBufferRecovery.ClaimMemoryFills(this, composed, claimed);
        NativeIcallInputArguments.TypeSingleComponents(this, composed);
        DeadCodeEliminator.RemoveUnclaimed(graph, spared, claimed, keptForSpared, frameRoots);

        // Return buffers and copies through the frame.
        var frameWrites = HiddenReturnBufferRecovery.CaptureFrameWrites(this);
        HiddenReturnBufferRecovery.Run(this);
        HiddenReturnBufferRecovery.RecordDeletedFrameWrites(this, frameWrites);
        IndexedFrameCopyRecovery.Run(this);
        HeapReturnCopyRecovery.Run(this);
        NominalFrameReadRecovery.Run(this);

        // Frame aliasing and copies of whole values.
        EscapedFrameSlotAliasing.Run(this);
        if (Environment.GetEnvironmentVariable("CPP2IL_ESCSTORE") == "1")
            EscapedFrameSlotAliasing.RunStores(this);
        FrameRegionMemberAliasing.Run(this);
        var expansions = WideFieldCopyExpansion.Run(this);
        WideFieldCopyExpansion.NameWholeValues(this);
        WholeValueCopySurvey.Run(this);
        ChunkedValueCopyFolding.Run(this);
        PackedConstantStoreExpansion.Run(this);
        PackedFieldSliceRecovery.Run(this, graph.Instructions);
        NativePackedFrameSliceRecovery.Run(this, graph.Instructions);
        NativeByteFieldTestRecovery.Run(this, graph.Instructions);
        StaticAggregateCopyRecovery.Recover(this, graph.Instructions);
        SingleBooleanArgumentRecovery.Run(graph.Instructions, PointerSize);
        SingleReferenceComparisonRecovery.Run(graph.Instructions, PointerSize);
        WideFieldCopyExpansion.RevertUnfolded(expansions);
        WideFieldCopyExpansion.RemoveSelfCopies(this);

        // Native getters, setters, returned slices and zero values.
        NativeFieldGetterRecovery.Run(this);
        NativeFieldSetterPairRecovery.Run(this);
        NativeFamilyReferenceReadRecovery.Run(this);
        NativeReturnedFrameGetterRecovery.Run(this);
        NativeClosedReturnArgumentCopyRecovery.Run(this);
        NativeScalarZeroArgumentRecovery.Run(this);
        NativeScalarZeroCopyRecovery.Run(this);
        NativeZeroEdgeValueRecovery.Run(this);
        NativeFloatingZeroTailRecovery.Run(this);
        NativePairedArgumentSnapshotRecovery.Run(this);
        ScalarReceiverFillRecovery.Run(this);

        // Aggregate lanes.
        NativeAggregateLaneRecovery.Run(this);
        NativeAggregateLaneZeroRecovery.Run(this);
        NativeAggregateLaneBitcastRecovery.Run(this);
        NativeAggregateLaneConstantRecovery.Run(this);
        NativeAggregateLaneConstantPairRecovery.Run(this);
        NativeAggregateLaneConstructionRecovery.Run(this);
        NativeAggregateLaneParameterPairRecovery.Run(this);
        NativeAggregateLaneReturnedSliceRecovery.Run(this);
        NativeAggregateFactoryCaptureRecovery.Run(this);

        // The value model (its stages decide what runs).
        AggregateValueModel.Run(this, AppContext.ValueModel);
        AggregateReferenceTransport.Run(this);
        AggregateReferencePayloadViews.Run(this);
        AggregateScalarArithmeticViews.Run(this);

        // Exception handlers (need the exceptional entries and phis).
        HandlerCapturedFrameRecovery.Run(this);
        HandlerFramePointerEpochRecovery.Run(graph, FrameAccessWidths, PointerSize, provenNonClobber: unchangedMemory, retention: handlerPointers);

        // One simplification and liveness round while the retained rows are roots, then the retained recoveries apply.
        // The iterator dispatch specialisation reads the state copies this round replaces.
        IteratorDispatchValueSpecialization.Run(this);
        Simplifier.Simplify(this);
        DeadCodeEliminator.Run(this);
        frameHomes?.Apply();
        scalarMemory?.Apply(this);
        NullableUnboxRecovery.Run(this, nullableUnboxes);
        sharedReferences.Apply(this);
        handlerFrames.Apply(this, stackBoxes, KnownHelpers());
        StackBoxRecovery.Run(this, stackBoxes);
        NativeParameterCopyArgumentRecovery.Run(this);
        NativeNamedAggregateConsumerRecovery.Run(this);
        BoxedRootComparisonRecovery.Run(this);

        DroppedParameterCensus.Record(this, fills, ValueTypeStackBufferRecovery.DiscoveredBuffers ?? [],
            ValueTypeStackBufferRecovery.SurveyedFrameStores ?? []);
        FrameRootCensus.Record(this);
    }

    /// <summary>The runtime helpers the binary exports, by name (the key-function addresses that were found).</summary>
    private IReadOnlyDictionary<string, ulong> KnownHelpers()
    {
        var functions = AppContext.GetOrCreateKeyFunctionAddresses();
        return functions.GetType().GetProperties()
            .Where(property => property.PropertyType == typeof(ulong))
            .Select(property => (property.Name, Address: (ulong)property.GetValue(functions)!))
            .Where(helper => helper.Address != 0)
            .ToDictionary(helper => helper.Name, helper => helper.Address);
    }

    #endregion

    #region simplify, leave SSA, clean up

    private void Finish()
    {
        var graph = Graph;

        Simplifier.Simplify(this);
        // Class-init guards that the runtime class metadata folding of F made constant (on classes the generic passes named).
        ConstantBranchFolder.Run(this);
        StructOperationRecovery.Run(this);
        BoxedValueRecovery.PinBoxedValues(this);
        DeadCodeEliminator.Run(this);
        BoxedValueRecovery.RunUntypedSlots(this);

        // All producers of "$recovered-dispatch" and "$object-construction" (the box passes of G and H too) have run:
        // trim the native call operands.
        ManagedCallOperandRecovery.Run(graph);

        NativeAtomicAddRecovery.RunLate(this);
        NativeFieldGetterRecovery.RunLateDirectReferences(this);
        NativeReferenceMethodInfoProof.ApplyFinal(this);
        NativeZeroExtendedShiftRecovery.Run(this);
        UnproducedCopyElimination.Run(this);
        LocalAddressReadFolding.Run(graph, PointerSize);
        ArrayMemoryOperandRecovery.Run(graph);
        ArrayPointerRecovery.Run(this);
        ArrayPointerRecovery.NormalizeElementIndices(this);

        // GenerateIl reads no phi.
        SsaForm.Leave(graph, Locals);
        DominatorInfo = new DominatorInfo(graph);

        ConditionalCopyPlacement.Run(graph, ParameterLocals);
        TailDuplication.Run(this);
        DominatorInfo = new DominatorInfo(graph);
        FoldOwnMachineBuilder(graph);
        LocalVariables.RemoveUnused(this);
        ScaffoldReadCensus.Record(this);
    }

    /// <summary>
    /// The runtime's static-field-address helper is handed a class's field-table entry, klass->fields + n*sizeof(FieldInfo)
    /// (`mov rcx,[rax+80h]; add rcx,20h`); the class entries read that addition with the table's load folded into it
    /// (`Add v, [klass+80h], 20h`), as the constant inlining leaves it. Where a class loaded as a constant has its table read
    /// into a local, the additions to that local take the load.
    /// </summary>
    private void FoldFieldTableLoadsIntoTheirEntries(ISILControlFlowGraph graph)
    {
        if (Il2CppClassUsefulOffsets.GetFieldsOffset(AppContext.MetadataVersion, AppContext.Binary.is32Bit) is not { } fields)
            return;

        var single = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1).ToDictionary(rows => rows.Key, rows => rows.Single());
        foreach (var entry in graph.Instructions.Where(row => row is { OpCode: OpCode.Add, Operands: [LocalVariable, LocalVariable, ulong] }))
            if (single.GetValueOrDefault((LocalVariable)entry.Operands[1]) is { OpCode: OpCode.Move, CarriesASpellableConversion: false,
                    Operands: [_, MemoryOperand { Base: LocalVariable klass, Index: null } table] } && table.Addend == fields
                && single.GetValueOrDefault(klass) is { OpCode: OpCode.Move, Operands: [_, TypeAnalysisContext] })
                entry.Operands[1] = table;
    }

    /// <summary>
    /// An unbox guard compares the object's klass->element_class with the class's, read through the register its
    /// usage slot was loaded into (`cmp r8, [rdx+40h]`); the guard recovery reads the class from the memory operand's
    /// base. Where the class is a struct (no scalar payload, which the aliased-guard route takes), the base is the class.
    /// </summary>
    private void ReadUnboxGuardClassesFromTheirType(ISILControlFlowGraph graph)
    {
        if (!graph.Instructions.Any(row => row is { OpCode: OpCode.Call, Operands: ["il2cpp_object_unbox" or "il2cpp_vm_object_unbox", ..] }))
            return;

        var classLoads = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .Where(rows => rows.Count() == 1 && rows.Single() is { OpCode: OpCode.Move, Operands: [_, TypeAnalysisContext { IsValueType: true }] })
            .ToDictionary(rows => rows.Key, rows => (TypeAnalysisContext)rows.Single().Operands[1]);
        foreach (var row in graph.Instructions.Where(row => row.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual))
            for (var i = 1; i < row.Operands.Count; i++)
                if (row.Operands[i] is MemoryOperand { Base: LocalVariable klass, Index: null } read && classLoads.TryGetValue(klass, out var type)
                    && UnboxTypeRecovery.ScalarPayloadWidth(type, AppContext.Binary.is32Bit) == 0)
                    row.Operands[i] = new MemoryOperand(type, null, read.Addend, 0, read.ValueSize);
    }

    #endregion
}
