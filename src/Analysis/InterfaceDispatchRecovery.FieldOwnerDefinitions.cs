/*
 * Decides whether a field access's owner local can be proved to hold an object whose type declares
 * or inherits the field, and reports where a local's definitions sit relative to a search block
 * and a call site. DominatesFieldOwnerDefinition walks the owner back through plain register moves
 * until it reaches an allocation, a parameterless constructor, `this` or a parameter, using
 * ExactOwnerValue to resolve the allocated type. Each hop must precede the use in block order or
 * dominate it, and must pass NoPossibleStaleOwnerWrite, which rejects paths where a call could
 * overwrite a volatile register. Origin and RequiredDefinitionBarrier share a
 * DefinitionOriginContext and name the first misplaced definition they find, while ReferencesLocal
 * and VisitLocals search operand trees for locals.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Returns true only when the owner's exact type is proved at `use` and that type, or one of
    /// its base types, is the field's declaring type. Any step that cannot be proved returns false.
    /// </summary>
    static bool DominatesFieldOwnerDefinition(FieldReference reference, Instruction use, ref FieldOwnerRecoveryContext context)
    {
        // Static-rooted references have no owner instance to check.
        if (reference.IsStaticRooted)
            return true;
        var owner = reference.Local;
        if (owner == null)
            return false;
        var resolved = false;
        TypeAnalysisContext ownerType = null;
        var composite = new HashSet<LocalVariable>();
        // Follows the chain of single definitions backward. `use` moves up to each definition so
        // that every later dominance and stale-write check is made against the copy that read it.
        while (context.definitions.TryGetValue(owner, out var definition))
        {
            // Allocation-helper call whose owner argument is this same local. The constructed type
            // comes from the third operand, and value types are excluded.
            if (definition.OpCode == OpCode.Call &&
                definition.Operands is [string target, LocalVariable firstOwnerArgument, var firstConstruction] &&
                ObjectConstructionRecovery.IsObjectNewHelper(target) &&
                ReferenceEquals(firstOwnerArgument, owner) &&
                ExactOwnerValue(firstConstruction, definition, ref context) is { IsValueType: false } constructedType &&
                context.blocks.TryGetValue(definition, out var constructionBlock) &&
                context.blocks.TryGetValue(use, out var constructionUse) &&
                (ReferenceEquals(constructionBlock, constructionUse)
                    ? constructionBlock.Instructions.IndexOf(definition) < constructionBlock.Instructions.IndexOf(use)
                    : context.dominance.Dominates(constructionBlock, constructionUse)) &&
                NoPossibleStaleOwnerWrite(owner, definition, use, ref context))
            {
                ownerType = constructedType;
                break;
            }

            // Direct call to a parameterless instance constructor, tagged as object construction,
            // on this local. The constructor's declaring type then serves as the exact type.
            if (definition.OpCode == OpCode.Call &&
                definition.Operands is [MethodAnalysisContext { Name: ".ctor", IsStatic: false, Parameters.Count: 0 }
                        constructor, LocalVariable directOwner, "$object-construction"] &&
                constructor.DeclaringType is { IsValueType: false } directType &&
                ReferenceEquals(directOwner, owner) &&
                context.blocks.TryGetValue(definition, out var directConstructionBlock) &&
                context.blocks.TryGetValue(use, out var directConstructionUse) &&
                (ReferenceEquals(directConstructionBlock, directConstructionUse)
                    ? directConstructionBlock.Instructions.IndexOf(definition) < directConstructionBlock.Instructions.IndexOf(use)
                    : context.dominance.Dominates(directConstructionBlock, directConstructionUse)) &&
                NoPossibleStaleOwnerWrite(owner, definition, use, ref context))
            {
                ownerType = directType;
                break;
            }

            // A local seen twice means the move chain loops, so it cannot be proved.
            if (!composite.Add(owner))
                return false;

            // Only a plain register-to-local copy, with no numeric conversion or width extension,
            // carries the owner's identity unchanged.
            if (owner.TypeFromSiblingSlotVersion ||
                definition.OpCode != OpCode.Move || definition.NumericConversion is not null ||
                definition.WidthExtension is not null || definition.Operands is not [_, LocalVariable copiedOwner] ||
                !context.blocks.TryGetValue(definition, out var definitionBlock) ||
                !context.blocks.TryGetValue(use, out var useBlock))
                return false;

            // Within one block, instruction order decides which comes first. Across blocks, the
            // definition's block must dominate the use's block.
            var sourceDominatesUse = ReferenceEquals(definitionBlock, useBlock)
                ? definitionBlock.Instructions.IndexOf(definition) < definitionBlock.Instructions.IndexOf(use)
                : context.dominance.Dominates(definitionBlock, useBlock);
            if (!sourceDominatesUse || !NoPossibleStaleOwnerWrite(owner, definition, use, ref context))
                return false;

            use = definition;
            owner = copiedOwner;
            resolved = true;
        }

        // The chain ended at a local with no definition, so it must hold its entry value. A null
        // definition makes the stale-write walk accept reaching the method entry, but any call on
        // the way still fails.
        if (resolved && ownerType == null && !NoPossibleStaleOwnerWrite(owner, null, use, ref context))
            return false;

        // With no construction found, only `this` (the declaring type) or an in-range parameter
        // index (its declared type) give a known type. Anything else yields null and is rejected.
        var terminalType = ownerType ?? (owner.IsThis ? context.method.DeclaringType :
            owner.ParameterIndex >= 0 && owner.ParameterIndex < context.method.Parameters.Count ? context.method.Parameters[owner.ParameterIndex].ParameterType : null);
        // The local's own type must be that exact type object. An entry value must also never be
        // overwritten by any row.
        if (terminalType == null || !ReferenceEquals(owner.Type, terminalType) || owner.TypeFromSiblingSlotVersion ||
            (ownerType == null && context.rows.Any(row => ReferenceEquals(row.Destination, owner))))
            return false;

        // Walks up the base-type chain. The visited set stops a cyclic chain from looping forever.
        var visited = new HashSet<TypeAnalysisContext>();
        for (var type = terminalType; type != null && visited.Add(type); type = type.BaseType)
            if (ReferenceEquals(type, reference.Root.Field.DeclaringType))
                return true;
        return false;
    }

    /// <summary>
    /// Follows plain moves from `value` back to a non-local operand and returns the type it names,
    /// or null if any hop fails the same checks used for owners.
    /// </summary>
    static TypeAnalysisContext ExactOwnerValue(object value, Instruction use, ref FieldOwnerRecoveryContext context)
    {
        while (value is LocalVariable local)
        {
            if (local.TypeFromSiblingSlotVersion || !context.definitions.TryGetValue(local, out var definition) ||
                definition == null || definition.OpCode != OpCode.Move || definition.NumericConversion is not null ||
                definition.WidthExtension is not null || definition.Operands is not { Count: 2 } ||
                !context.blocks.TryGetValue(definition, out var sourceBlock) ||
                !context.blocks.TryGetValue(use, out var useBlock) ||
                !(ReferenceEquals(sourceBlock, useBlock)
                    ? sourceBlock.Instructions.IndexOf(definition) < sourceBlock.Instructions.IndexOf(use)
                    : context.dominance.Dominates(sourceBlock, useBlock)) ||
                !NoPossibleStaleOwnerWrite(local, definition, use, ref context))
                return null;

            value = definition.Operands[1];
            use = definition;
        }

        // A runtime class value yields the type it represents. A bare type context is returned as
        // is, and anything else gives null.
        return value is RuntimeClassTypeAnalysisContext represented ? represented.RepresentedType : value as TypeAnalysisContext;
    }

    /// <summary>
    /// True when no call can lie between `definition` and `use` on any backward path, for locals
    /// held in volatile registers that a call may overwrite.
    /// </summary>
    static bool NoPossibleStaleOwnerWrite(LocalVariable local, Instruction definition, Instruction use, ref FieldOwnerRecoveryContext context)
    {
        var register = local.Register.Name;
        switch (register)
        {
            // Registers outside this set survive calls, so no path search is needed.
            case "xmm0": case "xmm1": case "xmm2": case "xmm3": case "xmm4": case "xmm5":
            case "rax": case "rcx": case "rdx": case "r10": case "r11": case "r8": case "r9":
                break;
            default:
                return true;
        }

        // Zero addresses and uses outside any block cannot be located, so the answer is
        // conservatively false.
        if (use.Address == 0 || definition is { Address: 0 } || !context.blocks.TryGetValue(use, out var useBlock))
            return false;

        // Depth-first search backward from the use. Each entry is a block plus the index to scan
        // down from, so a block reached through a loop edge is rescanned in full.
        var stack = new Stack<(Block block, int start)>();
        var visited = new HashSet<(Block block, int start)>();
        stack.Push((useBlock, useBlock.Instructions.IndexOf(use)));
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current))
                continue;

            var foundSelectedDefinition = false;
            // Scanning stops at the selected definition, which ends this path. A call seen before
            // reaching it means the register may be stale.
            for (var index = current.start - 1; index >= 0; index--)
            {
                var candidate = current.block.Instructions[index];
                if (ReferenceEquals(candidate, definition))
                {
                    foundSelectedDefinition = true;
                    break;
                }
                if (candidate.OpCode is OpCode.Call or OpCode.CallAssign or OpCode.IndirectCall)
                    return false;
            }

            if (foundSelectedDefinition)
                continue;
            // Reaching the method entry without meeting a required definition means some path
            // skips it.
            if (current.block.Predecessors.Count == 0 && definition != null)
                return false;
            foreach (var predecessor in current.block.Predecessors)
                stack.Push((predecessor, predecessor.Instructions.Count));
        }
        return true;
    }

    /// <summary>
    /// Returns null when a defining row is placed acceptably, or a short reason tag. In the search
    /// block, rows before `firstDispatch` are fine. In the call block, rows at or after `callIndex`
    /// are fine. Any other block must dominate the search block.
    /// </summary>
    static string RequiredDefinitionBarrier(Instruction row, ref DefinitionOriginContext context)
    {
        if (!context.blockOf.TryGetValue(row, out var block))
            return "orphan";
        if (ReferenceEquals(block, context.searchBlock))
            return block.Instructions.IndexOf(row) >= context.firstDispatch ? "search-tail" : null;
        if (ReferenceEquals(block, context.callBlock))
            return block.Instructions.IndexOf(row) >= context.callIndex ? null : "call-block";
        return Dominates(context.graph, block, context.searchBlock) ? null : "non-dominating";
    }

    /// <summary>
    /// Returns "reason:OpCode" for the first defining row of a local in the operand that
    /// RequiredDefinitionBarrier rejects. For example, a Move at index 5 of the search block with
    /// firstDispatch 3 gives "search-tail:Move".
    /// </summary>
    static string Origin(object operand, ref DefinitionOriginContext context)
    {
        switch (operand)
        {
            // The `seen` guard makes each local inspected once. Later visits fall through to the
            // default case and return null.
            case LocalVariable local when context.seen.Add(local):
            {
                var defined = false;
                foreach (var row in context.graph.Instructions)
                {
                    if (!ReferenceEquals(row.Destination, local)) continue;
                    defined = true;
                    if (RequiredDefinitionBarrier(row, ref context) is { } origin) return origin + ":" + row.OpCode;
                }
                // A local that no row defines and that is neither `this` nor a parameter is
                // reported by its register name.
                return !defined && !local.IsThis && local.ParameterIndex < 0 ? "undefined:" + local.Register.Name : null;
            }
            case MemoryOperand memory:
                return Origin(memory.Base, ref context) ?? Origin(memory.Index, ref context);
            case FieldReference field:
                // Only the owner local is followed here, not the field's parent.
                return Origin(field.Local, ref context);
            case AddressOfOperand address:
                return Origin(address.Value, ref context);
            default:
                return null;
        }
    }

    /// <summary>
    /// Reference-equality search for `local` through nested memory, field and address-of operands,
    /// including a field's parent.
    /// </summary>
    internal static bool ReferencesLocal(object operand, LocalVariable local) => operand switch
    {
        LocalVariable candidate => ReferenceEquals(candidate, local),
        MemoryOperand memory => ReferencesLocal(memory.Base, local) || ReferencesLocal(memory.Index, local),
        FieldReference field => ReferencesLocal(field.Local, local) || ReferencesLocal(field.Parent, local),
        AddressOfOperand address => ReferencesLocal(address.Value, local),
        _ => false,
    };

    /// <summary>
    /// Adds every local reachable in the operand tree to `reads`, using the same traversal as
    /// ReferencesLocal.
    /// </summary>
    internal static void VisitLocals(object value, HashSet<LocalVariable> reads)
    {
        switch (value)
        {
            case LocalVariable local:
                reads.Add(local);
                break;
            case MemoryOperand memory:
                VisitLocals(memory.Base, reads);
                VisitLocals(memory.Index, reads);
                break;
            case FieldReference field:
                VisitLocals(field.Local, reads);
                VisitLocals(field.Parent, reads);
                break;
            case AddressOfOperand address:
                VisitLocals(address.Value, reads);
                break;
        }
    }

    /// <summary>
    /// State shared by the owner checks. `definitions` maps a local to its defining instruction,
    /// `blocks` maps an instruction to its block, and `rows` is scanned for any write to an
    /// entry-value owner.
    /// </summary>
    private struct FieldOwnerRecoveryContext
    {
        public Func<Instruction, LocalVariable, MemoryOperand, bool> constantLoad;
        public MethodAnalysisContext method;
        public TypeAnalysisContext singleType;
        public IReadOnlyDictionary<LocalVariable, Instruction> definitions;
        public Dictionary<Instruction, Block> blocks;
        public DominatorInfo dominance;
        public Func<Instruction, LocalVariable, bool> zeroProducer;
        public Dictionary<LocalVariable, TypeAnalysisContext> stackTypes;
        public HashSet<LocalVariable> visiting;
        public List<Instruction> rows;
        public HashSet<Instruction> captures;
    }

    /// <summary>
    /// State for Origin. `searchBlock`/`firstDispatch` and `callBlock`/`callIndex` mark the
    /// boundaries that RequiredDefinitionBarrier tests against.
    /// </summary>
    private struct DefinitionOriginContext
    {
        public Dictionary<Instruction, Block> blockOf;
        public Block searchBlock;
        public int firstDispatch;
        public Block callBlock;
        public int callIndex;
        public ISILControlFlowGraph graph;
        /// <summary>
        /// Locals already inspected by Origin, which stops recursion through cyclic definitions.
        /// </summary>
        public HashSet<LocalVariable> seen;
    }
}
