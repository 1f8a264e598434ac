/*
 * Narrows the declared type of dereferenced locals in a lifted method to a more derived class when
 * a single definition proves it. Run gathers the instructions that use a local as the base of a
 * memory or field access. For each eligible local it traces the local's unique definition back
 * through copies, phi nodes, field and array-element loads and calls to find the type the value
 * holds. The new type is adopted only when that definition dominates every use, and the type is
 * either assignable to the old one or reconciled with its consumers. Dominance answers come from
 * the method's control-flow graph and are computed lazily, once.
 */
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class DeclaredMemberBaseTypes
{
    /// <summary>
    /// Returns true when at least one local's type was replaced. It returns false when there is no
    /// graph, no dereferenced local, or no local qualifies. Instructions that
    /// FindBlockByInstruction cannot place in a block make every dominance check fail, so their
    /// locals keep their types.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, List<Instruction> instructions)
    {
        var graph = method.ControlFlowGraph;
        if (graph == null)
            return false;

        // Maps each local to the instructions that dereference it, either as a memory operand base
        // or as the owner of a field reference. Plain reads of a local are not recorded.
        var uses = new Dictionary<LocalVariable, List<Instruction>>();
        foreach (var row in instructions)
        {
            foreach (var operand in row.Operands)
                CollectUses(operand, row);
        }

        if (uses.Count == 0)
            return false;

        // These caches are filled only when first needed and are shared by all loop iterations and
        // the local functions below. A method with no qualifying local never builds them.
        Dictionary<LocalVariable, Instruction[]>? definitions = null;
        HashSet<LocalVariable>? addressed = null;
        DominatorInfo? dominance = null;
        bool? closedGraph = null;
        var changed = false;

        foreach (var (local, locationUses) in uses)
        {
            // Only reference-typed locals defined in the body are considered. This, parameters and
            // the return buffer keep their current types.
            if (local.Type == null || local.IsThis || local.ParameterIndex >= 0 || local.IsReturnBuffer || !ClassOrInterface(local.Type))
                continue;

            definitions ??= instructions
                .Where(r => r.Destination is LocalVariable)
                .GroupBy(r => (LocalVariable)r.Destination!)
                .ToDictionary(g => g.Key, g => g.ToArray());

            if (addressed == null)
                addressed = LocalVariables.CollectAddressedLocals(instructions);

            // Succeeds when value is provably the null constant. That holds when its single
            // definition is a plain Move of integer zero, or a copy from another local that itself
            // resolves to zero and whose first definition dominates the copy. Addressed locals
            // fail, as do locals with zero or several definitions. The active set stops cycles of
            // copies.
            bool TryResolveDefinition(LocalVariable value, HashSet<LocalVariable> active)
            {
                if (addressed.Contains(value) || !active.Add(value) || !definitions.TryGetValue(value, out var selectedDefinitions) || selectedDefinitions.Length != 1)
                    return false;

                var definition = selectedDefinitions[0];
                if (definition.OpCode != OpCode.Move ||
                    definition.Operands.Count != 2 ||
                    definition.NumericConversion.HasValue ||
                    definition.WidthExtension.HasValue)
                    return false;

                if (IsZero(definition.Operands[1]))
                    return true;

                return definition.Operands[1] is LocalVariable source &&
                    definitions.TryGetValue(source, out var sourceDefinitions) &&
                    Dominates(sourceDefinitions[0], definition) &&
                    TryResolveDefinition(source, active);
            }

            // Infers the type that value holds at its single definition, or returns null when no
            // type can be proved. The active set holds the locals on the current recursion path,
            // so meeting one again fails and breaks copy or phi cycles.
            TypeAnalysisContext? TryGetEntryType(LocalVariable value, HashSet<LocalVariable> active)
            {
                if (addressed.Contains(value) || !active.Add(value) || !definitions.TryGetValue(value, out var selectedDefinitions) || selectedDefinitions.Length != 1)
                    return null;

                var definition = selectedDefinitions[0];
                TypeAnalysisContext? entryType = null;
                if (definition.OpCode == OpCode.Phi &&
                    !definition.NumericConversion.HasValue &&
                    !definition.WidthExtension.HasValue &&
                    graph.FindBlockByInstruction(definition) is { } phiBlock)
                {
                    // Incoming operand i is paired with predecessor i - 1, so the lists must line
                    // up one to one with the block's distinct predecessors. For example, a block
                    // with two predecessors needs a phi with three operands.
                    var phiPredecessors = definition.PhiPredecessors;
                    if (phiPredecessors != null &&
                        phiPredecessors.Count == definition.Operands.Count - 1 &&
                        phiPredecessors.Count == phiBlock.Predecessors.Count &&
                        phiPredecessors.Distinct().Count() == phiPredecessors.Count &&
                        phiPredecessors.All(phiBlock.Predecessors.Contains))
                    {
                        var valid = true;
                        for (var i = 1; i < definition.Operands.Count; i++)
                        {
                            var operand = definition.Operands[i];
                            if (operand is LocalVariable variable)
                            {
                                if (!definitions.TryGetValue(variable, out var variableDefinitions) ||
                                    graph.FindBlockByInstruction(variableDefinitions[0]) is not { } variableBlock)
                                {
                                    valid = false;
                                    break;
                                }

                                // The incoming value must be available on its edge: defined either
                                // in the predecessor block itself or in a block that dominates it.
                                var edgeSource = phiPredecessors[i - 1];
                                if (!IsClosedGraph() ||
                                    (dominance ??= DominatorInfo.ForDominanceQueries(graph)) == null ||
                                    (!ReferenceEquals(variableBlock, edgeSource) && !dominance.Dominates(variableBlock, edgeSource)))
                                {
                                    valid = false;
                                    break;
                                }

                                // Null inputs do not constrain the type. Only non-null inputs
                                // vote, and they must all give the same snapshot type.
                                if (TryResolveDefinition(variable, [])) continue;

                                var entryResult = TryGetEntryType(variable, active);
                                if (entryResult == null ||
                                    (entryType != null && !ValueTypeStackBufferRecovery.SameSnapshotType(entryType, entryResult)))
                                {
                                    valid = false;
                                    break;
                                }

                                entryType = entryResult;
                            }
                            else if (!IsZero(operand))
                            {
                                valid = false;
                                break;
                            }
                        }

                        // If any input was rejected, nothing is inferred. If every input was null,
                        // entryType also stays null.
                        if (!valid)
                            entryType = null;
                    }
                }
                else if (definition.OpCode == OpCode.Move &&
                         definition.Operands.Count == 2 &&
                         !definition.NumericConversion.HasValue &&
                         !definition.WidthExtension.HasValue)
                {
                    // A pointer-sized field load yields the field's declared type. It is skipped
                    // when an override type is set on the field or on its generic base field.
                    if (definition.Operands[1] is FieldReference { Field.OverrideFieldType: null } field &&
                        field.Field is not ConcreteGenericFieldAnalysisContext { BaseFieldContext.OverrideFieldType: not null } &&
                        (field.Origin?.ValueSize ?? field.NativeWidth) == method.AppContext.Binary.PointerSizeBytes)
                    {
                        entryType = field.Field.FieldType;
                    }
                    else if (definition.Operands[1] is MemoryOperand { ValueSize: var valueSize2, Addend: var addend, Base: LocalVariable memoryBase, Index: var memoryIndex, Scale: var memoryScale } &&
                        valueSize2 == method.AppContext.Binary.PointerSizeBytes &&
                        addend >= Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary) &&
                        (addend - Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary)) % method.AppContext.Binary.PointerSizeBytes == 0 &&
                        (memoryIndex == null || memoryScale == method.AppContext.Binary.PointerSizeBytes) &&
                        definitions.TryGetValue(memoryBase, out var baseDefinitions) &&
                        Dominates(baseDefinitions[0], definition) &&
                        TryGetEntryType(memoryBase, active) is SzArrayTypeAnalysisContext { ElementType: var elementType })
                    {
                        // This case is an array element load. The addend must fall on a
                        // pointer-sized slot past the array's first-item offset; with 8-byte
                        // pointers, first-item offset + 16 is slot 2. Any index must be scaled by
                        // the pointer size, and the base must itself resolve to an SzArray.
                        entryType = elementType;
                    }
                    else if (definition.Operands[1] is LocalVariable copiedSource &&
                             definitions.TryGetValue(copiedSource, out var copiedDefinitions) &&
                             Dominates(copiedDefinitions[0], definition))
                    {
                        // A plain copy takes the source's type, provided the source's first
                        // definition dominates the copy.
                        entryType = TryGetEntryType(copiedSource, active);
                    }
                }
                else if (definition.OpCode == OpCode.Call &&
                         definition.Operands.Count > 1 &&
                         definition.Operands[0] is MethodAnalysisContext { OverrideReturnType: null } called &&
                         called is not ConcreteGenericMethodAnalysisContext { BaseMethodContext.OverrideReturnType: not null } &&
                         called.Name != ".cctor" &&
                         (called.Name != ".ctor" || definition.Operands.Contains("$object-construction")))
                {
                    // A call gives its return type. Static constructors, constructors without the
                    // object-construction marker, and methods whose return type is overridden
                    // directly or on their generic base give nothing.
                    entryType = LocalVariables.GetCallReturnType(called, definition);
                }

                // Removing the local lets another branch of the caller's walk visit it again. The
                // early returns above never added it, or found it already present.
                active.Remove(value);

                return entryType;
            }

            var entryType = TryGetEntryType(local, []);

            // The new type must be a concrete class that differs from the current one. The local's
            // definition must also dominate every dereference, so each use sees the inferred
            // value.
            if (entryType == null ||
                !Class(entryType) ||
                ValueTypeStackBufferRecovery.SameSnapshotType(entryType, local.Type) ||
                locationUses.Any(use => !Dominates(definitions[local][0], use)))
                continue;

            // A type outside the current type's hierarchy is kept only if TryReconcile accepts it.
            // TryReconcile receives the same definitions map and dominance check.
            if (!entryType.IsAssignableTo(local.Type) &&
                !DeclaredMemberConsumerTypes.TryReconcile(method, instructions, local, entryType, definitions[local][0], definitions, Dominates))
                continue;

            local.Type = entryType;
            changed = true;

            // The loop iteration ends here. Dominates is declared inside the loop body so it can
            // share graph and the dominance cache.
            continue;

            // True when definition runs before use on every path. Within one block this means a
            // strictly smaller index. Across blocks it means block dominance, which is only
            // queried on a closed graph.
            bool Dominates(Instruction definition, Instruction use)
            {
                var entryBlock = graph.FindBlockByInstruction(definition);
                var useBlock = graph.FindBlockByInstruction(use);
                if (entryBlock == null || useBlock == null)
                    return false;

                if (ReferenceEquals(entryBlock, useBlock))
                    return entryBlock.Instructions.IndexOf(definition) < entryBlock.Instructions.IndexOf(use);

                if (!IsClosedGraph())
                    return false;

                return (dominance ??= DominatorInfo.ForDominanceQueries(graph)) != null && dominance.Dominates(entryBlock, useBlock);
            }
        }

        return changed;

        // Records row against each local dereferenced by operand, unwrapping address-of operands
        // first. The recursive calls on Base and Index match no case when these are plain locals.
        void CollectUses(object? operand, Instruction row)
        {
            switch (operand)
            {
                case MemoryOperand memory:
                    if (memory.Base is LocalVariable memoryBase)
                    {
                        if (!uses.TryGetValue(memoryBase, out var memoryBaseUses))
                            uses[memoryBase] = memoryBaseUses = [];
                        memoryBaseUses.Add(row);
                    }

                    CollectUses(memory.Base, row);
                    CollectUses(memory.Index, row);
                    break;
                case FieldReference { Local: { } fieldBase }:
                    if (!uses.TryGetValue(fieldBase, out var fieldBaseUses))
                        uses[fieldBase] = fieldBaseUses = [];
                    fieldBaseUses.Add(row);
                    break;
                case AddressOfOperand addr:
                    CollectUses(addr.Value, row);
                    break;
            }
        }

        // Checks once, and caches, that every predecessor and successor edge stays inside the
        // graph and is mirrored on the other end. Cross-block dominance is refused when this
        // fails.
        bool IsClosedGraph()
        {
            if (closedGraph.HasValue)
                return closedGraph.Value;

            var blocks = new HashSet<Block>(graph.Blocks);
            closedGraph = graph.Blocks.All(block =>
                block.Predecessors.All(p => blocks.Contains(p) && p.Successors.Contains(block)) &&
                block.Successors.All(s => blocks.Contains(s) && s.Predecessors.Contains(block)));

            return closedGraph.Value;
        }
    }

    /// <summary>
    /// Only boxed int, long and ulong zeros count. Zero of another integral type, such as uint, is
    /// not treated as null.
    /// </summary>
    private static bool IsZero(object? value) => value is int and 0 || value is long and 0L || value is ulong and 0UL;

    /// <summary>
    /// Interfaces are excluded as an inferred type, though locals declared with an interface type
    /// may still be narrowed to a class.
    /// </summary>
    private static bool Class(TypeAnalysisContext type) => ClassOrInterface(type) && !type.IsInterface;

    /// <summary>
    /// Accepts reference types that are not wrapped types, generic parameters or runtime-class
    /// types, and have no open generic parameters. The type must also be either a generic instance
    /// or a non-generic definition.
    /// </summary>
    private static bool ClassOrInterface(TypeAnalysisContext type) => !type.IsValueType && type is not (WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext or RuntimeClassTypeAnalysisContext)
                                                           && !type.HasAnyGenericParameters() && (type is GenericInstanceTypeAnalysisContext || type.GenericParameters.Count == 0);
}
