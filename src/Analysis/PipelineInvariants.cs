/*
 * Samples structural violations in a method's control-flow graph between pipeline stages and
 * writes them to a tab-separated file when the process exits. Check is the entry point: it returns
 * at once unless the environment variable was set when the class was initialised, and otherwise
 * CheckCore walks every block and instruction, passing call-marker ordering and field-base typing
 * to two helpers. Each finding goes through Record, which keeps a running count per kind and a few
 * sample lines in two concurrent dictionaries shared by all threads. Dump is hooked to process
 * exit the first time anything is recorded and writes the counts, then the samples.
 */
using System.Collections.Concurrent;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Debug-time structural checks between pipeline stages. Enabled with CPP2IL_PIPELINE_CHECK=&lt;path.tsv&gt;.
/// Violations are samples, never exceptions: the pipeline behaves exactly as without the switch.
/// </summary>
public static class PipelineInvariants
{
    /// <summary>
    /// Read once during type initialisation, so setting the variable later in the process has no
    /// effect; any non-null value enables the checks and is used as the output path.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_PIPELINE_CHECK");

    public static bool Enabled => OutputPath != null;

    /// <summary>
    /// Every assertion below is a debug tripwire: the pipeline is specified to continue correctly after a
    /// violation, so the only cost worth removing is the graph walk when the switch is off.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static void Check(MethodAnalysisContext method, string stage)
    {
        if (OutputPath == null)
            return;

        CheckCore(method, stage);
    }

    private static void CheckCore(MethodAnalysisContext method, string stage)
    {
        var graph = method.ControlFlowGraph;
        if (graph == null)
            return;

        // Building a set once per method gives constant-time membership for the branch-target
        // check below.
        var blocks = graph.Blocks.ToHashSet();

        foreach (var block in graph.Blocks)
        {
            if (block != graph.EntryBlock && block != graph.ExitBlock)
            {
                if (block.Instructions.Count == 0)
                    Record(stage + "/empty-block", method, "id=" + block.ID);
                else if (block.Instructions.All(i => i.OpCode == OpCode.Nop))
                    Record(stage + "/all-nop-block", method, "id=" + block.ID);
            }

            foreach (var instruction in block.Instructions)
            {
                foreach (var operand in instruction.Operands)
                {
                    // A Block operand outside the graph is reported as dangling, and only a target
                    // that is in the graph is tested against the successor list, so each bad
                    // operand yields one sample.
                    if (operand is Block target && !blocks.Contains(target))
                        Record(stage + "/branch-target-not-in-graph", method, instruction.OpCode + " -> " + target.ID);
                    else if (operand is Block targetInGraph && !block.Successors.Contains(targetInGraph))
                        Record(stage + "/branch-target-not-a-successor", method, instruction.OpCode + " -> " + targetInGraph.ID);
                }

                if (instruction.Operands.Contains("$interface-dispatch-candidate"))
                    Record(stage + "/dispatch-marker-survives", method, instruction.OpCode.ToString());

                CheckMarkerPositions(instruction, method, stage);
                CheckFieldBases(instruction, method, stage);

                if (instruction.OpCode != OpCode.Call || instruction.Operands.Count == 0 || instruction.Operands[0] is not string helper)
                    continue;

                //Object-creation and type-check helpers that have lost their type operand are sampled, split by
                //whether the destination still carries a type.
                var typeOperandCount = helper switch
                {
                    "il2cpp_codegen_object_new" or "il2cpp_vm_object_new" => 2,
                    "il2cpp_codegen_object_is_inst" or "il2cpp_vm_object_is_inst" => 3,
                    _ => -1
                };

                // Example: a call to il2cpp_codegen_object_new with operands [helper, x] has Count
                // 2, which is at most 2, so it is sampled; with a third operand it passes. The
                // is_inst helpers allow up to 3.
                if (typeOperandCount >= 0 && instruction.Operands.Count <= typeOperandCount)
                {
                    // A null destination, or a local with no type, counts as untyped.
                    var untyped = instruction.Destination is not LocalVariable { Type: not null };
                    Record(stage + "/helper-type-operand-erased" + (untyped ? "-untyped" : "-typed"), method, helper);
                }
            }
        }
    }

    private static void CheckMarkerPositions(Instruction instruction, MethodAnalysisContext method, string stage)
    {
        if (!instruction.IsCall || instruction.Operands.Count < 2 || instruction.Operands[0] is not MethodAnalysisContext targetForSamples)
            return;

        var firstMarkerOperand = -1;

        // Example: operands [target, a, "$tail-call-candidate", b] set the first marker at 2 and
        // report b at 3, while [target, a, marker, marker] reports nothing; only the first
        // offending operand per instruction is sampled.
        for (var operandIndex = 1; operandIndex < instruction.Operands.Count; operandIndex++)
        {
            if (instruction.Operands[operandIndex] is not ("$interface-dispatch-candidate" or "$tail-call-candidate" or "$object-construction" or "$recovered-dispatch"))
            {
                if (firstMarkerOperand >= 0)
                {
                    Record(stage + "/operand-after-marker", method,
                        instruction.Operands[firstMarkerOperand] + " at " + firstMarkerOperand + ", operand at " + operandIndex + " of " + targetForSamples.Name);
                    break;
                }
            }
            else if (firstMarkerOperand < 0)
                firstMarkerOperand = operandIndex;
        }
    }

    private static void CheckFieldBases(Instruction instruction, MethodAnalysisContext method, string stage)
    {
        foreach (var operand in instruction.Operands)
        {
            // A field reference may appear directly or as the base of a memory operand; any other
            // operand is skipped.
            var reference = operand as FieldReference ?? (operand is MemoryOperand memory ? memory.Base as FieldReference : null);
            if (reference?.Root is not { Field: var field, Local: { Type: { } baseType } local })
                continue;
            // Static fields have no instance base, and comparing generic definitions lets a
            // List<int> base match a field declared on List<T> without an assignability query.
            if (field.IsStatic || Definition(baseType) == Definition(field.DeclaringType))
                continue;

            try
            {
                // The suffix separates a value-type versus reference-type mismatch from a base
                // that lies outside the declaring type's hierarchy.
                if (!baseType.IsAssignableTo(field.DeclaringType))
                    Record(stage + "/field-base-not-assignable" + (baseType.IsValueType != field.DeclaringType.IsValueType ? "-valuekind" : "-hierarchy"), method, baseType.Name + " -> " + field.DeclaringType.Name + "::" + field.Name);
            }
            catch
            {
                //A registry-time type relationship that cannot be queried for exotic paths is not a pipeline contract.
            }
        }
    }

    private static TypeAnalysisContext Definition(TypeAnalysisContext type) => type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : type;

    private static void Record(string kind, MethodAnalysisContext method, string detail)
    {
        // The count is kept in a one-element array so Interlocked.Increment can update it by
        // reference inside the dictionary; counting goes on past the sample cap, so the totals
        // stay exact.
        var count = Sink.Counts.GetOrAdd(kind, _ => new int[1]);
        // Only the first MaxSamplesPerKind increments of a kind try to add a sample, and identical
        // lines collapse into one key, so a kind can end up with fewer distinct samples than the
        // cap.
        if (Interlocked.Increment(ref count[0]) <= MaxSamplesPerKind)
            Sink.Samples.TryAdd(kind + "\t" + method.FullName + "\t" + detail, 0);
    }

    private static void Dump()
    {
        if (OutputPath == null)
            return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("count\tkind");
        // Kinds are listed most frequent first, and the samples after the blank line are sorted
        // ordinally rather than kept in insertion order.
        foreach (var (kind, count) in Sink.Counts.OrderByDescending(p => p.Value[0]))
            writer.WriteLine(count[0] + "\t" + kind);

        writer.WriteLine();
        writer.WriteLine("kind\tmethod\tdetail");
        foreach (var sample in Sink.Samples.Keys.OrderBy(s => s, StringComparer.Ordinal))
            writer.WriteLine(sample);
    }

    private static class Sink
    {
        internal static readonly ConcurrentDictionary<string, int[]> Counts = new();
        internal static readonly ConcurrentDictionary<string, byte> Samples = new();

        /// <summary>
        /// The static constructor runs on the first access to Counts or Samples, which happens only
        /// inside Record, so a run with no violations never registers Dump and writes no file.
        /// </summary>
        static Sink()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => PipelineInvariants.Dump();
        }
    }

    private const int MaxSamplesPerKind = 15;
}
