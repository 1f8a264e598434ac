/*
 * Control-flow block kinds, each stored in one byte with fixed values 0 through 10.
 */
namespace Cpp2IL.Core.Graphs;

public enum BlockType : byte
{
    OneWay = 0,
    TwoWay = 1,
    NWay = 2,
    Call = 3,
    TailCall = 4,
    Return = 5,
    Fall = 6,
    Unknown = 7,
    Interrupt = 8,
    Entry = 9,
    Exit = 10
}
