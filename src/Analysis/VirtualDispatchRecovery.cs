/*
 * Rewrites x64 indirect calls that jump through a receiver object's class vtable into direct
 * managed calls on the method that the slot resolves to. The public Run first runs the outlined
 * interface getter pass, then binds the internal Run to one method's context through callbacks.
 * For every IndirectCall, the internal Run proves the receiver, its type and the vtable slot,
 * resolves the slot with ResolveVTableMethod, rebuilds arguments with TryBuildArguments and
 * TryGetArgument, and rewrites the instruction's opcode and operands in place. All of these proofs
 * share one map of locals that have exactly one definition, built before any rewriting, and
 * ResolveAlias follows plain moves through it. Target loads become Nops only after every call has
 * been handled, and SurveyFloatArguments builds per-call xmm lane tables of the shape the internal
 * Run accepts as floatArguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using Register = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Holds no state between calls: every Run works on locals it builds for the given graph, apart
/// from the instructions and operands it mutates in place.
/// </summary>
public static class VirtualDispatchRecovery
{
    /// <summary>
    /// Number of argument positions carried in register operands (rcx, rdx, r8, r9 in
    /// TryGetArgument). Position 4 onward is read from stack operands starting at operand index 7.
    /// A hidden return buffer also uses up one of these positions.
    /// </summary>
    private const int CapturedArgumentRegisters = 4;

    /// <summary>Bounds the reaching-definition walk; dispatch proofs must stay cheap.</summary>
    private const int MaximumReachingDefinitionBlocks = 96;

    /// <summary>
    /// Returns true when either the outlined interface getter pass or the vtable rewrite changed
    /// the graph.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        // Runs first, so the dispatch rewrite sees the graph as this pass left it.
        var outlinedInterfaceChanged = OutlinedInterfaceGetterRecovery.Run(method);

        // The non-short-circuiting | makes the dispatch rewrite run even when the first pass
        // already reported a change. Each lambda closes over method, so the internal Run needs no
        // method context of its own. diagnosticContext is passed only while the census is enabled,
        // so census calls do nothing otherwise.
        return outlinedInterfaceChanged | Run(
            method.ControlFlowGraph,
            method.AppContext.MetadataVersion,
            method.AppContext.Binary.is32Bit,
            (type, slot) => ResolveVTableMethod(method, type, slot),
            address => NativeCallUtils.IsNoReturnCallInt3Stub(method, address),
            slot => ResolveObjectSlot(method, slot),
            method.ParameterLocals,
            method.FloatArgumentSurvey,
            null,
            UnresolvedIndirectCallCensus.Enabled ? method : null,
            FloatingCallArgumentSurvey.ImageLoadProof(method),
            type => type is GenericParameterTypeAnalysisContext generic
                ? GenericContextMethodRecovery.CallerReferenceClassBound(generic, method) is not null
                : IlGenerator.IsPlainReferenceType(type),
            (operand, definitions) => NominalReadType(
                operand,
                definitions,
                method.ParameterLocals,
                Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary),
                type => GenericContextMethodRecovery.CallerReferenceClassBound(type, method) is not null));
    }

    /// <summary>
    /// Works on any graph given the callbacks and returns true when at least one IndirectCall was
    /// rewritten. A null optional callback narrows recovery: without resolveObjectSlot the
    /// System.Object slot fallback for generic receivers is skipped, without nominalReadType no
    /// nominal receiver type is derived, and without imageLoadProof no floating literal is read
    /// from the image.
    /// </summary>
    internal static bool Run(
        ISILControlFlowGraph graph,
        float metadataVersion,
        bool is32Bit,
        Func<TypeAnalysisContext, int, MethodAnalysisContext?> resolveVTableMethod,
        Func<ulong, bool> isNoReturn,
        Func<int, MethodAnalysisContext?>? resolveObjectSlot = null,
        IReadOnlyList<LocalVariable>? parameterLocals = null,
        IReadOnlyDictionary<Instruction, LocalVariable[]>? floatArguments = null,
        Func<MethodAnalysisContext, bool>? usesHiddenReturnBuffer = null,
        MethodAnalysisContext? diagnosticContext = null,
        Func<ulong, MemoryOperand, TypeAnalysisContext, object?>? imageLoadProof = null,
        Func<TypeAnalysisContext, bool>? referenceStorageProof = null,
        Func<object, IReadOnlyDictionary<LocalVariable, Instruction>, TypeAnalysisContext?>? nominalReadType = null)
    {
        // Only 64-bit code is handled; the register names, pointer widths and stack operand layout
        // used below are those of x64.
        if (is32Bit)
            return false;
        // Defaults to the x64 test for an oversized structure return, which decides whether
        // argument position 0 is a hidden return buffer rather than an ordinary argument.
        usesHiddenReturnBuffer ??= X64CallingConventionResolver.IsReturningAnOversizedStructure;
        var changed = false;
        // Built once before any rewriting; a local defined more than once is absent, so every
        // chase through this map stops at ambiguous values. Entries point to live Instruction
        // objects, so rewrites made later in this loop are visible through it.
        var definitions = BuildUniqueDefinitionMap(graph);
        // Counter for checked_dispatch_N names; it only grows, so names stay distinct within one
        // run.
        var checkedGlobals = 0;
        HashSet<Instruction>? recoveredTargetLoads = null;
        // Every register name already used as a destination, so that a synthesised
        // checked_dispatch name never reuses an existing one.
        var catalogueNames = new HashSet<string>(graph.Instructions
            .Select(instruction => instruction.Destination).OfType<LocalVariable>()
            .Select(local => local.Register.Name), StringComparer.Ordinal);
        // Materialised up front so the loop can change opcodes and insert CastClass instructions
        // into blocks without disturbing the enumeration.
        var dispatches = graph.Instructions
            .Where(instruction => instruction.OpCode == OpCode.IndirectCall)
            .ToList();
        foreach (var instruction in dispatches)
        {
            // A tail-call marker among the operands changes how the call is terminated after
            // rewriting, and it is skipped when captured arguments are read.
            var tailCandidate = instruction.Operands.Contains("$tail-call-candidate");
            // Operand 0 is the call target and operand 1 the output; operands from index 2 are the
            // captured argument values, with stack arguments from index 7.
            var rawTarget = instruction.Operands[0];
            MemoryOperand targetMemory = default;
            // Requires the full captured operand layout and a target that resolves to
            // [base+addend] with no index. The base is either a local holding a loaded class
            // pointer, or a direct zero-offset read such as [[rcx]+addend]. Anything else, indexed
            // targets included, is not treated as a vtable dispatch and is left as it is.
            if (instruction.Operands.Count < 7
                || ResolveAlias(rawTarget, definitions) is not MemoryOperand resolved
                || resolved.Index != null
                || resolved.Base is not (LocalVariable or MemoryOperand { Index: null, Addend: 0, Base: not null }))
                continue;
            targetMemory = resolved;
            // Null when the class pointer is read inline as a nested memory operand rather than
            // through a local.
            var receiverLocal = targetMemory.Base as LocalVariable;
            // Census observations are recorded only when the addend lands on a vtable method
            // pointer, so unrelated indirect calls are not counted.
            var failureContext = IsVTableMethodPointer(targetMemory.Addend, metadataVersion, is32Bit) ? diagnosticContext : null;
            UnresolvedIndirectCallCensus.Observe(failureContext, instruction,
                "vtable-layout-candidate", "receiver argument not proven");
            // Maps each register name to the last captured local with that name. TryGetArgument
            // uses it when a position lies past the captured list.
            var captured = instruction.Operands.Skip(2).OfType<LocalVariable>()
                .GroupBy(local => local.Register.Name)
                .ToDictionary(group => group.Key, group => (object)group.Last());
            // Positional view of the same operands: index 0 is the first argument register, which
            // holds the receiver, index 1 the second, and so on.
            var capturedArguments = instruction.Operands.Skip(2).ToList();
            // The receiver is always argument position 0; without it no dispatch can be proven.
            if (!TryGetArgument(capturedArguments, captured, 0, false, definitions,
                    graph, instruction, parameterLocals, floatArguments, out var receiver))
                continue;
            // Published type of the receiver: a local's type, a field's type, or the element type
            // of a by-ref parameter slot.
            var receiverType = GetReceiverType(receiver, referenceStorageProof, parameterLocals);
            // Type carried by the class-pointer local itself, when that local was typed as a
            // runtime class. It is used only as a fallback receiver type.
            TypeAnalysisContext? variableExactType = (receiverLocal?.Type as RuntimeClassTypeAnalysisContext)?.RepresentedType;
            var nominalReceiverProven = false;
            // A previously typed projection must not overrule direct IL2CPP
            // field/index identity. When pointer formation moves to a transient,
            // written once and immediately consumed by this load, the allocation
            // identity has the same timing and may recover the nominal type.
            if (receiverType == null || ((receiver as LocalVariable) is { } receiverValue
                && definitions.TryGetValue(receiverValue, out var receiverDefinition)
                && receiverDefinition.PreservesReadTiming))
            {
                var nominalReceiverType = nominalReadType?.Invoke(receiver, definitions);
                // The nominal type is accepted only when all of these hold: it is a non-interface
                // reference type, it agrees with any type already published on the captured
                // receiver, the target and header reads are both pointer width, and the class
                // header is read from this same receiver.
                if (nominalReceiverType is { } nominalRead
                    && IsNominalReference(nominalRead, referenceStorageProof)
                    && !nominalRead.IsInterface
                    && (capturedArguments[0] is not LocalVariable capturedReceiver
                        || !capturedReceiver.IsReturnBuffer && !capturedReceiver.TypeFromSiblingSlotVersion
                            && NominalCaptureAccepts(capturedReceiver.Type, nominalRead))
                    && targetMemory.ValueSize == Il2CppRuntimeLayout.PointerSize(is32Bit)
                    && ClassHeaderReadWidth(targetMemory, definitions) == Il2CppRuntimeLayout.PointerSize(is32Bit)
                    && VTableBelongsToReceiver(targetMemory, receiver, definitions))
                {
                    // nominalReceiverProven later lets the exact captured receiver replace its
                    // resolved alias. When no class-pointer type exists, it also marks the
                    // receiver as proven by derivation.
                    receiverType = nominalRead;
                    nominalReceiverProven = true;
                }
            }
            // A receiver read from memory must come with pointer-width target and header reads; a
            // narrower read cannot be a class header or a vtable entry.
            if (receiver is MemoryOperand && receiverType != null
                && (targetMemory.ValueSize != Il2CppRuntimeLayout.PointerSize(is32Bit)
                    || ClassHeaderReadWidth(targetMemory, definitions) != Il2CppRuntimeLayout.PointerSize(is32Bit)))
                continue;
            // Prefers the receiver's own type and falls back to the class pointer's runtime class
            // type.
            var dispatchReceiverType = receiverType ?? variableExactType;
            // A negative slot means the addend lies before the vtable or is not pointer aligned.
            var slot = GetVTableSlot(targetMemory.Addend, metadataVersion, is32Bit);
            if (slot < 0)
                continue;
            // Resolution is tried only when a receiver type exists; the later proofs may still
            // supply a type and a target.
            var target = dispatchReceiverType == null ? null : resolveVTableMethod(dispatchReceiverType, slot);
            // An opaque root is a receiver local that is neither this nor a parameter, and whose
            // class header is read inline. Such receivers need one of the stronger proofs below
            // before any rewrite.
            var opaqueRootMethod = receiverLocal == null
                && receiver is LocalVariable { IsThis: false, ParameterIndex: < 0 } opaqueReceiver
                && (parameterLocals == null || !parameterLocals.Contains(opaqueReceiver));
            var handledByVTableMatch = false;
            TypeAnalysisContext? vtableProvenType = null;
            // Tried when the slot did not resolve or the receiver is opaque. It applies only to
            // the exact vtable method pointer shape, with a pointer-width header read taken from
            // this receiver.
            if ((target == null || opaqueRootMethod)
                && IsVTableMethodPointer(targetMemory.Addend, metadataVersion, is32Bit)
                && targetMemory.ValueSize == Il2CppRuntimeLayout.PointerSize(is32Bit)
                && ClassHeaderReadWidth(targetMemory, definitions) == Il2CppRuntimeLayout.PointerSize(is32Bit)
                && VTableBelongsToReceiver(targetMemory, receiver, definitions))
            {
                // VirtualCheckedReceiverProof.Find supplies a type for the receiver at this call.
                // That type is used only if the slot resolves on it to an instance method whose
                // declaring type the proven type is assignable to.
                var vtableProof = VirtualCheckedReceiverProof.Find(graph, instruction, receiver, definitions);
                if (vtableProof != null
                    && resolveVTableMethod(vtableProof, slot) is { } vtableTarget
                    && vtableTarget.DeclaringType is { } vtableSlotType
                    && !vtableTarget.IsStatic
                    && vtableProof.IsAssignableTo(vtableSlotType))
                {
                    // Taking this path later inserts a CastClass to the proven type before the
                    // call, and checks the call's result against the target's return type.
                    dispatchReceiverType = vtableProof;
                    vtableProvenType = vtableProof;
                    target = vtableTarget;
                    handledByVTableMatch = true;
                }
            }
            // Every proof failed to give a receiver type, so the dispatch stays indirect.
            if (dispatchReceiverType == null)
            {
                UnresolvedIndirectCallCensus.Observe(failureContext, instruction,
                    "vtable-layout-candidate", "no receiver type");
                continue;
            }
            // A typed receiver that is not a local with its own class-pointer local must be the
            // object the header is read from. Otherwise the type describes a different object.
            if (receiverType != null
                && !(receiver is LocalVariable && receiverLocal != null)
                && !VTableBelongsToReceiver(targetMemory, receiver, definitions))
                continue;
            // Opaque receivers are rewritten only under the checked-proof path or the
            // nominal-proof path.
            if (!handledByVTableMatch && !nominalReceiverProven && opaqueRootMethod)
                continue;
            // Remembered so that argument rebuilding demands value proof when a generic receiver
            // has a resolved target.
            var genericReceiverPublished =
                dispatchReceiverType is GenericParameterTypeAnalysisContext
                && target is not null;
            // A generic receiver with a resolved target still needs the exact vtable method
            // pointer shape, with pointer-width reads and a header read owned by this receiver.
            if (dispatchReceiverType is GenericParameterTypeAnalysisContext
                && target is not null
                && (!IsVTableMethodPointer(targetMemory.Addend, metadataVersion, is32Bit)
                    || targetMemory.ValueSize != Il2CppRuntimeLayout.PointerSize(is32Bit)
                    || ClassHeaderReadWidth(targetMemory, definitions) != Il2CppRuntimeLayout.PointerSize(is32Bit)
                    || !VTableBelongsToReceiver(targetMemory, receiver, definitions)))
            {
                // A class constraint gives metadata identity, but the
                // call still needs a runtime router or concrete vtable
                // load to become a checked CallVirt.
                UnresolvedIndirectCallCensus.Observe(failureContext, instruction,
                    "vtable-layout-candidate", "class-bound receiver/header ownership not proven");
                continue;
            }
            // With no bound match, a generic receiver's slot is looked up in System.Object's
            // vtable, whose slots every class inherits.
            if (target == null && dispatchReceiverType is GenericParameterTypeAnalysisContext)
                target = resolveObjectSlot?.Invoke(slot);
            // True when the receiver type came from a proof rather than from a published
            // class-pointer type. It tightens the return-type and argument checks below.
            var derivedReceiverProven = handledByVTableMatch
                || (nominalReceiverProven && variableExactType == null);
            // Last resort: take the receiver type from the return type of the direct call that
            // produced the receiver. The target is kept only if that type is assignable to the
            // slot's declaring type.
            if (target == null && IsVTableMethodPointer(targetMemory.Addend, metadataVersion, is32Bit))
            {
                var derivedType = ProducedReceiverType(receiver, targetMemory, definitions);
                if (derivedType != null)
                {
                    target = resolveVTableMethod(derivedType, slot);
                    var slotType = target?.DeclaringType;
                    if (slotType is null || !derivedType.IsAssignableTo(slotType))
                        target = null;
                    // Derivation counts as proven only when it produced a target.
                    derivedReceiverProven = target is not null;
                }
            }
            // Unresolved slots are recorded and logged, and the call is left untouched.
            if (target == null)
            {
                UnresolvedIndirectCallCensus.Observe(failureContext, instruction,
                    "vtable-layout-candidate", $"unresolved slot {slot} on {dispatchReceiverType.FullName}");
                Logger.VerboseNewline($"Could not resolve virtual slot {slot} on {dispatchReceiverType.FullName}.", nameof(VirtualDispatchRecovery));
                continue;
            }
            // A struct-returning target is not rewritten when derivedReceiverProven is set, that
            // is, on the checked path, on nominal proof without a class-pointer type, or when the
            // type came from a producing call.
            if (derivedReceiverProven && IsStruct(target.ReturnType))
                continue;
            // The checked path must also agree with how the call's result is used.
            if (handledByVTableMatch && !VirtualCheckedReceiverProof.ResultMatches(instruction, target.ReturnType))
                continue;
            // Argument values must be proven when the header is read inline, when the receiver was
            // derived, or when a generic receiver has a target. Otherwise captured register values
            // are taken as they stand, except for stack positions.
            if (!TryBuildArguments(target, capturedArguments, captured, definitions,
                    graph, instruction, parameterLocals, floatArguments,
                    usesHiddenReturnBuffer, imageLoadProof, receiverLocal == null || derivedReceiverProven || genericReceiverPublished, out var arguments, out var leadingReturnBuffer))
            {
                UnresolvedIndirectCallCensus.Observe(failureContext, instruction,
                    "vtable-layout-candidate", "arguments not proven for " + target.FullNameWithSignature);
                Logger.VerboseNewline($"Could not reconstruct arguments for {target.FullName}.", nameof(VirtualDispatchRecovery));
                continue;
            }
            // The captured receiver local itself becomes argument 0, instead of the source its
            // alias resolves to, in two cases: when nominal proof exists, or when the local is a
            // direct copy from memory, a field or an element with no conversion.
            if (capturedArguments[0] is LocalVariable exactReceiver)
            {
                var preservedAlias = definitions.TryGetValue(exactReceiver, out var exactDefinition)
                    && exactDefinition.OpCode == OpCode.Move
                    && !exactDefinition.CarriesASpellableConversion
                    && exactDefinition.Operands[1] is MemoryOperand or FieldReference or ElementReference;
                if (nominalReceiverProven || preservedAlias)
                {
                    arguments[0] = exactReceiver;
                    if (preservedAlias)
                    {
                        // When the class pointer is read from [source], and source aliases the
                        // receiver, that read is repointed to the exact receiver local. The header
                        // read and the call then name the same value.
                        if (receiverLocal != null
                            && definitions.TryGetValue(receiverLocal, out var exactProducer)
                            && exactProducer.OpCode == OpCode.Move
                            && exactProducer.Operands[1] is MemoryOperand exactObserved
                            && exactObserved.Index == null
                            && exactObserved.Addend == 0
                            && exactObserved.ValueSize == Il2CppRuntimeLayout.PointerSize(is32Bit)
                            && exactObserved.Base != null
                            && Equals(ResolveAlias(exactObserved.Base, definitions), receiver))
                        {
                            // The operand is changed and then stored back into the operand list,
                            // so the instruction holds the updated base.
                            exactObserved.Base = exactReceiver;
                            exactProducer.Operands[1] = exactObserved;
                        }
                        // Marks the copy so that ResolveAlias and ValueProof stop at it from now
                        // on, including for later dispatches in this loop.
                        exactDefinition.PreservesReadTiming = true;
                    }
                }
            }
            // Derived receivers require every argument to be proven, with no unversioned fallback.
            // No argument may come from another indirect call, or from a call whose first operand
            // is not a resolved method.
            if (derivedReceiverProven)
            {
                var selectedProof = new ValueProof(graph, parameterLocals);
                if (arguments.Any(argument => !selectedProof.Proves(argument, definitions, false)
                    || (argument is LocalVariable exact && definitions.TryGetValue(exact, out var producer)
                        && (producer.OpCode == OpCode.IndirectCall || producer.OpCode == OpCode.Call && producer.Operands[0] is not MethodAnalysisContext))))
                    continue;
            }
            // Only a receiver that is read from memory and published as a generic parameter stores
            // that parameter type on the instruction as BoxedReceiverType.
            if (receiver is MemoryOperand && receiverType is GenericParameterTypeAnalysisContext)
                instruction.BoxedReceiverType = receiverType;
            // A non-void target is rewritten only when the call had an output local to receive the
            // result.
            var returnsVoid = target.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
            if (returnsVoid || instruction.Operands[1] is LocalVariable)
            {
                // On the checked path, the receiver is cast to the proven type into a fresh local
                // placed right before the call, and that local is passed as the receiver. Names
                // are tried as checked_dispatch_0, checked_dispatch_1 and so on until one is not
                // in the catalogue.
                if (handledByVTableMatch)
                {
                    string checkedName;
                    do
                    {
                        checkedName = "checked_dispatch_" + checkedGlobals++;
                    } while (!catalogueNames.Add(checkedName));
                    // Register version -1 marks the new local as unversioned.
                    var checkedReceiver = new LocalVariable(checkedName, new Register(null, checkedName, -1), vtableProvenType!);
                    var checkedBlock = graph.FindBlockByInstruction(instruction)!;
                    checkedBlock.Instructions.Insert(checkedBlock.Instructions.IndexOf(instruction),
                        new Instruction(-1, OpCode.CastClass, checkedReceiver, receiver, vtableProvenType!));
                    arguments[0] = checkedReceiver;
                }
                // New operand layout: the resolved method, then the output if any, then the
                // arguments in ABI order, then a recovered-dispatch marker.
                var newOperands = new List<object> { target };
                if (!returnsVoid)
                {
                    if (instruction.Operands[1] is not LocalVariable output)
                        continue;
                    // An output that already has a type keeps it; only an untyped output takes the
                    // target's return type.
                    output.Type ??= target.ReturnType;
                    newOperands.Add(output);
                }
                newOperands.AddRange(arguments);
                newOperands.Add("$recovered-dispatch");
                // Void targets become CallNoReturn and all others Call. The same instruction
                // object is reused, so the definition map and block lists still refer to it.
                instruction.OpCode = returnsVoid ? OpCode.CallNoReturn : OpCode.Call;
                instruction.Operands = newOperands;
                // Trailing stack-argument preservation needs the complete
                // nominal parameter list. Keep the supported register case
                // precise by limiting this shape to reference parameters.
                if (leadingReturnBuffer
                    && target.Parameters.All(parameter => IlGenerator.IsPlainReferenceType(parameter.ParameterType)))
                {
                    // Recorded only when every parameter is a plain reference type. The second
                    // flag is set only when there is at least one such parameter.
                    instruction.NativeLeadingReturnBufferTarget = target;
                    instruction.NativeLeadingReturnBufferReferenceArgumentsOnly = target.Parameters.Count > 0;
                }
                // The class load feeding the target is only queued here, because later dispatches
                // may still resolve through its definition.
                CollectRecoveredTargetLoad(rawTarget, targetMemory, definitions, ref recoveredTargetLoads);
                // A tail-call candidate is terminated as a tail call. Otherwise the first later
                // call to a no-return stub, and the rest of the block after it, are dropped.
                if (tailCandidate)
                    TailCallTermination.Terminate(graph, instruction, returnsVoid);
                else
                    RemoveNativeFallback(graph, instruction, isNoReturn);
                changed = true;
            }
        }
        // Cleanup runs once after all calls. Truncation and tail termination may leave blocks
        // unreachable, and the queued target loads are now dead.
        if (changed)
        {
            graph.RemoveUnreachableBlocks();
            if (recoveredTargetLoads != null)
                RemoveRecoveredTargetLoads(recoveredTargetLoads);
        }
        return changed;
    }

    /// <summary>
    /// Converts a class-relative addend into a vtable slot index, or -1 when
    /// the addend does not address a slot.
    /// </summary>
    internal static int GetVTableSlot(long addend, float metadataVersion, bool is32Bit)
    {
        // Without a known vtable offset for this metadata version and width, no addend maps to a
        // slot.
        if (Il2CppClassUsefulOffsets.GetVtableOffset(metadataVersion, is32Bit) is not { } vtableOffset)
            return -1;
        // relative is the byte offset into the vtable; it must be non-negative and pointer
        // aligned.
        var relative = addend - vtableOffset;
        var pointerSize = Il2CppRuntimeLayout.PointerSize(is32Bit);
        var slotSize = Il2CppRuntimeLayout.VTableSlotSize(is32Bit);
        if (relative < 0 || relative % pointerSize != 0) return -1;
        // An offset one pointer past a slot start is folded back onto that slot. For example, with
        // 8-byte pointers and 16-byte slots, relative 24 becomes 16 and gives slot 1, relative 32
        // gives slot 2 directly, and relative 12 is rejected as unaligned.
        if (relative % slotSize != 0 && relative % pointerSize == 0)
        {
            relative -= pointerSize;
        }
        if (relative < 0) return -1;
        return (int)(relative / slotSize);
    }

    /// <summary>
    /// Stricter than GetVTableSlot: only the first word of a slot qualifies. With 16-byte slots,
    /// relative 24 is false here but still maps to slot 1 there.
    /// </summary>
    internal static bool IsVTableMethodPointer(long addend, float metadataVersion, bool is32Bit)
    {
        return Il2CppClassUsefulOffsets.GetVtableOffset(metadataVersion, is32Bit) is { } vtableOffset
            && addend >= vtableOffset
            && (addend - vtableOffset) % Il2CppRuntimeLayout.VTableSlotSize(is32Bit) == 0;
    }

    /// <summary>
    /// Removes the captured stack arguments from every indirect call in one
    /// graph and reports whether anything changed.
    /// </summary>
    public static bool ReleaseStackArguments(ISILControlFlowGraph graph)
    {
        // Stack argument operands sit at index 7 onward, one per captured stack argument.
        var changed = false;
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.CapturedStackArguments != 0)
            {
                // Operands are removed only while the instruction is still an indirect call with
                // all of them present. The count is cleared in every case, so TryGetStackArgument
                // finds no stack arguments afterwards.
                if (instruction.OpCode == OpCode.IndirectCall
                    && instruction.Operands.Count >= 7 + instruction.CapturedStackArguments)
                {
                    instruction.Operands.RemoveRange(7, instruction.CapturedStackArguments);
                    changed = true;
                }
                instruction.CapturedStackArguments = 0;
            }
        }
        return changed;
    }

    private static void CollectRecoveredTargetLoad(
        object rawTarget,
        MemoryOperand targetMemory,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ref HashSet<Instruction>? loads)
    {
        // Only a target local whose single definition is a Move of exactly the resolved memory
        // operand is queued. A load reached through further aliases is left alone.
        if (rawTarget is not LocalVariable target
            || !definitions.TryGetValue(target, out var load)
            || load.OpCode != OpCode.Move
            || load.Operands.Count < 2
            || load.Operands[1] is not MemoryOperand loadedMemory
            || !Equals(loadedMemory, targetMemory))
            return;

        (loads ??= new()).Add(load);
    }

    /// <summary>
    /// Loads become Nop with no operands and stay in place; they are not removed from their blocks.
    /// </summary>
    private static void RemoveRecoveredTargetLoads(HashSet<Instruction> loads)
    {
        foreach (var load in loads)
        {
            load.OpCode = OpCode.Nop;
            load.Operands = new();
        }
    }

    /// <summary>
    /// Gives the published type for a local (possibly null), a field reference or a field context.
    /// An 8-byte read through a by-ref parameter gives its element type only for a non-interface
    /// reference type. That is checked by the proof callback or, without one, by requiring a
    /// non-generic plain reference type. Anything else gives null.
    /// </summary>
    private static TypeAnalysisContext? GetReceiverType(
        object receiver,
        Func<TypeAnalysisContext, bool>? referenceStorageProof,
        IReadOnlyList<LocalVariable>? parameterLocals)
        => receiver switch
        {
            LocalVariable { Type: var type } => type,
            FieldReference field => field.Field.FieldType,
            FieldAnalysisContext field => field.FieldType,
            MemoryOperand { Index: null, Addend: 0, ValueSize: 8, Base: LocalVariable { Type: ByRefTypeAnalysisContext by, ParameterIndex: var parameterIndex } baseLocal }
                when (parameterIndex >= 0 || (parameterLocals != null && parameterLocals.Contains(baseLocal)))
                && !by.ElementType.IsInterface
                && (referenceStorageProof != null
                    ? referenceStorageProof(by.ElementType)
                    : by.ElementType is not GenericParameterTypeAnalysisContext && IlGenerator.IsPlainReferenceType(by.ElementType))
                => by.ElementType,
            _ => null
        };

    /// <summary>
    /// Derives the nominal type of a value from how it was read. It chases single-definition moves,
    /// field reads and element reads until it reaches a trusted root: this, a parameter, a
    /// static-rooted field, a resolved call or a located field or element. Anything it cannot tie
    /// to exact metadata gives null.
    /// </summary>
    internal static TypeAnalysisContext? NominalReadType(
        object? operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyList<LocalVariable>? parameterLocals,
        long firstArrayItemOffset,
        Func<TypeAnalysisContext, bool>? genericReferenceProof = null)
    {
        return Resolve(operand, new());
        // visited guards against cycles in the definition chain; a value met a second time gives
        // null.
        TypeAnalysisContext? Resolve(object? value, HashSet<object> visited)
        {
            if (!visited.Add(value!))
                return null;
            // Only field reads of width 0 or 8 qualify, with either no origin or a plain unscaled
            // 8-byte memory origin.
            if (value is FieldReference
                {
                    NativeWidth: 0 or 8,
                    Origin: null or { Index: null, Scale: 0, ValueSize: 8 }
                } reference)
            {
                // A statically rooted reference is trusted only at offset 0.
                if (reference.IsStaticRooted)
                    return reference.Offset == 0 ? reference.Field.FieldType : null;
                // A non-zero offset requires the parent's field at that offset
                // to be the same metadata field.
                if (reference.Local is { } parent
                    && Resolve(parent, visited) is { } parentType
                    && SameProjectionType(parent.Type, parentType)
                    && (reference.Offset == 0
                        || (reference.Parent == null
                            && reference.Field.BackingData is { } rootBackingData
                            && MetadataResolver.FindFieldAtOffset(parentType, reference.Offset) is { } rootedField
                                && ReferenceEquals(rootedField.BackingData, rootBackingData)
                            && SameProjectionType(rootedField.FieldType, reference.Field.FieldType))))
                    return reference.Field.FieldType;
                // Any other field reference, including one whose parent type cannot be proven,
                // gives null.
                return null;
            }
            // Return buffers and locals typed from a sibling slot version never yield a type here.
            if (value is LocalVariable
                {
                    IsReturnBuffer: false,
                    TypeFromSiblingSlotVersion: false,
                    Type: var type,
                    ParameterIndex: var parameterIndex,
                    IsThis: var isReceiver
                } local)
            {
                // this, parameters and listed parameter locals report their published type
                // directly.
                var trustedParameter = isReceiver || parameterIndex >= 0
                    || parameterLocals?.Contains(local) == true;
                if (trustedParameter) return type;
                // Without a single definition nothing further can be proven.
                if (!definitions.TryGetValue(local, out var definition)) return null;
                // Chase only a width-exact storage/ABI producer.
                if (definition is { OpCode: OpCode.Move, Operands.Count: 2 }
                    && definition.WidthExtension == null
                    && definition.NumericConversion == null
                    && Resolve(definition.Operands[1], visited) is { } producedType)
                    return producedType;
                // A resolved call's result takes the return type that GetCallReturnType gives for
                // this call site.
                if (definition.OpCode == OpCode.Call && definition.Operands[0] is MethodAnalysisContext helper)
                    return LocalVariables.GetCallReturnType(helper, definition);
                // LocateField and LocateElement carry the produced type as operand 2. It is
                // accepted only when their base operand itself resolves.
                if (definition.OpCode is OpCode.LocateField or OpCode.LocateElement
                    && definition.Operands.Count == 3
                    && definition.Operands[2] is TypeAnalysisContext produced
                    && Resolve(definition.Operands[1], visited) != null)
                    return produced;
            }
            // An 8-byte memory read is typed from the type of its base.
            if (value is MemoryOperand { Base: { } derivedBase, ValueSize: 8 } derived)
            {
                var parentType = Resolve(derivedBase, visited);
                // A base local must publish a type that matches the resolved one.
                if (parentType != null && (derivedBase as LocalVariable is not { } baseLocal
                        || SameProjectionType(baseLocal.Type, parentType)))
                {
                    // Array reads must address a reference element in pointer-sized steps. For
                    // example, with first item offset F and 8-byte pointers, addend F+16 with no
                    // index and scale 0 gives element 2, while F+4, or an index scaled by anything
                    // but 8, gives null.
                    if (parentType is SzArrayTypeAnalysisContext array)
                    {
                        if (!IsNominalReference(array.ElementType, genericReferenceProof)
                            || derived.Addend < firstArrayItemOffset
                            || (derived.Addend - firstArrayItemOffset) % Il2CppRuntimeLayout.PointerSize(false) != 0
                            || (derived.Index is null ? derived.Scale != 0
                                : derived.Scale != Il2CppRuntimeLayout.PointerSize(false)))
                            return null;
                        return array.ElementType;
                    }
                    // A raw memory fact requires an exact field identity.
                    return derived.Index == null
                        && derived.Scale == 0
                        && IsNominalReference(parentType)
                            ? MetadataResolver.FindFieldAtOffset(parentType, derived.Addend)?.FieldType
                            : null;
                }
            }
            // Literals and every other shape have no nominal type.
            return null;
        }
    }

    /// <summary>
    /// An untyped capture accepts any proven type; a typed one must match it structurally.
    /// </summary>
    internal static bool NominalCaptureAccepts(
        TypeAnalysisContext? published,
        TypeAnalysisContext proven)
        => published == null || SameProjectionType(published, proven);

    /// <summary>
    /// Compares two type projections by structure. They match when they are the same object, or
    /// when their type codes agree and then their array elements match, their generic parameter
    /// index and owner match, their generic definition and arguments match, or they are plain types
    /// with the same definition from the same assembly object.
    /// </summary>
    private static bool SameProjectionType(TypeAnalysisContext? published, TypeAnalysisContext proven)
    {
        if (ReferenceEquals(published, proven))
            return true;
        // Differing type codes never match, for example CLASS against GENERICINST.
        if (published == null || published.Type != proven.Type)
            return false;
        if (published is SzArrayTypeAnalysisContext publishedArray
            && proven is SzArrayTypeAnalysisContext provenArray)
            return SameProjectionType(publishedArray.ElementType, provenArray.ElementType);
        if (published is GenericParameterTypeAnalysisContext publishedParameter
            && proven is GenericParameterTypeAnalysisContext provenParameter)
            return publishedParameter.Index == provenParameter.Index
                && ReferenceEquals(publishedParameter.Owner, provenParameter.Owner);
        if (published is GenericInstanceTypeAnalysisContext publishedInstance
            && proven is GenericInstanceTypeAnalysisContext provenInstance)
        {
            // Arguments are compared pairwise by position, only after the counts agree.
            return SameProjectionType(publishedInstance.GenericType, provenInstance.GenericType)
                && publishedInstance.GenericArguments.Count == provenInstance.GenericArguments.Count
                && publishedInstance.GenericArguments
                    .Select((argument, index) => SameProjectionType(argument, provenInstance.GenericArguments[index]))
                    .All(same => same);
        }
        // Any other wrapped type, or a type without a definition, matches only as the same object.
        return published is not WrappedTypeAnalysisContext
            && proven is not WrappedTypeAnalysisContext
            // Use the existing cross-load projection identity rather than
            // declaring namespace/name strings.
            && published.Definition != null
            && published.Definition == proven.Definition
            && ReferenceEquals(published.DeclaringAssembly, proven.DeclaringAssembly);
    }

    /// <summary>
    /// Distinguish an object-like nominal reader type from value/scalar
    /// carriers. <c>ValueType</c> is deliberately only an interface/base,
    /// so robust IL2CPP object inference must ask this final fact rather
    /// than testing for exact identity with that base.
    /// </summary>
    private static bool IsNominalReference(
        TypeAnalysisContext type,
        Func<TypeAnalysisContext, bool>? genericReferenceProof = null)
        => type is GenericParameterTypeAnalysisContext
            ? genericReferenceProof?.Invoke(type) ?? false
            : IlGenerator.IsPlainReferenceType(type)
                && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
                    or Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY
                    or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST;

    /// <summary>
    /// When the class header read belongs to a receiver produced by a direct
    /// call, derive the receiver's type from that call's return type, bounded
    /// by the receiver's published type.
    /// </summary>
    private static TypeAnalysisContext? ProducedReceiverType(
        object receiver, MemoryOperand target, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // The vtable must be read through a local loaded by an 8-byte Move from [readBase] with no
        // index and no offset, where readBase aliases this receiver.
        if (target.ValueSize != 8 || target.Base is not LocalVariable baseLocal
            || !definitions.TryGetValue(baseLocal, out var load) || load is not
            {
                OpCode: OpCode.Move,
                Operands: [_, MemoryOperand { Index: null, Addend: 0, ValueSize: 8, Base: { } readBase }]
            }
            || !Equals(ResolveAlias(readBase, definitions), receiver))
            return null;
        // The receiver must have a published type and a single definition that is a call to a
        // resolved non-void method.
        if (receiver is LocalVariable traitLocal && traitLocal.Type is { } exactType
            && definitions.TryGetValue(traitLocal, out var producer) && producer is
                { OpCode: OpCode.Call, Operands: [MethodAnalysisContext { ReturnType.Type: not Il2CppTypeEnum.IL2CPP_TYPE_VOID }, ..] })
        {
            var returned = LocalVariables.GetCallReturnType((MethodAnalysisContext)producer.Operands[0], producer);
            // The call's return type is used only if it is a reference type, not an interface, and
            // assignable to the published type. For example, a receiver published as a base class
            // but produced by a call returning a derived class resolves the slot on the derived
            // class.
            return returned is { IsValueType: false, IsInterface: false } && returned.IsAssignableTo(exactType)
                ? returned
                : null;
        }
        return null;
    }

    /// <summary>
    /// Accepts two class-header shapes: [[r]+slot] read inline, or a slot read through a local
    /// loaded from [r]. In both, r is compared with the receiver after alias resolution.
    /// </summary>
    private static bool VTableBelongsToReceiver(
        MemoryOperand vtableAccess, object receiver, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (vtableAccess.Base is MemoryOperand
            {
                Index: null,
                Addend: 0,
                Base: { } directBase
            })
            return Equals(ResolveAlias(directBase, definitions), receiver);

        if (vtableAccess.Base is not LocalVariable loaded
            || !definitions.TryGetValue(loaded, out var definition)
            || definition.OpCode != OpCode.Move
            || definition.Operands.Count < 2)
            return false;

        return definition.Operands[1] is MemoryOperand
            {
                Index: null,
                Addend: 0,
                Base: { } header
            } && Equals(ResolveAlias(header, definitions), receiver);
    }

    /// <summary>
    /// Width of the read that fetched the class pointer, or 0 when that read cannot be seen.
    /// Callers compare the result with the pointer size, so 0 always fails.
    /// </summary>
    private static int ClassHeaderReadWidth(
        MemoryOperand target, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        return target.Base switch
        {
            MemoryOperand header => header.ValueSize,
            LocalVariable loaded when definitions.TryGetValue(loaded, out var load)
                && load.OpCode == OpCode.Move
                && load.Operands.Count >= 2
                && load.Operands[1] is MemoryOperand header
                => header.ValueSize,
            _ => 0,
        };
    }

    /// <summary>
    /// Looks the slot up in this order: the metadata vtable entry, then a unique method with that
    /// slot on the receiver type, then a unique declaration on the nearest ancestor. For receivers
    /// that are not generic instances, the result is lifted to an accessible declaration or
    /// forwarder. A generic instance result is closed over the instance's arguments.
    /// </summary>
    internal static MethodAnalysisContext? ResolveVTableMethod(
        MethodAnalysisContext method,
        TypeAnalysisContext receiverType,
        int slot,
        Func<MethodAnalysisContext, int, bool>? nativeForwarder = null)
    {
        // A generic parameter resolves through the caller's reference class bound; without a bound
        // there is nothing to look up.
        if (receiverType is GenericParameterTypeAnalysisContext genericReceiver)
        {
            var boundType = GenericContextMethodRecovery.CallerReferenceClassBound(genericReceiver, method);
            if (boundType == null)
                return null;
            receiverType = boundType;
        }

        // A constrained generic dispatch must retain its type arguments when
        // binding the selected callee. Closed receivers retain ordinary import
        // identity. The definition owns the metadata vtable; only the chosen
        // method's final declaring projection adds owner arguments.
        GenericInstanceTypeAnalysisContext? declaring = null;
        // The generic definition owns the vtable; the instance is kept so the result can be closed
        // at the end.
        if (receiverType is GenericInstanceTypeAnalysisContext instance)
        {
            declaring = instance;
            receiverType = instance.GenericType;
        }
        var methods = receiverType.Definition?.VTable;
        MethodAnalysisContext? direct = null;
        // A slot past the vtable's end gives no direct entry.
        if (methods != null && slot < methods.Length)
            direct = method.AppContext.ResolveContextForMethod(methods[slot]);
        if (direct == null)
        {
            // Take(2) detects ambiguity: two methods claiming the slot count as no match.
            var matches = receiverType.Methods
                .Where(candidate => candidate.VTableSlot == slot)
                .Take(2)
                .ToList();
            if (matches.Count == 1)
                direct = matches[0];
        }

        // Otherwise accept a unique declaration of the same slot on an ancestor.
        if (direct == null && methods != null && slot < methods.Length)
        {
            // Walks ancestors only when a vtable exists and covers the slot. Ancestors with zero
            // or several declarations of the slot are passed over.
            for (var baseType = receiverType.BaseType;
                 baseType != null && direct is null;
                 baseType = baseType.BaseType)
            {
                var matches = baseType.Methods
                    .Where(candidate => candidate.VTableSlot == slot)
                    .Take(2)
                    .ToList();
                if (matches.Count == 1)
                    direct = matches[0];
            }
        }

        // Declaration lifting and forwarder lifting apply only when the receiver is not a generic
        // instance.
        if (direct != null && declaring == null)
            direct = ResolveSlotDeclaration(method, direct);
        // A supplied nativeForwarder callback decides instead of the binary check. Without one,
        // HasNativeVirtualForwarder reads the wrapper's machine code.
        if (direct != null && declaring == null)
            // A protected base slot remains opaque metadata. Use the
            // declarer's public forwarding method only when its emitted
            // body is the same native virtual dispatch, otherwise keep that
            // already-verified slot.
            direct = PickAccessibleForwarder(method, direct, receiverType.Methods,
                wrapper => nativeForwarder?.Invoke(wrapper, slot)
                    ?? HasNativeVirtualForwarder(method, wrapper, slot)) ?? direct;
        // Already concrete methods, and results for receivers that are not generic instances,
        // return unchanged.
        if (direct == null || declaring == null || direct is ConcreteGenericMethodAnalysisContext)
            return direct;
        // The method is closed only when its declaring type's generic parameter count equals the
        // instance's argument count; otherwise the open method is returned.
        return (direct.DeclaringType?.GenericParameters.Count ?? 0) == declaring.GenericArguments.Count
            ? direct.MakeConcreteGenericMethod(declaring.GenericArguments, Array.Empty<TypeAnalysisContext>())
            : direct;
    }

    /// <summary>
    /// A receiver whose target is metadata-inherited still owns the declaration
    /// visibility used for lookup. The emitted <c>callvirt</c> must therefore use
    /// the unique accessible ancestor declaration, not the descendant owner, or
    /// ILSpy/Mono resolve no member.
    /// </summary>
    internal static MethodAnalysisContext? ResolveSlotDeclaration(MethodAnalysisContext caller, MethodAnalysisContext target)
    {
        // Returns target unchanged unless it is an instance virtual with a slot other than
        // ushort.MaxValue, declared on a non-generic class that is not an interface, and has no
        // generic parameters of its own.
        if (!target.IsVirtual || target.IsStatic || target.VTableSlot == ushort.MaxValue
            || target.DeclaringType is not { IsInterface: false, GenericParameters.Count: 0 }
            || target.GenericParameters.Count != 0)
            return target;

        // A method that names a new slot is its own declaration.
        if ((target.Attributes & MethodAttributes.NewSlot) != 0)
            return target;

        // Walks ancestors and moves resolved up to each matching, accessible declaration. For
        // example, if C.M overrides B.M, which overrides a new-slot A.M, and all are accessible,
        // resolved goes from C.M to B.M to A.M. The walk then stops because A.M starts a new slot.
        var resolved = target;
        // Guards against a cycle in the base type chain.
        var seen = new HashSet<TypeAnalysisContext?>();
        for (var ancestor = target.DeclaringType.BaseType; ancestor != null && seen.Add(ancestor); ancestor = ancestor.BaseType)
        {
            // Stops once resolved is a new-slot declaration, or at any generic ancestor.
            if ((resolved.Attributes & MethodAttributes.NewSlot) != 0 || ancestor is GenericInstanceTypeAnalysisContext
                || ancestor.GenericParameters.Count != 0)
                break;
            var declarations = ancestor.Methods
                .Where(candidate => candidate.IsVirtual && !candidate.IsStatic && candidate.VTableSlot == target.VTableSlot)
                .Take(2).ToArray();
            // An ancestor with no declaration of the slot is skipped; it does not end the walk.
            if (declarations.Length == 0)
                continue;
            // Two declarations in one ancestor make the choice ambiguous, so whatever was resolved
            // so far is kept.
            if (declarations.Length > 1)
                break;
            var candidate = declarations[0];
            // The candidate must not be generic, and its return type and each parameter type must
            // be the very same type objects as the target's.
            if (candidate.GenericParameters.Count != 0 || !ReferenceEquals(candidate.ReturnType, target.ReturnType)
                || candidate.Parameters.Count != target.Parameters.Count
                || candidate.Parameters.Where((parameter, index) => !ReferenceEquals(parameter.ParameterType, target.Parameters[index].ParameterType)).Any())
                break;

            var visibility = candidate.Attributes & MethodAttributes.MemberAccessMask;
            var sameAssembly = ReferenceEquals(caller.CustomAttributeAssembly, candidate.CustomAttributeAssembly);
            var subclass = caller.DeclaringType != null && caller.DeclaringType.IsAssignableTo(candidate.DeclaringType);
            // Member access rules: public is always accessible; assembly needs a shared assembly;
            // family needs a subclass caller; famorassem needs either; famandassem needs both.
            var accessible = visibility == MethodAttributes.Public
                || (sameAssembly && visibility is MethodAttributes.Assembly or MethodAttributes.FamORAssem)
                || (subclass && visibility is MethodAttributes.Family or MethodAttributes.FamORAssem)
                || (subclass && sameAssembly && visibility == MethodAttributes.FamANDAssem);
            // An inaccessible ancestor ends the walk at the last accessible declaration.
            if (!accessible)
                break;
            resolved = candidate;
        }
        return resolved;
    }

    /// <summary>Prefer a public native forwarder only when the exact protected declaration is inaccessible.</summary>
    internal static MethodAnalysisContext? PickAccessibleForwarder(
        MethodAnalysisContext caller, MethodAnalysisContext target, IEnumerable<MethodAnalysisContext> wrappers,
        Func<MethodAnalysisContext, bool> nativeForwarder)
    {
        // Any accessible declaration already has the desired callvirt shape.
        var inaccessible = caller.DeclaringType is not null
            && target.DeclaringType is not null
            && !caller.DeclaringType.IsAssignableTo(target.DeclaringType)
            && !ReferenceEquals(caller.CustomAttributeAssembly, target.CustomAttributeAssembly)
            && !target.IsStatic && target.IsVirtual && target.Parameters.Count == 0
            && target.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
            && ((target.Attributes & MethodAttributes.MemberAccessMask) is MethodAttributes.Family or MethodAttributes.FamORAssem);
        // Only one shape qualifies: an instance virtual protected (family or famorassem)
        // parameterless bool method, called from a type that is neither a subclass of its
        // declaring type nor in the same assembly.
        if (!inaccessible)
            return null;

        // A wrapper must be a public, non-overridable, parameterless, non-generic instance method
        // on a non-generic type. It must have the same return type object as the target and be
        // confirmed as a native forwarder by the callback.
        var accessible = wrappers.Where(wrapper => !wrapper.IsStatic
                && (!wrapper.IsVirtual || (wrapper.Attributes & MethodAttributes.Final) != 0)
                && (wrapper.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public
                && wrapper.Parameters.Count == 0 && wrapper.GenericParameters.Count == 0
                && wrapper.DeclaringType?.GenericParameters.Count == 0
                && ReferenceEquals(wrapper.ReturnType, target.ReturnType)
                && nativeForwarder(wrapper))
            .Distinct().Take(2).ToArray();
        // Exactly one wrapper is required. None or several return null, and the caller then keeps
        // the original target.
        return accessible.Length == 1 ? accessible[0] : null;
    }

    /// <summary>
    /// Only 64-bit PE images using the x86 instruction set are checked. The wrapper's first 24
    /// bytes must be backed by file data and map to a raw file offset.
    /// </summary>
    private static bool HasNativeVirtualForwarder(MethodAnalysisContext caller, MethodAnalysisContext wrapper, int slot)
    {
        if (wrapper.UnderlyingPointer == 0 || caller.AppContext.Binary is not LibCpp2IL.PE.PE
            || caller.AppContext.Binary.is32Bit
            || caller.AppContext.InstructionSet is not X86InstructionSet
            || Il2CppClassUsefulOffsets.GetVtableOffset(caller.AppContext.MetadataVersion, false) is not { } offset
            || !caller.AppContext.Binary.IsFileBackedData(wrapper.UnderlyingPointer, 24)
            || !caller.AppContext.Binary.TryMapVirtualAddressToRaw(wrapper.UnderlyingPointer, out var raw)
            || raw < 0)
            return false;

        var bytes = new byte[24];
        Array.Copy(caller.AppContext.Binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        // The slot offset is the vtable offset plus the slot times the 64-bit slot size, the
        // displacement a matching native body jumps through.
        return IsNativeVirtualForwarder(bytes, offset + slot * Il2CppRuntimeLayout.VTableSlotSize(false));
    }

    /// <summary>Recognises a native body that jumps straight through the receiver's vtable slot.</summary>
    internal static bool IsNativeVirtualForwarder(byte[] bytes, long slotOffset)
    {
        // Decodes from the start of the copied bytes. rcx holds the first argument, so a match
        // loads its class pointer into rax, loads the word after the slot's method pointer into
        // rdx, and jumps through the slot.
        var code = X86Utils.Disassemble(bytes, 0);
        // Checks a memory operand is [root+displacement] with no index and an 8-byte access.
        bool Memory(int index, Iced.Intel.Register root, long displacement) => code[index].MemoryBase == root
            && code[index].MemoryIndex == Iced.Intel.Register.None
            && (long)code[index].MemoryDisplacement64 == displacement
            && Iced.Intel.MemorySizeExtensions.GetSize(code[index].MemorySize) == 8;
        // Fewer than three decoded instructions cannot match.
        if (code.Count < 3)
            return false;
        // An invalid decode, or any lock, rep, repne or segment prefix in the first three
        // instructions, rejects the body.
        for (var index = 0; index < 3; index++)
            if (code[index].IsInvalid || code[index].HasLockPrefix || code[index].HasRepPrefix
                || code[index].HasRepnePrefix || code[index].SegmentPrefix != Iced.Intel.Register.None)
                return false;

        // mov rax,[rcx]; mov rdx,[rax+slot+8]; jmp [rax+slot]
        return code[0].Code == Iced.Intel.Code.Mov_r64_rm64 && code[0].Op0Register == Iced.Intel.Register.RAX
            && code[0].Op1Kind == Iced.Intel.OpKind.Memory && Memory(0, Iced.Intel.Register.RCX, 0)
            && code[1].Code == Iced.Intel.Code.Mov_r64_rm64 && code[1].Op0Register == Iced.Intel.Register.RDX
            && code[1].Op1Kind == Iced.Intel.OpKind.Memory
            && Memory(1, Iced.Intel.Register.RAX, slotOffset + 8)
            && code[2].Code == Iced.Intel.Code.Jmp_rm64 && code[2].Op0Kind == Iced.Intel.OpKind.Memory
            && Memory(2, Iced.Intel.Register.RAX, slotOffset);
    }

    /// <summary>
    /// Resolves a slot against System.Object's vtable; gives null when the vtable is missing or the
    /// slot lies past its end.
    /// </summary>
    private static MethodAnalysisContext? ResolveObjectSlot(MethodAnalysisContext method, int slot)
    {
        var objectMethods = method.AppContext.SystemTypes.SystemObjectType.Definition?.VTable;
        return objectMethods != null && slot < objectMethods.Length
            ? method.AppContext.ResolveContextForMethod(objectMethods[slot])
            : null;
    }

    /// <summary>
    /// Rebuilds the target's arguments in ABI position order: an optional hidden return buffer,
    /// then the receiver for instance methods, then each parameter, all sharing one position
    /// counter. For example, an instance method taking (int, float) reads the receiver from
    /// position 0 (rcx), the int from position 1 (rdx) and the float from position 2 (xmm2),
    /// leaving r8 unused.
    /// </summary>
    private static bool TryBuildArguments(
        MethodAnalysisContext target,
        IReadOnlyList<object> capturedArguments,
        IReadOnlyDictionary<string, object> registers,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISILControlFlowGraph graph,
        Instruction call,
        IReadOnlyList<LocalVariable>? parameterLocals,
        IReadOnlyDictionary<Instruction, LocalVariable[]>? floatArguments,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        Func<ulong, MemoryOperand, TypeAnalysisContext, object?>? imageLoadProof,
        bool requireArgumentProof,
        out List<object> arguments,
        out bool hasLeadingReturnBuffer)
    {
        arguments = new();
        hasLeadingReturnBuffer = false;
        // Integer and floating-point arguments keep distinct positional
        // identities. In float slot F, the matching integer position is
        // deliberately left unused.
        var position = 0;
        // totalSlots counts the positions needed besides the return buffer: the parameters plus
        // one for this.
        var totalSlots = target.Parameters.Count + (!target.IsStatic ? 1 : 0);
        var hiddenReturnBuffer = usesHiddenReturnBuffer(target);
        // A hidden return buffer alongside four or more other positions would need a fifth
        // position, and is refused.
        if (hiddenReturnBuffer && totalSlots >= CapturedArgumentRegisters)
            return false;
        // Stack arguments always require proof of their values.
        var proveRawArguments = requireArgumentProof || totalSlots > CapturedArgumentRegisters;
        // A ValueProof exists only when proof is required; a null valueProof skips every proof
        // check below.
        var valueProof = proveRawArguments ? new ValueProof(graph, parameterLocals) : null;
        if (hiddenReturnBuffer && totalSlots < CapturedArgumentRegisters)
        {
            // The hidden aggregate return buffer occupies the first argument
            // position. Never reuse that register as the target method's
            // first ordinary argument.
            if (!TryGetArgument(capturedArguments, registers, position++,
                    false, definitions, graph, call, parameterLocals, floatArguments, out var returnBuffer))
                return false;
            // The buffer took position 0, so the receiver and parameters shift up by one position.
            arguments.Add(returnBuffer);
            hasLeadingReturnBuffer = true;
        }
        if (!target.IsStatic)
        {
            // Under proof, an integer literal receiver is rejected, and the raw captured operand,
            // not its resolved alias, must be proven (unversioned values allowed here).
            if (!TryGetArgument(capturedArguments, registers, position++,
                    false, definitions, graph, call, parameterLocals, floatArguments, out var receiver)
                || (valueProof != null
                    && (receiver is int or uint or long or ulong
                        || !valueProof.Proves(Capture(capturedArguments, call, position - 1), definitions))))
                return false;
            arguments.Add(receiver);
        }
        foreach (var parameter in target.Parameters)
        {
            // R4 and R8 parameters read xmm lanes; every other parameter reads integer positions.
            var floatingPoint = parameter.ParameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;
            // A float lane the survey proved zero, over at least the parameter's width, becomes a
            // literal 0.0 or 0f. For example, a lane proven zero over 4 bytes suffices for a float
            // but not for a double.
            if (floatingPoint && (!hiddenReturnBuffer || hasLeadingReturnBuffer)
                && floatArguments is FloatingCallArgumentSurvey.Results proofs
                && proofs.ZeroArguments.TryGetValue(call, out var zeroWidths) && position < zeroWidths.Length
                && zeroWidths[position] >= (parameter.ParameterType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8 ? 8 : 4))
            {
                arguments.Add(parameter.ParameterType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8 ? 0.0 : 0f);
                position++;
                continue;
            }
            // Otherwise a lane loaded from the image may be replaced by the literal that
            // imageLoadProof reads for the parameter type.
            if (floatingPoint && (!hiddenReturnBuffer || hasLeadingReturnBuffer)
                && floatArguments is FloatingCallArgumentSurvey.Results imageProofs
                && imageProofs.ImageLoads.TryGetValue(call, out var loads) && position < loads.Length
                && loads[position] is { } image
                && imageLoadProof?.Invoke(image.Item1, image.Item2, parameter.ParameterType) is { } imageLiteral)
            {
                arguments.Add(imageLiteral);
                position++;
                continue;
            }
            // position has already been incremented here, so position - 1 is this parameter's
            // slot. The value is rejected when a stack float is not a local of the same type code,
            // or a float gets a reference-typed local, or a surveyed float carrier does not match
            // this consumer. It is also rejected for an aggregate read from memory, or, under
            // proof, when the type may not pass or an integer value is unproven without
            // unversioned fallback.
            if (!TryGetArgument(capturedArguments, registers, position++,
                    floatingPoint, definitions, graph, call, parameterLocals, floatArguments, out var actual, proveRawArguments)
                || (floatingPoint && position > CapturedArgumentRegisters
                        && (actual is not LocalVariable { Type: { } stackType } || stackType.Type != parameter.ParameterType.Type)
                    || floatingPoint && actual is LocalVariable floatActual
                    && floatActual.Type is { } floatActualType
                    && floatActualType.Type is Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST && IlGenerator.IsPlainReferenceType(floatActualType)
                    || floatingPoint && floatArguments?.TryGetValue(call, out var postureCarriers) == true && position <= postureCarriers.Length
                        && postureCarriers[position - 1] is { Register.Version: >= 0 } postureCarrier
                        && ReferenceEquals(actual, postureCarrier)
                        && !FloatingCallArgumentSurvey.MatchesConsumer(postureCarrier, parameter.ParameterType, definitions, floatArguments)
                    || actual is MemoryOperand { Base: LocalVariable { Type: { } actualAggregate } } && IsStruct(actualAggregate)
                    || valueProof != null && (!MayPass(actual, parameter.ParameterType)
                        || (!floatingPoint && !valueProof.Proves(Capture(capturedArguments, call, position - 1), definitions, true)))))
                return false;
            arguments.Add(actual);
        }
        return true;
    }

    /// <summary>
    /// Finds the value at one argument position. Stack positions come from stack operands. Floats
    /// first try the surveyed lane, then the reaching xmm definition. Otherwise it takes the
    /// captured operand at that position, then the captured register by ABI name. Register and
    /// captured values pass through ResolveAlias; a surveyed lane is returned as recorded.
    /// </summary>
    private static bool TryGetArgument(
        IReadOnlyList<object> capturedArguments,
        IReadOnlyDictionary<string, object> registers,
        int position,
        bool floatingPoint,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISILControlFlowGraph graph,
        Instruction call,
        IReadOnlyList<LocalVariable>? parameterLocals,
        IReadOnlyDictionary<Instruction, LocalVariable[]>? floatArguments,
        out object argument,
        bool requireFloatEvidence = false)
    {
        argument = null!;
        // Stack positions start at 4, so position 5 is stack slot 1, which is operand index 8.
        if (position >= CapturedArgumentRegisters)
            return TryGetStackArgument(call, position - CapturedArgumentRegisters, floatingPoint, definitions, out argument);
        // A surveyed value is used only if it is unversioned or produced by a call.
        if (floatingPoint && floatArguments is not null
            && floatArguments.TryGetValue(call, out var reached) && reached[position] is { } surveyed
            && StableSurveyValue(surveyed, definitions))
        {
            argument = surveyed;
            return true;
        }
        if (floatingPoint)
        {
            // A floating dispatch consumes its xmm registers positionally.
            if (TryFindReachingValue(graph, call, $"xmm{position}", definitions, parameterLocals) is { } fpa)
            {
                argument = ResolveAlias(fpa, definitions);
                return true;
            }
        }
        // When float evidence is demanded, the integer capture may not stand in for a float.
        if (floatingPoint && requireFloatEvidence)
            return false;
        // The tail-call marker can sit among the captured operands and is never an argument.
        if (position < capturedArguments.Count && !Equals(capturedArguments[position], "$tail-call-candidate"))
        {
            argument = ResolveAlias(capturedArguments[position], definitions);
            return true;
        }
        string registerName;
        // Float positions here are all below 4, so their names xmm0-3 are caller-saved; integer
        // positions map to rcx, rdx, r8 and r9. An empty name never matches, so the lookup fails.
        if (floatingPoint)
            registerName = IsCallerSavedVectorRegister($"xmm{position}") ? $"xmm{position}" : "";
        else
            registerName = position switch { 0 => "rcx", 1 => "rdx", 2 => "r8", 3 => "r9", _ => "" };
        if (!registers.TryGetValue(registerName, out var register))
            return false;
        argument = ResolveAlias(register, definitions);
        return true;
    }

    /// <summary>
    /// Reads stack slot n from operand 7 + n, but only while that slot is among the captured stack
    /// arguments. Float slots go through NativeStackScalarArguments.
    /// </summary>
    private static bool TryGetStackArgument(
        Instruction call,
        int stackSlot,
        bool floatingPoint,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        out object argument)
    {
        argument = null!;
        var operandIndex = 7 + stackSlot;
        if (stackSlot >= call.CapturedStackArguments || operandIndex >= call.Operands.Count)
            return false;
        if (floatingPoint)
            return NativeStackScalarArguments.TryRead(call, stackSlot, definitions, out argument);
        argument = ResolveAlias(call.Operands[operandIndex], definitions);
        return true;
    }

    /// <summary>
    /// Returns the raw captured operand at a position, before alias resolution, so that ValueProof
    /// can trace it itself; gives null when absent.
    /// </summary>
    private static object? Capture(IReadOnlyList<object> capturedArguments, Instruction call, int position)
    {
        if (position >= CapturedArgumentRegisters)
        {
            var operandIndex = 7 + position - CapturedArgumentRegisters;
            return operandIndex < call.Operands.Count ? call.Operands[operandIndex] : null;
        }
        return position < capturedArguments.Count ? capturedArguments[position] : null;
    }

    /// <summary>
    /// Struct parameters and struct-typed arguments are refused. A parameter typed by a generic
    /// parameter, directly or by-ref, accepts only an argument whose own type is a generic
    /// parameter; all other parameters accept any argument.
    /// </summary>
    private static bool MayPass(object argument, TypeAnalysisContext parameterType)
    {
        // Aggregates are never passed as proven raw arguments.
        if (IsStruct(parameterType) || ArgumentType(argument) is { } at && IsStruct(at))
            return false;
        return parameterType is not GenericParameterTypeAnalysisContext
            && parameterType is not ByRefTypeAnalysisContext { ElementType: GenericParameterTypeAnalysisContext }
            || ArgumentType(argument) is GenericParameterTypeAnalysisContext;
    }

    /// <summary>
    /// Published type of an argument. Literals and memory operands give null, so they never count
    /// as structs in MayPass.
    /// </summary>
    private static TypeAnalysisContext? ArgumentType(object argument) => argument switch
    {
        LocalVariable local => local.Type,
        FieldReference field => field.Field.FieldType,
        FieldAnalysisContext field => field.FieldType,
        _ => null
    };

    /// <summary>
    /// Non-enum value types with a VALUETYPE or GENERICINST code count as structs; by-ref and
    /// pointer types never do.
    /// </summary>
    private static bool IsStruct(TypeAnalysisContext type)
        => type is not (ByRefTypeAnalysisContext or PointerTypeAnalysisContext) && type.IsValueType && !type.IsEnumType
           && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST;

    /// <summary>
    /// Find the last value reaching <paramref name="call"/> in a native
    /// argument register. Prefer the containing block; otherwise require a
    /// unique definition on every path back from it, within a bounded number
    /// of blocks. A caller-saved vector register does not survive an
    /// intervening floating-point call.
    /// </summary>
    internal static LocalVariable? TryFindReachingValue(
        ISILControlFlowGraph graph,
        Instruction call,
        string registerName,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyList<LocalVariable>? parameterLocals = null)
    {
        // A call outside any block has no reaching value.
        var block = graph.FindBlockByInstruction(call);
        if (block == null)
            return null;
        // Only caller-saved xmm0-5 are invalidated by calls here; integer registers and xmm6-15
        // are treated as never clobbered.
        var clobberable = IsCallerSavedVectorRegister(registerName);

        var index = block.Instructions.IndexOf(call);
        var floatCallSeen = false;
        var nativeCallSeen = false;
        // Scans backward through the call's own block, recording calls passed over; the nearest
        // definition decides the result outright.
        for (var i = index - 1; i >= 0; i--)
        {
            var definition = block.Instructions[i];
            if (DefinedValue(definition, registerName) is { } defined)
                return MayStand(clobberable, floatCallSeen, nativeCallSeen, defined, definitions)
                    ? defined : null;
            floatCallSeen |= ReturnsFloat(definition);
            nativeCallSeen |= IsCall(definition);
        }

        LocalVariable? found = null;
        // The state includes both call flags, so one block may be revisited when it is reached
        // along paths that passed different calls.
        var visited = new HashSet<(Block Node, bool SawFloatCall, bool SawCall)>();
        var work = new Queue<(Block Node, bool SawFloatCall, bool SawCall)>();
        foreach (var predecessor in block.Predecessors)
            work.Enqueue((predecessor, floatCallSeen, nativeCallSeen));
        // Bound the dominating proof. A branchy fixup or generated method can
        // otherwise cost more than the native dispatch it lets us reconstruct.
        var inspectedBlocks = 0;
        while (work.Count > 0)
        {
            // Every dequeued item is counted, including ones then skipped as visited, so more than
            // 96 dequeues gives null even if a value was already found.
            if (++inspectedBlocks > MaximumReachingDefinitionBlocks)
                return null;
            var (node, sawFloatCall, sawCall) = work.Dequeue();
            // A path that loops back into the call's own block contributes nothing.
            if (ReferenceEquals(node, block) || !visited.Add((node, sawFloatCall, sawCall)))
                continue;
            LocalVariable? defined = null;
            var carrierSeenFloatCall = sawFloatCall;
            var carrierSeenCall = sawCall;
            // Scans the predecessor backward; the nearest definition on this path ends the path.
            for (var i = node.Instructions.Count - 1; i >= 0; i--)
            {
                var instruction = node.Instructions[i];
                if (DefinedValue(instruction, registerName) is { } value)
                {
                    defined = value;
                    break;
                }
                carrierSeenFloatCall |= ReturnsFloat(instruction);
                carrierSeenCall |= IsCall(instruction);
            }
            if (defined != null)
            {
                // Every path must end in the same LocalVariable instance, and that instance must
                // be allowed to stand. Two different definitions, for example v3 on one path and
                // v5 on another, give null.
                if (!MayStand(clobberable, carrierSeenFloatCall, carrierSeenCall, defined, definitions) || (found != null && !ReferenceEquals(found, defined)))
                    return null;
                found = defined;
            }
            else if (node.Predecessors.Count == 0)
            {
                // The method ABI entry has no CFG definition of a parameter
                // register. Only an exact hardware-entry argument or a sole
                // unversioned alias of that entry value may stand for one.
                var entry = EntryValue(graph, registerName, parameterLocals);
                // Reaching a block with no predecessors and no definition means the value is the
                // entry register. That entry value must agree with any value found on other paths.
                if (entry == null || (found != null && !ReferenceEquals(found, entry)))
                    return null;
                found = entry;
            }
            else
            {
                // No definition here, so the walk continues into each predecessor with the flags
                // accumulated so far.
                foreach (var predecessor in node.Predecessors)
                    work.Enqueue((predecessor, carrierSeenFloatCall, carrierSeenCall));
            }
        }
        // Also null when every path looped back to the call's block.
        return found;
    }

    /// <summary>
    /// Follows plain register copies back to their source. Returns the
    /// operand itself when it is not such a copy.
    /// </summary>
    private static object? ResolveAlias(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // seen stops a copy cycle at the first repeated local.
        var seen = new HashSet<LocalVariable>();
        while (true)
        {
            // The chase stops at a non-local, a repeated local, a by-ref storage local typed as
            // its preserved storage type, an ambiguous or missing definition, a non-move, or a
            // copy that preserves read timing. The last operand reached is returned.
            if (operand is not LocalVariable definition
                || !seen.Add(definition)
                // A register alias must preserve one read protocol; a copy
                // whose read timing is preserved names the related bytes
                // rather than the nominal source identity.
                || definition.ByRefReferenceStorageType is { } preservedByRefType
                    && ReferenceEquals(definition.Type, preservedByRefType)
                || !definitions.TryGetValue(definition, out var assignment)
                || assignment.OpCode != OpCode.Move
                || assignment.PreservesReadTiming)
                break;
            // Steps to the move's source, so a chain b = a; c = b resolves c to whatever a
            // resolves to.
            operand = assignment.Operands[1];
        }
        return operand;
    }

    /// <summary>
    /// Records the floating-point values reaching each indirect call's xmm
    /// argument registers.
    /// </summary>
    public static Dictionary<Instruction, LocalVariable[]> SurveyFloatArguments(
        ISILControlFlowGraph graph,
        Func<Instruction, bool>? scalarProducer = null)
        => SurveyFloatArguments(graph, scalarProducer, FloatingCallArgumentSurvey.VectorProof(scalarProducer));

    /// <summary>
    /// For each indirect call, surveys xmm0-3 and records up to three facts per lane: a proven zero
    /// width, an image load, and a stable binding value. The per-call arrays are created lazily, so
    /// a call with nothing proven has no entry in that table.
    /// </summary>
    internal static Dictionary<Instruction, LocalVariable[]> SurveyFloatArguments(
        ISILControlFlowGraph graph,
        Func<Instruction, bool>? scalarProducer,
        Func<Instruction, Instruction, FloatingCallArgumentSurvey.VectorEvidence>? vectorEvidence)
    {
        // Builds its own single-definition map, independent of the one in Run.
        var definitions = BuildUniqueDefinitionMap(graph);
        var result = new FloatingCallArgumentSurvey.Results();
        vectorEvidence ??= FloatingCallArgumentSurvey.VectorProof(scalarProducer);
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode != OpCode.IndirectCall)
                continue;
            LocalVariable?[]? captured = null;
            for (var lane = 0; lane < 4; lane++)
            {
                var value = TryFindReachingValue(graph, instruction, $"xmm{lane}", definitions);
                if (value != null)
                {
                    var laneWidth = FloatingCallArgumentSurvey.ZeroRoot(graph, value, instruction, definitions, vectorEvidence);
                    // Gets or creates the call's four-lane width array, then stores this lane's
                    // width.
                    if (laneWidth > 0)
                        (result.ZeroArguments.TryGetValue(instruction, out var widths) ? widths : result.ZeroArguments[instruction] = new int[4])[lane] = laneWidth;
                }
                // Image loads use the same get-or-create pattern, with one nullable entry per
                // lane.
                if (value != null && FloatingCallArgumentSurvey.ImageRoot(graph, value, instruction, definitions) is { } image)
                    (result.ImageLoads.TryGetValue(instruction, out var images) ? images : result.ImageLoads[instruction] = new (ulong, MemoryOperand)?[4])[lane] = image;
                // Only an unversioned value, or a versioned value in xmm0, can be bound.
                // StableSurveyValue then requires the versioned one to be a call result.
                if (value is null || ResolveAlias(value, definitions) is not LocalVariable binding
                    || binding.Register.Version != -1 && binding.Register.Name != "xmm0")
                    continue;
                if (!StableSurveyValue(binding, definitions))
                    continue;
                // The definition lookup below cannot fail, because StableSurveyValue already found
                // the definition. The producer must have a known R4 or R8 return type or pass the
                // scalar producer check, and the value is then traced to its root by
                // FloatingCallArgumentSurvey.Root.
                if (binding.Register.Version != -1)
                {
                    var producer = definitions[binding];
                    // An xmm0 result needs a producer whose floating return
                    // type is known, or a scalar producer proof.
                    var abiType = producer.NativeFloatingReturnType
                        ?? (producer.OpCode == OpCode.Call ? binding.Type?.Type : null);
                    var abiProven = abiType is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;
                    var proven = FloatingCallArgumentSurvey.Root(graph, value, instruction, definitions,
                        candidate => abiProven || scalarProducer?.Invoke(candidate) == true);
                    if (proven is null)
                        continue;
                    binding = proven;
                    // Roots proven by the producer's return type remember their float type code.
                    if (abiProven)
                        result.AbiProven[binding] = abiType.Value;
                }
                (captured ??= new LocalVariable?[4])[lane] = binding;
            }
            // A call with no bound lane gets no entry here, though it may still have zero-width or
            // image entries.
            if (captured is not null)
                result[instruction] = captured;
        }
        return result;
    }

    /// <summary>
    /// Stable means unversioned, or defined directly by a call whose result the value is.
    /// </summary>
    private static bool StableSurveyValue(LocalVariable value, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
        => value.Register.Version == -1
            || definitions.TryGetValue(value, out var definition)
            && definition.OpCode is OpCode.Call or OpCode.IndirectCall;

    /// <summary>
    /// Matches by register name only, so a definition of any version of the register counts.
    /// </summary>
    private static LocalVariable? DefinedValue(Instruction instruction, string registerName)
        => instruction.Destination is LocalVariable defined
            && string.Equals(defined.Register.Name, registerName, StringComparison.Ordinal)
            ? defined
            : null;

    /// <summary>
    /// A caller-saved vector register does not survive a floating call, and
    /// survives other calls only when its value does.
    /// </summary>
    private static bool MayStand(
        bool clobberable, bool sawFloatCall, bool sawCall, LocalVariable defined,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Non-clobberable registers always stand.
        if (!clobberable)
            return true;
        // A float-returning call writes xmm0 and is taken as clobbering every caller-saved lane.
        if (sawFloatCall)
            return false;
        // Any other call is tolerated only when the value's source survives calls.
        return !sawCall || SurvivesCalls(defined, definitions);
    }

    /// <summary>
    /// An unversioned value or one held in a callee-saved xmm6-15 register
    /// survives an intervening call.
    /// </summary>
    private static bool SurvivesCalls(
        LocalVariable defined, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Judged on the alias source, not on the copy.
        if (ResolveAlias(defined, definitions) is not LocalVariable defining)
            return false;
        var register = defining.Register;
        return register.Version == -1 || IsCalleeSavedVectorRegister(register.Name);
    }

    /// <summary>
    /// A call whose destination is xmm0.
    /// </summary>
    private static bool ReturnsFloat(Instruction instruction)
        => IsCall(instruction) && instruction.Destination is LocalVariable { Register.Name: "xmm0" };

    /// <summary>
    /// All three call opcodes count, including calls this pass has already rewritten.
    /// </summary>
    private static bool IsCall(Instruction instruction)
        => instruction.OpCode is OpCode.Call or OpCode.CallNoReturn or OpCode.IndirectCall;

    private static bool IsCallerSavedVectorRegister(string registerName)
    {
        // Win64 treats xmm0-5 as volatile across calls.
        var index = VectorRegisterIndex(registerName);
        return index is >= 0 and <= 5;
    }

    private static bool IsCalleeSavedVectorRegister(string registerName)
    {
        var index = VectorRegisterIndex(registerName);
        return index is >= 6 and <= 15;
    }

    /// <summary>
    /// "xmm12" gives 12; "rcx" or a bare "xmm" gives -1.
    /// </summary>
    private static int VectorRegisterIndex(string registerName)
        => registerName.StartsWith("xmm", StringComparison.Ordinal)
            && int.TryParse(registerName.AsSpan(3), out var value)
            ? value : -1;

    /// <summary>
    /// Prefers an unversioned parameter local with the register's name. Otherwise it takes the
    /// register's unversioned local used as an operand anywhere in the graph, provided exactly one
    /// such instance exists.
    /// </summary>
    private static LocalVariable? EntryValue(ISILControlFlowGraph graph, string registerName, IReadOnlyList<LocalVariable>? parameterLocals)
    {
        LocalVariable? entry = null;
        foreach (var local in parameterLocals ?? Array.Empty<LocalVariable>())
            if (local.Register.Version == -1 && string.Equals(local.Register.Name, registerName, StringComparison.Ordinal))
                return local;
        foreach (var instruction in graph.Instructions)
            foreach (var operand in instruction.Operands)
                if (operand is LocalVariable local
                    && local.Register is { Version: -1 } register
                    && string.Equals(register.Name, registerName, StringComparison.Ordinal))
                {
                    // Two distinct instances make the entry value ambiguous.
                    if (entry != null && !ReferenceEquals(entry, local))
                        return null;
                    entry = local;
                }
        return entry;
    }

    /// <summary>
    /// Truncates the rewritten call's block from the first later call into an address isNoReturn
    /// accepts. For example, [call M, mov, call stub, nop] becomes [call M, mov]. The block is
    /// untouched when no such call follows.
    /// </summary>
    private static void RemoveNativeFallback(
        ISILControlFlowGraph graph, Instruction managedCall, Func<ulong, bool> isNoReturn)
    {
        var block = graph.FindBlockByInstruction(managedCall);
        if (block == null)
            return;

        var start = block.Instructions.IndexOf(managedCall);
        var noReturn = block.Instructions.FindIndex(start + 1, instruction =>
            instruction is { IsCall: true }
            && instruction.Operands.FirstOrDefault() is ulong address
            && isNoReturn(address));
        if (noReturn >= 0)
            block.Instructions.RemoveRange(noReturn, block.Instructions.Count - noReturn);
    }

    /// <summary>
    /// Maps each destination local to its single defining instruction. A local seen a second time
    /// is removed and kept out for good, so a third definition cannot re-add it.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable destination || ambiguous.Contains(destination))
                continue;
            if (definitions.ContainsKey(destination))
            {
                definitions.Remove(destination);
                ambiguous.Add(destination);
            }
            else
            {
                definitions.Add(destination, instruction);
            }
        }
        return definitions;
    }

    /// <summary>
    /// Snapshot of one graph taken at construction: every local that is ever a destination, and
    /// every register name whose address is taken anywhere.
    /// </summary>
    sealed class ValueProof
    {
        readonly IReadOnlyList<LocalVariable>? parameterLocals;
        readonly HashSet<LocalVariable> defined = new();
        /// <summary>
        /// Escape is tracked by register name, so taking the address of one version of a register
        /// taints every version.
        /// </summary>
        readonly HashSet<string> escaped = new(StringComparer.Ordinal);

        public ValueProof(ISILControlFlowGraph graph, IReadOnlyList<LocalVariable>? parameterLocals)
        {
            this.parameterLocals = parameterLocals;
            foreach (var instruction in graph.Instructions)
            {
                if (instruction.Destination is LocalVariable destination)
                    defined.Add(destination);
                foreach (var operand in instruction.Operands)
                    if (operand is AddressOfOperand { Value: LocalVariable address })
                        escaped.Add(address.Register.Name);
            }
        }

        /// <summary>
        /// Follows single-definition moves from the captured operand and fails on any escaped
        /// register along the way. The value is proven when the chase ends at a non-local such as a
        /// literal or memory operand, a local defined in the graph, this, a parameter, a listed
        /// parameter local, or, when allowed, an unversioned local.
        /// </summary>
        public bool Proves(object? captured, IReadOnlyDictionary<LocalVariable, Instruction> definitions, bool allowUnversioned = true)
        {
            var seen = new HashSet<LocalVariable>();
            while (captured is LocalVariable local && seen.Add(local))
            {
                if (escaped.Contains(local.Register.Name))
                    return false;
                // The chase stops at read-timing copies, as ResolveAlias does, so a marked copy is
                // judged as itself.
                if (!definitions.TryGetValue(local, out var assignment) || assignment.OpCode != OpCode.Move
                    || assignment.PreservesReadTiming)
                    break;
                captured = assignment.Operands[1];
            }
            return captured is not LocalVariable input || defined.Contains(input) || input.IsThis || input.ParameterIndex >= 0
                || allowUnversioned && input.Register.Version == -1
                || parameterLocals?.Contains(input) == true;
        }
    }
}
