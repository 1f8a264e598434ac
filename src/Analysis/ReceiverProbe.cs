/*
 * Collects one tab-separated row of evidence per receiver call when an environment variable names
 * an output file, and writes them all with a header on request. Record describes the call's local,
 * its definition, any held frame address, whether the call's block lies in or under an exceptional
 * entry, and the callee. Rows is shared by all calls and guarded by a lock. Write rewrites the
 * whole file from every row gathered so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// Shape evidence for first-arm receiver recovery.  Enabled only when
/// CPP2IL_RECEIVER_PROBE names an output file.
public static class ReceiverProbe
{
    /// <summary>
    /// Read once when the type initializes; later changes to the variable have no effect.
    /// </summary>
    private static readonly string OutputPath =
        Environment.GetEnvironmentVariable("CPP2IL_RECEIVER_PROBE");
    /// <summary>
    /// Never cleared, so each Write repeats every earlier row.
    /// </summary>
    private static readonly List<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method, Instruction call,
        LocalVariable local, int offset,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<int, List<int>> slotWrites)
    {
        if (OutputPath == null)
        {
            return;
        }

        var slot = ValueTypeStackBufferRecovery.IsPlainStackSlotNameFor(local);
        // Calls whose first operand is a managed method context are "managed" with a Type::Method
        // target; others are "raw" with target "-".
        var shape = call.Operands.Count > 0 && call.Operands[0] is MethodAnalysisContext ? "managed" : "raw";
        var target = call.Operands.Count > 0 && call.Operands[0] is MethodAnalysisContext callee ?
            (callee.DeclaringType?.Name ?? "-") + "::" + callee.Name : "-";
        var definition = ValueTypeStackBufferRecovery.DescribeSlotDefinition(
            local, definitions, out _);
        // A held address equal to the local's own offset is reported as "self". The address column
        // is printed even when the lookup fails.
        if (ValueTypeStackBufferRecovery.TryResolveHeldFrameAddress(
                definitions, local, out var address, out var pointsAt) && address == offset)
        {
            pointsAt = "self";
        }
        var region = "-";
        // Region is "-" without a flow graph and dominator info, "no-regions" without exceptional
        // entries, "handler" if the call's block is an entry block or dominated by one, and
        // "outside" otherwise.
        if (method.ControlFlowGraph is { } flow && method.DominatorInfo is { } domination)
        {
            region = flow.ExceptionalEntries.Count == 0 ? "no-regions" : "outside";
            foreach (var block in flow.Blocks)
            {
                if (!block.Instructions.Contains(call))
                {
                    continue;
                }
                foreach (var entry in flow.ExceptionalEntries)
                {
                    if (entry.Item2 == block || domination.Dominates(entry.Item2, block))
                    {
                        region = "handler";
                    }
                }
            }
        }
        // Counts recorded writes to this offset, or 0 when none are recorded.
        var writes = slotWrites.TryGetValue(offset, out var values) ? values.Count : 0;
        // Record may run from several threads, so appends to the shared list are locked.
        lock (Rows)
        {
            Rows.Add(string.Join('\t', method.DeclaringType?.FullName + "::" + method.Name,
                $"0x{method.UnderlyingPointer:X}", offset.ToString(),
                slot ? "slot" : "register", definition, pointsAt, region,
                address.ToString(), writes.ToString(), shape, target));
        }
    }

    public static void Write()
    {
        if (OutputPath == null)
        {
            return;
        }
        lock (Rows)
        {
            // Overwrites the file with the header and all rows gathered so far.
            File.WriteAllLines(OutputPath, new[]
            {
                "method\taddress\toffset\tkind\tdefinition\tpointsat\tregion\theldaddress\tslotwrites\tshape\ttarget",
            }.Concat(Rows));
        }
    }
}
