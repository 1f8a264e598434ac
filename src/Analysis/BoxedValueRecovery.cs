using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static class BoxedValueRecovery
{
    /// <summary>
    /// Marker in operand slot 4 of boxing probes and their consumers. Keeps the populated operand slot observable
    /// to every inspection - which slot is the result is otherwise an unenforced convention.
    /// </summary>
    internal const string BoxedValueMarker = "$boxed-value";

    // Indices of the inspection's extra operands, past the return local and the called method's pointer.
    private const int RuntimeClassOperandIndex = 2;
    private const int AddressOperandIndex = 3;
    private const int PinnedValueOperandIndex = 4;

    private sealed class AddressCache(Il2CppApiFunctions.BaseKeyFunctionAddresses keyFunctions, HashSet<ulong> addresses)
    {
        public readonly Il2CppApiFunctions.BaseKeyFunctionAddresses KeyFunctions = keyFunctions;
        public readonly HashSet<ulong> Addresses = addresses;
    }

    private static AddressCache? cache;

    [ThreadStatic]
    private static Dictionary<LocalVariable, Instruction>? ProbeDefinitions;

    [ThreadStatic]
    private static string? ProbeFillWhy;

    /// <summary>
    /// Every il2cpp entry point that materialises a managed object from a raw value and returns it in RAX.
    /// </summary>
    private static readonly HashSet<string> BoxHelpers = new()
    {
        "il2cpp_value_box",
        "il2cpp_vm_object_box"
    };

    // Memoised per key-function table. Reference-equality on KeyFunctions invalidates it for another binary;
    // a single slot is enough.
    private static HashSet<ulong> GetBoxHelperAddresses(Il2CppApiFunctions.BaseKeyFunctionAddresses keyFunctions)
    {
        if (cache?.KeyFunctions == keyFunctions)
            return cache.Addresses;

        var addresses = new HashSet<ulong>();
        foreach (var kvp in keyFunctions.Pairs)
        {
            if (kvp.Value == 0)
                continue;
            if (BoxHelpers.Contains(kvp.Key))
                addresses.Add(kvp.Value);
        }

        cache = new AddressCache(keyFunctions, addresses);
        return addresses;
    }

    /// <summary>
    /// Pins the value of every boxing probe in the method before liveness runs.
    /// Liveness walks backwards from its uses and treats an un-pinned probe as a dead store to drop, which would
    /// sever it from the box helper's address operand and evaporate the box. Pinning changes nothing else: a probe
    /// with a sourced value is already copy-propagated to its source.
    /// </summary>
    public static void PinBoxedValues(MethodAnalysisContext method)
    {
        PinBoxedValues(
            method.ControlFlowGraph,
            GetBoxHelperAddresses(method.AppContext.GetOrCreateKeyFunctionAddresses()),
            BoxProbe.Enabled ? $"{method.DeclaringType?.Name}::{method.Name}" : null);
    }

    internal static void PinBoxedValues(ISILControlFlowGraph graph, HashSet<ulong> addresses, string? probeName = null)
    {
        if (addresses.Count == 0)
            return;

        Dictionary<LocalVariable, Instruction>? definitions = null;

        foreach (var block in graph.Blocks)
        {
            var instructions = block.Instructions;
            for (var i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];

                // The lifter names a call to a known helper; an unnamed one keeps its address.
                if (instruction.OpCode != OpCode.Call
                    || !(instruction.Operands[0] is string helper ? BoxHelpers.Contains(helper)
                        : instruction.Operands[0].IsNumeric() && addresses.Contains(Convert.ToUInt64(instruction.Operands[0]))))
                    continue;

                if (instruction.Operands.Count != 4)
                {
                    if (probeName is not null)
                        BoxProbe.Record(probeName, instruction.Address, "pin-arity", instruction.Operands.Count.ToString());
                    continue;
                }
                
                definitions ??= BuildUniqueDefinitions(graph);

                var slot = ResolveAddressedSlot(instruction.Operands[AddressOperandIndex], definitions);
                if (slot is null)
                {
                    if (probeName is not null)
                        BoxProbe.Record(probeName, instruction.Address, "pin-no-slot", Describe(instruction.Operands[AddressOperandIndex]));
                    continue;
                }

                var source = FindReachingStore(instructions, i, slot);

                if (source is not null)
                {
                    instruction.Operands.Add(source);
                    if (probeName is not null)
                        BoxProbe.Record(probeName, instruction.Address, "pin-ok", Describe(source));
                }
                else if (probeName is not null)
                    BoxProbe.Record(probeName, instruction.Address,
                        "pin-no-store", DescribeStores(instructions, i, slot) + " " + DescribeGraphStores(graph, instructions, slot));
            }
        }
    }

    /// <summary>
    /// Types the box helpers' unit pointers, which are returned in RAX and therefore come out as bare numbers.
    /// Two sites: pinned probes, whose boxed class is known, and box calls fed by a whole-value frame fill.
    /// </summary>
    public static bool Run(MethodAnalysisContext method, IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill>? frameFills, bool frameFillsOnly = false)
    {
        // Before the probe typing below, which adopts an otherwise untyped pinned value as the boxed class.
        var wrapped = !frameFillsOnly && RunReferenceWrappers(method);
        
        return Run(method.ControlFlowGraph, method.AppContext.SystemTypes.SystemObjectType, false,
            BoxProbe.Enabled ? $"{method.DeclaringType?.Name}::{method.Name}" : null, frameFills, frameFillsOnly) || wrapped;
    }

    /// <summary>
    /// Revives a value-type wrapper around a single reference field whose box call passes the wrapped reference,
    /// by inserting the wrapper's constructor call before the box. Only for 64-bit PE binaries on x86, where the
    /// native bytes of the constructor and the box site can be checked.
    /// </summary>
    private static bool RunReferenceWrappers(MethodAnalysisContext method)
    {
        var binary = method.AppContext.Binary;
        if (binary is not LibCpp2IL.PE.PE || binary.is32Bit
                                          || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;

        return RunReferenceWrappers(
            method,
            type => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var inlineSize, out _)
                    && inlineSize == 8,
            constructor => NativeReferenceWrapperConstructor.Matches(
                DecodeWrapperInstructions(binary, constructor.UnderlyingPointer, 2),
                address => Cpp2IL.Core.Utils.NativeCallUtils.IsUnobservableNativeHelper(method, address)),
            (address, klass, call, source) => NativeReferenceBoxSite.Matches(
                DecodeWrapperInstructions(binary, address.Address, 4), klass.Address, call.Address,
                source.Register.Name, pointer => GetBoxHelperAddresses(method.AppContext.GetOrCreateKeyFunctionAddresses()).Contains(pointer)));
    }

    /// <summary>
    /// The wrapper proof with its three facts injected as predicates, so it can be exercised without a live binary:
    /// the fact reader decodes straight from the binary image.
    /// </summary>
    internal static bool RunReferenceWrappers(MethodAnalysisContext method,
        Func<TypeAnalysisContext, bool> inlineSize, Func<MethodAnalysisContext, bool> constructorProof,
        Func<Instruction, Instruction, Instruction, LocalVariable, bool> siteProof)
    {
        var graph = method.ControlFlowGraph;
        Dictionary<LocalVariable, Instruction>? definitions = null;
        var any = false;

        foreach (var block in graph.Blocks)
        {
            foreach (var instruction in block.Instructions.ToArray())
            {
                if (BoxProbe.Enabled && IsBoxHelperCall(instruction))
                    BoxProbe.Record(method.Name, instruction.Address, "wrapper-entry", instruction.ToString());

                if (!IsBoxHelperCall(instruction) || instruction.Operands.Count != 5
                    || instruction.Operands[PinnedValueOperandIndex] is not LocalVariable wrapperResult)
                    continue;

                var type = GetRuntimeClassType(instruction.Operands[RuntimeClassOperandIndex]);
                if (type is null || !type.IsValueType || type is GenericInstanceTypeAnalysisContext
                    || type.GenericParameters.Count != 0 || !inlineSize(type))
                    continue;

                if (type.Methods.Any(method => method.Name == ".cctor"))
                    continue;

                var wrapperFields = type.Fields.Where(field => !field.IsStatic).ToArray();
                if (wrapperFields is not { Length: 1 } || wrapperFields[0] is not { Offset: 0 } @field
                    || (wrapperResult.Type != @field.FieldType && wrapperResult.Type?.IsAssignableTo(@field.FieldType) != true))
                    continue;

                if (BoxProbe.Enabled)
                    BoxProbe.Record(method.Name, instruction.Address, "wrapper-layout", type.FullName!);

                var wrapperConstructors = type.Methods.Where(method => method.Name == ".ctor" && !method.IsStatic
                    && method.Visibility == System.Reflection.MethodAttributes.Public && method.GenericParameters.Count == 0
                    && method.Parameters.Count == 1 && method.Parameters[0].ParameterType == @field.FieldType).ToArray();
                if (wrapperConstructors is not { Length: 1 } || !constructorProof(wrapperConstructors[0]))
                    continue;

                if (BoxProbe.Enabled)
                    BoxProbe.Record(method.Name, instruction.Address, "wrapper-constructor",
                        wrapperConstructors[0].UnderlyingPointer.ToString("X"));

                // The address-materialisation pattern, with every producing move a single plain store.
                definitions ??= BuildUniqueDefinitions(graph);
                if (instruction.Operands[RuntimeClassOperandIndex] is not LocalVariable classOperand
                    || !definitions.TryGetValue(classOperand, out var classStore) || classStore is not { OpCode: OpCode.Move }
                    || classStore.NumericConversion is not null || classStore.WidthExtension is not null
                    || classStore.Operands is not { Count: 2 } || classStore.Operands[1] is not TypeAnalysisContext classType
                    || GetRuntimeClassType(classType) != type
                    || instruction.Operands[AddressOperandIndex] is not LocalVariable addressOperand
                    || !definitions.TryGetValue(addressOperand, out var addressStore) || addressStore is not { OpCode: OpCode.Move }
                    || addressStore.NumericConversion is not null || addressStore.WidthExtension is not null
                    || addressStore.Operands is not { Count: 2 } || addressStore.Operands[1] is not AddressOfOperand { Value: LocalVariable sourceLocal }
                    || !ValueTypeStackBufferRecovery.TryGetStackOffset(sourceLocal, out _)
                    || !block.Instructions.Contains(addressStore)
                    || block.Instructions.IndexOf(addressStore) >= block.Instructions.IndexOf(classStore)
                    || block.Instructions.IndexOf(classStore) >= block.Instructions.IndexOf(instruction)
                    || !siteProof(addressStore, classStore, instruction, wrapperResult))
                    continue;

                if (BoxProbe.Enabled)
                    BoxProbe.Record(method.Name, instruction.Address, "wrapper-site", wrapperResult.ToString());

                if (!ReferenceValueProof.Proves(method, wrapperResult, instruction))
                    continue;

                var boxedValue = "boxedValue_" + instruction.Index;
                var boxedLocal = new LocalVariable(boxedValue, new(null, boxedValue, -1), type);
                method.Locals.Add(boxedLocal);
                block.Instructions.Insert(block.Instructions.IndexOf(instruction), new(instruction.Index, OpCode.Call,
                    wrapperConstructors[0], boxedLocal, wrapperResult, "$object-construction"));
                instruction.Operands[PinnedValueOperandIndex] = boxedLocal;
                any = true;
            }
        }

        return any;
    }

    /// <summary>
    /// Types the pinned value of probes whose value local never got a type.
    /// </summary>
    public static bool RunUntypedSlots(MethodAnalysisContext method)
    {
        return Run(method.ControlFlowGraph, method.AppContext.SystemTypes.SystemObjectType, true, BoxProbe.Enabled ? $"{method.DeclaringType?.Name}::{method.Name}" : null);
    }

    internal static bool Run(ISILControlFlowGraph graph, TypeAnalysisContext objectType, bool adoptUntypedSlots = false, string? probeName = null,
        IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill>? frameFills = null, bool frameFillsOnly = false)
    {
        var any = false;
        Dictionary<LocalVariable, Instruction>? definitions = null;
        // Lazily built: the block containing a given call instruction, derived by walking block instruction lists.
        Dictionary<Instruction, List<Instruction>>? containingBlocks = null;

        foreach (var instruction in graph.Instructions)
        {
            if (!TryGetPinnedBoxCall(instruction, adoptUntypedSlots, out var boxedType, out var value, out var adoptedType))
            {
                if (frameFills is { Count: > 0 } && IsBoxHelperCall(instruction))
                {
                    definitions ??= BuildUniqueDefinitions(graph);
                    containingBlocks ??= BuildContainingBlocks(graph);
                    if (TryGetWholeValueFill(instruction, frameFills, definitions, containingBlocks.GetValueOrDefault(instruction), out boxedType, out value))
                    {
                        if (probeName is not null)
                            BoxProbe.Record(probeName, instruction.Address, "run-ok-fill", Describe(value));
                        instruction.Operands = [instruction.Operands[0], instruction.Operands[1], boxedType, value, BoxedValueMarker];
                        if (instruction.Operands[1] is LocalVariable fillReturn && fillReturn.Type is null)
                        {
                            fillReturn.Type = objectType;
                            any = true;
                        }
                        continue;
                    }
                }

                if (probeName is not null)
                {
                    definitions ??= BuildUniqueDefinitions(graph);
                    // Stashed once per call; RecordRunRefusal appends it to the refusal detail.
                    ProbeDefinitions = definitions;
                    ProbeFillWhy = frameFills is not null && IsBoxHelperCall(instruction)
                        ? DescribeFillRefusal(instruction, frameFills, definitions,
                            (containingBlocks ??= BuildContainingBlocks(graph)).GetValueOrDefault(instruction))
                        : null;
                    RecordRunRefusal(probeName, instruction, adoptUntypedSlots);
                }
                continue;
            }

            // The store-consuming pass already confirmed this probe against the real call.
            if (frameFillsOnly)
                continue;

            definitions ??= BuildUniqueDefinitions(graph);

            if (!IsNameableComputation(value, definitions))
            {
                if (probeName is not null)
                    BoxProbe.Record(probeName, instruction.Address,
                        "run-not-nameable" + (adoptUntypedSlots ? "-late" : ""), Describe(value));
                continue;
            }

            if (adoptedType && !CanTakeRuntimeClassAsType((LocalVariable)value!, instruction, graph, definitions))
            {
                if (probeName is not null)
                    BoxProbe.Record(probeName, instruction.Address, "run-cannot-adopt", Describe(value));
                continue;
            }

            if (probeName is not null)
                BoxProbe.Record(probeName, instruction.Address, "run-ok" + (adoptUntypedSlots ? "-late" : ""), Describe(value));

            instruction.Operands = [instruction.Operands[0], instruction.Operands[1], boxedType, value, BoxedValueMarker];
            if (adoptedType)
                ((LocalVariable)value!).Type = boxedType;

            if (instruction.Operands[1] is LocalVariable returnLocal && returnLocal.Type is null)
            {
                returnLocal.Type = objectType;
                any = true;
            }
        }

        return any;
    }

    /// <summary>True for any call to a box helper - il2cpp_value_box / il2cpp_vm_object_box by name. The natural
    /// precondition for one of the recovery paths below; the refusal-probe helpers reuse it.</summary>
    private static bool IsBoxHelperCall(Instruction instruction)
    {
        return instruction.OpCode == OpCode.Call && instruction.Operands.Count >= 4
               && instruction.Operands[0] is string helper && BoxHelpers.Contains(helper);
    }

    /// <summary>Block instruction list per instruction - built once, only when the fill path runs.</summary>
    private static Dictionary<Instruction, List<Instruction>> BuildContainingBlocks(ISILControlFlowGraph graph)
    {
        var map = new Dictionary<Instruction, List<Instruction>>();
        foreach (var block in graph.Blocks)
            foreach (var other in block.Instructions)
                map[other] = block.Instructions;
        return map;
    }

    /// <summary>
    /// Why the fill path declined a box call, for the probe - same walk as <see cref="ValueTypeStackBufferRecovery.FindWholeValueFill"/>,
    /// reported per gate rather than as one bool, because "no block" and "no fill at that offset" mean different work.
    /// </summary>
    private static string DescribeFillRefusal(Instruction instruction, IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill> fills,
        Dictionary<LocalVariable, Instruction> definitions, List<Instruction>? block)
    {
        if (block is null)
            return "no-block";
        var type = GetRuntimeClassType(instruction.Operands[RuntimeClassOperandIndex]);
        if (type is null || !type.IsValueType)
            return "no-class";
        var slot = ResolveAddressedSlot(instruction.Operands[AddressOperandIndex], definitions);
        if (slot is null)
            return "no-slot";
        if (!ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset))
            return "no-offset";
        var size = Cpp2IL.Core.Utils.X64CallingConventionResolver.GetValueTypeSize(type,
            "/_/Cpp2IL.Core/Analysis/BoxedValueRecovery.cs", 372);
        var useIndex = block.IndexOf(instruction);
        var atOffset = 0;
        var sized = 0;
        var intact = 0;
        var onPath = 0;
        foreach (var fill in fills)
        {
            if (fill.Offset != offset)
                continue;
            atOffset++;
            if (fill.Size != size)
                continue;
            sized++;
            if (!fill.Stores.TrueForAll(IsIntactStoreProbe) || fill.Stores[0].Operands.Count != 2)
                continue;
            intact++;
            if (fill.Stores.TrueForAll(store => block.IndexOf(store) is var index && index >= 0 && index < useIndex))
                onPath++;
        }

        if (atOffset == 0)
            return "no-fill-at-offset";
        if (sized == 0)
            return "fill-wrong-size";
        if (intact == 0)
            return "fill-not-intact";
        if (onPath == 0)
            return "fill-off-path";
        return "fill-source:" + DescribeFillSource(fills, offset, size, definitions, block, useIndex, type);
    }

    private static bool IsIntactStoreProbe(Instruction store)
    {
        return store.OpCode == OpCode.Move && store.Operands.Count == 2;
    }

    /// <summary>
    /// Where the path's fill draws its value from - without this the probe can see a fill exists but not the failure
    /// mode, which is what decides between reloading the write alias and proving an observation equivalence.
    /// </summary>
    private static string DescribeFillSource(IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill> fills, int offset, int size,
        Dictionary<LocalVariable, Instruction> definitions, List<Instruction> block, int useIndex, TypeAnalysisContext type)
    {
        foreach (var fill in fills)
        {
            if (fill.Offset != offset || fill.Size != size || fill.Stores[0].Operands.Count != 2
                || !fill.Stores.TrueForAll(store => block.IndexOf(store) is var index && index >= 0 && index < useIndex))
                continue;

            var value = fill.Stores[0].Operands[1];
            if (value is LocalVariable computed && definitions.TryGetValue(computed, out var computation)
                && computation.OpCode == OpCode.Move && computation.Operands.Count == 2)
                value = computation.Operands[1];

            var leaf = value is FieldReference leafLeaf ? $"leaf@{leafLeaf.Offset}/src{fill.SourceOffset}" : $"src{fill.SourceOffset}";
            var writer = fill.SourceOffset == 0
                ? value is FieldReference { Parent: null, Offset: 0, Local: { } local } ? local
                         : value as LocalVariable
                : null;
            var writerState = writer is null ? "-"
                : writer.Type is null ? "untyped" : writer.Type.FullName == type.FullName ? "match" : "is:" + writer.Type.Name;
            return Describe(value) + ":" + leaf + ":ws=" + writerState;
        }

        return "?";
    }

    /// <summary>Deep probe entry point for a declined box call - the STRUCTURED refusal, one record per failed
    /// gate, so a distribution of refusals is countable (the free-text detail is kept inside the record).</summary>
    private static void RecordRunRefusal(string probeName, Instruction instruction, bool late)
    {
        if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 1 || instruction.Operands[0] is not string helper || !BoxHelpers.Contains(helper)) return;
        var suffix = late ? "-late" : "";
        if (instruction.Operands.Count != 5) { BoxProbe.Record(probeName, instruction.Address, "run-unpinned" + suffix, instruction.Operands.Count.ToString()); return; }
        // A recovered call is already marked as boxed - never a refusal.
        if (IsRecoveredBoxCall(instruction)) return;
        var runtimeClass = GetRuntimeClassType(instruction.Operands[RuntimeClassOperandIndex]);
        if (runtimeClass is null) { BoxProbe.Record(probeName, instruction.Address, "run-no-class" + suffix, Describe(instruction.Operands[RuntimeClassOperandIndex])); return; }
        if (!runtimeClass.IsValueType) { BoxProbe.Record(probeName, instruction.Address, "run-class-not-value" + suffix, runtimeClass.FullName ?? "-"); return; }
        var pinned = instruction.Operands[PinnedValueOperandIndex];
        var pinnedType = pinned is LocalVariable localPinned ? localPinned.Type?.FullName
                         : pinned is FieldReference fieldPinned ? fieldPinned.Field.FieldType?.ToString() : null;
        var def = "";
        if (pinned is LocalVariable localDef && ProbeDefinitions is not null && ProbeDefinitions.TryGetValue(localDef, out var defInstruction))
            def = " def=" + defInstruction.OpCode + string.Concat(defInstruction.Operands.Select(o => "|" + Describe(o)));
        BoxProbe.Record(probeName, instruction.Address, "run-type-mismatch" + suffix, runtimeClass.FullName + " <- " + Describe(pinned) + " : " + (pinnedType ?? "null") + def + (ProbeFillWhy is not null ? " fill=" + ProbeFillWhy : ""));
    }

    private static string Describe(object? operand) => operand switch
    {
        null => "null",
        FieldReference fieldReference => "field:" + fieldReference.Field.Name + ":" + (fieldReference.Field.FieldType?.ToString() ?? "?") + "@" + fieldReference.Offset + (fieldReference.Parent is not null ? "/nested" : ""),
        AddressOfOperand addressOf => "addressof:" + Describe(addressOf.Value),
        MemoryOperand => "memory",
        LocalVariable local => "local:" + (local.Type?.Name ?? "untyped"),
        _ => operand.GetType().Name
    };

    /// <summary>The nearest write to the slot before the box call in its own block, as opcode/operand count,
    /// or "none".</summary>
    private static string DescribeStores(IReadOnlyList<Instruction> instructions, int callIndex, LocalVariable slot)
    {
        // Print the one nearest prior write to the slot (or 'none') and its opcode.
        for (var i = callIndex - 1; i >= 0; i--)
        {
            var other = instructions[i];
            if (other.Destination is LocalVariable local && local.Register.Number == slot.Register.Number)
                return other.OpCode + "/" + other.Operands.Count;
        }
        return "none";
    }

    private static string DescribeGraphStores(ISILControlFlowGraph graph, IReadOnlyList<Instruction> ownBlock, LocalVariable slot)
    {
        var count = 0;
        var other = new HashSet<string>();
        foreach (var block in graph.Blocks)
        {
            if (ReferenceEquals(block.Instructions, ownBlock))
                continue;
            foreach (var instruction in block.Instructions)
                if (instruction.Destination is LocalVariable local && local.Register.Number == slot.Register.Number)
                {
                    count++;
                    other.Add(instruction.OpCode + "/" + instruction.Operands.Count);
                }
        }

        var offset = ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var o) ? "@" + o : "@?";
        return "graph:" + count + offset + ":" + (other.Count == 0 ? "-" : string.Join(",", other));
    }

    /// <summary>
    /// A box call whose addressed stack slot is filled as a whole value, in its own block before the call.
    /// </summary>
    private static bool TryGetWholeValueFill(Instruction instruction, IReadOnlyList<ValueTypeStackBufferRecovery.FrameFill> frameFills,
        Dictionary<LocalVariable, Instruction> definitions, List<Instruction>? block, out TypeAnalysisContext? boxedType, out object? value)
    {
        boxedType = null;
        value = null;

        if (block is null || !IsBoxHelperCall(instruction))
            return false;

        var type = GetRuntimeClassType(instruction.Operands[RuntimeClassOperandIndex]);
        if (type is null || !type.IsValueType)
            return false;

        var slot = ResolveAddressedSlot(instruction.Operands[AddressOperandIndex], definitions);
        if (slot is null || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset))
            return false;

        var fill = ValueTypeStackBufferRecovery.FindWholeValueFill(frameFills, offset, type, definitions, block, block.IndexOf(instruction));
        if (fill is null)
            return false;

        boxedType = type;
        value = fill;
        return true;
    }

    internal static bool IsRecoveredBoxCall(Instruction instruction)
    {
        return instruction.OpCode == OpCode.Call && instruction.Operands.Count == 5
               && instruction.Operands[PinnedValueOperandIndex] as string == BoxedValueMarker;
    }

    /// <summary>
    /// A pinned box call whose pinned value matches the boxed class: a number for an integral or enum class, or a
    /// local or field of the class itself. With <paramref name="adoptUntypedSlots"/>, an untyped local boxed as a
    /// small integral class is taken as that class.
    /// </summary>
    private static bool TryGetPinnedBoxCall(Instruction instruction, bool adoptUntypedSlots, out TypeAnalysisContext? boxedType,
        out object? value, out bool adoptedType)
    {
        boxedType = null;
        value = null;
        adoptedType = false;

        if (instruction.OpCode != OpCode.Call || instruction.Operands.Count != 5
            || instruction.Operands[0] is not string helper || !BoxHelpers.Contains(helper))
            return false;

        var type = GetRuntimeClassType(instruction.Operands[RuntimeClassOperandIndex]);
        if (type is null || !type.IsValueType)
            return false;

        var pinned = instruction.Operands[PinnedValueOperandIndex];
        if (pinned.IsNumeric() && IsIntegralOrEnum(type))
        {
            boxedType = type;
            value = pinned;
            return true;
        }

        var pinnedType = pinned switch
        {
            LocalVariable local => local.Type,
            FieldReference fieldReference => fieldReference.Field.FieldType,
            _ => null
        };

        if (adoptUntypedSlots && pinnedType is null && pinned is LocalVariable { Type: null } && IsInt32StackValue(type))
        {
            boxedType = type;
            value = pinned;
            adoptedType = true;
            return true;
        }

        if (pinnedType is null || pinnedType.FullName != type.FullName)
            return false;

        boxedType = type;
        value = pinned;
        return true;
    }

    /// <summary>
    /// Follows up to four plain moves from an address operand to the stack slot it takes the address of.
    /// </summary>
    private static LocalVariable? ResolveAddressedSlot(object? operand, Dictionary<LocalVariable, Instruction> definitions)
    {
        for (var step = 0; step < 4; step++)
        {
            switch (operand)
            {
                case AddressOfOperand { Value: LocalVariable slot }:
                    return slot;
                case LocalVariable local when definitions.TryGetValue(local, out var definition)
                                              && definition.OpCode == OpCode.Move && definition.Operands.Count >= 2:
                    operand = definition.Operands[1];
                    continue;
                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks backwards from a box call to the instruction that last defined the stack slot it reads. A store there is
    /// what stored the value - what the inspection pins as operand slot 4. Gives up at any instruction that is not a
    /// plain move, so a frame variable or a computed value pins not at all.
    /// </summary>
    private static object? FindReachingStore(IReadOnlyList<Instruction> instructions, int callIndex, LocalVariable slot)
    {
        for (var i = callIndex - 1; i >= 0; i--)
        {
            var instruction = instructions[i];

            if (instruction.Destination is not LocalVariable destination || destination.Register.Number != slot.Register.Number)
                continue;

            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
                return null;

            return instruction.Operands[1];
        }

        return null;
    }

    /// <summary>
    /// The RuntimeClass operand is either already typed, for a box helper resolved during analysis, or a typed local
    /// for one resolved afterwards.
    /// </summary>
    private static TypeAnalysisContext? GetRuntimeClassType(object? operand)
    {
        return operand switch
        {
            RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
            LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClassLocal } => runtimeClassLocal.RepresentedType,
            TypeAnalysisContext type => type,
            _ => null
        };
    }

    /// <summary>
    /// Taking the runtime class as the inspection's type is only sound when this call is the slot's only consumer.
    /// The local must be the return value of a non-void call, and no other instruction may read it.
    /// </summary>
    private static bool CanTakeRuntimeClassAsType(LocalVariable local, Instruction call, ISILControlFlowGraph graph, Dictionary<LocalVariable, Instruction> definitions)
    {
        // Only the return value of a call.
        if (!definitions.TryGetValue(local, out var creator) || creator.OpCode != OpCode.Call || creator.Operands.Count < 2
            || creator.Operands[1] != local || creator.Operands[0] is not MethodAnalysisContext { ReturnType.Type: not Il2CppTypeEnum.IL2CPP_TYPE_VOID })
            return false;

        var boxedSlot = ResolveAddressedSlot(call.Operands[AddressOperandIndex], definitions);

        foreach (var other in graph.Instructions)
        {
            if (ReferenceEquals(other, call))
                continue;
            // Writes to the boxed slot itself are not reads of the local.
            if (boxedSlot is not null && other.Destination is LocalVariable destination
                && destination.Register.Number == boxedSlot.Register.Number)
                continue;

            if (Reads(other, local))
                return false;
        }

        return true;
    }

    private static bool Reads(Instruction instruction, LocalVariable local)
    {
        foreach (var operand in instruction.Operands)
        {
            // A destination local appears in Operands as well, and it is a write.
            if (operand == instruction.Destination)
                continue;
            if (Mentions(operand, local))
                return true;
        }

        return false;
    }

    private static bool Mentions(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable other => ReferenceEquals(other, local),
        AddressOfOperand addressOf => Mentions(addressOf.Value, local),
        MemoryOperand memory => Mentions(memory.Base, local) || Mentions(memory.Index, local),
        FieldReference fieldReference => Mentions(fieldReference.Local, local),
        _ => false
    };

    private static bool IsInt32StackValue(TypeAnalysisContext type)
    {
        // An enum counts by its underlying type.
        var semanticType = type;
        if (type.IsEnumType)
            try
            {
                semanticType = type.EnumUnderlyingType ?? type;
            }
            catch
            {
                semanticType = type;
            }

        return semanticType.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
            or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
            or Il2CppTypeEnum.IL2CPP_TYPE_I1
            or Il2CppTypeEnum.IL2CPP_TYPE_U1
            or Il2CppTypeEnum.IL2CPP_TYPE_I2
            or Il2CppTypeEnum.IL2CPP_TYPE_U2
            or Il2CppTypeEnum.IL2CPP_TYPE_I4
            or Il2CppTypeEnum.IL2CPP_TYPE_U4;
    }

    private static bool IsIntegralOrEnum(TypeAnalysisContext type)
    {
        return type.IsEnumType
               || type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
                   or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1
                   or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2
                   or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4
                   or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8;
    }

    /// <summary>
    /// Regeneration needs every definition in the pinned value's backward slice to be a pure register computation
    /// (Move / arithmetic / bitwise / NullCheck / IsInstance). A Phi merges two paths' values and still reads back
    /// to a source, so it's accepted.
    /// </summary>
    private static bool IsNameableComputation(object? value, Dictionary<LocalVariable, Instruction> definitions)
    {
        var worklist = new Stack<object?>();
        var seen = new HashSet<LocalVariable>();
        worklist.Push(value);
        var budget = 64;

        while (worklist.Count > 0)
        {
            if (budget-- <= 0)
                return false;

            switch (worklist.Pop())
            {
                case MemoryOperand:
                    return false;

                case LocalVariable local when seen.Add(local) && definitions.TryGetValue(local, out var instruction) && IsRevivable(instruction):
                    foreach (var source in instruction.SourcesAndConstants)
                        worklist.Push(source);
                    break;
            }
        }

        return true;
    }

    private static bool IsRevivable(Instruction instruction)
    {
        return instruction.Destination is LocalVariable && instruction.OpCode switch
        {
            OpCode.Move or OpCode.Phi or OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide
                or OpCode.Modulo or OpCode.SquareRoot or OpCode.RotateLeft or OpCode.ShiftLeft
                or OpCode.ShiftRight or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Negate
                or OpCode.IsInstance or OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess
                or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual => true,
            _ => false
        };
    }

    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitions(ISILControlFlowGraph graph)
    {
        var result = new Dictionary<LocalVariable, Instruction>();
        var multiple = new HashSet<LocalVariable>();

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable local || multiple.Contains(local))
                continue;

            if (result.ContainsKey(local))
            {
                result.Remove(local);
                multiple.Add(local);
            }
            else
                result.Add(local, instruction);
        }

        return result;
    }

    /// <summary>
    /// Decodes up to <paramref name="count"/> 64-bit x86 instructions at a virtual address from the binary image.
    /// </summary>
    private static List<Iced.Intel.Instruction> DecodeWrapperInstructions(Il2CppBinary binary, ulong address, int count)
    {
        if (address == 0)
            return [];
        var bytes = new List<byte>();
        for (var offset = 0; offset < count * 15; offset++)
        {
            if (!binary.TryMapVirtualAddressToRaw(address + (ulong)offset, out var raw) || raw < 0 || raw >= binary.RawLength)
                break;
            bytes.Add(binary.GetByteAtRawAddress((ulong)raw));
        }

        var decoder = Iced.Intel.Decoder.Create(64, new Iced.Intel.ByteArrayCodeReader(bytes.ToArray()));
        decoder.IP = address;
        var instructions = new List<Iced.Intel.Instruction>();
        for (var index = 0; index < count; index++)
            instructions.Add(decoder.Decode());
        return instructions;
    }
}
