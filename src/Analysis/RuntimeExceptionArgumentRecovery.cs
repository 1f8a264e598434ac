/*
 * Retypes the locals that carry an exception object into il2cpp raise calls as the system
 * Exception type. For each raise call with one local argument, Recover walks back through
 * single-definition plain moves to a call that receives that local as its first argument. It then
 * requires the producer and copies to dominate the raise, and no other use of the chain's locals,
 * before setting all their types. It returns whether any local was retyped.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class RuntimeExceptionArgumentRecovery
{
    /// <summary>
    /// Raise calls are CallVoid instructions whose first operand is the name string of one of the
    /// two raise functions.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method) =>
        Recover(method.ControlFlowGraph, method.AppContext.SystemTypes.SystemExceptionType,
            method.AppContext.SystemTypes.SystemIntPtrType,
            call => call.OpCode == OpCode.CallVoid && (call.Operands.FirstOrDefault() as string) is
                "il2cpp_vm_exception_raise" or "il2cpp_raise_exception");

    internal static bool Recover(ISILControlFlowGraph graph, TypeAnalysisContext exceptionType,
        TypeAnalysisContext pointerType, Func<Instruction, bool> isRaise)
    {
        var instructions = graph.Instructions;
        // When no raise call exists, all work is skipped, including building the definition map.
        if (instructions.All(row => !isRaise(row)))
            return false;

        // Every instruction that writes each local, so a local with exactly one entry has a single
        // definition.
        var definitions = instructions.Where(row => row.Destination is LocalVariable).GroupBy(
            row => (LocalVariable)row.Destination!).ToDictionary(group => group.Key, group => group.ToArray());
        // Dominator info is built lazily, only once some raise has a candidate producer.
        DominatorInfo? dominators = null;
        var changed = false;

        foreach (var call in instructions)
        {
            // Only raises with exactly two operands, the target plus one local argument, are
            // handled.
            if (!isRaise(call) || call.Operands is not [_, LocalVariable argument])
                continue;

            var locals = new HashSet<LocalVariable>();
            var copies = new HashSet<Instruction>();
            var local = argument;
            Instruction? producer = null;
            // Walks backwards, with locals.Add stopping move cycles. A parameter, this, a local
            // typed as anything other than the pointer type, or a local with zero or several
            // definitions ends the walk without a producer.
            while (locals.Add(local))
            {
                if (local.IsThis || local.ParameterIndex >= 0 || (local.Type != null && local.Type != pointerType) ||
                    !definitions.TryGetValue(local, out var sources) || sources.Length != 1)
                    break;

                var source = sources[0];
                // A plain move with no conversion or extension copies another local, so record it
                // and continue from that source.
                if (source.OpCode == OpCode.Move && source.NumericConversion is null && source.WidthExtension is null &&
                    source.Operands is [_, LocalVariable copy])
                {
                    copies.Add(source);
                    local = copy;
                    continue;
                }

                // This is intentionally narrow: any width/signedness conversions or
                // other manipulations are left to their normal type propagation.
                if (source.OpCode != OpCode.Call || source.NumericConversion is not null ||
                    source.Operands is not [ulong, LocalVariable constructCaller, ..] || constructCaller != local)
                    break;
                // The producer is a call with a numeric target whose first argument is the walked
                // local itself.
                producer = source;
                break;
            }

            if (producer is null)
                continue;

            var from = graph.FindBlockByInstruction(producer);
            var to = graph.FindBlockByInstruction(call);
            if (from is null || to is null)
                continue;

            dominators ??= new(graph);
            // The producer must dominate the raise, and if both are in the same block it must come
            // strictly earlier.
            if (!dominators.Dominates(from, to) ||
                (from == to && from.Instructions.IndexOf(producer) >= from.Instructions.IndexOf(call)))
                continue;

            // Applies the same ordering test to any pair of instructions, and is used for the
            // copies.
            bool Dominates(Instruction before, Instruction after)
            {
                var source = graph.FindBlockByInstruction(before);
                var target = graph.FindBlockByInstruction(after);
                return source is not null && target is not null && dominators.Dominates(source, target) &&
                    (source != target || source.Instructions.IndexOf(before) < source.Instructions.IndexOf(after));
            }

            // Protect both the copy source and its register's reaching value. Any
            // extra use of either means the value is not solely the raise argument.
            if (copies.Any(copy => !Dominates(copy, call) ||
                    !Dominates(definitions[(LocalVariable)copy.Operands![1]][0], copy)) ||
                instructions.Any(row => !ReferenceEquals(row, producer) && !ReferenceEquals(row, call) &&
                    !copies.Contains(row) && locals.Any(local => row.Operands.Any(operand => References(operand, local)))))
                continue;

            // Every local in the chain, the raise argument and the producer's argument included,
            // gets the exception type.
            foreach (var variable in locals)
                variable.Type = exceptionType;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// True when the operand is the local or contains it as a field owner, memory base or index,
    /// address-of value or element array; other operands never match.
    /// </summary>
    private static bool References(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable candidate => candidate == local,
        FieldReference field => field.Local == local,
        MemoryOperand memory => References(memory.Base, local) || References(memory.Index, local),
        AddressOfOperand address => References(address.Value, local),
        ElementReference element => References(element.Array, local),
        _ => false
    };
}
