using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Audits the bulk mutable-global access rewrite. Enabled by setting
/// CPP2IL_MUTGLOBAL to an output path. Each rewrite records itself and Survived
/// reports whether the emitter left the instruction in a live body, so any claim
/// about what the pass did is checked rather than inferred from its intent.
/// </summary>
public static class MutableGlobalCensus
{
    private static readonly string? OutputPath = System.Environment.GetEnvironmentVariable("CPP2IL_MUTGLOBAL");

    private static readonly ConcurrentBag<(ulong Address, int Size, bool ReadOnly, string Kind, string Method, CilInstruction Instruction, CilInstructionCollection Collection)> Rows = new();
    private static readonly object Gate = new();
    private static bool _hooked;

    public static bool Enabled => OutputPath != null;

    public static void Record(ulong address, int size, bool readOnly, string kind, string method,
        CilInstruction instruction, CilInstructionCollection collection)
    {
        if (OutputPath == null) return;

        Hook();
        Rows.Add((address, size, readOnly, kind, method, instruction, collection));
    }

    private static void Hook()
    {
        if (_hooked) return;

        lock (Gate)
        {
            if (_hooked) return;
            _hooked = true;

            System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
        }
    }

    private static void Write()
    {
        if (OutputPath == null) return;

        using var writer = new StreamWriter(OutputPath);
        writer.WriteLine("address\twidth\tsection\tkind\tsurvived\tmethod");

        foreach (var row in Rows)
        {
            writer.WriteLine($"0x{row.Address:X}\t{row.Size}\t{(row.ReadOnly ? "ro" : "rw")}\t{row.Kind}\t{(Survived(row.Instruction, row.Collection) ? "live" : "dropped")}\t{row.Method}");
        }
    }

    private static bool Survived(CilInstruction instruction, CilInstructionCollection collection)
    {
        var method = (collection.Owner as AsmResolver.DotNet.Code.MethodBody)?.Owner;
        return method is not null
            && ReferenceEquals(method.CilMethodBody, collection.Owner)
            && collection.Any(candidate => ReferenceEquals(candidate, instruction));
    }
}
