/*
 * Recovers meaning from generic shared code. It follows chains of RGCTX entries to the type or
 * method they yield. It rewrites a class-pointer equality test against a sealed type into an
 * instance test where a dominating null test guards the field. It turns reads through a generic
 * instance's static data pointer into reads of the concrete static field. The graph passes change
 * the graph in place and report whether anything changed, and the fixed-static pass only follows
 * unique definitions that dominate their use. The last two methods map a runtime RGCTX slot back
 * to its metadata row, where some entries take two rows, and read the static field named after
 * such a pair.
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
    /// Walks path one entry per step. Each step but the last must give a method, which becomes the
    /// context for the next step, and the last step gives the result. Every type is instantiated
    /// with the current context's type and method arguments, so an entry read in a shared body
    /// comes out concrete. An empty path returns the method itself when kind is METHOD and null
    /// otherwise.
    /// </summary>
    internal static object? ResolveNestedMethodEntry(MethodAnalysisContext method, IReadOnlyList<int> path, Il2CppRGCTXDataType kind,
        Func<MethodAnalysisContext, int, (Il2CppRGCTXDataType Kind, TypeAnalysisContext? Type, MethodAnalysisContext? Method)?> entryAt)
    {
        try
        {
            var current = method;
            for (var i = 0; i < path.Count; i++)
            {
                var concrete = current as ConcreteGenericMethodAnalysisContext;
                var declaring = concrete?.BaseMethodContext ?? current;

                // A context that is neither generic-shared nor declares generic parameters has no
                // RGCTX entries to follow.
                if (!IsGenericShared(current) && declaring.GenericParameters.Count == 0)
                    return null;

                var entry = entryAt(current, path[i]);

                if (!entry.HasValue)
                    return null;

                // Type arguments live at the declaring class and method arguments at the method.
                IReadOnlyList<TypeAnalysisContext> typeArguments = concrete?.TypeGenericParameters ?? declaring.DeclaringType.GenericParameters;
                IReadOnlyList<TypeAnalysisContext> methodArguments = concrete?.MethodGenericParameters ?? declaring.GenericParameters;

                // A METHOD request skips this branch even at the last step, so its last entry is
                // followed like the others and returned after the loop.
                if (i == path.Count - 1 && kind != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD)
                {
                    // A CLASS request also accepts an ARRAY entry, whose type is then wrapped in a
                    // single-dimension array below.
                    if (entry.Value.Kind != kind && !(kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS && entry.Value.Kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY))
                        return null;

                    if (entry.Value.Type == null)
                        return null;

                    var leaf = entry.Value.Type;
                    if (entry.Value.Kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY)
                    {
                        leaf = new SzArrayTypeAnalysisContext(leaf);
                    }

                    return GenericInstantiation.Instantiate(leaf, typeArguments, methodArguments);
                }
                
                if (entry.Value.Kind != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD || entry.Value.Method == null)
                    return null;

                var next = entry.Value.Method;
                if (next is ConcreteGenericMethodAnalysisContext driven)
                {
                    if (driven.IsPartialInstantiation)
                        return null;

                    // The inner method's own arguments may name the outer context's parameters, so
                    // they are rebuilt against it. A partial instantiation would leave some of
                    // them unresolved, so it is refused above.
                    next = new ConcreteGenericMethodAnalysisContext(driven.BaseMethodContext,
                        driven.TypeGenericParameters.Select(t => GenericInstantiation.Instantiate(t, typeArguments, methodArguments)),
                        driven.MethodGenericParameters.Select(t => GenericInstantiation.Instantiate(t, typeArguments, methodArguments)));
                }

                current = next;
            }

            return kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD ? current : null;
        }
        catch
        {
            // Decoding a candidate path must never take down the candidate's own analysis.
            return null;
        }
    }

    /// <summary>
    /// Rewrites a check that compares the first eight bytes of a field's object with a sealed class
    /// into an IsInstance test of that field. For a sealed, non-generic class and a non-null
    /// object, class-pointer equality and an instance test agree. The rewrite therefore only
    /// happens where the block is entered solely through the non-null branch of a preceding test of
    /// that field against null.
    /// </summary>
    internal static bool RecoverFieldClassChecks(ISILControlFlowGraph graph, TypeAnalysisContext booleanType)
    {
        var changed = false;
        var serial = 0;
        foreach (var block in graph.Blocks)
        {
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var check = block.Instructions[i];

                if (check.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual)
                    || check.NumericConversion.HasValue || check.WidthExtension.HasValue
                    || check.Operands is not [LocalVariable owner, var left, var right])
                    continue;

                // One side must be a plain 8-byte load at offset 0 through the field, and the
                // other the type being compared.
                var memory = (left as MemoryOperand?) ?? (right as MemoryOperand?);
                var nullType = left as TypeAnalysisContext ?? right as TypeAnalysisContext;
                FieldReference? instance;

                if (!(memory != null && (instance = memory.Value.Base as FieldReference) != null
                    && memory.Value.Index == null && memory.Value.Scale == 0 && memory.Value.Addend == 0L
                    && memory.Value.ValueSize == sizeof(long) && nullType is { IsSealed: true, IsInterface: false }
                    && nullType is not ReferencedTypeAnalysisContext && nullType.GenericParameters.Count == 0)
                    || instance.Field.FieldType.IsValueType)
                    continue;

                // The proof depends on the field's exact runtime class.
                if (instance.Field.FieldType is RuntimeClassTypeAnalysisContext or GenericParameterTypeAnalysisContext
                    or PointerTypeAnalysisContext or ByRefTypeAnalysisContext)
                    continue;

                // Every entry into this block must establish the same original type test.
                if (block.Predecessors is not [var dominator])
                    continue;
                // The lone predecessor must end in a two-way conditional jump whose flag is set by
                // the instruction just before it, with comments skipped.
                if (dominator.Successors.Count != 2)
                    continue;

                var condition = dominator.Instructions.LastOrDefault(candidate => candidate.OpCode != OpCode.Comment);
                if (condition is not { OpCode: OpCode.ConditionalJump, Operands: [Block target, LocalVariable flag] })
                    continue;

                var establishing = dominator.Instructions.Take(dominator.Instructions.IndexOf(condition)).Where(candidate => candidate.OpCode != OpCode.Comment).ToArray().LastOrDefault();
                if (establishing is not { Operands: [LocalVariable established, var originalLeft, var originalRight] }
                    || !ReferenceEquals(established, flag) || establishing.NumericConversion.HasValue || establishing.WidthExtension.HasValue
                    || establishing.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
                    continue;

                if (!((IsInstanceOperand(originalLeft, instance) && IsNullOperand(originalRight))
                      || (IsInstanceOperand(originalRight, instance) && IsNullOperand(originalLeft))))
                    continue;

                // The comparison only keeps its meaning when the edge into this block is the very edge the original
                // test accepted.
                var acceptingNull = establishing.OpCode == OpCode.CheckNotEqual;
                // With CheckNotEqual (field != null) the block must be the jump target, and with
                // CheckEqual it must be the fall-through. In both cases the block runs only with
                // the field non-null.
                if (acceptingNull ? !ReferenceEquals(target, block) : ReferenceEquals(target, block))
                    continue;

                // A write to the field earlier in this block would make the dominating null test
                // say nothing about the value compared here.
                if (block.Instructions.Take(i).Any(prior => prior.Destination == instance))
                    continue;

                var proof = new LocalVariable("rgctxSealed_" + serial, new Register(null, "rgctx_sealed_" + serial++, -1), null) { Type = booleanType };
                // Inserting before the check moves the check one row down, so i is bumped to keep
                // pointing at it.
                block.Instructions.Insert(i++, new Instruction(-1, OpCode.IsInstance, proof, instance, nullType));
                // Class equality becomes "proof is not zero" and inequality becomes "proof is
                // zero", so the check keeps its sense with the proof as a 0/1 value.
                check.OpCode = check.OpCode == OpCode.CheckEqual ? OpCode.CheckNotEqual : OpCode.CheckEqual;
                check.Operands = [owner, proof, 0];
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Replaces a memory operand read from a generic instance's static data with the concrete
    /// static field it names. The read must be [address + Addend], where address comes from a
    /// dominating unique definition. That definition loads the 8 bytes at staticDataOffset of a
    /// receiver that traces back to a generic instance type.
    /// </summary>
    internal static bool RecoverFixedStaticReads(ISILControlFlowGraph graph, Func<ulong, bool> returnsClass, long staticDataOffset = 184L, IReadOnlyDictionary<LocalVariable, GenericInstanceTypeAnalysisContext>? provenOwners = null)
    {
        var definitions = BuildUniqueDefinitionMap(graph);
        BlockDominators? dominators = null;
        var changed = false;

        // Follows a receiver's definition chain through copies and class-returning helper calls to
        // a generic instance type. It stops at cycles (visited), at conversions and at definitions
        // that do not dominate their use. A Phi yields an owner only when provenOwners already
        // lists it.
        GenericInstanceTypeAnalysisContext? ProvenGenericInstance(LocalVariable local, Instruction use, HashSet<LocalVariable> visited,
            ref Dictionary<LocalVariable, Instruction> definitions, ref BlockDominators? dominators, IReadOnlyDictionary<LocalVariable, GenericInstanceTypeAnalysisContext>? proven)
        {
            // dominators is passed by ref, so any value Dominates assigns to it is kept for later
            // calls instead of being rebuilt.
            if (!visited.Add(local) || !definitions.TryGetValue(local, out var definition) || definition.CarriesASpellableConversion
                || ReferenceEquals(definition, use) || !Dominates(graph, definition, use, ref dominators))
                return null;
            if (definition.OpCode == OpCode.Phi && proven != null && proven.TryGetValue(local, out var owner))
                return owner;
            return definition switch
            {
                { OpCode: OpCode.Move, Operands: [_, GenericInstanceTypeAnalysisContext copied] } => copied,
                { OpCode: OpCode.Move, Operands: [_, LocalVariable copiedLocal] } => ProvenGenericInstance(copiedLocal, definition, visited, ref definitions, ref dominators, proven),
                { OpCode: OpCode.Call, Operands: [ulong helper, _, LocalVariable returned, ..] } when returnsClass(helper)
                    => ProvenGenericInstance(returned, definition, visited, ref definitions, ref dominators, proven),
                _ => null
            };
        }

        // A call argument is rewritten only when the field's type is exactly the parameter type.
        // For an instance method, argument 0 is the receiver and must be the declaring reference
        // type. Later arguments shift down by one, so argument 1 is parameter 0.
        bool ExactArgument(Instruction call, int argument, TypeAnalysisContext type)
        {
            var method = (MethodAnalysisContext)call.Operands[0];
            if (!method.IsStatic && argument == 0)
            {
                var declaring = method.DeclaringType;
                return declaring is { IsValueType: false } && ReferenceEquals(declaring, type);
            }

            var parameter = argument - (method.IsStatic ? 0 : 1);
            return parameter >= 0 && parameter < method.Parameters.Count && ReferenceEquals(method.Parameters[parameter].ParameterType, type);
        }

        foreach (var instruction in graph.Instructions)
        {
            // Chooses the first operand inspected: 0 for Return, the source 1 for Move, and for a
            // call to a known method its first argument. That is 2 after a Call's first two
            // operands and 1 after a CallVoid's method.
            var first = instruction.OpCode == OpCode.Return ? 0
                : instruction.OpCode == OpCode.Move ? 1
                : instruction.Operands.FirstOrDefault() is MethodAnalysisContext ? instruction.OpCode == OpCode.Call ? 2
                : instruction.OpCode == OpCode.CallVoid ? 1 : -1 : -1;
            if (first < 0)
                continue;

            // Only calls scan every later operand; Return and Move look at the single operand at
            // first.
            var end = instruction.OpCode is OpCode.Call or OpCode.CallVoid ? instruction.Operands.Count : first + 1;
            for (var argument = first; argument < end; argument++)
            {
                if (argument < 0 || instruction.Operands.Count <= argument || instruction.CarriesASpellableConversion)
                    continue;
                if (instruction.Operands[argument] is not MemoryOperand memory || memory.Base is not LocalVariable address
                    || memory.Index != null || memory.Scale != 0 || !definitions.TryGetValue(address, out var definition)
                    || !Dominates(graph, definition, instruction, ref dominators)
                    || definition is not { OpCode: OpCode.Move, CarriesASpellableConversion: false }
                    || definition.Operands is not [_, MemoryOperand dataMemory]
                    || dataMemory.Base is not LocalVariable receiver || dataMemory.Index != null || dataMemory.Scale != 0
                    || dataMemory.ValueSize != sizeof(long) || dataMemory.Addend != staticDataOffset)
                    continue;

                // Each operand starts with a fresh visited set, so one failed trace does not block
                // another.
                var owner = ProvenGenericInstance(receiver, definition, new HashSet<LocalVariable>(), ref definitions, ref dominators, provenOwners);
                if (owner == null)
                    continue;

                // Tries three layout sources in order and takes the first that gives a layout.
                var layout = GenericFieldLayout.StaticLayoutOf(owner) ?? OwnGenericStaticInitializerRecovery.ReferenceFields(owner, false)
                    ?? InvariantGenericStaticLayout.ReferenceParameterStorage(owner);
                if (layout == null)
                    continue;
                // Exactly one placement must match both offset and width; none or several leave
                // the read as it is.
                var matches = layout.Where(p => p.Offset == memory.Addend && p.Size == memory.ValueSize).ToArray();
                if (matches.Length != 1)
                    continue;

                var placement = matches[0];
                var concrete = placement.DefinitionField.MakeConcreteGenericField(owner.GenericArguments);
                // A field with overridden attributes, type or offset is skipped. So is one whose
                // type differs from a Move destination that is already typed, or from the exact
                // parameter type. This keeps an existing type from being contradicted.
                if (concrete.OverrideAttributes.HasValue || concrete.OverrideFieldType != null || concrete.OverrideOffset.HasValue
                    || (instruction.OpCode == OpCode.Move && instruction.Destination is LocalVariable moveDestination
                        && moveDestination.Type != null && !ReferenceEquals(moveDestination.Type, concrete.FieldType))
                    || (instruction.OpCode is OpCode.Call or OpCode.CallVoid && !ExactArgument(instruction, argument - first, concrete.FieldType)))
                    continue;

                instruction.Operands[argument] = concrete;
                instruction.PreservesReadTiming = true;
                if (instruction.OpCode == OpCode.Move && instruction.Destination is LocalVariable typedDestination)
                    typedDestination.Type = concrete.FieldType;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Finds the static field named by an RGCTX slot of a fully shared generic method body. It
    /// applies only when this method's code is the fully shared body chosen for the definition's
    /// instantiations. The slot is mapped with the version-108 layout and must land on a
    /// RUNTIME_METHOD_INFO row. That row's type must resolve to a generic instance, and the next
    /// row's TypeIndex gives the field's ordinal.
    /// </summary>
    private static FieldAnalysisContext? ResolveRuntimeOffsetField(MethodAnalysisContext method, int slot)
    {
        var definition = method.Definition;
        if (definition == null || !GenericMethodBodySelection.HasInvariantMethodAbi(definition)
            || !method.AppContext.Binary.ConcreteGenericMethods.TryGetValue(definition, out var references)
            || GenericMethodBodySelection.FullySharedBody(definition, references) != method.UnderlyingPointer)
            return null;

        var rows = RgctxEntries(method, true);

        if (rows == null)
            return null;
        var index = RuntimeDefinitionIndex(rows.Select(entry => entry.type).ToArray(), slot, 108f);
        if (index == null || rows[index.Value].type != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_RUNTIME_METHOD_INFO)
            return null;

        try
        {
            // index + 1 exists because RuntimeDefinitionIndex only accepts a RUNTIME_METHOD_INFO
            // followed by its METHOD_INFO_OFFSET row. Any exception while resolving the type or
            // field yields null.
            return Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, rows[index.Value].Type) is GenericInstanceTypeAnalysisContext generic
                ? StaticFieldAtOrdinal(generic, rows[index.Value + 1].TypeIndex) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps a runtime RGCTX slot to the index of its metadata row. Before version 108 the two are
    /// the same, as long as the slot is in range. From 108 on, a CONSTRAINED row is followed by a
    /// METHOD_INFO row and a RUNTIME_METHOD_INFO row by a METHOD_INFO_OFFSET row, and each pair
    /// takes one slot. Example: kinds [TYPE, CONSTRAINED, METHOD_INFO, CLASS] with slot 2 give TYPE
    /// slot 0, the pair slot 1 and CLASS slot 2, so the result is row 3.
    /// </summary>
    internal static int? RuntimeDefinitionIndex(IReadOnlyList<Il2CppRGCTXDataType> kinds, int slot, float version)
    {
        if (slot < 0)
            return null;
        if (version < 108f)
            return slot < kinds.Count ? slot : null;

        int? metadataHandleIndex = null;
        for (int cursor = 0, runtimeIndex = 0; cursor < kinds.Count; cursor++, runtimeIndex++)
        {
            var kind = kinds[cursor];
            // A kind outside TYPE through METHOD_INFO_OFFSET in enum order, or a header kind
            // standing alone, rejects the whole table even after the slot was found. A slot past
            // the last entry also returns null.
            if (kind is < Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE or > Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD_INFO_OFFSET
                or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD_INFO or Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD_INFO_OFFSET)
                return null;
            if (runtimeIndex == slot)
                metadataHandleIndex = cursor;
            // The ++cursor here plus the loop's own step skips the header row, while runtimeIndex
            // advances only once.
            if (kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CONSTRAINED || kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_RUNTIME_METHOD_INFO)
            {
                var headerKind = kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CONSTRAINED ? Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD_INFO : Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD_INFO_OFFSET;
                if (++cursor >= kinds.Count || kinds[cursor] != headerKind)
                    return null;
            }
        }
        return metadataHandleIndex;
    }
}
