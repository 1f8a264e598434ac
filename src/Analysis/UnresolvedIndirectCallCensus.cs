/*
 * Writes a tab-separated census of indirect call sites, but only when the
 * CPP2IL_SKIPPED_INDIRECT_CENSUS environment variable names an output file; otherwise every entry
 * point returns without effect. Observe stores a proven form and reason per method and call
 * address. Note walks move chains back from a call operand to its producer, classifies the site
 * and queues a row in a thread-local list, preferring the Observe entry for unresolved-target
 * sites. Report flushes that list with an optional per-method defaults row and forgets the
 * method's Observe entries. Complete appends warning rows for every processed method and a closing
 * marker. Note keeps its thread-local definition index until Reset clears it, so Reset must
 * separate methods on a thread.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class UnresolvedIndirectCallCensus
{
    /// <summary>
    /// Read once during type initialization; a missing or empty value disables the whole census.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_SKIPPED_INDIRECT_CENSUS");
    private static readonly object Sync = new();
    /// <summary>
    /// Entries are keyed weakly by method context; for a given call address the last Observe wins.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, ConcurrentDictionary<ulong, (string Form, string Reason)>> Recovery = new();
    /// <summary>
    /// Thread-static, so each thread keeps its own pending rows and definition index.
    /// </summary>
    [ThreadStatic]
    private static List<string>? _pending;
    [ThreadStatic]
    private static Dictionary<LocalVariable, Instruction>? _definitions;
    /// <summary>
    /// Guarded by Sync: the first write truncates the file and writes the header, and later writes
    /// append.
    /// </summary>
    private static bool _started;

    public static bool Enabled => !string.IsNullOrEmpty(OutputPath);

    public static void Observe(MethodAnalysisContext? context, Instruction instruction, string form, string reason)
    {
        if (!Enabled || context is null || instruction.Address == 0)
            return;

        Recovery.GetOrCreateValue(context)[instruction.Address] = (form, reason);
    }

    /// <summary>
    /// Pending rows are discarded, not flushed, and the index is dropped so the next Note rebuilds
    /// it from its own method's graph.
    /// </summary>
    public static void Reset()
    {
        _pending?.Clear();
        _definitions = null;
    }

    public static void Note(MethodAnalysisContext context, Instruction instruction, string stage, string reason)
    {
        if (string.IsNullOrEmpty(OutputPath))
            return;

        // Build one method-local definition index rather than scanning the graph backward independently
        // from every recovered instruction.  Registers with more than one producer are not valid proof
        // origins, so they are excluded instead of accepting the first definition encountered.
        if (_definitions is null)
        {
            // Example: if two instructions write r1, the second removes r1 and marks it ambiguous,
            // so a third write is skipped rather than re-added and r1 stays without a definition.
            _definitions = new Dictionary<LocalVariable, Instruction>();
            var ambiguous = new HashSet<LocalVariable>();
            foreach (var candidate in context.ControlFlowGraph!.Instructions)
            {
                if (candidate.Destination is not LocalVariable defined || ambiguous.Contains(defined))
                    continue;

                if (_definitions.ContainsKey(defined))
                {
                    _definitions.Remove(defined);
                    ambiguous.Add(defined);
                }
                else
                    _definitions.Add(defined, candidate);
            }
        }
        var definitions = _definitions;
        object? current = instruction.Operands[0];
        var origins = new List<string>();
        var seen = new HashSet<LocalVariable>();
        // Example: for call r3 with r3 = move r2 and r2 = move [r1+0x10], both definitions are
        // recorded and current ends as the memory operand. The walk also stops at a non-move, a
        // timing-preserving move, a local without a unique definition, or a repeated local.
        while (current is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition))
        {
            origins.Add(definition.ToString());
            if (definition.OpCode != OpCode.Move || definition.PreservesReadTiming) break;
            current = definition.Operands[1];
        }

        var form = Classify(instruction, current, context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit);
        // A proof recorded by Observe for the same address replaces the heuristic form, and its
        // reason is put first.
        if (stage == "unresolved-target" && Recovery.TryGetValue(context, out var recovered) && recovered.TryGetValue(instruction.Address, out var proven))
        {
            form = proven.Form;
            reason = proven.Reason + "; " + reason;
        }

        // When the walk ends at memory or a field, the unique definition of its base register is
        // appended so the row shows where the pointer came from.
        if (current is MemoryOperand { Base: LocalVariable baseLocal } && definitions.TryGetValue(baseLocal, out var baseDefinition))
            origins.Add(baseDefinition.ToString());
        if (current is FieldReference field)
        {
            origins.Add($"field-origin={field.Origin}; resolved-against={field.ResolvedAgainst?.FullName}");
            if (field.Local is { } fieldLocal && definitions.TryGetValue(fieldLocal, out var fieldDefinition))
                origins.Add(fieldDefinition.ToString());
        }
        // Operand 2 of an indirect call is treated as the receiver and traced separately.
        if (instruction.OpCode == OpCode.IndirectCall && instruction.Operands.Count > 2)
            origins.AddRange(ReceiverOrigins(instruction.Operands[2], definitions));
        (_pending ??= []).Add(Row("site", context, instruction.Address, form, stage, reason, instruction.ToString(), string.Join(" | ", origins)));
    }

    /// <summary>
    /// Each entry is the label plus the defining instruction. A memory operand is replaced by its
    /// base register, and entries after that switch to the base-origin label. The walk ends on a
    /// repeated local, a local without a unique definition, or a definition that is not a plain
    /// two-operand move.
    /// </summary>
    internal static List<string> ReceiverOrigins(object receiver, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var result = new List<string>();
        var seen = new HashSet<LocalVariable>();
        string label = "receiver-origin=";
        while (true)
        {
            if (receiver is MemoryOperand address && address.Base is { } baseOperand)
            {
                receiver = baseOperand;
                label = "receiver-base-origin=";
                continue;
            }
            if (receiver is not LocalVariable local || !seen.Add(local) || !definitions.TryGetValue(local, out var definition)) break;
            result.Add(label + definition);
            // Following a proven register move reveals an object's real producer, which is otherwise
            // hidden by compiler scheduling. Never follow a numeric conversion or width extension:
            // those change the value and turn proven SSA identities into an unsound origin claim.
            if (definition.OpCode != OpCode.Move
                || definition.NumericConversion is not null || definition.WidthExtension is not null
                || definition.PreservesReadTiming || definition.Operands.Count != 2) break;
            receiver = definition.Operands[1];
        }
        return result;
    }

    /// <summary>
    /// Checks run in order: import inlining and proven generic virtual dispatch come before the
    /// target's shape, then a resolved method target. Layout matches apply only to a plain
    /// base-plus-offset pointer with no index and zero scale, taken directly or from a field
    /// reference's origin.
    /// </summary>
    internal static string Classify(Instruction instruction, object? target, float version, bool is32Bit)
    {
        if (instruction.InlinedImport) return "inlined-import";
        if (instruction.NativeGenericVirtualDispatch) return "generic-virtual-proven";
        if (target is MethodAnalysisContext recovered)
            return recovered.DeclaringType?.IsInterface == true ? "interface-recovered" : "virtual-recovered";
        MemoryOperand? candidate = target is FieldReference typedField ? typedField.Origin : target as MemoryOperand?;
        if (candidate is { } pointer)
        {
            if (pointer.Index is null && pointer.Scale == 0)
            {
                if (pointer.Addend == Il2CppRuntimeLayout.DelegateInvokerOffset(is32Bit)) return "delegate-layout-candidate";
                if (VirtualDispatchRecovery.IsVTableMethodPointer(pointer.Addend, version, is32Bit)) return "vtable-layout-candidate";
                // The target is read at offset 0 from a base that another operand of the same
                // instruction reads at the runtime pointer-size offset.
                if (pointer.Addend == 0 && instruction.Operands.OfType<MemoryOperand>().Any(other => Equals(other.Base, pointer.Base) && other.Index is null && other.Scale == 0 && other.Addend == Il2CppRuntimeLayout.PointerSize(is32Bit)))
                    return "invoke-data-candidate";
            }
        }
        // Anything unmatched is labelled by the operand kind at which the walk stopped.
        return target switch
        {
            FieldReference => "field-target-unclassified",
            MemoryOperand => "memory-target-unclassified",
            _ => "register-target-unclassified",
        };
    }

    /// <summary>
    /// In the defaults row the reason column holds dropped-call-result and the instruction column
    /// holds unnamed-slot, each written as - when that warning is absent.
    /// </summary>
    public static void Report(MethodAnalysisContext context)
    {
        if (string.IsNullOrEmpty(OutputPath)) return;
        var rows = new List<string>();
        if (_pending is not null)
        {
            rows.AddRange(_pending);
            _pending.Clear();
        }
        Recovery.Remove(context);
        var warnings = context.AnalysisWarnings;
        bool dropped = warnings.Any(w => w.StartsWith("Result of a dropped call read as its default value", StringComparison.Ordinal));
        bool unnamed = warnings.Any(w => w.StartsWith("Unnamed memory slot read as its default value", StringComparison.Ordinal));
        if (dropped || unnamed)
            rows.Add(Row("method-defaults", context, 0, "-", "-", dropped ? "dropped-call-result" : "-", unnamed ? "unnamed-slot" : "-", "-"));
        WriteRows(rows);
    }

    /// <summary>Records warning-visible failure classifications across all processed methods.</summary>
    public static void Complete(ApplicationAnalysisContext context)
    {
        if (!Enabled) return;
        var rows = new List<string>();
        // Covers every method of every type in AssembliesToProcess, whether or not Note ever saw
        // it.
        foreach (var method in context.AssembliesToProcess.SelectMany(a => a.Types).SelectMany(t => t.Methods))
        {
            var warnings = method.AnalysisWarnings;
            bool skipped = warnings.Any(w => w.StartsWith("Skipping unresolved indirect call:", StringComparison.Ordinal));
            bool dropped = warnings.Any(w => w.StartsWith("Result of a dropped call read as its default value", StringComparison.Ordinal));
            bool unnamed = warnings.Any(w => w.StartsWith("Unnamed memory slot read as its default value", StringComparison.Ordinal));
            if (skipped || dropped || unnamed)
                rows.Add(Row("warning-method", method, 0, "-", "-", dropped ? "dropped-call-result" : "-", unnamed ? "unnamed-slot" : "-", skipped ? "skipped-indirect" : "-"));
        }
        // Closing row with the same eleven columns as the header, marking the end of the census.
        rows.Add("complete\t-\t0x0\t0x0\t-\t-\t-\t-\t-\t-\t-");
        WriteRows(rows);
    }

    private static void WriteRows(List<string> rows)
    {
        // An empty batch never takes the lock or creates the file.
        if (rows.Count == 0)
            return;
        lock (Sync)
        {
            if (!_started)
            {
                // The lock keeps the header first and stops batches from different threads from
                // interleaving.
                File.WriteAllText(OutputPath!, "record\tmethod\tmethod_address\tsite_address\tform\tstage\treason\tinstruction\tproducer_chain\tassembly\tmetadata_token" + Environment.NewLine);
                _started = true;
            }
            File.AppendAllLines(OutputPath!, rows);
        }
    }

    /// <summary>
    /// Tabs and line breaks inside any field become spaces, so each row stays one tab-separated
    /// line. A method without a declaring type reports - as its assembly.
    /// </summary>
    private static string Row(string kind, MethodAnalysisContext context, ulong address, params string[] details)
        => string.Join("\t", new[]
        {
            kind,
            context.FullNameWithSignature,
            $"0x{context.UnderlyingPointer:X}",
            $"0x{address:X}",
        }.Concat(details).Concat(new[] { context.DeclaringType?.DeclaringAssembly.Name ?? "-", $"0x{context.Token:X}" })
         .Select(value => value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
}
