/*
 * Recovers 64-bit x86 call sites that invoke a shared generic helper returning a value type of 9
 * to 64 bytes with one 32-bit key argument, then rewrites each accepted call in the control flow
 * graph. Run resolves the call's metadata slot to a concrete generic method and checks that its
 * signature and layouts carry no overrides. It then requires four proofs in order: a caller proof
 * over the caller's disassembled body, a native proof of the helper (ProveNative, cached per
 * binary), a source proof for the key, and the normalisation itself. A candidate is rejected at
 * the first proof that fails, and that proof's reason string is kept. When
 * CPP2IL_SHARED_VALUE_PROBE names a file, each decision is appended to it under ProbeLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis
{
    internal static partial class SharedValueCallRecovery
    {
        // Every method and concrete generic instance can share one immutable binary. The proof is
        // a pure function of the bytes, registration, metadata slot and exact public signature, so
        // memoising the full native proof preserves every acceptance decision while making the
        // cost proportional to distinct helper shapes rather than call sites.
        private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<CacheKey, Outcome>> NativeProofs = new();
        /// <summary>
        /// Serialises every append to the probe file so that lines from methods analysed at the
        /// same time do not interleave.
        /// </summary>
        private static readonly object ProbeLock = new();

        /// <summary>
        /// Value equality of the record struct lets every call site with the same helper pointer,
        /// slot, base definition, return type and key parameter type share one cached native proof.
        /// </summary>
        private readonly record struct CacheKey(
            ulong Pointer,
            ulong MetadataSlot,
            MethodAnalysisContext Definition,
            TypeAnalysisContext Return,
            TypeAnalysisContext Key);

        /// <summary>
        /// Reason is the rejection tag, for example "registration" or "runtime-layout", that is
        /// written to the probe log.
        /// </summary>
        private readonly record struct Outcome(bool Accepted, string Reason);

        /// <summary>
        /// Only calls that pass every stage, in order, reach SharedValueCallNormalization; a
        /// failing stage sets accepted to false and leaves the graph untouched for that call.
        /// </summary>
        internal static void Run(MethodAnalysisContext method)
        {
            // When set to a non-empty path, this file receives one summary line per candidate call
            // plus the trace lines emitted by the proofs.
            var probe = Environment.GetEnvironmentVariable("CPP2IL_SHARED_VALUE_PROBE");
            // Returns early unless the binary is a 64-bit PE decoded with the x86 instruction set
            // and the method has a control flow graph.
            if (method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false }
                || method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet
                || method.ControlFlowGraph is not { } graph)
                return;

            var instructions = graph.Instructions;
            // A cheap pre-scan that skips methods without a direct six-operand call before the
            // definitions map is built.
            if (!instructions.Any(r => r.OpCode == OpCode.Call && r.Operands.Count == 6 && r.Operands[0] is ulong))
                return;

            // Follow unique move chains so a metadata slot reached through locals still
            // resolves to its constant operand.
            var definitions = instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
            // Only locals with exactly one defining instruction are followed, and only through
            // plain moves; a conversion or width extension stops the walk because it changes the
            // value. The seen set ends cycles such as a = b, b = a by returning the current local.
            object? Lookup(object value)
            {
                var seen = new HashSet<LocalVariable>();
                while (value is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var instruction) && instruction is { OpCode: OpCode.Move, Operands: { Count: 2 }, NumericConversion: null, WidthExtension: null })
                    value = instruction.Operands[1];
                return value;
            }

            // Disassembled lazily on the first surviving candidate and reused for every later call
            // in the same method; the result is an empty array when the ownership checks in
            // OwnedBody fail.
            Iced.Intel.Instruction[]? linked = null;
            foreach (var call in instructions.Where(r => r.OpCode == OpCode.Call && r.Operands.Count == 6).ToArray())
            {
                // Operand 0 holds the direct target address; calls whose target is not a constant
                // ulong are skipped.
                if (call.Operands[0] is not ulong pointer)
                    continue;
                // The last operand must resolve to a constant memory operand; its Addend is
                // treated as the metadata slot address.
                if (Lookup(call.Operands[^1]) is not MemoryOperand { IsConstant: true } slot)
                    continue;
                var target = MetadataResolver.ResolveMethodMetadataSlot(method, (ulong)slot.Addend) as ConcreteGenericMethodAnalysisContext;
                // A 16-byte return struct passes the size gate, while a 4-byte or 8-byte return,
                // or one larger than 64 bytes, is skipped without any native work.
                if (target is null || !UnchangedSignature(target) || !GenericFieldLayout.TryGetInlineSizeAndAlignment(target.ReturnType, 8, 0, false, out var size, out _) || size <= 8 || size > 64)
                    continue;
                linked ??= OwnedBody(method.AppContext.Binary, method.UnderlyingPointer, true);
                var accepted = NativeSharedValueCallerProof.TryGet(linked, call.Address, 4, size, out var certificate, out var reason);
                // The caller proof's certificate must name the same slot that was recovered from
                // ISIL; otherwise the call is rejected as "metadata-slot".
                if (accepted && (long)certificate.MetadataSlot != slot.Addend)
                {
                    accepted = false;
                    reason = "metadata-slot";
                }
                if (accepted)
                {
                    // The ConditionalWeakTable ties the cache's lifetime to the binary, so the
                    // proofs are dropped together with it.
                    var cache = NativeProofs.GetValue(method.AppContext.Binary, _ => new());
                    var key = new CacheKey(pointer, (ulong)slot.Addend, target.BaseMethodContext, target.ReturnType, target.Parameters[0].ParameterType);
                    // GetOrAdd may run the factory more than once under contention, but every run
                    // yields the same outcome for the same key. Because this step runs only after
                    // the caller proof has passed, rejected callers never fill the cache.
                    var result = cache.GetOrAdd(key, _ => ProveNative(method, target, pointer, size));
                    accepted = result.Accepted;
                    reason = result.Reason;
                }
                if (accepted)
                {
                    // The certificate's KeyStore address must match exactly one ISIL instruction
                    // with two operands whose source is a local, and the call's third operand must
                    // be a local; any other shape is rejected as "source-shape".
                    var stores = instructions.Where(r => r.Address == certificate.KeyStore).ToArray();
                    if (call.Operands[2] is LocalVariable destination && stores is [{ Operands: { Count: 2 } } store] && store.Operands[1] is LocalVariable sourceLocal)
                        accepted = SharedValueSourceProof.Prove(method, call, destination, sourceLocal, target, linked.ToDictionary(r => r.IP), out reason);
                    else
                    {
                        accepted = false;
                        reason = "source-shape";
                    }
                    // Normalisation mutates the graph and receives a probe writer only when a
                    // probe path is set.
                    if (accepted)
                        accepted = SharedValueCallNormalization.TryApply(graph, method.FrameAccessWidths, call, target, certificate, out reason, method.Locals, string.IsNullOrEmpty(probe) ? null : text =>
                        {
                            lock (ProbeLock)
                                File.AppendAllText(probe, text + "\n");
                        });
                }
                // Here "applied" repeats the final accepted flag, because acceptance already
                // includes the result of TryApply.
                if (!string.IsNullOrEmpty(probe))
                    lock (ProbeLock)
                        File.AppendAllText(probe, $"{method.FullName} {call.Address:X} accepted={accepted} applied={accepted} reason={reason}\n");
            }
        }

        /// <summary>
        /// Accepts only instance methods with one I4 or U4 parameter and a value-type return, with
        /// no overrides on the method, its definition, its parameters or the layouts involved, and
        /// no partial instantiation. It then checks that instantiating the definition's default
        /// return and parameter types with the target's generic arguments reproduces the same
        /// snapshot types. Any exception thrown during instantiation counts as a mismatch.
        /// </summary>
        internal static bool UnchangedSignature(ConcreteGenericMethodAnalysisContext target)
        {
            var definition = target.BaseMethodContext;
            if (target.IsStatic || definition.IsStatic || definition.Definition is null || target.Parameters.Count != 1
                || target.OverrideAttributes.HasValue || definition.OverrideAttributes.HasValue || target.OverrideReturnType is not null || definition.OverrideReturnType is not null
                || target.Parameters.Any(p => p.OverrideParameterType is not null || p.OverrideAttributes.HasValue)
                || (definition.Parameters.Any(p => p.OverrideParameterType is not null || p.OverrideAttributes.HasValue))
                || target.Parameters[0].ParameterType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4)
                || !target.ReturnType.IsValueType || target.IsPartialInstantiation || !UnchangedLayout(target.ReturnType, new()) || !UnchangedLayout(target.Parameters[0].ParameterType, new()))
                return false;
            try
            {
                return ValueTypeStackBufferRecovery.SameSnapshotType(target.ReturnType, GenericInstantiation.Instantiate(definition.DefaultReturnType, target.TypeGenericParameters, target.MethodGenericParameters))
                    && ValueTypeStackBufferRecovery.SameSnapshotType(target.Parameters[0].ParameterType, GenericInstantiation.Instantiate(definition.Parameters[0].DefaultParameterType, target.TypeGenericParameters, target.MethodGenericParameters));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recurses through value-typed instance fields; a type that was already visited returns
        /// true, which stops recursive or repeated structs. Every instance field must have backing
        /// data and no attribute, offset or type override.
        /// </summary>
        private static bool UnchangedLayout(TypeAnalysisContext type, HashSet<TypeAnalysisContext> seen)
        {
            if (!seen.Add(type))
                return true;
            if (type.OverrideAttributes.HasValue || type.OverrideBaseType is not null || type.OverrideEnumUnderlyingType is not null)
                return false;
            return type.Fields.Where(f => !f.IsStatic).All(f => f.BackingData is not null && !f.OverrideAttributes.HasValue && !f.OverrideOffset.HasValue && f.OverrideFieldType is null
                && (!f.DefaultFieldType.IsValueType || UnchangedLayout(f.DefaultFieldType, seen)));
        }

        /// <summary>
        /// Requires an unwind-owned range that starts exactly at pointer, spans at most 8192 bytes
        /// and maps to file-backed raw data. With closeEntries set, it also requires closed direct
        /// entries. Any failure yields an empty array; for example, the range 0x1000 to 0x1040 is
        /// decoded as 64 bytes.
        /// </summary>
        private static Iced.Intel.Instruction[] OwnedBody(Il2CppBinary binary, ulong pointer, bool closeEntries)
        {
            if (!NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out var start, out var end, true)
                || start != pointer || end - start > 8192 || !binary.TryMapVirtualAddressToRaw(start, out var raw) || !binary.IsFileBackedData(start, (int)(end - start))
                || closeEntries && !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, (int)(end - start)))
                return [];
            var instructions = X86Utils.Disassemble(binary.GetRawBinaryContent().Slice((int)raw, (int)(end - start)).ToArray(), start, false).ToArray();
            // Only a complete, self-contained body that decodes cleanly up to the end of its
            // owned range is used as a proof input.
            return instructions.Length > 0 && instructions[^1].NextIP == end && instructions.All(r => !r.IsInvalid) ? instructions : [];
        }

        /// <summary>
        /// The pointer must be registered as exactly one concrete generic implementation of the
        /// target's base definition; otherwise the outcome is "registration".
        /// </summary>
        private static Outcome ProveNative(MethodAnalysisContext method, ConcreteGenericMethodAnalysisContext target, ulong pointer, int size)
        {
            var binary = method.AppContext.Binary;
            if (!binary.ConcreteGenericImplementationsByAddress.TryGetValue(pointer, out var references) || references.Count != 1 || references[0].BaseMethod != target.BaseMethodContext.Definition)
                return new(false, "registration");

            var version = method.AppContext.MetadataVersion;
            // Runtime structure offsets must resolve for this metadata version: the 64-bit
            // byval_arg_flags offset, exactly one RGCTX data pointer offset between 0 and 511, and
            // the klass and actual-size offsets. The key type must also be a value type with the
            // high bit of Bits set, or the outcome is "runtime-layout".
            var flags = Il2CppClassUsefulOffsets.UsefulOffsets.SingleOrDefault(o => o.name == "byval_arg_flags" && !o.is32Bit && o.AppliesTo(version));
            var rgctx = Enumerable.Range(0, 512).Where(i => Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)i, version, false)).ToArray();
            if (version < 27.2f
                || target.Parameters[0].ParameterType.Definition?.RawType is not { ValueType: 1 } keyRawType
                || (keyRawType.Bits & 0x80000000u) == 0 || flags is null || rgctx.Length != 1
                || Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version, false) is not { } klass
                || Il2CppClassUsefulOffsets.GetActualSizeOffset(version, false) is not { } actual)
                return new(false, "runtime-layout");

            var entries = target.BaseMethodContext.DeclaringType.Definition?.RgctXs;

            // Only CLASS entries resolve. A class type variable (VAR) is replaced by the target's
            // type argument at that index, an out-of-range index yields null, and any other
            // resolved type is returned as it is.
            TypeAnalysisContext? ResolveEntry(int index)
            {
                if (entries is null || index < 0 || index >= entries.Length || entries[index].type != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS)
                    return null;
                var context = Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, entries[index].Type);
                if (context is GenericParameterTypeAnalysisContext { Type: Il2CppTypeEnum.IL2CPP_TYPE_VAR } generic)
                {
                    if (generic.Index < 0 || generic.Index >= target.TypeGenericParameters.Count)
                        return null;
                    context = target.TypeGenericParameters[generic.Index];
                }
                return context;
            }

            bool TargetSignature(int index)
            {
                var context = ResolveEntry(index);
                return context is not null && ValueTypeStackBufferRecovery.SameSnapshotType(context, target.ReturnType);
            }

            bool KeyTargetSignature(int index)
            {
                var context = ResolveEntry(index);
                return context is not null && ValueTypeStackBufferRecovery.SameSnapshotType(context, target.Parameters[0].ParameterType);
            }

            // Gives an inline size only for RGCTX entries matching the return type or the key
            // type, so the output proof can size only those blocks.
            int? TargetBlockSize(int index)
            {
                if (!(TargetSignature(index) || KeyTargetSignature(index)))
                    return null;
                var context = ResolveEntry(index);
                return context is not null && GenericFieldLayout.TryGetInlineSizeAndAlignment(context, 8, 0, false, out var size, out _) ? size : null;
            }

            // Decodes one instruction at ip from at most 15 bytes, the longest x86 encoding, and
            // shortens the slice near the end of the data; it returns null when the address does
            // not map.
            Iced.Intel.Instruction? Decode(ulong ip)
            {
                if (!binary.TryMapVirtualAddressToRaw(ip, out var raw))
                    return null;
                var data = binary.GetRawBinaryContent();
                return raw is >= 0 && raw < data.Length ? X86Utils.Disassemble(data.Slice((int)raw, Math.Min(15, data.Length - (int)raw)).ToArray(), ip, false).First() : null;
            }
            var preservation = new Dictionary<(ulong Pointer, Register Register, bool Unread), bool>();
            // Memoised per address, register and unread flag: the helper must be unobservable and
            // must keep the register intact.
            bool PreservesAbi(ulong address, Register register, bool unread)
                => preservation.TryGetValue((address, register, unread), out var known) ? known
                    : preservation[(address, register, unread)] = NativeCallUtils.IsUnobservableNativeHelper(method, address)
                      && RegisterPreserved(address, register, unread, Decode);

            var keyTransport = new Dictionary<(ulong Address, int Slot), int?>();
            // The memo is set to null before any work, so a repeated query for the same address
            // and slot returns null immediately. Only a METHOD entry qualifies, and the method
            // spec's class and method arguments are instantiated through the target's generic
            // arguments. A successful transport proof yields 4.
            int? TransportsValueTypeToTargetKey(ulong address, int index)
            {
                if (keyTransport.TryGetValue((address, index), out var known))
                    return known;
                keyTransport[(address, index)] = null;
                if (entries is null || index < 0 || index >= entries.Length || entries[index].type != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD)
                    return null;
                var call = entries[index].MethodSpec;
                var callee = method.AppContext.ResolveContextForMethod(call.MethodDefinition);
                if (callee is null)
                    return null;
                var called = new ConcreteGenericMethodAnalysisContext(callee,
                    call.GenericClassParams.Select(type => GenericInstantiation.Instantiate(Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, type)!, target.TypeGenericParameters, target.MethodGenericParameters)).ToArray(),
                    call.GenericMethodParams.Select(type => GenericInstantiation.Instantiate(Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, type)!, target.TypeGenericParameters, target.MethodGenericParameters)).ToArray());
                // The called method must pass UnchangedSignature, take its first parameter by
                // value with the same type as the target's key, and be the only registered
                // implementation at the given address.
                if (!UnchangedSignature(called) || called.Parameters[0].IsRef || callee.Parameters[0].IsRef
                    || !ValueTypeStackBufferRecovery.SameSnapshotType(called.Parameters[0].ParameterType, target.Parameters[0].ParameterType)
                    || !binary.ConcreteGenericImplementationsByAddress.TryGetValue(address, out var registrations) || registrations.Count != 1 || registrations[0].BaseMethod != callee.Definition)
                    return null;
                var calledEntries = callee.DeclaringType?.Definition?.RgctXs;

                // True only for a CLASS entry in the callee's declaring type that instantiates to
                // the callee's key parameter type.
                bool CalledKeySignature(int slot)
                    => calledEntries is not null && slot >= 0 && slot < calledEntries.Length && calledEntries[slot].type == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS
                       && ValueTypeStackBufferRecovery.SameSnapshotType(GenericInstantiation.Instantiate(Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, calledEntries[slot].Type)!, called.TypeGenericParameters, called.MethodGenericParameters), called.Parameters[0].ParameterType);
                var stores = OwnedBody(binary, address, true);
                var proved = NativeSharedKeyTransportProof.Prove(stores,
                    klass, rgctx[0], actual, (long)flags.offset, CalledKeySignature, pointer => NativeCallUtils.IsBlockCopyHelper(method, pointer), pointer => NativeCallUtils.IsBlockFillHelper(method, pointer), (pointer, register) => PreservesAbi(pointer, register, false), out var prefixReason,
                    Environment.GetEnvironmentVariable("CPP2IL_SHARED_VALUE_PROBE") is { Length: > 0 } prefixPath ? text =>
                    {
                        lock (ProbeLock)
                            File.AppendAllText(prefixPath, text + "\n");
                    } : null, (keyRawType.Bits & 0x80000000u) != 0);
                // Writes one line per transport helper examined, giving its address, name and
                // proof reason.
                if (Environment.GetEnvironmentVariable("CPP2IL_SHARED_VALUE_PROBE") is { Length: > 0 } probe)
                    lock (ProbeLock) File.AppendAllText(probe, $"key-transport {address:X} {called.FullName} {prefixReason}\n");
                if (proved)
                    keyTransport[(address, index)] = 4;
                return keyTransport[(address, index)];
            }
            // Supplies the box helper addresses; the box predicate below also checks for zero, so
            // an address that is 0 never counts as a box call.
            var helpers = method.AppContext.GetOrCreateKeyFunctionAddresses();
            // The output proof works on the helper's own body without the closed-entries
            // requirement. A register counts as unread when an unobservable helper preserves it or
            // when NativeByRefMethodInfoProof shows that it is never read.
            var accepted = NativeSharedValueOutputProof.Prove(OwnedBody(binary, pointer, false),
                klass, rgctx[0], actual, TargetBlockSize, size, address => NativeCallUtils.IsBlockCopyHelper(method, address), address => NativeCallUtils.IsBlockFillHelper(method, address),
                (address, register) => PreservesAbi(address, register, true) || NativeByRefMethodInfoProof.InputIsUnread(address, register, Decode, false),
                out var reason, (address, register) => PreservesAbi(address, register, false), TargetSignature, KeyTargetSignature, (long)flags.offset, 4, Environment.GetEnvironmentVariable("CPP2IL_SHARED_VALUE_PROBE") is { Length: > 0 } path ? text =>
                {
                    lock (ProbeLock)
                        File.AppendAllText(path, text + "\n");
                } : null, TransportsValueTypeToTargetKey,
                address => address != 0 && (address == helpers.il2cpp_value_box || address == helpers.il2cpp_vm_object_box),
                null, false, null);
            // Run caches this outcome under its CacheKey, so a rejection here is reused for every
            // later call with the same key.
            return new(accepted, reason);
        }
    }
}
