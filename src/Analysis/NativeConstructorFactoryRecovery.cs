/*
 * Recognizes a small native static factory that creates an object and calls its base-class
 * constructor, and rewrites it as a call to one matching parameterless constructor followed by a
 * return. TryRecover filters by binary format and body size. It matches the instruction pattern
 * through NativeBaseConstructorThunk, then hands the match to Bind together with resolvers for
 * metadata slots, constructor contracts and registered call targets. Bind returns null as soon as
 * any check fails, so callers get the two-instruction body only when the match is unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class NativeConstructorFactoryRecovery
{
    internal static List<Instruction>? TryRecover(MethodAnalysisContext method)
    {
        var app = method.AppContext;
        // Only 64-bit PE binaries with the x86 instruction set are handled, and the body must be 1
        // to 192 bytes, so empty or larger bodies give null.
        if (app.Binary is not LibCpp2IL.PE.PE { is32Bit: false } || app.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet ||
            !method.IsStatic || method.Parameters.Count != 0 || method.RawBytes.Length is <= 0 or > 192) return null;
        var helpers = app.GetOrCreateKeyFunctionAddresses();
        // A call counts as metadata initialization if its target is the known runtime helper or is
        // shown to be a lazy metadata resolver, and a zero address never qualifies.
        Func<ulong, bool> metadataInitializer = target => IsMetadataInitializer(target, helpers.il2cpp_codegen_initialize_runtime_metadata,
            candidate => NativeCallUtils.IsLazyMetadataResolver(method, candidate));
        var factory = NativeBaseConstructorThunk.MatchFactory(X86Utils.Iterate(method).ToList(),
            metadataInitializer,
            target => target != 0 && (target == helpers.il2cpp_codegen_object_new || target == helpers.il2cpp_object_new || target == helpers.il2cpp_vm_object_new));
        if (factory is not { } recovered) return null;
        return Bind(method, recovered,
            slot => MetadataResolver.ResolveTypeMetadataSlot(method, slot),
            slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot),
            constructor => constructor.UnderlyingPointer == 0 || constructor.RawBytes.Length is <= 0 or > 128 ? null :
                NativeBaseConstructorThunk.Match(X86Utils.Iterate(constructor).ToList(), metadataInitializer),
            (target, closed) => app.MethodsByAddress.TryGetValue(target, out var shared) && shared.Any(candidate =>
                candidate == closed || SharedGenericInstantiation.IsInstantiationOf(candidate, closed)));
    }

    internal static bool IsMetadataInitializer(ulong address, ulong knownRuntimeInitializer, Func<ulong, bool> nativeProof)
        => address != 0 && (address == knownRuntimeInitializer || nativeProof(address));

    internal static List<Instruction>? Bind(MethodAnalysisContext method, NativeBaseConstructorThunk.Factory factory,
        Func<ulong, TypeAnalysisContext?> typeAt, Func<ulong, MethodAnalysisContext?> methodAt,
        Func<MethodAnalysisContext, NativeBaseConstructorThunk.Contract?> nativeConstructor,
        Func<ulong, MethodAnalysisContext, bool> registeredTarget)
    {
        if (!method.IsStatic || method.Parameters.Count != 0) return null;
        var type = typeAt(factory.ClassInfo);
        // Rejects value, abstract, interface and generic types, types not equal to the declared
        // return type, and any type with a static constructor.
        if (type == null || type.IsValueType || type.IsAbstract || type.IsInterface || type is GenericInstanceTypeAnalysisContext ||
            type.GenericParameters.Count != 0 || !ReferenceValueProof.SameClosedType(method.ReturnType, type) ||
            type.Methods.Any(candidate => candidate.Name == ".cctor")) return null;
        var baseType = type.BaseType;
        var constructor = methodAt(factory.Constructor.MethodInfo);
        // The called constructor must be a parameterless instance .ctor returning void, declared
        // on the created type's direct base type.
        if (constructor is not { Name: ".ctor", IsStatic: false, ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID, Parameters.Count: 0 } ||
            constructor.DeclaringType == null ||
            !ReferenceValueProof.SameClosedType(baseType, constructor.DeclaringType) ||
            !registeredTarget(factory.Constructor.Target, constructor)) return null;
        // Keeps the created type's public, non-generic, parameterless constructors whose own
        // native body matches the same base-constructor contract as the factory.
        var candidates = type.Methods.Where(candidate =>
            candidate.Name == ".ctor" && !candidate.IsStatic && candidate.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID &&
            (candidate.Attributes & System.Reflection.MethodAttributes.MemberAccessMask) == System.Reflection.MethodAttributes.Public && candidate.Parameters.Count == 0 &&
            candidate.GenericParameters.Count == 0 && nativeConstructor(candidate) == factory.Constructor).ToArray();
        // Zero or several candidates are ambiguous, so exactly one is required.
        if (candidates is not [var recovered]) return null;
        // The call receives the chosen constructor and this synthetic local, and the return reads
        // the same local.
        var local = new LocalVariable("constructed", new Register(null, "constructed", -1), type);
        return [
            new Instruction(0, OpCode.Call, recovered, local, "$object-construction"),
            new Instruction(1, OpCode.Return, local)
        ];
    }
}
