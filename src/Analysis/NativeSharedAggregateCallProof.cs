/*
 * Decides whether a call in a lifted method can be marked as writing a whole struct through a
 * native leading return buffer. It does this by matching the surrounding x64 machine code against
 * fixed byte templates and checking the related types' field layouts. Run goes through each
 * candidate call in order: signature, return layout, the native call target, the callback wrapper
 * body, the constructor named by its RGCTX slot, exceptional entries, the metadata load and the
 * argument registers. Each accepted call is recorded in PendingReceivers. ValidateReceivers then
 * runs on the same method's SSA and removes the mark from any call whose receiver argument has no
 * proven managed producer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.Metadata;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves the native receiver-transfer callback behind unchanged shared
/// aggregate constructors without inspecting application-specific code.
/// </summary>
internal static class NativeSharedAggregateCallProof
{
    // A registered closed target induces only a MethodRef specialization.  That
    // metadata shape is also needed by source-polymorphic field declarations, so it
    // cannot by itself promote a definite runtime callee.  A constructor is promoted
    // only after its registered callback, constructor, and field stores all prove the
    // same native body and exact receiver-struct layout.
    private static readonly ConditionalWeakTable<MethodAnalysisContext, HashSet<(ulong Address, MethodAnalysisContext Constructor)>>
        PendingReceivers = new();

    // SSA facts needed by the closed managed receiver proof are scoped to the
    // method currently being lifted.  Keep receiver recovery in the same
    // transformation rather than running it as a separate resolver phase.
    internal static void ValidateReceivers(MethodAnalysisContext method)
    {
        // Only methods that Run promoted have a pending set, and the check needs a control-flow
        // graph to answer dominance queries.
        if (!PendingReceivers.TryGetValue(method, out var pending) || method.ControlFlowGraph is not { } graph)
            return;

        // Copied into an array so the overload below can search all instructions as one
        // collection.
        var rows = graph.Instructions.ToArray();
        // Dominator info is computed once here and reused by every dominance query the receiver
        // proof makes.
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        ValidateReceivers(rows, pending, (definition, use) =>
        {
            // An instruction dominates a use in another block when its block dominates the use's
            // block. Within one block it must come earlier by index. If either instruction has no
            // block, the answer is false.
            var definitionBlock = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(use);
            return definitionBlock != null && useBlock != null &&
                (!ReferenceEquals(definitionBlock, useBlock)
                    ? dominance.Dominates(definitionBlock, useBlock)
                    : definitionBlock.Instructions.IndexOf(definition) < definitionBlock.Instructions.IndexOf(use));
        }, (call, accepted) =>
        {
            // Diagnostics only: records whether the receiver proof accepted or rejected each
            // pending call.
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("shared-aggregate-receiver-proof", [method.FullName, call.Address.ToString("X"), accepted ? "accepted" : "unproven-managed-producer"]);
        });
        // Clearing the entry means a second call for the same method returns early, so pending
        // calls are checked only once after promotion.
        PendingReceivers.Remove(method);
    }

    /// <summary>
    /// Receives instructions, pending call keys and a dominance predicate directly, so it does not
    /// depend on a control-flow graph. A call is checked only when its current target and its
    /// address match a pending (address, target) pair.
    /// </summary>
    internal static void ValidateReceivers(
        IReadOnlyCollection<Instruction> rows,
        IReadOnlyCollection<(ulong Address, MethodAnalysisContext Constructor)> pending,
        Func<Instruction, Instruction, bool> dominates,
        Action<Instruction, bool>? report = null)
    {
        foreach (var call in rows)
        {
            // Calls that were not promoted, or were promoted for a different target, are left
            // untouched.
            if (call.NativeLeadingReturnBufferTarget is not { } target ||
                !pending.Contains((call.Address, target)))
                continue;

            // The receiver is read from the fourth operand, so a call with any other operand count
            // is rejected without a search.
            var valid = call.Operands.Count == 4 && HasManagedReceiver(call.Operands[3], rows, call, dominates);
            if (!valid)
            {
                // Both promotion flags are reset together, which turns a failed receiver proof
                // back into an ordinary call.
                call.NativeLeadingReturnBufferTarget = null;
                call.NativeLeadingReturnBufferReferenceArgumentsOnly = false;
            }
            // The callback runs for both outcomes.
            report?.Invoke(call, valid);
        }
    }

    // Managed object producers in IL2CPP method bodies are normally open-coded
    // allocation/constructor sequences rather than source-like calls.  Require the
    // actual writer of each local (or a bounded composition of constructors and
    // identity copies) and reject address-taken storage, whose writers are outside
    // local SSA.  This does not require non-null proof because the lane store remains
    // subject to the unchanged aggregate bounds/strong-store gates.
    internal static bool HasManagedReceiver(
        object receiver,
        IReadOnlyCollection<Instruction> rows,
        Instruction? use = null,
        Func<Instruction, Instruction, bool>? dominates = null)
    {
        // Maps each local to every instruction that writes it. A local with several writers keeps
        // all of them, and each one must be proven below.
        var definitions = rows
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Locals whose address is taken anywhere in the method. Their values can change without a
        // visible SSA write, so they are never accepted as proven.
        var addressed = new HashSet<LocalVariable>();
        var scanned = new HashSet<(object Value, bool UnderAddress)>();
        // Goes down through address-of, memory and field operands. The underAddress flag is set
        // only below an address-of. For example, &local marks local, but [local+8] does not.
        void Scan(object? operand, bool underAddress = false)
        {
            // The (operand, flag) pair is the visited key, which stops repeated or cyclic operand
            // graphs from being scanned twice with the same flag.
            if (operand is null || !scanned.Add((operand, underAddress))) return;
            if (underAddress && operand is LocalVariable addressedLocal)
                addressed.Add(addressedLocal);
            if (operand is AddressOfOperand address)
                Scan(address.Value, true);
            else if (operand is MemoryOperand memory)
            {
                Scan(memory.Base);
                Scan(memory.Index);
            }
            else if (operand is FieldReference field)
            {
                Scan(field.Local);
                Scan(field.Parent);
            }
        }
        // Every operand of every row is scanned, so one address-of anywhere in the method
        // disqualifies that local at every use.
        foreach (var row in rows)
            foreach (var operand in row.Operands)
                Scan(operand);
        // Values on the current proof path. Finding the same value again counts as a cycle and
        // fails, so a phi loop can never prove itself.
        var visiting = new HashSet<object>();
        // Shared across the whole recursion, with one unit spent per Proves call. A chain of more
        // than 128 steps fails rather than continuing to search.
        var budget = 128;
        bool Proves(object? value, Instruction? at = null)
        {
            // Cleared in the finally block, so the same value can be proven again along a
            // different, non-cyclic path.
            if (--budget < 0 || !visiting.Add(value!)) return false;
            try
            {
                // A static field proves a receiver only if its declared type is a closed reference
                // type and its type and offset have no overrides.
                if (value is FieldAnalysisContext field)
                    return field.IsStatic && IsClosedReferenceType(field.FieldType) && field.OverrideFieldType is null && !field.OverrideOffset.HasValue;
                // An instance field reference needs the same unchanged field type. Its owner must
                // also be proven: first the parent, otherwise a static root or a proven local.
                if (value is FieldReference reference)
                    return IsClosedReferenceType(reference.Field.FieldType) && reference.Field.OverrideFieldType is null && !reference.Field.OverrideOffset.HasValue &&
                        (reference.Parent is not null
                            ? Proves(reference.Parent, at)
                            : reference.IsStaticRooted || reference.Local is not null && Proves(reference.Local, at));
                // Only non-address-taken locals of closed reference type go on to the producer
                // checks.
                if (value is not LocalVariable local || !IsClosedReferenceType(local.Type) || addressed.Contains(local))
                    return false;
                // A local with no writer in these rows proves only if it is the this argument or a
                // parameter.
                if (!definitions.TryGetValue(local, out var producers))
                    return local.IsThis || local.ParameterIndex >= 0;
                // At least one writer must dominate the point of use, and each writer is then
                // checked. Without a use point or a dominance predicate, a written local fails.
                if (at is null || dominates is null || !producers.Any(p => dominates(p, at))) return false;
                foreach (var producer in producers)
                {
                    // A writer that carries a conversion is rejected outright, since the value may
                    // not be the same reference.
                    if (producer.CarriesASpellableConversion)
                        return false;
                    // An identity copy is accepted when its source is proven, with the source
                    // checked at the copy instruction.
                    if (producer.OpCode == OpCode.Move && producer.Operands.Count == 2)
                    {
                        if (!Proves(producer.Operands[1], producer)) return false;
                    }
                    else if (producer.OpCode == OpCode.Phi && producer.Operands.Count > 1)
                    {
                        // Every incoming value of a phi, meaning all operands after the first,
                        // must be proven at the phi.
                        if (!producer.Operands.Skip(1).All(v => Proves(v, producer))) return false;
                    }
                    else if (producer.OpCode == OpCode.Call && producer.Operands.Count >= 2
                             && producer.Operands[0] is MethodAnalysisContext createCallee)
                    {
                        // Only a call with no parameters, no overrides and a closed declaring type
                        // counts as a constructing producer.
                        if (createCallee.Parameters.Count != 0) return false;
                        if (createCallee.OverrideReturnType is not null) return false;
                        if (createCallee.OverrideAttributes.HasValue ||
                            !IsClosedReferenceType(createCallee.DeclaringType) || producer.BoxedReceiverType is not null)
                            return false;
                        // A producer call that is itself marked as a return-buffer call is
                        // rejected.
                        if (producer.ReturnBufferRecovered || producer.NativeTrailingReturnBuffer ||
                            producer.NativeLeadingReturnBufferTarget is not null)
                            return false;
                        // A concrete generic callee needs a complete instantiation with unchanged
                        // base metadata. A non-generic callee only needs a definition.
                        if (createCallee is ConcreteGenericMethodAnalysisContext concrete)
                        {
                            // A closed generic instantiation must have an unchanged
                            // base definition and no open type arguments.
                            if (concrete.IsPartialInstantiation || concrete.BaseMethodContext.Definition is null ||
                                concrete.BaseMethodContext.OverrideReturnType is not null ||
                                concrete.BaseMethodContext.OverrideAttributes.HasValue ||
                                concrete.TypeGenericParameters.Concat(concrete.MethodGenericParameters).Any(t => t.HasAnyGenericParameters()))
                                return false;
                        }
                        else if (createCallee.Definition is null)
                            return false;
                        // The callee's return type must be a closed reference type that matches
                        // the local's type.
                        if (!IsClosedReferenceType(createCallee.ReturnType) ||
                            !ValueTypeStackBufferRecovery.SameSnapshotType(local.Type, createCallee.ReturnType))
                            return false;
                        // Expected operand count: 2 for a static callee, 3 for an instance callee
                        // with its receiver at index 2.
                        var receiverArguments = 2 + (createCallee.IsStatic ? 0 : 1);
                        if (producer.Operands.Count != receiverArguments)
                        {
                            // One extra operand is allowed only on an instance virtual or
                            // interface call whose last operand is the recovered-dispatch marker.
                            // For example, 4 operands on a virtual instance callee.
                            if (producer.Operands.Count != receiverArguments + 1 || createCallee.IsStatic ||
                                (!createCallee.IsVirtual && !createCallee.DeclaringType.IsInterface) ||
                                !Equals(producer.Operands[^1], "$recovered-dispatch"))
                                return false;
                        }
                        // The callee's own receiver must also be assignable to the declaring type
                        // and be proven, which lets the proof follow chains of constructions.
                        if (!createCallee.IsStatic)
                        {
                            var receiver = producer.Operands[2];
                            var receiverType = receiver is LocalVariable receiverLocal ? receiverLocal.Type :
                                receiver is FieldReference receiverField ? receiverField.Field.FieldType :
                                receiver is FieldAnalysisContext { IsStatic: true } staticField ? staticField.FieldType : null;
                            // A receiver that is not a local, a field reference or a static field
                            // has no known type and fails.
                            if (receiverType is null || !receiverType.IsAssignableTo(createCallee.DeclaringType) || !Proves(receiver, producer))
                                return false;
                        }
                    }
                    else return false;
                }
                return true;
            }
            finally { visiting.Remove(value!); }
        }
        // The top-level proof starts at the use instruction that was passed in.
        return Proves(receiver, use);
    }

    // Promotes calls whose native callback body and generic concrete constructor
    // both store through the proven non-inline leading-return-buffer whole struct.
    internal static void Run(MethodAnalysisContext method)
    {
        // Only runs for 64-bit PE binaries, since the templates and register checks below assume
        // the x64 calling convention.
        if (method.AppContext.Binary is not PE { is32Bit: false } binary || method.ControlFlowGraph is not { } graph)
            return;
        // Candidates are calls with at least four operands to an instance concrete generic target.
        // The target has no native pointer and no parameters, and the call is not yet marked as
        // any kind of return-buffer call.
        var calls = graph.Instructions.Where(i =>
                i.OpCode == OpCode.Call && i.Operands.Count >= 4 &&
                i.Operands[0] is ConcreteGenericMethodAnalysisContext target &&
                target.UnderlyingPointer == 0 && !target.IsStatic && target.Parameters is { Count: 0 } &&
                !i.ReturnBufferRecovered && !i.NativeTrailingReturnBuffer && i.NativeLeadingReturnBufferTarget is null)
            .ToArray();
        // Returning early here avoids reading and disassembling the method body when there is
        // nothing to prove.
        if (calls.Length == 0)
            return;
        // The unwind range must start exactly at the method and be no larger than 65536 bytes. It
        // must be file-backed and map to raw bytes that are contiguous and inside the file; a gap
        // in the mapping would make the raw offsets differ.
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var begin, out var end, false) ||
            begin != method.UnderlyingPointer || end <= begin || end - begin > 65536 ||
            !binary.IsFileBackedData(begin, checked((int)(end - begin))) ||
            !binary.TryMapVirtualAddressToRaw(begin, out var rawBegin) ||
            !binary.TryMapVirtualAddressToRaw(end - 1, out var rawLast) ||
            rawBegin < 0 || rawLast - rawBegin != (long)(end - begin - 1) || rawLast >= binary.RawLength)
            return;
        // The checked cast fails instead of wrapping if the range does not fit in an int.
        var bytes = new byte[checked((int)(end - begin))];
        Array.Copy(binary.GetRawBinaryArray(), rawBegin, bytes, 0, bytes.Length);
        var nativeRows = X86Utils.Disassemble(bytes, begin, false).ToArray();
        // Disassembly must produce between 1 and 4096 rows, none invalid, with each row ending
        // where the next one starts. This means no gaps or overlaps.
        if (nativeRows.Length == 0 || nativeRows.Length > 4096 || nativeRows.Any(r => r.IsInvalid || nativeRows.Zip(nativeRows.Skip(1)).Any(p => p.First.NextIP != p.Second.IP)))
            return;
        // Indexed by instruction address so that lookups by call address and exceptional-entry
        // boundary checks are direct.
        var native = nativeRows.ToDictionary(r => r.IP);
        // Filled lazily, at most once per method, by the first call that reaches the
        // exceptional-entry check, and shared by the calls after it.
        HashSet<ulong>? entries = null;
        bool? entriesAreWhole = null;
        // Only locals written exactly once are kept. A local with several writers is missing from
        // the map, so TryArguments rejects it.
        var definitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        foreach (var call in calls)
        {
            // failure holds the name of the last step reached, so the finally block logs which
            // check rejected the call.
            var target = (ConcreteGenericMethodAnalysisContext)call.Operands[0];
            var failure = "signature";
            var promoted = false;
            try
            {
                // A conversion on the call, an open or overridden target, or a value-type
                // declaring type ends the proof.
                if (call.CarriesASpellableConversion || !Closed(target) ||
                    target.DeclaringType is not { IsValueType: false } || target.Parameters.Count != 0)
                    continue;
                failure = "return-layout";
                // The return type must be the fixed 40-byte struct whose first field matches the
                // target's declaring type.
                if (!Layout(target.ReturnType, target.DeclaringType))
                    continue;

                // The managed call must be a direct rel32 call to an address with registered
                // implementations, all sharing the target's base definition. An empty registration
                // list is rejected.
                failure = "native-call";
                // The native call must reach registered concrete implementations
                // that all share the target's base method definition.
                if (!native.TryGetValue(call.Address, out var managedCall) ||
                    managedCall.Code != Iced.Intel.Code.Call_rel32_64 ||
                    !binary.ConcreteGenericImplementationsByAddress.TryGetValue(managedCall.NearBranchTarget, out var registered) ||
                    registered.Count == 0 || registered.Any(v => !ReferenceEquals(v.BaseMethod, target.BaseMethodContext.Definition)))
                    continue;
                // Each registered implementation must resolve to a closed context with the same
                // struct layout as the target.
                failure = "registered-layout";
                if (registered.Any(v => method.AppContext.ResolveContextForMethod(v) is not { } registeredContext ||
                    !Closed(registeredContext) || !Layout(registeredContext.ReturnType, registeredContext.DeclaringType)))
                    continue;

                // The callee's bytes must match the wrapper template, which also provides the
                // constructor address and the RGCTX slot index.
                failure = "native-wrapper";
                // The constructor is reconstructed from the callback's RGCTX slot;
                // the body bytes are the contract, not its address.
                if (!NativeBodyEquivalence.TryReadBody(binary, managedCall.NearBranchTarget, out var wrapperBytes) ||
                    !TryWrapper(wrapperBytes, managedCall.NearBranchTarget, method.AppContext.MetadataVersion, out var constructor, out var ctxIndex))
                    continue;
                failure = "constructor-context";
                // Resolves which method sits in that RGCTX slot for this concrete target.
                var constructorContext = GenericContextMethodRecovery.ResolveRGCTXDataMethod(target, ctxIndex);
                // The slot must hold a one-parameter instance constructor of the return struct's
                // type definition. The constructor address must also have registered
                // implementations that include that definition, and all of them must pass
                // ConstructorAbi.
                if (constructorContext is not { Name: ".ctor", IsStatic: false } || constructorContext.Parameters.Count != 1 ||
                    DefinitionOf(constructorContext.DeclaringType) is null ||
                    !ReferenceEquals(DefinitionOf(constructorContext.DeclaringType), DefinitionOf(target.ReturnType)) ||
                    !binary.ConcreteGenericImplementationsByAddress.TryGetValue(constructor, out var constructorImpls) ||
                    constructorImpls.Count == 0 ||
                    !constructorImpls.Any(v => ReferenceEquals(v.BaseMethod, constructorContext is ConcreteGenericMethodAnalysisContext concreteConstructor ? concreteConstructor.BaseMethodContext.Definition : constructorContext.Definition)) ||
                    constructorImpls.Any(v => method.AppContext.ResolveContextForMethod(v) is not { } ic || !ConstructorAbi(ic)))
                    continue;
                failure = "constructor-native-layout";
                // The constructor body must match its template, and the helper it calls must count
                // as unobservable for this method.
                if (!NativeBodyEquivalence.TryReadBody(binary, constructor, out var constructorBytes) ||
                    !TryConstructor(constructorBytes, constructor, p => NativeCallUtils.IsUnobservableNativeHelper(method, p)))
                    continue;

                // Every exceptional entry inside the method body must land on an
                // instruction boundary.
                failure = "exceptional-entries";
                // Both checks cover the whole decoded range, from the first row to the end of the
                // last row.
                entriesAreWhole ??= NativeExceptionalEntryProof.TryRead(binary, nativeRows[0].IP, nativeRows[^1].NextIP,
                        out entries, out _) &&
                    NativeExceptionalEntryProof.HasClosedDirectEntries(binary, nativeRows[0].IP, checked((int)(nativeRows[^1].NextIP - nativeRows[0].IP)));
                // Every exceptional entry that falls inside the body must be the start of a
                // decoded instruction.
                if (!entriesAreWhole.GetValueOrDefault() || entries is null ||
                    entries.Any(entry => entry >= nativeRows[0].IP && entry < nativeRows[^1].NextIP && !native.ContainsKey(entry)))
                    continue;

                // Exactly one fresh RIP-relative load into r8 may appear within 512 bytes before
                // the call. Its metadata slot must resolve to the same closed method as the
                // target.
                failure = "metadata-transport";
                // The r8 argument is a pure metadata transport loaded from a
                // RIP-relative metadata slot.
                var metadataLoads = nativeRows.Where(n => n.IP < call.Address && call.Address - n.IP < 512 &&
                    n.Code == Iced.Intel.Code.Mov_r64_rm64 && n.Op0Register == Iced.Intel.Register.R8 && n.IsIPRelativeMemoryOperand &&
                    NativeAggregateLaneRecovery.FreshNativeRegister(native, n.IP, call.Address, Iced.Intel.Register.R8, entries)).ToArray();
                if (metadataLoads is not [{ } metadataLoad] ||
                    MetadataResolver.ResolveMethodMetadataSlot(method, metadataLoad.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext metadata ||
                    !SameMethod(metadata, target))
                    continue;

                failure = "argument-transport";
                // Finally, the managed argument locals must match the native register setup.
                if (!TryArguments(call, native, entries, definitions))
                    continue;

                // Promotion is provisional: ValidateReceivers later clears both flags if the
                // receiver cannot be proven.
                call.NativeLeadingReturnBufferTarget = target;
                call.NativeLeadingReturnBufferReferenceArgumentsOnly = true;
                // Keyed by call address and target, so ValidateReceivers only reconsiders calls
                // promoted here for this exact target.
                PendingReceivers.GetOrCreateValue(method).Add((call.Address, target));
                promoted = true;
            }
            finally
            {
                // Runs on every exit from the try block, including continue, so both accepted and
                // rejected calls are logged.
                if (LayoutProbe.Enabled)
                    LayoutProbe.RecordNote("shared-aggregate-call-proof", [method.FullName, call.Address.ToString("X"), promoted ? "accepted" : failure]);
            }
        }
    }

    /// <summary>
    /// Matches operands 2, 3 and 4 to RCX, RDX and R8. Each must be a once-written local copied
    /// from its native register, and the register must stay fresh from that write up to the call.
    /// </summary>
    private static bool TryArguments(
        Instruction call, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        IReadOnlyCollection<ulong> entries,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Expects the target, one local, and three register arguments, which is five operands in
        // all.
        if (call.Operands.Count != 5 || call.Operands[1] is not LocalVariable)
            return false;
        // The register name on each local must match, so a local stored in a different register
        // fails.
        foreach (var (operand, register) in new[] { (2, Iced.Intel.Register.RCX), (3, Iced.Intel.Register.RDX), (4, Iced.Intel.Register.R8) })
        {
            // Also requires the copy instruction's address to be in the decoded body, and its
            // native form to write the expected register first.
            if (call.Operands[operand] is not LocalVariable local || local.Register.Name != X86Utils.GetRegisterName(register) ||
                !definitions.TryGetValue(local, out var producer) || producer.OpCode != OpCode.Move ||
                producer.Operands.Count != 2 || producer.CarriesASpellableConversion ||
                !native.TryGetValue(producer.Address, out var arg) ||
                arg.Op0Kind != Iced.Intel.OpKind.Register || arg.Op0Register != register ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, producer.Address, call.Address, register, entries))
                return false;
            // RCX must be an lea from an RSP-based address with no index, and its managed form
            // must take an address. This ties it to a stack buffer.
            if (operand == 2 && (arg.Mnemonic != Iced.Intel.Mnemonic.Lea ||
                    arg.MemoryBase != Iced.Intel.Register.RSP || arg.MemoryIndex != Iced.Intel.Register.None ||
                    producer.Operands[1] is not AddressOfOperand))
                return false;
            // RDX only needs to come from a mov.
            if (operand == 3 && arg.Mnemonic != Iced.Intel.Mnemonic.Mov)
                return false;
            // R8 must be a 64-bit load from RIP-relative memory, like the metadata slot load
            // checked in Run.
            if (operand == 4 &&
                (arg.Code != Iced.Intel.Code.Mov_r64_rm64 || !arg.IsIPRelativeMemoryOperand))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false, with constructor 0 and contextIndex -1, unless the bytes match the callback
    /// template exactly apart from its variable operand fields.
    /// </summary>
    internal static bool TryWrapper(byte[] bytes, ulong start, float version, out ulong constructor, out int contextIndex)
    {
        constructor = 0;
        contextIndex = -1;
        // Bytes left as zero in the template are filled in per build and are checked separately
        // below.
        byte[] template =
        [
            0x40, 0x53,                                     // push rbx
            0x48, 0x83, 0xec, 0x20,                         // sub rsp,20h
            0x33, 0xc0,                                     // xor eax,eax
            0x0f, 0x57, 0xc0,                               // xorps xmm0,xmm0
            0x0f, 0x11, 0x01,                               // movups [rcx],xmm0
            0x48, 0x89, 0x41, 0x10,                         // mov [rcx+10h],rax
            0x48, 0x8b, 0xd9,                               // mov rbx,rcx
            0x49, 0x8b, 0x40, 0x00,                         // mov rax,[r8+klassOffset]
            0x4c, 0x8b, 0x80, 0, 0, 0, 0,                  // mov r8,[rax+metadataContextOffset]
            0x4d, 0x8b, 0x80, 0, 0, 0, 0,                  // mov r8,[r8+RGCTX descriptor offset]
            0xe8, 0, 0, 0, 0,                               // call constructor
            0x48, 0x8b, 0xc3,                               // mov rax,rbx
            0x48, 0x83, 0xc4, 0x20,                         // add rsp,20h
            0x5b,                                           // pop rbx
            0xc3,                                           // ret
        ];
        // A length mismatch is rejected before any indexing, so the fixed offsets below are always
        // in range.
        if (bytes.Length != template.Length) return false;
        var normalized = (byte[])bytes.Clone();
        // Zeroes the one byte at 24 and the 4-byte fields at 28, 35 and 40, which match the zero
        // placeholders in the template. All other bytes must then match exactly.
        normalized[24] = 0; Array.Clear(normalized, 28, 4); Array.Clear(normalized, 35, 4); Array.Clear(normalized, 40, 4);
        // Every version-selected offset is checked against its actual layout role,
        // never against a Unity build/type identifier.
        if (!normalized.SequenceEqual(template) || Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version) != bytes[24] ||
            !Il2CppClassUsefulOffsets.IsRGCTXDataPtr(BitConverter.ToUInt32(bytes, 28), version))
            return false;
        // The RGCTX displacement must be a non-negative multiple of 8 no larger than 4096. For
        // example, 24 gives slot index 3.
        var metadataIndex = BitConverter.ToInt32(bytes, 35);
        if (metadataIndex < 0 || metadataIndex % 8 != 0 || metadataIndex > 4096)
            return false;
        contextIndex = metadataIndex / 8;
        // Disassembling again gives the absolute call target, because the rel32 operand is
        // relative to the address of the next instruction.
        var nativeRows = X86Utils.Disassemble(bytes, start, false).ToArray();
        if (nativeRows.Length != 15 || nativeRows[10].Code != Iced.Intel.Code.Call_rel32_64)
            return false;
        // A zero target counts as failure.
        constructor = nativeRows[10].NearBranchTarget;
        return constructor != 0;
    }

    /// <summary>
    /// Matches a constructor body against a fixed template, with only the two call displacements
    /// allowed to differ. The first call's target must pass the barrier predicate.
    /// </summary>
    internal static bool TryConstructor(byte[] bytes, ulong start, Func<ulong, bool> barrier)
    {
        byte[] template =
        [
            0x48, 0x89, 0x5c, 0x24, 0x08, 0x57,              // mov [rsp+8],rbx; push rdi
            0x48, 0x83, 0xec, 0x20, 0x48, 0x8b, 0xfa,  // sub rsp,20h; mov rdi,rdx
            0x48, 0x89, 0x11, 0x48, 0x8b, 0xd9,        // mov [rcx],rdx; mov rbx,rcx
            0xe8, 0, 0, 0, 0,                          // call hook
            0xc7, 0x43, 0x08, 0, 0, 0, 0,              // mov dword [rbx+8],0
            0x48, 0x85, 0xff, 0x74, 0x17, 0x8b, 0x47, 0x1c,
            0x89, 0x43, 0x0c, 0x33, 0xc0, 0x48, 0x89, 0x43, 0x10,
            0x48, 0x8b, 0x5c, 0x24, 0x30, 0x48, 0x83, 0xc4, 0x20,
            0x5f, 0xc3,
            0xe8, 0, 0, 0, 0, 0xcc                     // native-only trailing filler
        ];
        // The length check makes the clears below stay within the array.
        if (bytes.Length != template.Length) return false;
        var normalized = (byte[])bytes.Clone();
        Array.Clear(normalized, 20, 4); Array.Clear(normalized, 60, 4);
        if (!normalized.SequenceEqual(template)) return false;
        // The decoded row count and the position of the call confirm that the byte match lines up
        // with instruction boundaries.
        var nativeRows = X86Utils.Disassemble(bytes, start, false).ToArray();
        return nativeRows.Length == 20 && nativeRows[6].Code == Iced.Intel.Code.Call_rel32_64 &&
            barrier(nativeRows[6].NearBranchTarget);
    }

    /// <summary>
    /// For a generic instance this returns the generic type's definition, so different
    /// instantiations of one generic struct compare equal.
    /// </summary>
    private static Il2CppTypeDefinition? DefinitionOf(TypeAnalysisContext type)
        => type is GenericInstanceTypeAnalysisContext instance ? instance.GenericType.Definition : type?.Definition;

    /// <summary>
    /// Accepts only a non-partial instance .ctor returning void with exactly one parameter and no
    /// overrides. Its declaring type must pass Layout with that parameter type as receiver, and the
    /// last field is allowed to be narrower.
    /// </summary>
    internal static bool ConstructorAbi(
        ConcreteGenericMethodAnalysisContext method)
    {
        // The callee must be the concrete target constructor (not an inherited
        // object .ctor).  Keep the target closed, unchanged, and free of
        // unrelated attributes/parameters.
        if (method is not { IsStatic: false, Name: ".ctor", Parameters: [var only], IsPartialInstantiation: false } ||
            method.OverrideAttributes.HasValue || method.OverrideReturnType is not null ||
            method.BaseMethodContext.OverrideReturnType is not null ||
            method.BaseMethodContext.Parameters.Any(p => p.OverrideParameterType is not null) ||
            method.Parameters.Any(p => p.OverrideParameterType is not null) ||
            method.ReturnType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID ||
            method.DeclaringType is not { } declaring)
            return false;
        return Layout(declaring, only.ParameterType, trailingPadding: true);
    }

    /// <summary>
    /// Requires a value type with real field widths and instance size 40. It must have four fields
    /// at offsets 0, 8, 12 and 16, sized 8, 4 and 4, and a last field of 8 bytes (or 1 to 8 with
    /// trailingPadding). No field may be overridden. The first field must be a reference of the
    /// receiver type, the next two must be int, the receiver must have an int at 28, and the inline
    /// size must be 24 with alignment 8.
    /// </summary>
    private static bool Layout(TypeAnalysisContext type, TypeAnalysisContext receiver, bool trailingPadding = false) => type is { IsValueType: true } &&
        !type.HasAnyGenericParameters() && GenericFieldLayout.Get(type) is { WidthsAreStoodIn: false } layout &&
        layout.InstanceSize == 40 && layout.Fields.Length == 4 && layout.Fields.Select(f => f.Offset).SequenceEqual([0, 8, 12, 16]) &&
        layout.Fields.Take(3).Select(f => f.Size).SequenceEqual([8, 4, 4]) && (layout.Fields[3].Size is >= 1 and <= 8 &&
        (trailingPadding || layout.Fields[3].Size == 8) &&
        !layout.Fields.Any(f => f.DefinitionField.OverrideOffset.HasValue || f.DefinitionField.OverrideFieldType is not null) &&
        receiver is not null && !layout.Fields[0].FieldType.IsValueType &&
        ValueTypeStackBufferRecovery.SameSnapshotType(layout.Fields[0].FieldType, receiver) &&
        layout.Fields[1].FieldType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 &&
        layout.Fields[2].FieldType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 &&
        HasInt32Field(receiver, 28)) &&
        GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var width, out var alignment) &&
        width == 24 && alignment == 8;

    // Every class in the receiver's hierarchy up to the first match is checked
    // for an unchanged int field at the given offset.
    private static bool HasInt32Field(TypeAnalysisContext receiver, int offset)
    {
        // Prevents a cyclic base chain from looping, and the walk stops after 16 types.
        var seen = new HashSet<TypeAnalysisContext>();
        for (var current = receiver; current is not null && seen.Add(current) && seen.Count <= 16; current = current.BaseType)
        {
            var layout = GenericFieldLayout.Get(current);
            if (layout is { WidthsAreStoodIn: false } && layout.Fields.Any(field =>
                    field.Offset == offset && field.Size == 4 &&
                    field.FieldType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 &&
                    field.DefinitionField.OverrideOffset is null && field.DefinitionField.OverrideFieldType is null))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects null, value types, byrefs, pointers, generic parameters and any type that still
    /// contains generic parameters.
    /// </summary>
    internal static bool IsClosedReferenceType(TypeAnalysisContext? type)
        => type is not null && !type.IsValueType &&
            type is not (ByRefTypeAnalysisContext or PointerTypeAnalysisContext or GenericParameterTypeAnalysisContext) &&
            !type.HasAnyGenericParameters();

    /// <summary>
    /// A complete instantiation with a MethodRef and base definition, no attribute, return or
    /// parameter overrides, and closed type and method arguments.
    /// </summary>
    private static bool Closed(ConcreteGenericMethodAnalysisContext method)
        => method is { IsPartialInstantiation: false, MethodRef: not null, BaseMethodContext.Definition: not null } &&
            method.OverrideAttributes is null && method.OverrideReturnType is null &&
            method.BaseMethodContext.OverrideReturnType is null &&
            method.Parameters.All(p => p.OverrideParameterType is null) &&
            method.TypeGenericParameters.Concat(method.MethodGenericParameters).All(t => !t.HasAnyGenericParameters());

    /// <summary>
    /// Both methods must be closed and share a base definition. Their type and method arguments
    /// must match in count and pairwise by snapshot type.
    /// </summary>
    private static bool SameMethod(ConcreteGenericMethodAnalysisContext a, ConcreteGenericMethodAnalysisContext b)
        => Closed(a) && Closed(b) && ReferenceEquals(a.BaseMethodContext.Definition, b.BaseMethodContext.Definition) &&
            a.TypeGenericParameters.Count == b.TypeGenericParameters.Count &&
            a.MethodGenericParameters.Count == b.MethodGenericParameters.Count &&
            a.TypeGenericParameters.Zip(b.TypeGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(x => x) &&
            a.MethodGenericParameters.Zip(b.MethodGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(x => x);
}
