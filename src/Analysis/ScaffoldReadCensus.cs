using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL;
using LibCpp2IL.Metadata;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Instrumentation for the Class layout scaffold audit.
///
/// For every read or write at a modelled Il2CppClass offset, records the field, its offset, the provenance
/// of the base pointer, how many distinct modelled fields are accessed through the same pointer local, what
/// the loaded value is consumed by, and whether the instruction belongs to a recognised
/// <c>InterfaceOffsets</c> scan.
/// </summary>
public static class ScaffoldReadCensus
{
    /// <summary>When set, every offsetted use of an Il2CppClass field is recorded.</summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_SCAFFOLD");

    private static readonly ConcurrentBag<string> Rows = new();

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method)
    {
        //No instructions lifted; nothing to reason about flow with, and nothing was read that we
        //could have lowered differently.
        if (OutputPath == null || method.ControlFlowGraph is not { } graph)
            return;

        var metadataVersion = method.AppContext.MetadataVersion;
        var is32Bit = method.AppContext.Binary.is32Bit;
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;

        var instructions = graph.Instructions.ToList();
        var definitions = ClassPointerProvenance.BuildUniqueDefinitionMap(instructions);
        var readers = BuildReaderMap(instructions);

        //Locals whose address arithmetic does reach a modelled field, with the set of fields reached
        //through each of them.
        var provenanceReachesModelledField = new Dictionary<LocalVariable, HashSet<string>>();

        foreach (var candidate in instructions)
        {
            foreach (var operand in candidate.Operands)
            {
                var field = ClassPointerProvenance.ModelledField(operand, metadataVersion, is32Bit);
                if (field == null)
                    continue;

                if (operand is MemoryOperand { Base: LocalVariable reached })
                    (provenanceReachesModelledField.TryGetValue(reached, out var fields) ? fields : provenanceReachesModelledField[reached] = new()).Add(field);
            }
        }

        //The recogniser, replayed, so the census knows which loads the analyzer actually claims.
        var resolved = new HashSet<Instruction>();

        var countOffset = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(metadataVersion, is32Bit);
        var arrayOffset = Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(metadataVersion, is32Bit);

        if (countOffset != null && arrayOffset != null)
        {
            foreach (var scan in InterfaceOffsetScan.Find(instructions, countOffset.Value, arrayOffset.Value))
                resolved.UnionWith(scan.All);
        }

        var location = (method.DeclaringType?.DeclaringAssembly?.Name ?? "-") + "\t" + (method.DeclaringType?.Name ?? "-") + "::" + method.Name;

        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                var field = ClassPointerProvenance.ModelledField(operand, metadataVersion, is32Bit);
                if (field == null)
                    continue;

                var memoryOperand = (MemoryOperand)operand;
                var baseLocal = memoryOperand.Base as LocalVariable;
                var isWrite = ReferenceEquals(operand, instruction.Destination);

                Rows.Add(string.Join("\t",
                    field,
                    "0x" + memoryOperand.Addend.ToString("X"),
                    ClassPointerProvenance.Describe(definitions, memoryOperand.Base, pointerSize, metadataVersion, is32Bit),
                    //How many distinct modelled fields are accessed through the same pointer local anywhere
                    //in the method.
                    baseLocal != null && provenanceReachesModelledField.TryGetValue(baseLocal, out var co) ? co.Count.ToString() : "0",
                    //What the *loaded* local is used for: arithmetic, a comparison, a call argument, a
                    //return value, or dead.
                    isWrite ? "write" : Consumer(instruction, readers),
                    //The same question, looking through copies into further locals, to where the value ends up.
                    isWrite ? "write" : Terminals(instruction, readers),
                    instruction.OpCode.ToString(),
                    "0x" + instruction.Address.ToString("X"),
                    //The type the pointer is known to have at the read, so provenance gaps are grouped by
                    //what would have to be modelled rather than merged into one blob alongside unrelated
                    //runtime-owned pointers.
                    baseLocal?.Type is { } baseType ? baseType is RuntimeClassTypeAnalysisContext ? "RuntimeClass" : (baseType.FullName ?? "?") : "-",
                    resolved.Contains(instruction) ? "in-scan" : "-",
                    location));
            }
        }
    }

    /// <summary>
    /// What a load's value is used for directly: the distinct kinds of instruction that read the local it
    /// was loaded into, or where it was stored if the destination is not a local.
    /// </summary>
    private static string Consumer(Instruction instruction, IReadOnlyDictionary<LocalVariable, List<Instruction>> readers)
    {
        if (!(instruction.Destination is LocalVariable local))
        {
            return instruction.Destination switch
            {
                MemoryOperand => "store-memory",
                FieldReference => "store-field",
                _ => "no-destination"
            };
        }

        if (!readers.TryGetValue(local, out var consumers) || consumers.Count == 0)
            return "dead";

        return string.Join("|", consumers.Select(Describe).Distinct().OrderBy(d => d, StringComparer.Ordinal));
    }

    /// <summary>
    /// The same question as <see cref="Consumer"/>, but followed through instructions that write into
    /// further locals, stopping at calls and at instructions that do not write a local.
    /// </summary>
    private static string Terminals(Instruction instruction, IReadOnlyDictionary<LocalVariable, List<Instruction>> readers)
    {
        if (!(instruction.Destination is LocalVariable local))
            return Describe(instruction);

        var seenInstructions = new HashSet<Instruction> { instruction };
        var queue = new Queue<LocalVariable>();
        var terminals = new HashSet<string>(StringComparer.Ordinal);
        queue.Enqueue(local);

        while (queue.Count > 0)
        {
            if (readers.TryGetValue(queue.Dequeue(), out var consumers))
            {
                foreach (var consumer in consumers)
                {
                    if (!seenInstructions.Add(consumer))
                        continue;

                    // A call's destination is the callee's result, not a copy of the loaded value.
                    if (consumer is
                        {
                            IsCall: true
                        } or
                        {
                            OpCode: OpCode.IndirectCall
                        } ||
                        consumer.Destination is not LocalVariable next)
                        terminals.Add(Describe(consumer));
                    else
                        queue.Enqueue(next);
                }
            }
        }

        return terminals.Count == 0 ? "none" : string.Join("|", terminals.OrderBy(t => t, StringComparer.Ordinal));
    }

    private static string Describe(Instruction instruction) => instruction.OpCode switch
    {
        OpCode.IndirectCall => "indirect-call",
        OpCode.Call or OpCode.CallVoid => instruction.Operands.Count > 0 && instruction.Operands[0] is MethodAnalysisContext ? "managed-call" : "native-call",
        OpCode.Move => instruction.Destination is MemoryOperand ? "store-memory" : instruction.Destination is FieldReference ? "store-field" : "move",
        OpCode.ConditionalJump => "branch",
        OpCode.Return => "return",
        _ => instruction.OpCode.ToString().ToLowerInvariant()
    };

    private static Dictionary<LocalVariable, List<Instruction>> BuildReaderMap(IReadOnlyList<Instruction> instructions)
    {
        var readers = new Dictionary<LocalVariable, List<Instruction>>();

        foreach (var user in instructions)
        {
            //InterfaceOffsetScan.ReadLocals is the analysis's own notion of what an instruction reads,
            //not a fresh re-derivation.
            foreach (var used in InterfaceOffsetScan.ReadLocals(user))
                (readers.TryGetValue(used, out var bag) ? bag : readers[used] = new()).Add(user);
        }

        return readers;
    }

    public static void Flush()
    {
        if (OutputPath == null)
            return;

        using var writer = new System.IO.StreamWriter(OutputPath);
        writer.WriteLine("field\toffset\tprovenance\tcoReads\tconsumer\tterminals\topcode\taddress\tbaseType\tinScan\tassembly\tmethod");

        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
