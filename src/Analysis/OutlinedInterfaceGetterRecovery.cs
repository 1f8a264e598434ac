/*
 * Recognises calls to small native helper functions that fetch an interface property, and rewrites
 * each one as a virtual call of that property getter. The method-level Run checks the platform and
 * builds callbacks for per-method context: a per-application proof cache, receiver typing, field
 * readability and visibility. It then hands them to the graph-level Run. That Run filters call
 * rows, asks the prover about each call target, and validates the getter, result and receiver. It
 * may insert a castclass, then replaces the call's operands. Prove copies the helper's bytes from
 * the binary, disassembles them, and resolves the proven interface global and vtable slot to one
 * getter method.
 */
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rewrites calls to outlined native stubs that dispatch an interface getter through
/// the class's interface offsets and vtable into virtual calls of that getter.
/// </summary>
internal static class OutlinedInterfaceGetterRecovery
{
    /// <summary>
    /// Weakly keyed by application, so entries go away with it. The concurrent dictionary lets
    /// several methods share lookups by helper address.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<ulong, Cached>> Cache = new();

    /// <summary>
    /// ReceiverArgument is the zero-based native argument holding the receiver. Call operands 0 and
    /// 1 are the target address and result, so the receiver sits at operand 2 + ReceiverArgument.
    /// </summary>
    internal sealed record Getter(MethodAnalysisContext Target, int ReceiverArgument);

    /// <summary>
    /// Wrapping the result lets a failed proof (null Value) be cached, so the same address is not
    /// disassembled again.
    /// </summary>
    private sealed record Cached(Getter? Value);

    internal static bool Run(MethodAnalysisContext method)
    {
        var app = method.AppContext;
        // Only 64-bit PE binaries analysed with the x86 instruction set are handled; anything else
        // returns false without touching the graph.
        if (app.Binary is not LibCpp2IL.PE.PE { is32Bit: false } || app.InstructionSet is not X86InstructionSet)
            return false;

        var proofs = Cache.GetOrCreateValue(app);
        OutlinedGetterReadPlan? consumerReads = null;
        // Maps each local assigned exactly once to its single defining row; locals with several
        // definitions are left out so their type is not taken from one arbitrary write.
        var definitions = method.ControlFlowGraph.Instructions.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable) row.Destination!).Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // Static fields with backing data report their declared type; every other receiver is
        // typed by VirtualDispatchRecovery from its single definition or parameter.
        return Run(method.ControlFlowGraph, address => proofs.GetOrAdd(address, entry => new Cached(Prove(app, entry))).Value,
            receiver => receiver is FieldAnalysisContext { IsStatic: true, BackingData: not null } field
                ? field.FieldType
                : VirtualDispatchRecovery.NominalReadType(receiver, definitions, method.ParameterLocals, Il2CppArrayUtils.GetFirstItemOffset(app.Binary)),
            field =>
            {
                // Fields visible from this method are readable as they stand; for the rest a read
                // plan tries to route the read through a proven native getter.
                if (IlGenerator.IsFieldVisibleFrom(field, method))
                    return true;
                // The plan is built lazily on the first invisible field and reused. It tries a
                // direct-reference getter proof first, then a guarded scalar getter, and registers
                // any locals it creates via method.Locals.Add.
                consumerReads ??= new(method.ControlFlowGraph, storage =>
                {
                    var accessor = NativeInlinePairGetterProof.TryProveDirectReferenceGetter(method, storage, out var proven, out _)
                        ? proven
                        : NativeGuardedScalarGetterProof.Find(method, storage);
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("outlined-consumer-accessor", [storage.DeclaringType.FullName + "::" + storage.Name,
                            accessor?.FullNameWithSignature ?? "no native getter proof", method.DeclaringType?.FullName ?? "-", method.Name]);
                    return accessor;
                }, method.Locals.Add);
                return consumerReads.CanRead(field);
            }, type => OutlinedInterfaceGetterRecovery.Visible(type, method),
            !LayoutProbe.Enabled ? null : (call, getter, reason) => LayoutProbe.RecordNote("outlined-interface-getter", [reason,
                getter.Target.FullNameWithSignature + " @" + call.Address.ToString("X"), method.DeclaringType?.FullName ?? "-", method.Name]),
            method.ReturnType, () => consumerReads?.Apply());
    }

    internal static bool Run(ISILControlFlowGraph graph,
        Func<ulong, Getter?> prove,
        Func<object, TypeAnalysisContext?> nominalType,
        Func<FieldAnalysisContext, bool> readable,
        Func<TypeAnalysisContext, bool> visible,
        Action<Instruction, Getter, string>? refusal = null,
        TypeAnalysisContext? expectedReturn = null,
        Action? prepareConsumers = null)
    {
        bool report = false;
        int compilerReceiver = 0;
        // Register names of every destination local, used so a generated receiver name never
        // collides with an existing one.
        var names = new HashSet<string>(graph.Instructions.Select(row => row.Destination).OfType<LocalVariable>().Select(local => local.Register.Name));
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable) row.Destination!).Where(group => group.Count() == 1)
            .Select(group => group.Key).ToHashSet();

        // Iterates over a copy taken up front, so cast rows inserted during the loop are neither
        // visited nor disturb the enumeration.
        foreach (var row in graph.Instructions.ToArray())
        {
            // A candidate calls a numeric address, is not marked as a tail-call candidate, and
            // writes rax to a local whose type does not come from a sibling slot and that is
            // defined only here.
            if (row.OpCode != OpCode.Call || row.Operands.Count < 2 || !row.Operands[0].IsNumeric() || row.Operands.Contains("$tail-call-candidate")
                || row.Operands[1] is not LocalVariable { Register.Name: "rax", TypeFromSiblingSlotVersion: false } result || !definitions.Contains(result))
                continue;

            var getter = prove(Convert.ToUInt64(row.Operands[0]));
            if (getter is null)
                continue;

            var method = getter.Target;
            var declaringType = method.DeclaringType;
            // For example, ReceiverArgument 1 places the receiver at operand 3.
            int receiverOperand = 2 + getter.ReceiverArgument;
            // The getter must be a public, non-generic, parameterless instance virtual on an
            // exact, visible interface, with a result that can be published. A direct tail jump
            // also needs an accepted expected return and a block that returns the result at once.
            // The receiver must be a captured reference whose inferred type is a class-like type
            // assignable to the interface, and every read of the result must be nameable.
            if (getter is { ReceiverArgument: >= 0 and < 4 } && receiverOperand < row.Operands.Count
                && declaringType is not null && ExactInterface(declaringType) && visible(declaringType)
                && !method.IsStatic && method.IsVirtual && method.Parameters.Count == 0 && method.GenericParameters.Count == 0
                && (method.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public && ResultCanBePublished(result.Type, method.ReturnType)
                && (!row.NativeDirectTailJump || expectedReturn is not null && ResultCanBePublished(expectedReturn, method.ReturnType)
                    && TailReturnsResult(graph, row, result))
                && CapturedReference(row.Operands[receiverOperand])
                && row.Operands[receiverOperand] is { } receiverValue
                && (receiverValue is not FieldAnalysisContext receiverField || readable(receiverField))
                && nominalType(receiverValue) is { IsValueType: false } capturedType
                && capturedType is not (PointerTypeAnalysisContext or ByRefTypeAnalysisContext or GenericParameterTypeAnalysisContext)
                && capturedType.IsAssignableTo(declaringType)
                && OutlinedGenericStaticResultRecovery.CanNameMemberReads(graph, result, method.ReturnType, readable))
            {
                // Runs only once a rewrite is certain, so read plans are not applied for refused
                // calls.
                prepareConsumers?.Invoke();
                // The receiver's declared type as written, which may be less specific than the
                // inferred type that passed the assignability check.
                var nominal = receiverValue switch
                {
                    LocalVariable local => local.Type,
                    FieldReference reference => reference.Field.FieldType,
                    FieldAnalysisContext field => field.FieldType,
                    _ => null,
                };
                object receiver = receiverValue;
                // When the declared type does not already implement the interface, a cast local
                // typed as the interface carries the receiver. A declared type that is not a plain
                // reference skips the call with no refusal note.
                if (nominal is null || !nominal.IsAssignableTo(declaringType))
                {
                    if (nominal is not null && !IlGenerator.IsPlainReferenceType(nominal))
                        continue;
                    string receiverName;
                    // Counter-suffixed names are tried until one is free, e.g. _0 is taken, so _1
                    // is used.
                    do
                        receiverName = "outlined_interface_receiver_" + compilerReceiver++;
                    while (!names.Add(receiverName));
                    var local = new LocalVariable(receiverName, new Register(null, receiverName), declaringType);
                    var block = graph.FindBlockByInstruction(row);
                    // The cast goes directly before the call and reuses its index and address.
                    block.Instructions.Insert(block.Instructions.IndexOf(row), new(row.Index, OpCode.CastClass, [local,
                        receiverValue, declaringType]) { Address = row.Address });
                    receiver = local;
                }

                // Native argument operands are dropped; only target, result, receiver and the
                // recovered-dispatch marker remain.
                row.Operands = [getter.Target, result, receiver, "$recovered-dispatch"];
                result.Type = getter.Target.ReturnType;
                report = true;
            }
            else if (refusal is not null)
            {
                // A negative ReceiverArgument gives an operand below 2, which is reported as no
                // receiver rather than read out of range.
                object? refusedReceiver = receiverOperand < 2 || receiverOperand >= row.Operands.Count ? null : row.Operands[receiverOperand];
                TypeAnalysisContext? refusedNominal = refusedReceiver is null ? null : nominalType(refusedReceiver);
                refusal(row, getter, $"interface={declaringType?.FullName}; exact={declaringType is not null && ExactInterface(declaringType)}; visible={declaringType is not null && visible(declaringType)}; virtual={method.IsVirtual}; result={result.Type?.FullName}; published={ResultCanBePublished(result.Type, method.ReturnType)}; receiver={refusedReceiver}; nominal={refusedNominal?.FullName}; assignable={declaringType is not null && refusedNominal is not null && refusedNominal.IsAssignableTo(declaringType)}; consumers={OutlinedGenericStaticResultRecovery.CanNameMemberReads(graph, result, method.ReturnType, readable)}");
            }
        }

        return report;
    }

    private static bool TailReturnsResult(ISILControlFlowGraph graph, Instruction call, LocalVariable result)
    {
        var block = graph.FindBlockByInstruction(call);
        // Ignoring nops, the only row left in the block must be a single-operand return of this
        // very result local (reference comparison).
        return block.Instructions.Skip(block.Instructions.IndexOf(call) + 1).Where(row => row.OpCode != OpCode.Nop).ToArray() is [{ OpCode: OpCode.Return, Operands.Count: 1 } ret] && ret.Operands[0] == result;
    }

    /// <summary>
    /// Locals qualify unless they are method-info, return-buffer or sibling-slot typed. Field
    /// references qualify when they carry no access tuple or its second item is 8. Static fields
    /// qualify only with backing data.
    /// </summary>
    private static bool CapturedReference(object value) => value switch
    {
        LocalVariable local => !local.IsMethodInfo && !local.IsReturnBuffer && !local.TypeFromSiblingSlotVersion,
        FieldReference reference => reference.Access is not { } access || access.Item2 == 8,
        FieldAnalysisContext { IsStatic: true, BackingData: not null } => true,
        _ => false,
    };

    internal static bool ResultCanBePublished(TypeAnalysisContext? previous, TypeAnalysisContext actual) =>
        // Void, floating-point, pointer-like and struct results are not
        // delivered as an object reference in the result register.
        !(actual.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R8
            || actual is PointerTypeAnalysisContext or ByRefTypeAnalysisContext or GenericParameterTypeAnalysisContext
            || (actual.IsValueType && !actual.IsEnumType
                && actual.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE
                    or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST))
        && (previous is null || VirtualDispatchRecovery.NominalCaptureAccepts(previous, actual)
            || (IlGenerator.IsPlainReferenceType(previous) && IlGenerator.IsPlainReferenceType(actual) && actual.IsAssignableTo(previous)));

    internal static bool ExactInterface(TypeAnalysisContext type)
    {
        // Attributes and generic parameters are checked on the generic definition, while
        // closedness is checked on the instance itself.
        var definition = type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : type;
        bool Closed(TypeAnalysisContext current) => current switch
        {
            GenericParameterTypeAnalysisContext => false,
            GenericInstanceTypeAnalysisContext instance => instance.GenericArguments.All(Closed),
            WrappedTypeAnalysisContext wrapped => Closed(wrapped.ElementType),
            _ => current.GenericParameters.Count == 0,
        };
        // Imported and Windows Runtime interfaces are refused, as are variant ones. For example,
        // IEnumerable<out T> is rejected while a closed, invariant IList<int> passes.
        return type is { IsInterface: true } && definition.Definition is not null
            && (definition.Attributes & (TypeAttributes.Import | TypeAttributes.WindowsRuntime)) == 0
            && definition.GenericParameters.All(parameter => (parameter.Attributes & GenericParameterAttributes.VarianceMask) == 0)
            && Closed(type);
    }

    private static bool Visible(TypeAnalysisContext type, MethodAnalysisContext caller)
    {
        if (type is GenericInstanceTypeAnalysisContext instance)
            return Visible(instance.GenericType, caller) && instance.GenericArguments.All(argument => Visible(argument, caller));
        // The NestedFamORAssem mask covers all visibility bits. Public or nested-public types are
        // visible anywhere, internal ones only within the same assembly, and nested private or
        // family types never.
        var access = type.Attributes & TypeAttributes.NestedFamORAssem;
        var sameAssembly = type.CustomAttributeAssembly == caller.CustomAttributeAssembly;
        return (access is TypeAttributes.Public or TypeAttributes.NestedPublic
            || (sameAssembly && access is TypeAttributes.NotPublic or TypeAttributes.NestedAssembly))
            && (type.DeclaringType is null || Visible(type.DeclaringType, caller));
    }

    private static Getter? Prove(ApplicationAnalysisContext app, ulong entry)
    {
        // A callee already has a method owner in the same native range and
        // belongs to the normal body path, even if it has no IL body.  Treating
        // that method as a hidden trampoline would make its prologue analysis
        // depend on unrelated bytes in the same allocator bucket.
        if (app.MethodsByAddress.ContainsKey(entry) || !NativeUnwindFunctionOwnership.TryGetRange(app.Binary, entry, out var start, out var end)
            || start != entry || end <= start || end - start > int.MaxValue
            || !NativeExceptionalEntryProof.TryRead(app.Binary, start, end, out var unsupportedFlow, out _) || unsupportedFlow.Count != 0
            || !app.Binary.IsFileBackedData(start, (int)(end - start)) || !app.Binary.TryMapVirtualAddressToRaw(start, out var rawStart)
            || rawStart < 0 || !app.Binary.TryMapVirtualAddressToRaw(end - 1, out var rawEnd) || rawEnd - rawStart != (long)(end - start - 1)
            || Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(app.MetadataVersion, false) is not { } countOffset
            || Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(app.MetadataVersion, false) is not { } offsetsOffset
            || Il2CppClassUsefulOffsets.GetVtableOffset(app.MetadataVersion, false) is not { } vtableOffset)
            return null;

        // Accepts only globals whose metadata usage is a type or type-info entry; anything else
        // resolves to null.
        TypeAnalysisContext? Resolve(ulong global) =>
            app.LibCpp2IlContext.GetAnyGlobalByAddress(global) is { Type: LibCpp2IL.MetadataUsageType.TypeInfo or LibCpp2IL.MetadataUsageType.Type } usage
                ? Il2CppTypeToContext.ResolveIl2CppType(app, usage.AsType())
                : null;

        var code = new byte[(int)(end - start)];
        Array.Copy(app.Binary.GetRawBinaryArray(), rawStart, code, 0, code.Length);
        // Disassembly uses the helper's virtual start as base so instruction addresses match the
        // binary.
        var instructions = X86Utils.Disassemble(code, start);
        // The predicate lets the native proof accept only globals that resolve to exact
        // interfaces.
        var proof = NativeOutlinedInterfaceGetterProof.Prove(instructions, countOffset, offsetsOffset, vtableOffset, app.Binary.PointerSizeBytes,
            global => Resolve(global) is { } type && ExactInterface(type));
        if (proof is null || Resolve(proof.InterfaceGlobal) is not { } resolved)
            return null;

        // The slot is looked up on the generic definition. Taking two and requiring exactly one
        // match turns an ambiguous slot into a failed proof.
        var method = (resolved is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : resolved).Methods
            .Where(method => method.VTableSlot == proof.Slot).Take(2).ToArray() is [{ } value] ? value : null;
        if (method is null)
            return null;
        if (resolved is GenericInstanceTypeAnalysisContext resolvedInstance)
            method = method.MakeConcreteGenericMethod(resolvedInstance.GenericArguments, []);
        return new(method, proof.ReceiverArgument);
    }
}
