/*
 * Holds a record of code addresses with a frame register and offset, plus two Iced checks: whether
 * an operand access can write, and whether an instruction has no lock, rep, repne or segment
 * prefix.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeReferenceReturnCaller
{
    internal readonly record struct Certificate(
        ulong Target,
        ulong MetadataSlot,
        ulong MetadataLoad,
        ulong OutputAddress,
        Register Frame,
        long Offset,
        ulong Reload,
        ulong Start,
        ulong End);

    /// <summary>
    /// Counts conditional writes too, so any access that might change the operand is true; Read,
    /// CondRead and NoMemAccess give false.
    /// </summary>
    private static bool Write(OpAccess access)
    {
        return access is OpAccess.Write
            or OpAccess.CondWrite
            or OpAccess.ReadWrite
            or OpAccess.ReadCondWrite;
    }

    private static bool Plain(Instruction row)
    {
        // Any one of these prefixes is enough to make the instruction not plain.
        return !row.HasLockPrefix
               && !row.HasRepPrefix
               && !row.HasRepnePrefix
               && row.SegmentPrefix == Register.None;
    }
}
