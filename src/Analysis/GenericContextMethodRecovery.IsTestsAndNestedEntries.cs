/*
 * Recovers generic meaning in a method's ISIL graph by rewriting instructions in place. Calls to
 * the il2cpp is-instance helpers whose class operand is a generic parameter of this method or its
 * declaring type become IsInstance tests, and their null checks become boolean copies. Operands of
 * calls and object creations that load RGCTX entries are traced back to a slot path, then replaced
 * with the method, array class or type that the path resolves to. Both passes look up writers
 * through a definition map built once per call and return whether anything changed.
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
    /// <summary>
    /// Returns true if at least one is-instance call was rewritten. A copy between locals is
    /// followed as an alias only when pointerCopy returns true for it, so with no predicate only
    /// the call's own result is tracked.
    /// </summary>
    internal static bool RecoverGenericIsTests(ISILControlFlowGraph graph, TypeAnalysisContext booleanType, MethodAnalysisContext context, Func<Instruction, bool>? pointerCopy = null)
    {
        var changedAny = false;
        // Locals missing from this map are never treated as aliases or as compared values below.
        var definitions = BuildUniqueDefinitionMap(graph);

        // The calls are materialised up front, because the loop changes the opcode of calls it
        // rewrites.
        foreach (var call in graph.Instructions.Where(instruction => instruction.OpCode == OpCode.Call && instruction.NumericConversion is null && instruction.WidthExtension is null)
                     .ToArray())
        {
            // The helper's operands are the function name, the result local, the object being
            // tested and the runtime class.
            if (call.Operands is not [string function, LocalVariable result, var testedObject, var runtimeClass] || function is not ("il2cpp_codegen_object_is_inst" or "il2cpp_vm_object_is_inst"))
                continue;

            // Only unmodified type parameters owned by this method or by its declaring type
            // qualify.
            if (IlGenerator.GetRuntimeClassOperandType(runtimeClass) is not GenericParameterTypeAnalysisContext contextTypeParameter || contextTypeParameter.OverrideAttributes.HasValue || (!context.GenericParameters.Contains(contextTypeParameter) && context.DeclaringType?.GenericParameters.Contains(contextTypeParameter) != true))
                continue;

            var contextResults = new HashSet<LocalVariable> { result };
            var aliases = new List<Instruction>();
            var writes = new List<Instruction>();

            bool changed;
            // Repeats until a pass adds no alias, so a chain such as r→a→b is found whatever order
            // the moves appear in. A move counts only if its destination's recorded writer is that
            // move and the source's writer dominates it.
            do
            {
                changed = false;

                foreach (var instruction in graph.Instructions)
                {
                    if (instruction.OpCode is not OpCode.Move || instruction.NumericConversion is not null || instruction.WidthExtension is not null ||
                        instruction.Operands is not [LocalVariable destination, LocalVariable source] ||
                        !contextResults.Contains(source) || pointerCopy?.Invoke(instruction) != true ||
                        !definitions.TryGetValue(destination, out var recordedDestinationWriter) || !ReferenceEquals(recordedDestinationWriter, instruction) ||
                        !definitions.TryGetValue(source, out var sourceWriter) ||
                        !Il2CppAnalysisDependencyGraph.DominatesWithinFunction(graph, sourceWriter, instruction) ||
                        !contextResults.Add(destination))
                        continue;

                    aliases.Add(instruction);
                    changed = true;
                }
            } while (changed);

            // Any use of a tracked result by an instruction that does not write a local, other
            // than the call and the alias moves, blocks the rewrite.
            var consumedElsewhere = contextResults.Any(result => graph.Instructions.Any(instruction => !ReferenceEquals(instruction, call) && !aliases.Contains(instruction) && !writes.Contains(instruction) && instruction.Operands.Any(operand => ReferenceEquals(operand, result)) && !(instruction.Destination is LocalVariable)));

            foreach (var instruction in graph.Instructions)
                for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    // Skips the destination slot of local-writing instructions, the call itself,
                    // operands that are not tracked results, and the source slot of alias moves.
                    if ((operandIndex == 0 && instruction.Destination is LocalVariable) || ReferenceEquals(instruction, call) ||
                        !contextResults.Any(variable => ReferenceEquals(variable, instruction.Operands[operandIndex])) ||
                        (aliases.Contains(instruction) && operandIndex == 1))
                        continue;

                    // A use is allowed only as one side of an equality or inequality against a
                    // null constant, with the other side a tracked result whose writer dominates
                    // the comparison.
                    if (instruction.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual &&
                        instruction.NumericConversion is null && instruction.WidthExtension is null &&
                        instruction.Operands is [LocalVariable, var compared, var comparedTo] &&
                        ((compared is LocalVariable candidateComparison && contextResults.Contains(candidateComparison) && IsNullCheckConstant(comparedTo)) ||
                         (comparedTo is LocalVariable comparisonResult && contextResults.Contains(comparisonResult) && IsNullCheckConstant(compared))) &&
                        instruction.Operands[operandIndex] is LocalVariable comparedVariable &&
                        definitions.TryGetValue(comparedVariable, out var comparedWriter) && Il2CppAnalysisDependencyGraph.DominatesWithinFunction(graph, comparedWriter, instruction))
                    {
                        // A comparison can hold tracked results on both sides, so it is recorded
                        // once.
                        if (!writes.Contains(instruction))
                            writes.Add(instruction);
                        continue;
                    }

                    consumedElsewhere = true;
                }

            // Needs at least one null check and no other use.
            if (consumedElsewhere || writes.Count == 0)
                continue;

            // The result stays at the same local; the type parameter replaces the runtime class
            // operand.
            call.OpCode = OpCode.IsInstance;
            call.Operands = [result, testedObject, contextTypeParameter];

            // Every alias of the result also becomes a boolean, since they all carry the test's
            // outcome.
            foreach (var variable in contextResults)
                variable.Type = booleanType;

            foreach (var comparison in writes.Where(instruction => instruction.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual))
            {
                // Keeps whichever comparison operand is a tracked result, otherwise operand 2. For
                // example, `b = r != 0` becomes `b = r`.
                var retained = comparison.Operands[1] as LocalVariable is { } candidate && contextResults.Contains(candidate) ? candidate : comparison.Operands[2];
                comparison.OpCode = OpCode.Move;
                comparison.Operands = [comparison.Operands[0], retained];
            }

            changedAny = true;
        }

        return changedAny;
    }

    /// <summary>
    /// Recovers whole generic method entries from their RGCTX runtime-type and runtime-method operands.
    /// </summary>
    internal static bool RecoverNestedMethodEntries(ISILControlFlowGraph graph, float version, bool is32Bit, Func<IReadOnlyList<int>, TypeAnalysisContext?> resolve, Func<IReadOnlyList<int>, MethodAnalysisContext?>? resolveMethod = null, MethodAnalysisContext? context = null, Func<ulong, IReadOnlyList<MethodAnalysisContext>>? nativeMethods = null, Func<IReadOnlyList<int>, TypeAnalysisContext?>? resolveArrayClass = null, Func<MethodAnalysisContext, IReadOnlyList<int>, MethodAnalysisContext?>? resolveNamedMethod = null)
    {
        // Only 64-bit binaries with metadata version 31, 31.1 or 108 and a known RGCTX data offset
        // are handled.
        if (is32Bit || version is not (31f or 31.1f or 108f) || Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(version, false) is not { } offset)
            return false;

        var definitions = BuildUniqueDefinitionMap(graph);
        Il2CppAnalysisDependencyGraph.DominatorInfo? dominators = null;
        MethodAnalysisContext? namedRoot = null;
        var changedAny = false;

        foreach (var instruction in graph.Instructions)
            if (instruction.OpCode is OpCode.NewObject or OpCode.Call && instruction.NumericConversion is null && instruction.WidthExtension is null)
            {
                // A call's operand 0 is its target and operand 1 its return local, so arguments
                // start at 2; for NewObject they start at 1.
                var first = instruction.OpCode == OpCode.Call ? 2 : 1;
                for (var operandIndex = first; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    // TryResolve appends slots and may set namedRoot, so both are reset for each
                    // operand.
                    var path = new List<int>();
                    namedRoot = null;
                    if (!TryResolve(instruction.Operands[operandIndex], instruction, path, 0, graph, definitions, dominators, offset, is32Bit, ref namedRoot))
                        continue;

                    // A chain rooted at the hidden MethodInfo must yield at least two slots; a
                    // chain rooted at a named method needs one.
                    if (path.Count < (namedRoot is null ? 2 : 1))
                        continue;

                    // A method is resolved only when the call target is still a raw address.
                    var resolvedMethod = (instruction.Operands[0] is ulong) ? (namedRoot is null ? resolveMethod?.Invoke(path) : resolveNamedMethod!.Invoke(namedRoot, path)) : null;

                    // The operand must sit where the resolved method takes its hidden MethodInfo
                    // argument, the method must be a substituted instantiation, and its native
                    // code must match the call address.
                    if (instruction.Operands[0] is ulong &&
                        resolvedMethod is { } method &&
                        IsHiddenMethodInfoArgument(method, operandIndex - first) &&
                        SubstitutionVerdict(method, context, false) == "substituted" &&
                        MatchesNativeDefinition(method, instruction.Operands[0], nativeMethods))
                    {
                        object? receiver = null;
                        // For a named root, by-ref arguments must have matching element types and
                        // the receiver must be usable or adjustable.
                        if (namedRoot is not null && (!NamedByRefArgumentsMatch(method, instruction, first, context) || !TryNamedReceiver(method, instruction.Operands[first], out receiver)))
                            continue;

                        if (namedRoot is not null && !method.IsStatic)
                            instruction.Operands[first] = receiver!;
                        instruction.Operands[0] = method;
                        // The return local takes the signature's type only when
                        // IsCallerReferenceContainer accepts it.
                        if (instruction.OpCode == OpCode.Call && instruction.Operands[1] is LocalVariable returnValue && IsCallerReferenceContainer(method.ReturnType, context))
                        {
                            returnValue.Type = method.ReturnType;
                            returnValue.TypeFromCallSignature = true;
                        }
                        changedAny = true;
                        // Once the target is resolved, the remaining operands of this instruction
                        // are not examined.
                        break;
                    }

                    // Operand 3 of an is-instance helper is its class; an array class there also
                    // types the result local.
                    if (namedRoot is null && operandIndex == 3 && instruction.OpCode == OpCode.Call && instruction.Operands[0] is "il2cpp_codegen_object_is_inst" or "il2cpp_vm_object_is_inst" && instruction.Operands[1] is LocalVariable array &&
                        resolveArrayClass?.Invoke(path) is SzArrayTypeAnalysisContext arrayType && IsCallerReferenceContainer(arrayType, context))
                    {
                        instruction.Operands[operandIndex] = arrayType;
                        array.Type = arrayType;
                        changedAny = true;
                        continue;
                    }

                    if (namedRoot is null && instruction.OpCode == OpCode.Call && ExpectsRuntimeTypeHandle(instruction, operandIndex) && resolve(path) is { } type)
                    {
                        instruction.Operands[operandIndex] = type;
                        changedAny = true;
                    }
                }
            }

        return changedAny;
    }

    /// <summary>
    /// Returns false when the value cannot act as the receiver of target. Otherwise receiver is
    /// either the value itself or an address of a field inside it.
    /// </summary>
    internal static bool TryNamedReceiver(MethodAnalysisContext target, object value, out object? receiver)
    {
        receiver = value;
        if (target.IsStatic)
            return true;

        // Finds the type the value points to or holds, unwrapping a by-ref local to its element
        // type.
        var actual = value switch
        {
            AddressOfOperand { Value: FieldReference c } => c.Field.FieldType,
            AddressOfOperand { Value: LocalVariable c } => c.Type,
            LocalVariable c => c.Type is ByRefTypeAnalysisContext reference ? reference.ElementType : c.Type,
            _ => null
        };

        if (actual is null || target.DeclaringType is null)
            return false;

        // For the same type, a value-type method needs an address or a by-ref local, while a
        // reference-type method needs a plain local.
        if (ValueTypeStackBufferRecovery.SameSnapshotType(actual, target.DeclaringType))
            return target.DeclaringType.IsValueType ? value is AddressOfOperand || value is LocalVariable { Type: ByRefTypeAnalysisContext } : value is LocalVariable;

        // Otherwise only the address of a struct is adjusted, and only when the struct holds the
        // declaring type.
        if (!actual.IsValueType || !target.DeclaringType.IsValueType || actual.Definition is null || actual.OverrideAttributes.HasValue || value is not AddressOfOperand)
            return false;

        // Exactly one unmodified instance field, declared on this struct at offset 0 and of the
        // target's type, may qualify. For example, `&outer` becomes `&outer.inner` when inner is
        // Outer's first field.
        var records = actual.Fields.Where(field => !field.IsStatic && ReferenceEquals(field.DeclaringType, actual) && field.BackingData is not null && field.OverrideOffset is null && field.OverrideAttributes is null && field.OverrideFieldType is null && field.DefaultOffset == 0 && ValueTypeStackBufferRecovery.SameSnapshotType(field.FieldType, target.DeclaringType)).ToArray();
        if (records.Length != 1)
            return false;

        var record = records[0];
        receiver = value switch
        {
            AddressOfOperand { Value: FieldReference inner } => new AddressOfOperand(new FieldReference(record, inner.Local, inner.Offset, inner)),
            AddressOfOperand { Value: LocalVariable local } => new AddressOfOperand(new FieldReference(record, local, 0, null)),
            _ => null
        };
        return receiver is not null;
    }

    /// <summary>
    /// Only by-ref parameters are checked; each one's element type must match what its argument
    /// points to.
    /// </summary>
    internal static bool NamedByRefArgumentsMatch(MethodAnalysisContext target, Instruction call, int first, MethodAnalysisContext? context)
    {
        for (var parameter = 0; parameter < target.Parameters.Count; parameter++)
            if (target.Parameters[parameter].ParameterType is ByRefTypeAnalysisContext { ElementType: var element } expected)
            {
                // Instance methods take the receiver at first, so with first 2, parameter 1 of an
                // instance method is operand 4.
                var operandIndex = first + (target.IsStatic ? 0 : 1) + parameter;
                if (operandIndex >= call.Operands.Count)
                    return false;

                var actual = call.Operands[operandIndex] switch
                {
                    AddressOfOperand { Value: LocalVariable c } => c.Type,
                    AddressOfOperand { Value: FieldReference c } => c.Field.FieldType,
                    LocalVariable { Type: ByRefTypeAnalysisContext reference } => reference.ElementType,
                    LocalVariable { IsThis: true } and var receiver when context is { IsStatic: false, DeclaringType.IsValueType: true } && ReferenceEquals(receiver.Type, context.DeclaringType) => receiver.Type,
                    LocalVariable { ParameterIndex: >= 0 } and var local => local.ParameterIndex < context?.Parameters.Count && context.Parameters[local.ParameterIndex].ParameterType is ByRefTypeAnalysisContext byRef ? byRef.ElementType : null,
                    _ => null
                };
                if (actual is null || !ValueTypeStackBufferRecovery.SameSnapshotType(actual, element))
                    return false;
            }

        return true;
    }

    private static TypeAnalysisContext? ResolveNestedMethodType(MethodAnalysisContext method, IReadOnlyList<int> path)
    {
        // Yields null when the entry resolves to a method or to nothing.
        return ResolveNestedMethodEntry(method, path, Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE) as TypeAnalysisContext;
    }

    private static object? ResolveNestedMethodEntry(MethodAnalysisContext method, IReadOnlyList<int> path, Il2CppRGCTXDataType kind)
    {
        return ResolveNestedMethodEntry(method, path, kind, (owner, slot) =>
        {
            // RGCTX descriptors come from the generic definition, so a concrete instantiation is
            // mapped to its base method first.
            var descriptors = ((owner as ConcreteGenericMethodAnalysisContext)?.BaseMethodContext ?? owner).Definition?.RgctXs;
            // RuntimeDefinitionIndex turns the runtime slot into a descriptor index, using the
            // descriptor kinds and the metadata version.
            if (descriptors is null || RuntimeDefinitionIndex(descriptors.Select(entry => entry.type).ToArray(), slot, method.AppContext.MetadataVersion) is not { } index)
                return null;

            var descriptor = descriptors[index];
            // A method entry yields a method and no type; type, class and array entries yield a
            // type; other kinds yield null.
            if (descriptor.type == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD)
                return (descriptor.type, (TypeAnalysisContext?)null, method.AppContext.ResolveContextForMethod(new Cpp2IlMethodRef(descriptor.MethodSpec)));

            if (descriptor.type is not (Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY))
                return null;

            return (descriptor.type, Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, descriptor.Type), (MethodAnalysisContext?)null);
        });
    }
}
