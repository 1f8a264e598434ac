/*
 * A memory access relative to the stack pointer as the lifter sees it, before stack analysis turns
 * frame slots into registers: Offset bytes above rsp, ValueSize bytes wide. Outgoing stack
 * arguments of a call are StackOffset(0x20 + 8 * k).
 */
namespace Cpp2IL.Core.ISIL;

public struct StackOffset(int offset, int size)
{
    public int Offset = offset;
    public int ValueSize = size;

    public override string ToString()
        => "[rsp" + (Offset < 0 ? "-" + (-Offset).ToString("X") : "+" + Offset.ToString("X")) + "]" + (ValueSize > 0 ? ":" + ValueSize : "");
}
