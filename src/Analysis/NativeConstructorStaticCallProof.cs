/*
 * Works out which parameterless static methods a 64-bit x86 PE function reaches through values
 * derived from a closed generic constructor's hidden method argument. ReadOrigins checks the
 * caller's unwind range and machine code, disassembles it, and seeds the hidden-argument register
 * with the constructor. It then passes the instructions to Match with three callbacks: Metadata
 * for global addresses, Load for dereferences along the method-to-class-to-RGCTX chain, and
 * Registered for checking a target address. ForConstructor keeps only results whose root is
 * equivalent to the constructor, and Read chains the two steps. Each Origin record carries a
 * derived value together with the root it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeConstructorStaticCallProof {
    /// <summary>
    /// Composes ReadOrigins and ForConstructor, so a result survives only if it was read from the
    /// caller's code and its root matches the constructor.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, MethodAnalysisContext>
        Read(MethodAnalysisContext caller, ConcreteGenericMethodAnalysisContext constructor) =>
        ForConstructor(ReadOrigins(caller, constructor), constructor);

    /// <summary>
    /// Drops each entry whose root fails IsConstructorRoot and keeps the same keys, now mapped to
    /// the bare target method without its origin wrapper.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, MethodAnalysisContext>
        ForConstructor(IReadOnlyDictionary<ulong, MethodOrigin> calls,
            ConcreteGenericMethodAnalysisContext constructor) => calls
        .Where(p => IsConstructorRoot(p.Value.Root,
            constructor))
        .ToDictionary(p => p.Key, p => p.Value.Method);

    /// <summary>
    /// A root counts as the constructor only when it is a concrete generic method that is the same
    /// constructor, has the same metadata signature and ABI, and has a nonzero certified body equal
    /// to the constructor's. Two variants that share a body address but differ in ABI are therefore
    /// rejected.
    /// </summary>
    internal static bool IsConstructorRoot(MethodAnalysisContext? source,
        ConcreteGenericMethodAnalysisContext constructor) => source
               is ConcreteGenericMethodAnalysisContext other &&
           NativeBoundConstructorRecovery.SameConstructor(other, constructor) &&
           NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(other, constructor) &&
           NativeClosedConstructorProfileContext.CertifiedBody(other) is not 0 and var body &&
           body == NativeClosedConstructorProfileContext.CertifiedBody(constructor);

    /// <summary>
    /// Returns an empty map whenever any precondition fails, so callers never see partial results
    /// from code that could not be fully decoded.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, MethodOrigin>
        ReadOrigins(MethodAnalysisContext caller, ConcreteGenericMethodAnalysisContext constructor) {
        // Emits a tab-separated trace line tagged with the caller's name, but only while
        // ObjectConstructionRecovery.Probe is on.
        void Probe(string text) {
            if (ObjectConstructionRecovery.Probe)
                Cpp2IL.Core.Logging.Logger.InfoNewline("ctorstatic\t" + caller.FullNameWithSignature + "\t" + text,
                    "BareAlloc");
        }

        if (ObjectConstructionRecovery.Probe)
            Probe("read=" + caller.UnderlyingPointer.ToString("X") + ";origin=" +
                NativeClosedConstructorProfileContext.CertifiedBody(constructor).ToString("X"));
        // The caller's unwind entry must start exactly at its pointer and span 1 to 65536 bytes of
        // file-backed data. The raw offset check stops the copy below from running past the end of
        // the file.
        if (!(
            ReferenceEquals(caller.AppContext, constructor.AppContext)
            && caller.AppContext.Binary is PE { is32Bit: false } pe
            && caller.AppContext.InstructionSet is X86InstructionSet
            && NativeClosedConstructorProfileContext.CertifiedBody(constructor) is not 0
            && constructor.Parameters.Count <= 2
            && NativeUnwindFunctionOwnership.TryGetRange(pe, caller.UnderlyingPointer, out var begin, out var end,
                false) && begin == caller.UnderlyingPointer && end > begin && end - begin <= 65536
            && pe.IsFileBackedData(begin, (int)(end - begin))
            && pe.TryMapVirtualAddressToRaw(begin, out var offset) && offset >= 0
            && offset <= pe.RawLength - (long)(end - begin)
        ))
            return new Dictionary<ulong, MethodOrigin>();

        // Copies the function's bytes out of the raw image so they can be disassembled at their
        // virtual address.
        var bytes = new byte[(int)(end - begin)];
        Array.Copy(pe.GetRawBinaryArray(), offset, bytes, 0, bytes.Length);
        // Decoding starts at begin, so every instruction IP is a virtual address that can be
        // compared with the unwind range.
        var rows = X86Utils.Disassemble(bytes, begin).ToArray();
        // The decoded instructions must tile [begin, end) with no gaps or invalid instructions.
        // The function must also have no exceptional entries and only closed direct entries, so no
        // path reaches the code except from its start.
        if (rows.Length == 0 || rows[0].IP != begin
                             || rows[^1].NextIP != end
                             || rows.Where((row, i) => row.IsInvalid || i > 0 && rows[i - 1].NextIP != row.IP).Any()
                             || !NativeExceptionalEntryProof.TryRead(pe, begin, end, out var entries, out _)
                             || entries.Count != 0
                             || !NativeExceptionalEntryProof.HasClosedDirectEntries(pe, begin, bytes.Length))
            return new Dictionary<ulong, MethodOrigin>();

        // Maps each register to the origin it is known to hold when Match starts its walk.
        var arguments = new Dictionary<Register, Origin>();
        // Only a profile context built for this exact constructor gets a seed. The hidden argument
        // sits in the next integer register after the receiver and the declared parameters: no
        // parameters gives RDX, one gives R8, and two gives R9. The parameter count was already
        // capped at 2 above.
        if (caller is NativeClosedConstructorProfileContext { Origin: var profile } &&
            ReferenceEquals(profile, constructor))
            arguments[
                constructor.Parameters.Count switch { 0 => Register.RDX, 1 => Register.R8, _ => Register.R9 }] =
                new MethodOrigin(constructor, constructor);
        // Match walks the instructions. Metadata resolves absolute addresses, the load callback
        // follows memory reads and traces them, and Registered approves call targets.
        return Match(rows, arguments, address => Metadata(caller, address), (origin, delta) => {
                var loaded = Load(caller.AppContext, origin, delta);
                if (ObjectConstructionRecovery.Probe)
                    Probe("load=" + origin + "+" + delta + "->" + loaded);
                return loaded;
            }, (pointer, method) => Registered(caller.AppContext, pointer, method),
            ObjectConstructionRecovery.Probe ? Probe : null);
    }

    /// <summary>
    /// Treats plain, conditional and read-modify writes all as writes to an operand.
    /// </summary>
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadCondWrite or OpAccess.ReadWrite;

    /// <summary>
    /// Accepts only an ordinary static IL method with zero parameters in both its definition and
    /// its instantiation, and with no overrides of name, attributes or return type. Its owner and
    /// any method type arguments must be closed, and it must return a non-generic reference type
    /// that fills a whole register. A CodeTypeMask value of 0 means IL code, and P/Invoke stubs are
    /// excluded.
    /// </summary>
    internal static bool Signature(MethodAnalysisContext method) {
        var definitionMethod = method is ConcreteGenericMethodAnalysisContext concrete
            ? concrete.BaseMethodContext
            : method;
        return definitionMethod.Definition is { parameterCount: 0 } && definitionMethod.Parameters.Count == 0 &&
               method.IsStatic && !method.IsAbstract && !method.IsVirtual && method.Parameters.Count == 0 &&
               definitionMethod.OverrideName == null && !definitionMethod.OverrideAttributes.HasValue &&
               !definitionMethod.OverrideImplAttributes.HasValue && definitionMethod.OverrideReturnType == null &&
               method.OverrideReturnType == null && !method.OverrideAttributes.HasValue &&
               !method.OverrideImplAttributes.HasValue && method.GenericParameters.Count == 0 &&
               method is not ConcreteGenericMethodAnalysisContext { IsPartialInstantiation: true } &&
               (method is not ConcreteGenericMethodAnalysisContext generic ||
                generic.MethodGenericParameters.All(NativeBoundConstructorRecovery.ClosedOwner)) &&
               method.DeclaringType is { } owner && NativeBoundConstructorRecovery.ClosedOwner(owner) &&
               !GenericInstantiation.HasAnyGenericParameters(method.ReturnType) && !method.ReturnType.IsValueType &&
               NativeBoundConstructorRecovery.FullRegisterResult(method.ReturnType) &&
               (method.ImplAttributes & MethodImplAttributes.CodeTypeMask) == 0 &&
               !method.Attributes.HasFlag(MethodAttributes.PinvokeImpl);
    }

    /// <summary>
    /// Two methods match when they share the same Definition object, their owners are the same
    /// snapshot type, and either neither is concrete generic or both are with pairwise-equal method
    /// type arguments. For example, List&lt;int&gt;.M and List&lt;string&gt;.M differ only if their
    /// owners differ.
    /// </summary>
    internal static bool SameMethod(MethodAnalysisContext? a, MethodAnalysisContext? b) {
        var x = a is ConcreteGenericMethodAnalysisContext ia ? ia.BaseMethodContext : a;
        var y = b is ConcreteGenericMethodAnalysisContext ib ? ib.BaseMethodContext : b;
        return x?.Definition != null && ReferenceEquals(x.Definition, y?.Definition) &&
               a?.DeclaringType is { } xOwner && b?.DeclaringType is { } yOwner &&
               ValueTypeStackBufferRecovery.SameSnapshotType(xOwner, yOwner) &&
               (a is not ConcreteGenericMethodAnalysisContext && b is not ConcreteGenericMethodAnalysisContext ||
                a is ConcreteGenericMethodAnalysisContext left && b is ConcreteGenericMethodAnalysisContext right &&
                left.MethodGenericParameters.Count == right.MethodGenericParameters.Count &&
                left.MethodGenericParameters.Zip(right.MethodGenericParameters,
                        ValueTypeStackBufferRecovery.SameSnapshotType).All(equal => equal));
    }

    /// <summary>
    /// The target must satisfy Signature, and the address must be a known method entry point.
    /// </summary>
    private static bool Registered(ApplicationAnalysisContext app, ulong address, MethodAnalysisContext target) {
        if (!Signature(target) || !app.MethodsByAddress.TryGetValue(address, out var methods))
            return false;
        // Diagnostic only: logs each concrete variant registered at the address with its
        // registration, ABI and sharing checks.
        if (ObjectConstructionRecovery.Probe)
            foreach (var registered in methods.OfType<ConcreteGenericMethodAnalysisContext>())
                Cpp2IL.Core.Logging.Logger.InfoNewline("ctorstatic-target\t" + target.FullNameWithSignature + "\t" + address.ToString("X") + ";variant=" + registered.FullNameWithSignature + ";registered=" + CanonicalRegistration(app, address, registered) + ";abi=" + (target is ConcreteGenericMethodAnalysisContext exact && NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(registered, exact)) + ";sharing=" + (target is ConcreteGenericMethodAnalysisContext share && NativeClosedConstructorProfileContext.ReferenceSharingOnly(registered,share)), "BareAlloc");
        // A non-generic target needs its registered pointer to equal the address and must be the
        // single method registered there. A concrete target passes when some concrete variant at
        // the address is canonically registered there, matches its signature and ABI, and differs
        // from it only by reference sharing. A concrete target with no MethodRef skips the pointer
        // check.
        return target is not ConcreteGenericMethodAnalysisContext concrete
            ? NativeEmbeddedMethodInfoRecovery.RegisteredPointer(app, target) == address && methods.Count == 1 &&
              SameMethod(methods[0], target)
            : (concrete.MethodRef is null ||
               NativeEmbeddedMethodInfoRecovery.RegisteredPointer(app, target) == address)
              && methods.OfType<ConcreteGenericMethodAnalysisContext>().Any(canonical =>
                  CanonicalRegistration(app, address, canonical) &&
                  NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(canonical, concrete) &&
                NativeClosedConstructorProfileContext.ReferenceSharingOnly(canonical,concrete));
    }

    /// <summary>
    /// Resolves the variant's captured reference to every registration of its base method before
    /// applying the stricter overload below.
    /// </summary>
    private static bool CanonicalRegistration(ApplicationAnalysisContext app, ulong address,
        ConcreteGenericMethodAnalysisContext method) => method.MethodRef is { } captured &&
                                                        app.Binary.ConcreteGenericMethods.TryGetValue(
                                                            captured.BaseMethod, out var registrations) &&
                                                        CanonicalRegistration(captured, address, registrations);

    /// <summary>
    /// Rejects address 0. Every registration with the identical MethodSpec object must point at
    /// this address with no adjustor thunk, and there must be at least one. A single disagreeing
    /// duplicate therefore disqualifies the address.
    /// </summary>
    internal static bool CanonicalRegistration(Cpp2IlMethodRef captured, ulong address,
        IEnumerable<Cpp2IlMethodRef> registrations) => address != 0 && captured.GenericVariantPtr == address &&
                                                       captured.AdjustorThunkPtr == 0 &&
                                                       registrations.Where(r =>
                                                               ReferenceEquals(r.MethodSpec, captured.MethodSpec))
                                                           .ToArray()
                is { Length: > 0 } exact && exact.All(r => r.GenericVariantPtr == address && r.AdjustorThunkPtr == 0);

    /// <summary>
    /// Turns a global data address into a method origin whose root is the method itself, provided
    /// the address holds a valid MethodDef or MethodRef metadata usage.
    /// </summary>
    private static Origin? Metadata(MethodAnalysisContext caller, ulong address) {
        try {
            if (caller.AppContext.LibCpp2IlContext.GetAnyGlobalByAddress(address) is
                    { IsValid: true, Type: MetadataUsageType.MethodDef or MetadataUsageType.MethodRef }
                    usage) {
                var method = caller.AppContext.ResolveContextForMethod(usage);
                return new MethodOrigin(method, method);
            }
        }
        catch {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Models one dereference. Reading the klass field of a method origin gives its declaring
    /// class. Reading a class's RGCTX data pointer gives its table. Each step carries the original
    /// Root forward.
    /// </summary>
    internal static Origin? Load(ApplicationAnalysisContext app, Origin? owner, long offset) {
        if (owner is MethodOrigin method &&
            Il2CppMethodInfoUsefulOffsets.GetKlassOffset(app.MetadataVersion) == offset &&
            method.Method.DeclaringType is { } owningType)
            return new ClassOrigin(owningType, method.Root);
        if (owner is ClassOrigin type && offset is >= 0 and <= uint.MaxValue &&
            Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)offset, app.MetadataVersion))
            return new TableOrigin(type.Type, type.Root);
        // Table slots are 8 bytes wide, so offset 24 selects runtime slot 3. Negative or
        // misaligned offsets give null.
        if (owner is not TableOrigin table || offset < 0 || offset % 8 != 0 || offset / 8 > int.MaxValue)
            return null;
        try {
            var definition = table.Type is GenericInstanceTypeAnalysisContext generic
                ? generic.GenericType
                : table.Type;

            // A type argument is closed over the table when every generic parameter in it belongs
            // to the table's own definition and no leaf names an enum placeholder.
            bool ClosedOver(TypeAnalysisContext candidate) => candidate switch
            {
                GenericParameterTypeAnalysisContext parameter => definition.GenericParameters.Contains(parameter),
                GenericInstanceTypeAnalysisContext instance => instance.GenericArguments.All(ClosedOver),
                WrappedTypeAnalysisContext wrapped => ClosedOver(wrapped.ElementType),
                _ => !SharedGenericInstantiation.NamesAnEnumPlaceholder(candidate, 0),
            };

            var definitions = definition.Definition?.RgctXs;
            // The runtime slot is mapped back to a metadata RGCTX entry, and only Method entries
            // continue.
            if (definitions == null ||
                GenericContextMethodRecovery.RuntimeDefinitionIndex(definitions.Select(e => e.type).ToArray(),
                    (int)(offset / 8), app.MetadataVersion) is not { } index ||
                definitions[index].type != Il2CppRGCTXDataType.Method)
                return null;
            // Rebuilds the variant with the table type's actual arguments substituted for its type
            // and method arguments. When the table type is not an instance, its own generic
            // parameters are used.
            var variant = app.ResolveContextForMethod(new Cpp2IlMethodRef(definitions[index].MethodSpec));
            if (variant != null) {
                if (!variant.TypeGenericParameters.Concat(variant.MethodGenericParameters).All(ClosedOver))
                    return null;
                IReadOnlyList<TypeAnalysisContext> arguments =
                    table.Type is GenericInstanceTypeAnalysisContext closedInstance
                        ? closedInstance.GenericArguments
                        : definition.GenericParameters;
                variant = new ConcreteGenericMethodAnalysisContext(variant.BaseMethodContext,
                    variant.TypeGenericParameters
                        .Select(t => GenericInstantiation.Instantiate(t, arguments, Array.Empty<TypeAnalysisContext>())),
                    variant.MethodGenericParameters
                        .Select(t => GenericInstantiation.Instantiate(t, arguments, Array.Empty<TypeAnalysisContext>())));
            }

            // Results with an open owner or a partial instantiation are discarded. Any exception
            // during resolution yields null.
            return variant.DeclaringType is { } declaringType &&
                   NativeBoundConstructorRecovery.ClosedOwner(declaringType) &&
                   !variant.IsPartialInstantiation
                ? new MethodOrigin(variant, table.Root)
                : null;
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// Two absent roots are equal. A present root equals only another present root that SameMethod
    /// accepts.
    /// </summary>
    internal static bool SameRoot(MethodAnalysisContext? a, MethodAnalysisContext? b) =>
        a == null && b == null || a != null && b != null && SameMethod(a, b);

    /// <summary>
    /// Describes what a tracked register or memory value is known to hold.
    /// </summary>
    internal abstract record Origin;
    /// <summary>
    /// Root is the method whose hidden argument the value was derived from, and this root is what
    /// ForConstructor compares.
    /// </summary>
    internal sealed record MethodOrigin(MethodAnalysisContext Method, MethodAnalysisContext? Root = null) : Origin;
    internal sealed record ClassOrigin(TypeAnalysisContext Type, MethodAnalysisContext? Root = null) : Origin;
    /// <summary>
    /// Stands for the RGCTX data array of Type, which Load indexes in 8-byte slots.
    /// </summary>
    internal sealed record TableOrigin(TypeAnalysisContext Type, MethodAnalysisContext? Root = null) : Origin;
}
