/*
 * Rewrites an ISIL add that forms a pointer from a metadata class load plus a constant offset into
 * a move that takes the address of the matching static field, and retypes the destination as a
 * by-ref of that field's type. Run scans every instruction with cheap pattern checks first. It
 * then confirms that the receiver's load base traces through plain moves back to the owner type,
 * and that the offset selects exactly one eligible static field. Every use of the result, followed
 * through single-definition copies, must be a call argument dominated by its definition. The
 * definition map, use index and dominator info are built lazily, at most once per Run, and shared
 * through the local Precedes function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
namespace Cpp2IL.Core.Analysis;
/// <summary>Recovers a managed-address instruction lowered as pointer arithmetic from metadata class and static-field offset.</summary>
internal static class StaticFieldAddressRecovery
{
    /// <param name="ownerOf">Owner of a relative-layout runtime type instance; null for exact metadata scopes.</param>
    internal static bool Run(ISILControlFlowGraph graph,
        TypeAnalysisContext scope, Func<LocalVariable, TypeAnalysisContext?> ownerOf)
    {
        // These stay null until an instruction passes the earlier checks that need them.
        Dictionary<LocalVariable, Instruction>? definitions = null;
        Dictionary<LocalVariable, List<(Instruction Instruction, int Operand)>>? uses = null;
        DominatorInfo? dominance = null;
        bool changed = false;
        foreach (var instruction in graph.Instructions)
        {
            // The destination must be defined only by this add and must not be this or a
            // parameter. The offset must be an integer constant in 0..int.MaxValue, and the
            // receiver must be uniquely defined with no conversion.
            if (instruction?.OpCode != OpCode.Add || instruction.Operands is not
                    [LocalVariable destination, LocalVariable receiver, var offsetOperand] ||
                destination.IsThis || destination.ParameterIndex >= 0 ||
                instruction.NumericConversion != null || instruction.WidthExtension != null ||
                instruction.NarrowArithmeticBytes != null ||
                !TryOffset(offsetOperand, out var offset) ||
                !(definitions ??= BuildUniqueDefinitionMap(graph)).TryGetValue(destination, out var destinationDefinition) ||
                destinationDefinition != instruction ||
                !definitions.TryGetValue(receiver, out var receiverDefinition) ||
                receiverDefinition.NumericConversion != null ||
                receiverDefinition.WidthExtension != null)
                continue;
            // A null owner means no relative-layout type instance applies, so the add is left
            // alone.
            var owner = ownerOf(receiver);
            // The receiver must come from a pointer-sized memory load whose base resolves to
            // owner. Both that load and its move chain must come before the add.
            if (owner == null || GenericFieldLayout.NeedsComputedLayout(owner) ||
                receiverDefinition.OpCode != OpCode.Move ||
                receiverDefinition.Operands is not [_, MemoryOperand metadataLoad] ||
                metadataLoad.ValueSize != owner.AppContext.Binary.PointerSizeBytes ||
                !NamesMetadataClass(metadataLoad.Base, owner, definitions, receiverDefinition, Precedes) ||
                !Precedes(receiverDefinition, instruction))
                continue;

            // Literal (const) fields have no storage, so they never match. If two static fields
            // share offset 8, the array has two entries and the add is skipped.
            var candidates = owner.Fields.Where(field => field.IsStatic && field.Offset == offset &&
                !field.Attributes.HasFlag(FieldAttributes.Literal)).ToArray();
            if (candidates is not [var field] || field.Attributes.HasFlag(FieldAttributes.InitOnly) ||
                field.FieldType is PointerTypeAnalysisContext or ByRefTypeAnalysisContext)
                continue;
            // Non-public fields are accepted only when declared on the scope type being analysed.
            if (field.Visibility != FieldAttributes.Public && field.DeclaringType != scope)
                continue;

            uses ??= IndexConsumers(graph);
            if (!HasManagedAddressConsumers(destination, instruction, definitions, uses, Precedes))
                continue;

            // The instruction is rewritten in place, so it stays the recorded definition of
            // destination in the map.
            instruction.OpCode = OpCode.Move;
            instruction.Operands = [destination, new AddressOfOperand(new FieldReference(field, null, offset))];
            destination.Type = new ByRefTypeAnalysisContext(field.FieldType);
            changed = true;
        }
        return changed;

        // Gives true only when the definition's block dominates the use's block and, within one
        // block, the definition comes first. An instruction in no block gives false.
        bool Precedes(Instruction definition, Instruction use)
        {
            var definitionBlock = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(use);
            dominance ??= DominatorInfo.ForDominanceQueries(graph);
            return definitionBlock != null && useBlock != null && dominance.Dominates(definitionBlock, useBlock) &&
                   (definitionBlock != useBlock ||
                    definitionBlock.Instructions.IndexOf(definition) < definitionBlock.Instructions.IndexOf(use));
        }
    }

    /// <summary>
    /// A local defined a second time is removed and marked ambiguous, so a third definition cannot
    /// re-add it. Example: x assigned in two blocks ends up absent from the map.
    /// </summary>
    internal static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var result = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var block in graph.GetBreadthFirstOrder())
            foreach (var instruction in block.Instructions)
                if (instruction.Destination is LocalVariable destination && !ambiguous.Contains(destination))
                {
                    if (result.ContainsKey(destination)) { result.Remove(destination); ambiguous.Add(destination); continue; }
                    result.Add(destination, instruction);
                }
        return result;
    }

    /// <summary>
    /// Records each instruction and operand index that reads a local, including locals nested
    /// inside memory, address, field and element operands.
    /// </summary>
    private static Dictionary<LocalVariable, List<(Instruction Instruction, int Operand)>> IndexConsumers(
        ISILControlFlowGraph graph)
    {
        var result = new Dictionary<LocalVariable, List<(Instruction, int)>>();
        foreach (var instruction in graph.Instructions)
        {
            for (int i = 0; i < instruction.Operands.Count; i++)
            {
                object? operand = instruction.Operands[i];
                // An operand that is the destination local itself is a write, not a read.
                if (operand is LocalVariable && operand == instruction.Destination) continue;
                // Distinct keeps a local used as both base and index of one memory operand to a
                // single entry.
                foreach (var local in Locals(operand).Distinct())
                {
                    if (!result.TryGetValue(local, out var uses)) result[local] = uses = [];
                    uses.Add((instruction, i));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Breadth-first walk over root and its copies. A local with no uses passes; any use not
    /// dominated by its origin fails the whole check.
    /// </summary>
    private static bool HasManagedAddressConsumers(LocalVariable root, Instruction definition,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<LocalVariable, List<(Instruction Instruction, int Operand)>> uses,
        Func<Instruction, Instruction, bool> before)
    {
        var work = new Queue<(LocalVariable Local, Instruction Definition)>();
        var seen = new HashSet<LocalVariable>();
        work.Enqueue((root, definition));
        while (work.Count > 0)
        {
            var (local, origin) = work.Dequeue();
            // The seen set stops revisiting a copy reached twice.
            if (!seen.Add(local) || !uses.TryGetValue(local, out var localUses)) continue;
            foreach (var use in localUses)
            {
                if (!before(origin, use.Instruction)) return false;
                // The local itself used as an operand from index 2 of Call, or from index 1 of
                // CallVoid, is accepted.
                if (use.Instruction.Operands[use.Operand] == local &&
                    ((use.Instruction.OpCode == OpCode.Call && use.Operand >= 2) ||
                     (use.Instruction.OpCode == OpCode.CallVoid && use.Operand >= 1)))
                    continue;
                // A plain move of the local into a uniquely defined, non-parameter local is
                // followed further. Any other use, such as arithmetic or a memory access, rejects
                // the rewrite.
                if (use.Operand == 1 && use.Instruction is { OpCode: OpCode.Move, Operands: [LocalVariable copy, LocalVariable source] } &&
                    source == local && !copy.IsThis && copy.ParameterIndex < 0 && use.Instruction.NumericConversion == null &&
                    use.Instruction.WidthExtension == null && definitions.TryGetValue(copy, out var copyDefinition) &&
                    copyDefinition == use.Instruction)
                { work.Enqueue((copy, use.Instruction)); continue; }
                return false;
            }
        }
        return true;
    }

    private static IEnumerable<LocalVariable> Locals(object? operand) => operand switch
    {
        LocalVariable local => [local],
        MemoryOperand memory => Locals(memory.Base).Concat(Locals(memory.Index)),
        AddressOfOperand address => Locals(address.Value),
        FieldReference field => Locals(field.Local),
        ElementReference element => Locals(element.Array),
        null => [],
        _ => AggregateExpressionPlan.NominalLocals(operand)
    };

    /// <summary>
    /// Walks backward through unconverted moves, each of which must precede its consumer. Example:
    /// t1 = owner; t2 = t1; a load from [t2] goes t2 → t1 → owner, so the result is true.
    /// </summary>
    private static bool NamesMetadataClass(object? operand, TypeAnalysisContext owner,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, Instruction use, Func<Instruction, Instruction, bool> before)
    {
        var seen = new HashSet<LocalVariable>();
        // A revisited local ends the loop with a local operand, which never equals owner.
        while (operand is LocalVariable local && seen.Add(local))
        {
            if (!(definitions.TryGetValue(local, out var definition) && definition.OpCode == OpCode.Move &&
                  definition.Operands is [_, var source] && definition.NumericConversion == null &&
                  definition.WidthExtension == null && before(definition, use)))
                return false;
            operand = source;
            use = definition;
        }
        return operand == owner;
    }

    private static bool TryOffset(object? value, out int offset)
    {
        // Only boxed integer types qualify. A ulong above long.MaxValue makes Convert.ToInt64
        // throw, and the catch turns that into false. For example, 0x10L yields 16.
        offset = 0; if (value is not (int or uint or long or ulong)) return false;
        try { var providedOffset = Convert.ToInt64(value); if (providedOffset is < 0 or > int.MaxValue) return false; offset = (int)providedOffset; return true; }
        catch (OverflowException) { return false; }
    }
}
