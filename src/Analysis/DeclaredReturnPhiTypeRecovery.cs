/*
 * Checks whether an untyped phi destination can take a declared plain class type. All of the phi's
 * inputs must be distinct-typed strict subclasses of that type, each with a single dominating
 * definition. Every later use must be a return, a copy or another complete phi, followed
 * recursively until the chain ends in returns. The first failing condition is reported as a
 * Refusal value, and None means the proof holds.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class DeclaredReturnPhiTypeRecovery
{
    /// <summary>
    /// Names the check that failed; None is returned only when the whole proof succeeds.
    /// </summary>
    internal enum Refusal
    {
        None,
        ReturnType,
        Inputs,
        Predecessors,
        Definition,
        Consumer,
        Cycle
    }

    internal static Refusal Prove(ISILControlFlowGraph graph, Instruction phi, TypeAnalysisContext declared)
    {
        // The declared type needs a base type so that strict subclasses of it can exist.
        if (!PlainClass(declared) || declared.BaseType == null)
            return Refusal.ReturnType;
        if (phi is not ({ OpCode: OpCode.Phi, Operands.Count: >= 3 } and
                { Destination: LocalVariable { Type: null } destination }))
            return Refusal.Inputs;
        // Every input must be a typed local that is a proper subclass of declared. At least two
        // must differ in type, otherwise the phi already has one concrete type.
        var inputs = phi.Operands.Skip(1).OfType<LocalVariable>().ToArray();
        if (inputs.Length != phi.Operands.Count - 1 || inputs.Any(input =>
                input.Type == null || Same(input.Type, declared) || !Assignable(input.Type, declared)) ||
            inputs.All(input => Same(input.Type, inputs[0].Type)))
            return Refusal.Inputs;
        if (!CompletePhi(graph, phi))
            return Refusal.Predecessors;
        var instructions = graph.Instructions;
        // Maps each local to every instruction writing it, so a count above one marks a local
        // outside single-assignment form.
        var definitions = instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        if (!definitions.TryGetValue(destination, out var definition) || definition.Length != 1 ||
            !ReferenceEquals(definition[0], phi))
            return Refusal.Definition;
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        // Dominance proves one block-entry value; non-SSA locals with many reaching writes are outside this claim.
        bool Defines(Instruction value, Block block, Instruction? before = null)
        {
            // Within one block the write must come before `before`, or anywhere in the block when
            // `before` is null. Across blocks, the write's block must dominate the target block.
            var definedIn = graph.FindBlockByInstruction(value);
            if (definedIn == null)
                return false;
            return ReferenceEquals(definedIn, block)
                ? before == null || block.Instructions.IndexOf(value) < block.Instructions.IndexOf(before)
                : dominance.Dominators[block].Contains(definedIn);
        }
        // Input i corresponds to predecessor i of the phi, so its definition must reach the end of
        // that edge.
        for (var index = 0; index < inputs.Length; index++)
        {
            if (!definitions.TryGetValue(inputs[index], out var inputDefinitions) || inputDefinitions.Length != 1 ||
                !Defines(inputDefinitions[0], phi.PhiPredecessors[index]))
                return Refusal.Definition;
        }
        // proven memoizes locals already shown safe, and active holds the locals on the current
        // recursion path to detect cycles.
        var proven = new HashSet<LocalVariable>();
        var active = new HashSet<LocalVariable>();
        Refusal Prove(LocalVariable value)
        {
            if (proven.Contains(value))
                return Refusal.None;
            if (!active.Add(value))
                return Refusal.Cycle;
            if (!definitions.TryGetValue(value, out var writes) || writes.Length != 1)
                return Refusal.Definition;
            // A definition that reads its own result, such as a phi feeding itself, is treated as
            // a cycle.
            if (writes[0].Sources.Any(source => Reads(source, value)))
                return Refusal.Cycle;
            // A value with no readers at all gives no evidence and is refused.
            var consumers = instructions.Where(i => !ReferenceEquals(i, writes[0]) && i.Operands.Any(operand => Reads(operand, value))).ToArray();
            if (consumers.Length == 0)
                return Refusal.Consumer;
            foreach (var consumer in consumers)
            {
                if (consumer.CarriesASpellableConversion || graph.FindBlockByInstruction(consumer) == null)
                    return Refusal.Consumer;
                // A return of the value needs its single write to dominate the return instruction.
                if (consumer is { OpCode: OpCode.Return, Operands.Count: 1 } && consumer.Operands[0] == value)
                {
                    if (!Defines(writes[0], graph.FindBlockByInstruction(consumer)!, consumer))
                        return Refusal.Definition;
                    continue;
                }
                // Every other consumer must write an untyped local, or one already of the declared
                // type, which is then proven in turn.
                if (consumer.Destination is not LocalVariable target || target.Type != null && !Same(target.Type, declared))
                    return Refusal.Consumer;
                var block = graph.FindBlockByInstruction(consumer)!;
                if (consumer is { OpCode: OpCode.Move, Operands.Count: 2 } && consumer.Operands[1] == value)
                {
                    if (!Defines(writes[0], block, consumer))
                        return Refusal.Definition;
                }
                else if (consumer.OpCode == OpCode.Phi)
                {
                    // A phi consumer may mix value with other inputs already assignable to
                    // declared, each defined once before its predecessor edge.
                    if (!CompletePhi(graph, consumer))
                        return Refusal.Predecessors;
                    for (var input = 1; input < consumer.Operands.Count; input++)
                    {
                        if (consumer.Operands[input] is not LocalVariable source ||
                            !ReferenceEquals(source, value) && (source.Type == null || !Assignable(source.Type, declared)))
                            return Refusal.Inputs;
                        if (!definitions.TryGetValue(source, out var sourceDefinitions) ||
                            sourceDefinitions.Length != 1 || !Defines(sourceDefinitions[0], consumer.PhiPredecessors[input - 1]))
                            return Refusal.Definition;
                    }
                }
                else
                    return Refusal.Consumer;
                // The first refusal from a downstream local stops the whole proof. On success the
                // local moves from active to proven.
                var consumerProof = Prove(target);
                if (consumerProof != Refusal.None)
                    return consumerProof;
            }
            active.Remove(value);
            proven.Add(value);
            return Refusal.None;
        }
        return Prove(destination);
    }

    /// <summary>
    /// A phi is complete when its predecessor list pairs one-to-one with its inputs and matches the
    /// block's actual predecessors exactly, with no duplicates.
    /// </summary>
    private static bool CompletePhi(ISILControlFlowGraph graph, Instruction phi)
    {
        var block = graph.FindBlockByInstruction(phi);
        return block != null && phi.PhiPredecessors is { } predecessors &&
               predecessors.Count == phi.Operands.Count - 1 && predecessors.Count == block.Predecessors.Count &&
               predecessors.Distinct().Count() == predecessors.Count && predecessors.All(block.Predecessors.Contains);
    }

    // One declaration spells every instance without dispatch or per-site generic evidence.
    private static bool PlainClass(TypeAnalysisContext type) => type.Definition != null && type is not GenericInstanceTypeAnalysisContext &&
                                                               type.GenericParameters.Count == 0 && !type.IsInterface && !type.IsValueType && type.OverrideBaseType == null;

    private static bool Same(TypeAnalysisContext a, TypeAnalysisContext b) => PlainClass(a) && PlainClass(b) &&
                                                                              ReferenceEquals(a.Definition, b.Definition) && ReferenceEquals(a.DeclaringAssembly, b.DeclaringAssembly);

    /// <summary>
    /// Walks base types, for example Derived to Mid to Declared, which returns true at Declared.
    /// Any generic, interface or value-type step returns false, and the seen set ends a cyclic base
    /// chain.
    /// </summary>
    private static bool Assignable(TypeAnalysisContext type, TypeAnalysisContext declared)
    {
        var seen = new HashSet<TypeAnalysisContext>();
        for (var step = type; step != null && seen.Add(step); step = step.BaseType)
        {
            if (!PlainClass(step))
                return false;
            if (Same(step, declared))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Like a use search: finds value directly, behind address-of, as a field's local, or as a
    /// memory base or index.
    /// </summary>
    private static bool Reads(object operand, LocalVariable value) => operand switch
    {
        LocalVariable local => ReferenceEquals(local, value),
        AddressOfOperand address => Reads(address.Value, value),
        FieldReference field => ReferenceEquals(field.Local, value),
        MemoryOperand memory => (memory.Base != null && Reads(memory.Base, value)) ||
                                (memory.Index != null && Reads(memory.Index, value)),
        _ => false
    };
}
