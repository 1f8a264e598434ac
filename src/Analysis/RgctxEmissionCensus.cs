/*
 * Builds a tab-separated diagnostic table of recorded calls and writes it to the path named by the
 * CPP2IL_RGCTXEMIT environment variable. When that variable is unset, Enabled is false and both
 * Record and Flush return at once. Record can run from several threads because rows go into a
 * concurrent bag, and Flush is meant to run once recording is done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>One row per recorded call: was ordinal substitution accepted, and what is
/// the receiver?</summary>
public static class RgctxEmissionCensus
{
    /// <summary>
    /// Read once when the type initializes, so setting the variable later has no effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_RGCTXEMIT");
    private static readonly ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext context, Instruction call, int receiverIndex,
        MethodAnalysisContext target, bool ordinalOk, string substitution,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (OutputPath == null)
            return;
        // A receiverIndex past the end of the operand list gives a null receiver, which is
        // reported as absent and not-local.
        var raw = call.Operands.Count > receiverIndex ? call.Operands[receiverIndex] : null;
        var operand = raw == null ? null : GenericContextMethodRecovery.ResolveAlias(raw, definitions);
        // Ten joined fields, the last holding its own tab, fill the eleven columns of Flush's
        // header.
        Rows.Add(string.Join('\t', ordinalOk ? "ordinal-ok" : "ordinal-refused", substitution,
            Safe(() => target.Name == ".ctor" ? "ctor" : "normal"), call.OpCode.ToString(),
            Safe(() => IsStatic(target) ? "static" : "instance"), DeclaringKind(target), OperandKind(operand),
            AllocationKind(operand, definitions), Safe(() => $"{target.DeclaringType?.FullName ?? "-"}::{target.Name}"),
            Safe(() => $"{context?.DeclaringType?.DeclaringAssembly?.Name ?? "-"}\t{context?.DeclaringType?.FullName ?? "-"}::{context?.Name ?? "-"}")));
    }

    private static bool IsStatic(MethodAnalysisContext target) => target.IsStatic;

    /// <summary>
    /// Arm order decides the label. A generic instance reports its own value or ref flag, and a
    /// value-type definition is labelled value before the interface test is reached.
    /// </summary>
    private static string DeclaringKind(MethodAnalysisContext target) =>
        Safe(() => target.DeclaringType switch
        {
            null => "none",
            GenericParameterTypeAnalysisContext => "generic-parameter",
            GenericInstanceTypeAnalysisContext instance => "generic-instance" + (instance.IsValueType ? "|value" : "|ref"),
            { IsValueType: true } => "definition|value",
            { IsInterface: true } => "definition|interface",
            _ => "definition|ref"
        });

    /// <summary>
    /// Unrecognised operand kinds fall back to their runtime type name, so they still appear as
    /// distinct values.
    /// </summary>
    private static string OperandKind(object? operand) =>
        Safe(() => operand switch
        {
            null => "absent",
            AddressOfOperand => "addressof",
            FieldReference => "field",
            MemoryOperand => "memory",
            LocalVariable { IsThis: true } => "local|this",
            LocalVariable local => local.Type switch
            {
                null => "local|untyped",
                GenericParameterTypeAnalysisContext => "local|generic-parameter",
                { IsValueType: true } => "local|value",
                _ => "local|ref"
            },
            _ => operand.GetType().Name
        });

    /// <summary>
    /// A local's single recorded definition decides the label. A call whose first operand is a
    /// helper-name string becomes object-new or helper:name, and any other definition becomes
    /// def:opcode.
    /// </summary>
    private static string AllocationKind(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (operand is not LocalVariable local)
            return "not-local";
        if (!definitions.TryGetValue(local, out var definition))
            return "no-unique-def";
        if (definition.OpCode == OpCode.Call && definition.Operands.Count >= 2 && definition.Operands[0] is string helper)
            return ObjectConstructionRecovery.IsObjectNewHelper(helper) ? "object-new" : $"helper:{helper}";
        return $"def:{definition.OpCode}";
    }

    /// <summary>
    /// Any exception becomes the text unjudgeable, so one unreadable member does not lose the whole
    /// row.
    /// </summary>
    private static string Safe(Func<string> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return "unjudgeable";
        }
    }

    public static void Flush()
    {
        if (OutputPath == null) return;
        // Each call overwrites the file with every row recorded so far, since the bag is never
        // cleared.
        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("ordinal\tsubstitution\tkind\topcode\tstatic\tdeclaring\treceiver\tallocation\ttarget\tassembly\tmethod");
        // Ordinal sorting keeps the output the same however threads interleaved.
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
