/*
 * When the CPP2IL_FRAMEROOT_CENSUS environment variable holds a path, gathers tab-separated
 * diagnostic rows about stack slots in analysed methods. The rows go to that path and to a sibling
 * file with an .emitted suffix. Record scans a method's control flow graph and tallies what each
 * stack offset is written with and how often it is read, both overall and inside exception-handler
 * blocks. It then adds one row per move that stores a frame address into a slot. RecordEmitted
 * adds one row per two-operand instruction whose source takes an address, and Write dumps both
 * static row lists with headers.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Diagnostic census of the stack slots in managed method bodies that receive a frame-address or call-result value,
/// what the value is and how often the slot is read, written out as tab-separated rows when enabled.
/// </summary>
public static class FrameRootCensus
{
    /// <summary>Off unless the environment variable names an output path.</summary>
    private static readonly string? OutputPath = System.Environment.GetEnvironmentVariable("CPP2IL_FRAMEROOT_CENSUS");

    /// <summary>
    /// Rows for the main census file, one per frame-address store found by Record; they are never
    /// cleared, so they accumulate across methods.
    /// </summary>
    private static readonly List<string> Rows = new();
    /// <summary>
    /// Rows for the .emitted file, one per RecordEmitted call that passes its operand checks.
    /// </summary>
    private static readonly List<string> EmittedRows = new();

    /// <summary>True when the census is on.</summary>
    public static bool Enabled => OutputPath is not null;

    /// <summary>Record this method's stack-slot stores and reads.</summary>
    public static void Record(MethodAnalysisContext method)
    {
        // Methods without a control flow graph contribute no rows.
        if (OutputPath is null || method.ControlFlowGraph is not { } graph)
            return;

        //map each defined local to its defining instruction.
        var definitions = new Dictionary<LocalVariable, Instruction>();
        // Keyed by the local object; a local defined more than once keeps its last definition in
        // instruction order, so chasing in DescribeSource is not flow-sensitive.
        foreach (var instruction in graph.Instructions)
            if (instruction.Destination is LocalVariable local)
                definitions[local] = instruction;

        // Per stack offset, the description of each value stored there; a slot stored to twice has
        // two entries.
        var writes = new Dictionary<int, List<string>>();
        var reads = new Dictionary<int, int>();
        // Same tally as reads, but only for reads in blocks of the handler region.
        var handlerReads = new Dictionary<int, int>();
        var handlerRegion = HandlerRegion(method, graph);

        foreach (var block in graph.Blocks)
        {
            var inHandler = handlerRegion.Contains(block);
            foreach (var instruction in block.Instructions)
            {
                // A two-operand move into a stack-slot local is a write, and DescribeSource
                // classifies its source by following register copies.
                if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2
                    && instruction.Operands[0] is LocalVariable destination
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var destinationOffset))
                {
                    if (!writes.TryGetValue(destinationOffset, out var list))
                        writes[destinationOffset] = list = new List<string>();
                    list.Add(DescribeSource(instruction.Operands[1], definitions, out _));
                }

                //an offset in any operand other than a move's destination counts as a read.
                for (var position = 0; position < instruction.Operands.Count; position++)
                    if (position != 0 || instruction.OpCode != OpCode.Move)
                        foreach (var offset in ReadOffsets(instruction.Operands[position]))
                        {
                            // A memory operand whose base and index are both slot locals counts
                            // one read for each.
                            reads[offset] = reads.GetValueOrDefault(offset) + 1;
                            if (inHandler)
                                handlerReads[offset] = handlerReads.GetValueOrDefault(offset) + 1;
                        }

                //a non-move define of a slot is recorded as a call result.
                if (instruction.Destination is LocalVariable result
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(result, out var resultOffset)
                    && instruction.OpCode != OpCode.Move)
                {
                    if (!writes.TryGetValue(resultOffset, out var list))
                        writes[resultOffset] = list = new List<string>();
                    list.Add("call-result");
                }
            }
        }

        // Rows need the complete write and read tallies, so they are built only after the first
        // pass has seen every block.
        foreach (var block in graph.Blocks)
            foreach (var instruction in block.Instructions)
                if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2
                    && instruction.Operands[0] is LocalVariable destination
                    && ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var slot)
                    && DescribeSource(instruction.Operands[1], definitions, out var points) == "frame-address")
                {
                    var values = writes.GetValueOrDefault(slot) ?? new List<string>();
                    // Example: slot 0x20 written by a move of the address of slot 0x20 and by a
                    // call gives values [frame-address, call-result], so writes is 2, otherwrites
                    // is call-result, and because points equals slot the row says self. Ordinal
                    // sorting makes the kinds independent of write order.
                    var kinds = string.Join(',', values.Where(k => k != "frame-address").Distinct().OrderBy(k => k, System.StringComparer.Ordinal));
                    // One row per frame-address move, so a slot given a frame address twice
                    // appears twice; the columns follow the header that Write emits.
                    lock (Rows)
                        Rows.Add(string.Join('\t',
                            method.DeclaringType?.FullName + "::" + method.Name,
                            slot,
                            points,
                            points == slot ? "self" : "other",
                            values.Count,
                            kinds.Length > 0 ? kinds : "-",
                            reads.GetValueOrDefault(slot),
                            handlerReads.GetValueOrDefault(slot),
                            //the number of exceptional entries in the method.
                            graph.ExceptionalEntries.Count));
                }
    }

    /// <summary>
    /// Each exceptional entry block plus every block it dominates. Without dominator info the
    /// region is empty, so the handlerreads column stays zero.
    /// </summary>
    private static HashSet<Block> HandlerRegion(MethodAnalysisContext method, ISILControlFlowGraph graph)
    {
        var region = new HashSet<Block>();
        if (method.DominatorInfo is not { } dominators)
            return region;
        foreach (var (_, entry) in graph.ExceptionalEntries)
        {
            region.Add(entry);
            foreach (var block in graph.Blocks)
                if (dominators.Dominates(entry, block))
                    region.Add(block);
        }
        return region;
    }

    /// <summary>
    /// Every local an operand mentions: the operand itself, the local whose address is taken, or a
    /// memory operand's base and index. Other operand kinds yield nothing, and unlike ReadOffsets
    /// no stack offset is required.
    /// </summary>
    private static IEnumerable<LocalVariable> Locals(object operand)
    {
        if (operand is LocalVariable local)
            yield return local;
        else if (operand is AddressOfOperand { Value: LocalVariable { } referenced })
            yield return referenced;
        else if (operand is MemoryOperand { } memory)
        {
            if (memory.Base is LocalVariable { } baseLocal)
                yield return baseLocal;
            if (memory.Index is LocalVariable indexLocal)
                yield return indexLocal;
        }
    }

    /// <summary>The stack offsets an operand reads through.</summary>
    private static IEnumerable<int> ReadOffsets(object operand)
    {
        // Takes the same operand shapes as Locals, but yields only locals that map to a stack
        // offset; a local or address-of without one yields nothing.
        switch (operand)
        {
            case LocalVariable local when ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var direct):
                yield return direct;
                break;
            case AddressOfOperand { Value: LocalVariable referenced } when ValueTypeStackBufferRecovery.TryGetStackOffset(referenced, out var taken):
                yield return taken;
                break;
            case MemoryOperand memory:
                if (memory.Base is LocalVariable { } baseLocal && ValueTypeStackBufferRecovery.TryGetStackOffset(baseLocal, out var baseOffset))
                    yield return baseOffset;
                if (memory.Index is LocalVariable indexLocal && ValueTypeStackBufferRecovery.TryGetStackOffset(indexLocal, out var indexOffset))
                    yield return indexOffset;
                break;
        }
    }

    /// <summary>
    /// Chases register locals back through their defining two-operand moves, at most four hops,
    /// then gives up with deep. Example: r1 = address of slot 0x10; r2 = r1; slot 0x30 = r2. The
    /// chase goes from r2 to r1 to the address, returning frame-address with pointsAt 0x10.
    /// </summary>
    private static string DescribeSource(object source, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out int pointsAt)
    {
        pointsAt = int.MinValue;
        for (var depth = 0; depth < 4; depth++)
        {
            switch (source)
            {
                case AddressOfOperand addressOf:
                    if (addressOf.Value is LocalVariable referenced && ValueTypeStackBufferRecovery.TryGetStackOffset(referenced, out pointsAt))
                        return "frame-address";
                    return "address-other";

                // A slot source is reported as slot without following what was stored into it.
                case LocalVariable local when ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _):
                    return "slot";
                // A register copied by a two-operand move is replaced by that move's source and
                // the loop runs again; a register with any other definition, or none, falls to the
                // next case.
                case LocalVariable local when definitions.TryGetValue(local, out var definition) && definition.OpCode == OpCode.Move && definition.Operands.Count == 2:
                    source = definition.Operands[1];
                    continue;
                case LocalVariable:
                    return "register";

                case MemoryOperand:
                    return "memory";
                case FieldReference:
                    return "field";
                default:
                    // Any unlisted operand kind is reported by its runtime type name.
                    return source.GetType().Name;
            }
        }
        return "deep";
    }

    /// <summary>Record a two-operand instruction whose source takes an address.</summary>
    public static void RecordEmitted(MethodAnalysisContext method, Instruction instruction)
    {
        // Only two-operand instructions whose second operand takes an address are recorded; every
        // call does nothing while the census is off.
        if (OutputPath is null || instruction.Operands.Count != 2 || instruction.Operands[1] is not AddressOfOperand address)
            return;

        //how the destination is typed: a typed local, an untyped slot or register, or another operand kind.
        var destination = instruction.Operands[0] switch
        {
            LocalVariable { Type: null } untyped => ValueTypeStackBufferRecovery.TryGetStackOffset(untyped, out _) ? "untyped-slot" : "untyped-register",
            LocalVariable typed => $"typed:{typed.Type.FullName}",
            MemoryOperand => "memory",
            FieldReference => "field",
            var other => other.GetType().Name
        };

        // Tells an address of a stack slot from an address of another local, each tagged with its
        // type's full name or untyped.
        var source = address.Value switch
        {
            LocalVariable referenced when ValueTypeStackBufferRecovery.TryGetStackOffset(referenced, out _) => $"slot:{referenced.Type?.FullName ?? "untyped"}",
            LocalVariable referenced => $"local:{referenced.Type?.FullName ?? "untyped"}",
            var other => other.GetType().Name
        };

        //count the operands that are the target local itself, and those that share its register.
        var defs = 0;
        var uses = 0;
        // Both counters stay zero when the destination isn't a local or the method has no graph.
        // Move destinations are skipped, and Locals also finds the target inside address-of and
        // memory operands.
        if (instruction.Operands[0] is LocalVariable target && method.ControlFlowGraph is { } graph)
            foreach (var candidate in graph.Instructions)
                for (var operand = 0; operand < candidate.Operands.Count; operand++)
                    if (operand != 0 || candidate.OpCode != OpCode.Move)
                        foreach (var local in Locals(candidate.Operands[operand]))
                        {
                            // ReferenceEquals matches only this exact LocalVariable object, while
                            // the register test also catches other locals on the same register.
                            if (ReferenceEquals(local, target))
                                defs++;
                            if (local.Register == target.Register)
                                uses++;
                        }

        // The instruction address is written in uppercase hex with a 0x prefix.
        lock (EmittedRows)
            EmittedRows.Add(string.Join('\t',
                method.DeclaringType?.FullName + "::" + method.Name,
                $"0x{instruction.Address:X}",
                destination,
                source,
                defs,
                uses));
    }

    /// <summary>Write the recorded census, overwriting any existing output.</summary>
    public static void Write()
    {
        // A disabled census writes nothing and creates no files.
        if (OutputPath is null)
            return;
        // Each file is overwritten with its header and every row recorded so far. Holding each
        // lock keeps additions out while that file is written, and a later call rewrites the whole
        // accumulated set.
        lock (Rows)
            System.IO.File.WriteAllLines(OutputPath, new[] { "method\toffset\tpointsat\tself\twrites\totherwrites\treads\thandlerreads\tregions" }.Concat(Rows));
        lock (EmittedRows)
            System.IO.File.WriteAllLines(OutputPath + ".emitted",
                new[] { "method\taddress\tdestination\tsource\tdefs\tuses" }.Concat(EmittedRows));
    }
}
