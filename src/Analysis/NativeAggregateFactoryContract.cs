/*
 * Proves how a generic factory method builds a native aggregate, for a call site whose fields
 * include generic reference-type instances and whose result type is known. Get scans each such
 * field type for public parameterless instance methods that return the result type. For each one
 * it disassembles the fully shared native body and runs NativeAggregateInitializationProof over
 * it. Constructor calls inside that body are proved recursively through cached leaf proofs. Type
 * reductions, RGCTX slot resolution and write-barrier bitmaps feed those proofs, and the bitmaps
 * are cached per binary. A result is returned only when exactly one candidate proves out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateFactoryContract
{
    /// <summary>
    /// Pairs the concrete factory method with the initialization effects proved for its native
    /// body.
    /// </summary>
    internal sealed record Proof(ConcreteGenericMethodAnalysisContext Factory,
        IReadOnlyList<NativeAggregateInitializationProof.Effect> Effects);

    /// <summary>
    /// Wraps the write-barrier bitmap proof so it can be cached per binary; Proof may still be
    /// null, which proveLeaf checks.
    /// </summary>
    private sealed record BinaryBitmap(WriteBarrierRecovery.BitmapProof Proof);

    /// <summary>
    /// Keyed weakly by binary, so each binary's bitmap is computed once and is dropped along with
    /// that binary.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, BinaryBitmap> Bitmaps = new();

    internal static Proof Get(MethodAnalysisContext site, TypeAnalysisContext result,
        IReadOnlyList<GenericFieldLayout.FieldPlacement> fields)
    {
        // Collects one proof per factory that proves out, across all input types; the final count
        // decides acceptance.
        var proofs = new List<Proof>();

        // Decodes a single instruction at an address by reading 15 bytes, the x86 maximum
        // instruction length, and returns null when those bytes are not file-backed or cannot be
        // mapped.
        Instruction? Decode(ulong address)
        {
            var binary = site.AppContext.Binary;
            if (!binary.IsFileBackedData(address, 15) || !binary.TryMapVirtualAddressToRaw(address, out var raw))
                return null;
            return X86Utils.Disassemble(binary.GetRawBinaryContent().Slice((int)raw, 15).ToArray(), address, false)
                .First();
        }

        // Inputs are the distinct generic instance field types that are not value types; each is
        // searched for factory methods.
        foreach (var input in fields.Select(f => f.FieldType).OfType<GenericInstanceTypeAnalysisContext>()
            .Where(t => !t.IsValueType).Distinct())
        {
            foreach (var method in input.GenericType.Methods)
            {
                // Masking with MemberAccessMask isolates the access bits, so only exactly public
                // methods pass; internal or protected ones are skipped.
                var attributes = MethodAttributes.MemberAccessMask;
                if (method.IsStatic || method.Parameters.Count != 0 || method.GenericParameters.Count != 0 ||
                    (method.Attributes & attributes) != MethodAttributes.Public)
                    continue;

                // Closes the candidate over the input's generic arguments with no method
                // arguments, since generic methods were already excluded.
                var factory = new ConcreteGenericMethodAnalysisContext(method, input.GenericArguments, []);
                if (!ReferenceValueProof.SameClosedType(factory.ReturnType, result) ||
                    factory.IsPartialInstantiation || method.Definition is not { } md)
                    continue;

                if (factory.OverrideAttributes != null || factory.OverrideReturnType != null ||
                    method.OverrideReturnType != null)
                    continue;

                // Without a concrete instantiation recorded in the binary there is no native body
                // to read.
                if (!site.AppContext.Binary.ConcreteGenericMethods.TryGetValue(md, out var concretes))
                    continue;
                // A zero pointer means no fully shared body was selected.
                var pointer = GenericMethodBodySelection.FullySharedBody(md, concretes);
                if (pointer == 0 || Read(site, pointer) is not { } instructions)
                    continue;

                var schema = Schema(site.AppContext.MetadataVersion);
                if (schema == null)
                    continue;
                // Per-candidate cache of reduced types; trustedStatic later maps a reduced Type
                // back to its managed type by reference identity.
                var types = new List<(TypeAnalysisContext Managed, NativeAggregateInitializationProof.Type Value)>();
                NativeAggregateInitializationProof.Type? ReduceType(TypeAnalysisContext managed)
                {
                    // Returning the existing instance for an equal closed type keeps one Type
                    // object per managed type, which the reference lookup in trustedStatic depends
                    // on.
                    if (types.FirstOrDefault(t => ReferenceValueProof.SameClosedType(t.Managed, managed))
                        .Value is { } existing)
                        return existing;

                    if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(managed, 8, 0, false,
                            out var size, out var alignment))
                        return null;
                    var layout = GenericFieldLayout.Get(managed);
                    // Layouts flagged WidthsAreStoodIn are rejected.
                    if (layout is { WidthsAreStoodIn: true })
                        return null;
                    var definition = managed is GenericInstanceTypeAnalysisContext instance
                        ? instance.GenericType : managed;
                    // One placement per declared field, in declaration order; a field missing from
                    // the layout, or any field when there is no layout, gets the default placement
                    // with size 0.
                    var placements = definition.Fields.Select(f => layout == null
                        ? default
                        : layout.Fields.FirstOrDefault(p => ReferenceEquals(p.DefinitionField, f))).ToArray();

                    var value = new NativeAggregateInitializationProof.Type(size,
                        managed.IsValueType, placements.Select(f => new NativeAggregateInitializationProof.Field(
                            f.Size > 0 ? f.Offset : -1, f.Size)).ToArray());
                    types.Add((managed, value));
                    return value;
                }

                // Resolves an RGCTX slot of the owner's declaring type to a reduced class type,
                // closed over the owner's generic arguments; non-class entries and out-of-range
                // slots give null.
                NativeAggregateInitializationProof.Type? DefinitionType(ConcreteGenericMethodAnalysisContext owner, int slot)
                {
                    var rgctxs = owner.BaseMethodContext.DeclaringType.Definition?.RgctXs;
                    if (rgctxs == null || slot < 0 || slot >= rgctxs.Length ||
                        rgctxs[slot].type != Il2CppRGCTXDataType.Class)
                        return null;
                    // Instantiation failures surface as these exceptions and are treated as an
                    // unresolvable slot.
                    try
                    {
                        return ReduceType(GenericInstantiation.Instantiate(
                            Il2CppTypeToContext.ResolveIl2CppType(site.AppContext, rgctxs[slot].Type),
                            owner.TypeGenericParameters, owner.MethodGenericParameters));
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                    catch (IndexOutOfRangeException)
                    {
                        return null;
                    }
                }

                // The result is reduced first, so it is registered in types before any proof
                // callback can look it up.
                var output = ReduceType(result);
                if (output == null)
                    continue;
                var inputType = ReduceType(input);
                if (inputType == null)
                    continue;
                // Input fields use the layout's own offsets and sizes rather than the
                // per-definition placements built by ReduceType.
                var inputFields = GenericFieldLayout.Get(input)?.Fields
                    .Select(f => new NativeAggregateInitializationProof.Field(f.Offset, f.Size)).ToArray();
                if (inputFields == null)
                    continue;
                var bitmap = Bitmap(site);
                NativeAggregateInitializationProof.Type? calleeType(int slot) =>
                    DefinitionType(factory, slot);

                // Accepts a static native call only when the callee's managed type is known, has
                // no static constructor, the address is not a known managed method, and the callee
                // returns its first argument.
                bool trustedStatic(ulong address, NativeAggregateInitializationProof.Type type)
                {
                    // An unknown Type yields a default tuple whose Managed is null, which is
                    // rejected below.
                    var managed = types.FirstOrDefault(t => ReferenceEquals(t.Value, type)).Managed;
                    var definition = managed is GenericInstanceTypeAnalysisContext instance
                        ? instance.GenericType : managed;
                    if (definition == null ||
                        definition.Methods.Any(m => m.IsStatic && m.Name == ".cctor") ||
                        site.AppContext.MethodsByAddress.ContainsKey(address))
                        return false;
                    return NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(site, address);
                }
                // Scoped to one factory candidate; keyed by RGCTX slot and target address, since
                // the same slot can be called at different addresses.
                var calleeCache = new Dictionary<(int Slot, ulong Address),
                    IReadOnlyList<NativeAggregateInitializationProof.Effect>>();
                IReadOnlyList<NativeAggregateInitializationProof.Effect>?
                leaf(int slot, ulong address)
                {
                    if (calleeCache.TryGetValue((slot, address), out var cached))
                        return cached;
                    // Cycles, ABI mismatches and unreduced callees must fail this attempt
                    // without poisoning a later retry; successful callee effects are cached.
                    calleeCache[(slot, address)] = null;
                    var proven = proveLeaf(slot, address);
                    if (proven == null)
                        calleeCache.Remove((slot, address));
                    else
                        calleeCache[(slot, address)] = proven;
                    return proven;
                }
                IReadOnlyList<NativeAggregateInitializationProof.Effect>?
                proveLeaf(int slot, ulong address)
                {
                    // The callee must come from a method RGCTX entry of the factory.
                    if (GenericContextMethodRecovery.ResolveRGCTXDataMethod(factory, slot, false) is not
                            ConcreteGenericMethodAnalysisContext helperBase)
                        return null;
                    ConcreteGenericMethodAnalysisContext closed;
                    try
                    {
                        // Helper generic arguments may mention the factory's parameters, so they
                        // are re-closed over the factory's arguments before matching.
                        closed = new ConcreteGenericMethodAnalysisContext(helperBase.BaseMethodContext,
                            helperBase.TypeGenericParameters.Select(ClosedType),
                            helperBase.MethodGenericParameters.Select(ClosedType));
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                    catch (IndexOutOfRangeException)
                    {
                        return null;
                    }
                    // The callee must be the result type's instance constructor taking the input
                    // type by value, and its fully shared body must sit at exactly the called
                    // address.
                    if (closed.IsPartialInstantiation || closed.IsStatic ||
                        closed.Name != ".ctor" || closed.Parameters.Count != 1 ||
                        !ReferenceValueProof.SameClosedType(closed.DeclaringType, result) ||
                        !ReferenceValueProof.SameClosedType(closed.Parameters[0].ParameterType, input) ||
                        closed.Parameters[0].IsRef || closed.Parameters[0].OverrideParameterType != null ||
                        closed.BaseMethodContext.Definition is not { } concreteSite ||
                        !site.AppContext.Binary.ConcreteGenericMethods.TryGetValue(concreteSite,
                            out var calleeConcretes) ||
                        GenericMethodBodySelection.FullySharedBody(concreteSite, calleeConcretes) != address ||
                        Read(site, address) is not { } calleeInstructions)
                        return null;
                    string? reason;
                    // Callee bodies get bitmap regions when a bitmap proof exists, and slot types
                    // resolved against the callee's own RGCTX.
                    var effects = NativeAggregateInitializationProof.Prove(
                        calleeInstructions,
                        schema,
                        output,
                        s => DefinitionType(closed, s),
                        inputFields,
                        bitmap == null
                            ? [] : WriteBarrierRecovery.FindBitmapRegions(calleeInstructions, bitmap).ToArray(),
                        trustedStatic,
                        a => NativeCallUtils.IsBlockFillHelper(site, a),
                        a => NativeCallUtils.IsNoReturnCallInt3Stub(site, a),
                        out reason);
                    // Diagnostic reasons are logged for every attempt, successful or not.
                    Probe(site, factory, address, reason!);
                    calleeCache[(slot, address)] = effects;
                    return effects;

                    TypeAnalysisContext ClosedType(TypeAnalysisContext t) =>
                        GenericInstantiation.Instantiate(t, factory.TypeGenericParameters,
                            factory.MethodGenericParameters);
                }

                // The factory body itself gets no bitmap regions. It also receives the input type,
                // the leaf prover for constructor calls and a block-copy predicate. Two
                // register-preservation checks decode helpers one instruction at a time through
                // Decode; for RSP the stack-balance proof is used instead.
                var effects = NativeAggregateInitializationProof.Prove(
                    instructions,
                    schema,
                    output,
                    calleeType,
                    inputFields,
                    [],
                    trustedStatic,
                    a => NativeCallUtils.IsBlockFillHelper(site, a),
                    a => NativeCallUtils.IsNoReturnCallInt3Stub(site, a),
                    out var reason,
                    true,
                    inputType,
                    leaf,
                    a => NativeCallUtils.IsBlockCopyHelper(site, a),
                    (a, r) => NativeCallUtils.IsUnobservableNativeHelper(site, a) &&
                              (r == Register.RSP
                                  ? NativeLeafStackBalanceProof.Prove(a, Decode)
                                  : SharedValueCallRecovery.RegisterPreserved(a, r, false, Decode)),
                    (a, r) => SharedValueCallRecovery.RegisterPreserved(a, r, true, Decode));
                // Logged against the factory's own body pointer.
                Probe(site, factory, pointer, reason!);
                // Null effects mean the candidate failed and it is simply not counted.
                if (effects != null)
                    proofs.Add(new Proof(factory, effects));
            }
        }

        // More than one candidate is a conflict; only a single proof is accepted.
        return proofs.Count == 1 ? proofs[0] : null;
    }

    /// <summary>
    /// Builds the 64-bit runtime layout schema for the metadata version. It returns null unless
    /// exactly one RGCTX-data offset and exactly one byval_arg_flags offset apply, and the klass,
    /// fields, actual-size and flags1 offsets all exist.
    /// </summary>
    private static NativeAggregateInitializationProof.Schema Schema(float version)
    {
        var data = Il2CppClassUsefulOffsets.UsefulOffsets.Where(o => !o.is32Bit && o.AppliesTo(version) &&
            Il2CppClassUsefulOffsets.IsRGCTXDataPtr(o.offset, version, false)).ToArray();
        var flags = Il2CppClassUsefulOffsets.UsefulOffsets.Where(o => !o.is32Bit && o.AppliesTo(version) &&
            o.name == "byval_arg_flags").ToArray();
        if (data.Length != 1 || flags.Length != 1 || Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version, false) is not
            {} kind || Il2CppClassUsefulOffsets.GetFieldsOffset(version, false) is not { } fieldsOffset ||
            Il2CppClassUsefulOffsets.GetActualSizeOffset(version, false) is not { } actualSize ||
            Il2CppClassUsefulOffsets.GetFlags1Offset(version, false) is not { } flags1)
            return null;
        return new(kind, data[0].offset, fieldsOffset, actualSize, flags[0].offset, flags1,
            Il2CppRuntimeLayout.FieldInfoSize(false), 16, 24, Il2CppRuntimeLayout.ObjectHeaderSize(false));
    }

    /// <summary>
    /// Returns the instructions of a whole function, or null when the unwind range does not start
    /// exactly at the pointer, is empty or longer than 8192 bytes, or is not file-backed.
    /// </summary>
    private static IReadOnlyList<Instruction> Read(MethodAnalysisContext site, ulong pointer)
    {
        var binary = site.AppContext.Binary;
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out var start, out var end,
                true) || start != pointer || end <= start || end - start > 8192 ||
            !binary.IsFileBackedData(start, (int)(end - start)) ||
            !binary.TryMapVirtualAddressToRaw(start, out var raw))
            return null;
        var bytes = binary.GetRawBinaryContent().Slice((int)raw,
            (int)(end - start)).ToArray();
        var instructions = X86Utils.Disassemble(bytes, start, false).ToArray();
        // Decoding must end exactly at the range end. For a range 0x1000 to 0x1040, a last
        // instruction ending at 0x103E means misaligned decoding, and the result is null.
        return instructions.Length == 0 || instructions[^1].NextIP != end ? null : instructions;
    }

    /// <summary>
    /// Reads the bitmap from the distinct exported function addresses, disassembling up to 160
    /// bytes at each one and skipping addresses that are not file-backed.
    /// </summary>
    private static WriteBarrierRecovery.BitmapProof Bitmap(MethodAnalysisContext site) =>
        Bitmaps.GetValue(site.AppContext.Binary, binary => new(WriteBarrierRecovery.ReadExportBitmapFromAddresses(
            binary.GetExportedFunctions().Select(e => e.Value).Distinct(),
            address => binary.IsFileBackedData(address, 160) && binary.TryMapVirtualAddressToRaw(address, out var raw)
                ? X86Utils.Disassemble(binary.GetRawBinaryContent().Slice((int)raw, 160).ToArray(),
                    address, false).ToArray()
                : null))).Proof;

    // Opt-in diagnostic output; ordinary runs stay silent.
    private static void Probe(MethodAnalysisContext site, MethodAnalysisContext target,
        ulong pointer, string reason)
    {
        // Logging happens only when this variable names an output file.
        var path = Environment.GetEnvironmentVariable("CPP2IL_FRAME_RECEIVER_PROBE");
        if (string.IsNullOrEmpty(path))
            return;
        // Locking on the type serializes appends from concurrent analyses so lines do not
        // interleave.
        lock (typeof(NativeAggregateFactoryContract))
            File.AppendAllText(path, $"{site.FullName} factory={target.FullName} {pointer:X} {reason}\n");
    }
}
