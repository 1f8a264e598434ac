/*
 * Recovers managed targets and class references in a method's ISIL control-flow graph that are
 * reached through generic-context (RGCTX) tables, rewriting instruction operands in place. Run and
 * RunClassEntries chain several passes with non-short-circuiting `|`, so every pass always runs
 * and the result reports whether any of them changed the graph. Each pass builds a map of uniquely
 * defined locals from the graph and resolves table slots through callbacks into the method's app
 * context. Later passes therefore see operands already rewritten by earlier ones. Most passes
 * return false at once on 32-bit binaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class GenericContextMethodRecovery
{
    private const Il2CppRGCTXDataType MethodRGCTXDataType = Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD;
    private const Il2CppRGCTXDataType ClassRGCTXDataType = Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS;
    private const Il2CppRGCTXDataType ArrayRGCTXDataType = Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY;
    private const Il2CppRGCTXDataType TypeRGCTXDataType = Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE;

    /// <summary>
    /// Passes run in this order: nested type-table entries, nested method entries, flat RGCTX
    /// method calls, then indirect calls through method pointers. The address lookup returns an
    /// empty list when no method is registered at an address, so the passes never see null.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        // Census observation only records findings and never edits the graph.
        if (UnresolvedIndirectCallCensus.Enabled)
            ObserveInvokerContracts(method);

        return RunNestedTypeMethodEntries(method.ControlFlowGraph, method.AppContext.MetadataVersion,
            method.AppContext.Binary.is32Bit, path => ResolveNestedTypeTableMethod(method, path), method,
            address => method.AppContext.MethodsByAddress.TryGetValue(address, out var methods) ? methods : [])
               | RecoverNestedMethodEntries(method.ControlFlowGraph, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit,
                   _ => null, path => ResolveNestedMethodEntry(method, path, Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD) as MethodAnalysisContext,
                   method, address => method.AppContext.MethodsByAddress.TryGetValue(address, out var methods) ? methods : [])
               | Run(method.ControlFlowGraph, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit,
                   index => ResolveRGCTXDataMethod(method, index, false),
                   index => ResolveRGCTXDataMethod(method, index, true),
                   method, address => method.AppContext.MethodsByAddress.TryGetValue(address, out var methods) ? methods : [])
               | RunMethodPointerCalls(method.ControlFlowGraph, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit,
                   index => ResolveRGCTXDataMethod(method, index, false),
                   index => ResolveRGCTXDataMethod(method, index, true),
                   address => NativeCallUtils.IsNoReturnCallInt3Stub(method, address));
    }

    private static void ObserveInvokerContracts(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary.is32Bit ||
            Il2CppMethodInfoUsefulOffsets.GetKlassOffset(method.AppContext.MetadataVersion) is not { } klassOffset)
            return;

        var graph = method.ControlFlowGraph;
        var definitions = BuildUniqueDefinitionMap(graph);
        // The offset is derived from the klass offset and the 64-bit pointer size. For example, a
        // klass offset of 0x18 gives 0x18 - 2*8 = 0x8.
        var inputOffset = klassOffset - 2 * Il2CppRuntimeLayout.PointerSize(false);
        foreach (var managedCall in graph.Instructions.Where(instruction => instruction.IsCall))
        {
            // A memory operand counts as a target when it resolves to a uniquely defined constant
            // plus an offset. That offset is then looked up as a class method by metadata offset.
            var contract = SharedInvokerCallContract.Find(graph, managedCall, definitions, inputOffset,
                memory => TryResolveConstantPlusAtUnique(memory, definitions, out var declaring, out var offset, out var _)
                    ? ClassMethodByMetadataOffset(declaring, offset) : null);
            if (contract is not null)
                UnresolvedIndirectCallCensus.Observe(
                    method, managedCall, "shared-invoker-contract",
                    "managed target=" + contract.Target.FullNameWithSignature + "; output transport unproved");
        }
    }

    /// <summary>
    /// Walks the slot path starting at the caller, reading each slot against the method reached so
    /// far. An empty path, any unresolved slot, a partial instantiation, or any exception yields
    /// null rather than a partial answer.
    /// </summary>
    internal static MethodAnalysisContext? ResolveNestedTypeTableMethod(MethodAnalysisContext caller, IReadOnlyList<int> path,
        Func<MethodAnalysisContext, int, MethodAnalysisContext?>? entryAt = null)
    {
        if (path.Count == 0)
            return null;

        // The default reader maps the slot to a runtime index for this metadata version and
        // accepts only METHOD-kind entries. Any other kind ends the walk.
        entryAt ??= (owner, slot) =>
        {
            if (RgctxEntries(owner, false) is { } entries
                && RuntimeDefinitionIndex(entries.Select(entry => entry.type).ToArray(), slot, caller.AppContext.MetadataVersion) is { } index
                && entries[index].type == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD)
                return owner.AppContext.ResolveContextForMethod(new Cpp2IlMethodRef(entries[index].MethodSpec));

            return null;
        };

        try
        {
            var current = caller;
            foreach (var slot in path)
            {
                var target = entryAt(current, slot);
                if (target == null)
                    return null;

                // The entry's generic arguments are re-instantiated against the current owner's
                // arguments before the next slot is read. For a path [3, 1], slot 3 of the caller
                // is closed over the caller's arguments, and slot 1 is then read from that closed
                // method.
                if (target is ConcreteGenericMethodAnalysisContext concrete)
                {
                    if (concrete.IsPartialInstantiation)
                        return null;

                    // When the current method is not a concrete instantiation, its declaring
                    // type's and its own generic parameters are used as the substitution source.
                    var callerArguments = (current as ConcreteGenericMethodAnalysisContext)?.TypeGenericParameters
                        ?? current.DeclaringType!.GenericParameters;
                    var callerMethodArguments = (current as ConcreteGenericMethodAnalysisContext)?.MethodGenericParameters
                        ?? current.GenericParameters;

                    target = new ConcreteGenericMethodAnalysisContext(concrete.BaseMethodContext,
                        concrete.TypeGenericParameters.Select(type => GenericInstantiation.Instantiate(type, callerArguments, callerMethodArguments)),
                        concrete.MethodGenericParameters.Select(type => GenericInstantiation.Instantiate(type, callerArguments, callerMethodArguments)));
                }

                current = target;
            }

            return current;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rewrites direct calls whose target address is replaced by a method resolved through a path
    /// of at least two nested table slots read from one argument. Only 64-bit binaries whose
    /// metadata version has a known klass offset are handled.
    /// </summary>
    internal static bool RunNestedTypeMethodEntries(ISILControlFlowGraph graph, float version, bool is32Bit,
        Func<IReadOnlyList<int>, MethodAnalysisContext?> resolve, MethodAnalysisContext context, Func<ulong, IReadOnlyList<MethodAnalysisContext>> nativeMethods)
    {
        if (is32Bit || Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version) is not { } klassOffset)
            return false;
        var definitions = BuildUniqueDefinitionMap(graph);
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode is not (OpCode.CallVoid or OpCode.Call) || instruction.Operands[0] is not ulong
                || instruction.NumericConversion is not null || instruction.WidthExtension is not null)
                continue;
            // For Call, operand 1 is the destination, so arguments start at 2; for CallVoid they
            // start at 1. `i - start` is therefore the argument position.
            var start = instruction.OpCode == OpCode.Call ? 2 : 1;
            for (var i = start; i < instruction.Operands.Count; i++)
            {
                // Path and seen-set are fresh for each argument because TryReadArray fills them
                // in.
                var path = new List<int>();
                var seen = new HashSet<LocalVariable>();
                if (!TryReadArray(instruction.Operands[i], instruction, graph, version, klassOffset, definitions, path, seen) || path.Count < 2)
                    continue;
                var resolved = resolve(path);
                // All four checks must hold: the resolved method takes a hidden MethodInfo at this
                // position, matches the native code at the called address, and is judged
                // substitutable for this context.
                if (resolved != null && IsHiddenMethodInfoArgument(resolved, i - start)
                    && MatchesNativeDefinition(resolved, instruction.Operands[0], nativeMethods)
                    && SubstitutionVerdict(resolved, context, true) == "substituted")
                {
                    instruction.Operands[0] = resolved;
                    changed = true;
                    // Only the first matching argument rewrites the call.
                    break;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Turns indirect calls made through a pointer stored in an RGCTX entry into direct managed
    /// calls. Method-table slots are tried before type-table slots.
    /// </summary>
    internal static bool RunMethodPointerCalls(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit,
        Func<int, MethodAnalysisContext?> resolveTypeTableMethod, Func<int, MethodAnalysisContext?> resolveMethodTableMethod, Func<ulong, bool> isNoReturn)
    {
        if (is32Bit)
            return false;

        var changed = false;
        var definitions = BuildUniqueDefinitionMap(graph);
        var pointerSize = Il2CppRuntimeLayout.PointerSize(is32Bit);

        // ToList snapshots the calls before the loop rewrites them and trims block instructions.
        foreach (var indirect in graph.Instructions.Where(instruction => instruction.OpCode == OpCode.IndirectCall).ToList())
        {
            if (indirect.Operands.Count < 2 || indirect.Operands.Contains("$tail-call-candidate"))
                continue;

            // The call target must be a plain [base] load with no index, scale or displacement.
            if (ResolveAlias(indirect.Operands[0], definitions) is not MemoryOperand memory || memory.Index != null || memory.Scale != 0 || memory.Addend != 0)
                continue;

            // The base must itself be a memory load, which is the one matched against RGCTX slot
            // shapes.
            if (!TryResolveMemory(memory.Base, definitions, out var pointerLoad))
                continue;

            var target = TryGetMethodRGCTXDataIndex(pointerLoad, definitions, pointerSize, metadataVersion, is32Bit, out var methodRgctxDataIndex)
                ? resolveMethodTableMethod(methodRgctxDataIndex)
                : TryGetRGCTXDataIndex(pointerLoad, definitions, pointerSize, metadataVersion, is32Bit, out var rgctxDataIndex)
                    ? resolveTypeTableMethod(rgctxDataIndex) : null;
            if (target == null || !TryBuildDirectArguments(target, indirect, definitions, out var arguments))
                continue;

            // `returns` is true for a void target. A non-void target needs a destination local at
            // operand 1, otherwise the call is left untouched.
            var returns = target.ReturnType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID;
            var newOperands = new List<object> { target };
            if (!returns)
            {
                if (indirect.Operands[1] is not LocalVariable destination)
                    continue;
                // Only fills the destination type when it is still unknown.
                destination.Type ??= target.ReturnType;
                newOperands.Add(destination);
            }
            newOperands.AddRange(arguments);
            newOperands.Add("$recovered-dispatch");
            indirect.OpCode = returns ? OpCode.CallVoid : OpCode.CallResult;
            indirect.Operands = newOperands;
            // The appended marker string tags the rewritten call. The native no-return fallback
            // after it is dropped.
            RemoveNativeFallback(graph, indirect, isNoReturn);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Maps the call's payload, which is every operand after target and destination, onto the
    /// target's parameters plus `this` for instance methods. Targets needing more than four values,
    /// or a payload shorter than the count, fail. On failure `arguments` may be partly filled, so
    /// callers must ignore it.
    /// </summary>
    private static bool TryBuildDirectArguments(MethodAnalysisContext target, Instruction call,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, out List<object> arguments)
    {
        arguments = [];
        var payload = call.Operands.Skip(2).ToList();
        var expected = target.Parameters.Count + (target.IsStatic ? 0 : 1);
        if (expected > 4 || payload.Count < expected)
            return false;

        Dictionary<string, object>? fpLocals = null;
        for (var i = 0; i < expected; i++)
        {
            var managedIndex = target.IsStatic ? i : i - 1;
            // Non-float values are taken positionally from the payload. Float values come from the
            // local living in register xmm<i>, where i counts `this` too. For an instance method
            // (float), `this` is payload[0] and the float is read from xmm1.
            var floating = managedIndex >= 0 && target.Parameters[managedIndex].ParameterType.Type is
                LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R8;
            if (!floating)
            {
                arguments.Add(ResolveAlias(payload[i], definitions));
                continue;
            }
            // Built once per call, keeping the last local seen for each register name.
            fpLocals ??= payload.OfType<LocalVariable>()
                .GroupBy(local => local.Register.Name).ToDictionary(group => group.Key, group => (object)group.Last());
            if (!fpLocals.TryGetValue("xmm" + i, out var fp))
                return false;
            arguments.Add(ResolveAlias(fp, definitions));
        }

        return true;
    }

    /// <summary>
    /// Truncates the call's block from the first later call whose address the predicate reports as
    /// no-return. For example, [managedCall, mov, call noreturn, x] becomes [managedCall, mov].
    /// Nothing changes if the block is not found or no such call follows.
    /// </summary>
    private static void RemoveNativeFallback(ISILControlFlowGraph graph, Instruction managedCall, Func<ulong, bool> isNoReturn)
    {
        var block = graph.FindBlockByInstruction(managedCall);
        if (block == null)
            return;

        var index = block.Instructions.IndexOf(managedCall);
        var terminator = block.Instructions.FindIndex(index + 1, instruction =>
            instruction is { IsCall: true } && instruction.Operands.FirstOrDefault() is ulong address && isNoReturn(address));
        if (terminator >= 0)
            block.Instructions.RemoveRange(terminator, block.Instructions.Count - terminator);
    }

    /// <summary>
    /// Recovers class references in the same chained style, accumulating with `|=`: nested class
    /// entries, named-method class entries and flat RGCTX class entries first, then passes gated on
    /// metadata version and on 64-bit binaries.
    /// </summary>
    public static bool RunClassEntries(MethodAnalysisContext method)
    {
        var changed = RecoverNestedMethodEntries(method.ControlFlowGraph,
            method.AppContext.MetadataVersion,
            method.AppContext.Binary.is32Bit,
            path => ResolveNestedTypeTableMethod(method, path)?.DeclaringType,
            null, method, null,
            path => ResolveNestedTypeTableMethod(method, path)?.DeclaringType);
        changed |= NamedMethodClassEntries.Run(method.ControlFlowGraph, method.AppContext.MetadataVersion,
            method.AppContext.Binary.is32Bit,
            (root, path) => NamedMethodClassEntries.IsClosedMetadataRoot(root)
                ? ResolveNestedMethodEntry(root, path, Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS) as TypeAnalysisContext
                : null,
            address => method.AppContext.MethodsByAddress.TryGetValue(address, out var methods) ? methods.FirstOrDefault() : null,
            NamedMethodClassEntries.IsClosedMetadataRoot,
            context => context.DeclaringType != null,
            context => context.DeclaringType!.Clone());
        changed |= RunClassEntries(method.ControlFlowGraph, method.AppContext.MetadataVersion,
            method.AppContext.Binary.is32Bit,
            index => ResolveRGCTXDataClass(method, index),
            index => ResolveRGCTXDataClass(method, index, true),
            (index, offset) => ResolveNestedRGCTXDataClass(method, index, offset));
        var version = method.AppContext.MetadataVersion;
        // For versions 31 and 31.1 on 64-bit binaries, fixed static reads are matched at offset
        // 0xb8. They also accept any address with registered methods and the resolved class
        // owners.
        if ((version == 31f || version == 31.1f) && !method.AppContext.Binary.is32Bit)
        {
            changed |= GenericInitializerClassAliases.RunResolvedClassEntries(method);
            changed |= RecoverStaticFieldAddressReads(method.ControlFlowGraph, address => IsStaticFieldAddressHelper(method, address));
            changed |= RecoverFixedStaticReads(method.ControlFlowGraph,
                address => method.AppContext.MethodsByAddress.TryGetValue(address, out var methods) && methods.Any(),
                0xb8, GenericInitializerClassAliases.ResolvedClassOwners(method));
        }
        if (method.AppContext.MetadataVersion == 108f && !method.AppContext.Binary.is32Bit)
        {
            // For version 108, fixed static reads use offset 0x98 and accept no helper addresses.
            changed |= RecoverFixedStaticReads(method.ControlFlowGraph, _ => false, 0x98, null);
            changed |= RecoverRuntimeOffsetReads(method.ControlFlowGraph, index => ResolveRuntimeOffsetField(method, index));
        }
        if (!method.AppContext.Binary.is32Bit)
        {
            changed |= RecoverFieldClassChecks(method.ControlFlowGraph, method.AppContext.SystemTypes.SystemBooleanType);
            // Built lazily on the first candidate that needs it and then reused across candidates.
            // It therefore reflects the graph after the field class-check pass.
            Dictionary<LocalVariable, Instruction>? pointerCopies = null;
            // A candidate is a signed less-than or greater-equal comparison whose first operand is
            // a register holding a known constant. It also needs exactly one local operand
            // aliasing a load at the cohort offset from a base that is a bit-field extract for
            // threshold - 1. Finally, the register must equal the graph's constant register named
            // for 4.
            changed |= RecoverGenericIsTests(method.ControlFlowGraph,
                method.AppContext.SystemTypes.SystemBooleanType, method,
                candidate => candidate.OpCode is OpCode.SignedLessThan or OpCode.SignedGreaterEqual &&
                    TryGetConstantRegister(candidate.Operands[0] as Register?, out var walk, out var threshold) &&
                    candidate.Operands.Count(operand => operand is LocalVariable local &&
                        ResolveAlias(local, (pointerCopies ??= BuildUniqueDefinitionMap(method.ControlFlowGraph))) is MemoryOperand
                        {
                            Index: null,
                            Scale: 0,
                            Addend: Il2CppClassWalkOffsets.CohortOffset,
                            Base: LocalVariable tag
                            } && IsBitFieldExtract(tag, threshold - 1)) == 1 &&
                    walk == method.ControlFlowGraph.GetConstantRegisterName(4));
        }

        return changed;
    }
}
