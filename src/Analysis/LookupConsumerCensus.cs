/*
 * Logs, for each call to a native target that reads a slot argument, what the call's result local
 * flows into, as one tab-separated line per call. Record builds a copy graph from the method's
 * moves and takes the closure of the result local over it. It then collects the locals loaded
 * through those carriers and passes both sets to Classify for a verdict. Verdicts are kept in a
 * weak table keyed by the call instruction, so a later phase can read them through Verdict.
 * Nothing runs unless the environment switch is set.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Census: for each resolved metadata lookup, what does its result feed? One record per call;
/// opt-in via CPP2IL_LOOKUP_CENSUS=1 (or true).
/// </summary>
internal static class LookupConsumerCensus
{
    /// <summary>
    /// Read once at type initialization, so later changes to the variable have no effect. The match
    /// is case-sensitive: only exactly 1 or true enables the census, and a value such as True
    /// leaves it off.
    /// </summary>
    internal static readonly bool Enabled = Environment.GetEnvironmentVariable("CPP2IL_LOOKUP_CENSUS") is "1" or "true";

    /// <summary>
    /// Verdict per lookup call, computed once by the method's own analysis context so the rendering phase reads
    /// what analyzed code saw.
    /// </summary>
    private static readonly ConditionalWeakTable<Instruction, string> Verdicts = new();

    /// <summary>The verdict computed when this call's method was analyzed, or null when it never was.</summary>
    internal static string? Verdict(Instruction call) =>
        Verdicts.TryGetValue(call, out var verdict) ? verdict : null;

    internal static void Record(MethodAnalysisContext method)
    {
        if (!Enabled || method.ControlFlowGraph is not { } cfg)
            return;

        var instructions = cfg.Instructions;

        // Build the copy graph once -- def(s) -> consumer(s) across all Moves -- so the per-call taint BFS is a
        // graph search instead of a whole-body rescan at every dequeue.
        var copies = BuildCopyGraph(instructions);

        foreach (var instruction in instructions)
        {
            // Candidates are direct calls whose first operand is a numeric address and that carry
            // a result operand; calls naming a managed method fall out here.
            if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 2 || !instruction.Operands[0].IsNumeric())
                continue;

            var target = Convert.ToUInt64(instruction.Operands[0]);

            if (!NativeCallUtils.ReadsSlotArgument(method, target))
                continue;
            var shape = NativeCallUtils.IsDispatchInvoker(method.AppContext, target) ? "invoker" : "lookup";

            // A result that is not a local cannot be traced, but the call is still stored and
            // logged, with dashes in place of addends and other consumers.
            if (instruction.Operands[1] is not LocalVariable result)
            {
                Store(instruction, "no-result");
                Emit(method, instruction, target, shape, "no-result", "-", "-");

                continue;
            }

            // The closure holds the result local itself plus every local it reaches through chains
            // of moves.
            var carriers = Closure(result, copies);
            var loaded = new SortedSet<long>();
            var loadedCarriers = new HashSet<LocalVariable>();

            // A move from [carrier + addend] into a local is a load through the result. Its offset
            // is kept for the log, so loads at 8 and 16 log as 8/16. Every alias of the loaded
            // value joins the loaded set, so a pointer fetched from the result and later called is
            // still traced.
            foreach (var maybeLoad in instructions)
                if (maybeLoad.OpCode == OpCode.Move && maybeLoad.Operands.Count == 2 && maybeLoad.Operands[0] is LocalVariable destination
                    && maybeLoad.Operands[1] is MemoryOperand { Base: LocalVariable source, Addend: var addend } memory && carriers.Contains(source))
                {
                    loaded.Add(addend);

                    foreach (var alias in Closure(destination, copies))
                        loadedCarriers.Add(alias);
                }

            var verdict = Classify(instructions, carriers, loadedCarriers, out var other);

            // The stored form joins verdict and other consumers with a pipe, for example
            // indirect-call|-, while the log gets them as separate fields.
            Store(instruction, verdict + "|" + other);

            Emit(method, instruction, target, shape, verdict, loaded.Count == 0 ? "-" : string.Join('/', loaded), other);
        }
    }

    // `other` lists the first three keys, in sorted order, of every other consumer the carriers reach.
    private static string Classify(List<Instruction> instructions, HashSet<LocalVariable> carriers, HashSet<LocalVariable> loaded, out string other)
    {
        var indirect = false;
        var delegateConstruction = false;
        var others = new SortedSet<string>();

        // Operands of every instruction are checked, so position relative to the call is ignored,
        // and an operand that is the instruction's own destination is a write, not a use. Operand
        // 0 of an indirect call or jump counts as indirect. A delegate's function-pointer argument
        // counts as delegate-ctor. Moves are skipped because the copy graph already follows them.
        // Anything else becomes a key such as Call@2:Foo.Bar.
        foreach (var instruction in instructions)
            for (var index = 0; index < instruction.Operands.Count; index++)
                if (IsCarried(instruction.Operands[index], carriers, loaded) && instruction.Destination != instruction.Operands[index])
                    if (instruction.OpCode is OpCode.IndirectCall or OpCode.IndirectJump && index == 0)
                        indirect = true;
                    else if (IsDelegateFunctionPointer(instruction, index))
                        delegateConstruction = true;
                    else if (instruction.OpCode is not (OpCode.Move or OpCode.MoveWithinRegister))
                        others.Add(instruction.OpCode + "@" + index + Callee(instruction));

        other = others.Count == 0 ? "-" : string.Join(',', others.Take(3));

        // Indirect use and delegate construction outrank other consumers: a result both called
        // indirectly and passed to a helper reports indirect-call, and the helper appears only in
        // other.
        if (indirect && delegateConstruction)
            return "both";
        if (indirect)
            return "indirect-call";
        if (delegateConstruction)
            return "delegate-ctor";

        return others.Count == 0 ? "no-consumer" : "other";
    }

    private static string Callee(Instruction instruction)
    {
        if (instruction.OpCode is not (OpCode.Call or OpCode.VirtualCall) || instruction.Operands.Count == 0)
            return "";

        // Managed callees render as :Type.Name, with delegate. before the type when it is a
        // delegate and ? when there is no declaring type; numeric targets render as :native.
        return instruction.Operands[0] is MethodAnalysisContext callee
            ? ":" + (callee.DeclaringType is { } declaring ? (ObjectConstructionRecovery.IsDelegateType(declaring) ? "delegate." : "") + declaring.Name : "?") + "." + callee.Name
            : instruction.Operands[0].IsNumeric() ? ":native" : ":?";
    }

    /// <summary>
    /// Operand 3 holds the function pointer both in NewDelegate and in a call to a delegate's
    /// .ctor; any other position or callee does not match.
    /// </summary>
    private static bool IsDelegateFunctionPointer(Instruction instruction, int index) =>
        instruction.OpCode == OpCode.NewDelegate ? index == 3
        : instruction.OpCode is OpCode.Call or OpCode.VirtualCall && index == 3
            && instruction.Operands[0] is MethodAnalysisContext { Name: ".ctor", DeclaringType: { } declaring } && ObjectConstructionRecovery.IsDelegateType(declaring);

    /// <summary>
    /// Loaded locals count only when used directly; a memory operand counts only when its base is a
    /// carrier.
    /// </summary>
    private static bool IsCarried(object? operand, HashSet<LocalVariable> carriers, HashSet<LocalVariable> loaded) =>
        operand switch
        {
            LocalVariable local => loaded.Contains(local) || carriers.Contains(local),
            MemoryOperand { Base: LocalVariable local } => carriers.Contains(local),
            _ => false,
        };

    // Copy edges def -> consumer, one per (def-local, consumer-local) pair found in any Move.
    private static Dictionary<LocalVariable, List<LocalVariable>> BuildCopyGraph(List<Instruction> instructions)
    {
        var copies = new Dictionary<LocalVariable, List<LocalVariable>>();

        // A move with several local sources adds an edge from each source to the destination;
        // duplicate edges are kept, which Closure tolerates.
        foreach (var instruction in instructions)
            if (instruction.OpCode is OpCode.Move or OpCode.MoveWithinRegister && instruction.Operands.Count >= 2
                && instruction.Operands[0] is LocalVariable destination)
                foreach (var source in instruction.Operands.Skip(1).OfType<LocalVariable>())
                {
                    if (!copies.TryGetValue(source, out var list))
                        copies[source] = list = [];

                    list.Add(destination);
                }

        return copies;
    }

    private static HashSet<LocalVariable> Closure(LocalVariable seed, Dictionary<LocalVariable, List<LocalVariable>> copies)
    {
        var seen = new HashSet<LocalVariable>();
        var queue = new Queue<LocalVariable>();

        queue.Enqueue(seed);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // The seen check ends cycles such as a = b; b = a, since a visited local is never
            // expanded again.
            if (seen.Add(current) && copies.TryGetValue(current, out var destinations))
                foreach (var destination in destinations)
                    queue.Enqueue(destination);
        }

        return seen;
    }

    private static void Store(Instruction call, string verdict)
    {
        // ConditionalWeakTable.Add throws on an existing key, so removing first lets a re-analysis
        // overwrite the earlier verdict.
        Verdicts.Remove(call);
        Verdicts.Add(call, verdict);
    }

    /// <summary>
    /// Field order is: tag, shape, verdict, addends, other consumers, target and call addresses in
    /// hex, assembly name (empty without a declaring type), and method name.
    /// </summary>
    private static void Emit(MethodAnalysisContext method, Instruction call, ulong address, string shape, string verdict, string addends, string other = "-") =>
        Logger.InfoNewline(
            string.Join('\t',
                "lookupconsumer", shape, verdict, addends, other,
                "0x" + address.ToString("x"), "0x" + call.Address.ToString("x"),
                method.DeclaringType?.DeclaringAssembly.Name, method.FullName),
            "LookupConsumer");
}
