/*
 * Counts, when CPP2IL_RODATACONST names an output file, constant memory operands of arithmetic
 * instructions keyed by stage, binary section, access width and opcode. Record counts the lifted
 * and survived stages from instruction lists, RecordEmission the emitted stage, and Note adds
 * arbitrary keys. Every recording path calls Hook, which registers Write to run once at process
 * exit. Lifting also gathers distinct addresses per section, and survival keeps a capped sample of
 * sites with their method names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in census of constant memory operands of arithmetic instructions, classified by
/// binary section and counted at the lifted, survived and emitted stages.
/// </summary>
public static class RodataConstantCensus
{
    /// <summary>
    /// Null disables every entry point; the value is read once at class initialisation.
    /// </summary>
    private static readonly string OutputPath = Environment.GetEnvironmentVariable("CPP2IL_RODATACONST");
    /// <summary>
    /// Keys are a tab-joined stage, section, width and opcode or kind, or a raw Note key;
    /// AddOrUpdate increments them atomically.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Counts = new();
    /// <summary>
    /// Used as concurrent sets: the byte value is ignored and only Count is written.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, byte> ReadOnlyAddresses = new();
    private static readonly ConcurrentDictionary<ulong, byte> OtherAddresses = new();
    private static readonly ConcurrentBag<string> Sites = new();
    private static readonly object Gate = new();
    private static readonly HashSet<OpCode> Arithmetic = new()
    {
        OpCode.Add, OpCode.Subtract, OpCode.Multiply, OpCode.Divide,
        OpCode.Modulo, OpCode.SquareRoot, OpCode.Abs, OpCode.Negate
    };
    /// <summary>
    /// Counts survived sites attempted, not kept; only the first 400 increments add a row, later
    /// ones just raise the counter.
    /// </summary>
    private static long _sitesRecorded;
    private static bool _hooked;

    public static bool Enabled => OutputPath != null;

    public static void RecordLift(MethodAnalysisContext context, List<Instruction> lifted)
        => Record(context, lifted, "lifted");

    public static void RecordSurvival(MethodAnalysisContext context)
        => Record(context, context.ControlFlowGraph?.Instructions.ToList() ?? new List<Instruction>(), "survived");

    private static void Record(MethodAnalysisContext context, List<Instruction> instructions, string stage)
    {
        if (OutputPath == null)
            return;
        Hook();
        var binary = context.AppContext.Binary;
        foreach (var instruction in instructions)
        {
            if (!Arithmetic.Contains(instruction.OpCode))
                continue;
            // Starts at 1, so the first operand is never counted.
            for (var i = 1; i < instruction.Operands.Count; i++)
            {
                // Only constant reads of a positive width are counted.
                if (instruction.Operands[i] is not MemoryOperand memory || !memory.IsConstant || memory.ValueSize <= 0)
                    continue;
                var address = (ulong)memory.Addend;
                var section = Classify(binary, address, memory.ValueSize);
                Counts.AddOrUpdate($"{stage}\t{section}\t{memory.ValueSize}\t{instruction.OpCode}", 1, (_, n) => n + 1);
                // Distinct addresses are gathered only at lift, so they describe the input before
                // later passes remove any.
                if (stage == "lifted")
                {
                    if (section == "readonly")
                        ReadOnlyAddresses[address] = 0;
                    else
                        OtherAddresses[address] = 0;
                }
                if (stage == "survived" && Interlocked.Increment(ref _sitesRecorded) <= 400)
                    Sites.Add($"{section}\t{memory.ValueSize}\t{instruction.OpCode}\t0x{address:X}\t{context.FullName}");
            }
        }
    }

    public static void Note(string key)
    {
        if (OutputPath == null)
            return;
        Hook();
        Counts.AddOrUpdate(key, 1, (_, n) => n + 1);
    }

    /// <summary>Classifies a raw VA for call sites that otherwise know nothing about sections.</summary>
    public static string SectionOf(Il2CppBinary binary, ulong address, int size)
        => Classify(binary, address, size);

    /// <summary>
    /// Records an emitted constant load, classified with the same section classifier
    /// as the other stages so their totals stay directly comparable.
    /// </summary>
    public static void RecordEmission(Il2CppBinary binary, ulong address, int size, string kind)
    {
        if (OutputPath == null)
            return;
        Hook();
        Counts.AddOrUpdate($"emitted\t{Classify(binary, address, size)}\t{size}\t{kind}", 1, (_, n) => n + 1);
    }

    private static string Classify(Il2CppBinary binary, ulong address, int size)
    {
        if (binary.IsInReadOnlyData(address, size))
            return "readonly";
        // If not read-only, the address is mapped only when it maps to a raw offset where the
        // whole value fits in the file; a 4-byte read at raw offset RawLength-2 is unmapped.
        return binary.TryMapVirtualAddressToRaw(address, out var raw) && raw >= 0 && raw + size <= binary.RawLength
            ? "mapped-not-readonly"
            : "unmapped";
    }

    private static void Hook()
    {
        // Double-checked lock, so the exit handler is added once even when several threads record
        // at the same time.
        if (_hooked)
            return;
        lock (Gate)
        {
            if (_hooked)
                return;
            _hooked = true;
            // Write runs automatically at exit; its output replaces anything an explicit earlier
            // call wrote.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
        }
    }

    public static void Write()
    {
        if (OutputPath == null)
            return;
        using var output = new StreamWriter(OutputPath);
        output.WriteLine("stage\tsection\twidth\topcode\tcount");
        // Largest counts first; ties keep no defined order.
        foreach (var (name, count) in Counts.OrderByDescending(entry => entry.Value))
            output.WriteLine($"{name}\t{count}");
        // Padded with dashes so these rows fit the five-column header.
        output.WriteLine($"distinct-addresses\treadonly\t-\t-\t{ReadOnlyAddresses.Count}");
        output.WriteLine($"distinct-addresses\tother\t-\t-\t{OtherAddresses.Count}");
        output.WriteLine();
        output.WriteLine("section\twidth\topcode\taddress\tmethod");
        foreach (var site in Sites)
            output.WriteLine(site);
    }
}
