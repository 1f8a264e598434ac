/*
 * Finds reads of a generic class's static-field block, where the class pointer comes out of RGCTX
 * data, and rewrites them into calls to a static parameterless method taken from a MethodInfo. A
 * map of locals with exactly one defining instruction is built first, and each candidate read is
 * traced backwards through it: static-fields pointer load, class load, RGCTX data load, and
 * finally a Move of a named method into the MethodInfo local. Plain moves are turned into calls in
 * place, while zero comparisons get a new call inserted before them. The MethodAnalysisContext
 * entry point also runs another outlined-result recovery first and, if either changed the graph,
 * retypes locals and reruns interface dispatch recovery.
 */
namespace Cpp2IL.Core.Analysis;

using System;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

/// <summary>Recovers generic static values outlined into separate RGCTX getter methods.</summary>
public static class GenericStaticPropertyRecovery
{
    /// <summary>Runs in-place on a method that still contains outlined getter calls.</summary>
    public static bool Run(MethodAnalysisContext method) => RetryDispatchConsumers(
        OutlinedGenericStaticResultRecovery.Run(method) | Run(method.ControlFlowGraph,
                method.AppContext.MetadataVersion,
                method.AppContext.Binary.is32Bit,
                MethodRgctxStaticResult.Prove,
                address => !method.AppContext.MethodsByAddress.ContainsKey(address)
                           && NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(method, address),
                (getter, index) => ResolveStaticOwner(getter, index,
                    method.DeclaringType.DeclaringAssembly), MethodRgctxStaticResult.ProveClass,
                method.Locals.Add), () =>
            {
                // Retyping runs before dispatch recovery so that recovery sees the return types
                // just assigned to rewritten locals.
                LocalVariables.ResolveTypesAndFields(method, true);
            }, () => InterfaceDispatchRecovery.Run(method));

    /// <summary>
    /// Leaves the method alone and returns false when nothing changed; otherwise retypes, reruns
    /// dispatch recovery, ignores its result and reports true.
    /// </summary>
    internal static bool RetryDispatchConsumers(bool changed, Action retype,
        Func<bool> recoverDispatch)
    {
        if (!changed)
            return false;

        retype();
        recoverDispatch();
        return true;
    }

    /// <summary>
    /// Replaces reads of generic static values reached through RGCTX lookups
    /// with an explicit call to the getter.
    /// </summary>
    public static bool Run(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit)
    {
        // With every hook null, the method-RGCTX path fails at the shape proof, outlined class
        // getters are not followed, and comparisons fail the class proof. Only plain moves reached
        // directly through class RGCTX entry 2 of a get_ method can be rewritten.
        return Run(graph, metadataVersion, is32Bit, null, null, null, null);
    }

    internal static bool Run(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit,
        Func<MethodAnalysisContext, MethodRgctxStaticResult.Shape?>? proveMethod,
        Func<ulong, bool>? returnsClass = null,
        Func<MethodAnalysisContext, int, RuntimeClassTypeAnalysisContext?>? resolveOwner = null,
        Func<MethodAnalysisContext, MethodRgctxStaticResult.Shape?>? proveClass = null,
        Action<LocalVariable>? registerLocal = null)
    {
        // Built once, before any rewriting; the trace only trusts locals assigned exactly once in
        // the whole graph.
        var definitions = BuildUniqueDefinitionMap(graph);
        bool changed = false;

        // Iterates a copy because the comparison case inserts new instructions into blocks during
        // the loop.
        foreach (var inst in graph.Instructions.ToArray())
        {
            // A comparison of the loaded value against zero of any integer type, such as result =
            // [x] == 0; the getter's result replaces the memory read.
            bool classConsumer = inst.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual
                                 && inst.Operands.Count == 3 && inst.Operands[2] is
                                     0 or 0L or 0UL or 0U; // comparisons only
            if (!classConsumer && inst.OpCode != OpCode.Move)
                continue;
            if (inst.Destination is not LocalVariable result)
                continue;

            if (inst.Operands.Count < 2 || inst.Operands[1] is not MemoryOperand field)
                continue;
            // Only a plain [local] read at offset zero of the static-field block qualifies;
            // indexed or offset reads are left untouched.
            if (field.Base is not LocalVariable rgctxArray || field.Index != null || field.Scale != 0
                || field.Addend != 0)
                continue;

            // A comparison consumer demands the stricter class proof inside TryFindGetter.
            if (TryFindGetter(definitions, rgctxArray, field.ValueSize, metadataVersion, is32Bit,
                    proveMethod, returnsClass, resolveOwner, out var getter, classConsumer,
                    proveClass))
            {
                if (classConsumer)
                {
                    // The call goes directly before the comparison in the same block, so the
                    // comparison then reads the call's result.
                    var containing = graph.FindBlockByInstruction(inst)!;
                    // For example, instruction index 14 produces the local static_result_14,
                    // backed by a synthetic register with id -1.
                    string name = "static_result_" + inst.Index;
                    var value = new LocalVariable(name, new Register(null, name, -1),
                        getter.ReturnType);
                    registerLocal?.Invoke(value);
                    // The inserted call reuses the comparison's index and address.
                    containing.Instructions.Insert(containing.Instructions.IndexOf(inst),
                        new Instruction(inst.Index, OpCode.Call, getter, value) { Address = inst.Address });
                    inst.Operands[1] = value;
                    changed = true;
                    continue;
                }

                // The move becomes Call(getter) writing into the same destination; an existing
                // type on that local is kept.
                inst.OpCode = OpCode.Call;
                inst.Operands = [getter, result];
                if (result.Type == null)
                    result.Type = getter.ReturnType;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// A local assigned twice is removed and remembered as ambiguous, so a third assignment cannot
    /// add it back; only locals with a single definition remain.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(
        ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var inst in graph.Instructions)
        {
            if (inst.Destination is not LocalVariable local || ambiguous.Contains(local))
                continue;
            if (!definitions.TryAdd(local, inst))
            {
                definitions.Remove(local);
                ambiguous.Add(local);
            }
        }

        return definitions;
    }

    private static bool TryFindGetter(
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        LocalVariable staticFields, int valueSize,
        float metadataVersion, bool is32Bit,
        Func<MethodAnalysisContext, MethodRgctxStaticResult.Shape?>? proveMethod,
        Func<ulong, bool>? returnsClass,
        Func<MethodAnalysisContext, int, RuntimeClassTypeAnalysisContext?>? resolveOwner,
        out MethodAnalysisContext getter,
        bool requireClassProof = false,
        Func<MethodAnalysisContext, MethodRgctxStaticResult.Shape?>? proveClass = null)
    {
        getter = null!;
        // The static-fields local must be loaded from the class at this metadata version's
        // static_fields offset, with the class held in a local.
        if (!TryGetMemorySource(definitions, staticFields, out var staticPointerLoad)
            || !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)staticPointerLoad.Addend,
                metadataVersion, is32Bit)
            || staticPointerLoad.Base is not LocalVariable klass)
            return false;
        int pointerSize = Il2CppRuntimeLayout.PointerSize(is32Bit);
        klass = UnwrapCopies(definitions, klass);
        var classLocal = klass;
        bool reachedThroughOutlinedGetter = false;

        // The class may come through outlined getters that return their first
        // argument; follow them back to the receiver, stopping at cycles.
        var seenClassLocals = new HashSet<LocalVariable>();
        // Each step accepts a call whose address returnsClass approves and steps back to operand
        // 2; the seen set ends cycles such as a class local defined through itself.
        while (seenClassLocals.Add(klass) && definitions.TryGetValue(klass, out var defining)
               && defining.OpCode == OpCode.Call && defining.Operands is { Count: >= 3 }
               && defining.Operands[0] is ulong classGetter
               && defining.Operands[2] is LocalVariable receiver && returnsClass != null
               && returnsClass(classGetter))
        {
            klass = UnwrapCopies(definitions, receiver);
            reachedThroughOutlinedGetter = true;
        }

        // The class itself must be loaded from [rgctxData + Addend], with no index or scale.
        if (!TryGetMemorySource(definitions, klass, out var entryPointerLoad)
            || entryPointerLoad.Base is not LocalVariable rgctxData || entryPointerLoad.Index != null
            || entryPointerLoad.Scale != 0)
            return false;
        rgctxData = UnwrapCopies(definitions, rgctxData);
        if (!TryGetMemorySource(definitions, rgctxData, out var rgctxDataLoad))
            return false;

        // The class is an RGCTX entry read from the method's RGCTX data;
        // its index is loadOffset / PointerSize.
        if (rgctxDataLoad.Base is LocalVariable methodInfo && rgctxDataLoad.Index == null
            && rgctxDataLoad.Scale == 0
            && Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(metadataVersion, is32Bit) is { } rgctxDataOffset
            && rgctxDataOffset == rgctxDataLoad.Addend)
        {
            // Method RGCTX path: all loads must be pointer sized and the offset a non-negative
            // multiple of the pointer size. The entry index is Addend / pointerSize, for example
            // 24 / 8 = 3 on 64-bit, and it must equal the proven shape's Entry, with Field 0. No
            // get_ name is required here.
            if (valueSize != pointerSize || staticPointerLoad.Index != null
                || staticPointerLoad.Scale != 0 || staticPointerLoad.ValueSize != pointerSize
                || entryPointerLoad.ValueSize != pointerSize
                || rgctxDataLoad.ValueSize != pointerSize
                || entryPointerLoad.Addend < 0 || entryPointerLoad.Addend % pointerSize != 0
                || !TryGetNamedMethod(definitions, methodInfo, out var rgctxMethod)
                || proveMethod?.Invoke(rgctxMethod) is not { Field: 0 } rgctxShape
                || entryPointerLoad.Addend / pointerSize != rgctxShape.Entry)
                return false;

            // The getter is the method whose MethodInfo supplied the RGCTX data.
            getter = rgctxMethod;
            return true;
        }

        // Otherwise the class is the third entry of the class RGCTX data, whose class
        // is reached through the getter's MethodInfo.
        if (entryPointerLoad.Addend != pointerSize * 2L
            || !Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)rgctxDataLoad.Addend,
                metadataVersion, is32Bit)
            || rgctxDataLoad.Base is not LocalVariable getterClass)
            return false;

        // Class path: the class is entry 2, at offset 16 on 64-bit or 8 on 32-bit, of the RGCTX
        // data loaded from getterClass.
        getterClass = UnwrapCopies(definitions, getterClass);
        // getterClass must be read from a MethodInfo at that version's klass offset.
        if (Il2CppMethodInfoUsefulOffsets.GetKlassOffset(metadataVersion, is32Bit) is not { } klassOffset
            || !TryGetMemorySource(definitions, getterClass, out var klassLoad)
            || klassLoad.Base is not LocalVariable getterMethodInfo || klassLoad.Index != null
            || klassLoad.Scale != 0 || klassLoad.Addend != klassOffset)
            return false;

        // The method must also be static and parameterless, which TryGetNamedMethod enforces.
        if (!TryGetNamedMethod(definitions, getterMethodInfo, out var method)
            || !method.Name.StartsWith("get_", StringComparison.Ordinal))
            return false;

        // For comparisons, proveClass must confirm RGCTX entry 2 and field 0.
        if (requireClassProof && proveClass?.Invoke(method) is not
            { Entry: 2, Field: 0 })
            return false;

        // The pointer-size and no-index checks apply only to traced getters or comparisons; a
        // direct chain on the class path skips them.
        if ((reachedThroughOutlinedGetter || requireClassProof) && (valueSize != pointerSize
            || staticPointerLoad.Index != null || staticPointerLoad.Scale != 0
            || rgctxDataLoad.Index != null || rgctxDataLoad.Scale != 0
            || new[] { staticPointerLoad, entryPointerLoad, rgctxDataLoad, klassLoad }
                   .Any(load => load.ValueSize != pointerSize)))
            return false;

        if ((reachedThroughOutlinedGetter || requireClassProof)
            && resolveOwner?.Invoke(method, 2) is { } definingOwner)
        {
            // Both the class local found first and the receiver reached through outlined getters
            // receive the resolved owner type.
            classLocal.Type = klass.Type = definingOwner;
        }

        getter = method;
        return true;
    }

    /// <summary>
    /// Resolves the class RGCTX entry at the given index of the getter's declaring type,
    /// instantiated with the declaring type's generic arguments and, for concrete generic
    /// methods, the method's generic arguments.
    /// </summary>
    internal static RuntimeClassTypeAnalysisContext? ResolveStaticOwner(
        MethodAnalysisContext getter, int index, AssemblyAnalysisContext referencedFrom)
    {
        var declaringType = getter.DeclaringType;
        // A generic instance reads the RGCTX table of its open generic type.
        var definitions = declaringType is GenericInstanceTypeAnalysisContext generic
            ? generic.GenericType : declaringType;
        // Rejects an index outside the table or an entry that is not of the class kind.
        if (definitions?.Definition?.RgctXs is not { } raw || index < 0 || index >= raw.Length
            || raw[index].type != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS)
            return null;

        try
        {
            var owner = Il2CppTypeToContext.ResolveIl2CppType(getter.AppContext, raw[index].Type);
            var classArgs = declaringType is GenericInstanceTypeAnalysisContext args
                ? args.GenericArguments : [];
            // Method generic arguments are used only for concrete generic methods; otherwise the
            // list is empty.
            var methodArgs = getter is ConcreteGenericMethodAnalysisContext method
                ? method.MethodGenericParameters : [];
            return new(GenericInstantiation.Instantiate(owner, classArgs, methodArgs),
                referencedFrom);
        }
        catch (Exception ex) when (
            // Inconsistent metadata yields no owner instead of aborting the analysis.
            ex is ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static bool TryGetNamedMethod(
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        LocalVariable methodInfo, out MethodAnalysisContext method)
    {
        method = null!;
        methodInfo = UnwrapCopies(definitions, methodInfo);
        // The MethodInfo local must be set by a Move of a method context that is static and takes
        // no parameters.
        if (definitions.TryGetValue(methodInfo, out var methodDefinition)
            && methodDefinition.OpCode == OpCode.Move && methodDefinition.Operands is { Count: >= 2 }
            && methodDefinition.Operands[1] is MethodAnalysisContext named && named.IsStatic
            && named.Parameters.Count == 0)
        {
            method = named;
            return true;
        }
        return false;
    }

    private static LocalVariable UnwrapCopies(
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local)
    {
        var seen = new HashSet<LocalVariable>();
        // Follows local-to-local moves back to their origin, stopping at a local without a unique
        // definition or when a cycle repeats a local.
        while (seen.Add(local) && definitions.TryGetValue(local, out var inst)
               && inst.OpCode == OpCode.Move && inst.Operands is { Count: >= 2 }
               && inst.Operands[1] is LocalVariable source)
            local = source;
        return local;
    }

    private static bool TryGetMemorySource(
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local,
        out MemoryOperand memory)
    {
        // Copies are unwrapped first, so [mem] → a → b still yields the memory operand for b.
        local = UnwrapCopies(definitions, local);
        if (definitions.TryGetValue(local, out var inst) && inst.OpCode == OpCode.Move
            && inst.Operands is { Count: >= 2 } && inst.Operands[1] is MemoryOperand source)
        {
            memory = source;
            return true;
        }
        memory = default;
        return false;
    }
}
