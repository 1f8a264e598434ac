/*
 * Provides instruction predicates and record types that describe a copy as load/store instruction
 * pairs, each tile at an offset and width, through one register.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using Cpp2IL.Core.Exceptions;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeFrameReceiverCopyProof
{
    /// <summary>
    /// Matches scalar and vector move mnemonics only, by mnemonic alone; operand kinds are not
    /// checked here.
    /// </summary>
    private static bool Copy(Instruction row) => row.Mnemonic is Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqu or
        Mnemonic.Movdqa or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movups or Mnemonic.Vmovups or Mnemonic.Vmovaps or Mnemonic.Vmovdqu or
        Mnemonic.Vmovdqa;

    internal readonly record struct Tile(Instruction Load, Instruction Store, int Offset, int Width);

    internal sealed record Certificate(Register Frame, long Source, long Destination, int Extent, IReadOnlyList<Tile> Tiles);

    /// <summary>
    /// Passes only valid decodes with no lock, rep, repne, segment override or opmask.
    /// </summary>
    private static bool Plain(Instruction row) => !row.IsInvalid &&
                                                  !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix &&
                                                  row.SegmentPrefix == Register.None && row.OpMask == Register.None;

    /// <summary>
    /// Counts conditional writes as writes too.
    /// </summary>
    private static bool Write(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
