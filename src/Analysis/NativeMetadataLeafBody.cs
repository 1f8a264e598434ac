using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that a native function body is a stack-free leaf so that its bytes may be extracted.
/// Three conditions apply. (1) The body is bounded by the next method entry point and by the next function
/// start, and it must map to one contiguous run of file bytes. (2) No PE runtime-function record may own the
/// span or begin inside it. (3) The disassembled instructions must end exactly at the bound and pass the
/// instruction-level proof.
/// </summary>
/// <remarks>
/// PE x64 only.
/// </remarks>
internal sealed partial class NativeMetadataLeafBody
{
  private static readonly ConditionalWeakTable<ApplicationAnalysisContext, NativeMetadataLeafBody> Indexes =
    new();

  /// <summary>Resolves an address inside a proven leaf to its whole byte window.</summary>
  internal static Func<ulong, (ulong Start, byte[] Bytes)?> Resolver(ApplicationAnalysisContext app) =>
    Indexes.GetValue(app, value => new(value)).Resolve;

  private readonly ApplicationAnalysisContext app;
  private readonly ulong[] entries;
  private readonly ConcurrentDictionary<ulong, Lazy<(ulong Start, byte[] Bytes)?>> bodies = new();

  internal NativeMetadataLeafBody(ApplicationAnalysisContext app)
  {
    this.app = app;
    entries = app.MethodsByAddress.Keys.Where(a => a != 0).OrderBy(a => a).ToArray();
  }

  /// <summary>The proved body containing <paramref name="address"/>, memoised per entry point.</summary>
  internal (ulong Start, byte[] Bytes)? Resolve(ulong address)
  {
    var index = Array.BinarySearch(entries, address);
    if (index < 0) index = ~index - 1;
    if (index < 0 || index + 1 >= entries.Length)
      return default;

    var start = entries[index];
    var end = entries[index + 1];
    var body = bodies.GetOrAdd(start, key => new(() => Read(key, end))).Value;
    if (body is { } proved && address >= proved.Start && address - proved.Start < (ulong)proved.Bytes.Length)
      return proved;

    return default;
  }

  private (ulong Start, byte[] Bytes)? Read(ulong start, ulong end)
  {
    var binary = app.Binary;
    if (binary is not PE || binary.is32Bit || app.InstructionSet is not X86InstructionSet ||
        !app.MethodsByAddress.TryGetValue(start, out var methods) ||
        !methods.Any(m => m.Definition is { } method && method.MethodPointer == start &&
                          m.UnderlyingPointer == start))
      return default;

    var next = MiscUtils.GetAddressOfNextFunctionStart(start, binary);
    if (next <= start)
      return default;
    end = Math.Min(end, next);
    if (end <= start || end - start > 65_536 || !binary.IsFileBackedData(start, (int)(end - start)) ||
        !binary.TryMapVirtualAddressToRaw(start, out var raw) ||
        !binary.TryMapVirtualAddressToRaw(end - 1, out var last) || raw < 0 || last >= binary.RawLength ||
        last - raw != (long)(end - start - 1))
      return default;

    var unwind = NativeUnwindFunctionOwnership.GetRecords(binary);
    if (!HasNoUnwindOwner(unwind.ImageBase, unwind.Records, start, end))
      return default;

    var bytes = binary.GetRawBinaryContent().Slice((int)raw, (int)(end - start)).ToArray();
    var instructions = X86Utils.Disassemble(bytes, start, false).ToArray();
    if (instructions.Length == 0 || instructions[^1].NextIP != end ||
        !Prove(instructions, app.MethodsByAddress.ContainsKey))
      return default;

    return (start, bytes);
  }

  internal static bool HasNoUnwindOwner(ulong image,
    IReadOnlyList<NativeUnwindFunctionOwnership.RuntimeFunction> records, ulong start, ulong end)
  {
    if (image == 0 || start < image || end <= start || end - image > uint.MaxValue)
      return false;
    var count = NativeUnwindFunctionOwnership.StartingInRange(records, start - image, end - image);
    return count.First == count.End &&
           (count.First == 0 || records[count.First - 1].End <= start - image);
  }

  private static bool Writes(OpAccess access) =>
    access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

  private static bool Nonvolatile(Register r) =>
    r is >= Register.RBX and <= Register.RDI or >= Register.R12 and <= Register.R15 ||
    r is >= Register.ZMM6 and <= Register.ZMM15;
}
