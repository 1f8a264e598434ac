using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>Proves native access/transform widths before binary metadata can collapse reference slots.</summary>
internal static partial class NativeReferenceSliceRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only methods with no exceptional entries, in a 64-bit PE binary, under the x86
        // instruction set are considered; every other method returns false without changes.
        if (method.ControlFlowGraph is not { ExceptionalEntries.Count: 0 } graph ||
            method.AppContext.Binary is not LibCpp2IL.PE.PE pe || pe.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;

        // Cheap rejection: every frame transform must see a natural pointer-width generic slot load.
        if (!graph.Instructions.Any(row => row.OpCode == OpCode.Move && row.Operands is [LocalVariable, LocalVariable { Type: GenericInstanceTypeAnalysisContext } source] && method.FrameAccessWidths.GetValueOrDefault((row, 1)) == 8))
            return false;

        // When this environment variable names a file, each stage appends a marker line to it;
        // when it is unset or empty, no tracing happens.
        var tracePath = System.Environment.GetEnvironmentVariable("CPP2IL_REFERENCE_SLICE_TRACE");
        if (!string.IsNullOrEmpty(tracePath))
            System.IO.File.AppendAllText(tracePath, $"METHOD {method.FullName}\n");

        // Cheap rejection: the method must be a closed owned entry with no unwind/landing-pad subregions. That lets us prove
        // every native memory operation belongs to this transform and not to a helper or exception continuation.
        if (!NativeUnwindFunctionOwnership.TryGetRange(pe, method.UnderlyingPointer, out var nativeStart, out var nativeEnd, true) ||
            nativeStart != method.UnderlyingPointer || nativeEnd <= nativeStart || nativeEnd - nativeStart > 16384 ||
            !NativeExceptionalEntryProof.TryRead(pe, nativeStart, nativeEnd, out var entries, out _) || entries.Count != 0 || !NativeExceptionalEntryProof.HasClosedDirectEntries(pe, nativeStart, (int)(nativeEnd - nativeStart)))
            return false;

        if (!string.IsNullOrEmpty(tracePath))
            System.IO.File.AppendAllText(tracePath, $"OWNED {method.FullName}\n");

        // Decodes the native body once here and passes it to the graph-level pass, which looks up
        // every CFG row's native counterpart in it by address.
        var native = X86Utils.Iterate(method).ToArray();
        // The producer delegate accepts a call only when four things hold. The target is an
        // original non-generic method returning through a hidden buffer. The call's direct target
        // is that method's own pointer. That address is registered to exactly this one method
        // object. NativeReturnedOutputPointerProof accepts the pointer.
        return Run(graph, native, (row, operand) => method.FrameAccessWidths.GetValueOrDefault((row, operand)), (call, target) => OriginalTarget(target) && WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var pointer) && pointer == target.UnderlyingPointer && method.AppContext.MethodsByAddress.TryGetValue(pointer, out var registered) && registered is [var only] && ReferenceEquals(only, target) && NativeReturnedOutputPointerProof.Matches(method.AppContext, pointer),
            (call, type) => OriginalReceiver(method, call, type));
    }

    /// <summary>
    /// Accepts a receiver-taking call only when it is a parameterless bool instance method of the
    /// same generic type, whose metadata token came from one RIP-relative load in the same block.
    /// </summary>
    private static bool OriginalReceiver(MethodAnalysisContext method, Instruction call, TypeAnalysisContext type)
    {
        // The call must carry the captured method followed by three locals, the last being the
        // token local. The captured method and its base definition must have no parameters and no
        // overrides. The direct call address must resolve to exactly one matching registration.
        if (call.Operands is not [ConcreteGenericMethodAnalysisContext { MethodRef: not null } captured, LocalVariable, LocalVariable, LocalVariable receiver] ||
            captured.IsStatic || captured.Parameters.Count != 0 || captured.GenericParameters.Count != 0 || captured.MethodGenericParameters.Count != 0 || captured.OverrideAttributes.HasValue || captured.OverrideReturnType is not null || captured.OverrideImplAttributes.HasValue ||
            captured.DefaultReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN || !ValueTypeStackBufferRecovery.SameSnapshotType(captured.DeclaringType, type) ||
            captured.BaseMethodContext is not { Definition: not null } target || target.OverrideAttributes.HasValue || target.OverrideReturnType is not null || target.OverrideImplAttributes.HasValue ||
            target.Parameters is not [] || target.Definition.parameterCount != 0 || target.IsStatic || target.IsAbstract || (target.DefaultAttributes & System.Reflection.MethodAttributes.PinvokeImpl) != 0 || target.DeclaringType.OverrideAttributes.HasValue || target.DeclaringType.OverrideBaseType is not null ||
            !WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var pointer) || !method.AppContext.MethodsByAddress.TryGetValue(pointer, out var registered) || !RegisteredReceiver(pointer, captured, registered))
            return false;

        // The token local must have exactly one defining row, a plain Move of a method context
        // with no conversion or width change. A second definition would make the token's origin
        // ambiguous.
        var definitions = method.ControlFlowGraph!.Instructions.Where(r => r.Destination == receiver).ToArray();
        if (definitions is not [{ OpCode: OpCode.Move, Operands: [_, MethodAnalysisContext context] } load] || !SameCapturedMethod(context, captured) || load.CarriesASpellableConversion || load.NumericConversion.HasValue || load.WidthExtension.HasValue)
            return false;

        // The native instruction at the token load's address must be a single 8-byte mov rdx from
        // an RIP-relative slot with no prefixes. That slot must resolve to the same captured
        // generic method.
        var native = X86Utils.Iterate(method).ToArray();
        if (native.Where(n => n.IP == load.Address).ToArray() is not [{ Code: Iced.Intel.Code.Mov_r64_rm64, Op0Register: Register.RDX, Op1Kind: OpKind.Memory, IsIPRelativeMemoryOperand: true } address] || address.MemorySize.GetSize() != 8 || address.HasLockPrefix || address.HasRepPrefix || address.HasRepnePrefix || address.SegmentPrefix != Register.None || !SameCapturedMethod(MetadataResolver.ResolveMethodMetadataSlot(method, address.IPRelativeMemoryAddress), captured))
            return false;

        // The materialisation, RegisteredMethodInfo token, receiver, and the already-accepted return slot must not cross
        // possible callbacks or another stack-token/native shape. Dominance is checked by the enclosing transform.
        var block = method.ControlFlowGraph.FindBlockByInstruction(call);
        // Requiring the load and the call to share a block, with the load first, keeps the token
        // within straight-line code; dominance across blocks is left to the caller.
        if (block is null || !ReferenceEquals(block, method.ControlFlowGraph.FindBlockByInstruction(load)) || block.Instructions.IndexOf(load) >= block.Instructions.IndexOf(call) || !TokenIsConfined(method.ControlFlowGraph, load, call, receiver))
            return false;

        // Dirty accesses and safe ancestry of rsp or the exact registration token poison the identity proof. Exact origin is
        // required: Cpp2IL offsets must not hide a previous descriptor, continuation descriptor, or aligned-stack adapter.
        return MetadataTransport(native, load.Address, call.Address);
    }

    /// <summary>Checks whether a RegisteredMethodInfo-producing capture names the same generic method metadata and ABI as the receiver.</summary>
    internal static bool SameCapturedMethod(MethodAnalysisContext captured, ConcreteGenericMethodAnalysisContext target) =>
        captured is ConcreteGenericMethodAnalysisContext registered && registered.MethodRef is not null && target.MethodRef is not null &&
        ReferenceEquals(registered.MethodRef.MethodSpec, target.MethodRef.MethodSpec) && ReferenceEquals(registered.BaseMethodContext, target.BaseMethodContext) &&
        registered.TypeGenericParameters.SequenceEqual(target.TypeGenericParameters) && registered.MethodGenericParameters.SequenceEqual(target.MethodGenericParameters) &&
        NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(registered, target);

    /// <summary>Checks that the RegisteredMethodInfo token has no sibling definition, alias, or flattened continuation use.</summary>
    internal static bool TokenIsConfined(ISILControlFlowGraph graph, Instruction load, Instruction call, LocalVariable info) =>
        !graph.Instructions.Any(r => !ReferenceEquals(r, load) && !ReferenceEquals(r, call) && r.Operands.Any(o => Contains(o, info)));

    /// <summary>Rejects any native operation other than the matching rdx metadata load and owned adapter before the RegisteredMethodInfo call.</summary>
    internal static bool MetadataTransport(System.Collections.Generic.IReadOnlyList<Iced.Intel.Instruction> native, ulong load, ulong call)
    {
        // Each instruction strictly between the load and the call must pass one of two tests.
        // Either it is a direct jump whose targets stay inside (load, call], or it meets all three
        // of these conditions: it never uses RSP except as a read, it only reads memory, and it is
        // not a stack instruction. If load is not below call, the result is false.
        var factory = new InstructionInfoFactory();
        return load < call && native.Where(n => n.IP > load && n.IP < call).All(n =>
            n.IP == load || NativeTransformProof.DirectJumpTargets(n, null).TryGetValue(n.IP, out var targets) && targets.Any(t => t > load && t <= call) || factory.GetInfo(n).GetUsedRegisters().All(u => Iced.Intel.RegisterExtensions.GetFullRegister(u.Register) != Register.RSP || (u.Access == OpAccess.Read && (n.Mnemonic is Mnemonic.Push or Mnemonic.Pop or Mnemonic.Call or Mnemonic.Ret || n.Op0Register != Register.RSP && n.Op1Register != Register.RSP))) &&
            factory.GetInfo(n).GetUsedMemory().All(m => m.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.NoMemAccess)
              && !n.IsStackInstruction);
    }

    /// <summary>Admits only a non-overloaded registration carrying the exact concrete metadata and calling convention.</summary>
    internal static bool RegisteredReceiver(ulong pointer, ConcreteGenericMethodAnalysisContext target, System.Collections.Generic.IReadOnlyList<MethodAnalysisContext> registrations)
    {
        // Filters the registrations to concrete generic contexts, then returns true only if
        // exactly one remains. That one must have the same entry pointer and generic variant
        // pointer, the same base method, and the same signature and ABI. A zero pointer, or two
        // matches, fails.
        return pointer != 0 && target.MethodRef is not null && registrations.OfType<ConcreteGenericMethodAnalysisContext>().Where(m => m.MethodRef is not null && m.UnderlyingPointer == pointer && m.MethodRef.GenericVariantPtr == pointer && ReferenceEquals(m.BaseMethodContext, target.BaseMethodContext) && NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(m, target)).ToArray() is [_];
    }

    /// <summary>
    /// Finds a local inside an operand, looking through address-of wrappers, a field reference's
    /// owning local, and a memory operand's base and index; literals and other operand kinds never
    /// match.
    /// </summary>
    private static bool Contains(object operand, LocalVariable local) => operand switch
    {
        LocalVariable v => ReferenceEquals(v, local),
        AddressOfOperand a => Contains(a.Value, local),
        FieldReference f => ReferenceEquals(f.Local, local),
        MemoryOperand m => Contains(m.Base, local) || Contains(m.Index, local),
        _ => false
    };

    /// <summary>
    /// An original target is a concrete, non-generic, non-abstract, non-P/Invoke method with no
    /// overrides. Its definition pointer must equal its runtime pointer, and its defined parameter
    /// count must match the context's. It must return an oversized structure, so the result comes
    /// back through a buffer pointer in rax.
    /// </summary>
    internal static bool OriginalTarget(MethodAnalysisContext target) => target.Definition is not null &&
        target.Definition.MethodPointer != 0 && target.Definition.MethodPointer == target.UnderlyingPointer && target is not ConcreteGenericMethodAnalysisContext &&
        target.GenericParameters.Count == 0 && !GenericInstantiation.HasAnyGenericParameters(target.DeclaringType) && target.DeclaringType.Definition is not null && !target.DeclaringType.OverrideAttributes.HasValue && target.DeclaringType.OverrideBaseType is null &&
        !target.IsAbstract && (target.DefaultAttributes & System.Reflection.MethodAttributes.PinvokeImpl) == 0 && !target.OverrideAttributes.HasValue && !target.OverrideImplAttributes.HasValue &&
        target.OverrideReturnType is null && target.Definition.parameterCount == target.Parameters.Count && target.Parameters.All(p => p.Definition is not null && p.OverrideParameterType is null && p.OverrideAttributes is null) &&
        X64CallingConventionResolver.IsReturningAnOversizedStructure(target);
    /// <summary>
    /// Returns the concrete reference field that occupies the first eight bytes of a closed generic
    /// value type, or null when the type's layout cannot prove that shape.
    /// </summary>
    internal static FieldAnalysisContext? ReferenceField(TypeAnalysisContext type)
    {
        // The only concrete shape whose generic setter writes all sixteen bytes: exactly one eight-byte reference payload.
        // Any wider/default or class semantics remain ungeneralised.
        if (type is not GenericInstanceTypeAnalysisContext instance || !type.IsValueType || GenericInstantiation.HasAnyGenericParameters(type) || type.OverrideAttributes.HasValue || type.OverrideBaseType is not null ||
            instance.GenericType is not { Definition: not null } generic || generic.OverrideAttributes.HasValue || generic.OverrideBaseType is not null || (generic.DefaultAttributes & System.Reflection.TypeAttributes.LayoutMask) == System.Reflection.TypeAttributes.ExplicitLayout ||
            generic.Fields.Any(f => f.BackingData is null || f.OverrideOffset.HasValue || f.OverrideAttributes.HasValue || f.OverrideFieldType is not null))
            return null;

        var layout = GenericFieldLayout.Get(type);
        if (layout is not { WidthsAreStoodIn: false, InstanceSize: 32 } || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) || size != 16)
            return null;
        // Exactly one placement may be an eight-byte field at offset zero; zero or several such
        // placements leave the payload owner unknown.
        var payloads = layout.Fields.Where(f => f.Offset == 0 && f.Size == 8).ToArray();
        if (payloads.Length != 1)
            return null;
        var placement = payloads[0];
        var field = placement.DefinitionField;
        // The field must be a public instance field declared on the generic definition, typed as a
        // closed, defined reference type. The shared-generic placeholder and wrapped or
        // runtime-class types are rejected. No other field may start in the first eight bytes.
        if (!ReferenceEquals(field.DeclaringType, generic) || !generic.Fields.Contains(field) || field.IsStatic || (field.DefaultAttributes & System.Reflection.FieldAttributes.FieldAccessMask) != System.Reflection.FieldAttributes.Public ||
            placement.FieldType.IsValueType || GenericInstantiation.HasAnyGenericParameters(placement.FieldType) || placement.FieldType is { Namespace: "Unity.IL2CPP.Metadata", Name: "__Il2CppFullySharedGenericType" } or WrappedTypeAnalysisContext or RuntimeClassTypeAnalysisContext ||
            placement.FieldType.Definition is null || layout.Fields.Any(f => !ReferenceEquals(f.DefinitionField, field) && f.Offset < 8))
            return null;
        // The field is instantiated with the instance's generic arguments and kept only if its
        // concrete type matches the laid-out type, so a substitution that changes the type returns
        // null.
        var concrete = field.MakeConcreteGenericField(instance.GenericArguments);
        return ValueTypeStackBufferRecovery.SameSnapshotType(concrete.DefaultFieldType, placement.FieldType) ? concrete : null;
    }

    /// <summary>Rewrites whole 64-bit frame-slot loads to a proven eight-byte reference-value field of the same frame token.</summary>
    internal static bool Run(ISILControlFlowGraph graph, System.Collections.Generic.IReadOnlyList<Iced.Intel.Instruction> native, System.Func<Instruction, int, int> width,
        System.Func<Instruction, MethodAnalysisContext, bool> originalProducer, System.Func<Instruction, TypeAnalysisContext, bool>? originalReceiver = null)
    {
        // Maps each local to its defining row, but only when the local has exactly one definition;
        // a local assigned twice is absent from the dictionary, so every chain step through it
        // fails.
        var instructions = graph.Instructions;
        var definitions = instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        // Distinct IP collection keys protect every CFG-to-native correspondence below from defensive duplicate records.
        if (native.Select(n => n.IP).Distinct().Count() != native.Count)
            return false;
        // Safe to build only after the duplicate-IP check above, because ToDictionary throws on a
        // repeated key.
        var nativeByAddress = native.ToDictionary(n => n.IP);

        // A plain move carries exactly two operands and no numeric, width or spellable conversion,
        // so the value passes through bit for bit.
        static bool Move(Instruction row) => row is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null, CarriesASpellableConversion: false };

        // Build dominance once for the whole method and query transform producer/copy/store order directly.
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // Within a block, ordering is by position in the block. Across blocks, the first block
        // must dominate the second. If a row has no block, the answer is false.
        bool Before(Instruction first, Instruction second)
        {
            var firstBlock = graph.FindBlockByInstruction(first);
            var secondBlock = graph.FindBlockByInstruction(second);
            return firstBlock is not null && secondBlock is not null &&
                (ReferenceEquals(firstBlock, secondBlock)
                    ? firstBlock.Instructions.IndexOf(first) < firstBlock.Instructions.IndexOf(second)
                    : dominators.Dominates(firstBlock, secondBlock));
        }
        // Set true when at least one read is rewritten; the pass returns it, so a false result
        // means the graph is unchanged.
        bool changed = false;
        var tracePath = System.Environment.GetEnvironmentVariable("CPP2IL_REFERENCE_SLICE_TRACE");
        // Each candidate read is checked on its own; the first failing check skips it with
        // continue and moves to the next row.
        foreach (var read in instructions)
        {
            // Tracing covers every pointer-width move out of a generic-instance local, even ones
            // later rejected, so a trace shows how far each candidate got.
            if (!string.IsNullOrEmpty(tracePath) && read.OpCode == OpCode.Move && read.Operands is [LocalVariable, LocalVariable tracedSlot] && tracedSlot.Type is GenericInstanceTypeAnalysisContext && width(read, 1) == 8)
            {
                System.Text.StringBuilder trace = new($"READ {read.Address:X} {read} sibling={tracedSlot.TypeFromSiblingSlotVersion} field={ReferenceField(tracedSlot.Type)}\n");
                object current = tracedSlot;
                // Follows at most four single-definition steps back through each row's second
                // operand, which normally reaches read, store, load and producer in turn.
                for (var depth = 0; depth < 4 && current is LocalVariable local && definitions.TryGetValue(local, out var definition); depth++)
                {
                    trace.AppendLine($"DEF {definition.Address:X} {(definition)} width0={width(definition, 0)} conversion={definition.CarriesASpellableConversion}/{definition.NumericConversion}/{definition.WidthExtension}");
                    if (definition.IsCall && definition.Operands[0] is MethodAnalysisContext producer)
                        trace.AppendLine($"PRODUCER original={originalProducer(definition, producer)} sameType={ReferenceEquals(producer.DefaultReturnType, tracedSlot.Type)}");
                    // A row with fewer than two operands yields a fresh object, which is not a
                    // local, so the walk stops.
                    current = definition.Operands.Count > 1 ? definition.Operands[1] : new object();
                }
                System.IO.File.AppendAllText(tracePath, trace.ToString());
            }
            // Walks the chain read, store, load and producer back through single definitions. The
            // read copies 8 bytes of a stack slot; the store writes all 16 bytes of that slot. The
            // load moves from a local held in rax; the producer is an original call returning the
            // slot's type. The four must run in that order, and each needs a native instruction at
            // its address.
            if (!Move(read) || read.Operands is not [LocalVariable intermediate, LocalVariable sourceSlot] || ReferenceField(sourceSlot.Type) is not { } field ||
                sourceSlot.TypeFromSiblingSlotVersion || intermediate.ParameterIndex >= 0 || !ValueTypeStackBufferRecovery.TryGetStackOffset(sourceSlot, out var destinationOffset) || width(read, 1) != 8 ||
                !definitions.TryGetValue(intermediate, out var copy) || !ReferenceEquals(copy, read) || !definitions.TryGetValue(sourceSlot, out var store) || !Move(store) || store.Operands[1] is not LocalVariable widened ||
                width(store, 0) != 16 || !definitions.TryGetValue(widened, out var load) || !Move(load) || load.Operands[1] is not LocalVariable metadata || !definitions.TryGetValue(metadata, out var producerRow) ||
                producerRow.OpCode != OpCode.Call || producerRow.Operands[0] is not MethodAnalysisContext capturedProducer || !ReferenceEquals(capturedProducer.DefaultReturnType, sourceSlot.Type) || !originalProducer(producerRow, capturedProducer) ||
                !Before(producerRow, load) || !Before(load, store) || !Before(store, read) || !nativeByAddress.TryGetValue(read.Address, out var nativeRead) || !nativeByAddress.TryGetValue(store.Address, out var nativeStore) ||
                !nativeByAddress.TryGetValue(load.Address, out var nativeLoad) || !nativeByAddress.TryGetValue(producerRow.Address, out var nativeProducer) || metadata.Register.Name != "rax")
                continue;
            // The local that carries the widened value must be named after the native load's
            // destination register, so the CFG chain and the native shape describe the same
            // register.
            if (!string.Equals(widened.Register.Name, nativeLoad.Op0Register.ToString(), System.StringComparison.OrdinalIgnoreCase) ||
                !NativeShape(nativeProducer, nativeLoad, nativeStore, nativeRead, intermediate.Register.Name))
                continue;
            if (!string.IsNullOrEmpty(tracePath))
                System.IO.File.AppendAllText(tracePath, $"SHAPE {read.Address:X}\n");
            // Collects every native call between the frame store and the read; with none, the
            // payload cannot have been touched by a callee in that window.
            var calls = native.Where(n => n.IP > nativeStore.IP && n.IP < nativeRead.IP && n.FlowControl is Iced.Intel.FlowControl.Call or Iced.Intel.FlowControl.IndirectCall).ToArray();
            Instruction? claimedOutput = null;
            // The wrapper may not touch the 16-byte payload other than through the matching adjacent store/read pair.
            // A caller-visible return buffer is admitted only when every relocation has a structural output-adapter
            // proof below.
            if (calls.Length != 0)
            {
                // Exactly one direct rel32 call is allowed. It must match one ISIL call with four
                // operands whose receiver is the address of the same stack slot, set up by lea
                // rcx,[rsp+d] where d equals the store's displacement.
                if (calls.Length != 1 || calls[0].Code != Iced.Intel.Code.Call_rel32_64)
                    continue;
                // One native copy per continuation pair is acceptable; multiple alternate/aligned-stack adapters would make a different slot own the value.
                if (instructions.Where(r => r.Address == calls[0].IP && r.IsCall).ToArray() is not [{ } candidate] || candidate.Operands.Count != 4 || candidate.Operands[2] is not LocalVariable receiver ||
                    !definitions.TryGetValue(receiver, out var setup) || !Move(setup) || setup.Operands[1] is not AddressOfOperand { Value: LocalVariable addressed } ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(addressed, out var setupOffset) || !ValueTypeStackBufferRecovery.TryGetStackOffset(sourceSlot, out var slotOffset) || setupOffset != slotOffset ||
                    !Before(setup, candidate) || !Before(store, candidate) || !Before(candidate, read) || !nativeByAddress.TryGetValue(setup.Address, out var nativeSetup) ||
                    nativeSetup is not { Code: Iced.Intel.Code.Lea_r64_m, Op0Register: Register.RCX, MemoryBase: Register.RSP, MemoryIndex: Register.None, MemoryDisplacement64: var token } || token != nativeStore.MemoryDisplacement64 ||
                    nativeSetup.HasLockPrefix || nativeSetup.HasRepPrefix || nativeSetup.HasRepnePrefix || nativeSetup.SegmentPrefix != Register.None ||
                    originalReceiver?.Invoke(candidate, sourceSlot.Type) is not true)
                    continue;
                // The receiver call passed the structural and OriginalReceiver checks; the escape
                // checks below still apply before it is claimed.
                if (!string.IsNullOrEmpty(tracePath))
                    System.IO.File.AppendAllText(tracePath, $"RECEIVER {read.Address:X}\n");
                // Any alternate token consumer, auxiliary pointer capture, or non-claimed wrapper RSP/result escape poisons the token proof.
                if (instructions.Any(r => !ReferenceEquals(r, setup) && !ReferenceEquals(r, candidate) && r.Operands.Skip(r.Destination == null ? 0 : r.IsCall ? 2 : 1).Any(o => Contains(o, receiver) || Contains(o, addressed))) ||
                    candidate.Operands.Skip(3).Any(o => Contains(o, receiver) || Contains(o, addressed)) || native.Any(n => n.OpCount >= 2 && n.Op1Kind == Iced.Intel.OpKind.Register && n.Op1Register == Register.RSP || n.Mnemonic == Mnemonic.Lea && n.Op1Kind == Iced.Intel.OpKind.Memory && n.MemoryBase == Register.RSP && n.IP != nativeSetup.IP && (long)n.MemoryDisplacement64 < (long)(nativeStore.MemoryDisplacement64 + 16)) ||
                    native.Where(n => n.IP > nativeSetup.IP && n.IP < calls[0].IP).Any(n => new InstructionInfoFactory().GetInfo(n).GetUsedRegisters().Any(u => Iced.Intel.RegisterExtensions.GetFullRegister(u.Register) == Register.RAX && u.Access is Iced.Intel.OpAccess.Write or Iced.Intel.OpAccess.ReadWrite or Iced.Intel.OpAccess.CondWrite) ||
                        new InstructionInfoFactory().GetInfo(n).GetUsedMemory().Any(m => m.Access is Iced.Intel.OpAccess.Write or Iced.Intel.OpAccess.ReadWrite or Iced.Intel.OpAccess.CondWrite) || n.IsStackInstruction || n.Op0Register is Register.RSP or Register.RAX || n.Op1Register is Register.RSP or Register.RAX))
                    continue;
                // Remembered so NativeTransport can allow this one call, and so its receiver
                // operand can be rewritten once the read is accepted.
                claimedOutput = candidate;
            }
            if (!string.IsNullOrEmpty(tracePath))
                System.IO.File.AppendAllText(tracePath, $"ALIASES {read.Address:X}\n");
            // The final native check receives the four matched instructions and, when present, the
            // claimed call's address; a false result leaves this read unchanged.
            if (!NativeTransport(native, nativeProducer, nativeLoad, nativeStore, nativeRead, claimedOutput?.Address))
                continue;
            if (!string.IsNullOrEmpty(tracePath))
                System.IO.File.AppendAllText(tracePath, $"ACCEPT {read.Address:X}\n");
            // The read helper consumes only the pointer-sized payload; the original native return slot is not semantically generic.
            read.Operands[1] = new FieldReference(field, sourceSlot, 0, null) { NativeWidth = 8 };
            // The read now names a field, so it is marked to keep its original position relative
            // to the claimed call and other rows.
            read.PreservesReadTiming = true;
            // The destination local takes the field's concrete reference type instead of the
            // 16-byte generic type. Clearing the sibling-slot flag marks that type as proven here
            // rather than borrowed from another version of the slot.
            intermediate.Type = field.DefaultFieldType;
            intermediate.TypeFromSiblingSlotVersion = false;
            // The claimed call's receiver becomes the address of the source slot itself, so both
            // consumers name the same frame local.
            if (claimedOutput is not null)
                claimedOutput.Operands[2] = new AddressOfOperand(sourceSlot);
            // Other reads keep being examined after a success, because each rewrite depends only
            // on its own chain.
            changed = true;
        }
        // Returns whether at least one read in the graph was rewritten.
        return changed;
    }

    /// <summary>Recognizes only a direct call result copied as a whole 16-byte payload to the frame and read back as its first eight bytes.</summary>
    internal static bool NativeShape(Iced.Intel.Instruction producer, Iced.Intel.Instruction load, Iced.Intel.Instruction store, Iced.Intel.Instruction read, string destination)
    {
        // Rejects invalid decodes and any lock, rep, repne or segment prefix, because these change
        // what the memory operand addresses or how the instruction executes.
        static bool Clean(Iced.Intel.Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;
        // Example of the accepted shape: call rel32; movups xmm0,[rax]; movups [rsp+0x20],xmm0
        // placed right after the load; mov rcx,[rsp+0x20]. Here the store and read share
        // displacement 0x20, the store's source register is the load's destination, and rcx must
        // equal the given destination name.
        return Clean(producer) && Clean(load) && Clean(store) && Clean(read) && producer.Code == Iced.Intel.Code.Call_rel32_64 && load is { Code: Iced.Intel.Code.Movups_xmm_xmmm128, Op1Kind: Iced.Intel.OpKind.Memory, MemoryBase: Register.RAX, MemoryIndex: Register.None, MemoryDisplacement64: 0 } && store is
        { Code: Iced.Intel.Code.Movups_xmmm128_xmm, Op0Kind: Iced.Intel.OpKind.Memory, MemoryBase: Register.RSP, MemoryIndex: Register.None, Op1Register: Register src } && src == load.Op0Register && load.NextIP == store.IP && read is
        { Code: Iced.Intel.Code.Mov_r64_rm64, Op1Kind: Iced.Intel.OpKind.Memory, MemoryBase: Register.RSP, MemoryIndex: Register.None, } && read.MemoryDisplacement64 == store.MemoryDisplacement64 && string.Equals(read.Op0Register.ToString(), destination, System.StringComparison.OrdinalIgnoreCase);
    }
}
