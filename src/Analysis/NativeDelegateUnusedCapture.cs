/*
 * Answers a yes or no question about a native target and slot for 64-bit PE images: it reads up to
 * 4096 bytes of the target's executable section and passes the decoded instructions to the array
 * overload of Prove. Answers are kept per application, keyed by target and slot, so repeated
 * queries reuse them.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateUnusedCapture
{
  private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<(ulong, int), bool>> Cache = new();

  internal static bool Prove(MethodAnalysisContext caller, ulong target, int slot)
  {
    return Cache.GetValue(caller.AppContext, _ => new())
      .GetOrAdd((target, slot), key =>
      {
        var binary = caller.AppContext.Binary;
        if (binary is not PE || binary.is32Bit)
          return false;

        // A target for which NativeUnwindFunctionOwnership reports a range is rejected.
        if (NativeUnwindFunctionOwnership.TryGetRange(binary, key.Item1, out _, out _, false))
          return false;

        if (!NativeBodyEquivalence.TryReadPeSections(binary.GetRawBinaryArray(), out var imageBase, out var sections))
          return false;

        // 0x20000000 is the PE flag for an executable section, and the target must fall within
        // that section's raw data.
        var section = sections.FirstOrDefault(s =>
          (s.Characteristics & 0x20000000u) != 0 &&
          key.Item1 >= imageBase + s.Rva &&
          key.Item1 - imageBase - s.Rva < s.RawSize);
        if (section.RawSize == 0)
          return false;

        // The read stops at the section's end, capped at 4096; a target 0x300 bytes before the end
        // reads 768 bytes.
        var raw = (int)Math.Min(imageBase + section.Rva + section.RawSize - key.Item1, 4096);
        if (!binary.IsFileBackedData(key.Item1, raw) || !binary.TryMapVirtualAddressToRaw(key.Item1, out var file))
          return false;

        var bytes = new byte[raw];
        Array.Copy(binary.GetRawBinaryArray(), file, bytes, 0, raw);
        return Prove(X86Utils.Disassemble(bytes, key.Item1, false).ToArray(), key.Item2);
      });
  }
}
