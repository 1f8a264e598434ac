/*
 * Groups a region given by offset and size with the instructions that store into it, each paired
 * with an argument register, and the one instruction that reads it.
 */
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public sealed class TiledSlotRegion(int offset, int size, List<(Instruction Instruction, int ArgumentRegister)> stores, Instruction read)
{
    public readonly int Offset = offset;

    public readonly int Size = size;

    public readonly List<(Instruction Instruction, int ArgumentRegister)> Stores = stores;

    public readonly Instruction Read = read;
}
