/*
 * Recovers the managed parameterless constructor behind an unknown native function on 64-bit x86
 * PE binaries, using a proof that the function re-implements that constructor. Resolve is the
 * entry point: it consults a per-application cache whose misses run Prove. Prove reads the
 * function whole and scans it for loads of method metadata that name a constructor-shaped method,
 * then checks that the constructor's own registered body has the same unwind shape and an
 * equivalent instruction stream. NativeBoundConstructorUnwind does the unwind-record part of that
 * proof against the x64 RUNTIME_FUNCTION and UNWIND_INFO tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeBoundConstructorRecovery
{
    /// <summary>
    /// Holds one address-to-result dictionary per application; ConditionalWeakTable keeps the
    /// application collectable. A failed proof is cached as a Result holding null, so later lookups
    /// of the same address do not repeat the disassembly.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<ulong, Result>> Cache = new();

    internal static MethodAnalysisContext? Resolve(MethodAnalysisContext caller, ulong address, TypeAnalysisContext allocated)
    {
        var app = caller.AppContext;
        // Addresses already in MethodsByAddress belong to known methods and are never treated as
        // candidates.
        if (app is null || (app.ValueModel & ValueModelMode.Scalar) == 0 || app is not { Binary: PE { is32Bit: false }, InstructionSet: X86InstructionSet } || app.MethodsByAddress.ContainsKey(address))
            return null;

        // The static factory takes the application as its argument instead of capturing it; under
        // concurrency ConcurrentDictionary may run Prove more than once for a key, but only one
        // result is stored.
        var constructor = Cache.GetOrCreateValue(app).GetOrAdd(address, static (key, context) => new Result(Prove(context, key)), app).Constructor;
        // The cached constructor is shared by every caller of the address, so the per-caller
        // checks run after the cache lookup: the owner must match the allocated type, be
        // accessible from the caller's type, and the constructor must be reachable from the
        // caller.
        return constructor is { DeclaringType: { } type } && ValueTypeStackBufferRecovery.SameSnapshotType(type, allocated) && caller.DeclaringType is { } caller_type && NativeEmbeddedMethodInfoRecovery.Accessible(type, caller_type) && ObjectConstructionRecovery.IsReachableFrom(constructor, caller)
            ? constructor
            : null;
    }

    internal static bool ConstructorSignature(MethodAnalysisContext method)
    {
        // Override and definition checks go through the generic base method, because the concrete
        // instantiation carries no Definition of its own.
        var definitionContext = method is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : method;
        return definitionContext.Definition is { parameterCount: 0 } &&
               definitionContext is { DefaultName: ".ctor", OverrideName: null, OverrideAttributes: null, OverrideImplAttributes: null, OverrideReturnType: null } &&
               method is { IsStatic: false, IsAbstract: false, OverrideReturnType: null, Parameters.Count: 0, GenericParameters.Count: 0 } &&
               definitionContext.GenericParameters.Count == 0 &&
               method.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID &&
               (method.ImplAttributes & MethodImplAttributes.CodeTypeMask) == 0 &&
               !method.Attributes.HasFlag(MethodAttributes.PinvokeImpl) &&
               method.DeclaringType is { IsValueType: false, IsInterface: false, IsAbstract: false, IsDelegate: false } owner &&
               ClosedOwner(owner) &&
               method is not ConcreteGenericMethodAnalysisContext { IsPartialInstantiation: true };
    }

    internal static bool ClosedOwner(TypeAnalysisContext type) =>
        !GenericInstantiation.HasAnyGenericParameters(type) && type switch
        {
            GenericInstanceTypeAnalysisContext generic => generic.GenericType.Definition != null &&
                                                          generic.GenericType.DeclaringAssembly.DefaultName != "__Generated" &&
                                                          generic.GenericArguments.Count == generic.GenericType.GenericParameters.Count &&
                                                          generic.GenericArguments.All(ClosedOwner),
            SzArrayTypeAnalysisContext array => ClosedOwner(array.ElementType),
            ArrayTypeAnalysisContext multi_array => ClosedOwner(multi_array.ElementType),
            WrappedTypeAnalysisContext => false,
            _ => type.Definition != null && type.DeclaringAssembly.DefaultName != "__Generated" && type.GenericParameters.Count == 0
        } && (type.DeclaringType == null || ClosedOwner(type.DeclaringType));

    private static MethodAnalysisContext? Prove(ApplicationAnalysisContext app, ulong address)
    {
        // The scanned function must start exactly at an unwind range and decode cleanly; otherwise
        // there is nothing to prove.
        if (!Read(app, address, out var caller))
            return null;

        MethodAnalysisContext? found = null;
        for (var i = 0; i < caller.Length; i++)
        {
            var load = caller[i];
            // Only RIP-relative 64-bit register loads whose target is a valid method-definition or
            // method-reference metadata usage are candidate bindings.
            if (load.Code != Code.Mov_r64_rm64 || !load.IsIPRelativeMemoryOperand || app.LibCpp2IlContext.GetAnyGlobalByAddress(load.IPRelativeMemoryAddress) is not { IsValid: true, Type: MetadataUsageType.MethodDef or MetadataUsageType.MethodRef })
                continue;

            MethodAnalysisContext constructor;
            try
            {
                // Resolution can throw on malformed metadata; such candidates are skipped rather
                // than failing the whole scan.
                constructor = app.ResolveContextForMethod(app.LibCpp2IlContext.GetAnyGlobalByAddress(load.IPRelativeMemoryAddress)!);
            }
            catch (ArgumentException)
            {
                continue;
            }
            catch (IndexOutOfRangeException)
            {
                continue;
            }

            if (!ConstructorSignature(constructor))
                continue;

            var target = NativeEmbeddedMethodInfoRecovery.RegisteredPointer(app, constructor);
            // The last argument is the offset of the metadata load within the function; the unwind
            // check requires it to lie at or past the shared prolog.
            if (target == 0 || target == address || !Read(app, target, out var body) || !NativeBoundConstructorUnwind.Same(app, address, caller[^1].NextIP, target, body[^1].NextIP, load.IP - address))
                continue;

            // Callees inside both bodies are matched through Contract, so a call is comparable
            // only when every method registered at its address is a plain static parameterless
            // one.
            var equivalent = NativeBoundConstructorEquivalence.TryCompare(caller, body, i, callee => Contract(app, callee), out var reason);
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote("bound-constructor", [address.ToString("X"), target.ToString("X"), equivalent ? "accepted" : reason]);
            if (!equivalent)
                continue;

            // Two accepted but different constructors make the address ambiguous, so the whole
            // proof fails instead of keeping the first.
            if (found != null && !SameConstructor(found, constructor))
                return null;
            found = constructor;
        }

        return found;
    }

    internal static bool SameConstructor(MethodAnalysisContext left, MethodAnalysisContext right)
    {
        if (ReferenceEquals(left, right))
            return true;
        var leftBase = left is ConcreteGenericMethodAnalysisContext leftMethod ? leftMethod.BaseMethodContext : left;
        var rightBase = right is ConcreteGenericMethodAnalysisContext rightMethod ? rightMethod.BaseMethodContext : right;
        // Instantiations of one generic constructor compare equal when they share a definition and
        // their owners are the same snapshot type.
        return leftBase.Definition != null &&
               ReferenceEquals(leftBase.Definition, rightBase.Definition) &&
               left.DeclaringType is { } leftOwner &&
               right.DeclaringType is { } rightOwner &&
               ValueTypeStackBufferRecovery.SameSnapshotType(leftOwner, rightOwner);
    }

    private static NativeBoundConstructorEquivalence.CallContract? Contract(ApplicationAnalysisContext app, ulong address) =>
        app.MethodsByAddress.TryGetValue(address, out var methods) && methods.Count != 0
            ? Contract(methods)
            : null;

    /// <summary>
    /// Returns null as soon as any method at the address breaks the shape, so one odd overload
    /// disqualifies the whole address.
    /// </summary>
    internal static NativeBoundConstructorEquivalence.CallContract? Contract(IReadOnlyList<MethodAnalysisContext> methods)
    {
        if (methods.Count == 0)
            return null;

        var value_results = true;
        foreach (var method in methods)
        {
            var definition_context = method is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : method;
            if (definition_context.Definition is not { parameterCount: 0 } ||
                definition_context is not { OverrideAttributes: null, OverrideImplAttributes: null, OverrideReturnType: null } ||
                method is not { IsStatic: true, IsAbstract: false, OverrideReturnType: null, Parameters.Count: 0 } ||
                method.Attributes.HasFlag(MethodAttributes.PinvokeImpl) ||
                (method.ImplAttributes & MethodImplAttributes.CodeTypeMask) != 0 ||
                method.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID && !FullRegisterResult(method.ReturnType))
                return null;

            // Value results hold only if every method returns a value; a mix of void and non-void
            // methods yields false.
            value_results = value_results && method.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID;
        }

        // The contract is built with the RCX register bit and the value-result flag.
        return new NativeBoundConstructorEquivalence.CallContract(NativeBoundConstructorEquivalence.Bit(Register.RCX), value_results);
    }

    /// <summary>
    /// Accepts only results that fill a whole 64-bit register: 8-byte integers and native ints for
    /// value types, object references otherwise.
    /// </summary>
    internal static bool FullRegisterResult(TypeAnalysisContext type) =>
        type.IsValueType
            ? type.Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U
            : type.Type is Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST;

    private static bool Read(ApplicationAnalysisContext app, ulong address, out Instruction[] rows)
    {
        rows = [];
        // The body must fill the unwind range exactly: the range starts at the address, the byte
        // count equals end minus start, and its direct entries must be closed.
        if (!NativeUnwindFunctionOwnership.TryGetRange(app.Binary, address, out var start, out var end, true) ||
            start != address ||
            !NativeBodyEquivalence.TryReadBody(app.Binary, address, out var bytes) ||
            bytes.Length != (long)(end - start) ||
            !NativeExceptionalEntryProof.HasClosedDirectEntries(app.Binary, address, bytes.Length))
            return false;

        var decoded = X86Utils.Disassemble(bytes, address, false).ToArray();
        // Rejects bodies whose decoding is empty, does not start at the address, stops short of
        // the range end, holds invalid instructions, or leaves a gap between neighbouring
        // instructions.
        if (decoded.Length == 0 ||
            decoded[0].IP != address ||
            decoded[^1].NextIP != end ||
            decoded.Any(x => x.IsInvalid) ||
            decoded.Where((row, i) => i > 0 && decoded[i - 1].NextIP != row.IP).Any())
            return false;
        rows = decoded;
        return true;
    }

    /// <summary>
    /// Wraps the nullable constructor so the cache holds one entry type for both proved and failed
    /// addresses.
    /// </summary>
    private sealed record Result(MethodAnalysisContext? Constructor);
}

internal static class NativeBoundConstructorUnwind
{
    internal static bool Same(ApplicationAnalysisContext app, ulong left, ulong leftEnd, ulong right, ulong rightEnd, ulong binding)
    {
        var (imageBase, entries) = NativeUnwindFunctionOwnership.GetRecords(app.Binary);
        // Addresses are converted to RVAs because the unwind records are image-relative.
        return Compatible(entries, left - imageBase, leftEnd - imageBase, right - imageBase, rightEnd - imageBase, binding, rva =>
        {
            var address = imageBase + rva;
            // Returns null unless all four header bytes are file-backed and inside the raw image.
            if (address < imageBase || !app.Binary.IsFileBackedData(address, sizeof(uint)) || !app.Binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0 || raw > app.Binary.RawLength - sizeof(uint))
                return null;
            var result = new byte[sizeof(uint)];
            Array.Copy(app.Binary.GetRawBinaryArray(), raw, result, 0, sizeof(uint));
            return result;
        });
    }

    internal static bool Compatible(IReadOnlyList<NativeUnwindFunctionOwnership.RuntimeFunction> records, ulong left, ulong leftEnd, ulong right, ulong rightEnd, ulong binding, Func<uint, byte[]?> read)
    {
        var leftRange = NativeUnwindFunctionOwnership.StartingInRange(records, left, leftEnd);
        var rightRange = NativeUnwindFunctionOwnership.StartingInRange(records, right, rightEnd);
        // Each function must have exactly one unwind record starting in its range.
        if (leftRange.Item2 - leftRange.Item1 != 1 || rightRange.Item2 - rightRange.Item1 != 1)
            return false;
        var leftRecord = records[leftRange.Item1];
        var rightRecord = records[rightRange.Item1];
        // Both records must cover their ranges exactly and point at the same non-zero unwind info,
        // so both functions share one prolog description.
        if (leftRecord.Start != left || leftRecord.End != leftEnd || rightRecord.Start != right || rightRecord.End != rightEnd || leftRecord.Unwind == 0 || leftRecord.Unwind != rightRecord.Unwind)
            return false;
        var header = read(leftRecord.Unwind);
        // In the x64 UNWIND_INFO header the low three bits of byte 0 are the version and the high
        // five are flags, and byte 1 is the prolog size. For example header bytes 0x01 and 0x08
        // mean version 1, no handler or chained info, and an 8-byte prolog, so a binding offset of
        // 0x0C passes while 0x04 fails.
        return header is { Length: 4 } && (header[0] & 0x07) is 1 or 2 && header[0] >> 3 == 0 && binding >= header[1];
    }
}
