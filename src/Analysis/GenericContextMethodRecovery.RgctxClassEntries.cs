/*
 * Finds memory reads in an ISIL control-flow graph that walk from a hidden MethodInfo to a runtime
 * generic context slot, and replaces each read with the type that slot names. RunClassEntries
 * builds a map of locals written exactly once, then asks ResolveClassEntry about every memory
 * operand. ResolveClassEntry tries three shapes in turn: methodInfo->klass->rgctx_data[i], an
 * entry reached through a method loaded from another slot, and methodInfo->rgctx_data[i].
 * Caller-supplied delegates turn slot indices into types; ResolveRGCTXDataClass,
 * ResolveNestedRGCTXDataClass and ResolveClosedConstructorClassForProof do that lookup against the
 * metadata's RGCTX definitions. Pattern matching follows moves only through that single-definition
 * map, so a local written twice is never traced.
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

/// <summary>
/// Recovers the classes and methods that a shared generic body reads out of its runtime generic
/// context (RGCTX) and rewrites those reads into the resolved type or method contexts.
/// </summary>
public static partial class GenericContextMethodRecovery
{
    /// <summary>
    /// The single class constraint of a generic parameter that a caller-reference return is bound to,
    /// or null when there is none or more than one.
    /// </summary>
    internal static TypeAnalysisContext CallerReferenceClassBound(TypeAnalysisContext type, MethodAnalysisContext context)
    {
        // Only a generic parameter of the caller that is proven to be a reference type can have a
        // bound; anything else yields null at once.
        if (type is not GenericParameterTypeAnalysisContext hidden
            || !IsCallerReferenceReturn(hidden, context))
            return null;

        // Take(2) stops after a second match, so the one-element list pattern succeeds only when
        // exactly one ordinary class bound exists. That bound must also have no generic parameters
        // of its own. For example, constraints {IDisposable, Foo} filter to [Foo] and give Foo,
        // while {Foo, Bar} give two entries and return null.
        return hidden.ConstraintTypes.Where(IsOrdinaryReferenceClassBound).Take(2).ToArray() is [{ GenericParameters.Count: 0 } bound] ? bound : null;
    }

    /// <summary>
    /// Whether a type still mentions a generic parameter or names an enum placeholder.
    /// </summary>
    private static bool IsOpen(TypeAnalysisContext type)
        => MentionsGenericParameter(type) || SharedGenericInstantiation.NamesAnEnumPlaceholder(type, 0);

    /// <summary>
    /// Recurses through generic arguments and through the element type of wrapped types. Any other
    /// type counts as closed, even if it is declared inside a generic type.
    /// </summary>
    private static bool MentionsGenericParameter(TypeAnalysisContext type)
        => type switch
        {
            null => false,
            GenericParameterTypeAnalysisContext => true,
            GenericInstanceTypeAnalysisContext instance => instance.GenericArguments.Any(MentionsGenericParameter),
            WrappedTypeAnalysisContext wrapped => MentionsGenericParameter(wrapped.ElementType),
            _ => false
        };

    /// <summary>
    /// Whether the argument at the given ordinal is the hidden <c>MethodInfo</c> that follows the
    /// declared parameters (and the receiver, for instance methods).
    /// </summary>
    private static bool IsHiddenMethodInfoArgument(MethodAnalysisContext target, int ordinal)
    {
        try
        {
            // The hidden argument sits right after the declared parameters, plus one slot for the
            // receiver of an instance method. A static method with 2 parameters expects it at
            // ordinal 2; an instance method with 2 parameters expects it at ordinal 3. Any
            // exception while reading the method gives false.
            return ordinal == target.Parameters.Count + (target.IsStatic ? 0 : 1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces RGCTX class reads in the graph with the resolved class. A direct move takes the class
    /// as its source; a call argument either takes it directly (for a <c>RuntimeTypeHandle</c>
    /// parameter) or through a synthetic local; nested memory operands are rewritten likewise.
    /// </summary>
    internal static bool RunClassEntries(ISILControlFlowGraph graph, float metadataVersion, bool is32Bit, Func<int, TypeAnalysisContext> resolveRGCTXDataClass, Func<int, TypeAnalysisContext> resolveMethodTableClass = null, Func<int, int, TypeAnalysisContext> resolveNestedClass = null)
    {
        var changed = false;
        // Built once, before any rewrite, so the synthetic locals and setup moves added below
        // never appear in it.
        var definitions = BuildUniqueDefinitionMap(graph);
        // Slot byte offsets are divided by this size to get indices; for example, an addend of 24
        // is slot 3 on 64-bit and slot 6 on 32-bit.
        var pointerSize = is32Bit ? 4 : 8;
        // One counter for the whole graph keeps every synthetic local name unique across all
        // blocks.
        var syntheticLocalId = 0;

        foreach (var block in graph.Blocks)
        {
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var instruction = block.Instructions[i];

                // When a move reads a class entry, the resolved type becomes the move's source and
                // the instruction needs no more work.
                if (instruction.OpCode == OpCode.Move
                    && instruction.Operands.Count >= 2
                    && instruction.Operands[1] is MemoryOperand source
                    && ResolveClassEntry(source, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass) is { } movedClass)
                {
                    instruction.Operands[1] = movedClass;
                    changed = true;
                    continue;
                }

                // Moves that load resolved types into synthetic locals are collected here and
                // inserted just before the current instruction.
                var setupInstructions = new List<Instruction>();
                for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    if (instruction.Operands[operandIndex] is not MemoryOperand memory)
                        continue;

                    // Call arguments start at operand 2, which matches the offset used by
                    // ExpectsRuntimeTypeHandle. Other operands, and arguments that do not resolve,
                    // fall through to the nested rewrite below.
                    if (instruction.OpCode == OpCode.Call && operandIndex >= 2)
                    {
                        var argumentClass = ResolveClassEntry(memory, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass);
                        if (argumentClass != null)
                        {
                            // A RuntimeTypeHandle parameter takes the type context directly as the
                            // operand; any other argument gets a synthetic local that holds the
                            // type.
                            if (ExpectsRuntimeTypeHandle(instruction, operandIndex))
                            {
                                instruction.Operands[operandIndex] = argumentClass;
                                changed = true;
                                continue;
                            }

                            // The id is read for the local's name and then incremented for the
                            // register's name, so both carry the same number.
                            var local = new LocalVariable($"rgctxClass_{syntheticLocalId}", new Register((int?)null, $"rgctx_class_{syntheticLocalId++}", -1), null);
                            setupInstructions.Add(new Instruction(-1, OpCode.Move, new object[] { local, argumentClass }));
                            instruction.Operands[operandIndex] = local;
                            changed = true;
                            continue;
                        }
                    }

                    // A memory operand that is not itself a class entry can still contain one in
                    // its base or index, for example [[entry] + 8]. Each such inner read becomes a
                    // synthetic local.
                    memory.Base = RewriteNestedClassEntry(memory.Base, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass, setupInstructions, ref syntheticLocalId, ref changed);
                    memory.Index = RewriteNestedClassEntry(memory.Index, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass, setupInstructions, ref syntheticLocalId, ref changed);
                    instruction.Operands[operandIndex] = memory;
                }

                if (setupInstructions.Count != 0)
                {
                    // After insertion, index i points at the first setup move. Adding the count
                    // moves i back onto the original instruction, and the loop's i++ then steps
                    // past it; without this the same instruction would be visited again.
                    block.Instructions.InsertRange(i, setupInstructions);
                    i += setupInstructions.Count;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Whether the call operand at the given index feeds a <c>System.RuntimeTypeHandle</c> parameter.
    /// </summary>
    private static bool ExpectsRuntimeTypeHandle(Instruction call, int operandIndex)
    {
        // Only a resolved method context has parameters to check; a raw address target yields
        // false.
        if (call.Operands[0] is not MethodAnalysisContext target)
            return false;

        try
        {
            // Removes the two leading operands and, for instance methods, the receiver. For
            // example, operand 3 of an instance call maps to parameter 0, and operand 2 maps to
            // -1, which is rejected.
            var parameterIndex = operandIndex - 2 - (target.IsStatic ? 0 : 1);
            if (parameterIndex < 0 || parameterIndex >= target.Parameters.Count)
                return false;

            var parameterType = target.Parameters[parameterIndex].ParameterType;
            // The type is recognised by namespace and name only.
            return parameterType != null && parameterType.Namespace == "System" && parameterType.Name == "RuntimeTypeHandle";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks down base and index operands. The first memory operand that resolves is replaced by a
    /// synthetic local and is not searched further. An operand that does not resolve keeps its
    /// identity, and its own children are rewritten in place.
    /// </summary>
    private static object RewriteNestedClassEntry(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, int pointerSize, float metadataVersion, bool is32Bit, Func<int, TypeAnalysisContext> resolveRGCTXDataClass, Func<int, TypeAnalysisContext> resolveMethodTableClass, Func<int, int, TypeAnalysisContext> resolveNestedClass, ICollection<Instruction> setupInstructions, ref int syntheticLocalId, ref bool changed)
    {
        if (operand is not MemoryOperand memory)
            return operand;

        var resolved = ResolveClassEntry(memory, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass);
        if (resolved != null)
        {
            var local = new LocalVariable($"rgctxClass_{syntheticLocalId}", new Register((int?)null, $"rgctx_class_{syntheticLocalId++}", -1), null);
            setupInstructions.Add(new Instruction(-1, OpCode.Move, new object[] { local, resolved }));
            changed = true;
            return local;
        }

        memory.Base = RewriteNestedClassEntry(memory.Base, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass, setupInstructions, ref syntheticLocalId, ref changed);
        memory.Index = RewriteNestedClassEntry(memory.Index, definitions, pointerSize, metadataVersion, is32Bit, resolveRGCTXDataClass, resolveMethodTableClass, resolveNestedClass, setupInstructions, ref syntheticLocalId, ref changed);
        return memory;
    }

    /// <summary>
    /// A method counts as shared when it has its own generic parameters, when its declaring type
    /// has them, or when its declaring type is a generic instance. Any exception gives false.
    /// </summary>
    private static bool IsGenericShared(MethodAnalysisContext method)
    {
        try
        {
            return method.GenericParameters.Count > 0
                   || method.DeclaringType?.GenericParameters is { Count: > 0 }
                   || method.DeclaringType is GenericInstanceTypeAnalysisContext;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The RGCTX entries of the method itself (method table) or of its declaring generic type.
    /// </summary>
    private static Il2CppRGCTXDefinition[] RgctxEntries(MethodAnalysisContext method, bool fromMethodTable)
    {
        // Entries from the method table exist only for shared methods. Otherwise the entries come
        // from the declaring type, after a generic instance is unwrapped to its generic
        // definition.
        if (fromMethodTable)
            return IsGenericShared(method) ? method.Definition?.RgctXs : null;

        var owner = method.DeclaringType is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : method.DeclaringType;
        return owner?.Definition?.RgctXs;
    }

    internal static MethodAnalysisContext ResolveRGCTXDataMethod(MethodAnalysisContext method, int index, bool fromMethodTable = false)
    {
        var entries = RgctxEntries(method, fromMethodTable);
        // Returns null for a missing table, for an index outside it, for a slot that is not a
        // METHOD entry, or when resolution throws.
        if (entries == null || index < 0 || index >= entries.Length)
            return null;

        var entry = entries[index];
        if (entry.type != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD)
            return null;

        try
        {
            return method.AppContext.ResolveContextForMethod(new Cpp2IlMethodRef(entry.MethodSpec));
        }
        catch
        {
            return null;
        }
    }

    private static TypeAnalysisContext ResolveRGCTXDataClass(MethodAnalysisContext method, int index, bool fromMethodTable = false)
    {
        var entries = RgctxEntries(method, fromMethodTable);
        if (entries == null || index < 0 || index >= entries.Length)
            return null;

        // The same bounds checks are repeated inside ResolveRGCTXDataClassFrom; this wrapper only
        // chooses which table to use.
        return ResolveRGCTXDataClassFrom(method, entries, index);
    }

    internal static TypeAnalysisContext ResolveClosedConstructorClass(NativeClosedConstructorProfileContext profile, int slot, bool fromMethodTable)
        => ResolveClosedConstructorClassForProof(profile.Origin, slot, fromMethodTable);

    /// <summary>
    /// The closed class (or array) a certified concrete method reads from an RGCTX slot, instantiated
    /// against the method's own generic arguments. Null when anything about the slot stays open.
    /// </summary>
    internal static TypeAnalysisContext ResolveClosedConstructorClassForProof(ConcreteGenericMethodAnalysisContext method, int slot, bool fromMethodTable)
    {
        // Proceeds only when CertifiedBody reports a non-zero value for this method.
        if (NativeClosedConstructorProfileContext.CertifiedBody(method) == 0ul)
            return null;

        var definition = method.BaseMethodContext;
        // Entries come from the generic definition behind the concrete method, or from that
        // definition's declaring type.
        var entries = fromMethodTable ? definition.Definition?.RgctXs : definition.DeclaringType?.Definition?.RgctXs;

        // The runtime slot is mapped to a definition index by RuntimeDefinitionIndex, using the
        // list of entry kinds and the metadata version. Only CLASS and ARRAY entries are accepted
        // here; TYPE entries give null.
        if (entries == null
            || RuntimeDefinitionIndex(entries.Select(e => e.type).ToArray(), slot, method.AppContext.MetadataVersion) is not { } index
            || entries[index].type is not (Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY))
            return null;

        try
        {
            var entry = entries[index];
            var resolved = Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, entry.Type);
            // The resolved type must pass IsBoundToDefinition against the generic definition
            // before it is instantiated.
            if (!IsBoundToDefinition(definition, resolved))
                return null;

            // Substitutes the concrete method's type and method arguments. A result that still has
            // a generic parameter or names an enum placeholder is rejected, and an ARRAY entry is
            // wrapped as a single-dimension array of the closed type.
            var closed = GenericInstantiation.Instantiate(resolved, method.TypeGenericParameters, method.MethodGenericParameters);
            if (GenericInstantiation.HasAnyGenericParameters(closed) || SharedGenericInstantiation.NamesAnEnumPlaceholder(closed, 0))
                return null;

            return entry.type == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY ? new SzArrayTypeAnalysisContext(closed) : closed;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recognises a read of an RGCTX entry that belongs to a method loaded from another RGCTX entry:
    /// outer entry -> method's klass -> klass's rgctx data -> inner entry.
    /// </summary>
    private static bool TryGetNestedRGCTXDataIndices(MemoryOperand entry, IReadOnlyDictionary<LocalVariable, Instruction> definitions, int pointerSize, float metadataVersion, bool is32Bit, out int outerIndex, out int innerIndex)
    {
        // Both outputs are set first, so every false return leaves them at -1.
        outerIndex = -1;
        innerIndex = -1;

        // Shape: entry = [D + k*ptr], where D is loaded from a class's rgctx data pointer. That
        // class is loaded from [M + klassOffset], and M is a memory read that TryGetRGCTXDataIndex
        // recognises as an outer slot. The outer slot therefore holds a method, and the inner slot
        // belongs to that method's class. The addend must be non-negative and pointer-aligned.
        if (entry.Index != null
            || entry.Scale != 0
            || entry.Addend < 0L
            || entry.Addend % pointerSize != 0L
            || Il2CppMethodInfoUsefulOffsets.GetKlassOffset(metadataVersion, is32Bit) is not { } klassOffset
            || !TryResolveMemory(entry.Base, definitions, out var rgctxDataLoad)
            || !Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)rgctxDataLoad.Addend, metadataVersion, is32Bit)
            || !TryResolveMemory(rgctxDataLoad.Base, definitions, out var klassLoad)
            || klassLoad.Index != null
            || klassLoad.Scale != 0
            || klassLoad.Addend != klassOffset
            || !TryResolveMemory(klassLoad.Base, definitions, out var outerEntry)
            || !TryGetRGCTXDataIndex(outerEntry, definitions, pointerSize, metadataVersion, is32Bit, out outerIndex))
            return false;

        // checked makes an offset whose quotient does not fit an int throw instead of wrapping.
        innerIndex = checked((int)(entry.Addend / pointerSize));
        return true;
    }

    private static TypeAnalysisContext ResolveNestedRGCTXDataClass(MethodAnalysisContext method, int outerIndex, int innerIndex)
    {
        // The outer slot is read from the declaring-type table (fromMethodTable is false) and must
        // be a METHOD entry.
        var outerMethod = ResolveRGCTXDataMethod(method, outerIndex);
        if (outerMethod == null)
            return null;

        var instance = outerMethod.DeclaringType as GenericInstanceTypeAnalysisContext;
        var owner = instance?.GenericType ?? outerMethod.DeclaringType;
        // Inner entries come from the outer method's generic definition and are accepted only if
        // they resolve to an array type.
        var resolved = ResolveRGCTXDataClassFrom(method, owner?.Definition?.RgctXs, innerIndex, true);
        if (resolved == null)
            return null;

        if (instance == null)
            return resolved;

        try
        {
            // Only the instance's type arguments are substituted; no method arguments are
            // supplied.
            return GenericInstantiation.Instantiate(resolved, instance.GenericArguments, Array.Empty<TypeAnalysisContext>());
        }
        catch
        {
            return null;
        }
    }

    internal static bool NamesAType(Il2CppRGCTXDataType type)
        => type is Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE
            or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS
            or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY;

    /// <summary>
    /// With arraysOnly set, an ARRAY entry always passes because it is wrapped as an array. A TYPE
    /// or CLASS entry passes only if its own type resolves to an array.
    /// </summary>
    private static TypeAnalysisContext ResolveRGCTXDataClassFrom(MethodAnalysisContext method, Il2CppRGCTXDefinition[] entries, int index, bool arraysOnly = false)
    {
        if (entries == null || index < 0 || index >= entries.Length)
            return null;

        var entry = entries[index];
        if (!NamesAType(entry.type))
            return null;

        try
        {
            // The app context is reached through the declaring type's assembly. A null anywhere on
            // that path throws and is caught, giving null.
            var resolved = Il2CppTypeToContext.ResolveIl2CppType(method.DeclaringType.DeclaringAssembly.AppContext, entry.Type);
            var result = entry.type == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY ? new SzArrayTypeAnalysisContext(resolved) : resolved;
            var accepted = !arraysOnly || result is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext;
            return accepted ? result : null;
        }
        catch
        {
            return null;
        }
    }

    private static TypeAnalysisContext ResolveClassEntry(MemoryOperand entry, IReadOnlyDictionary<LocalVariable, Instruction> definitions, int pointerSize, float metadataVersion, bool is32Bit, Func<int, TypeAnalysisContext> resolveRGCTXDataClass, Func<int, TypeAnalysisContext> resolveMethodTableClass, Func<int, int, TypeAnalysisContext> resolveNestedClass = null)
    {
        // The shapes are tried in a fixed order and the first non-null type wins. A type-table
        // match whose delegate returns null still falls through to the nested and method-table
        // shapes.
        if (TryGetRGCTXDataIndex(entry, definitions, pointerSize, metadataVersion, is32Bit, out var index)
            && resolveRGCTXDataClass(index) is { } fromType)
            return fromType;

        if (resolveNestedClass != null
            && TryGetNestedRGCTXDataIndices(entry, definitions, pointerSize, metadataVersion, is32Bit, out var outerIndex, out var innerIndex)
            && resolveNestedClass(outerIndex, innerIndex) is { } nested)
            return nested;

        if (resolveMethodTableClass == null || !TryGetMethodRGCTXDataIndex(entry, definitions, pointerSize, metadataVersion, is32Bit, out var methodIndex))
            return null;

        return resolveMethodTableClass(methodIndex);
    }

    /// <summary>
    /// Recognises <c>methodInfo-&gt;rgctx_data[index]</c>.
    /// </summary>
    internal static bool TryGetMethodRGCTXDataIndex(MemoryOperand entry, IReadOnlyDictionary<LocalVariable, Instruction> definitions, int pointerSize, float metadataVersion, bool is32Bit, out int index)
    {
        index = -1;

        // Shape: entry = [D + k*ptr], where D = [M + rgctxDataOffset] and M, after aliases are
        // followed, is a local shown by IsMethodInfo to hold a MethodInfo. The addend must be
        // non-negative and pointer-aligned, and the metadata version must supply the offset.
        if (entry.Index != null
            || entry.Scale != 0
            || entry.Addend < 0L
            || entry.Addend % pointerSize != 0L
            || Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(metadataVersion, is32Bit) is not { } rgctxDataOffset
            || !TryResolveMemory(entry.Base, definitions, out var rgctxDataLoad)
            || rgctxDataLoad.Index != null
            || rgctxDataLoad.Scale != 0
            || rgctxDataLoad.Addend != rgctxDataOffset
            || ResolveAlias(rgctxDataLoad.Base, definitions) is not LocalVariable methodInfo
            || !IsMethodInfo(methodInfo, definitions))
            return false;

        index = checked((int)(entry.Addend / pointerSize));
        return true;
    }

    /// <summary>
    /// Recognises <c>methodInfo-&gt;klass-&gt;rgctx_data[index]</c>.
    /// </summary>
    internal static bool TryGetRGCTXDataIndex(MemoryOperand entry, IReadOnlyDictionary<LocalVariable, Instruction> definitions, int pointerSize, float metadataVersion, bool is32Bit, out int index)
    {
        index = -1;

        // Shape: entry = [D + k*ptr], where D is read at an offset that IsRGCTXDataPtr accepts.
        // D's base is [M + klassOffset] with no index or scale, and M is a MethodInfo local. A
        // version without a known klass offset never matches.
        if (entry.Index != null
            || entry.Scale != 0
            || entry.Addend < 0L
            || entry.Addend % pointerSize != 0L
            || Il2CppMethodInfoUsefulOffsets.GetKlassOffset(metadataVersion, is32Bit) is not { } klassOffset
            || !TryResolveMemory(entry.Base, definitions, out var rgctxDataLoad)
            || !Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)rgctxDataLoad.Addend, metadataVersion, is32Bit)
            || !TryResolveMemory(rgctxDataLoad.Base, definitions, out var klassLoad)
            || klassLoad.Index != null
            || klassLoad.Scale != 0
            || klassLoad.Addend != klassOffset
            || ResolveAlias(klassLoad.Base, definitions) is not LocalVariable methodInfo
            || !IsMethodInfo(methodInfo, definitions))
            return false;

        index = checked((int)(entry.Addend / pointerSize));
        return true;
    }

    private static bool TryResolveMemory(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out MemoryOperand memory)
    {
        // A null operand skips alias resolution and fails the memory test.
        operand = operand == null ? null : ResolveAlias(operand, definitions);
        if (operand is MemoryOperand resolved)
        {
            memory = resolved;
            return true;
        }

        memory = default;
        return false;
    }

    private static bool IsMethodInfo(LocalVariable local, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // A local counts as a MethodInfo if it is flagged as one after copies are unwrapped, or if
        // its single definition moves a method context into it.
        local = UnwrapCopies(definitions, local);
        return local.IsMethodInfo
               || definitions.TryGetValue(local, out var definition)
               && definition.OpCode == OpCode.Move
               && definition.Operands.Count >= 2
               && definition.Operands[1] is MethodAnalysisContext;
    }

    /// <summary>
    /// Maps every local that is written exactly once in the graph to the instruction that writes it.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        // Walks blocks breadth-first. A second write removes the local, and the redefined set
        // stops a third write from adding it back. For example, x written in two blocks ends up
        // absent, so x is never traced.
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var redefined = new HashSet<LocalVariable>();

        foreach (var block in graph.GetBreadthFirstOrder())
        {
            foreach (var instruction in block.Instructions)
            {
                if (instruction.Destination is not LocalVariable destination || redefined.Contains(destination))
                    continue;

                if (definitions.ContainsKey(destination))
                {
                    definitions.Remove(destination);
                    redefined.Add(destination);
                }
                else
                {
                    definitions.Add(destination, instruction);
                }
            }
        }

        return definitions;
    }

    private static LocalVariable UnwrapCopies(IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local)
    {
        var visited = new HashSet<LocalVariable>();
        // The visited set ends the walk on a cycle of copies such as a = b, b = a.
        while (visited.Add(local)
               && definitions.TryGetValue(local, out var definition)
               && definition.OpCode == OpCode.Move
               && definition.Operands.Count >= 2
               && definition.Operands[1] is LocalVariable source)
        {
            local = source;
        }

        return local;
    }

    /// <summary>
    /// Follows local copies to the last local and succeeds only if that local's single definition
    /// moves a memory operand into it.
    /// </summary>
    private static bool TryGetMemorySource(IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local, out MemoryOperand memory)
    {
        local = UnwrapCopies(definitions, local);
        if (definitions.TryGetValue(local, out var definition)
            && definition.OpCode == OpCode.Move
            && definition.Operands.Count >= 2
            && definition.Operands[1] is MemoryOperand source)
        {
            memory = source;
            return true;
        }

        memory = default;
        return false;
    }

    /// <summary>
    /// Follows plain local-to-operand moves back to the original operand.
    /// </summary>
    internal static object ResolveAlias(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Follows any move into a local, so the result can be a memory operand, a type context or
        // a constant. It stops at a non-local, at a local with no unique definition, at a
        // definition that is not a move, or on a cycle.
        var visited = new HashSet<LocalVariable>();
        while (operand is LocalVariable local
               && visited.Add(local)
               && definitions.TryGetValue(local, out var definition)
               && definition.OpCode == OpCode.Move
               && definition.Operands.Count >= 2)
        {
            operand = definition.Operands[1];
        }

        return operand;
    }
}
