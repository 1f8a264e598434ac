/*
 * Collects one diagnostic row per recorded call and writes all rows to a tab-separated file, only
 * when CPP2IL_RETBUF_CENSUS is set. Record may be called from several threads, since rows go into
 * a concurrent queue. The static constructor registers Flush to run at process exit, which writes
 * a header line followed by every queued row.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// One tab-separated row per recorded call, naming the callee's return shape, the gate verdict and the kinds of the first two arguments
/// Inert unless CPP2IL_RETBUF_CENSUS names an output file
/// </summary>
internal static class RetBufTrace
{
    /// <summary>
    /// Read once, when the type is initialised; setting the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_RETBUF_CENSUS");

    private static readonly ConcurrentQueue<string> Rows = new();

    internal static bool Enabled => OutputPath is not null;

    static RetBufTrace()
    {
        if (OutputPath is not null)
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
        }
    }

    internal static void Record(MethodAnalysisContext method, Instruction call, Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer, string verdict)
    {
        if (OutputPath is null)
        {
            return;
        }
        // Operand 0 must be the callee's method context, or the cast throws.
        var callee = (MethodAnalysisContext)call.Operands[0];
        var calleeReturn = callee.ReturnType;
        // A return that is not a value type, including no return type at all, is reported with
        // size -1.
        var calleeRetSize = calleeReturn is { IsValueType: true } ? X64CallingConventionResolver.GetValueTypeSize(calleeReturn) : -1;
        // The twelve columns must stay in the same order as the header written by Flush; the gate
        // column holds the result of usesHiddenReturnBuffer for the callee.
        Rows.Enqueue(string.Join('\t',
            method.DeclaringType?.DeclaringAssembly?.Name ?? "-",
            Name(method), Name(callee), callee.IsStatic,
            calleeReturn?.FullName ?? "-", calleeRetSize, usesHiddenReturnBuffer(callee),
            verdict, call.Operands.Count, call.Operands.Count > 2 ? Describe(call.Operands[2]) : "-", call.Operands.Count > 3 ? Describe(call.Operands[3]) : "-",
            OwnBufferSize(method)));
    }

    private static string OwnBufferSize(MethodAnalysisContext method) => method.ReturnType is { IsValueType: true } ret ? X64CallingConventionResolver.GetValueTypeSize(ret).ToString() : "-1";

    private static string Name(MethodAnalysisContext method) => (method.DeclaringType?.FullName ?? "-") + "::" + method.Name;

    /// <summary>
    /// An address taken of a stack local is reported as addr:stackslot; any operand that is neither
    /// a local nor an address of one is reported by its runtime type name.
    /// </summary>
    private static string Describe(object? operand) => operand switch
    {
        AddressOfOperand { Value: LocalVariable inner } => "addr:" + Kind(inner),
        LocalVariable local => Kind(local),
        null => "null",
        _ => operand.GetType().Name
    };

    /// <summary>
    /// A local living in a stack slot is reported as stackslot, any other as reg
    /// </summary>
    private static string Kind(LocalVariable local) => local.Register.Name.StartsWith("stack_", StringComparison.Ordinal)
        ? "stackslot"
        : "reg";

    internal static void Flush()
    {
        if (OutputPath is null)
        {
            return;
        }
        // The file is overwritten, and rows are not removed from the queue, so each later Flush
        // rewrites every row recorded so far.
        using var output = new StreamWriter(OutputPath);
        output.WriteLine("assembly\tmethod\tcallee\tstatic\tcalleeret\tcalleeretsize\tgate\tverdict\toperands\top2\top3\townretsize");
        foreach (var row in Rows)
        {
            output.WriteLine(row);
        }
    }
}
