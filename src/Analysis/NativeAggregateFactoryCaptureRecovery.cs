/*
 * Recovers calls to native generic factories that fill a caller stack buffer with a small
 * constructed value, and rewrites each one as a call that produces that value. Run screens each
 * six-operand ISIL call and checks its native x86-64 form against the Iced decoding, instruction
 * by instruction. It uses TryRoot to trace the method-info argument back to an IP-relative method
 * slot and an RGCTX index that name the generic factory. A call is rewritten, together with its
 * read-back copy and any low-lane register snapshots, only when every argument load, the buffer
 * layout and that single copy agree. Plain, SameBlockBefore, Dominates and Reads are the shared
 * predicates behind these checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateFactoryCaptureRecovery
{
    /// <summary>
    /// Returns true when at least one call was rewritten, and false when a gate fails or nothing
    /// matched. Rewrites change graph rows, method locals and local types in place.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // The checks below read RCX, RDX, R8, R9 and RSP-relative native encodings, so only 64-bit
        // PE binaries with the x86 instruction set and aggregate value modelling are handled.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) || method.ControlFlowGraph is null ||
            method.AppContext.Binary is not PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;
        var graph = method.ControlFlowGraph;
        var rows = graph.Instructions;
        // This is a cheap pre-scan: without any call shaped as a target address plus five locals
        // there is nothing to match, so the native disassembly is skipped.
        if (!rows.Any(r => r.OpCode == OpCode.Call && r.Operands is { Count: 6 } &&
                           r.Operands[0] is ulong && r.Operands[1] is LocalVariable &&
                           r.Operands[2] is LocalVariable && r.Operands[3] is LocalVariable &&
                           r.Operands[4] is LocalVariable && r.Operands[5] is LocalVariable))
            return false;
        // Keyed by instruction pointer, so each ISIL row can be matched to the native instruction
        // at its Address.
        var native = X86Utils.Iterate(method).ToDictionary(n => n.IP);
        // Only locals written exactly once are kept; a local with two writers has no entry, so
        // every later definition lookup for it fails.
        var definitions = rows.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        bool changed = false;
        // The loop walks an array snapshot, while rows itself is still queried inside for readers
        // and copies.
        var snapshot = rows.ToArray();
        foreach (var call in snapshot)
        {
            // Operands are fixed by position: target address, discarded result, stack buffer
            // (RCX), descriptor (RDX), zero (R8) and method info (R9). A rewritten call has four
            // operands and ReturnBufferRecovered set, so a second Run skips it.
            if (call is not { OpCode: OpCode.Call, NumericConversion: null, WidthExtension: null, ReturnBufferRecovered: false } ||
                call.Operands is not { Count: 6 } o || o[0] is not ulong factoryTarget ||
                o[1] is not LocalVariable discarded || o[2] is not LocalVariable buffer ||
                o[3] is not LocalVariable descriptor || o[4] is not LocalVariable zero || o[5] is not LocalVariable info)
                continue;
            // The discarded result must not be read anywhere else.
            if (rows.Any(r => !ReferenceEquals(r, call) && r.Sources.Any(operand => Reads(operand, discarded))))
                continue;
            // The native instruction must be a direct rel32 call to the same target. TryRoot
            // supplies the root method and RGCTX index from the method-info load chain, and the
            // metadata callback cross-checks the slot address.
            if (!native.TryGetValue(call.Address, out var invoke) || invoke.Code != Code.Call_rel32_64 ||
                invoke.NearBranchTarget != factoryTarget ||
                !TryRoot(graph, definitions, native, call, info, method.AppContext.MetadataVersion, out var root,
                    out var dataIndex, slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot)))
                continue;
            // The root's RGCTX entry at dataIndex must resolve to another concrete generic method,
            // which serves as the template of the factory.
            if (root is not ConcreteGenericMethodAnalysisContext rootFactory ||
                GenericContextMethodRecovery.ResolveRGCTXDataMethod(rootFactory, dataIndex) is not ConcreteGenericMethodAnalysisContext template)
                continue;
            ConcreteGenericMethodAnalysisContext factory;
            // The template's type and method arguments may refer to the root's generic parameters,
            // so each one is instantiated against the root's type and method arguments.
            try { factory = new(template.BaseMethodContext, template.TypeGenericParameters.Select(t => Cpp2IL.Core.Utils.GenericInstantiation.Instantiate(t, rootFactory.TypeGenericParameters, rootFactory.MethodGenericParameters)), template.MethodGenericParameters.Select(t => Cpp2IL.Core.Utils.GenericInstantiation.Instantiate(t, rootFactory.TypeGenericParameters, rootFactory.MethodGenericParameters))); }
            // A template that cannot be instantiated is skipped.
            catch (ArgumentException) { continue; }
            catch (IndexOutOfRangeException) { continue; }
            // The proof describes what the managed factory builds: result type, fields and an
            // optional projection. Without a proof the call is left alone.
            var proof = ManagedAggregateFactoryProof.Get(rootFactory, factory);
            // The root's return type must lay out inline in exactly 8 or 16 bytes, and the native
            // body at factoryTarget must pass NativeConstructedValuePayloadProof.Read for the
            // proof's fields.
            if (proof is null || !GenericFieldLayout.TryGetInlineSizeAndAlignment(rootFactory.ReturnType, 8, 0, false, out var size, out _) || size is not (8 or 16) ||
                !NativeConstructedValuePayloadProof.Read(method, factoryTarget, size, proof.Fields))
                continue;
            // Arguments: RCX = stack buffer, RDX = descriptor, R8D = 0.
            if (!definitions.TryGetValue(buffer, out var dispatch) || !Plain(dispatch) ||
                dispatch.Operands[1] is not AddressOfOperand address || address.Value is not LocalVariable home ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var offset) || offset >= 0 || offset + size > 0 ||
                !native.TryGetValue(dispatch.Address, out var clear) || clear.Code != Code.Lea_r64_m ||
                clear.Op0Register != Register.RCX || clear.MemoryBase != Register.RSP || clear.MemoryIndex != Register.None ||
                (long)clear.MemoryDisplacement64 < 32 ||
                !SameBlockBefore(graph, dispatch, call) || !NativeAggregateLaneRecovery.FreshNativeRegister(native, dispatch.Address, call.Address, Register.RCX) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, dispatch.Address, call.Address, Register.RSP) ||
                !definitions.TryGetValue(descriptor, out var definition) || !Plain(definition) ||
                !native.TryGetValue(definition.Address, out var load) || load.Code != Code.Mov_r64_rm64 ||
                load.Op0Register != Register.RDX || load.Op1Kind != OpKind.Register || !SameBlockBefore(graph, definition, call) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, definition.Address, call.Address, Register.RDX) ||
                (descriptor.Type is not null && !NativeInlinePairGetterProof.AcceptsReference(descriptor.Type, rootFactory.DeclaringType)) ||
                !definitions.TryGetValue(zero, out var zeroDef) || !Plain(zeroDef) ||
                zeroDef.Operands[1] is not (0 or 0L) ||
                !native.TryGetValue(zeroDef.Address, out var clearZero) || clearZero.Code != Code.Xor_r32_rm32 ||
                clearZero.Op0Register != Register.R8D || clearZero.Op1Register != Register.R8D ||
                !SameBlockBefore(graph, zeroDef, call) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, zeroDef.Address, call.Address, Register.R8))
                continue;
            // The buffer must be read back by exactly one copy directly after the call.
            var copies = rows.Where(r => r.Address == invoke.NextIP && Plain(r) &&
                r.Operands is [LocalVariable, LocalVariable source] && ReferenceEquals(source, home)).ToArray();
            // The copy must be an RSP-relative load at the same displacement as the LEA that set
            // RCX, exactly size bytes wide, in the call's block. The earlier rule puts the home
            // slot at a negative offset with offset + size <= 0: for size 16, offset -16 gives 0
            // and passes, while -8 gives 8 and fails. Together these tie the value read back to
            // the whole buffer the factory filled.
            if (copies is not [var copy] || copy.Destination is not LocalVariable value ||
                !native.TryGetValue(copy.Address, out var copyLoad) || copyLoad.Op1Kind != OpKind.Memory ||
                copyLoad.MemoryBase != Register.RSP || copyLoad.MemoryIndex != Register.None ||
                copyLoad.MemoryDisplacement64 != clear.MemoryDisplacement64 || copyLoad.MemorySize.GetSize() != size ||
                copyLoad.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqu or Mnemonic.Movups) ||
                method.FrameAccessWidths.GetValueOrDefault((copy, 1)) != size ||
                !ReferenceEquals(graph.FindBlockByInstruction(copy), graph.FindBlockByInstruction(call)) ||
                (value.Type is not null && !ValueTypeStackBufferRecovery.SameSnapshotType(value.Type, proof.Result)))
                continue;
            // For a call at 0x1400012A0 the name is constructed_value_1400012A0, so each call site
            // gets its own name.
            var constructedName = "constructed_value_" + call.Address.ToString("X");
            var constructed = new LocalVariable(constructedName, new Cpp2IL.Core.ISIL.Register(null, constructedName, -1), rootFactory.ReturnType)
            {
                TypeFromCallSignature = true
            };
            method.Locals.Add(constructed);
            // An untyped descriptor takes the root factory's declaring type; a typed one was
            // already checked to accept that type.
            if (descriptor.Type is null)
                descriptor.Type = rootFactory.DeclaringType;
            // Buffer, discarded result and method info are dropped; constructed takes the result
            // position the discarded local held, followed by the descriptor and zero arguments.
            call.Operands = [rootFactory, constructed, descriptor, zero];
            call.ReturnBufferRecovered = true;
            // value takes the proof's result type, which can differ from constructed's type when a
            // projection is applied.
            value.Type = proof.Result;
            value.TypeFromCallSignature = true;
            // With a projection, the read-back becomes a call to it that receives the address of
            // constructed; otherwise it becomes a plain move from constructed.
            if (proof.Projection is { } projection)
            {
                copy.OpCode = OpCode.Call;
                copy.Operands = [projection, value, new AddressOfOperand(constructed)];
                copy.ReturnBufferRecovered = true;
            }
            else
            {
                copy.Operands = [value, constructed];
            }
            copy.PreservesReadTiming = true;
            // A field at offset 0, 8 bytes wide and taken from argument 1 means the low 64 bits of
            // value hold the descriptor, so movq snapshots of that lane can read the descriptor
            // directly.
            if (proof.Fields.Any(f => f is { Offset: 0, Width: 8, Argument: 1 }))
            {
                foreach (var low in rows.Where(r => LowReferenceSnapshot(r, value, native)))
                {
                    // Only snapshots after the copy in the same block are rewritten, and only when
                    // the XMM register the copy loaded passes FreshNativeRegister over that span.
                    if (!SameBlockBefore(graph, copy, low) ||
                        !NativeAggregateLaneRecovery.FreshNativeRegister(native, copy.Address, low.Address, copyLoad.Op0Register))
                        continue;
                    // The snapshot's source changes from value to the descriptor, and its
                    // destination takes the declaring type.
                    low.Operands[1] = descriptor;
                    ((LocalVariable)low.Destination!).Type = rootFactory.DeclaringType;
                    ((LocalVariable)low.Destination!).TypeFromCallSignature = true;
                    low.PreservesReadTiming = true;
                }
            }
            // Any single rewrite makes Run return true.
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// A two-operand move with no numeric conversion, width extension or spellable conversion; the
    /// callers rely on this so that operand 1 is the moved value unchanged.
    /// </summary>
    private static bool Plain(Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
        row.NumericConversion is null && row.WidthExtension is null && !row.CarriesASpellableConversion;

    /// <summary>
    /// True only when both rows share one non-null block and first has the lower index in it; rows
    /// in different blocks give false even if one always runs first.
    /// </summary>
    private static bool SameBlockBefore(ISILControlFlowGraph graph, Instruction first, Instruction last)
    {
        var block = graph.FindBlockByInstruction(first);
        return block is not null && ReferenceEquals(block, graph.FindBlockByInstruction(last)) && block.Instructions.IndexOf(first) < block.Instructions.IndexOf(last);
    }
    /// <summary>
    /// Block dominance plus, within one block, program order. TryRoot uses it on the method-table
    /// path, where the slot load may sit in an earlier block.
    /// </summary>
    private static bool Dominates(ISILControlFlowGraph graph, Instruction first, Instruction last)
    {
        var firstBlock = graph.FindBlockByInstruction(first);
        var lastBlock = graph.FindBlockByInstruction(last);
        return firstBlock is not null && lastBlock is not null &&
            DominatorInfo.ForDominanceQueries(graph).Dominates(firstBlock, lastBlock) &&
            (!ReferenceEquals(firstBlock, lastBlock) || SameBlockBefore(graph, first, last));
    }

    // A plain move of the value into a 64-bit register, natively a `movq` from its XMM register.
    internal static bool LowReferenceSnapshot(Instruction row, LocalVariable value,
        IReadOnlyDictionary<ulong, NativeInstruction> native) => Plain(row) && row.Operands is { Count: 2 } &&
        row.Operands[0] is LocalVariable destination && row.Operands[1] is LocalVariable source &&
        ReferenceEquals(source, value) &&
        native.TryGetValue(row.Address, out var n) && n.Mnemonic == Mnemonic.Movq &&
        n.OpCount == 2 && n.Op0Kind == OpKind.Register && n.Op0Register.GetSize() == 8 &&
        n.Op1Kind == OpKind.Register && n.Op1Register.GetSize() == 16 &&
        destination.Register.Name == X86Utils.GetRegisterName(n.Op0Register) &&
        source.Register.Name == X86Utils.GetRegisterName(n.Op1Register) && !n.HasLockPrefix &&
        !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;

    // Follows the method-info argument (R9) back through its chain of 64-bit loads to an
    // IP-relative method slot, and resolves the RGCTX data index that the chain reads.
    internal static bool TryRoot(ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<ulong, NativeInstruction> native, Instruction call, LocalVariable info, float version,
        out MethodAnalysisContext? root, out int index, Func<ulong, MethodAnalysisContext?>? metadataAt = null, bool fromMethodTable = false)
    {
        // Both outs are reset first, so every failing path leaves root null and index -1.
        root = null;
        index = -1;
        // The chain is walked backwards: info is loaded from [slot + a], and slot is loaded from a
        // further base. Each link must pass EvidenceDef.
        if (!EvidenceDef(info, out var getProducer, out var getMemory) || getMemory.Base is not LocalVariable slotLocal ||
            !EvidenceDef(slotLocal, out var slotProducer, out var slotMemory))
            return false;
        var slotLoad = slotProducer;
        var slotAccess = slotMemory;
        var slotAddress = slotLocal;
        // Without fromMethodTable one more link is required: slot's base is itself loaded from
        // [info2 + c], giving info2, read, slot, info. With fromMethodTable, slot is loaded
        // straight from info2.
        if (!fromMethodTable)
        {
            if (slotMemory.Base is not LocalVariable read ||
                !EvidenceDef(read, out var readProducer, out var readMemory) || !SameBlockBefore(graph, readProducer, slotProducer) || !NativeAggregateLaneRecovery.FreshNativeRegister(native, readProducer.Address, slotProducer.Address, native[readProducer.Address].Op0Register))
                return false;
            slotLoad = readProducer;
            slotAccess = readMemory;
            slotAddress = read;
        }
        // info2 must come from a plain move of a MethodAnalysisContext whose native form is an
        // 8-byte RIP-relative mov into the same register.
        if (slotAccess.Base is not LocalVariable info2 || !definitions.TryGetValue(info2, out var instLoadIndexRow) || !Plain(instLoadIndexRow) ||
            instLoadIndexRow.Operands[1] is not MethodAnalysisContext row ||
            !(fromMethodTable ? Dominates(graph, instLoadIndexRow, slotLoad) : SameBlockBefore(graph, instLoadIndexRow, slotLoad)) || !SameBlockBefore(graph, slotProducer, getProducer) ||
            !native.TryGetValue(instLoadIndexRow.Address, out var slotLoadInst) || slotLoadInst.Code != Code.Mov_r64_rm64 ||
            !slotLoadInst.IsIPRelativeMemoryOperand || slotLoadInst.MemorySize.GetSize() != 8 ||
            info2.Register.Name != X86Utils.GetRegisterName(slotLoadInst.Op0Register))
            return false;
        // When a metadata callback is given, the method it resolves at that RIP-relative address
        // must be the same method as the row's operand.
        if (row is not ConcreteGenericMethodAnalysisContext rowFactory ||
            (metadataAt is not null &&
             (metadataAt(slotLoadInst.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext slotMethod ||
              !NativeByRefMethodInfoProof.SameMethod(rowFactory, slotMethod))))
            return false;
        // Register freshness is checked along each link, and the final load must target R9, the
        // fourth argument register, unchanged up to the call.
        if (!NativeAggregateLaneRecovery.FreshNativeRegister(native, instLoadIndexRow.Address, slotLoad.Address, slotLoadInst.Op0Register, null, fromMethodTable) ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native, slotProducer.Address, getProducer.Address, native[slotProducer.Address].Op0Register) ||
            native[getProducer.Address].Op0Register != Register.R9 ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native, getProducer.Address, call.Address, Register.R9))
            return false;
        // A copy of definitions redefines the slot address as a load based on a local flagged
        // IsMethodInfo, so the RGCTX index lookup sees the validated method info as the base of
        // the chain.
        var methodInfoLocal = new LocalVariable("validated_method_info", info2.Register, null) { IsMethodInfo = true };
        Dictionary<LocalVariable, Instruction> methodDefinitions = new(definitions);
        var access = slotAccess;
        access.Base = methodInfoLocal;
        methodDefinitions[slotAddress] = new Instruction(slotLoad.Index, OpCode.Move, new object[] { slotAddress, access });
        // The method-table path asks for a method RGCTX index and the other path for a general
        // RGCTX index; both read getMemory at 8-byte width.
        if (!(fromMethodTable
            ? GenericContextMethodRecovery.TryGetMethodRGCTXDataIndex(getMemory, methodDefinitions, 8, version, false, out index)
            : GenericContextMethodRecovery.TryGetRGCTXDataIndex(getMemory, methodDefinitions, 8, version, false, out index))) return false;
        // root is set only here, after index has been filled on success.
        root = row;
        return true;

        // A plain, block-local 64-bit register load from [base + constant] that reaches the call.
        bool EvidenceDef(LocalVariable local, out Instruction producer, out MemoryOperand memory)
        {
            memory = default;
            // The ISIL operand and the Iced decoding must agree: no index, an 8-byte load, a
            // displacement equal to the addend, and matching destination and base register names.
            // The load must also sit in the call's block before the call.
            if (definitions.TryGetValue(local, out producer!) && Plain(producer) &&
                producer.Operands[1] is MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } candidate &&
                SameBlockBefore(graph, producer, call) && native.TryGetValue(producer.Address, out var n) && n.Code == Code.Mov_r64_rm64 &&
                n.Op1Kind == OpKind.Memory && n.MemoryIndex == Register.None && n.MemorySize.GetSize() == 8 &&
                (long)n.MemoryDisplacement64 == candidate.Addend &&
                local.Register.Name == X86Utils.GetRegisterName(n.Op0Register) && candidate.Base is LocalVariable bl &&
                bl.Register.Name == X86Utils.GetRegisterName(n.MemoryBase))
            {
                memory = candidate;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Recurses through address-of targets and memory base and index, and checks field-reference
    /// locals; any other operand kind counts as no read. Run uses it to require that the discarded
    /// result is never read.
    /// </summary>
    private static bool Reads(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable l => ReferenceEquals(l, local),
        AddressOfOperand a => Reads(a.Value, local),
        FieldReference f => ReferenceEquals(f.Local, local),
        MemoryOperand m => Reads(m.Base, local) || Reads(m.Index, local),
        _ => false,
    };
}
