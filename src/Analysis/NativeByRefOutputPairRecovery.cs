/*
 * Recovers the types of two untyped stack slots whose addresses are passed to a void instance call
 * of a concrete generic method taking two by-ref parameters, on 64-bit PE x86 binaries. Run picks
 * candidate calls from the control flow graph, reads the method's native body and
 * exceptional-entry facts, and builds local closures that it passes to TrySeed. These closures
 * read helper bodies, track helper entry stacks, check generic registrations and check the
 * callee's bytes. TrySeed matches each ISIL call against the native disassembly: the R9 metadata
 * load, the RSP-based LEAs into RDX and R8, the zero initializers and the later reads. Only after
 * both slots pass does it assign their element types and retype their zero initializers.
 * ProvesPairWrites compares the callee against a fixed byte pattern and hands the relative call
 * targets it finds to the helper checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;
using PE = LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeByRefOutputPairRecovery
{
    /// <summary>
    /// Returns true when at least one candidate call had its slots retyped; false otherwise,
    /// including when nothing qualified.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE images with the x86 instruction set and a built graph are handled;
        // anything else returns false without touching the method.
        if (method.AppContext.Binary is not PE.PE { is32Bit: false } || method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet || method.ControlFlowGraph is not { } graph)
            return false;
        // Candidates are picked by signature shape alone here; TrySeed re-checks Candidate itself,
        // so it does not depend on this filter.
        var calls = graph.Instructions.Where(Candidate).ToArray();
        if (calls.Length == 0 || !NativeBodyEquivalence.TryReadBody(method.AppContext.Binary, method.UnderlyingPointer, out var body))
            return false;
        // Keyed by instruction pointer so TrySeed can find the native instruction at each ISIL
        // address.
        var native = X86Utils.Disassemble(body, method.UnderlyingPointer).ToDictionary(i => i.IP);
        // The end bound is the largest NextIP, the end of the last decoded instruction. Testing
        // Count first keeps Max from running on an empty sequence, where it would throw.
        if (native.Count == 0
            || !NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, method.UnderlyingPointer, native.Values.Max(n => n.NextIP), out var exceptionalEntries, out _))
            return false;
        // The checked cast throws OverflowException if the body span exceeds int.MaxValue, instead
        // of wrapping to a negative length.
        var closedDirectEntries = NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, method.UnderlyingPointer, checked((int)(native.Values.Max(n => n.NextIP) - method.UnderlyingPointer)));
        var rewrote = false;
        var importedNoArguments = NativeImportedArgumentContract.Create(method.AppContext.Binary);
        // Filled by Read: helper start address mapped to its end and to the entry stack values
        // reported by NativeExceptionalEntryProof. CallsEstablishedState searches it, so it only
        // knows helpers that Read has already accepted.
        var helperStates = new Dictionary<ulong, (ulong End, Dictionary<ulong, uint> EntryStacks)>();
        // Read once for most trace output; Read checks the environment variable again itself.
        var trace = Environment.GetEnvironmentVariable("CPP2IL_OUT_PAIR_TRACE") == "1";

        MethodAnalysisContext? Metadata(ulong slot) => MetadataResolver.ResolveMethodMetadataSlot(method, slot);

        // Returns a disassembled helper body only when exceptional-entry reading succeeds, the
        // contract flag is set, direct entries are closed, and no exceptional entry falls inside
        // the body. Otherwise it returns null.
        Iced.Intel.InstructionList? Read(ulong pointer)
        {
            if (!NativeBodyEquivalence.TryReadBody(method.AppContext.Binary, pointer, out var bytes))
            {
                if (Environment.GetEnvironmentVariable("CPP2IL_OUT_PAIR_TRACE") == "1")
                    Console.Error.WriteLine($"OUT-PAIR helper {pointer:X} no-body");
                return null;
            }
            var exceptional = NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, pointer, pointer + (uint)bytes.Length, out var entries, out var reason, out var entryStacks, out var contract);
            var closed = NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, pointer, bytes.Length);
            if (Environment.GetEnvironmentVariable("CPP2IL_OUT_PAIR_TRACE") == "1")
                Console.Error.WriteLine($"OUT-PAIR helper {pointer:X} bytes={bytes.Length} eh={exceptional} entries={entries.Count} reason={reason} closed={closed}");
            // Example: a helper at 0x1000 with 0x40 bytes is rejected if any reported entry lies
            // in 0x1000 through 0x103F.
            if (!exceptional || !contract || !closed || entries.Any(e => e >= pointer && e < pointer + (uint)bytes.Length))
                return null;

            // The range is recorded before disassembly. Reading the same pointer again replaces
            // the earlier record.
            helperStates[pointer] = new(pointer + (uint)bytes.Length, entryStacks);
            return X86Utils.Disassemble(bytes, pointer);
        }

        // Returns its input unchanged, so it can wrap each condition inside an && chain without
        // changing the short-circuit order.
        bool Trace(string stage, bool result)
        {
            if (trace)
                Console.Error.WriteLine($"OUT-PAIR {stage}={result}");
            return result;
        }

        // Finds the first recorded helper range holding ip, then takes the entry-stack record with
        // the greatest address not above ip. It returns true only when that record's value is
        // zero. An ip outside every recorded range gives false.
        bool CallsEstablishedState(ulong ip)
        {
            foreach (var (start, (end, entryStacks)) in helperStates)
            {
                if (ip < start || ip >= end)
                    continue;

                // Example: with records {0x1000: 0, 0x1010: 8}, ip 0x1014 picks 0x1010 and yields
                // false, while ip 0x1008 picks 0x1000 and yields true.
                var nearest = entryStacks.Where(p => p.Key <= ip).OrderByDescending(p => p.Key).First();
                return nearest.Value == 0;
            }

            return false;
        }

        // The trace block only prints registration diagnostics; the decision comes solely from
        // MatchesReferenceSharedRegistration.
        bool Registered(ulong pointer, ConcreteGenericMethodAnalysisContext named)
        {
            if (trace)
            {
                var captured = named.MethodRef;
                if (captured is not null)
                {
                    method.AppContext.Binary.ConcreteGenericMethods.TryGetValue(captured.BaseMethod, out var registrations);
                    var exactRegistrations = registrations?.Where(v => ReferenceEquals(v.MethodSpec, captured.MethodSpec)).ToArray() ?? [];
                    Console.Error.WriteLine($"OUT-PAIR original={named.UnderlyingPointer:X} native={pointer:X} exact-spec-count={exactRegistrations.Length} shared-proof={ExactGenericMethodRegistration.Matches(named, pointer)}");
                    foreach (var registration in exactRegistrations)
                        Console.Error.WriteLine($"OUT-PAIR registration={registration.GenericVariantPtr:X} adjustor={registration.AdjustorThunkPtr:X} spec={registration.MethodSpec}");
                    Console.Error.WriteLine($"OUT-PAIR captured-spec={captured.MethodSpec} base-registrations={registrations?.Count ?? 0}");
                    foreach (var registration in registrations?.Where(v => v.GenericVariantPtr == pointer) ?? [])
                        Console.Error.WriteLine($"OUT-PAIR same-target={registration.GenericVariantPtr:X} adjustor={registration.AdjustorThunkPtr:X} spec={registration.MethodSpec}");
                }
            }

            return MatchesReferenceSharedRegistration(named, pointer);
        }

        // Passes only if three checks hold over a fixed 111-byte window from the callee entry:
        // exceptional-entry reading succeeds and finds no entries, direct entries are closed, and
        // the bytes match the pattern in ProvesPairWrites. Each stage is traced in that order and
        // stops at the first failure.
        bool PairWrites(ulong pointer) =>
            Trace("callee-eh", NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, pointer, pointer + 111, out var calleeEntries, out _) && calleeEntries.Count == 0)
            && Trace("callee-closed", NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, pointer, 111))
            && ProvesPairWrites(pointer, ReadBytes, ResultOnly, Unobservable);

        // Maps each address one byte at a time, so a range that runs into an unmapped or
        // out-of-range address returns null rather than partial data.
        byte[]? ReadBytes(ulong address, int count)
        {
            var bytes = new byte[count];
            for (var i = 0; i < count; i++)
            {
                if (!method.AppContext.Binary.TryMapVirtualAddressToRaw(address + (ulong)i, out var raw) || raw < 0 || raw >= method.AppContext.Binary.RawLength)
                    return null;
                bytes[i] = method.AppContext.Binary.GetByteAtRawAddress((ulong)raw);
            }
            return bytes;
        }

        // Accepts the repeated helper target if NativeCallUtils classifies it as result-only.
        // Failing that, it asks NativeReturnWriteSummary with RDX and R8 as the inputs, Read for
        // helper bodies and CallsEstablishedState for entry stacks.
        bool ResultOnly(ulong pointer) =>
            Trace("class-init", NativeCallUtils.IsResultOnlyNativeHelper(method, pointer)
                                || NativeReturnWriteSummary.InputSafe(Read, pointer, [Register.RDX, Register.R8], 0, [], out _, out _, importedNoArguments, CallsEstablishedState, true));

        // Both checks must pass, and the strong check runs only when the broad one passes.
        // CardBarrier reads instructions through ReadBarrierInstructions backed by ReadRaw.
        bool Unobservable(ulong pointer) =>
            Trace("barrier-broad", NativeCallUtils.IsUnobservableNativeHelper(method, pointer))
            && Trace("barrier-strong", NativeConstructedReturnSummary.CardBarrier(pointer, address => ReadBarrierInstructions(address, ReadRaw)));

        // Unlike ReadBytes, this requires the whole range to be file-backed, maps only the start
        // address and copies count contiguous raw bytes. raw + count must not exceed RawLength.
        byte[]? ReadRaw(ulong at, int count)
        {
            if (!method.AppContext.Binary.IsFileBackedData(at, count)
                || !method.AppContext.Binary.TryMapVirtualAddressToRaw(at, out var raw)
                || raw < 0 || raw + count > method.AppContext.Binary.RawLength)
                return null;
            var bytes = new byte[count];
            Array.Copy(method.AppContext.Binary.GetRawBinaryArray(), raw, bytes, 0L, count);
            return bytes;
        }

        // Every candidate is tried even after a success. Because of the |=, one accepted call
        // makes Run return true.
        foreach (var call in calls)
        {
            rewrote |= TrySeed(graph, method.FrameAccessWidths, native, call, Metadata!, Registered, out var reason, PairWrites, method.AppContext.MetadataVersion, exceptionalEntries, closedDirectEntries);
            if (trace)
                Console.Error.WriteLine($"OUT-PAIR {call.Address:X} {reason}");
        }
        return rewrote;
    }

    /// <summary>
    /// Reads a fixed 128-byte window and returns null on a null or short read. The first
    /// instruction must carry no lock, rep or segment prefix, and if it is a jmp it must have one
    /// 64-bit near-branch operand. Any other result is null.
    /// </summary>
    internal static InstructionList? ReadBarrierInstructions(ulong address, Func<ulong, int, byte[]> read)
    {
        var bytes = read(address, 128);
        if (bytes == null || bytes.Length != 128)
            return null;
        var instructions = X86Utils.Disassemble(bytes, address);
        return instructions.Count != 0 && Ordinary(instructions[0])
            && (instructions[0].Mnemonic != Mnemonic.Jmp
                || instructions[0].OpCount == 1
                    && instructions[0].Op0Kind == OpKind.NearBranch64)
            ? instructions : null;
    }

    /// <summary>
    /// Matches a void call whose first operand is an instance concrete generic method returning
    /// void with exactly two by-ref parameters. Exactly four further operands must follow, all of
    /// them LocalVariable.
    /// </summary>
    private static bool Candidate(Instruction row) => row is { OpCode: OpCode.CallVoid, Operands: [ConcreteGenericMethodAnalysisContext { IsStatic: false, ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID, Parameters: [{ ParameterType: ByRefTypeAnalysisContext }, { ParameterType: ByRefTypeAnalysisContext }] }, _, _, _, _] } && row.Operands.Skip(1).All(o => o is LocalVariable);

    /// <summary>
    /// Walks every registration of the base method. A registration is skipped if it cannot be
    /// resolved, is not original, has method generic parameters, is not on a generic instance type,
    /// or does not share only reference arguments with the request. Any remaining registration
    /// whose variant pointer differs or whose pair layout differs fails the whole match. True
    /// therefore means at least one relevant registration exists and all of them agree.
    /// </summary>
    private static bool MatchesReferenceSharedRegistration(ConcreteGenericMethodAnalysisContext named, ulong pointer)
    {
        // A zero pointer, overridden methods and any method-level generic arguments are rejected
        // before registrations are read.
        if (pointer == 0
            || !Original(named)
            || named.MethodRef is not { } metadata
            || named.MethodGenericParameters.Count != 0
            || metadata.MethodGenericParams.Length != 0
            || named.DeclaringType is not GenericInstanceTypeAnalysisContext requestedType
            || !named.AppContext.Binary.ConcreteGenericMethods.TryGetValue(metadata.BaseMethod, out var registrations))
            return false;

        var matched = false;
        foreach (var registration in registrations)
        {
            var canonical = named.AppContext.ResolveContextForMethod(registration);
            if (canonical == null || !Original(canonical) || canonical.MethodGenericParameters.Count != 0
                || canonical.DeclaringType is not GenericInstanceTypeAnalysisContext canonicalType)
                continue;
            if (!SharesOnlyReferenceArguments(named.TypeGenericParameters, canonical.TypeGenericParameters,
                    metadata.TypeGenericParams.Select(t => t.Type).ToArray(),
                    registration.TypeGenericParams.Select(t => t.Type).ToArray(),
                    named.AppContext.SystemTypes.SystemObjectType))
                continue;
            if (registration.GenericVariantPtr != pointer || !SamePairLayout(requestedType, canonicalType, named, canonical))
                return false;
            matched = true;
        }

        return matched;
    }

    /// <summary>
    /// Compares type arguments position by position. Equal snapshot types with equal tags pass.
    /// Otherwise both sides must be reference-like and the canonical one must be exactly
    /// objectType. Example: requested [string] with tag STRING against canonical [object] with tag
    /// OBJECT passes; requested [int] against [object] fails.
    /// </summary>
    internal static bool SharesOnlyReferenceArguments(IReadOnlyList<TypeAnalysisContext> requested, IReadOnlyList<TypeAnalysisContext> canonical, IReadOnlyList<Il2CppTypeEnum> requestedTags, IReadOnlyList<Il2CppTypeEnum> canonicalTags, TypeAnalysisContext objectType)
    {
        bool Reference(TypeAnalysisContext type, Il2CppTypeEnum tag) => tag is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT && !type.IsValueType && !(type is WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext) && !GenericInstantiation.HasAnyGenericParameters(type) && !type.OverrideAttributes.HasValue;
        // Empty argument lists return false, so a non-generic declaring type never matches.
        if (requested.Count == 0 || requested.Count != canonical.Count || requested.Count != requestedTags.Count || canonical.Count != canonicalTags.Count)
            return false;
        for (var i = 0; i < requested.Count; i++)
        {
            if (GenericInstantiation.HasAnyGenericParameters(requested[i]) || GenericInstantiation.HasAnyGenericParameters(canonical[i]) || requested[i].OverrideAttributes is not null || canonical[i].OverrideAttributes is not null)
                return false;
            // The reference fallback runs only when the exact type-and-tag comparison fails.
            if (!ValueTypeStackBufferRecovery.SameSnapshotType(requested[i], canonical[i]) || requestedTags[i] != canonicalTags[i])
                if (!Reference(requested[i], requestedTags[i]) || !Reference(canonical[i], canonicalTags[i]) || !ReferenceEquals(canonical[i], objectType))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Requires the same generic definition, two parameters on each method, no overrides, real
    /// field widths, exactly two fields and an instance size of 32 on both layouts.
    /// </summary>
    private static bool SamePairLayout(GenericInstanceTypeAnalysisContext requested, GenericInstanceTypeAnalysisContext canonical, MethodAnalysisContext requestedMethod, MethodAnalysisContext canonicalMethod)
    {
        if (!ReferenceEquals(requested.GenericType, canonical.GenericType)
            || requested.GenericType.Definition is null
            || requestedMethod.Parameters.Count != 2
            || canonicalMethod.Parameters.Count != 2
            || requested.OverrideAttributes.HasValue
            || canonical.OverrideAttributes.HasValue
            || GenericFieldLayout.Get(requested) is not { WidthsAreStoodIn: false, Fields.Length: 2 } requestedLayout
            || GenericFieldLayout.Get(canonical) is not { WidthsAreStoodIn: false, Fields.Length: 2 } canonicalLayout
            || requestedLayout.InstanceSize != 32
            || canonicalLayout.InstanceSize != 32)
            return false;

        // Field i must be the same definition field at offset i*8 with size 8, so parameter 0
        // pairs with offset 0 and parameter 1 with offset 8. Its type must equal the element type
        // of by-ref parameter i on each method.
        for (var i = 0; i < 2; i++)
        {
            var requestedField = requestedLayout.Fields[i];
            var canonicalField = canonicalLayout.Fields[i];
            if (!ReferenceEquals(requestedField.DefinitionField, canonicalField.DefinitionField)
                || requestedField.DefinitionField.BackingData is null
                || requestedField.DefinitionField.OverrideFieldType != null
                || requestedField.DefinitionField.OverrideAttributes.HasValue
                || requestedField.DefinitionField.OverrideOffset.HasValue
                || requestedField.Offset != i * 8 || canonicalField.Offset != i * 8
                || requestedField.Size != 8 || canonicalField.Size != 8
                || requestedMethod.Parameters[i].ParameterType is not ByRefTypeAnalysisContext requestedByRef
                || canonicalMethod.Parameters[i].ParameterType is not ByRefTypeAnalysisContext canonicalByRef
                || !ValueTypeStackBufferRecovery.SameSnapshotType(requestedField.FieldType, requestedByRef.ElementType)
                || !ValueTypeStackBufferRecovery.SameSnapshotType(canonicalField.FieldType, canonicalByRef.ElementType))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Each group of checks sets reason first, so a false return names the failed stage; success
    /// sets "accepted". Slots are typed only after both pass, so a failure on the second slot
    /// leaves the first untouched.
    /// </summary>
    internal static bool TrySeed(ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction, int), int> widths, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, Instruction call, Func<ulong, MethodAnalysisContext> metadataAt, Func<ulong, ConcreteGenericMethodAnalysisContext, bool> registered, out string reason, Func<ulong, bool>? pairWrites = null, float metadataVersion = 31.1f, IReadOnlyCollection<ulong>? exceptionalEntries = null, bool closedDirectEntries = false)
    {
        reason = "exceptional-entry-ownership";
        if (exceptionalEntries == null)
            return false;
        reason = "direct-entry-closure";
        if (!closedDirectEntries)
            return false;
        reason = "runtime-layout";
        // Gates on the metadata version's offset tables giving exactly these fixed values; any
        // other result fails with reason runtime-layout.
        if (Il2CppMethodInfoUsefulOffsets.GetKlassOffset(metadataVersion, false) != 32 || Il2CppClassUsefulOffsets.GetOffsetName(309u, metadataVersion, false) != "flags1")
            return false;

        reason = "signature";
        // Calls already carrying a numeric conversion, a width extension or a recovered return
        // buffer are left alone.
        if (!Candidate(call) || call.NumericConversion.HasValue || call.WidthExtension.HasValue || call.ReturnBufferRecovered)
            return false;
        var named = (ConcreteGenericMethodAnalysisContext)call.Operands[0];
        // The four argument locals must be named after RCX, RDX, R8 and R9 in that order, the x64
        // argument registers.
        if (!Names(call.Operands[1], Register.RCX) || !Names(call.Operands[2], Register.RDX) || !Names(call.Operands[3], Register.R8) || !Names(call.Operands[4], Register.R9))
            return false;

        reason = "native-call";
        // The native instruction at the call's address must be a prefix-free direct call with one
        // nonzero 64-bit near target. That target is what the registration and callee checks
        // examine.
        if (!native.TryGetValue(call.Address, out var nativeCall) || !Ordinary(nativeCall) || nativeCall.Mnemonic != Mnemonic.Call
            || nativeCall.Op0Kind != OpKind.NearBranch64 || nativeCall.OpCount != 1 || nativeCall.NearBranchTarget == 0)
            return false;

        var instructions = graph.Instructions;
        // Keeps only locals with exactly one defining instruction; a local assigned twice gets no
        // entry, and every lookup on it fails.
        var definitions = instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // A block that links to a block outside the graph's list aborts before dominance is
        // computed.
        if (graph.Blocks.Any(b => b.Predecessors.Concat(b.Successors).Any(n => !graph.Blocks.Contains(n))))
        {
            reason = "graph-closure";
            return false;
        }
        var dominators = DominatorInfo.ForDominanceQueries(graph);

        reason = "metadata";
        // The fifth operand must come from a single plain move whose native form is an 8-byte
        // RIP-relative load into R9. The slot that load addresses must resolve to the same
        // original, fully instantiated method as both the loaded operand and the called method.
        // Every parameter must be a by-ref to a supported, non-generic element type.
        if (!definitions.TryGetValue((LocalVariable)call.Operands[4], out var metadataLoad) || !Plain(metadataLoad)
            || !native.TryGetValue(metadataLoad.Address, out var metadataNative) || !Ordinary(metadataNative)
            || metadataNative.Mnemonic != Mnemonic.Mov || metadataNative.OpCount != 2 || metadataNative.Op0Register != Register.R9
            || metadataNative.Op1Kind != OpKind.Memory || !metadataNative.IsIPRelativeMemoryOperand || metadataNative.MemorySize.GetSize() != 8
            || metadataLoad.Operands[1] is not ConcreteGenericMethodAnalysisContext loaded
            || metadataAt(metadataNative.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext resolved
            || !SameMethod(resolved, loaded) || !SameMethod(resolved, named) || resolved.IsPartialInstantiation
            || !Original(resolved) || !Original(loaded) || !Original(named)
            || resolved.Parameters.Any(p => GenericInstantiation.HasAnyGenericParameters(p.ParameterType))
            || resolved.Parameters.Any(p => p.ParameterType is not ByRefTypeAnalysisContext byRef || !Supported(byRef.ElementType)))
            return false;

        reason = "native-call";
        // Registration is checked against the native call target, not against any pointer from
        // metadata.
        if (!registered(nativeCall.NearBranchTarget, resolved))
            return false;
        reason = "callee-writes";
        if (pairWrites == null || !pairWrites(nativeCall.NearBranchTarget))
            return false;
        reason = "metadata-freshness";
        // The metadata load must precede the call in the same block, and FreshNativeRegister must
        // confirm R9 between the two native addresses.
        if (!Reaches(metadataLoad, call)
            || !ReferenceEquals(graph.FindBlockByInstruction(metadataLoad), graph.FindBlockByInstruction(call))
            || !NativeAggregateLaneRecovery.FreshNativeRegister(native, metadataLoad.Address, call.Address, Register.R9, exceptionalEntries, false))
            return false;

        var slots = new List<(LocalVariable Slot, Instruction Initializer, TypeAnalysisContext Type)>();
        var offsets = new List<ulong>();
        // Locals whose address escapes; KnownZero refuses to follow them.
        var escaped = SsaSimplifier.CollectEscapedLocals(instructions);
        // Iteration i pairs parameter i with operand i+2: RDX for the first output, R8 for the
        // second.
        for (var i = 0; i < 2; i++)
        {
            var register = i == 0 ? Register.RDX : Register.R8;
            var address = (LocalVariable)call.Operands[i + 2];
            reason = "output-address";
            // The address local must come from one plain move of &slot, where slot is untyped and
            // stack-backed. Natively it must be lea of that register from [rsp+disp] with no
            // index. The lea's displacement becomes the slot's frame offset for every later check.
            if (!definitions.TryGetValue(address, out var addressOf) || !Plain(addressOf)
                || addressOf.Operands[1] is not AddressOfOperand { Value: LocalVariable slot }
                || slot.Type != null || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _)
                || !native.TryGetValue(addressOf.Address, out var lea) || !Ordinary(lea)
                || lea.Mnemonic != Mnemonic.Lea || lea.OpCount != 2 || lea.Op0Kind != OpKind.Register
                || lea.Op0Register != register || lea.Op1Kind != OpKind.Memory
                || lea.MemoryBase != Register.RSP || lea.MemoryIndex != Register.None
                || !Reaches(addressOf, call)
                || !ReferenceEquals(graph.FindBlockByInstruction(addressOf), graph.FindBlockByInstruction(call))
                || !NativeAggregateLaneRecovery.FreshNativeRegister(native, addressOf.Address, call.Address, register, exceptionalEntries, false))
                return false;

            reason = "slot-initializer";
            // The slot's single initializer must reach the call, have width 8 and hold a known
            // zero. Natively it must be an 8-byte mov whose destination is [rsp+disp] at the lea's
            // displacement.
            if (!definitions.TryGetValue(slot, out var init) || !Plain(init) || !Reaches(init, call)
                || widths.GetValueOrDefault((init, 0)) != 8 || !KnownZero(init.Operands[1], [], init)
                || !native.TryGetValue(init.Address, out var initialStore) || !FrameMemory(initialStore, 0, lea.MemoryDisplacement64))
                return false;

            reason = "slot-lifetime";
            var info = new InstructionInfoFactory();
            // A native RSP write between the initializer and the call would shift what the
            // displacement refers to, so any such write aborts.
            if (native.Values.Any(other => other.IP > init.Address && other.IP < call.Address
                    && info.GetInfo(other).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RSP
                        && r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)))
                return false;

            // Collects native addresses allowed to touch the slot. lastRead widens the later
            // overlap scan to cover the latest accepted read.
            var accesses = new HashSet<ulong> { init.Address, addressOf.Address };
            var lastRead = call.Address;
            foreach (var row in instructions)
            {
                if (row.OpCode == OpCode.Nop)
                    continue;
                // The address local may be used only by its own definition and by the call.
                if (Reads(row, address) && !ReferenceEquals(row, addressOf) && !ReferenceEquals(row, call))
                    return false;
                if (!ReferenceEquals(row, init) && !ReferenceEquals(row, addressOf) && Reads(row, slot))
                {
                    // Each other read of the slot must be a plain 8-byte move from the slot into a
                    // local after the call. Natively it must be an 8-byte mov from [rsp+disp], and
                    // UnwrittenPath must hold from the call to that read.
                    if (!Plain(row) || !ReferenceEquals(row.Operands[1], slot) || row.Destination is not LocalVariable
                        || !Reaches(call, row) || widths.GetValueOrDefault((row, 1)) != 8
                        || !native.TryGetValue(row.Address, out var load) || !FrameMemory(load, 1, lea.MemoryDisplacement64)
                        || !UnwrittenPath(call.Address, row.Address, native, exceptionalEntries))
                        return false;
                    accesses.Add(row.Address);
                    lastRead = Math.Max(lastRead, row.Address);
                }
            }

            // Any other RSP-based access between the initializer and the last read must miss the 8
            // bytes at the slot. Example: with the slot at 0x30, a 4-byte access at 0x34 overlaps
            // and aborts, while one at 0x38 does not. Instructions with no memory operand have no
            // RSP base and are skipped.
            foreach (var other in native.Values.Where(n => n.IP >= init.Address && n.IP <= lastRead))
            {
                if (accesses.Contains(other.IP) || other.MemoryBase != Register.RSP)
                    continue;
                if (other.MemoryIndex != Register.None)
                    return false;
                // Max with 1 makes a memory operand that reports zero size still count as touching
                // one byte.
                var size = Math.Max(1, other.MemorySize.GetSize());
                var displacement = (long)other.MemoryDisplacement64;
                var slotDisplacement = (long)lea.MemoryDisplacement64;
                if ((decimal)displacement < (decimal)slotDisplacement + 8 && (decimal)displacement + size > slotDisplacement)
                    return false;
            }

            // No other stack-backed local may share the slot's register number.
            if (instructions.SelectMany(r => r.Operands).SelectMany(Locals).ToHashSet()
                .Any(other => !ReferenceEquals(other, slot) && other.Register.Number == slot.Register.Number && ValueTypeStackBufferRecovery.TryGetStackOffset(other, out _)))
                return false;
            // The same slot passed for both outputs is rejected.
            if (slots.Any(p => ReferenceEquals(p.Slot, slot)))
                return false;
            // The two displacements must be at least 8 apart: 0x20 and 0x28 pass, while 0x20 and
            // 0x24 overlap and fail.
            if (offsets.Any(offset => Math.Abs((decimal)offset - lea.MemoryDisplacement64) < 8))
                return false;

            offsets.Add(lea.MemoryDisplacement64);
            slots.Add((slot, init, ((ByRefTypeAnalysisContext)resolved.Parameters[i].ParameterType).ElementType));
        }

        // Commit phase: reached only when both slots passed every check.
        foreach (var (slot, init, type) in slots)
        {
            slot.Type = type;
            // Reference element types also get ByRefReferenceStorageType set to the same type.
            if (!type.IsValueType)
                slot.ByRefReferenceStorageType = type;
            // Retypes the zero literal to match the slot: ulong zero for U8, long zero for I8, and
            // int zero for every other type, including references.
            init.Operands[1] = type.Type is Il2CppTypeEnum.IL2CPP_TYPE_U8 ? (object)0UL : type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 ? (object)0L : 0;
        }

        reason = "accepted";
        return true;

        // Across blocks, the from block must dominate the to block; within one block, from must
        // come earlier. If either block is not found, the result is false.
        bool Reaches(Instruction from, Instruction to)
        {
            var fromBlock = graph.FindBlockByInstruction(from);
            var toBlock = graph.FindBlockByInstruction(to);
            if (fromBlock == null || toBlock == null)
                return false;
            return !ReferenceEquals(fromBlock, toBlock)
                ? dominators.Dominates(fromBlock, toBlock)
                : fromBlock.Instructions.IndexOf(from) < fromBlock.Instructions.IndexOf(to);
        }

        // True for zero integer literals, or for a chain of non-escaped, single-definition plain
        // moves that reaches each use and ends in zero. seen stops cycles, because revisiting a
        // local yields false.
        bool KnownZero(object? value, HashSet<LocalVariable> seen, Instruction use) => value switch
        {
            int number => number == 0,
            long number => number == 0,
            uint number => number == 0,
            ulong number => number == 0,
            LocalVariable local => seen.Add(local)
                                   && !escaped.Contains(local)
                                   && definitions.TryGetValue(local, out var definition)
                                   && Plain(definition)
                                   && Reaches(definition, use)
                                   && KnownZero(definition.Operands[1], seen, definition),
            _ => false,
        };
    }

    /// <summary>
    /// Reads the pattern's length from entry and zeroes the three 4-byte fields at offsets 47, 71
    /// and 107 before comparing. It then decodes each field as a relative target. The first two
    /// targets must be equal and pass resultOnly, and the third must pass unobservable.
    /// </summary>
    internal static bool ProvesPairWrites(ulong entry, Func<ulong, int, byte[]> read, Func<ulong, bool> resultOnly, Func<ulong, bool> unobservable)
    {
        const string pattern = "48895C2408488974241048897C241841564883EC20488BF9498BF1498B4920498BD84C8BF2F68135010000017505E800000000488B07498906488B4E20F68135010000017505E800000000488B5708488BCB488913488B5C2430488B742438488B7C24404883C420415EE900000000";
        // Parses the hex string two characters per byte.
        var expected = Enumerable.Range(0, pattern.Length / 2).Select(i => Convert.ToByte(pattern.Substring(i * 2, 2), 16)).ToArray();
        var bytes = read(entry, expected.Length);
        if (bytes == null || bytes.Length != expected.Length)
            return false;
        // Masks a clone so that bytes still holds the real displacements for Delta to read.
        var normalized = (byte[])bytes.Clone();
        foreach (var offset in new[] { 47, 71, 107 })
            Array.Clear(normalized, offset, 4);
        if (!normalized.AsSpan().SequenceEqual(expected))
            return false;
        return Delta(47, out var ctor) && Delta(71, out var repeated) && ctor == repeated && resultOnly(ctor)
               && Delta(107, out var barrier) && unobservable(barrier);

        bool Delta(int offset, out ulong value)
        {
            value = 0;
            // target = entry + offset + 4 + signed displacement. Example: entry 0x1000, offset 47
            // and displacement 0x100 give 0x1133. Computing in decimal turns a result of zero or
            // less, or one above ulong.MaxValue, into false instead of a wrapped address.
            var target = (decimal)entry + offset + 4 + BitConverter.ToInt32(bytes, offset);
            if (target <= 0 || target > ulong.MaxValue)
                return false;
            value = (ulong)target;
            return true;
        }
    }

    /// <summary>
    /// Accepts long, ulong, or a reference type that is neither wrapped, nor a generic parameter,
    /// nor carrying open generic parameters.
    /// </summary>
    private static bool Supported(TypeAnalysisContext type) =>
        type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8
        || !type.IsValueType && !(type is WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext) && !GenericInstantiation.HasAnyGenericParameters(type);

    /// <summary>
    /// True when neither the method nor its base context has override attributes, an override
    /// return type or any override parameter type.
    /// </summary>
    private static bool Original(ConcreteGenericMethodAnalysisContext method) => method.OverrideAttributes is null && method.BaseMethodContext.OverrideAttributes is null && method.OverrideReturnType is null && method.BaseMethodContext.OverrideReturnType is null && method.Parameters.All(p => p.OverrideParameterType is null) && method.BaseMethodContext.Parameters.All(p => p.OverrideParameterType is null);

    /// <summary>
    /// Same base method context, with type and method generic arguments equal pairwise by snapshot
    /// type.
    /// </summary>
    private static bool SameMethod(ConcreteGenericMethodAnalysisContext a, ConcreteGenericMethodAnalysisContext b) => ReferenceEquals(a.BaseMethodContext, b.BaseMethodContext) && a.TypeGenericParameters.Count == b.TypeGenericParameters.Count && a.MethodGenericParameters.Count == b.MethodGenericParameters.Count && a.TypeGenericParameters.Zip(b.TypeGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(v => v) && a.MethodGenericParameters.Zip(b.MethodGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(v => v);
    /// <summary>
    /// Iterative walk over an operand's structure, using a reference-identity seen set. It yields
    /// locals reached directly or through address-of, a memory base or index, a field's parent or
    /// local, or an element's array, and does not descend into a local once found.
    /// </summary>
    private static IEnumerable<LocalVariable> Locals(object? root) { var pending = new Stack<object?>(); var seen = new HashSet<object>(Identity.Instance); if (root is not null) pending.Push(root); while (pending.Count > 0) { var value = pending.Pop(); if (!seen.Add(value!)) continue; if (value is LocalVariable local) { yield return local; continue; } switch (value) { case AddressOfOperand { Value: { } v }: Add(v); break; case MemoryOperand m: Add(m.Base); Add(m.Index); break; case FieldReference f: Add((object?)f.Parent ?? f.Local); break; case ElementReference e: Add(e.Array); break; } } void Add(object? v) { if (v != null) pending.Push(v); } }
    private static bool Reads(Instruction row, LocalVariable slot) => row.Operands.Any(o => Locals(o).Contains(slot));
    private static bool Plain(Instruction i) => i.OpCode == OpCode.Move && i.Operands.Count == 2 && !i.NumericConversion.HasValue && !i.WidthExtension.HasValue;
    /// <summary>
    /// Compares by register name string, using X86Utils's name for the register.
    /// </summary>
    private static bool Names(object? o, Register r) => o is LocalVariable local && local.Register.Name == X86Utils.GetRegisterName(r);
    /// <summary>
    /// Reference-identity comparer, so distinct but equal operand objects are each walked, and
    /// self-referencing structures stop.
    /// </summary>
    private sealed class Identity : IEqualityComparer<object> { public static readonly Identity Instance = new(); bool IEqualityComparer<object>.Equals(object? left, object? right) => ReferenceEquals(left, right); int IEqualityComparer<object>.GetHashCode(object value) => RuntimeHelpers.GetHashCode(value); }
    /// <summary>
    /// Valid instructions only, with no lock, rep or repne prefix and no segment override.
    /// </summary>
    private static bool Ordinary(Iced.Intel.Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;
    /// <summary>
    /// An 8-byte prefix-free mov whose chosen operand is [rsp+offset] with no index register.
    /// </summary>
    private static bool FrameMemory(Iced.Intel.Instruction n, int operand, ulong offset) => Ordinary(n) && n.Mnemonic == Mnemonic.Mov && n.OpCount == 2 && n.GetOpKind(operand) == OpKind.Memory && n.MemoryBase == Register.RSP && n.MemoryIndex == Register.None && n.MemoryDisplacement64 == offset && n.MemorySize.GetSize() == 8;
}
