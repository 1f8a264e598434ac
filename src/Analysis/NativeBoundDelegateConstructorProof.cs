/*
 * Proves, for 64-bit PE IL2CPP binaries, which managed method a delegate built in native code is
 * bound to. It traces the field stores a native initializer makes and compares them with the
 * stores made by the runtime's own delegate constructors of the same Invoke shape. The static
 * entry points check the binary and metadata version, compute a shape key for the delegate type,
 * and hand off to a per-application Proofs instance. Proofs collects constructor templates lazily,
 * disassembles and caches function bodies, and runs NativeDelegateInitializerTrace to build field
 * maps, with SameAdapter as the equality test for stored code pointers. Resolve and IsConstructor
 * examine a called function, while ResolveInline examines the code that follows an allocation call
 * inside the caller itself.
 */
using AsmResolver.DotNet;
using AsmResolver.PE;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeBoundDelegateConstructorProof
{
    /// <summary>
    /// One lazily built Proofs per application context; the weak table lets it be collected with
    /// the context, and Lazy makes concurrent first callers share a single construction.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Lazy<Proofs>> Cache = [];

    /// <summary>
    /// Only these metadata versions are accepted; every entry point gives a negative result for any
    /// other version.
    /// </summary>
    internal static bool KnownMethodInfoLayout(float version) => version is 29f or 29.1f or 31f or 31.1f or 108f;

    internal static MethodAnalysisContext? Resolve(MethodAnalysisContext caller, ISIL.Instruction call, TypeAnalysisContext allocated)
    {
        var app = caller.AppContext;
        // Refuses 32-bit or non-PE binaries, unlisted versions, calls whose direct target cannot
        // be recovered, and delegate types whose Invoke has no shape; each case gives null.
        if (app.Binary is not PE { is32Bit: false } || !KnownMethodInfoLayout(app.MetadataVersion)
            || !WriteBarrierRecovery.TryGetDirectCallTarget(caller, call, out var address)
            || InvokeShape(allocated) is not { } shape)
            return null;
        return Cache.GetValue(app, context => new Lazy<Proofs>(() => new Proofs(context))).Value.Resolve(address, shape);
    }

    internal static bool IsConstructor(MethodAnalysisContext caller, ISIL.Instruction call, TypeAnalysisContext allocated, MethodAnalysisContext target)
    {
        var app = caller.AppContext;
        // Parameter counts above 255 are refused because the count is narrowed to a byte for the
        // cache keys and the trace environment.
        if (!target.IsStatic || target.Parameters.Count > byte.MaxValue
            || app.Binary is not PE { is32Bit: false } || !KnownMethodInfoLayout(app.MetadataVersion)
            || !WriteBarrierRecovery.TryGetDirectCallTarget(caller, call, out var address)
            || InvokeShape(allocated) is not { } shape)
            return false;
        // Flags are the target's method attributes narrowed to 16 bits; Proofs caches the answer
        // per address, shape, flags and count.
        return Cache.GetValue(app, context => new Lazy<Proofs>(() => new Proofs(context))).Value
            .IsConstructor(address, shape, (ushort)target.Attributes, (byte)target.Parameters.Count);
    }

    /// <summary>
    /// Handles a delegate whose fields are written inline after its allocation call rather than by
    /// a called constructor; allocation is that call instruction inside caller.
    /// </summary>
    internal static InlineBinding? ResolveInline(MethodAnalysisContext caller, ISIL.Instruction allocation, TypeAnalysisContext allocated)
    {
        var app = caller.AppContext;
        if (app.Binary is not PE { is32Bit: false } || !KnownMethodInfoLayout(app.MetadataVersion)
            || InvokeShape(allocated) is not { } shape)
            return null;
        var binding = Cache.GetValue(app, context => new Lazy<Proofs>(() => new Proofs(context))).Value.ResolveInline(caller, allocation.Address, shape);
        // Once a binding is proved, its walk locates its exit in the caller's control-flow graph;
        // a null binding skips this.
        binding?.Walk.LocateExit(caller.ControlFlowGraph);
        return binding;
    }

    /// <summary>
    /// Maps a type to the lane string used in shape keys: "void", "ref" for reference types, the
    /// Il2CppTypeEnum name for primitives, "opaque-value" for closed value types, or null when the
    /// type cannot be classified.
    /// </summary>
    internal static string? Lane(TypeAnalysisContext type)
    {
        // An enum is classified by its underlying integer type, so an enum over I4 yields the same
        // lane as I4 itself; any other underlying type gives null.
        if (type.IsEnumType)
        {
            var underlying = X64CallingConventionResolver.TryGetEnumUnderlyingType(type);
            return underlying?.Type is >= Il2CppTypeEnum.IL2CPP_TYPE_I1 and <= Il2CppTypeEnum.IL2CPP_TYPE_U8
                ? underlying.Type.ToString()
                : null;
        }
        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_VOID => "void",
            Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
                or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY => "ref",
            Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST when !type.IsValueType && !GenericInstantiation.HasAnyGenericParameters(type) => "ref",
            >= Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN and <= Il2CppTypeEnum.IL2CPP_TYPE_R8
                or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U => type.Type.ToString(),
            Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE
                when type.IsValueType && type.GenericParameters.Count == 0 && !GenericInstantiation.HasAnyGenericParameters(type) => "opaque-value",
            _ => null,
        };
    }

    /// <summary>
    /// Builds the shape key from the return lane followed by the parameter lanes; a void
    /// Invoke(object, int) gives "void/ref/IL2CPP_TYPE_I4". Any opaque-value lane collapses the key
    /// to the parameter count, so the same Invoke with a struct second parameter gives "arity:2".
    /// </summary>
    internal static string? InvokeShape(TypeAnalysisContext owner)
    {
        // Invoke is looked up on the generic definition; SingleOrDefault yields null when there is
        // none and throws when several instance methods are named Invoke.
        var invoke = (owner is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : owner).Methods
            .SingleOrDefault(method => method.Name == "Invoke" && !method.IsStatic);
        // By-ref parameters have no lane, so such delegates get no shape.
        if (invoke == null || invoke.Parameters.Any(parameter => parameter.IsRef))
            return null;
        // For a generic instance, Invoke is re-expressed with the type's generic arguments so that
        // the lanes describe concrete types.
        if (owner is GenericInstanceTypeAnalysisContext instance)
            invoke = new ConcreteGenericMethodAnalysisContext(invoke, instance.GenericArguments, Array.Empty<TypeAnalysisContext>());
        var lanes = new[] { Lane(invoke.ReturnType) }
            .Concat(invoke.Parameters.Select(parameter => Lane(parameter.ParameterType)))
            .ToArray();
        // A single unclassifiable lane makes the whole delegate unsupported.
        if (lanes.Any(lane => lane == null))
            return null;
        return lanes.Contains("opaque-value") ? "arity:" + invoke.Parameters.Count : string.Join("/", lanes);
    }

    /// <summary>
    /// Lists each key a runtime constructor of this delegate type is filed under: its exact shape
    /// when that differs from the arity key, then the arity key. A type without a shape, such as
    /// one with by-ref parameters, is still filed by arity.
    /// </summary>
    internal static IEnumerable<string> TemplateIndices(TypeAnalysisContext owner)
    {
        var invoke = (owner is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : owner).Methods
            .SingleOrDefault(method => method.Name == "Invoke" && !method.IsStatic);
        if (invoke == null)
            yield break;
        var arity = "arity:" + invoke.Parameters.Count;
        var shape = InvokeShape(owner);
        if (shape != null && shape != arity)
            yield return shape;
        yield return arity;
    }

    /// <summary>
    /// Chooses the template group for a shape: the exact key when templates exist for it, otherwise
    /// its arity fallback, otherwise null.
    /// </summary>
    internal static string? TemplateIndex(string shape, IReadOnlyDictionary<string, ulong[]> templates)
    {
        if (templates.ContainsKey(shape))
            return shape;
        // A lane shape has one more lane than there are parameters because the return lane comes
        // first: "void/ref/IL2CPP_TYPE_I4" splits into 3 parts and falls back to "arity:2".
        var arity = shape.StartsWith("arity:", StringComparison.Ordinal) ? shape : "arity:" + (shape.Split('/').Length - 1);
        return templates.ContainsKey(arity) ? arity : null;
    }

    /// <summary>
    /// Compares a template's traced field map with an observed one. For instance targets, the
    /// template's Owner value marks the field holding the target object. The observed value at that
    /// field must be an input register, and every observed field holding that same input is
    /// rewritten as Owner before comparison, so the choice of register does not matter. On success
    /// ownerRegister names that input.
    /// </summary>
    internal static bool MatchRuntimeFields(
        IReadOnlyDictionary<long, NativeDelegateInitializerTrace.Value> expected,
        IReadOnlyDictionary<long, NativeDelegateInitializerTrace.Value> actual,
        bool instance,
        Func<ulong, ulong, bool> sameAdapter,
        out Register ownerRegister)
    {
        ownerRegister = Register.None;
        // Differing field counts reject early, before any adapter comparison runs.
        if (expected.Count != actual.Count)
            return false;
        if (!instance)
            return NativeDelegateInitializerTrace.SameFields(expected, actual, sameAdapter);
        // Only the first Owner entry of the template selects the owner input.
        var ownerPair = expected.FirstOrDefault(pair => pair.Value.Kind == NativeDelegateInitializerTrace.Kind.Owner);
        if (ownerPair.Value.Kind != NativeDelegateInitializerTrace.Kind.Owner
            || !actual.TryGetValue(ownerPair.Key, out var owner)
            || owner.Kind != NativeDelegateInitializerTrace.Kind.Input)
            return false;
        var normalized = actual.ToDictionary(pair => pair.Key, pair => pair.Value == owner ? new NativeDelegateInitializerTrace.Value(NativeDelegateInitializerTrace.Kind.Owner, 0) : pair.Value);
        if (!NativeDelegateInitializerTrace.SameFields(expected, normalized, sameAdapter))
            return false;
        // An Input value carries its register in Data.
        ownerRegister = (Register)owner.Data;
        return true;
    }

    /// <summary>
    /// Succeeds when the walk needed no input proven non-null, or when the target is an instance
    /// method and every such input is the owner register; a static target with any obligation
    /// fails.
    /// </summary>
    internal static bool OwnerObligationsMatch(NativeDelegateInitializerTrace.Walk walk, bool instance, Register owner) =>
        walk.RequiredNonNullInputs.Count == 0
        || instance && owner != Register.None && walk.RequiredNonNullInputs.All(input => input == owner);

    /// <summary>
    /// Result of an inline proof: the bound method, the walk over the caller's code, the register
    /// that held the owner, and the addresses of the stores that wrote it.
    /// </summary>
    internal sealed record InlineBinding(
        MethodAnalysisContext Target,
        NativeDelegateInitializerTrace.Walk Walk,
        Register OwnerRegister = 0,
        IReadOnlyCollection<ulong>? OwnerStores = null)
    {
        /// <summary>
        /// Deferred check that the caller has no indirect branch and that its direct entries are
        /// closed over its whole address range; it runs only when a consumer invokes it.
        /// </summary>
        internal Func<bool>? EntryProof { get; init; }
    }

    /// <summary>
    /// A Target of null, created with null!, is the cached form of a negative result.
    /// </summary>
    private sealed record Binding(MethodAnalysisContext Target);

    /// <summary>
    /// Fields is null when tracing failed; Reason is kept either way for diagnostics.
    /// </summary>
    private sealed record Trace(Dictionary<long, NativeDelegateInitializerTrace.Value>? Fields, string Reason);

    /// <summary>
    /// Per-application proof state. The caches are concurrent dictionaries keyed by every input
    /// that affects their result, so repeated queries skip disassembly and tracing.
    /// </summary>
    private sealed class Proofs
    {
        private readonly ApplicationAnalysisContext _app;
        /// <summary>
        /// Runtime constructor pointers grouped by shape or arity key; built on first use because
        /// building it scans every method.
        /// </summary>
        private readonly Lazy<Dictionary<string, ulong[]>> _templates;
        /// <summary>
        /// Write-barrier bitmap description read from an export; when it is null, no bitmap regions
        /// are skipped.
        /// </summary>
        private readonly WriteBarrierRecovery.BitmapProof? _bitmap;
        /// <summary>
        /// Bound target per function address, negative results included.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Binding> _bindings = new();
        private readonly ConcurrentDictionary<(ulong Address, string Shape), Binding> _results = new();
        /// <summary>
        /// Trace per function and environment options; canonical traces ignore the bound target.
        /// </summary>
        private readonly ConcurrentDictionary<(ulong Address, ushort Flags, byte Count, bool Canonical, bool NonNullOwner), Trace> _traces = new();
        /// <summary>
        /// Successful template traces per key, flags, count and whether an owner is expected.
        /// </summary>
        private readonly ConcurrentDictionary<(string Shape, ushort Flags, byte Count, bool HasOwner), Lazy<Dictionary<long, NativeDelegateInitializerTrace.Value>[]>> _arityStates = new();
        /// <summary>
        /// Bodies from Read; an empty array records that the function could not be read exactly.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Instruction[]> _bodies = new();
        /// <summary>
        /// Caller bodies from ReadCaller, with the same empty-array convention.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Instruction[]> _callerBodies = new();
        /// <summary>
        /// Adapter equivalence per ordered (reference, actual) pair.
        /// </summary>
        private readonly ConcurrentDictionary<(ulong Left, ulong Right), bool> _equivalent = new();
        private readonly ConcurrentDictionary<(ulong Address, string Shape, ushort Flags, byte Count), bool> _constructors = new();
        /// <summary>
        /// Virtual start and raw size of each executable section.
        /// </summary>
        private readonly List<(ulong Start, uint Size)> _codeRanges = [];
        /// <summary>
        /// Straight-line adapter bytes ending at a return or indirect jump; empty when the code is
        /// not such an adapter.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, byte[]> _leafAdapters = new();

        internal Proofs(ApplicationAnalysisContext app)
        {
            _app = app;
            if (NativeBodyEquivalence.TryReadPeSections(app.Binary.GetRawBinaryArray(), out var imageBase, out var sections))
            {
                foreach (var section in sections)
                {
                    // 0x20000000 is the PE section flag for executable memory; a section whose
                    // start would overflow 64 bits is left out.
                    if ((section.Characteristics & 0x20000000u) != 0u && imageBase <= ulong.MaxValue - section.Rva)
                        _codeRanges.Add((imageBase + section.Rva, section.RawSize));
                }
            }
            // Each registered runtime delegate .ctor contributes its registered pointer under
            // every key of its declaring type; zero pointers are dropped and duplicates within a
            // key removed.
            _templates = new Lazy<Dictionary<string, ulong[]>>(() => app.MethodsByAddress.Values.SelectMany(methods => methods)
                .Where(method => method.DefaultName == ".ctor" && NativeDelegateConstructorCloneProof.IsRuntimeConstructor(method))
                .SelectMany(method => NativeBoundDelegateConstructorProof.TemplateIndices(method.DeclaringType)
                .Select(shape => (Shape: shape, Pointer: NativeEmbeddedMethodInfoRecovery.RegisteredPointer(app, method))))
                .Where(item => item.Shape is not null && item.Pointer != 0)
                .GroupBy(item => item.Shape!, item => item.Pointer)
                .ToDictionary(group => group.Key, group => group.Distinct().ToArray()));
            var exports = app.Binary.GetExportedFunctions().ToArray();
            var barrier = exports.FirstOrDefault(pair => pair.Key == "il2cpp_gc_wbarrier_set_field").Value;
            // When the barrier export is absent, every export address is offered to the bitmap
            // reader.
            _bitmap = WriteBarrierRecovery.ReadExportBitmapFromAddresses(barrier == 0 ? exports.Select(pair => pair.Value) : [barrier], ReadBitmapExport);
        }

        /// <summary>
        /// Disassembles a fixed 160-byte window at an export address; gives null when those bytes
        /// are not all backed by the file.
        /// </summary>
        private IReadOnlyList<Instruction>? ReadBitmapExport(ulong address)
        {
            var binary = _app.Binary;
            if (!binary.IsFileBackedData(address, 160)
                || !binary.TryMapVirtualAddressToRaw(address, out var offset))
                return null;
            var bytes = new byte[160];
            Array.Copy(binary.GetRawBinaryArray(), offset, bytes, 0, bytes.Length);
            return X86Utils.Disassemble(bytes, address, false).ToArray();
        }

        /// <summary>
        /// Yields a function's instructions only when its unwind range starts exactly at address,
        /// the body length equals that range, and decoding covers it end to end with no invalid
        /// instruction; otherwise the result is empty. Template and bound-target traces read bodies
        /// through this.
        /// </summary>
        private Instruction[] Read(ulong address) => _bodies.GetOrAdd(address, start =>
        {
            if (!NativeUnwindFunctionOwnership.TryGetRange(_app.Binary, start, out var begin, out var end, true)
                || begin != start
                || !NativeBodyEquivalence.TryReadBody(_app.Binary, start, out var bytes)
                || bytes.Length != (long)(end - start))
                return [];
            var code = X86Utils.Disassemble(bytes, start, false).ToArray();
            return code.Length == 0 || code[0].IP != start || code[^1].NextIP != end || code.Any(row => row.IsInvalid) ? [] : code;
        });

        /// <summary>
        /// Reads a caller's whole unwind range straight from the raw image, refusing ranges longer
        /// than int.MaxValue, and applies the same end-to-end decode check as Read.
        /// </summary>
        private Instruction[] ReadCaller(ulong address) => _callerBodies.GetOrAdd(address, start =>
        {
            var binary = _app.Binary;
            if (!NativeUnwindFunctionOwnership.TryGetRange(binary, start, out var begin, out var end, true)
                || begin != start
                || end <= start
                || end - start > int.MaxValue)
                return [];
            var length = (int)(end - start);
            if (!binary.IsFileBackedData(start, length) || !binary.TryMapVirtualAddressToRaw(start, out var offset))
                return [];
            var bytes = new byte[length];
            Array.Copy(binary.GetRawBinaryArray(), offset, bytes, 0, length);
            var code = X86Utils.Disassemble(bytes, start, false).ToArray();
            return code.Length == 0 || code[0].IP != start || code[^1].NextIP != end || code.Any(row => row.IsInvalid) ? [] : code;
        });

        /// <summary>
        /// Resolves an address holding a metadata usage to a method context, but only for method
        /// definitions and references; resolution errors count as no method.
        /// </summary>
        private MethodAnalysisContext? MethodInfoAt(ulong address)
        {
            var method = _app.LibCpp2IlContext.GetAnyGlobalByAddress(address);
            if (method is not { IsValid: true } or not { Type: MetadataUsageType.MethodDef or MetadataUsageType.MethodRef })
                return null;
            try
            {
                return _app.ResolveContextForMethod(method);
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

        /// <summary>
        /// True only inside an executable section and at an address backed by file data.
        /// </summary>
        private bool Executable(ulong address) => _codeRanges.Any(range => address >= range.Start && (address - range.Start) < range.Size)
            && _app.Binary.IsFileBackedData(address, 1);

        /// <summary>
        /// Accepts a straight-line run that ends at a return or indirect jump within 4096 bytes and
        /// within its section. Any other control flow, an invalid instruction or running out of
        /// bytes gives an empty array; the kept bytes stop right after the terminating instruction.
        /// </summary>
        private byte[] ReadLeafAdapter(ulong address) => _leafAdapters.GetOrAdd(address, start =>
        {
            if (!Executable(start))
                return [];
            // Bytes left from start to the end of the containing executable section, or 0 when no
            // section contains it.
            var regionRemaining = _codeRanges
                .Where(range => start >= range.Start && (start - range.Start) < range.Size)
                .Select(range => range.Size - (start - range.Start))
                .DefaultIfEmpty(0UL)
                .Min();
            var length = (int)Math.Min(regionRemaining, 4096);
            if (length == 0 || !_app.Binary.IsFileBackedData(start, length)
                || !_app.Binary.TryMapVirtualAddressToRaw(start, out var offset))
                return [];
            var bytes = new byte[length];
            Array.Copy(_app.Binary.GetRawBinaryArray(), offset, bytes, 0, length);
            foreach (var instruction in X86Utils.Disassemble(bytes, start, false))
            {
                if (instruction.IsInvalid)
                    return [];
                if (instruction.FlowControl is FlowControl.Return or FlowControl.IndirectBranch)
                    return bytes.Take((int)(instruction.NextIP - start)).ToArray();
                if (instruction.FlowControl != FlowControl.Next)
                    return [];
            }
            return [];
        });

        /// <summary>
        /// Two adapter pointers match when they are equal, when both are exact bodies that compare
        /// equivalent, or when both are leaf adapters whose bytes compare equivalent; the
        /// comparison gets a callback that answers false to every query.
        /// </summary>
        private bool SameAdapter(ulong reference, ulong actual) => reference == actual ||
            _equivalent.GetOrAdd((reference, actual), pair =>
                (Read(pair.Left).Length != 0 && Read(pair.Right).Length != 0
                    && NativeBodyEquivalence.TryCompare(_app, pair.Left, pair.Right, out _, (_, _) => false))
                || (ReadLeafAdapter(pair.Left) is { Length: > 0 } left && ReadLeafAdapter(pair.Right) is { Length: > 0 } right
                    && NativeBodyEquivalence.TryCompare(left, pair.Left, right, pair.Right, out _, 0, (_, _) => false)));

        /// <summary>
        /// Finds the allocation call in the caller, takes the single method loaded by a
        /// RIP-relative move in the straight-line code after it, and traces that code against the
        /// runtime constructor templates for the shape.
        /// </summary>
        internal InlineBinding? ResolveInline(MethodAnalysisContext caller, ulong allocation, string shape)
        {
            var all = ReadCaller(caller.UnderlyingPointer);
            // The allocation must be a call in the caller's exact body and must not be its last
            // instruction.
            var allocationIndex = Array.FindIndex(all, row => row.IP == allocation && row.FlowControl == FlowControl.Call);
            if (allocationIndex < 0 || allocationIndex + 1 >= all.Length)
            {
                Note(allocation, "inline:no-owned-allocation:" + all.Length);
                return null;
            }
            var code = all.Skip(allocationIndex + 1).ToArray();
            // Only loads before the first instruction that is not plain fall-through count, so the
            // method must be loaded before any call or branch following the allocation.
            var storeTargets = code.TakeWhile(row => row.FlowControl == FlowControl.Next)
                .Where(row => row.Code == Code.Mov_r64_rm64 && row.IsIPRelativeMemoryOperand)
                .Select(row => MethodInfoAt(row.IPRelativeMemoryAddress))
                .Where(target => target is not null)
                .Distinct()
                .ToArray();
            // Exactly one distinct method is required; it must be non-virtual, an unmodified
            // delegate target, fit the byte count, and have no generic parameters on itself, its
            // type, return or parameters.
            if (storeTargets.Length != 1 || storeTargets[0] is not { } target || target.IsVirtual
                || !ObjectConstructionRecovery.UnmodifiedDelegateTarget(target)
                || target.Parameters.Count > byte.MaxValue || target.GenericParameters.Count != 0
                || target.DeclaringType.GenericParameters.Count != 0
                || GenericInstantiation.HasAnyGenericParameters(target.DeclaringType)
                || GenericInstantiation.HasAnyGenericParameters(target.ReturnType)
                || target.Parameters.Any(parameter => GenericInstantiation.HasAnyGenericParameters(parameter.ParameterType)))
            {
                Note(allocation, "inline:no-root-or-template:" + storeTargets.Length + ":" + shape);
                return null;
            }

            if (TemplateIndex(shape, _templates.Value) is not { } selected)
            {
                Note(allocation, "inline:no-root-or-template:" + storeTargets.Length + ":" + shape);
                return null;
            }
            shape = selected;
            var templates = _templates.Value[shape];
            var flags = (ushort)target.Attributes;
            var count = (byte)target.Parameters.Count;
            // Inputs known to be zero at the instruction right after the allocation call.
            var zeroInputs = NativeDelegateZeroInputs.At(all, all[allocationIndex].NextIP);
            // Arity keys are matched against all template states inside one trace rather than one
            // trace per template.
            if (shape.StartsWith("arity:", StringComparison.Ordinal))
                return ResolveArityInline(all, code, allocation, shape, templates, target, flags, count, zeroInputs);
            // Templates are tried in order; the first whose field map the caller's code reproduces
            // wins.
            foreach (var template in templates)
            {
                // Template traces use the canonical entry and, for instance targets, expect an
                // owner.
                if (ReadTrace(template, flags, count, true, !target.IsStatic).Fields is not { } expected)
                {
                    Note(template, "inline:template-refused");
                    continue;
                }
                var walk = new NativeDelegateInitializerTrace.Walk();
                // RAX is the receiver because it holds the allocation call's return value under
                // the x64 calling convention.
                var environment = CreateEnvironment(all, flags, count, target) with
                {
                    ReceiverRegister = Register.RAX,
                    ZeroInputs = zeroInputs,
                    ConditionalNonNullInput = !target.IsStatic,
                };
                var ownerRegister = Register.None;
                // The callback judges the fields read from the code after the allocation and
                // inspects the same walk object passed to TryRead.
                if (NativeDelegateInitializerTrace.TryRead(code, environment, false, out _, out var reason, actual =>
                {
                    var ownerPairs = expected.Where(pair => pair.Value.Kind == NativeDelegateInitializerTrace.Kind.Owner).ToArray();
                    // A static target needs no owner and must leave no non-null obligations.
                    if (target.IsStatic)
                        return OwnerObligationsMatch(walk, false, Register.None) && NativeDelegateInitializerTrace.SameFields(expected, actual, SameAdapter);
                    // Same owner normalization as MatchRuntimeFields, without its count check.
                    if (ownerPairs.Length == 0 || !actual.TryGetValue(ownerPairs[0].Key, out var owner) || owner.Kind != NativeDelegateInitializerTrace.Kind.Input)
                        return false;
                    var normalized = actual.ToDictionary(pair => pair.Key, pair => pair.Value == owner ? new NativeDelegateInitializerTrace.Value(NativeDelegateInitializerTrace.Kind.Owner, 0) : pair.Value);
                    if (!NativeDelegateInitializerTrace.SameFields(expected, normalized, SameAdapter))
                        return false;
                    ownerRegister = (Register)owner.Data;
                    return OwnerObligationsMatch(walk, true, ownerRegister);
                }, walk))
                {
                    Note(allocation, "inline-state");
                    // Owner stores are the instruction addresses the walk recorded for each Owner
                    // field of the template.
                    return new InlineBinding(target, walk, ownerRegister,
                        expected.Where(pair => pair.Value.Kind == NativeDelegateInitializerTrace.Kind.Owner)
                            .Select(pair => walk.FieldStores[pair.Key]).Distinct().ToArray())
                    {
                        EntryProof = () => !all.Any(row => row.FlowControl == FlowControl.IndirectBranch)
                            && NativeExceptionalEntryProof.HasClosedDirectEntries(_app.Binary, all[0].IP, (int)(all[^1].NextIP - all[0].IP)),
                    };
                }
                // A failed template records its reason, and the next template is tried.
                Note(allocation, "inline:" + reason);
            }
            return null;
        }

        /// <summary>
        /// Computes the template traces once per key, then traces the caller's code once, trying
        /// each state inside the callback.
        /// </summary>
        private InlineBinding? ResolveArityInline(Instruction[] all, Instruction[] code, ulong allocation, string shape, ulong[] templates,
            MethodAnalysisContext target, ushort flags, byte count, IReadOnlyCollection<Register> zeroInputs)
        {
            // The Lazy inside the concurrent cache keeps template traces from being computed more
            // than once per key when threads race.
            var states = _arityStates.GetOrAdd((shape, flags, count, !target.IsStatic), key => new Lazy<Dictionary<long, NativeDelegateInitializerTrace.Value>[]>(() =>
                templates.Select(template => ReadTrace(template, key.Flags, key.Count, true, key.HasOwner).Fields).Where(fields => fields is not null).Select(fields => fields!).ToArray()))
                .Value;
            // No template traced successfully for this key.
            if (states.Length == 0)
            {
                Note(allocation, "inline:no-complete-arity-template");
                return null;
            }
            Dictionary<long, NativeDelegateInitializerTrace.Value>? matched = null;
            var ownerRegister = Register.None;
            var walk = new NativeDelegateInitializerTrace.Walk();
            var environment = CreateEnvironment(all, flags, count, target) with
            {
                ReceiverRegister = Register.RAX,
                ZeroInputs = zeroInputs,
                ConditionalNonNullInput = !target.IsStatic,
            };
            // Success needs TryRead to succeed and a state to have been matched by the callback.
            if (!NativeDelegateInitializerTrace.TryRead(code, environment, false, out _, out var reason, fields =>
            {
                foreach (var state in states)
                {
                    // The first state that matches and whose obligations are met is kept, together
                    // with its owner register.
                    if (MatchRuntimeFields(state, fields, !target.IsStatic, SameAdapter, out var representative)
                        && OwnerObligationsMatch(walk, !target.IsStatic, representative))
                    {
                        matched = state;
                        ownerRegister = representative;
                        return true;
                    }
                }
                return false;
            }, walk) || matched is null)
            {
                Note(allocation, "inline:" + reason);
                return null;
            }
            Note(allocation, "inline-arity-state");
            return new InlineBinding(target, walk, ownerRegister, matched
                .Where(pair => pair.Value.Kind == NativeDelegateInitializerTrace.Kind.Owner)
                .Select(pair => walk.FieldStores[pair.Key]).Distinct().ToArray())
            {
                EntryProof = () => !all.Any(row => row.FlowControl == FlowControl.IndirectBranch)
                    && NativeExceptionalEntryProof.HasClosedDirectEntries(_app.Binary, all[0].IP, (int)(all[^1].NextIP - all[0].IP)),
            };
        }

        /// <summary>
        /// Finds the one method whose metadata usage a function loads with a RIP-relative move;
        /// zero or several distinct methods, or a virtual, modified or generic one, give a
        /// null-target Binding, which is cached like a positive one.
        /// </summary>
        private Binding BoundTarget(ulong address) => _bindings.GetOrAdd(address, start =>
        {
            var targets = Read(start).Where(row => row.Code == Code.Mov_r64_rm64 && row.IsIPRelativeMemoryOperand)
                .Select(row => MethodInfoAt(row.IPRelativeMemoryAddress)).Where(method => method is not null).Distinct().ToArray();
            if (targets.Length == 1 && targets[0] is { IsVirtual: false } target
                && ObjectConstructionRecovery.UnmodifiedDelegateTarget(target) && target.GenericParameters.Count == 0
                && target.DeclaringType is { } owner
                && !GenericInstantiation.HasAnyGenericParameters(owner)
                && !GenericInstantiation.HasAnyGenericParameters(target.ReturnType)
                && target.Parameters.All(parameter => !GenericInstantiation.HasAnyGenericParameters(parameter.ParameterType)))
                return new Binding(target);
            return new Binding(null!);
        });

        /// <summary>
        /// Checks a called function from its canonical entry; results are cached per address,
        /// shape, flags and count.
        /// </summary>
        internal bool IsConstructor(ulong address, string shape, ushort flags, byte count) =>
            _constructors.GetOrAdd((address, shape, flags, count),
                pair => MatchesRuntimeState(pair.Address, pair.Shape, pair.Flags, pair.Count, true));

        /// <summary>
        /// Traces the function at address and accepts it when any template of the selected key
        /// yields the same field map, with code pointers compared by SameAdapter.
        /// </summary>
        private bool MatchesRuntimeState(ulong address, string shape, ushort flags, byte count, bool canonicalEntry, bool nonNullOwner = false)
        {
            var actual = ReadTrace(address, flags, count, canonicalEntry, nonNullOwner);
            if (actual.Fields is null)
            {
                Note(address, actual.Reason);
                return false;
            }
            // A shape without exact templates falls back to its arity key.
            if (TemplateIndex(shape, _templates.Value) is not { } selected)
            {
                Note(address, "no-template:" + shape);
                return false;
            }
            foreach (var template in _templates.Value[selected])
            {
                var reference = ReadTrace(template, flags, count, true, nonNullOwner);
                // A template trace failure is noted and skipped rather than ending the search.
                if (reference.Fields is null)
                    Note(template, "template:" + reference.Reason);
                else if (NativeDelegateInitializerTrace.SameFields(reference.Fields, actual.Fields, SameAdapter))
                {
                    Note(address, "accepted");
                    return true;
                }
            }
            Note(address, "no-complete-runtime-state");
            return false;
        }

        /// <summary>
        /// Resolves a called function to its bound method: the function must load a single method,
        /// and its traced state, read with that target and a non-null owner for instance methods,
        /// must match a template; null results are cached too.
        /// </summary>
        internal MethodAnalysisContext? Resolve(ulong address, string shape) => _results.GetOrAdd((address, shape), pair =>
        {
            if (BoundTarget(pair.Address).Target is not { } target || target.Parameters.Count > byte.MaxValue)
            {
                Note(pair.Address, "no-bound-target");
                return new Binding(null!);
            }
            return MatchesRuntimeState(pair.Address, pair.Shape, (ushort)target.Attributes, (byte)target.Parameters.Count, false, !target.IsStatic)
                ? new Binding(target)
                : new Binding(null!);
        }).Target;

        /// <summary>
        /// Records a diagnostic keyed by the hex address only when the layout probe is enabled;
        /// otherwise it has no effect.
        /// </summary>
        private void Note(ulong address, string reason)
        {
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("bound-delegate", new[] { address.ToString("X"), reason });
        }

        /// <summary>
        /// Traces are cached per address, flags, count, entry mode and owner expectation; a
        /// non-canonical trace uses the function's bound target to recognize its own method-info
        /// loads.
        /// </summary>
        private Trace ReadTrace(ulong address, ushort flags, byte count, bool canonical, bool nonNullOwner = false) =>
            _traces.GetOrAdd((address, flags, count, canonical, nonNullOwner), _ =>
            {
                var code = Read(address);
                // Canonical traces get no target, so the environment's method-info predicate
                // answers false.
                var target = canonical ? null : BoundTarget(address).Target;
                var environment = CreateEnvironment(code, flags, count, target) with
                {
                    NonNullOwner = nonNullOwner,
                };
                return NativeDelegateInitializerTrace.TryRead(code, environment, canonical, out var fields, out var reason)
                    ? new Trace(fields, reason)
                    : new Trace(null, reason);
            });

        /// <summary>
        /// Builds the trace environment from the bitmap write-barrier regions to step over, the
        /// flags and count, fixed numeric layout arguments as they stand, a predicate accepting a
        /// method-info address that resolves to target, and the executable-address test.
        /// </summary>
        private NativeDelegateInitializerTrace.Environment CreateEnvironment(Instruction[] code, ushort flags, byte count, MethodAnalysisContext? target)
        {
            var skips = new List<NativeDelegateInitializerTrace.BitmapSkip>();
            if (_bitmap != null)
            {
                foreach (var region in WriteBarrierRecovery.FindBitmapRegions(code, _bitmap))
                {
                    // Regions rejected by MayUseBitmapRegion are not skipped and get traced
                    // normally.
                    if (!WriteBarrierRecovery.MayUseBitmapRegion(region, false, false)) continue;
                    // Instructions strictly between the region's branch and its end.
                    var body = code.Where(row => row.IP > region.Branch && row.IP < region.End).ToArray();
                    var factory = new InstructionInfoFactory();
                    // Every full-width register written, conditionally written or read-and-written
                    // inside the region is collected, so the skip carries the registers the region
                    // may change.
                    var registers = body.SelectMany(row => factory.GetInfo(row).GetUsedRegisters()).Where(register =>
                        register.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                        .Select(register => register.Register.GetFullRegister()).Distinct().ToArray();
                    skips.Add(new NativeDelegateInitializerTrace.BitmapSkip(region.Branch, region.Join, registers));
                }
            }
            return new NativeDelegateInitializerTrace.Environment(flags, count, 76, 82, 8, _bitmap?.IncrementalFlag ?? 0,
                actual => target is not null && MethodInfoAt(actual) == target,
                Executable, skips, Register.RCX, null, false, false);
        }
    }
}
