using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateUnusedCapture
{
  /// <summary>
  /// Whether code without its own unwind entry never reads its incoming integer argument <paramref name="slot"/>:
  /// on every path from the first row the register is overwritten before anything reads it. No call is vouched
  /// for, and leaving the decoded code counts as a read.
  /// </summary>
  internal static bool Prove(IReadOnlyList<Instruction> instructions, int slot) =>
    WriteBarrierRecovery.IncomingArgumentIsUnused(instructions, slot, static _ => false, null);
}
