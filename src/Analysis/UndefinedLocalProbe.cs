/*
 * Flags CIL locals that are loaded but never stored or address-taken anywhere in a method body,
 * and buffers one tab-separated row per such local for a report file. Recording and saving only
 * happen when the CPP2IL_UNDEF_PROBE environment variable names an output path. Record scans the
 * CIL for local accesses and maps each flagged CIL local back to the ISIL locals that fed it. It
 * then describes whether ISIL ever wrote them, how their register names are shaped, and what
 * instruction consumes the first load. Save writes every row buffered so far, sorted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class UndefinedLocalProbe
{
    /// <summary>
    /// Read once at type initialisation; when the variable is unset, Enabled is false and both
    /// Record and Save return at once.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_UNDEF_PROBE");
    /// <summary>
    /// A concurrent bag, so Record can be called from several threads; rows are never removed, so
    /// each Save writes everything recorded since start-up.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new();
    public static bool Enabled => OutputPath != null;

    public static void Record(
        MethodAnalysisContext context,
        MethodDefinition definition,
        CilMethodBody body,
        IReadOnlyDictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (OutputPath == null)
            return;

        // The local index is the key throughout: load counts, the first load's instruction index,
        // and the sets of indices that are stored or address-taken.
        var loads = new Dictionary<int, int>();
        var firstLoads = new Dictionary<int, int>();
        var stores = new HashSet<int>();
        var addresses = new HashSet<int>();
        for (var index = 0; index < body.Instructions.Count; index++)
        {
            // LocalIndex returns -1 for any instruction that does not name a local, so those are
            // skipped.
            var localIndex = LocalIndex(body.Instructions[index]);
            if (localIndex < 0)
                continue;
            switch (body.Instructions[index].OpCode.Code)
            {
                case CilCode.Stloc or CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S:
                    stores.Add(localIndex);
                    break;
                case CilCode.Ldloca or CilCode.Ldloca_S:
                    addresses.Add(localIndex);
                    break;
                // Only Ldloc forms reach here, because LocalIndex gives a non-negative index only
                // for Ldloc, Stloc and Ldloca forms.
                default:
                    loads[localIndex] = loads.GetValueOrDefault(localIndex) + 1;
                    // TryAdd keeps the lowest instruction index, which is the first load in
                    // listing order, not necessarily in execution order.
                    firstLoads.TryAdd(localIndex, index);
                    break;
            }
        }

        // Inverts the ISIL-to-CIL mapping, since several ISIL locals can share one CIL local.
        var sourcesByVariable = new Dictionary<CilLocalVariable, List<LocalVariable>>();
        foreach (var (sourceLocal, materialLocal) in locals)
        {
            if (!sourcesByVariable.TryGetValue(materialLocal, out var sourceList))
                sourcesByVariable[materialLocal] = sourceList = new List<LocalVariable>();
            sourceList.Add(sourceLocal);
        }

        var writes = BuildIsilWrites(context);
        var assemblyName = context.DeclaringType?.DeclaringAssembly.Definition?.AssemblyName.Name ?? "-";
        foreach (var (identity, loadCount) in loads)
        {
            // A local is reported only if no store or Ldloca for it appears anywhere in the body;
            // the count check keeps the indexer below in range.
            if (stores.Contains(identity) || addresses.Contains(identity) || identity >= body.LocalVariables.Count)
                continue;
            var materialLocal = body.LocalVariables[identity];
            var sources = sourcesByVariable.GetValueOrDefault(materialLocal) ?? [];
            // Columns: ISIL origin, register-name shapes joined by "|" (or "-"), CIL type name,
            // load count, consumer, assembly, declaring type, method.
            Rows.Add(string.Join(
                "\t",
                DescribeOrigin(sources, writes),
                (string.Join("|", sources.Select(source => Shape(source.Register.Name)))).DefaultIfEmpty(),
                materialLocal.VariableType?.FullName ?? "?",
                loadCount.ToString(),
                Consumer(body, firstLoads[identity]),
                assemblyName,
                context.DeclaringType?.Name ?? "-",
                context.Name));
        }
    }

    private static string DefaultIfEmpty(this string value)
    {
        return value.Length == 0 ? "-" : value;
    }

    /// <summary>
    /// Collects ISIL locals that are an instruction's destination or whose address is taken; with
    /// no control-flow graph the set is empty, so every mapped local reads as never written.
    /// </summary>
    private static HashSet<LocalVariable> BuildIsilWrites(MethodAnalysisContext context)
    {
        var writes = new HashSet<LocalVariable>();
        var graph = context.ControlFlowGraph;
        if (graph == null)
            return writes;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is LocalVariable destination)
                writes.Add(destination);
            foreach (var operand in instruction.Operands)
                if (operand is AddressOfOperand { Value: LocalVariable local })
                    writes.Add(local);
        }

        return writes;
    }

    /// <summary>
    /// No sources gives "no-isil-local"; with sources {a, b} and only a written, the result is
    /// "isil-partly-written"; both written gives "isil-written".
    /// </summary>
    private static string DescribeOrigin(List<LocalVariable> sources, HashSet<LocalVariable> written)
    {
        if (sources.Count == 0)
            return "no-isil-local";
        var any = sources.Any(written.Contains);
        var all = sources.All(written.Contains);
        return !any ? "isil-never-written" : all ? "isil-written" : "isil-partly-written";
    }

    /// <summary>
    /// Collapses each digit run, plus any hex letters that follow it, into one '#': "r8d" becomes
    /// "r#" and "rax_12" becomes "rax_#", while "rcx" stays as is because its 'c' does not follow a
    /// '#'.
    /// </summary>
    private static string Shape(string? name)
    {
        if (name == null)
            return "null";
        var shaped = new char[name.Length];
        var count = 0;
        var inDigits = false;
        foreach (var character in name)
        {
            if (IsDigit(character) || (IsHexDigit(character) && count > 0 && shaped[count - 1] == '#'))
            {
                if (!inDigits)
                {
                    inDigits = true;
                    shaped[count++] = '#';
                }
            }
            else
            {
                inDigits = false;
                shaped[count++] = character;
            }
        }

        return new string(shaped, 0, count);
    }

    private static bool IsDigit(char c) => c is >= '0' and <= '9';

    private static bool IsHexDigit(char c) =>
        IsDigit(c) || (c is >= 'a' and <= 'f') || (c is >= 'A' and <= 'F');

    /// <summary>
    /// Returns the first consuming opcode within 12 instructions after the load, joined by "/" to
    /// the next opcode's name; a load at 5 followed by Add at 6 and Call at 8 gives "Call/Add".
    /// </summary>
    private static string Consumer(CilMethodBody body, int start)
    {
        var following = start + 1 < body.Instructions.Count
            ? body.Instructions[start + 1].OpCode.Code.ToString()
            : "end";
        const int window = 12;
        for (var index = start + 1; index < body.Instructions.Count && index <= start + window; index++)
        {
            switch (body.Instructions[index].OpCode.Code)
            {
                case CilCode.Call or CilCode.Callvirt or CilCode.Ret or CilCode.Throw
                    or CilCode.Newobj or CilCode.Stfld or CilCode.Stsfld or CilCode.Stobj
                    or CilCode.Box or CilCode.Stind_Ref or CilCode.Stelem_Ref
                    or CilCode.Stelem or CilCode.Initobj:
                    return body.Instructions[index].OpCode.Code + "/" + following;
            }
        }

        return "none/" + following;
    }

    /// <summary>
    /// Short forms carry the index in the opcode; long forms need a resolved CilLocalVariable
    /// operand, otherwise the result is -1.
    /// </summary>
    private static int LocalIndex(CilInstruction instruction)
    {
        return instruction.OpCode.Code switch
        {
            CilCode.Ldloc_0 or CilCode.Stloc_0 => 0,
            CilCode.Ldloc_1 or CilCode.Stloc_1 => 1,
            CilCode.Ldloc_2 or CilCode.Stloc_2 => 2,
            CilCode.Ldloc_3 or CilCode.Stloc_3 => 3,
            CilCode.Ldloc or CilCode.Ldloc_S or CilCode.Stloc or CilCode.Stloc_S or CilCode.Ldloca or CilCode.Ldloca_S
                when instruction.Operand is CilLocalVariable { Index: var index } => index,
            _ => -1
        };
    }

    /// <summary>
    /// Ordinal sorting makes the file's line order independent of the bag's unordered enumeration;
    /// WriteAllLines replaces any existing file.
    /// </summary>
    public static void Save()
    {
        if (OutputPath == null)
            return;
        var sorted = new List<string>(Rows);
        sorted.Sort(StringComparer.Ordinal);
        File.WriteAllLines(OutputPath, sorted);
    }
}
